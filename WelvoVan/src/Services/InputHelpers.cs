/*
 * Decides whether a key event belongs to text entry by walking up the tree from the event's
 * original source, its source and the keyboard-focused element. The event counts as text entry if
 * any of these is, or sits inside, a TextBoxBase or PasswordBox.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WelvoVan.Services;

public static class InputHelpers
{
    public static bool IsTextEditingContext(KeyEventArgs e)
    {
        return IsTextEditingElement(e.OriginalSource as DependencyObject)
            || IsTextEditingElement(e.Source as DependencyObject)
            || IsTextEditingElement(Keyboard.FocusedElement as DependencyObject);
    }

    public static bool IsTextEditingElement(DependencyObject? element)
    {
        // A null start element, or a walk that reaches the root without a match, returns false.
        while (element is not null)
        {
            if (element is System.Windows.Controls.Primitives.TextBoxBase or PasswordBox)
            {
                return true;
            }

            DependencyObject? parent = null;

            if (element is Visual visual)
            {
                parent = VisualTreeHelper.GetParent(visual);
            }

            // The logical parent is the fallback when an element is not a Visual or has no visual
            // parent, so the walk can still climb past such gaps.
            if (parent is null && element is FrameworkElement frameworkElement)
            {
                parent = frameworkElement.Parent;
            }

            element = parent;
        }

        return false;
    }
}
