/*
 * Builds every console dialog from a ConsoleDialog with text, inputs and buttons, owned by the
 * window the owner callback returns when the dialog opens. A button handler records its choice or
 * input in a captured local and sets DialogResult to true. Each method returns that value only
 * when ShowDialog returns true, otherwise null. Confirm is Choose with one option. AskReason and
 * EditCloudLimits validate through AdminRequests and BackupAdminContract before they accept. The
 * recovery-code dialog will not close until the user ticks that the code was recorded.
 */
namespace Patch.Management.BackupConsole.Views;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Patch.Management.BackupConsole.ViewModels;
using Patch.Management.BackupConsole.Pipes;
using Patch.Management.Core.Backup;

/// <summary>The dialogs of the console, in the window's owner.</summary>
public sealed class WpfDialogs : IConsoleDialogs
{
	/// <summary>
	/// The callback is called for each dialog, so each dialog gets the window current at that
	/// moment as its owner.
	/// </summary>
	private readonly Func<Window?> _owner;

	public WpfDialogs(Func<Window?> owner) => _owner = owner;

	public bool Confirm(string title, string body, string confirmText, bool danger = false) =>
		Choose(title, body, [new DialogOption("yes", confirmText, Accent: !danger, Danger: danger)]) == "yes";

	public string? Choose(string title, string body, IReadOnlyList<DialogOption> options)
	{
		var dialog = new ConsoleDialog(_owner(), title);
		dialog.AddText(body);
		string? chosen = null;
		// Each handler captures its own loop variable, so chosen holds the key of the button
		// actually clicked.
		foreach (var option in options)
			dialog.AddButton(
					   option.Text,
					   option.Danger ? "DangerButton" : option.Accent ? "AccentButton" : "StandardButton")
				.Click += (_, _) =>
				{
					chosen = option.Key;
					dialog.DialogResult = true;
				};
		// With one option the cancel button reads "No", making a yes/no pair.
		dialog.AddCancel(options.Count == 1 ? "No" : "Cancel");
		// Cancel or closing the window leaves DialogResult not true, so the method returns null
		// even when chosen was never set.
		return dialog.ShowDialog() == true ? chosen : null;
	}

	/// <summary>An action with a free text reason: confirms with nothing but a valid reason in it.</summary>
	public string? AskReason(string title, string body, string confirmText, bool required, bool danger = false)
	{
		var dialog = new ConsoleDialog(_owner(), title);
		dialog.AddText(body);
		dialog.AddLabel(required ? "Reason (required)" : "Reason (optional)");
		var reason = new TextBox
		{
			AcceptsReturn = false,
			TextWrapping = TextWrapping.Wrap,
			MaxLength = AdminRequests.MaxReason,
			Height = 56,
			Margin = new Thickness(0, 4, 0, 4),
		};
		reason.SetResourceReference(FrameworkElement.StyleProperty, "TextArea");
		AutomationProperties.SetName(reason, "Reason");
		dialog.AddElement(reason);
		var problem = dialog.AddText(string.Empty, "Faint");
		problem.SetResourceReference(TextBlock.ForegroundProperty, "ErrorBrush");
		dialog.AddText("The action and the reason go into the audit log with your Windows account.", "Faint");
		var confirm = dialog.AddButton(confirmText, danger ? "DangerButton" : "AccentButton");
		dialog.AddCancel("Cancel");
		// The confirm button is enabled only when CheckReason finds no problem. An empty required
		// reason shows no message, so the dialog does not open with an error, yet confirm stays
		// disabled.
		void check()
		{
			var problemText = AdminRequests.CheckReason(reason.Text, required);
			confirm.IsEnabled = problemText is null;
			problem.Text = reason.Text.Length <= 0 && required ? string.Empty : problemText ?? string.Empty;
		}
		reason.TextChanged += (_, _) => check();
		// Runs once before any typing, so the button and message start in the right state.
		check();
		confirm.Click += (_, _) => dialog.DialogResult = true;
		dialog.Loaded += (_, _) => reason.Focus();
		// Validation sees the untrimmed text, but the caller receives it trimmed.
		return dialog.ShowDialog() == true ? reason.Text.Trim() : null;
	}

