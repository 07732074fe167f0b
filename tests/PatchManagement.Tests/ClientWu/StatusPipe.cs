using System.Runtime.CompilerServices;

namespace PatchManagement.Tests.ClientWu;

/// <summary>
/// The client's status pipe has one fixed name, which .NET maps to TMPDIR/CoreFxPipe_&lt;name&gt;: this
/// process gets a TMPDIR of its own, so the pipe of the client host under test is reached by its name
/// (Core's ClientStatusPipeClient, as the tray calls it) and no other run on this machine shares it.
/// </summary>
internal static class StatusPipe
{
    [ModuleInitializer]
    internal static void UseOwnPipeFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "pm-tests-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("TMPDIR", folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(folder, recursive: true); }
            catch (IOException) { }
        };
    }
}
