/*
 * Chooses the console from the process's elevation: an elevated process becomes the server
 * console, any other opens the user's own files. An elevated start is refused while a loader
 * variable is set, and otherwise strips the runtime variables first. The mode's single-instance
 * name is then claimed and the WPF window is run. Exit codes are 3 for a loader variable, 2 when
 * the name cannot be claimed, 0 for a second launch, and 1 when the window fails to start.
 */
namespace Patch.Management.BackupConsole;

using System;
using System.Windows;
using Patch.Management.BackupConsole.ViewModels;
using Patch.Management.BackupConsole.Views;

/// <summary>
/// Points the console either at the server (this logon is an administrator's) or at their own backup.
/// </summary>
public static class Program
{
	[STAThread]
	public static int Main(string[] args)
	{
		const string failed = "GaldaTro Patch Management";
		var elevated = Elevation.IsElevated();
		// The refusal check comes before RemoveInjectionVariables, so a set loader variable stops
		// the start instead of being silently removed.
		if (elevated && Elevation.LoaderVariable() is { } loader)
		{
			MessageBox.Show(
				$"The server console does not start: the environment of this account sets {loader}. It can load code into an " +
				"elevated process. Remove it from the user's environment variables.",
				failed, MessageBoxButton.OK, MessageBoxImage.Warning);
			return 3;
		}
		if (elevated)
		{
			Elevation.RemoveInjectionVariables();
		}
		var mode = elevated ? ConsoleMode.Server : ConsoleMode.MyFiles;
		var startup = args.Contains(Elevation.AdminArgument, StringComparer.OrdinalIgnoreCase);
		SingleInstance? instance;
		try
		{
			instance = SingleInstance.TryClaim(mode);
		}
		catch (Exception exception) when (exception is UnauthorizedAccessException
			or System.Threading.WaitHandleCannotBeOpenedException or System.IO.IOException)
		{
			MessageBox.Show(
				"The PM Backup console does not start: another program in this session holds its name.",
				failed, MessageBoxButton.OK, MessageBoxImage.Warning);
			return 2;
		}
		// A null instance is allowed in using. It means TryClaim has already signalled the running
		// console, so this launch ends with 0.
		using (instance)
		{
			if (instance is null)
			{
				return 0;
			}
			try
			{
				var application = new App();
				application.InitializeComponent();
				// The flag is true only when --server was given but the process runs at user
				// level.
				var window = new MainWindow(mode, startup && !elevated);
				// The Listen callback runs on a thread-pool thread, so BringUp is queued to the UI
				// dispatcher.
				instance.Listen(() => application.Dispatcher.BeginInvoke(window.BringUp));
				application.Exit += (_, _) => ClipboardGuard.Clear();
				return application.Run(window);
			}
			catch (Exception exception)
			{
				MessageBox.Show(
					$"The PM Backup console could not start ({exception.GetType().Name}).",
					failed, MessageBoxButton.OK, MessageBoxImage.Error);
				return 1;
			}
		}
	}
}
