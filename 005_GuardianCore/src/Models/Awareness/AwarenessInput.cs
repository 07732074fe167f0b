/*
 * Plain data classes for an awareness result: a result flag plus a list of entries, each holding
 * ids, timestamps, a vessel number, examinee details and a pass flag.
 */
using System;

namespace Guardian.Core.Models.Awareness;

public class AwarenessInput
{
    public bool Result { get; set; }
    public System.Collections.Generic.List<AwarenessInputData>? Data { get; set; }
}

public class AwarenessInputData
{
    public string? Id { get; set; }
    public string? Local_id { get; set; }
    /// <summary>
    /// These non-nullable DateTime fields hold DateTime.MinValue when nothing is assigned.
    /// </summary>
    public System.DateTime Created_at { get; set; }
    public System.DateTime Updated_at { get; set; }
    public System.DateTime Started_at { get; set; }
    public System.DateTime Completed_at { get; set; }
    public int Vessel_id { get; set; }
    public string? Examinee_name { get; set; }
    public string? Examinee_id { get; set; }
    public bool Passed { get; set; }
    public string? Email { get; set; }
    public string? Ratio { get; set; }
    public string? Signoff_date { get; set; }
}
