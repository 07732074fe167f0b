namespace Patch.Management.BackupConsole;

using System;
using Microsoft.Win32;
using Patch.Management.BackupConsole.ViewModels;

/// <summary>
/// The viewing preferences of the console, per signed-in account: under its own HKCU key.
/// </summary>
/// <remarks>
/// Only how the signed-in account chose to see the console is stored here.
/// </remarks>
internal sealed class Preferences : IConsolePreferences
{
	private const string SubKey = @"Software\GaldaTro\Patch Management\BackupConsole";

	public Appearance Appearance
	{
		// A missing, unreadable or unknown value falls back to System.
		get => Enum.TryParse(Read("Appearance") as string, out Appearance value) ? value : Appearance.System;
		set => Write("Appearance", value.ToString(), RegistryValueKind.String);
	}

	public bool RailExpanded
	{
		// Missing or non-DWORD means expanded; only a stored 0 collapses the rail.
		get => Read("RailExpanded") is not int value || value != 0;
		set => Write("RailExpanded", value ? 1 : 0, RegistryValueKind.DWord);
	}

	private static object? Read(string name)
	{
		try
		{
			using var key = Registry.CurrentUser.OpenSubKey(SubKey);
			return key?.GetValue(name);
		}
		catch (Exception exception) when (exception is System.Security.SecurityException
			or UnauthorizedAccessException or System.IO.IOException)
		{
			return null;
		}
	}

	private static void Write(string name, object value, RegistryValueKind kind)
	{
		try
		{
			using var key = Registry.CurrentUser.CreateSubKey(SubKey);
			// CreateSubKey opens the key when it already exists.
			key?.SetValue(name, value, kind);
		}
		catch (Exception exception) when (exception is System.Security.SecurityException
			or UnauthorizedAccessException or System.IO.IOException)
		{
			// View only: the setting returns to the default on the next start.
		}
	}
}
