/*
 * Builds the pieces of the timeline's transition context menu and an overlap test used alongside
 * it. A titled submenu holds one embedded item that shows a grid of thumbnail tiles. Separate
 * checkable items cover easing mode and easing names. Releasing the mouse on a tile calls
 * ApplyTransition with that name and closes the menu passed in. Clicking a checkable item calls
 * ApplyTransition or ApplyTransitionEasing. The current choice is found by comparing names with
 * currentTransition or the _transEase field, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WelvoVan.Controls;
using WelvoVan.Converters;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Utils;
using WelvoVan.ViewModels;

namespace WelvoVan.Views
{
    public partial class TimelineView : UserControl
    {
        /// <summary>
        /// Returns the submenu rather than adding it, so the caller decides where it goes. The menu
        /// argument is used only so a tile click can close the whole context menu.
        /// </summary>
        private MenuItem AddTransitionMenuItem(ContextMenu menu, string currentTransition, string title, IEnumerable<string> items, int columns = 3)
        {
            var parent = new MenuItem
            {
                Header = title,
                FontSize = 11.5,
                Foreground = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                Background = new SolidColorBrush(Color.FromRgb(24, 32, 46)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(45, 59, 82)),
            };
            // Turns off the popup slide or fade for this submenu's popup by overriding the system
            // resource key in its own resources.
            parent.Resources[SystemParameters.MenuPopupAnimationKey] = PopupAnimation.None;

            var list = items.ToList();
            int n = list.Count;
            // Ceiling division of the item count by the column count. For example, 7 items in 3
            // columns give (7+2)/3 = 3 rows. An empty list gives 0, which Math.Max raises to 1 so
            // the grid keeps a height.
            int rows = Math.Max(1, (n + columns - 1) / columns);

            // Each cell is 110 by 90, which is the 104 by 84 tile plus its 3-pixel margin on both
            // sides. So 3 columns and 3 rows give a 338 by 278 grid.
            var gridWidth = columns * 110 + 8;
            var gridHeight = rows * 90 + 8;
            var grid = new UniformGrid
            {
                Columns = columns,
                Rows = rows,
                Width = gridWidth,
                Height = gridHeight,
                Margin = new Thickness(2)
            };
            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(19, 26, 38)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(45, 59, 82)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(2),
                Child = grid
            };


            foreach (var name in list)
            {
                var itemName = name;
                // The highlight state is computed once per tile and reused by MouseLeave, so the
                // current tile gets its blue look back after hover.
                var isCurrent = string.Equals(name, currentTransition, System.StringComparison.OrdinalIgnoreCase);
                var border2 = new Border
                {
                    Width = 104,
                    Height = 84,
                    Margin = new Thickness(3),
                    CornerRadius = new CornerRadius(4),
                    Background = new SolidColorBrush(isCurrent ? Color.FromArgb(64, 59, 130, 246) : Color.FromRgb(30, 39, 56)),
                    BorderBrush = new SolidColorBrush(isCurrent ? Color.FromRgb(59, 130, 246) : Color.FromRgb(46, 59, 80)),
                    BorderThickness = new Thickness(isCurrent ? 1.5 : 1),
                    Padding = new Thickness(4),
                    Cursor = Cursors.Hand,
                    ToolTip = itemName
                };

                var stack = new StackPanel { Orientation = Orientation.Vertical };

                var thumbBorder = new Border
                {
                    Width = 94,
                    Height = 52,
                    CornerRadius = new CornerRadius(3),
                    ClipToBounds = true,
                    BorderThickness = new Thickness(1),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(96, 71, 85, 105))
                };
                // The thumbnail control is sized to match its clipping border exactly, and
                // ClipToBounds on that border keeps any drawing inside the rounded frame.
                var control = new TransitionThumbnailControl
                {
                    TransitionName = itemName,
                    Width = 94,
                    Height = 52
                };
                thumbBorder.Child = control;
                stack.Children.Add(thumbBorder);

                var labelText = new System.Windows.Controls.TextBlock
                {
                    Text = itemName,
                    FontSize = 10,
                    Foreground = new SolidColorBrush(isCurrent ? Color.FromRgb(96, 165, 250) : Color.FromRgb(226, 232, 240)),
                    FontWeight = isCurrent ? FontWeights.Bold : FontWeights.Normal,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(0, 4, 0, 0),
                    MaxHeight = 24,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                stack.Children.Add(labelText);

                border2.Child = stack;

                // New brushes are assigned on each hover change instead of editing the existing
                // ones.
                border2.MouseEnter += (_, _) =>
                {
                    border2.Background = new SolidColorBrush(Color.FromArgb(112, 59, 130, 246));
                    border2.BorderBrush = new SolidColorBrush(Color.FromRgb(96, 165, 250));
                };
                border2.MouseLeave += (_, _) =>
                {
                    border2.Background = new SolidColorBrush(isCurrent ? Color.FromArgb(64, 59, 130, 246) : Color.FromRgb(30, 39, 56));
                    border2.BorderBrush = new SolidColorBrush(isCurrent ? Color.FromRgb(59, 130, 246) : Color.FromRgb(46, 59, 80));
                };

                // Local function shared by both release handlers. It applies the transition and
                // then closes the entire context menu, not just this submenu.
                void ApplyNow()
                {
                    ApplyTransition(itemName);
                    menu.IsOpen = false;
                }

                // Marking the tunnelling release as handled also marks the bubbling release, so
                // the enclosing menu items do not act on the same click.
                border2.PreviewMouseLeftButtonUp += (s, args) =>
                {
                    args.Handled = true;
                    ApplyNow();
                };
                border2.MouseLeftButtonUp += (s, args) =>
                {
                    args.Handled = true;
                    ApplyNow();
                };

                grid.Children.Add(border2);
            }

            // StaysOpenOnClick stops a click inside the grid from closing the menu through normal
            // MenuItem handling. Closing is left to ApplyNow.
            var embeddedItem = new MenuItem { StaysOpenOnClick = true, Focusable = false, Header = border };
            // Replaces the MenuItem template with a bare ContentPresenter bound to Header. The
            // tile grid is then drawn without menu-item chrome such as the icon column or hover
            // highlight.
            var template = new ControlTemplate(typeof(MenuItem));
            var factory = new FrameworkElementFactory(typeof(ContentPresenter));
            factory.SetValue(ContentPresenter.ContentSourceProperty, "Header");
            factory.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding("Header") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            template.VisualTree = factory;
            embeddedItem.Template = template;
            parent.Items.Add(embeddedItem);

            return parent;
        }

        /// <summary>
        /// Adds a checkable entry straight to the menu. Clicking it sends kind to ApplyTransition,
        /// the same path the tiles use, and its check state comes from matching kind against
        /// currentTransition.
        /// </summary>
        private void AddEasingModeMenuItem(ContextMenu menu, string currentTransition, string kind)
        {
            var item = new MenuItem
            {
                Header = kind,
                IsCheckable = true,
                IsChecked = string.Equals(kind, currentTransition, System.StringComparison.OrdinalIgnoreCase),
                FontSize = 11.5,
                Foreground = new SolidColorBrush(Color.FromRgb(241, 245, 249))
            };
            item.Click += (s, args) => ApplyTransition(kind);
            menu.Items.Add(item);
        }

        /// <summary>
        /// Marks the entry checked when it equals the _transEase field, ignoring case. Clicking
        /// sends the name to ApplyTransitionEasing.
        /// </summary>
        private void AddEasingItem(ContextMenu menu, string name)
        {
            var isCurrent = string.Equals(_transEase, name, System.StringComparison.OrdinalIgnoreCase);
            var item = new MenuItem
            {
                Header = name,
                IsCheckable = true,
                IsChecked = isCurrent,
                FontSize = 11.5,
                Foreground = new SolidColorBrush(Color.FromRgb(241, 245, 249))
            };
            item.Click += (s, args) => ApplyTransitionEasing(name);
            menu.Items.Add(item);
        }

        private bool ClipHasOverlap(TimelineClip c)
        {
            if (c == null) return false;
            // Finds the owning track by Contains, so a clip that no track holds returns false.
            var track = Tracks.FirstOrDefault(tr => tr.Clips.Contains(c));
            if (track == null) return false;
            // An earlier overlap is a clip that starts at or before c and ends after c starts. For
            // c at 5 to 10, a clip at 3 to 6 matches, but one ending exactly at 5 does not.
            var prev = track.Clips.FirstOrDefault(ov => ov != c && ov.StartTime < c.EndTime && ov.EndTime > c.StartTime && ov.StartTime <= c.StartTime && ov.EndTime > c.StartTime);
            // A later overlap is a clip that starts at or after c's start and before c's end. For
            // c at 5 to 10, a clip at 8 to 12 matches, but one starting at 10 does not.
            var next = track.Clips.FirstOrDefault(ov => ov != c && ov.StartTime < c.EndTime && ov.EndTime > c.StartTime && ov.StartTime >= c.StartTime && ov.StartTime < c.EndTime);
            return prev != null || next != null;
        }
    }
}
