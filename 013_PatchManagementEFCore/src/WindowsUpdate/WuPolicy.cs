using System.ComponentModel.DataAnnotations;

namespace Patch.Management.EFCore.WindowsUpdate;

/// <summary>
/// Singleton row (<see cref="id"/> = <see cref="SingletonId"/>) holding the
/// currently served Windows Update policy.
/// </summary>
public class WuPolicy
{
    /// <summary>Fixed primary-key value enforcing a single policy row.</summary>
    public const int SingletonId = 1;

    /// <summary>
    /// Defaults to SingletonId so new instances address the single row; the context never generates
    /// this value.
    /// </summary>
    [Key]
    public int id { get; set; } = SingletonId;

    public string? etag { get; set; }
    /// <summary>
    /// This field and phases map to jsonb columns, so they must hold valid JSON or be null.
    /// </summary>
    public string? json { get; set; }
    public string? site_ref { get; set; }
    public bool global_disabled { get; set; }
    public bool wu_enabled { get; set; }
    public string? phases { get; set; }
    public int? cloud_offset_s { get; set; }

    public DateTimeOffset? offset_measured_at { get; set; }

    public DateTimeOffset? fetched_at { get; set; }

    public DateTimeOffset? dormant_until { get; set; }

    public DateTimeOffset? inventory_full_at { get; set; }

    public byte[]? fingerprint_key { get; set; }

    public Guid? server_instance_id { get; set; }

    public long? policy_seq { get; set; }
}
