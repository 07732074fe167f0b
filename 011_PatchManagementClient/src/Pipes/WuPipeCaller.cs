using System.IO.Pipes;

namespace Patch.Management.Client.Pipes;

/// <summary>
/// Identifies the caller of a pipe command. Every field except <see cref="Refusal"/> describes the
/// process behind the pipe connection, never anything the caller types.
/// </summary>
public sealed class WuPipeCaller
{
    /// <summary>
    /// Non-null when the caller cannot be trusted; holds the refusal code.
    /// </summary>
    public string? Refusal { get; init; }
    /// <summary>
    /// Only a caller whose Refusal is null has these fields filled from the connected process.
    /// </summary>
    public int ProcessId { get; init; }
    public int SessionId { get; init; }
    public string? UserSid { get; init; }
    public bool Administrator { get; init; }
    public bool ShutdownPrivilege { get; init; }

    /// <summary>
    /// A refused caller carries only the code, with ProcessId and SessionId at zero and no SID.
    /// </summary>
    public static WuPipeCaller Refused(string code) => new() { Refusal = code };
}
