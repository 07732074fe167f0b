using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Guardian.EfCore.Models.ClientInfo;

/// <summary>
/// One computer-inventory fact, keyed by the client it describes.
/// </summary>
[Table("ClientFacts")]
public class ClientFacts
{
    /// <summary>The <see cref="ClientInfo"/> this fact describes (PK, also FK).</summary>
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public string ClientInfoId { get; set; }

    /// <summary>When Guardian observed these facts, in UTC.</summary>
    public DateTime CollectedAtUtc { get; set; }

    /// <summary>The immutable <see cref="ComputerFacts"/> fact, serialized.</summary>
    public string Facts { get; set; }

    /// <summary>Derived last-scan status, serialized as <see cref="ComputerLastScanFact"/>.</summary>
    public string LastScan { get; set; }

    /// <summary>Derived last-update status, serialized as <see cref="ComputerLastUpdateFact"/>.</summary>
    public string LastUpdate { get; set; }
}

/// <summary>
/// The parsed view of ClientFacts, holding the scan and update facts as objects instead of
/// serialized strings.
/// </summary>
public class ClientFactsSummary
{
    public string                 ClientInfoId { get; set; }
    /// <summary>
    /// Deserialized from the LastScan string column of ClientFacts.
    /// </summary>
    public ComputerLastScanFact   LastScan     { get; set; }
    public ComputerLastUpdateFact LastUpdate   { get; set; }
}
