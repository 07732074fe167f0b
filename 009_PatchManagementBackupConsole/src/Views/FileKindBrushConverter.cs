/*
 * WPF one-way binding converters; each ConvertBack throws NotSupportedException. One maps a
 * file-kind mark to a brush resource. Four turn a bool, a text or a null into Visibility. One
 * turns a share into a star GridLength for proportional grid columns.
 */
namespace Patch.Management.BackupConsole.Views;

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

/// <summary>Colours a file-kind mark with its category colour; an unknown kind keeps the neutral one.</summary>
public sealed class FileKindBrushConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		// Matching is case-sensitive, and a non-string becomes null. Both "pdf" and a number
		// therefore fall through to FileDatBrush.
		var key = (value as string) switch
		{
			"PDF" => "FilePdfBrush",
			"IMG" => "FileImgBrush",
			"ZIP" => "FileZipBrush",
			"VID" => "FileVidBrush",
			"DOC" or "XLS" => "FileDocBrush",
			_ => "FileDatBrush",
		};
		// TryFindResource gives null for a missing key. With no current Application the whole
		// expression is null too. Either way Gray is used.
		return Application.Current?.TryFindResource(key) ?? Brushes.Gray;
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
		throw new NotSupportedException();
}

/// <summary>True as Visible, else Collapsed.</summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
	/// <summary>
	/// Only a boxed true matches, so null or a non-bool value collapses.
	/// </summary>
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
		value is true ? Visibility.Visible : Visibility.Collapsed;

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
		throw new NotSupportedException();
}

/// <summary>False as Visible, else Collapsed.</summary>
public sealed class BoolToCollapsedConverter : IValueConverter
{
	/// <summary>
	/// The mirror of the converter above: null or a non-bool value shows as Visible.
	/// </summary>
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
		value is true ? Visibility.Collapsed : Visibility.Visible;

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
		throw new NotSupportedException();
}

/// <summary>A non-empty text shows; an empty or missing one collapses.</summary>
public sealed class TextToVisibilityConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
		string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
		throw new NotSupportedException();
}

/// <summary>A null object collapses, any other shows.</summary>
public sealed class NullToCollapsedConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
		value is null ? Visibility.Collapsed : Visibility.Visible;

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
		throw new NotSupportedException();
}

/// <summary>Share to a star length: 0-1, 0-100 with parameter "percent", the remainder from a 0-100 share with "rest".</summary>
public sealed class ShareToStarConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		// Only double and int are read; any other value, null included, counts as 0.
		var share = value is double d ? d : value is int i ? i : 0.0;
		// With "percent", 40 becomes 0.4. With "rest", 40 becomes 1 - 0.4 = 0.6. Without a
		// parameter the value is taken as already 0-1.
		if (parameter as string == "percent")
			share /= 100;
		if (parameter as string == "rest")
			share = 1 - share / 100;
		// The share is clamped to 0-1 and scaled to a star weight. For example, 0.6 gives 600* and
		// a rest column of 400*, so the grid splits 60/40; 1.5 gives 1000* and -0.2 gives 0*.
		return new GridLength(Math.Max(0, Math.Min(1, share)) * 1000, GridUnitType.Star);
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
		throw new NotSupportedException();
}
