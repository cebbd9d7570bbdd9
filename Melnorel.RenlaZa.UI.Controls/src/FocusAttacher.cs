/*
 * Provides an attached boolean Focus property that moves focus to an element through FocusHelper
 * when the value changes to true.
 */
using System.Windows;

namespace Melnorel.RenlaZa.UI
{
    public class FocusAttacher
    {
        public static readonly DependencyProperty FocusProperty = DependencyProperty.RegisterAttached
        (
            "Focus",
            typeof(bool),
            typeof(FocusAttacher),
            new PropertyMetadata(false, FocusChanged)
        );
        public static bool GetFocus(DependencyObject d)
        {
            return (bool)d.GetValue(FocusProperty);
        }
        public static void SetFocus(DependencyObject d, bool value)
        {
            d.SetValue(FocusProperty, value);
        }
        /// <summary>
        /// Runs only on a change, so a second true does nothing until the value goes back to false;
        /// the sender must be a UIElement or the cast throws.
        /// </summary>
        private static void FocusChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                UIElement uiElement = (UIElement)sender;
                FocusHelper.Focus(uiElement);
            }
        }
    }
}
