/*
 * Defines a lookless status banner whose state is held in bindable properties: a UiStatus level, a
 * title, optional detail text, and up to two actions, each a text plus a command. The class has no
 * logic of its own, and every property is a plain DependencyProperty wrapper. How the banner looks
 * and when its parts show therefore depends entirely on the control template applied to it and on
 * what is bound to these properties.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Guardian.Components
{
    public class InfoBar : Control
    {
        /// <summary>
        /// Status defaults to Warn, so a bar with no Status set is at the warning level, unlike
        /// Pill, StatusDot and Tile, which default to Neutral.
        /// </summary>
        public static readonly DependencyProperty StatusProperty =
            DependencyProperty.Register(
                nameof(Status),
                typeof(UiStatus),
                typeof(InfoBar),
                new PropertyMetadata(UiStatus.Warn));

        /// <summary>
        /// Title defaults to an empty string, while Detail, ActionText and SecondaryText default to
        /// null, so their getters return null until something sets them.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(
                nameof(Title),
                typeof(string),
                typeof(InfoBar),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty DetailProperty =
            DependencyProperty.Register(
                nameof(Detail),
                typeof(string),
                typeof(InfoBar),
                new PropertyMetadata(default(string)));

        public static readonly DependencyProperty ActionTextProperty =
            DependencyProperty.Register(
                nameof(ActionText),
                typeof(string),
                typeof(InfoBar),
                new PropertyMetadata(default(string)));

        public static readonly DependencyProperty ActionCommandProperty =
            DependencyProperty.Register(
                nameof(ActionCommand),
                typeof(ICommand),
                typeof(InfoBar),
                new PropertyMetadata(default(ICommand)));

        /// <summary>
        /// Only the primary action has a parameter property; SecondaryCommand has no matching
        /// parameter, so its command receives whatever its binding or template passes.
        /// </summary>
        public static readonly DependencyProperty ActionCommandParameterProperty =
            DependencyProperty.Register(
                nameof(ActionCommandParameter),
                typeof(object),
                typeof(InfoBar),
                new PropertyMetadata(default(object)));

        public static readonly DependencyProperty SecondaryTextProperty =
            DependencyProperty.Register(
                nameof(SecondaryText),
                typeof(string),
                typeof(InfoBar),
                new PropertyMetadata(default(string)));

        public static readonly DependencyProperty SecondaryCommandProperty =
            DependencyProperty.Register(
                nameof(SecondaryCommand),
                typeof(ICommand),
                typeof(InfoBar),
                new PropertyMetadata(default(ICommand)));

        public UiStatus Status
        {
            get => (UiStatus)GetValue(StatusProperty);
            set => SetValue(StatusProperty, value);
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string Detail
        {
            get => (string)GetValue(DetailProperty);
            set => SetValue(DetailProperty, value);
        }

        public string ActionText
        {
            get => (string)GetValue(ActionTextProperty);
            set => SetValue(ActionTextProperty, value);
        }

        public ICommand ActionCommand
        {
            get => (ICommand)GetValue(ActionCommandProperty);
            set => SetValue(ActionCommandProperty, value);
        }

        public object ActionCommandParameter
        {
            get => GetValue(ActionCommandParameterProperty);
            set => SetValue(ActionCommandParameterProperty, value);
        }

        public string SecondaryText
        {
            get => (string)GetValue(SecondaryTextProperty);
            set => SetValue(SecondaryTextProperty, value);
        }

        public ICommand SecondaryCommand
        {
            get => (ICommand)GetValue(SecondaryCommandProperty);
            set => SetValue(SecondaryCommandProperty, value);
        }
    }
}
