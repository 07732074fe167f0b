namespace Patch.Management.BackupConsole.Views;

using System.Windows;
using System.Windows.Controls;

/// <summary>
/// The console's dialog: texts and fields from the top down, the buttons in a row under them. A button
/// closes the dialog only where its caller sets <see cref="Window.DialogResult"/>; the cancel button
/// closes it without a result.
/// </summary>
public sealed class ConsoleDialog : Window
{
	private readonly StackPanel _body = new() { Margin = new Thickness(20, 18, 20, 8) };
	private readonly StackPanel _buttons = new()
	{
		Orientation = Orientation.Horizontal,
		HorizontalAlignment = HorizontalAlignment.Right,
		Margin = new Thickness(20, 8, 20, 16),
	};

	public ConsoleDialog(Window? owner, string title)
	{
		Title = title;
		// An owner that is not shown yet cannot own a dialog.
		if (owner is { IsLoaded: true })
		{
			Owner = owner;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
		}
		else
		{
			WindowStartupLocation = WindowStartupLocation.CenterScreen;
		}
		Width = 480;
		SizeToContent = SizeToContent.Height;
		ResizeMode = ResizeMode.NoResize;
		ShowInTaskbar = false;
		SetResourceReference(BackgroundProperty, "SurfaceBrush");
		SetResourceReference(ForegroundProperty, "TextBrush");
		var heading = new TextBlock { Text = title, Margin = new Thickness(0, 0, 0, 10) };
		heading.SetResourceReference(StyleProperty, "Heading");
		_body.Children.Add(heading);
		var layout = new DockPanel();
		DockPanel.SetDock(_buttons, Dock.Bottom);
		layout.Children.Add(_buttons);
		layout.Children.Add(new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 560 });
		Content = layout;
	}

	/// <summary>A wrapped text; its style is a resource key.</summary>
	public TextBlock AddText(string text, string? style = null)
	{
		var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
		if (style is not null)
			block.SetResourceReference(StyleProperty, style);
		_body.Children.Add(block);
		return block;
	}

	/// <summary>The label of the field added after it.</summary>
	public TextBlock AddLabel(string text)
	{
		var label = new TextBlock { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0) };
		_body.Children.Add(label);
		return label;
	}

	public void AddElement(UIElement element) => _body.Children.Add(element);

	/// <summary>A button of the row, in the order they are added; its style is a resource key.</summary>
	public Button AddButton(string text, string style)
	{
		var button = new Button { Content = text, Margin = new Thickness(8, 0, 0, 0) };
		button.SetResourceReference(StyleProperty, style);
		_buttons.Children.Add(button);
		return button;
	}

	/// <summary>The button that closes the dialog without a result; Escape presses it.</summary>
	public Button AddCancel(string text)
	{
		var button = AddButton(text, "StandardButton");
		button.IsCancel = true;
		return button;
	}
}
