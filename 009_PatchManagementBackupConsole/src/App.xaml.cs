namespace Patch.Management.BackupConsole;

/// <summary>
/// The WPF application of the console; <see cref="Program"/> starts it.
/// </summary>
public partial class App
{
}
