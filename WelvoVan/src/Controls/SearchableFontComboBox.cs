/*
 * A ComboBox for font names whose editable text box also acts as a search filter over the default
 * collection view of its items. Typing sets a case-insensitive substring filter and opens the
 * dropdown. Return, losing focus while the list is closed, or closing the list commits the text by
 * choosing an exact match, then a prefix match, then a substring match, and falls back to the last
 * committed font; Escape returns to the committed font. _committedFont holds the last accepted
 * choice, _userTyped marks text not yet committed, and _isUpdatingText keeps text written by code
 * from counting as typing. Template parts are found in OnApplyTemplate, so the text handlers only
 * start working once a template that has those parts is applied.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace WelvoVan.Controls
{
    public class SearchableFontComboBox : ComboBox
    {
        private TextBox? _editableTextBox;
        private ToggleButton? _dropDownToggle;
        private bool _isUpdatingText = false;
        private bool _userTyped = false;
        /// <summary>
        /// Set by selection, commit or arrow moves; cancels and failed commits fall back to it.
        /// While it is empty those fallbacks leave SelectedItem unchanged.
        /// </summary>
        private string _committedFont = string.Empty;

        public SearchableFontComboBox()
        {
            // Recycling virtualization creates containers only for visible items, so
            // ContainerFromItem returns null for items off screen, which ScrollToItem handles with
            // a separate path.
            ScrollViewer.SetCanContentScroll(this, true);
            VirtualizingPanel.SetIsVirtualizing(this, true);
            VirtualizingPanel.SetVirtualizationMode(this, VirtualizationMode.Recycling);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Unhooking the parts of the previous template first prevents double subscriptions
            // when the template is applied again.
            if (_editableTextBox != null)
            {
                _editableTextBox.TextChanged -= EditableTextBox_TextChanged;
                _editableTextBox.PreviewKeyDown -= EditableTextBox_PreviewKeyDown;
                _editableTextBox.GotFocus -= EditableTextBox_GotFocus;
                _editableTextBox.LostFocus -= EditableTextBox_LostFocus;
            }

            if (_dropDownToggle != null)
            {
                _dropDownToggle.Click -= DropDownToggle_Click;
            }

            _editableTextBox = GetTemplateChild("PART_EditableTextBox") as TextBox;
            _dropDownToggle = GetTemplateChild("PART_DropDownToggle") as ToggleButton;

            if (_editableTextBox != null)
            {
                _editableTextBox.TextChanged += EditableTextBox_TextChanged;
                _editableTextBox.PreviewKeyDown += EditableTextBox_PreviewKeyDown;
                _editableTextBox.GotFocus += EditableTextBox_GotFocus;
                _editableTextBox.LostFocus += EditableTextBox_LostFocus;
                // The new text box starts empty, so it is filled with the current selection.
                SetEditableText(SelectedItem as string);
            }

            if (_dropDownToggle != null)
            {
                _dropDownToggle.Click += DropDownToggle_Click;
            }
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            // A newly selected string counts as committed: the typed state and the filter are
            // cleared so the full list shows again.
            if (e.AddedItems.Count > 0)
            {
                if (e.AddedItems[0] is string font)
                {
                    _userTyped = false;
                    _committedFont = font;
                    SetEditableText(font);
                    ClearFilter();
                    return;
                }
            }

            // With no string added, the text follows SelectedItem only when the user is not
            // typing, so a selection change during filtering does not overwrite the search text.
            if (!_userTyped && SelectedItem is string selectedFont)
            {
                _committedFont = selectedFont;
                SetEditableText(selectedFont);
            }
        }

        private void SetEditableText(string? text)
        {
            if (_editableTextBox == null) return;
            // The flag makes EditableTextBox_TextChanged ignore this write; finally resets it even
            // if setting Text throws.
            _isUpdatingText = true;
            try
            {
                _editableTextBox.Text = text ?? string.Empty;
            }
            finally
            {
                _isUpdatingText = false;
            }
        }

        private void EditableTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Selecting all lets the first keystroke replace the font name and start a new search.
            _editableTextBox?.SelectAll();
        }

        private void EditableTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Dropdown items keep focus while the popup is open, so focus can move
            // away from the editable text box without the user explicitly leaving
            // the combo box. Keep any typed filter text until the popup closes.
            if (IsDropDownOpen)
            {
                return;
            }

            if (_userTyped)
            {
                CommitTypedText();
            }
        }

        private void DropDownToggle_Click(object sender, RoutedEventArgs e)
        {
            // ToggleButton toggles before it raises Click, so true here means this click opened
            // the list; the list opens unfiltered, showing the selected font.
            if (IsDropDownOpen)
            {
                _userTyped = false;
                ClearFilter();
                string? committedFont = SelectedItem as string;
                if (committedFont != null)
                {
                    SetEditableText(committedFont);
                    // Scrolling is deferred to Loaded priority so the popup's item containers
                    // exist before ContainerFromItem is tried.
                    Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => ScrollToItem(committedFont));
                }
            }
        }

        private void EditableTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingText) return;

            _userTyped = true;
            // Trimmed, so " Arial " searches for "Arial" and a text of only spaces removes the
            // filter.
            string searchText = _editableTextBox?.Text?.Trim() ?? "";

            ICollectionView? view = CollectionViewSource.GetDefaultView(ItemsSource);
            if (view != null)
            {
                if (string.IsNullOrEmpty(searchText))
                {
                    view.Filter = null;
                }
                else
                {
                    view.Filter = item =>
                    {
                        if (item is not string s) return true;
                        // Keeps every item that is not a string and every string containing the
                        // text anywhere, ignoring case; for example "ri" keeps both "Arial" and
                        // "Calibri".
                        return s.StartsWith(searchText, StringComparison.OrdinalIgnoreCase) || s.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0;
                    };
                }
                view.Refresh();
            }

            if (!IsDropDownOpen)
            {
                IsDropDownOpen = true;
                // Opening the popup can take focus, so it is put back in the text box so typing
                // can go on.
                _editableTextBox?.Focus();
            }
        }

        private void EditableTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Down first opens the full, unfiltered list; once the list is open, Down and Up step
            // through the items the view shows. Up is swallowed while the list is closed.
            if (e.Key == Key.Down)
            {
                if (!IsDropDownOpen)
                {
                    IsDropDownOpen = true;
                    ClearFilter();
                }
                else
                {
                    MoveSelection(1);
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                if (IsDropDownOpen)
                {
                    MoveSelection(-1);
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                CancelTypedText();
                e.Handled = true;
            }
            else if (e.Key == Key.Return)
            {
                CommitTypedText();
                e.Handled = true;
            }
        }

        private void MoveSelection(int offset)
        {
            ICollectionView? view = CollectionViewSource.GetDefaultView(ItemsSource);
            if (view == null) return;

            List<object> items = view.Cast<object>().ToList();
            if (items.Count == 0) return;

            // With no selection, or a selection outside the filtered view, IndexOf gives -1, so
            // Down lands on index 0 and Up clamps to 0; with 5 items and index 4, Down stays at 4.
            int currentIndex = items.IndexOf(SelectedItem ?? string.Empty);
            int newIndex = Math.Clamp(currentIndex + offset, 0, items.Count - 1);

            if (newIndex >= 0 && newIndex < items.Count)
            {
                // A changed SelectedItem runs OnSelectionChanged, which commits it and clears the
                // filter, so later arrow presses step through the full list.
                _userTyped = false;
                SelectedItem = items[newIndex];
                if (SelectedItem is string font)
                {
                    _committedFont = font;
                    SetEditableText(font);
                    ScrollToItem(font);
                }
            }
        }

        private void ScrollToItem(object? item)
        {
            if (item == null) return;

            if (ItemContainerGenerator.ContainerFromItem(item) is FrameworkElement container)
            {
                container.BringIntoView();
                return;
            }

            // Fallback for items without a container: with CanContentScroll on, the vertical
            // offset counts items rather than pixels, so the index in ItemsSource serves as the
            // offset. This needs ItemsSource to be an IList and a template part named
            // DropDownList.
            if (GetTemplateChild("DropDownList") is ScrollViewer scrollViewer)
            {
                if (ItemsSource is System.Collections.IList list)
                {
                    int index = list.IndexOf(item);
                    if (index >= 0)
                    {
                        scrollViewer.ScrollToVerticalOffset(index);
                    }
                }
            }
        }

        /// <summary>
        /// Example: with "Arial" and "Calibri" listed, "arial" matches exactly, "ari" picks the
        /// prefix match Arial, and "libr" only reaches the substring step and picks Calibri; each
        /// step takes the first match in view order.
        /// </summary>
        private void CommitTypedText()
        {
            _userTyped = false;
            string searchText = _editableTextBox?.Text?.Trim() ?? "";
            ICollectionView? view = CollectionViewSource.GetDefaultView(ItemsSource);

            string? matchingFont = null;
            if (view != null && !string.IsNullOrEmpty(searchText))
            {
                List<string> items = view.Cast<object>().OfType<string>().ToList();

                // First check for exact match
                matchingFont = items.FirstOrDefault(f => f != null && string.Equals(f, searchText, StringComparison.OrdinalIgnoreCase));
                
                // If no exact match, check for item starting with searchText
                if (matchingFont == null)
                {
                    matchingFont = items.FirstOrDefault(f => f != null && f.StartsWith(searchText, StringComparison.OrdinalIgnoreCase));
                }

                // If still no match, check if contained
                if (matchingFont == null)
                {
                    matchingFont = items.FirstOrDefault(f => f != null && f.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0);
                }
            }

            if (matchingFont == null)
            {
                // Runs the same exact, prefix and substring order over the unfiltered ItemsSource
                // when the view gave no match, for example when there is no view; it needs
                // ItemsSource to be an IEnumerable<string>.
                if (ItemsSource is IEnumerable<string> allFonts && !string.IsNullOrEmpty(searchText))
                {
                    matchingFont = allFonts.FirstOrDefault(f => f != null && string.Equals(f, searchText, StringComparison.OrdinalIgnoreCase))
                        ?? allFonts.FirstOrDefault(f => f != null && f.StartsWith(searchText, StringComparison.OrdinalIgnoreCase))
                        ?? allFonts.FirstOrDefault(f => f != null && f.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0);
                }
            }

            // Clearing first lets the selection and the scroll work on the full list, which is
            // also where ScrollToItem takes its index.
            ClearFilter();

            if (matchingFont != null)
            {
                _committedFont = matchingFont;
                SelectedItem = matchingFont;
                ScrollToItem(matchingFont);
            }
            else
            {
                // Nothing matched, so the typed text is dropped and the last committed font is
                // selected again.
                ScrollToItem(_committedFont);
                if (!string.IsNullOrEmpty(_committedFont))
                {
                    SelectedItem = _committedFont;
                }
            }

            // If the list was open, closing it runs OnDropDownClosed, which sees _userTyped
            // already false, does not commit again and sets the text to the selection.
            IsDropDownOpen = false;
        }

        private void CancelTypedText()
        {
            _userTyped = false;
            ClearFilter();
            ScrollToItem(_committedFont);
            if (!string.IsNullOrEmpty(_committedFont))
            {
                SelectedItem = _committedFont;
            }
            IsDropDownOpen = false;
        }

        private void ClearFilter()
        {
            ICollectionView? view = CollectionViewSource.GetDefaultView(ItemsSource);
            if (view != null && view.Filter != null)
            {
                view.Filter = null;
                view.Refresh();
            }
        }

        protected override void OnDropDownClosed(EventArgs e)
        {
            base.OnDropDownClosed(e);
            // Closing the list, whether by clicking away or by picking an item, commits any typed
            // text; otherwise the box is reset to the selected font, or to the committed one when
            // nothing is selected.
            if (_userTyped)
            {
                CommitTypedText();
            }
            else
            {
                ClearFilter();
                SetEditableText(SelectedItem as string ?? _committedFont);
            }

            _userTyped = false;
        }

        protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
        {
            if (IsDropDownOpen)
            {
                return;
            }

            // While the list is closed the wheel event is marked handled before it reaches the
            // combo box; while it is open the list scrolls as usual.
            e.Handled = true;
        }
    }
}
