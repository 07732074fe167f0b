/*
 * Defines an attached bool, HasVerticalBar, defaulting to false, with the standard static Get/Set
 * pair; the class only stores the value, so its meaning comes from whatever reads or writes it.
 */
using System.Windows;
using System.Windows.Controls;

namespace Guardian.Components
{
    public static class ListScroll
    {
        public static readonly DependencyProperty HasVerticalBarProperty =
            DependencyProperty.RegisterAttached(
                "HasVerticalBar",
                typeof(bool),
                typeof(ListScroll),
                new PropertyMetadata(false));

        public static bool GetHasVerticalBar(DependencyObject element)
        {
            return (bool)element.GetValue(HasVerticalBarProperty);
        }

        public static void SetHasVerticalBar(DependencyObject element, bool value)
        {
            element.SetValue(HasVerticalBarProperty, value);
        }
    }
}
