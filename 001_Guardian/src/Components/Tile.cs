/*
 * A button carrying a tile's label, value, optional sub-text and UiStatus, plus a read-only
 * IsClickable flag that mirrors whether a Command is set. OnPropertyChanged watches the inherited
 * Command property and updates the flag on every change, so templates and bindings can tell a tile
 * that acts apart from one that only displays, without inspecting Command themselves.
 */
using System.Windows;
using System.Windows.Controls;

namespace Guardian.Components
{
    public class Tile : Button
    {
        /// <summary>
        /// Label and Value default to empty strings, while Sub defaults to null.
        /// </summary>
        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register(
                nameof(Label),
                typeof(string),
                typeof(Tile),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(
                nameof(Value),
                typeof(string),
                typeof(Tile),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty SubProperty =
            DependencyProperty.Register(
                nameof(Sub),
                typeof(string),
                typeof(Tile),
                new PropertyMetadata(default(string)));

        public static readonly DependencyProperty StatusProperty =
            DependencyProperty.Register(
                nameof(Status),
                typeof(UiStatus),
                typeof(Tile),
                new PropertyMetadata(UiStatus.Neutral));

        /// <summary>
        /// Registered read-only so only Tile can set it; it starts false, which matches a tile that
        /// has no Command.
        /// </summary>
        private static readonly DependencyPropertyKey IsClickablePropertyKey =
            DependencyProperty.RegisterReadOnly(
                nameof(IsClickable),
                typeof(bool),
                typeof(Tile),
                new PropertyMetadata(false));

        public static readonly DependencyProperty IsClickableProperty =
            IsClickablePropertyKey.DependencyProperty;

        public string Label
        {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public string Value
        {
            get => (string)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public string Sub
        {
            get => (string)GetValue(SubProperty);
            set => SetValue(SubProperty, value);
        }

        public UiStatus Status
        {
            get => (UiStatus)GetValue(StatusProperty);
            set => SetValue(StatusProperty, value);
        }

        public bool IsClickable => (bool)GetValue(IsClickableProperty);

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            // The base call comes first so Button's own handling of the change runs before the
            // mirror is updated.
            base.OnPropertyChanged(e);

            // Command is the writable DependencyProperty; IsClickable is its
            // read-only mirror.
            if (e.Property == CommandProperty)
            {
                // Any non-null command counts as clickable, even one whose CanExecute is false;
                // setting Command back to null resets the flag to false.
                SetValue(IsClickablePropertyKey, e.NewValue != null);
            }
        }
    }
}
