namespace Guardian.Server.Service.Models.Logcollector;

public class LogcollectorMessage
{
    /// <summary>
    /// Null means no value was sent, kept apart from zero.
    /// </summary>
    public int? Days { get; set; }
    public long? Flags { get; set; }
    /// <summary>
    /// Defaults to false when the field is absent from the message.
    /// </summary>
    public bool Trigger { get; set; } = false;
}
