/*
 * Entity recording one package operation result for a host. It also tracks whether the record has
 * been synced upstream and when uploading it was abandoned, along with the error text.
 */
using Patch.Management.Core;
using Patch.Management.Core.Enums;

namespace Patch.Management.EFCore.Models;

public class ClientHistory : BaseModel
{
    public string? hostname { get; set; }
    public string? packageid { get; set; }
    public string? packagename { get; set; }
    public StatusResult result { get; set; }
    public DateTime? timestamp { get; set; }
    public bool is_synced { get; set; } = false;
    public DateTime? synced_date { get; set; }
    public string? reason { get; set; }

    public Guid? result_id { get; set; }

    public DateTime? upload_given_up_at { get; set; }
    public string? upload_error { get; set; }

    /// <summary>
    /// A fixed one-day interval offered to callers; nothing in this class reads it.
    /// </summary>
    public static readonly TimeSpan UploadRetryAfterGiveUp = TimeSpan.FromDays(1);

}
