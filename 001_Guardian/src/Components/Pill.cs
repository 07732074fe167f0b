/*
 * A content control that adds one bindable UiStatus, defaulting to Neutral, for its template to
 * style by status; it has no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace Guardian.Components
{
    public class Pill : ContentControl
    {
        public static readonly DependencyProperty StatusProperty =
            DependencyProperty.Register(
                nameof(Status),
                typeof(UiStatus),
                typeof(Pill),
                new PropertyMetadata(UiStatus.Neutral));

        public UiStatus Status
        {
            get => (UiStatus)GetValue(StatusProperty);
            set => SetValue(StatusProperty, value);
        }
    }
}
