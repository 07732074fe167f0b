namespace Patch.Management.BackupConsole.Views;

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Patch.Management.BackupConsole.States;

/// <summary>The colour a tone is read in, from the colours of the appearance on show.</summary>
public sealed class ToneBrushConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		var key = value switch
		{
			Tone.Ok => "OkBrush",
			Tone.Warn => "WarnBrush",
			Tone.Error => "ErrorBrush",
			Tone.Info => "InfoBrush",
			Tone.Accent => "AccentBrush",
			_ => "TextBrush",
		};
		return Application.Current?.TryFindResource(key) ?? Brushes.Gray;
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
		throw new NotSupportedException();
}

/// <summary>A tree depth as the left margin of its line.</summary>
public sealed class DepthIndentConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
		new Thickness((value is int depth ? depth : 0) * 16, 0, 0, 0);

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
		throw new NotSupportedException();
}
