namespace Guardian.Models.Awareness;

/// <summary>
/// One awareness exam result as the server passes it on from the portal; the snake_case names
/// match the JSON keys. Ratio is the score as the portal wrote it, kept as text.
/// </summary>
public class AwarenessData
{
    public string? Id { get; set; }
    public string? Local_id { get; set; }
    public DateTime? Created_at { get; set; }
    public DateTime? Updated_at { get; set; }
    public DateTime? Started_at { get; set; }
    public DateTime? Completed_at { get; set; }
    public int Vessel_id { get; set; }
    public string? Examinee_name { get; set; }
    public string? Examinee_id { get; set; }
    public bool Passed { get; set; }
    public string? Email { get; set; }
    public string? Ratio { get; set; }
    public string? Signoff_date { get; set; }
}
