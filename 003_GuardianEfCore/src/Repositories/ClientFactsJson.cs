using System.Text.Json;
using Guardian.EfCore.Models.ClientInfo;

namespace Guardian.EfCore.Repositories;

/// <summary>
/// Converts between <see cref="ComputerFacts"/> and the JSON columns of a <see cref="ClientFacts"/> row.
/// </summary>
public static class ClientFactsJson
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// PostgreSQL keeps microseconds, so the time is cut to that precision (as UTC) before it is
    /// stored or compared with a stored value.
    /// </summary>
    public static DateTime StorableUtc(DateTime value)
    {
        DateTime utc = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
        return new DateTime(utc.Ticks - utc.Ticks % 10, DateTimeKind.Utc);
    }

    public static ClientFacts ToRecord(string clientInfoId, ComputerFacts facts, DateTime collectedAtUtc) => new()
    {
        ClientInfoId = clientInfoId,
        CollectedAtUtc = collectedAtUtc,
        Facts = JsonSerializer.Serialize(facts, Options),
        LastScan = facts.LastScan == null ? null : JsonSerializer.Serialize(facts.LastScan, Options),
        LastUpdate = facts.LastUpdate == null ? null : JsonSerializer.Serialize(facts.LastUpdate, Options)
    };

    /// <summary>Null when no facts row exists.</summary>
    public static ComputerFacts ToFacts(ClientFacts record)
    {
        if (record == null || string.IsNullOrEmpty(record.Facts)) return null;
        ComputerFacts facts = JsonSerializer.Deserialize<ComputerFacts>(record.Facts, Options);
        if (facts != null) facts.CollectedAtUtc = record.CollectedAtUtc;
        return facts;
    }

    public static ComputerLastScanFact ReadLastScan(string json) =>
        string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<ComputerLastScanFact>(json, Options);

    public static ComputerLastUpdateFact ReadLastUpdate(string json) =>
        string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<ComputerLastUpdateFact>(json, Options);
}
