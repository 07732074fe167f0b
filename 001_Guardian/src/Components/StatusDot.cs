/*
 * A lookless control carrying one bindable UiStatus that defaults to Neutral; how each status
 * looks depends entirely on the control template applied to it.
 */
using System.Windows;
using System.Windows.Controls;

namespace Guardian.Components
{
    public class StatusDot : Control
    {
        public static readonly DependencyProperty StatusProperty =
            DependencyProperty.Register(
                nameof(Status),
                typeof(UiStatus),
                typeof(StatusDot),
                new PropertyMetadata(UiStatus.Neutral));

        public UiStatus Status
        {
            get => (UiStatus)GetValue(StatusProperty);
            set => SetValue(StatusProperty, value);
        }
    }
}
