/*
 * Attached boolean property that, when set true on a ComboBox, keeps mouse-wheel turns over the
 * closed box from reaching it and re-raises them as a MouseWheel event on its visual parent, so an
 * enclosing scroll container can scroll instead. Setting it false detaches the same two handlers.
 * While the dropdown is open, wheel input is left alone so the list scrolls normally.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WelvoVan.Services
{
    public static class ComboBoxWheelBehavior
    {
        /// <summary>
        /// Default false; WPF only calls the change callback when the value actually changes, so
        /// setting true twice does not subscribe twice.
        /// </summary>
        public static readonly DependencyProperty EnableWheelScrollProperty =
            DependencyProperty.RegisterAttached(
                "EnableWheelScroll",
                typeof(bool),
                typeof(ComboBoxWheelBehavior),
                new PropertyMetadata(false, OnEnableWheelScrollChanged));

        public static bool GetEnableWheelScroll(DependencyObject obj)
        {
            return (bool)obj.GetValue(EnableWheelScrollProperty);
        }

        public static void SetEnableWheelScroll(DependencyObject obj, bool value)
        {
            obj.SetValue(EnableWheelScrollProperty, value);
        }

        private static void OnEnableWheelScrollChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // On any element other than a ComboBox the value is stored but has no effect.
            if (d is ComboBox combo)
            {
                if ((bool)e.NewValue)
                {
                    combo.PreviewMouseWheel += OnPreviewMouseWheel;
                    combo.MouseEnter += OnMouseEnter;
                }
                else
                {
                    combo.PreviewMouseWheel -= OnPreviewMouseWheel;
                    combo.MouseEnter -= OnMouseEnter;
                }
            }
        }

        private static void OnMouseEnter(object sender, MouseEventArgs e)
        {
            // Intentionally empty; the mouse wheel event is routed to the parent container instead.
        }

        private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is ComboBox combo)
            {
                if (combo.IsDropDownOpen)
                {
                    return;
                }

                // Marking the preview event handled stops the ComboBox's own wheel handling, which
                // would otherwise change the selected item.
                e.Handled = true;
                // Only the direct visual parent is used; if there is none, the wheel turn is
                // simply swallowed.
                var parent = VisualTreeHelper.GetParent(combo) as UIElement;
                if (parent != null)
                {
                    // A fresh args object is needed because a routed event args instance cannot be
                    // re-raised as another event; MouseWheelEvent bubbles, so any ancestor
                    // ScrollViewer receives it with the combo box as Source.
                    parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                    {
                        RoutedEvent = UIElement.MouseWheelEvent,
                        Source = combo
                    });
                }
            }
        }
    }
}
