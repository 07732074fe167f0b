namespace Patch.Management.BackupConsole;

using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Diagnostics;

/// <summary>
/// Process identity, elevation, and the environment variables that load code into a process.
/// </summary>
/// <remarks>
/// A variable that names a startup hook, an extra dependency file or a profiler would load other code into an elevated console.
/// An elevated console therefore refuses to start while such a variable is set, and otherwise removes the runtime variables
/// from its own environment. A DOTNET_* or COMPlus_* variable counts only when it names a loader setting.
/// </remarks>
internal static class Elevation
{
	/// <summary>The argument that <see cref="StartElevated"/> passes to the new process.</summary>
	public const string AdminArgument = "--server";

	/// <summary>What Windows reports from UAC when the dialog is cancelled.</summary>
	private const int ErrorCancelled = 1223;

	/// <summary>
	/// Matched as prefixes of the part after DOTNET_ or COMPlus_, so EventPipe also covers
	/// EventPipeConfig and similar names.
	/// </summary>
	private static readonly string[] LoaderSettings =
	[
		"STARTUP_HOOKS", "ADDITIONAL_DEPS", "SHARED_STORE", "EnableEventPipe", "EventPipe",
	];

	public static bool IsElevated()
	{
		using var identity = WindowsIdentity.GetCurrent();
		return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
	}

	/// <summary>The executable of this application.</summary>
	public static string ThisExecutable() =>
		Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Patch.Management.BackupConsole.exe");

	/// <summary>
	/// Starts this console with the verb <c>runas</c> and the <c>--server</c> argument.
	/// </summary>
	/// <remarks>
	/// <see cref="ProcessStartInfo.UseShellExecute"/> is required: without it .NET rejects the verb. Returns <c>false</c> with no
	/// error when the user cancels the UAC dialog.
	/// </remarks>
	public static bool StartElevated(out string? error)
	{
		error = null;
		var info = new ProcessStartInfo(ThisExecutable())
		{
			UseShellExecute = true,
			Verb = "runas",
			Arguments = AdminArgument,
			WorkingDirectory = AppContext.BaseDirectory,
		};
		try
		{
			using var process = Process.Start(info);
			return process is not null;
		}
		catch (Win32Exception exception) when (exception.NativeErrorCode == ErrorCancelled)
		{
			return false;
		}
		catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
		{
			error = exception.Message;
			return false;
		}
	}

	/// <summary>
	/// Starts the console at the signed-in user's own level through <c>explorer.exe</c>.
	/// </summary>
	/// <remarks>
	/// .NET creates the child with the token of its own process, so an elevated console cannot start one of the user's level
	/// directly. <c>explorer.exe</c> hands the start to the user's running shell and returns at once.
	/// </remarks>
	public static bool StartAtUserLevel()
	{
		var info = new ProcessStartInfo(Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
		{
			// The path goes into ArgumentList unquoted by hand; with shell execute the list would
			// not be used.
			UseShellExecute = false,
		};
		info.ArgumentList.Add(ThisExecutable());
		try
		{
			using var process = Process.Start(info);
			return process is not null;
		}
		catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
		{
			return false;
		}
	}

	/// <summary>The name of a set variable that loads code into a process, or <c>null</c> when none is set.</summary>
	/// <remarks>
	/// A DOTNET_ or COMPlus_ variable counts only when it names a loader setting; any CORECLR_ or COR_ variable counts, except a
	/// profiling switch set to 0.
	/// </remarks>
	public static string? LoaderVariable()
	{
		foreach (var key in Environment.GetEnvironmentVariables().Keys)
		{
			// An empty value is treated as unset.
			if (key is not string name || string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name)))
				continue;
			if (name.StartsWith("CORECLR_", StringComparison.OrdinalIgnoreCase)
				|| name.StartsWith("COR_", StringComparison.OrdinalIgnoreCase))
			{
				// Only a profiling switch set to exactly "0" is allowed through; any other value,
				// including "false", blocks the start.
				if (name.EndsWith("_ENABLE_PROFILING", StringComparison.OrdinalIgnoreCase)
					&& Environment.GetEnvironmentVariable(name) == "0")
					continue;
				return name;
			}
			// A DOTNET_ or COMPlus_ variable outside LoaderSettings does not block the start;
			// RemoveInjectionVariables still clears it.
			foreach (var prefix in new[] { "DOTNET_", "COMPlus_" })
				if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				{
					var setting = name[prefix.Length..];
					if (LoaderSettings.Any(s => setting.StartsWith(s, StringComparison.OrdinalIgnoreCase)))
						return name;
				}
		}
		return null;
	}

	/// <summary>Removes every DOTNET_, CORECLR_, COR_ and COMPlus_ variable from this process.</summary>
	public static void RemoveInjectionVariables()
	{
		// Keys are copied into a new table first, so removing variables during the loop is
		// allowed.
		foreach (var key in Environment.GetEnvironmentVariables().Keys)
		{
			if (key is not string name)
				continue;
			if (name.StartsWith("DOTNET_", StringComparison.OrdinalIgnoreCase)
				|| name.StartsWith("CORECLR_", StringComparison.OrdinalIgnoreCase)
				|| name.StartsWith("COR_", StringComparison.OrdinalIgnoreCase)
				|| name.StartsWith("COMPlus_", StringComparison.OrdinalIgnoreCase))
				Environment.SetEnvironmentVariable(name, null);
		}
	}
}
