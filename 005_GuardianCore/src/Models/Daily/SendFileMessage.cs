/*
 * Carries a file's name, hash, location and raw bytes as one serializable message.
 */
namespace Guardian.Core.Models.Daily;

[Serializable]
public class SendFileMessage
{
    public string? FileName { get; set; }
    public string? FileHash { get; set; }
    public string? FileLocation { get; set; }
    public byte[]? File { get; set; }
}