	/// <summary>An empty text is no value; any other must be a whole number within the setting's range.</summary>
	private static bool Number(string text, string name, out long? value)
	{
		// Empty or whitespace text is accepted as null, meaning no local limit. NumberStyles.None
		// rejects signs, separators and decimal points: " 250 " parses as 250 after Trim, "-5" and
		// "2,000" fail. The bounds are inclusive.
		value = null;
		if (string.IsNullOrWhiteSpace(text))
			return true;
		var spec = BackupAdminContract.ConfigSpec(name);
		if (!long.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var number)
			|| number < spec.Min || number > spec.Max)
			return false;
		value = number;
		return true;
	}

	public void ShowRecoveryCode(string title, string code)
	{
		var dialog = new ConsoleDialog(_owner(), title);
		dialog.AddText("Record this code now. It shows only once. Keep it ashore, outside the vessel.");
		var codeBlock = new TextBlock { Text = code };
		codeBlock.SetResourceReference(FrameworkElement.StyleProperty, "CodeText");
		AutomationProperties.SetName(codeBlock, "Recovery code");
		var codeBorder = new Border
		{
			Padding = new Thickness(16, 14, 16, 14),
			Margin = new Thickness(0, 4, 0, 10),
			CornerRadius = new CornerRadius(6),
			BorderThickness = new Thickness(1),
		};
		codeBorder.SetResourceReference(Border.BackgroundProperty, "SurfaceSunkenBrush");
		codeBorder.SetResourceReference(Border.BorderBrushProperty, "StrokeStrongBrush");
		codeBorder.Child = codeBlock;
		dialog.AddElement(codeBorder);
		var copied = dialog.AddText(string.Empty, "Faint");
		var recorded = new CheckBox { Content = "I recorded the code outside the vessel.", Margin = new Thickness(0, 4, 0, 0) };
		recorded.SetResourceReference(FrameworkElement.StyleProperty, "ChoiceCheckBox");
		dialog.AddElement(recorded);
		// The status line reports the outcome. Lifetime is 60 s, so the "0" format writes "60".
		dialog.AddButton("Copy", "StandardButton").Click += (_, _) => copied.Text =
			ClipboardGuard.Copy(code)
				? "Copied. The clipboard is cleared after "
					+ ClipboardGuard.Lifetime.TotalSeconds.ToString("0", CultureInfo.InvariantCulture)
					+ " s. It is not kept in the clipboard history."
				: "The clipboard is in use by another program. Try again.";
		var close = dialog.AddButton("Close", "AccentButton");
		close.IsEnabled = false;
		recorded.Checked += (_, _) => close.IsEnabled = true;
		recorded.Unchecked += (_, _) => close.IsEnabled = false;
		close.Click += (_, _) => dialog.DialogResult = true;
		// Cancelling Closing blocks every way out, including the title-bar close and Escape, until
		// the box is ticked.
		dialog.Closing += (_, e) => e.Cancel = recorded.IsChecked != true;
		dialog.ShowDialog();
		// After the dialog ends, the code is cleared from the text block.
		codeBlock.Text = string.Empty;
	}

	/// <summary>
	/// Edits the local limits of the cloud copy; an empty field means no local limit. A value out of its range or a window of
	/// the wrong form is shown and the dialog stays open. Returns <c>null</c> when cancelled.
	/// </summary>
	public CloudLimits? EditCloudLimits(CloudLimits current)
	{
		// No limit turns into an empty field rather than "0".
		static string? Text(long? value) => value is { } number ? number.ToString(CultureInfo.InvariantCulture) : null;
		var dialog = new ConsoleDialog(_owner(), "Local limits of the cloud copy");
		TextBox Field(string label, string? value)
		{
			dialog.AddLabel(label);
			var box = new TextBox { Text = value ?? string.Empty, Margin = new Thickness(0, 2, 0, 6), Width = double.NaN };
			box.SetResourceReference(FrameworkElement.StyleProperty, "FilterBox");
			box.Width = double.NaN;
			AutomationProperties.SetName(box, label);
			dialog.AddElement(box);
			return box;
		}
		dialog.AddText(
			"A local limit only makes the platform's policy tighter. Leave a field empty for no local limit."
				+ " The service reads the values at its start.");
		var rate = Field("Rate (kbit/s)", Text(current.MaxKbps));
		var daily = Field("Budget per day (MB)", Text(current.DailyMb));
		var monthly = Field("Budget per month (MB)", Text(current.MonthlyMb));
		var window = Field("Window (HH:mm-HH:mm, vessel time)", current.Window);
		var problem = dialog.AddText(string.Empty, "Faint");
		problem.SetResourceReference(TextBlock.ForegroundProperty, "ErrorBrush");
		var save = dialog.AddButton("Save", "AccentButton");
		dialog.AddCancel("Cancel");
		CloudLimits? result = null;
		save.Click += (_, _) =>
		{
			// Evaluation stops at the first field that fails, and every field shares one message.
			if (!Number(rate.Text, "CloudMaxKbps", out var maxKbps)
				|| !Number(daily.Text, "CloudDailyMb", out var dailyMb)
				|| !Number(monthly.Text, "CloudMonthlyMb", out var monthlyMb))
			{
				problem.Text = "The value is not in its range.";
				return;
			}
			var text = string.IsNullOrWhiteSpace(window.Text) ? null : window.Text.Trim();
			// The window text is checked by building a CloudWindow config request and reading only
			// its Error; the request itself is discarded.
			if (text is not null && AdminRequests.ConfigSet("CloudWindow", null, text, null).Error is not null)
			{
				problem.Text = "The window has the wrong form. Use HH:mm-HH:mm with two different times.";
				return;
			}
			// The result is built only after every check passes, and setting DialogResult closes
			// the dialog.
			result = new CloudLimits(maxKbps, dailyMb, monthlyMb, text);
			dialog.DialogResult = true;
		};
		return dialog.ShowDialog() == true ? result : null;
	}
}
