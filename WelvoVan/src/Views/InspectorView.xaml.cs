using System;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows;
using WelvoVan.Controls;
using WelvoVan.Models;
using WelvoVan.ViewModels;
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;

namespace WelvoVan.Views
{
    public partial class InspectorView : UserControl
    {
        /// <summary>
        /// Hex color strings from the string resources, in display order. BuildColorPalette turns
        /// each entry into one clickable swatch, and OnLoaded feeds this same list to every palette
        /// panel. If ColorConverter cannot parse an entry, the swatch is still created and drawn
        /// transparent, and clicking it still passes its string to the selection callback.
        /// </summary>
        private static readonly string[] s_colorPaletteCell = [
            WelvoVanStrings.Color_InspectorView_57,
            WelvoVanStrings.Color_InspectorView_0, WelvoVanStrings.Color_InspectorView_1, WelvoVanStrings.Color_InspectorView_2, WelvoVanStrings.Color_InspectorView_3, WelvoVanStrings.Color_InspectorView_4, WelvoVanStrings.Color_InspectorView_5,
            WelvoVanStrings.Color_InspectorView_6, WelvoVanStrings.Color_InspectorView_7, WelvoVanStrings.Color_InspectorView_8, WelvoVanStrings.Color_InspectorView_9, WelvoVanStrings.Color_InspectorView_10, WelvoVanStrings.Color_InspectorView_11,
            WelvoVanStrings.Color_InspectorView_12, WelvoVanStrings.Color_InspectorView_13, WelvoVanStrings.Color_InspectorView_14, WelvoVanStrings.Color_InspectorView_15, WelvoVanStrings.Color_InspectorView_16, WelvoVanStrings.Color_InspectorView_17,
            WelvoVanStrings.Color_InspectorView_18,
            WelvoVanStrings.Color_InspectorView_56,
            WelvoVanStrings.Color_InspectorView_19,
            WelvoVanStrings.Color_InspectorView_20, WelvoVanStrings.Color_InspectorView_21, WelvoVanStrings.Color_InspectorView_22, WelvoVanStrings.Color_InspectorView_23, WelvoVanStrings.Color_InspectorView_24, WelvoVanStrings.Color_InspectorView_25,
            WelvoVanStrings.Color_InspectorView_26, WelvoVanStrings.Color_InspectorView_27, WelvoVanStrings.Color_InspectorView_28, WelvoVanStrings.Color_InspectorView_29, WelvoVanStrings.Color_InspectorView_30, WelvoVanStrings.Color_InspectorView_31,
            WelvoVanStrings.Color_InspectorView_32, WelvoVanStrings.Color_InspectorView_33, WelvoVanStrings.Color_InspectorView_34, WelvoVanStrings.Color_InspectorView_35, WelvoVanStrings.Color_InspectorView_36, WelvoVanStrings.Color_InspectorView_37,
            WelvoVanStrings.Color_InspectorView_38, WelvoVanStrings.Color_InspectorView_39, WelvoVanStrings.Color_InspectorView_40, WelvoVanStrings.Color_InspectorView_41, WelvoVanStrings.Color_InspectorView_42, WelvoVanStrings.Color_InspectorView_43,
            WelvoVanStrings.Color_InspectorView_44, WelvoVanStrings.Color_InspectorView_45, WelvoVanStrings.Color_InspectorView_46, WelvoVanStrings.Color_InspectorView_47, WelvoVanStrings.Color_InspectorView_48, WelvoVanStrings.Color_InspectorView_49,
            WelvoVanStrings.Color_InspectorView_50, WelvoVanStrings.Color_InspectorView_51, WelvoVanStrings.Color_InspectorView_52, WelvoVanStrings.Color_InspectorView_53, WelvoVanStrings.Color_InspectorView_54, WelvoVanStrings.Color_InspectorView_55,
            WelvoVanStrings.Color_InspectorView_173, WelvoVanStrings.Color_InspectorView_174, WelvoVanStrings.Color_InspectorView_175, WelvoVanStrings.Color_InspectorView_176, WelvoVanStrings.Color_InspectorView_177, WelvoVanStrings.Color_InspectorView_178,
            WelvoVanStrings.Color_InspectorView_179, WelvoVanStrings.Color_InspectorView_180, WelvoVanStrings.Color_InspectorView_181, WelvoVanStrings.Color_InspectorView_182, WelvoVanStrings.Color_InspectorView_183, WelvoVanStrings.Color_InspectorView_184,
            WelvoVanStrings.Color_InspectorView_185, WelvoVanStrings.Color_InspectorView_186, WelvoVanStrings.Color_InspectorView_187, WelvoVanStrings.Color_InspectorView_188, WelvoVanStrings.Color_InspectorView_189, WelvoVanStrings.Color_InspectorView_190,
            WelvoVanStrings.Color_InspectorView_191, WelvoVanStrings.Color_InspectorView_192, WelvoVanStrings.Color_InspectorView_193, WelvoVanStrings.Color_InspectorView_194, WelvoVanStrings.Color_InspectorView_195, WelvoVanStrings.Color_InspectorView_196,
            WelvoVanStrings.Color_InspectorView_197, WelvoVanStrings.Color_InspectorView_198, WelvoVanStrings.Color_InspectorView_199, WelvoVanStrings.Color_InspectorView_200, WelvoVanStrings.Color_InspectorView_201, WelvoVanStrings.Color_InspectorView_202,
            WelvoVanStrings.Color_InspectorView_203, WelvoVanStrings.Color_InspectorView_204, WelvoVanStrings.Color_InspectorView_205, WelvoVanStrings.Color_InspectorView_206, WelvoVanStrings.Color_InspectorView_207, WelvoVanStrings.Color_InspectorView_208,
            WelvoVanStrings.Color_InspectorView_209, WelvoVanStrings.Color_InspectorView_210, WelvoVanStrings.Color_InspectorView_211, WelvoVanStrings.Color_InspectorView_212, WelvoVanStrings.Color_InspectorView_213, WelvoVanStrings.Color_InspectorView_214,
            WelvoVanStrings.Color_InspectorView_215, WelvoVanStrings.Color_InspectorView_216, WelvoVanStrings.Color_InspectorView_217, WelvoVanStrings.Color_InspectorView_218, WelvoVanStrings.Color_InspectorView_219, WelvoVanStrings.Color_InspectorView_220,
            WelvoVanStrings.Color_InspectorView_221, WelvoVanStrings.Color_InspectorView_222, WelvoVanStrings.Color_InspectorView_223, WelvoVanStrings.Color_InspectorView_224, WelvoVanStrings.Color_InspectorView_225, WelvoVanStrings.Color_InspectorView_226,
            WelvoVanStrings.Color_InspectorView_227, WelvoVanStrings.Color_InspectorView_228, WelvoVanStrings.Color_InspectorView_229, WelvoVanStrings.Color_InspectorView_230, WelvoVanStrings.Color_InspectorView_231, WelvoVanStrings.Color_InspectorView_232,
            WelvoVanStrings.Color_InspectorView_233, WelvoVanStrings.Color_InspectorView_234, WelvoVanStrings.Color_InspectorView_235, WelvoVanStrings.Color_InspectorView_236, WelvoVanStrings.Color_InspectorView_237, WelvoVanStrings.Color_InspectorView_238,
            WelvoVanStrings.Color_InspectorView_239, WelvoVanStrings.Color_InspectorView_240, WelvoVanStrings.Color_InspectorView_241, WelvoVanStrings.Color_InspectorView_242, WelvoVanStrings.Color_InspectorView_243, WelvoVanStrings.Color_InspectorView_244,
            WelvoVanStrings.Color_InspectorView_245, WelvoVanStrings.Color_InspectorView_246, WelvoVanStrings.Color_InspectorView_247, WelvoVanStrings.Color_InspectorView_248, WelvoVanStrings.Color_InspectorView_249, WelvoVanStrings.Color_InspectorView_250,
            WelvoVanStrings.Color_InspectorView_251, WelvoVanStrings.Color_InspectorView_252, WelvoVanStrings.Color_InspectorView_253, WelvoVanStrings.Color_InspectorView_254, WelvoVanStrings.Color_InspectorView_255, WelvoVanStrings.Color_InspectorView_256,
            WelvoVanStrings.Color_InspectorView_257, WelvoVanStrings.Color_InspectorView_258, WelvoVanStrings.Color_InspectorView_259, WelvoVanStrings.Color_InspectorView_260
        ];

        /// <summary>
        /// True only while SyncRichTextFromModel writes the font combo's SelectedItem.
        /// OnRichFontFamilyChanged returns early while it is set, so copying the model into the
        /// combo neither restyles the runs nor pushes an undo entry.
        /// </summary>
        bool _isSyncingRichTextTransform;
        /// <summary>
        /// Pointer position at the last left press on a tab header, in TabHeaderHost coordinates. A
        /// drag begins only once the pointer has moved at least the system minimum drag distance
        /// away from it.
        /// </summary>
        private Point _grabPoint;
        /// <summary>
        /// Tab pressed by way of its drag handle, waiting for the pointer to move far enough. It is
        /// null when the press was not on a handle, and then OnTabHeaderMouseMove never starts a
        /// drag.
        /// </summary>
        private InspectorTab? _pendingTabDrag;
        /// <summary>
        /// Tab being dragged. It is copied from _pendingTabDrag when the threshold is crossed and
        /// only means something while _isTabDragging is true.
        /// </summary>
        private InspectorTab _draggedTab;
        /// <summary>
        /// Set once the threshold is crossed and cleared on release. While it is true, each mouse
        /// move places the tab again without checking the threshold.
        /// </summary>
        private bool _isTabDragging;
        /// <summary>
        /// Start of a possible effect tile drag, taken with GetPosition(null) so that later moves
        /// measured the same way compare directly. It pairs with _draggedEffect, which is set only
        /// by a left press on a tile.
        /// </summary>
        private Point _effectDragStart;
        private ClipEffect _draggedEffect;
        /// <summary>
        /// Separate press state for dragging an effect row by its header, so a row drag and a tile
        /// drag do not overwrite each other's start point or effect.
        /// </summary>
        private Point _effectRowDragStart;
        private ClipEffect _effectRowDraggedEffect;
        /// <summary>
        /// Expansion state of the row at press time. OnEffectHeaderMouseMove restores it when the
        /// drag starts, so any expand or collapse caused by the pressing click is undone before the
        /// row is dragged.
        /// </summary>
        private bool _effectRowWasExpanded;
        /// <summary>
        /// Transform keyframe track that is currently loaded, set and cleared by the track's Loaded
        /// and Unloaded events. TransformKeyframeTrack searches the visual tree only while this is
        /// null.
        /// </summary>
        private TransformationTrackControl? _transformTrack;
        /// <summary>
        /// Attached per-run font size that ExtractRunsFromInline reads back. Its registered default
        /// of 54.0 matches the fallback size this class uses wherever no positive size is known.
        /// </summary>
        public static readonly DependencyProperty CanvasFontSizeProperty =
            DependencyProperty.RegisterAttached(
                WelvoVanStrings.RichText_RichTextCanvasFontSize, typeof(double), typeof(InspectorView), new PropertyMetadata(54.0));

        public static void SetCanvasFontSize(DependencyObject element, double value)
        {
            element.SetValue(CanvasFontSizeProperty, value);
        }

        public static double GetCanvasFontSize(DependencyObject element)
        {
            return (double)element.GetValue(CanvasFontSizeProperty);
        }

        // --- RichTextRunScale ---
        public static readonly DependencyProperty RunScaleProperty =
            DependencyProperty.RegisterAttached(
                WelvoVanStrings.RichText_RichTextScale, typeof(double), typeof(InspectorView), new PropertyMetadata(1.0));

        /// <summary>
        /// The scale, offset and rotation attached properties hold a per-run transform on document
        /// inlines. ExtractRunsFromInline copies them into TextRun.Scale, OffsetX, OffsetY and
        /// Rotation, so a run that never had them set gets the registered defaults: scale 1, and
        /// zero offsets and rotation.
        /// </summary>
        public static void SetRunScale(DependencyObject element, double value) =>
            element.SetValue(RunScaleProperty, value);

        public static double GetRunScale(DependencyObject element) =>
            (double)element.GetValue(RunScaleProperty);

        // --- RichTextRunOffsetX ---
        public static readonly DependencyProperty RunOffsetXProperty =
            DependencyProperty.RegisterAttached(
                WelvoVanStrings.RichText_RichTextOffsetX, typeof(double), typeof(InspectorView), new PropertyMetadata(0.0));

        public static void SetRunOffsetX(DependencyObject element, double value) =>
            element.SetValue(RunOffsetXProperty, value);

        public static double GetRunOffsetX(DependencyObject element) =>
            (double)element.GetValue(RunOffsetXProperty);

        // --- RichTextRunOffsetY ---
        public static readonly DependencyProperty RunOffsetYProperty =
            DependencyProperty.RegisterAttached(
                WelvoVanStrings.RichText_RichTextOffsetY, typeof(double), typeof(InspectorView), new PropertyMetadata(0.0));

        public static void SetRunOffsetY(DependencyObject element, double value) =>
            element.SetValue(RunOffsetYProperty, value);

        public static double GetRunOffsetY(DependencyObject element) =>
            (double)element.GetValue(RunOffsetYProperty);

        // --- RichTextRunRotation ---
        public static readonly DependencyProperty RunRotationProperty =
            DependencyProperty.RegisterAttached(
                WelvoVanStrings.RichText_RichTextRotation, typeof(double), typeof(InspectorView), new PropertyMetadata(0.0));

        public static void SetRunRotation(DependencyObject element, double value) =>
            element.SetValue(RunRotationProperty, value);

        public static double GetRunRotation(DependencyObject element) =>
            (double)element.GetValue(RunRotationProperty);

        /// <summary>
        /// Time of the last live effect reorder, shared by tile and row dragging. Tile drag-over
        /// waits 35 ms between reorders and row drag-over waits 200 ms. Resetting it to MinValue
        /// lets the next drag-over pass the check at once, which is why the end of a row drag and a
        /// row drop both reset it.
        /// </summary>
        private DateTime _lastEffectReorderHit = DateTime.MinValue;
        /// <summary>
        /// Window for the heading's own double-click check in OnEffectHeadingMouseDown, used
        /// alongside the ClickCount that WPF reports.
        /// </summary>
        private static readonly TimeSpan DoubleClickInterval = TimeSpan.FromMilliseconds(300);
        /// <summary>
        /// Heading clicked last, and when, for that check. Both are cleared after a detected double
        /// click, so a third click starts a new pair.
        /// </summary>
        private ClipEffect _doubleClickHeadingEffect;
        private DateTime _doubleClickHeadingTime = DateTime.MinValue;

        /// <summary>
        /// The handlers are attached after InitializeComponent, which creates the named elements
        /// they use; the DataContextChanged subscription also covers the first DataContext
        /// assignment.
        /// </summary>
        public InspectorView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            DataContextChanged += OnInspectorDataContextChanged;
        }

        private void OnInspectorDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The previous view model is unhooked first, so after the switch it no longer updates
            // this view or sends it transform requests.
            if (e.OldValue is InspectorViewModel oldVm)
            {
                oldVm.PropertyChanged -= OnInspectorViewModelPropertyChanged;
                oldVm.RequestApplySelectedTextTransform -= OnRequestApplySelectedTextTransform;
            }

            if (e.NewValue is InspectorViewModel newVm)
            {
                newVm.PropertyChanged += OnInspectorViewModelPropertyChanged;
                newVm.RequestApplySelectedTextTransform += OnRequestApplySelectedTextTransform;
                // The font combo sync is queued at Background priority instead of running here, so
                // it runs after higher-priority dispatcher work such as bindings that react to the
                // new DataContext.
                if (newVm.IsTextClipSelected)
                {
                    Dispatcher.InvokeAsync(() => SyncRichTextFromModel(), DispatcherPriority.Background);
                }
            }
        }

        private void OnRequestApplySelectedTextTransform(double? scale, double? ox, double? oy, double? rot)
        {
            ApplyTransformToSelectedRange(scale, ox, oy, rot, null);
        }

        private void OnInspectorViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The font combo is synced again when the clip changes, when the selected broken
            // component changes, or when the selected tab changes to Text. The tab test reads the
            // sender, so it only matches when an InspectorViewModel raised the event.
            if (e.PropertyName == nameof(InspectorViewModel.TargetClip) ||
                e.PropertyName == nameof(InspectorViewModel.SelectedBrokenComponent) ||
                (e.PropertyName == nameof(InspectorViewModel.SelectedTab) && ((sender as InspectorViewModel)?.SelectedTab == InspectorTab.Text)))
            {
                // The text-clip test reads the current DataContext. As on a DataContext change,
                // the sync is deferred to Background priority, so it runs after the property
                // change and any higher-priority work it queued.
                if (DataContext is InspectorViewModel vm && vm.IsTextClipSelected)
                {
                    Dispatcher.InvokeAsync(() => SyncRichTextFromModel(), DispatcherPriority.Background);
                }
            }
        }

        /// <summary>
        /// Runs when the control enters the tree. It orders the tab headers from the view model,
        /// fills the font and alignment-category combos, builds every color palette, and syncs the
        /// font combo when a text clip is selected.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ApplyTabOrder();
            if (RichTextFontCombo != null)
            {
                var fonts = Services.FontService.AllFontNames;
                RichTextFontCombo.ItemsSource = fonts;
                // The project font is matched case-insensitively. If it is not in the list the
                // first font is chosen, and an empty list leaves the combo with no selection.
                RichTextFontCombo.SelectedItem = fonts.FirstOrDefault(f => f.Equals(Services.ProjectDocumentDatabase.ProjectFontName, StringComparison.OrdinalIgnoreCase)) ?? fonts.FirstOrDefault();
            }
            if (AlignCategoryCombo != null)
            {
                AlignCategoryCombo.ItemsSource = new[] { WelvoVanStrings.General_InspectorView_3, WelvoVanStrings.General_InspectorView_4 };
            }

            // Rich text swatches go through ApplyRichColor, which recolors the text runs inside an
            // undo snapshot; the palettes below only set a color property on the view model.
            BuildColorPalette(RichTextColorPalettePanel, hex => ApplyRichColor(hex));

            // This sync runs straight away, while the DataContext and property-change paths defer
            // it to the dispatcher.
            if (DataContext is InspectorViewModel vm && vm.IsTextClipSelected)
            {
                SyncRichTextFromModel();
            }

            // Each palette lambda reads DataContext when a swatch is clicked, not when the palette
            // is built, so it writes into whichever view model is current at click time.
            BuildColorPalette(OutlineColorPalettePanel, hex =>
            {
                if (DataContext is InspectorViewModel vm) vm.OutlineColorHex = hex;
            });
            BuildColorPalette(TextOutlineColorPalettePanel, hex =>
            {
                if (DataContext is InspectorViewModel vm) vm.TextOutlineColorHex = hex;
            });
            BuildColorPalette(ShapeStrokeColorPalettePanel, hex =>
            {
                if (DataContext is InspectorViewModel vm) vm.ShapeStrokeColorHex = hex;
            });
            BuildColorPalette(ShapeFillColorPalettePanel, hex =>
            {
                if (DataContext is InspectorViewModel vm) vm.ShapeFillColorHex = hex;
            });
            BuildColorPalette(BackgroundColorPalettePanel, hex =>
            {
                if (DataContext is InspectorViewModel vm) vm.BackgroundColorHex = hex;
            });
        }

        /// <summary>
        /// Handler for animation combo dropdowns. It finds the dropdown popup by its template part
        /// name and moves its HorizontalOffset away and back; changing the offset makes the Popup
        /// recompute its placement. If the template has no such part, or the part is not a Popup,
        /// nothing changes.
        /// </summary>
        private void OnAnimationComboBoxDropDownOpened(object sender, EventArgs e)
        {
            if (sender is ComboBox cb)
            {
                var popup = cb.Template?.FindName(WelvoVanStrings.General_InspectorView_5, cb) as Popup;
                if (popup != null)
                {
                    // Force re-layout of popup to align with combobox
                    double oldOffset = popup.HorizontalOffset;
                    popup.HorizontalOffset = oldOffset + 0.001;
                    popup.HorizontalOffset = oldOffset;
                }
            }
        }

        /// <summary>
        /// Depth-first walk of the visual tree below parent that closes every open ComboBox
        /// dropdown. An open ComboBox is closed but its own children are not visited; every other
        /// child, including a closed ComboBox, is searched further.
        /// </summary>
        private static void CloseOpenPopups(DependencyObject parent)
        {
            if (parent == null) return;
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is ComboBox cb && cb.IsDropDownOpen)
                {
                    cb.IsDropDownOpen = false;
                }
                else
                {
                    CloseOpenPopups(child);
                }
            }
        }

        /// <summary>
        /// Makes the header items of TabHeaderHost follow vm.TabOrder. Each TabItem is keyed by
        /// parsing its Tag as an InspectorTab. Items with no string tag, an unparsable tag, or a
        /// tag already seen are left out of the map, so the first item with a given tag wins.
        /// </summary>
        private void ApplyTabOrder()
        {
            if (DataContext is not InspectorViewModel vm) return;

            Dictionary<InspectorTab, TabItem> tabItems = [];
            foreach (TabItem tabItem in TabHeaderHost.Items.OfType<TabItem>())
            {
                if (tabItem.Tag is not string tag || !Enum.TryParse(tag, out InspectorTab kind) || tabItems.ContainsKey(kind)) continue;
                tabItems[kind] = tabItem;
            }
            // TabOrder entries with no matching TabItem are skipped. Example: items A, B, C with
            // TabOrder C, A, B give kindOrdered C, A, B. An empty result returns before the
            // selection is touched.
            List<TabItem> kindOrdered = vm.TabOrder.Where(tabItems.ContainsKey).Select(t => tabItems[t]).ToList();
            if (kindOrdered.Count == 0) return;

            List<TabItem> data = TabHeaderHost.Items.OfType<TabItem>().ToList();
            // The positional comparison runs only when the counts match, because the or
            // short-circuits, so both index lookups stay in range. When a reorder happens, every
            // TabItem is removed and only those in kindOrdered are added back, so a TabItem whose
            // kind is absent from TabOrder is no longer in the host afterwards.
            bool needsReorder = data.Count != kindOrdered.Count ||
                                data.Where((_, i) => data[i] != kindOrdered[i]).Any();
            if (needsReorder)
            {
                foreach (TabItem tabItem in data) TabHeaderHost.Items.Remove(tabItem);
                foreach (TabItem tabItem in kindOrdered) TabHeaderHost.Items.Add(tabItem);
            }
            // The selection is set after the remove and re-add, which can change which item is
            // selected. Only then is the view model told that the order has been applied.
            TabHeaderHost.SelectedIndex = vm.SelectedTabIndex;
            vm.NotifyTabOrderChanged();
        }

        /// <summary>
        /// Climbs from the element hit by the mouse to its TabItem. It returns that tab's kind only
        /// if the climb passed an element whose Tag equals the handle marker, so a press elsewhere
        /// on the header returns null. Visual and Visual3D nodes climb with VisualTreeHelper and
        /// other nodes, such as text content elements, with LogicalTreeHelper, because
        /// VisualTreeHelper.GetParent accepts only visual nodes.
        /// </summary>
        private static InspectorTab? TabHeaderAt(DependencyObject source)
        {
            bool insideHandle = false;
            while (source is not null)
            {
                if ((source as FrameworkElement)?.Tag as string == WelvoVanStrings.General_InspectorView_6)
                {
                    insideHandle = true;
                }
                if (source is TabItem tabItem &&
                    tabItem.Tag is string tag &&
                    Enum.TryParse(tag, out InspectorTab kind))
                {
                    return insideHandle ? kind : null;
                }
                source = source is Visual || source is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(source)
                    : LogicalTreeHelper.GetParent(source);
            }
            return null;
        }

        /// <summary>
        /// Arms a possible tab drag on a left press; other buttons leave the previous state alone.
        /// _isTabDragging is cleared so that every new press restarts the threshold check.
        /// </summary>
        private void OnTabHeaderPressed(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            _grabPoint = e.GetPosition(TabHeaderHost);
            _pendingTabDrag = TabHeaderAt(e.OriginalSource as DependencyObject);
            _isTabDragging = false;
        }

        /// <summary>
        /// Drives a live tab drag. Nothing moves until the pointer leaves the minimum drag distance
        /// on at least one axis. After that, every move finds the target slot again, moves the tab
        /// at once and applies the header order again.
        /// </summary>
        private void OnTabHeaderMouseMove(object sender, MouseEventArgs e)
        {
            if (DataContext is not InspectorViewModel vm) return;
            if (e.LeftButton != MouseButtonState.Pressed) return;
            Point position = e.GetPosition(TabHeaderHost);
            if (!_isTabDragging)
            {
                if (_pendingTabDrag is null) return;
                Vector distance = _grabPoint - position;
                if (Math.Abs(distance.X) < SystemParameters.MinimumHorizontalDragDistance &&
                    Math.Abs(distance.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                _draggedTab = _pendingTabDrag.Value;
                _pendingTabDrag = null;
                _isTabDragging = true;
            }
            // The index is counted in insertion slots, one more than the number of tabs. A slot
            // right of the dragged tab is one past its target, as the tab leaves its own place
            // first. A drop past the last tab is clamped to the last index.
            int to = DropIndexAt(position);
            // Example: TabOrder A, B, C, with A dragged (from 0) and the pointer over the right
            // half of B. DropIndexAt gives slot 2, the decrement makes it 1, and A moves to give
            // B, A, C. The slot comes from the header items while from comes from TabOrder; the
            // two agree because ApplyTabOrder lays the items out in TabOrder order.
            int from = vm.TabOrder.IndexOf(_draggedTab);
            if (to > from) to--;
            // A negative from means the dragged tab is no longer in TabOrder. A to equal to from
            // means the pointer is still over the tab's own place, so nothing moves.
            if (from < 0 || to < 0 || to == from) return;
            // After the decrement, a slot past the last tab exceeds the last index only when the
            // header host holds more items than TabOrder has entries.
            if (to > vm.TabOrder.Count - 1) to = vm.TabOrder.Count - 1;
            vm.TabOrder.Move(from, to);
            ApplyTabOrder();
        }

        /// <summary>
        /// Maps a pointer X position to an insertion slot between header items, scanning left to
        /// right. A point left of a tab's left edge gives that tab's index; a point on a tab gives
        /// its index on the left half and the next index on the right half; a point past every tab
        /// gives the item count. Only X is used, and items with no generated container are skipped.
        /// Example: tabs spanning 0 to 80 and 80 to 160, with X = 130, hit the second tab 50 past
        /// its left edge, which is not below the half width 40, so the slot is 2.
        /// </summary>
        private int DropIndexAt(Point position)
        {
            int count = TabHeaderHost.Items.Count;
            for (int i = 0; i < count; i++)
            {
                if (TabHeaderHost.ItemContainerGenerator.ContainerFromIndex(i) is not TabItem container) continue;
                Point topLeft = container.TranslatePoint(new Point(0, 0), TabHeaderHost);
                double left = topLeft.X;
                double right = topLeft.X + container.ActualWidth;
                if (position.X < left) return i;
                if (position.X < right) return position.X - left < (right - left) / 2 ? i : i + 1;
            }
            return count;
        }

        /// <summary>
        /// Ends both an armed and an active tab drag. The order already changed during the moves,
        /// so nothing is applied here.
        /// </summary>
        private void OnTabHeaderReleased(object sender, MouseButtonEventArgs e)
        {
            _pendingTabDrag = null;
            _isTabDragging = false;
        }

        /// <summary>
        /// The RelayCommand attribute makes the toolkit generate a command property for this
        /// method, here MoveTabLeftCommand, whose parameter is the tab to move.
        /// </summary>
        [RelayCommand]
        private void MoveTabLeft(InspectorTab? tab) => MoveTab(tab, -1);

        [RelayCommand]
        private void MoveTabRight(InspectorTab? tab) => MoveTab(tab, +1);

        /// <summary>
        /// Moves a tab one place left or right in TabOrder. A null tab, a tab not in TabOrder, or a
        /// move past either end does nothing, so the first tab cannot move left and the last cannot
        /// move right.
        /// </summary>
        private void MoveTab(InspectorTab? tab, int delta)
        {
            if (DataContext is not InspectorViewModel vm || tab is null) return;
            int from = vm.TabOrder.IndexOf(tab.Value);
            int to = from + delta;
            if (from < 0 || to < 0 || to >= vm.TabOrder.Count) return;
            vm.TabOrder.Move(from, to);
            ApplyTabOrder();
        }

        [RelayCommand]
        private void ResetTabOrder()
        {
            // Rebuilds TabOrder from every InspectorTab value, in the order Enum.GetValues returns
            // them (by underlying value), then applies it to the headers.
            if (DataContext is not InspectorViewModel vm) return;
            vm.TabOrder.Clear();
            foreach (InspectorTab tabEntry in Enum.GetValues<InspectorTab>()) vm.TabOrder.Add(tabEntry);
            ApplyTabOrder();
        }

        /// <summary>
        /// Cancels the context menu by marking the event handled when the right press lands inside
        /// a UniformGrid that acts as an items host. A press anywhere else lets the menu open.
        /// </summary>
        private void OnTabHeaderContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (e.OriginalSource is DependencyObject dep)
            {
                UniformGrid? headerHost = FindVisualAncestor<UniformGrid>(dep);
                if (headerHost?.IsItemsHost == true)
                {
                    e.Handled = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Turns each wheel event into a fixed 48-pixel horizontal scroll, however large Delta is.
        /// Wheel down moves right; wheel up moves left and stops at offset 0. Marking the event
        /// handled keeps an outer container from scrolling as well.
        /// </summary>
        private void OnEffectTabsScrollViewerPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is ScrollViewer scrollViewer)
            {
                double tileStep = 48.0;
                if (e.Delta < 0)
                {
                    scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset + tileStep);
                }
                else
                {
                    scrollViewer.ScrollToHorizontalOffset(Math.Max(0, scrollViewer.HorizontalOffset - tileStep));
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// A press on a check box or button inside the tile is left to that control: it neither
        /// selects the effect nor arms a drag. Otherwise the tile's effect is selected and
        /// remembered as a drag candidate, and OnEffectTabMouseMove starts the drag itself.
        /// </summary>
        private void OnEffectTabPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is DependencyObject dep)
            {
                var checkBox = FindVisualAncestor<CheckBox>(dep);
                var button = FindVisualAncestor<Button>(dep);
                if (checkBox != null || button != null) return;
            }

            if (sender is FrameworkElement fe && fe.DataContext is ClipEffect effect)
            {
                if (DataContext is InspectorViewModel vm)
                {
                    vm.SelectVideoEffect(effect);
                }

                _effectDragStart = e.GetPosition(null);
                _draggedEffect = effect;
            }
        }

        /// <summary>
        /// A right press selects the tile's effect without arming a drag, so _draggedEffect keeps
        /// whatever the last left press set.
        /// </summary>
        private void OnEffectTabPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is ClipEffect effect)
            {
                if (DataContext is InspectorViewModel vm)
                {
                    vm.SelectVideoEffect(effect);
                }
            }
        }

        /// <summary>
        /// Starts the tile drag once the pointer has moved more than the system drag distance on
        /// either axis since the press. DoDragDrop blocks until the drop or cancel, and the live
        /// reorders from OnEffectTabDragOver happen while it runs, all between the snapshot
        /// recorded before it and the commit after it.
        /// </summary>
        private void OnEffectTabMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && _draggedEffect != null)
            {
                Point currentPoint = e.GetPosition(null);
                Vector diff = _effectDragStart - currentPoint;
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    if (sender is FrameworkElement fe)
                    {
                        if (DataContext is InspectorViewModel vm)
                        {
                            var effect = _draggedEffect;
                            // IsBeingDragged is cleared in the finally block even if the drag
                            // operation throws, so the tile cannot be left in its dragged state.
                            effect.IsBeingDragged = true;
                            vm.RecordSnapshotBeforeEdit();
                            try
                            {
                                DragDrop.DoDragDrop(fe, effect, DragDropEffects.Move);
                            }
                            finally
                            {
                                effect.IsBeingDragged = false;
                                _draggedEffect = null;
                                // Live reorders during the drag are committed here, wherever the
                                // drop lands; after a drop on another effect nothing is left to commit.
                                vm.CommitSnapshotAfterEdit("Reorder Effect: " + effect.Name);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Accepts a drag only when the data is a ClipEffect and the tile under the pointer holds a
        /// different effect; anything else shows no drop effect. Accepted drags reorder the list
        /// live through LiveReorderEffect, at most once every 35 ms.
        /// </summary>
        private void OnEffectTabDragOver(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(typeof(ClipEffect)))
            {
                e.Effects = DragDropEffects.None;
                return;
            }

            if (e.Data.GetData(typeof(ClipEffect)) is not ClipEffect draggedEffect || sender is not FrameworkElement fe || fe.DataContext is not ClipEffect targetEffect || draggedEffect == targetEffect)
            {
                e.Effects = DragDropEffects.None;
                return;
            }

            e.Effects = DragDropEffects.Move;
            e.Handled = true;

            DateTime now = DateTime.UtcNow;
            // Example: with drag-over events 20 ms apart, the first reorders and the second
            // reports Move without reordering. The next reorder happens on the first event at
            // least 35 ms after the last one.
            if ((now - _lastEffectReorderHit).TotalMilliseconds < 35)
                return;
            _lastEffectReorderHit = now;

            if (DataContext is InspectorViewModel vm)
            {
                vm.LiveReorderEffect(draggedEffect, targetEffect);
            }
        }

        /// <summary>
        /// A drop on a different tile makes one last ReorderEffect and selects the dragged effect
        /// again. The undo commit is not made here; it happens in OnEffectTabMouseMove once
        /// DoDragDrop returns.
        /// </summary>
        private void OnEffectTabDrop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(typeof(ClipEffect))) return;
            if (e.Data.GetData(typeof(ClipEffect)) is not ClipEffect draggedEffect || sender is not FrameworkElement fe || fe.DataContext is not ClipEffect targetEffect || draggedEffect == targetEffect) return;

            if (DataContext is InspectorViewModel vm)
            {
                vm.ReorderEffect(draggedEffect, targetEffect);
                vm.SelectVideoEffect(draggedEffect);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Returns the nearest element of type T, starting with current itself. It climbs the
        /// visual tree for visual nodes and the logical tree for others, and returns null when
        /// current is null or nothing matches.
        /// </summary>
        private static T? FindVisualAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T t) return t;
                current = current is Visual or System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>
        /// Arms a row drag from the effect header unless the press hit a button, check box or text
        /// box inside it. As a Preview handler it runs before any bubbling mouse-down handler on
        /// the same route, so the expansion state saved here is the one before a heading toggle.
        /// </summary>
        private void OnEffectHeaderPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is DependencyObject dep)
            {
                var button = FindVisualAncestor<Button>(dep);
                var checkBox = FindVisualAncestor<CheckBox>(dep);
                var textBox = FindVisualAncestor<TextBox>(dep);
                if (button != null || checkBox != null || textBox != null) return;
            }

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (sender is FrameworkElement fe && fe.DataContext is ClipEffect effect)
                {
                    _effectRowDragStart = e.GetPosition(null);
                    _effectRowDraggedEffect = effect;
                    _effectRowWasExpanded = effect.IsExpanded;
                }
            }
        }

        /// <summary>
        /// Starts a row drag once the pointer passes the system drag distance. The row's expansion
        /// is restored first, then IsBeingDragged is set and the drag runs inside DoDragDrop. The
        /// finally block clears the drag state and resets the reorder throttle so the next drag
        /// reacts at once.
        /// </summary>
        private void OnEffectHeaderMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && _effectRowDraggedEffect != null)
            {
                Point currentPoint = e.GetPosition(null);
                Vector diff = _effectRowDragStart - currentPoint;
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    if (sender is FrameworkElement fe)
                    {
                        if (DataContext is InspectorViewModel vm)
                        {
                            var effect = _effectRowDraggedEffect;
                            if (effect.IsExpanded != _effectRowWasExpanded)
                                effect.IsExpanded = _effectRowWasExpanded;

                            effect.IsBeingDragged = true;
                            // The snapshot is taken before the drag, and live reorders edit the
                            // list during it. The matching commit happens in OnEffectRowDrop, or
                            // below when the drag ends outside a drop target.
                            vm.RecordSnapshotBeforeEdit();
                            try
                            {
                                DragDrop.DoDragDrop(fe, effect, DragDropEffects.Move);
                            }
                            finally
                            {
                                effect.IsBeingDragged = false;
                                _effectRowDraggedEffect = null;
                                _lastEffectReorderHit = DateTime.MinValue;
                                vm.CommitSnapshotAfterEdit("Reorder Effect: " + effect.Name);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Row drag-over: any ClipEffect drag shows as a move, even over its own row, before the
        /// 200 ms throttle is checked. A reorder needs both effects in ActiveVideoEffects at
        /// different indices, and the pointer must be past the middle of the target row in the
        /// direction of the drag.
        /// </summary>
        private void OnEffectRowDragOver(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(typeof(ClipEffect)))
            {
                e.Effects = DragDropEffects.None;
                return;
            }
            e.Effects = DragDropEffects.Move;
            e.Handled = true;

            DateTime now = DateTime.UtcNow;
            if ((now - _lastEffectReorderHit).TotalMilliseconds < 200)
                return;

            var draggedEffect = e.Data.GetData(typeof(ClipEffect)) as ClipEffect;
            if (sender is not FrameworkElement fe || fe.DataContext is not ClipEffect targetEffect)
                return;

            if (draggedEffect != null && draggedEffect != targetEffect)
            {
                if (DataContext is not InspectorViewModel vm)
                    return;

                int fromIndex = vm.ActiveVideoEffects.IndexOf(draggedEffect);
                int toIndex = vm.ActiveVideoEffects.IndexOf(targetEffect);

                if (fromIndex >= 0 && toIndex >= 0 && fromIndex != toIndex)
                {
                    double targetHeight = fe.ActualHeight;
                    // The half-height test keeps rows from swapping back and forth. Dragging down
                    // swaps only once the pointer is in the lower half of the target; dragging up
                    // swaps only in the upper half. Example: with effects A, B and A dragged over
                    // B at Y = 10 in a row 40 high, from 0 is less than to 1 and 10 is below 20,
                    // so nothing happens until Y reaches 20. A row with no height yet skips the
                    // test.
                    if (targetHeight > 0)
                    {
                        Point p = e.GetPosition(fe);
                        if (fromIndex < toIndex && p.Y < targetHeight * 0.5) return;
                        if (fromIndex > toIndex && p.Y > targetHeight * 0.5) return;
                    }

                    // The throttle clock restarts only when a swap actually happens, so rejected
                    // half-row checks do not delay the next attempt.
                    _lastEffectReorderHit = now;
                    AnimateEffectReorder(draggedEffect, targetEffect, () => vm.LiveReorderEffect(draggedEffect, targetEffect));
                }
            }
        }

        // Animates swapping of two effect tiles in the list
        private void AnimateEffectReorder(ClipEffect source, ClipEffect target, Action swapAction)
        {
            // Without the items control there is nothing to animate, so the swap is applied
            // directly.
            if (EffectsItemsControl == null)
            {
                swapAction();
                return;
            }

            // Container positions are measured before the swap, in EffectsItemsControl
            // coordinates. Example: a source top at 0 and a target top at 60 give an offset of 60;
            // after the swap the source container sits at 60 and starts drawn 60 higher, so it
            // appears to glide from its old place. If either container is missing, the offset
            // stays 0 and the swap happens without animation.
            var sourceContainer = EffectsItemsControl.ItemContainerGenerator.ContainerFromItem(source) as FrameworkElement;
            var targetContainer = EffectsItemsControl.ItemContainerGenerator.ContainerFromItem(target) as FrameworkElement;

            double offset = 0.0;
            if (sourceContainer != null && targetContainer != null)
            {
                // Calculate how much vertical height the source tile shifts
                Point sTopLeft = sourceContainer.TranslatePoint(new Point(0, 0), EffectsItemsControl);
                Point tTopLeft = targetContainer.TranslatePoint(new Point(0, 0), EffectsItemsControl);
                offset = tTopLeft.Y - sTopLeft.Y;
            }

            // Execute the actual underlying list swap
            swapAction();

            // Force layout refresh
            EffectsItemsControl.UpdateLayout();

            // An offset within 0.01 skips the animation. The containers are looked up again after
            // the swap and the forced layout pass, so the slide applies to whichever containers
            // hold the two items afterwards.
            if (Math.Abs(offset) > 0.01)
            {
                var sContainer = EffectsItemsControl.ItemContainerGenerator.ContainerFromItem(source) as FrameworkElement;
                var tContainer = EffectsItemsControl.ItemContainerGenerator.ContainerFromItem(target) as FrameworkElement;

                if (sContainer != null)
                {
                    // Source will move to target's slot, so start its animation from offset upwards (-offset)
                    SlideAnimateElement(sContainer, -offset);
                }
                if (tContainer != null)
                {
                    // Target will move to source's slot, so start its animation from offset downwards (+offset)
                    SlideAnimateElement(tContainer, offset);
                }
            }
        }

        /// <summary>
        /// Slides an element from startOffset back to its laid-out place over 180 ms with a cubic
        /// ease-out. An existing TranslateTransform is reused; any other RenderTransform is
        /// replaced by a new TranslateTransform. Clearing the running animation first lets the
        /// local Y be set, so a quick second swap restarts cleanly. On completion the animation is
        /// removed and Y set to 0, because a finished animation otherwise keeps holding its end
        /// value on the property.
        /// </summary>
        private static void SlideAnimateElement(FrameworkElement elem, double startOffset)
        {
            var transform = elem.RenderTransform as System.Windows.Media.TranslateTransform;
            if (transform == null)
            {
                transform = new System.Windows.Media.TranslateTransform();
                elem.RenderTransform = transform;
            }

            // Stop any existing animations
            transform.BeginAnimation(TranslateTransform.YProperty, null);
            transform.Y = startOffset;

            var anim = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = startOffset,
                To = 0.0,
                Duration = TimeSpan.FromMilliseconds(180),
                EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
            };
            anim.Completed += (s, e) =>
            {
                // Reset transform to default
                transform.BeginAnimation(TranslateTransform.YProperty, null);
                transform.Y = 0.0;
            };
            transform.BeginAnimation(TranslateTransform.YProperty, anim);
        }

        /// <summary>
        /// Moves an effect up one place through the view model's command, animated like a drag swap
        /// with the effect just above it as the target. The first effect, or one not in the list,
        /// is left alone.
        /// </summary>
        private void OnMoveEffectUpClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is ClipEffect effect)
            {
                if (DataContext is InspectorViewModel vm)
                {
                    int index = vm.ActiveVideoEffects.IndexOf(effect);
                    if (index > 0)
                    {
                        var targetEffect = vm.ActiveVideoEffects[index - 1];
                        AnimateEffectReorder(effect, targetEffect, () => vm.MoveEffectUpCommand.Execute(effect));
                    }
                }
            }
        }

        /// <summary>
        /// Counterpart for moving down; the last effect, or one not in the list, is left alone.
        /// </summary>
        private void OnMoveEffectDownClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is ClipEffect effect)
            {
                if (DataContext is InspectorViewModel vm)
                {
                    int index = vm.ActiveVideoEffects.IndexOf(effect);
                    if (index >= 0 && index < vm.ActiveVideoEffects.Count - 1)
                    {
                        var targetEffect = vm.ActiveVideoEffects[index + 1];
                        AnimateEffectReorder(effect, targetEffect, () => vm.MoveEffectDownCommand.Execute(effect));
                    }
                }
            }
        }

        /// <summary>
        /// The rows were already reordered live during drag-over, so the drop makes no reorder. It
        /// resets the throttle and commits the drag's snapshot, and marks the event handled only
        /// when a view model is present.
        /// </summary>
        private void OnEffectRowDrop(object sender, DragEventArgs e)
        {
            _lastEffectReorderHit = DateTime.MinValue;
            if (e.Data.GetData(typeof(ClipEffect)) is ClipEffect draggedEffect)
            {
                if (DataContext is InspectorViewModel vm)
                {
                    vm.CommitSnapshotAfterEdit("Reorder Effect: " + draggedEffect.Name);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Expands or collapses an effect on a double click of its heading. A press already
        /// handled, or one on a button, check box or text box, is ignored. The condition groups as
        /// (same effect and within 300 ms) or ClickCount of at least 2, so either test counts.
        /// Example: clicks on one heading at 0 ms and 200 ms toggle on the second; clicks at 0 ms
        /// and 400 ms only start a new pair. For an effect with CanExpand false, a double click
        /// only resets the pair.
        /// </summary>
        private void OnEffectHeadingMouseDown(object? sender, MouseButtonEventArgs e)
        {
            if (e.Handled) return;

            if (e.OriginalSource is DependencyObject dep)
            {
                var button = FindVisualAncestor<Button>(dep);
                var checkBox = FindVisualAncestor<CheckBox>(dep);
                var textBox = FindVisualAncestor<TextBox>(dep);
                if (button != null || checkBox != null || textBox != null) return;
            }

            if (sender is not FrameworkElement fe || fe.DataContext is not ClipEffect effect) return;

            DateTime now = DateTime.UtcNow;
            if (_doubleClickHeadingEffect == effect &&
                now - _doubleClickHeadingTime < DoubleClickInterval ||
                e.ClickCount >= 2)
            {
                _doubleClickHeadingEffect = null;
                _doubleClickHeadingTime = DateTime.MinValue;
                if (effect.CanExpand)
                    effect.IsExpanded = !effect.IsExpanded;
            }
            else
            {
                _doubleClickHeadingEffect = effect;
                _doubleClickHeadingTime = now;
            }
            // Every click that gets this far is marked handled, including the first click of a
            // pair.
            e.Handled = true;
        }

        private void OnEffectHeadingMouseUp(object? sender, MouseButtonEventArgs e) { }

        /// <summary>
        /// Adds an effect from the catalog on a double click. The name comes from the first of
        /// these: a string Tag, the Name of an AvailableEffectItem Tag, the Name of an
        /// AvailableEffectItem DataContext, or a string DataContext. Single clicks and items with
        /// no name do nothing.
        /// </summary>
        private void OnVideoEffectItemMouseDown(object sender, MouseButtonEventArgs e)
        {
            string? effectName = null;
            if (sender is FrameworkElement fe)
            {
                if (fe.Tag is string tagStr)
                    effectName = tagStr;
                else if (fe.Tag is AvailableEffectItem tagItem)
                    effectName = tagItem.Name;
                else if (fe.DataContext is AvailableEffectItem dcItem)
                    effectName = dcItem.Name;
                else if (fe.DataContext is string dcStr)
                    effectName = dcStr;
            }

            if (!string.IsNullOrEmpty(effectName) && e.ClickCount >= 2)
            {
                if (DataContext is InspectorViewModel vm)
                {
                    vm.AddEffectByName(effectName);
                    e.Handled = true;
                }
            }
        }

        // --- Rich Text Color Palette Drag & Wheel Scroll Implementation ---
        private StackPanel? _dragGamme = null;
        /// <summary>
        /// Palette strip drag state: the Border that clips the strip, and the strip itself. The
        /// strip scrolls by moving its left margin between 0 at the start and minus the overflow at
        /// the end.
        /// </summary>
        private Border? _dragContainer = null;
        /// <summary>
        /// Press position in container coordinates, and the strip's margin at that moment. Each
        /// move sets the margin from these two values, not from the previous move, so the strip
        /// follows the pointer's total travel since the press.
        /// </summary>
        private Point _dragStartPos;
        private double _dragStartOffset;
        /// <summary>
        /// Set once the pointer moves more than 4 pixels horizontally during a press, and reset on
        /// every new press. Swatch clicks are ignored while it is true, so ending a drag over a
        /// swatch does not pick that color.
        /// </summary>
        private bool _hasDraggedPalette = false;
        private Point _lastDragPos;
        /// <summary>
        /// Horizontal pixels moved between the last two move events. At release it decides whether
        /// inertia starts and how fast.
        /// </summary>
        private double _dragVelocity = 0.0;
        /// <summary>
        /// Inertia state. Each fling creates a new timer and stops the previous one. The strip and
        /// container are kept separate from the drag fields because those are cleared at release.
        /// </summary>
        private DispatcherTimer? _inertiaTimer = null;
        private double _inertiaVelocity = 0.0;
        private StackPanel? _inertiaGamme = null;
        private Border? _inertiaContainer = null;

        /// <summary>
        /// Fills panel with one 20 by 18 swatch per palette entry, clearing earlier children first
        /// so repeated builds do not duplicate swatches. Tag and tooltip hold the hex string, and
        /// onSelect receives the Tag on a left button release that was not part of a drag.
        /// </summary>
        private void BuildColorPalette(Panel panel, Action<string> onSelect)
        {
            if (panel == null) return;
            panel.Children.Clear();
            foreach (string hexColor in s_colorPaletteCell)
            {
                var color = new Border
                {
                    Width = 20,
                    Height = 18, 
                    Margin = new Thickness(1, 0, 1, 0),
                    CornerRadius = new CornerRadius(5),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(0x3C, 0xFF, 0xFF, 0xFF)),
                    BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand,
                    ToolTip = hexColor,
                    Tag = hexColor
                };

                // ColorConverter throws on a string it rejects. The swatch then gets a transparent
                // background and the build goes on.
                try { color.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hexColor)); }
                catch { color.Background = Brushes.Transparent; }

                // Reads _hasDraggedPalette at release time, so a press that moved 4 pixels or less
                // still counts as a click.
                color.MouseLeftButtonUp += (s, e) =>
                {
                    if (!_hasDraggedPalette)
                    {
                        if (color.Tag is string hex)
                        {
                            onSelect(hex);
                            e.Handled = true;
                        }
                    }
                };

                panel.Children.Add(color);
            }
        }

        /// <summary>
        /// Begins a possible strip drag on a Border whose Child is the StackPanel strip; other
        /// senders are ignored. Any running inertia is stopped, so the press catches the strip
        /// where it is.
        /// </summary>
        private void OnColorPaletteMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border container && container.Child is StackPanel gamme)
            {
                if (_inertiaTimer != null)
                {
                    _inertiaTimer.Stop();
                }
                _dragContainer = container;
                _dragGamme = gamme;
                _dragStartPos = e.GetPosition(container);
                _lastDragPos = _dragStartPos;
                _dragStartOffset = gamme.Margin.Left;
                _hasDraggedPalette = false;
                _dragVelocity = 0.0;
            }
        }

        /// <summary>
        /// Moves the strip with the pointer while the left button is down, clamping the margin
        /// between minus the overflow and 0. Smaller moves already shift the strip; the 4-pixel
        /// threshold only decides mouse capture, which keeps the drag going outside the container,
        /// and click suppression. Example: a strip 500 wide in a container 200 wide gives maxScroll
        /// 300; a start margin of -100 with deltaX -250 gives -350, clamped to -300.
        /// </summary>
        private void OnColorPaletteMouseMove(object sender, MouseEventArgs e)
        {
            if (_dragContainer == null || _dragGamme == null) return;

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point currentPos = e.GetPosition(_dragContainer);
                double deltaX = currentPos.X - _dragStartPos.X;

                if (Math.Abs(deltaX) > 4)
                {
                    _hasDraggedPalette = true;
                    if (!_dragContainer.IsMouseCaptured)
                    {
                        _dragContainer.CaptureMouse();
                    }
                }

                _dragVelocity = currentPos.X - _lastDragPos.X;
                _lastDragPos = currentPos;

                double totalWidth = _dragGamme.ActualWidth;
                double viewerWidth = _dragContainer.ActualWidth;
                double maxScroll = Math.Max(0, totalWidth - viewerWidth);

                double newOffset = _dragStartOffset + deltaX;
                newOffset = Math.Clamp(newOffset, -maxScroll, 0);

                _dragGamme.Margin = new Thickness(newOffset, 0, 0, 0);
            }
        }

        /// <summary>
        /// Ends the strip drag. Capture is released and the drag fields cleared before any inertia
        /// starts. A real drag whose last step exceeded 1.5 pixels is flung at 2.5 times that
        /// speed; example: a last step of -8 pixels starts inertia at -20 per tick.
        /// </summary>
        private void OnColorPaletteMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_dragContainer != null)
            {
                var gammeToAnimate = _dragGamme;
                var containerToAnimate = _dragContainer;
                if (_dragContainer.IsMouseCaptured)
                {
                    _dragContainer.ReleaseMouseCapture();
                }
                _dragGamme = null;
                _dragContainer = null;

                if (_hasDraggedPalette && gammeToAnimate != null && containerToAnimate != null)
                {
                    if (Math.Abs(_dragVelocity) > 1.5)
                    {
                        StartPaletteInertia(gammeToAnimate, containerToAnimate, _dragVelocity * 2.5);
                    }
                }
            }
        }

        /// <summary>
        /// Carries the strip on after release. The speed is clamped to plus or minus 40 pixels,
        /// applied every 16 ms, and multiplied by 0.88 each tick until it falls below 0.4. Example:
        /// starting at 20, the speed drops below 0.4 after 31 ticks, about half a second, having
        /// moved the strip about 163 pixels unless a bound clamps it first.
        /// </summary>
        private void StartPaletteInertia(StackPanel panel, Border border, double initialVelocity)
        {
            _inertiaTimer?.Stop();

            _inertiaGamme = panel;
            _inertiaContainer = border;
            _inertiaVelocity = Math.Clamp(initialVelocity, -40.0, 40.0);

            _inertiaTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            _inertiaTimer.Tick += (_, _) =>
            {
                if (_inertiaGamme == null || _inertiaContainer == null || Math.Abs(_inertiaVelocity) < 0.4)
                {
                    _inertiaTimer?.Stop();
                    return;
                }

                ScrollPalette(_inertiaGamme, _inertiaContainer, _inertiaVelocity);
                _inertiaVelocity *= 0.88;
            };
            _inertiaTimer.Start();
        }

        /// <summary>
        /// The wheel over a palette scrolls 36 pixels per event, after stopping any inertia. Wheel
        /// up moves the strip toward its start and wheel down toward its end.
        /// </summary>
        private void OnColorPaletteMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is Border container && container.Child is StackPanel gamme)
            {
                _inertiaTimer?.Stop();
                double step = e.Delta > 0 ? 36 : -36;
                ScrollPalette(gamme, container, step);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Swallows wheel events over the rich text area so they do not scroll an outer container.
        /// </summary>
        private void OnRichTextMouseWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// With Ctrl held, each wheel step changes the preset thumbnail width by 16, within 100 to
        /// 360, and consumes the event. Without Ctrl the event passes on untouched.
        /// </summary>
        private void OnPresetsPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (DataContext is InspectorViewModel vm)
                {
                    double delta = e.Delta > 0 ? 16.0 : -16.0;
                    vm.PresetThumbnailWidth = Math.Clamp(vm.PresetThumbnailWidth + delta, 100.0, 360.0);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Shifts the strip's margin by amount, clamped so the strip never moves right of its start
        /// or left past its end. A strip narrower than its container gets maxScroll 0 and stays at
        /// 0.
        /// </summary>
        private static void ScrollPalette(StackPanel panel, Border border, double amount)
        {
            var currentMargin = panel.Margin.Left;
            double maxScroll = Math.Max(0, panel.ActualWidth - border.ActualWidth);
            double newOffset = currentMargin + amount;
            newOffset = Math.Clamp(newOffset, -maxScroll, 0);

            panel.Margin = new Thickness(newOffset, 0, 0, 0);
        }

        /// <summary>
        /// Left buttons move the strip 50 pixels toward its start; right buttons move it 50 pixels
        /// toward its end.
        /// </summary>
        private void OnOutlineColorScrollLeft(object sender, RoutedEventArgs e) => ScrollPaletteByButton(OutlineColorPalettePanel, 50);
        private void OnOutlineColorScrollRight(object sender, RoutedEventArgs e) => ScrollPaletteByButton(OutlineColorPalettePanel, -50);
        private void OnTextOutlineColorScrollLeft(object sender, RoutedEventArgs e) => ScrollPaletteByButton(TextOutlineColorPalettePanel, 50);
        private void OnTextOutlineColorScrollRight(object sender, RoutedEventArgs e) => ScrollPaletteByButton(TextOutlineColorPalettePanel, -50);
        private void OnShapeFillColorScrollLeft(object sender, RoutedEventArgs e) => ScrollPaletteByButton(ShapeFillColorPalettePanel, 50);
        private void OnShapeFillColorScrollRight(object sender, RoutedEventArgs e) => ScrollPaletteByButton(ShapeFillColorPalettePanel, -50);
        private void OnShapeStrokeColorScrollLeft(object sender, RoutedEventArgs e) => ScrollPaletteByButton(ShapeStrokeColorPalettePanel, 50);
        private void OnShapeStrokeColorScrollRight(object sender, RoutedEventArgs e) => ScrollPaletteByButton(ShapeStrokeColorPalettePanel, -50);
        private void OnRichTextColorScrollLeft(object sender, RoutedEventArgs e) => ScrollPaletteByButton(RichTextColorPalettePanel, 50);
        private void OnRichTextColorScrollRight(object sender, RoutedEventArgs e) => ScrollPaletteByButton(RichTextColorPalettePanel, -50);
        private void OnBgColorScrollLeft(object sender, RoutedEventArgs e) => ScrollPaletteByButton(BackgroundColorPalettePanel, 50);
        private void OnBgColorScrollRight(object sender, RoutedEventArgs e) => ScrollPaletteByButton(BackgroundColorPalettePanel, -50);

        /// <summary>
        /// The strip's direct parent must be the clipping Border; a missing panel or any other
        /// parent leaves the strip where it is. The clamp matches ScrollPalette.
        /// </summary>
        private void ScrollPaletteByButton(StackPanel? panel, double amount)
        {
            if (panel == null) return;
            if (panel.Parent is not Border container) return;

            var currentMargin = panel.Margin.Left;
            double viewerWidth = container.ActualWidth;
            double maxScroll = Math.Max(0, panel.ActualWidth - viewerWidth);
            double newOffset = currentMargin + amount;
            newOffset = Math.Clamp(newOffset, -maxScroll, 0);

            panel.Margin = new Thickness(newOffset, 0, 0, 0);
        }

        private void OnColorPaletteMouseEnter(object sender, MouseEventArgs e) { }

        private void OnColorPaletteMouseLeave(object sender, MouseEventArgs e) { }

        // --- Eyedropper Button Handlers ---
        private void OnEyedropperClicked(object? sender, RoutedEventArgs e)
        {
            // The button's Tag names the color the eyedropper picks for; a button with no string
            // tag does nothing.
            if (sender is not Button btn) return;
            string? tag = btn.Tag as string;
            if (tag is null) return;

            if (DataContext is InspectorViewModel vm)
            {
                // Whatever the tag, the preview's rich text callback is pointed at ApplyRichColor
                // before the eyedropper starts, so a color the preview passes to that callback
                // goes through this view's undoable run styling.
                var mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
                var previewView = mainWindow?.PreviewControl;
                if (previewView != null)
                {
                    previewView.GenericEyedropRichTextCallback = ApplyRichColor;
                }
                vm.StartGenericEyedropper(tag);
            }
        }

        // Opens the themed color picker to pick any custom color for text and shape properties
        private void OnOpenCustomColorPickerClicked(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            string? tag = btn.Tag as string;
            if (tag is null || DataContext is not InspectorViewModel vm) return;

            // The picker opens with the tagged property's current value, or with a default
            // constant when that value is null or the tag is unknown. An unknown tag still opens
            // the picker, but the result is applied to nothing.
            string currentHex = tag switch
            {
                WelvoVanStrings.General_InspectorView_7 or WelvoVanStrings.General_InspectorView_13 => vm.FontColorHex ?? WelvoVanStrings.Color_InspectorView_56,
                WelvoVanStrings.General_InspectorView_8 => vm.OutlineColorHex ?? WelvoVanStrings.Color_InspectorView_57,
                WelvoVanStrings.General_InspectorView_9 => vm.TextOutlineColorHex ?? WelvoVanStrings.Color_InspectorView_57,
                WelvoVanStrings.General_InspectorView_10 or WelvoVanStrings.General_InspectorView_16 => vm.BackgroundColorHex ?? WelvoVanStrings.Color_InspectorView_57,
                WelvoVanStrings.General_InspectorView_11 => vm.ShapeFillColorHex ?? WelvoVanStrings.Color_InspectorView_58,
                WelvoVanStrings.General_InspectorView_12 => vm.ShapeStrokeColorHex ?? WelvoVanStrings.Color_InspectorView_56,
                _ => WelvoVanStrings.Color_InspectorView_56
            };

            // Making the main window the owner keeps the dialog in front of that window while it
            // is open.
            var colorPicker = new ThemedColorPickerWindow(currentHex)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };

            // Only an accepted dialog with a non-blank color applies anything; cancelling or
            // closing leaves every property unchanged.
            if (colorPicker.ShowDialog() == true)
            {
                if (string.IsNullOrWhiteSpace(colorPicker.SelectedHex))
                    return;
                string selectedHex = colorPicker.SelectedHex;
                switch (tag)
                {
                    case WelvoVanStrings.General_InspectorView_7:
                    case WelvoVanStrings.General_InspectorView_13:
                        // Text color tags go through ApplyRichColor instead of setting
                        // FontColorHex, so the runs change too and the edit is one undo step.
                        ApplyRichColor(selectedHex);
                        break;
                    case WelvoVanStrings.General_InspectorView_8:
                        vm.OutlineColorHex = selectedHex;
                        break;
                    case WelvoVanStrings.General_InspectorView_9:
                        vm.TextOutlineColorHex = selectedHex;
                        break;
                    case WelvoVanStrings.General_InspectorView_10:
                    case WelvoVanStrings.General_InspectorView_16:
                        vm.BackgroundColorHex = selectedHex;
                        break;
                    case WelvoVanStrings.General_InspectorView_11:
                        vm.ShapeFillColorHex = selectedHex;
                        break;
                    case WelvoVanStrings.General_InspectorView_12:
                        vm.ShapeStrokeColorHex = selectedHex;
                        break;
                }
            }
        }

        /// <summary>
        /// Chromakey controls carry their effect in Tag, not DataContext; the view model's
        /// eyedropper then works on that effect.
        /// </summary>
        private void OnChromakeyEyedropperClicked(object? sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not ClipEffect effect) return;
            if (DataContext is InspectorViewModel vm) vm.StartEyedropper(effect);
        }

        private void OnChromakeyColorPickerClicked(object? sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is ClipEffect effect)
                OpenChromakeyColorPicker(effect);
        }

        private void OnChromakeySwatchClicked(object? sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is ClipEffect effect)
            {
                OpenChromakeyColorPicker(effect);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Sets a chromakey effect's key color from the picker as one undo step: snapshot, change,
        /// NotifyEffectsChanged on the clip so its listeners learn of the change, then commit. A
        /// cancelled dialog records nothing.
        /// </summary>
        private void OpenChromakeyColorPicker(ClipEffect effect)
        {
            if (DataContext is not InspectorViewModel vm) return;

            var picker = new ThemedColorPickerWindow(effect.KeyColorHex)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            if (picker.ShowDialog() == true && !string.IsNullOrWhiteSpace(picker.SelectedHex))
            {
                vm.RecordSnapshotBeforeEdit();
                effect.KeyColorHex = picker.SelectedHex;
                vm.TargetClip?.NotifyEffectsChanged();
                vm.CommitSnapshotAfterEdit(WelvoVanStrings.Color_InspectorView_59 + picker.SelectedHex);
            }
        }

        /// <summary>
        /// The callback given to the generic eyedropper runs later, when a color is picked. It
        /// wraps that single change in its own snapshot and commit, using the vm and param captured
        /// here.
        /// </summary>
        private void OnEffectParamEyedropperClicked(object? sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not EffectParameter param) return;
            if (DataContext is InspectorViewModel vm)
            {
                vm.StartGenericEyedropper(WelvoVanStrings.Color_InspectorView_60, hex =>
                {
                    vm.RecordSnapshotBeforeEdit();
                    param.ColorHex = hex;
                    vm.TargetClip?.NotifyEffectsChanged();
                    vm.CommitSnapshotAfterEdit(param.DisplayName + WelvoVanStrings.Color_InspectorView_61 + hex);
                });
            }
        }

        private void OnEffectParamColorPickerClicked(object? sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is EffectParameter param)
                OpenEffectParamColorPicker(param);
        }

        private void OnEffectParamSwatchClicked(object? sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is EffectParameter param)
            {
                OpenEffectParamColorPicker(param);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Effect-parameter version of OpenChromakeyColorPicker. It writes ColorHex on the
        /// parameter in the same snapshot, notify, commit order.
        /// </summary>
        private void OpenEffectParamColorPicker(EffectParameter param)
        {
            if (DataContext is not InspectorViewModel vm) return;

            var picker = new ThemedColorPickerWindow(param.ColorHex)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            if (picker.ShowDialog() == true && !string.IsNullOrWhiteSpace(picker.SelectedHex))
            {
                vm.RecordSnapshotBeforeEdit();
                param.ColorHex = picker.SelectedHex;
                vm.TargetClip?.NotifyEffectsChanged();
                vm.CommitSnapshotAfterEdit(param.DisplayName + WelvoVanStrings.Color_InspectorView_61 + picker.SelectedHex);
            }
        }

        /// <summary>
        /// Applies one style change to the text being edited as a single undo step; non-text clips
        /// return before any snapshot is taken. With a broken component selected, only that
        /// component's runs change and mutateGraphic is not called. Otherwise every run of the
        /// graphic changes, together with the graphic-level settings.
        /// </summary>
        private void ApplyStyleToActiveTextRuns(Action<TextRun> mutateRun,
            Action<GraphicClipData>? mutateGraphic = null,
            string undoDescription = "Style Text")
        {
            if (DataContext is not InspectorViewModel vm) return;
            if (vm.TargetClip?.GraphicData is not GraphicClipData g || g.Kind != GraphicKind.Text) return;

            vm.RecordSnapshotBeforeEdit();

            if (vm.SelectedBrokenComponent is TextComponent comp)
            {
                // A component with no runs first gets one, seeded from its text and the graphic's
                // font, color, bold and italic, so the change has a run to apply to. The size is
                // 54 when the graphic's size is not positive; example: graphic size 0 and
                // component text X give one run X at size 54.
                if (comp.Runs.Count == 0)
                    comp.Runs.Add(new TextRun
                    {
                        Text = comp.Text,
                        FontFamily = g.FontFamily,
                        FontSize = g.FontSize > 0 ? g.FontSize : 54,
                        FontColorHex = g.FontColorHex,
                        IsBold = g.IsBold,
                        IsItalic = g.IsItalic
                    });
                foreach (var r in comp.Runs) mutateRun(r);
                g.NotifyBrokenComponentsChanged();
            }
            else
            {
                g.EnsureTextRuns();
                foreach (var tr in g.TextRuns) mutateRun(tr);
                mutateGraphic?.Invoke(g);
                g.NotifyTextRunsChanged();
            }
            vm.NotifyGraphicChanged();
            vm.CommitSnapshotAfterEdit(undoDescription);
        }

        /// <summary>
        /// Sets the color on the runs and, when no component is selected, on the graphic-level
        /// FontColorHex as well. The undo description ends with the hex value.
        /// </summary>
        private void ApplyRichColor(string hex)
        {
            ApplyStyleToActiveTextRuns(
                r => r.FontColorHex = hex,
                g => g.FontColorHex = hex,
                WelvoVanStrings.Color_InspectorView_63 + hex);
        }

        /// <summary>
        /// Each alignment button sets the view model's alignment string first, then writes the same
        /// value onto the text graphic through ApplyAlignment.
        /// </summary>
        private void OnAlignLeftClicked(object sender, RoutedEventArgs e)
        {
            if (DataContext is InspectorViewModel vm) vm.TextAlignment = WelvoVanStrings.Color_InspectorView_64;
            ApplyAlignment(TextAlignment.Left);
        }

        private void OnAlignCenterClicked(object sender, RoutedEventArgs e)
        {
            if (DataContext is InspectorViewModel vm) vm.TextAlignment = WelvoVanStrings.Color_InspectorView_65;
            ApplyAlignment(TextAlignment.Center);
        }

        private void OnAlignRightClicked(object sender, RoutedEventArgs e)
        {
            if (DataContext is InspectorViewModel vm) vm.TextAlignment = WelvoVanStrings.Color_InspectorView_66;
            ApplyAlignment(TextAlignment.Right);
        }

        private void OnAlignButtonClicked(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string tag && DataContext is InspectorViewModel vm)
            {
                vm.TextAlignment = tag;
                // Any tag other than the left and right values maps to Center.
                TextAlignment align = tag == WelvoVanStrings.Color_InspectorView_64 ? TextAlignment.Left : tag == WelvoVanStrings.Color_InspectorView_66 ? TextAlignment.Right : TextAlignment.Center;
                ApplyAlignment(align);
            }
        }

        /// <summary>
        /// Writes the alignment string for alignment onto a text graphic and raises the component
        /// and graphic notifications; clips that are not text are ignored.
        /// </summary>
        private void ApplyAlignment(TextAlignment alignment)
        {
            if (DataContext is InspectorViewModel vm)
            {
                if (vm.TargetClip?.GraphicData is GraphicClipData g && g.Kind == GraphicKind.Text)
                {
                    g.TextAlignment = alignment switch
                    {
                        TextAlignment.Left => WelvoVanStrings.Color_InspectorView_64,
                        TextAlignment.Right => WelvoVanStrings.Color_InspectorView_66,
                        _ => WelvoVanStrings.Color_InspectorView_65,
                    };
                    g.NotifyBrokenComponentsChanged();
                    vm.NotifyGraphicChanged();
                }
            }
        }

        /// <summary>
        /// These buttons carry the hex color in Tag and set the matching view model color property
        /// directly.
        /// </summary>
        private void OnTextColorClicked(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string hex && DataContext is InspectorViewModel vm)
            {
                vm.FontColorHex = hex;
            }
        }

        private void OnOutlineColorClicked(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string hex && DataContext is InspectorViewModel vm)
            {
                vm.OutlineColorHex = hex;
            }
        }

        private void OnBgColorClicked(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string hex && DataContext is InspectorViewModel vm)
            {
                vm.BackgroundColorHex = hex;
            }
        }

        private void OnShapeColorClicked(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string hex && DataContext is InspectorViewModel vm)
            {
                vm.ShapeFillColorHex = hex;
            }
        }

        private void OnShapeStrokeColorClicked(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string hex && DataContext is InspectorViewModel vm)
            {
                vm.ShapeStrokeColorHex = hex;
            }
        }

        private void OnSelectBoxShape(object sender, RoutedEventArgs e)
        {
            if (DataContext is InspectorViewModel vm) vm.ShapeType = GraphicShapeType.Box;
        }

        private void OnSelectCircleShape(object sender, RoutedEventArgs e)
        {
            if (DataContext is InspectorViewModel vm) vm.ShapeType = GraphicShapeType.Circle;
        }

        private void OnSpeedPreset05(object sender, RoutedEventArgs e) { if (DataContext is InspectorViewModel vm) vm.Speed = 0.5; }
        private void OnSpeedPreset10(object sender, RoutedEventArgs e) { if (DataContext is InspectorViewModel vm) vm.Speed = 1.0; }
        private void OnSpeedPreset20(object sender, RoutedEventArgs e) { if (DataContext is InspectorViewModel vm) vm.Speed = 2.0; }
        private void OnSpeedPreset40(object sender, RoutedEventArgs e) { if (DataContext is InspectorViewModel vm) vm.Speed = 4.0; }

        private void OnRichTextChanged(object sender, TextChangedEventArgs e)
        {
        }

        private void OnRequestApplySelectedTextTransform_Legacy(double? scale = null, double? offsetX = null, double? offsetY = null, double? rotation = null, string? colorHex = null)
        {
        }

        /// <summary>
        /// Bold toggle. The new state is the opposite of the selected component's first run, or of
        /// the graphic's IsBold when no component is selected or the component has no runs.
        /// Example: a bold first run gives turnOn false, so every run that
        /// ApplyStyleToActiveTextRuns touches becomes non-bold.
        /// </summary>
        private void OnRichBoldClicked(object sender, RoutedEventArgs e)
        {
            if (DataContext is not InspectorViewModel vm) return;
            if (vm.TargetClip?.GraphicData is not GraphicClipData g || g.Kind != GraphicKind.Text) return;
            bool turnOn = vm.SelectedBrokenComponent is TextComponent c
                ? !c.Runs.FirstOrDefault()?.IsBold ?? !g.IsBold
                : !g.IsBold;
            ApplyStyleToActiveTextRuns(r => r.IsBold = turnOn, gr => gr.IsBold = turnOn,
                WelvoVanStrings.Color_InspectorView_72);
        }

        /// <summary>
        /// Italic follows the same rule with IsItalic.
        /// </summary>
        private void OnRichItalicClicked(object sender, RoutedEventArgs e)
        {
            if (DataContext is not InspectorViewModel vm) return;
            if (vm.TargetClip?.GraphicData is not GraphicClipData g || g.Kind != GraphicKind.Text) return;
            bool turnOn = vm.SelectedBrokenComponent is TextComponent c
                ? !c.Runs.FirstOrDefault()?.IsItalic ?? !g.IsItalic
                : !g.IsItalic;
            ApplyStyleToActiveTextRuns(r => r.IsItalic = turnOn, gr => gr.IsItalic = turnOn,
                WelvoVanStrings.Color_InspectorView_73);
        }

        /// <summary>
        /// Underline has no graphic-level flag. The state is read from the first run of the
        /// component or of the graphic, with a missing run counted as not underlined, and only runs
        /// change.
        /// </summary>
        private void OnRichUnderlineClicked(object sender, RoutedEventArgs e)
        {
            if (DataContext is not InspectorViewModel vm) return;
            if (vm.TargetClip?.GraphicData is not GraphicClipData g || g.Kind != GraphicKind.Text) return;
            bool turnOn = vm.SelectedBrokenComponent is TextComponent c
                ? !(c.Runs.FirstOrDefault()?.IsUnderline ?? false)
                : !(g.TextRuns.FirstOrDefault()?.IsUnderline ?? false);
            ApplyStyleToActiveTextRuns(r => r.IsUnderline = turnOn, null, WelvoVanStrings.Color_InspectorView_74);
        }

        /// <summary>
        /// Applies a newly chosen font, unless the change came from SyncRichTextFromModel, the
        /// combo is missing, or no text clip is selected.
        /// </summary>
        private void OnRichFontFamilyChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isSyncingRichTextTransform) return;
            if (RichTextFontCombo == null) return;
            if (DataContext is not InspectorViewModel vm || !vm.IsTextClipSelected) return;

            if (RichTextFontCombo.SelectedItem is string font)
            {
                ApplyStyleToActiveTextRuns(r => r.FontFamily = font,
                    g => g.FontFamily = font,
                    WelvoVanStrings.Color_InspectorView_75 + font);
            }
        }

        /// <summary>
        /// Applies the view model's font size and the combo's font together as one undo step. A
        /// size of 0 or less, or a blank font, leaves that part unchanged.
        /// </summary>
        private void OnRichApplyFormatting(object sender, RoutedEventArgs e)
        {
            if (DataContext is not InspectorViewModel vm || !vm.IsTextClipSelected) return;
            string? font = RichTextFontCombo?.SelectedItem as string;
            ApplyStyleToActiveTextRuns(r =>
            {
                if (vm.FontSize > 0) r.FontSize = vm.FontSize;
                if (!string.IsNullOrWhiteSpace(font)) r.FontFamily = font;
            }, g =>
            {
                if (vm.FontSize > 0) g.FontSize = vm.FontSize;
                if (!string.IsNullOrWhiteSpace(font)) g.FontFamily = font;
            }, WelvoVanStrings.Color_InspectorView_76);
        }

        /// <summary>
        /// Shows the font of the text being edited in the combo, taken from the first run of the
        /// selected component, else the first run of the graphic, else the graphic's own font. A
        /// blank result leaves the combo unchanged. The sync flag is cleared in finally even if
        /// setting the selection throws.
        /// </summary>
        private void SyncRichTextFromModel()
        {
            if (DataContext is not InspectorViewModel vm) return;
            if (vm.TargetClip?.GraphicData is not GraphicClipData g) return;

            _isSyncingRichTextTransform = true;
            try
            {
                var run = vm.SelectedBrokenComponent?.Runs.FirstOrDefault() ?? g.TextRuns.FirstOrDefault();
                string fontFamily = !string.IsNullOrWhiteSpace(run?.FontFamily) ? run!.FontFamily : g.FontFamily;
                if (!string.IsNullOrWhiteSpace(fontFamily) && RichTextFontCombo != null)
                    RichTextFontCombo.SelectedItem = fontFamily;
            }
            finally { _isSyncingRichTextTransform = false; }
        }

        private void ApplyTransformToSelectedRange(double? scale = null, double? offsetX = null, double? offsetY = null, double? rotation = null, string? colorHex = null)
        {
        }

        private void OnResetCharacterTransformClicked(object sender, RoutedEventArgs e)
        {
            if (DataContext is InspectorViewModel vm)
                vm.ResetTransform();
        }

        /// <summary>Creates a default TextRun from the current text clip settings.</summary>
        private TextRun CreateDefaultRun(string text)
        {
            // Builds a plain run. The size is the view model's when positive, else 54; the font is
            // the combo's selection, else the project font; the color is the default constant,
            // with no bold, italic or underline.
            double canvasFontSize = DataContext is InspectorViewModel vm && vm.FontSize > 0
                ? vm.FontSize : 54.0;
            string fontFamily = RichTextFontCombo?.SelectedItem as string
                                ?? Services.ProjectDocumentDatabase.ProjectFontName;
            return new TextRun
            {
                Text = text,
                FontFamily = fontFamily,
                FontSize = canvasFontSize,
                FontColorHex = WelvoVanStrings.Color_InspectorView_56,
                IsBold = false,
                IsItalic = false,
                IsUnderline = false,
            };
        }

        /// <summary>
        /// Recursively extracts TextRuns from a Document Inline hierarchy.
        /// Xaml Runs, Bolds, or Italics are converted directly to distinct TextRuns in the list.
        /// </summary>
        private void ExtractRunsFromInline(Inline inline, List<TextRun> runs, Brush? parentForeground = null, FontFamily? parentFontFamily = null, FontWeight? parentFontWeight = null, FontStyle? parentFontStyle = null, bool parentUnderline = false, double? parentCanvasFs = null)
        {
            // A line break appends a newline to the last run, or starts a default run holding only
            // the newline when there is no run yet.
            if (inline is LineBreak)
            {
                if (runs.Count > 0)
                {
                    runs[runs.Count - 1].Text += "\n";
                }
                else
                {
                    runs.Add(CreateDefaultRun("\n"));
                }
                return;
            }

            if (inline is Run run)
            {
                // A run with no text produces nothing, so empty runs never enter the list.
                if (string.IsNullOrEmpty(run.Text)) return;

                var decorations = run.GetValue(Inline.TextDecorationsProperty) as TextDecorationCollection;
                // Underline is inherited from any enclosing span, and any text decoration on the
                // run itself also sets it.
                bool underline = parentUnderline || (run.TextDecorations != null && run.TextDecorations.Count > 0) || (decorations != null && decorations.Count > 0);

                var fsVal = run.GetValue(CanvasFontSizeProperty);
                // Font size comes from the run's own positive CanvasFontSize, then the nearest
                // span's, then 54.
                double canvasFs = (fsVal is double d && d > 0) ? d : (parentCanvasFs ?? 54.0);

                // Native rich-text runs must not inherit the clip-wide Size field.
                if (canvasFs <= 0 || Math.Abs(canvasFs - 13.0) < 0.01)
                {
                    // A size of exactly 13 (within 0.01) is treated as no size: the view model's
                    // positive FontSize is used instead, else 54.
                    var vmFs = DataContext as InspectorViewModel;
                    canvasFs = vmFs != null && vmFs.FontSize > 0 ? vmFs.FontSize : 54.0;
                }

                Brush? fg = run.Foreground ?? parentForeground;
                FontFamily? fam = run.FontFamily ?? parentFontFamily;
                // A run's own weight or style wins only when it is not Normal, so a run inside a
                // bold span stays bold even if set to Normal. Only exactly Bold and exactly Italic
                // become IsBold and IsItalic.
                FontWeight weight = run.FontWeight != FontWeights.Normal ? run.FontWeight : (parentFontWeight ?? FontWeights.Normal);
                FontStyle style = run.FontStyle != FontStyles.Normal ? run.FontStyle : (parentFontStyle ?? FontStyles.Normal);
                double scale = run.GetValue(RunScaleProperty) as double? ?? 1.0;
                double ox = run.GetValue(RunOffsetXProperty) as double? ?? 0.0;
                double oy = run.GetValue(RunOffsetYProperty) as double? ?? 0.0;
                double rot = run.GetValue(RunRotationProperty) as double? ?? 0.0;

                // The color is written as #RRGGBB from a solid brush, dropping alpha; example: R
                // 255, G 128, B 0 gives #FF8000. Any other brush kind, or no brush, gets the
                // default color constant.
                runs.Add(new TextRun
                {
                    Text = run.Text,
                    FontFamily = fam?.Source ?? Services.ProjectDocumentDatabase.ProjectFontName,
                    FontSize = canvasFs,
                    FontColorHex = fg is SolidColorBrush scb
                        ? $"#{scb.Color.R:X2}{scb.Color.G:X2}{scb.Color.B:X2}"
                        : WelvoVanStrings.Color_InspectorView_56,
                    IsBold = weight == FontWeights.Bold,
                    IsItalic = style == FontStyles.Italic,
                    IsUnderline = underline,
                    Scale = scale,
                    OffsetX = ox,
                    OffsetY = oy,
                    Rotation = rot
                });
            }
            else if (inline is Span span)
            {
                // A span resolves its color, font, weight, style, underline and size and passes
                // them to each child. An Underline span counts as underline, and Bold or Italic
                // spans come through their FontWeight and FontStyle.
                var decorations = span.GetValue(Inline.TextDecorationsProperty) as TextDecorationCollection;
                bool underline = parentUnderline || span is Underline || (span.TextDecorations != null && span.TextDecorations.Count > 0) || (decorations != null && decorations.Count > 0);

                Brush? fg = span.Foreground ?? parentForeground;
                FontFamily? fam = span.FontFamily ?? parentFontFamily;
                FontWeight weight = span.FontWeight != FontWeights.Normal ? span.FontWeight : (parentFontWeight ?? FontWeights.Normal);
                FontStyle style = span.FontStyle != FontStyles.Normal ? span.FontStyle : (parentFontStyle ?? FontStyles.Normal);
                var spanFsVal = span.GetValue(CanvasFontSizeProperty);
                double? spanCanvasFs = (spanFsVal is double spanFsD && spanFsD > 0) ? spanFsD : parentCanvasFs;

                foreach (var child in span.Inlines)
                {
                    ExtractRunsFromInline(child, runs, fg, fam, weight, style, underline, spanCanvasFs);
                }
            }
        }

        /// <summary>
        /// Remembers the transform track when it loads. Unloaded clears it only when that same
        /// instance unloads, so an old track unloading after a new one loaded does not erase the
        /// new one.
        /// </summary>
        private void OnTransformTrackLoaded(object? sender, RoutedEventArgs e)
        {
            if (sender is TransformationTrackControl track)
                _transformTrack = track;
        }

        private void OnTransformTrackUnloaded(object? sender, RoutedEventArgs e)
        {
            if (ReferenceEquals(_transformTrack, sender))
                _transformTrack = null;
        }

        // The transform keyframe track. Falls back to searching the live visual tree,
        // skipping the camera path track, when no loaded track is tracked.
        private TransformationTrackControl? TransformKeyframeTrack =>
            _transformTrack
            ?? FindVisualDescendant<TransformationTrackControl>(
                this, t => !ReferenceEquals(t, cameraPathTrack));

        /// <summary>
        /// Pre-order depth-first search below parent that does not test parent itself. Each child
        /// is tested, then its subtree is searched before the next sibling, and the first match is
        /// returned.
        /// </summary>
        private static T? FindVisualDescendant<T>(DependencyObject? parent, Func<T, bool>? predicate = null)
            where T : DependencyObject
        {
            if (parent is null) return null;
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typed && (predicate is null || predicate(typed)))
                    return typed;
                T? nested = FindVisualDescendant(child, predicate);
                if (nested is not null) return nested;
            }
            return null;
        }

        private TransformationEditorViewModel? TransformEditor
            => (DataContext as InspectorViewModel)?.Transformation;

        /// <summary>
        /// Passes the transform track's selection to the transformation editor and, while crop
        /// animation is on, also to the crop selection, so both are edited together. An empty
        /// selection does not raise the keyframe selection notice.
        /// </summary>
        private void OnTransformSelectionChanged(object? sender, KeyframeSelectionEventArgs e)
        {
            TransformEditor?.SetSelectedTimes(e.Times);
            if (DataContext is InspectorViewModel vm)
            {
                if (vm.IsCropAnimateChecked)
                    vm.SetCropSelectedTimes(e.Times);

                if (e.Times.Count > 0)
                    vm.NotifyKeyframeSelectionChanged();
            }
        }

        private void OnTransformKeyAddRequested(object? sender, KeyframeTimeEventArgs e)
        {
            // Falls back to the motion editor only if there's no view-model.
            if (DataContext is InspectorViewModel vm)
                vm.AddUnifiedTransformKeyAt(e.Seconds);
            else
                TransformEditor?.AddKeyAt(e.Seconds);
        }

        private void OnTransformKeysMoved(object? sender, KeyframeMoveEventArgs e)
        {
            if (DataContext is InspectorViewModel vm)
                vm.MoveUnifiedTransformKeys(e.Moves, e.IsCopy);
            else
                TransformEditor?.MoveKeys(e.Moves, e.IsCopy);
        }

        private void OnTransformKeysDeleteRequested(object? sender, KeyframeSelectionEventArgs e)
        {
            if (DataContext is InspectorViewModel vm)
                vm.DeleteUnifiedTransformKeys();
            else
                TransformEditor?.DeleteSelectedKeys();
        }

        private void OnTransformKeyResetRequested(object? sender, KeyframeTimeEventArgs e)
        {
            if (DataContext is InspectorViewModel vm)
                vm.ResetUnifiedTransformKey(e.Seconds);
            else
                TransformEditor?.ResetKey(e.Seconds);
        }

        /// <summary>
        /// Builds the cut / copy / paste / delete / easing context menu for the transform
        /// track; when crop animation is on, the crop keys are edited along with it.
        /// </summary>
        private void OnTransformEasingRequested(object? sender, KeyframeTimeEventArgs e)
        {
            // Returns without a menu when there is no transformation editor. The menu is built
            // anew on every request, so its enabled states reflect the selection at that moment.
            if (TransformEditor is not { } editor) return;
            var vm = DataContext as InspectorViewModel;
            vm?.NotifyKeyframeSelectionChanged();

            var menu = new ContextMenu();

            // Groups as editor selection or (crop animation on and crop selection not empty), so
            // selected crop keys alone can enable cut, copy, delete and easing.
            bool hasSelection = editor.SelectedTimes.Count > 0
                || vm?.IsCropAnimateChecked == true
                && (vm?.CropSelectedTimes.Count ?? 0) > 0;
            bool canPaste = editor.CanPasteKeys()
                || vm?.CanPasteCropKeys() == true;

            // The clicked time is copied here, and paste uses this value when the item is clicked
            // later.
            double seconds = e.Seconds;

            var cutItem = new MenuItem { Header = WelvoVanStrings.Color_InspectorView_79, InputGestureText = WelvoVanStrings.Color_InspectorView_80, IsEnabled = hasSelection };
            cutItem.Click += (_, _) =>
            {
                editor.CutSelectedKeys();
                if (vm?.IsCropAnimateChecked == true)
                    vm.CutSelectedCropKeys();
            };
            menu.Items.Add(cutItem);

            var copyItem = new MenuItem { Header = WelvoVanStrings.Color_InspectorView_81, InputGestureText = WelvoVanStrings.Color_InspectorView_82, IsEnabled = hasSelection };
            copyItem.Click += (_, _) =>
            {
                editor.CopySelectedKeys();
                if (vm?.IsCropAnimateChecked == true)
                    vm.CopySelectedCropKeys();
            };
            menu.Items.Add(copyItem);

            var pasteItem = new MenuItem { Header = WelvoVanStrings.Color_InspectorView_83, InputGestureText = WelvoVanStrings.Color_InspectorView_84, IsEnabled = canPaste };
            pasteItem.Click += (_, _) =>
            {
                editor.PasteKeysAt(seconds);
                if (vm?.IsCropAnimateChecked == true)
                    vm.PasteCropKeysAt(seconds);
            };
            menu.Items.Add(pasteItem);

            var deleteItem = new MenuItem { Header = WelvoVanStrings.Color_InspectorView_85, InputGestureText = WelvoVanStrings.Color_InspectorView_86, IsEnabled = hasSelection };
            deleteItem.Click += (_, _) =>
            {
                editor.DeleteSelectedKeys();
                if (vm?.IsCropAnimateChecked == true)
                    vm.DeleteSelectedCropKeys();
            };
            menu.Items.Add(deleteItem);

            menu.Items.Add(new Separator());

            var easingMenu = new MenuItem { Header = WelvoVanStrings.Color_InspectorView_87, IsEnabled = hasSelection };
            foreach (string easing in editor.EasingOptions)
            {
                // Each menu item keeps its own easing name for its click handler.
                string selected = easing;
                var item = new MenuItem { Header = selected };
                item.Click += (_, _) =>
                {
                    editor.SetEasingForSelected(selected);
                    if (vm?.IsCropAnimateChecked == true)
                        vm.SetCropEasingForSelected(selected);
                };
                easingMenu.Items.Add(item);
            }
            menu.Items.Add(easingMenu);

            // The menu opens at the pointer, with the track as placement target when sender is a
            // UIElement.
            menu.PlacementTarget = sender as UIElement;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Marks the click handled first so it goes no further up the tree, then toggles the effect
        /// through the view model command.
        /// </summary>
        private void OnEffectMuteCheckBoxClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is FrameworkElement fe && fe.DataContext is ClipEffect effect)
            {
                if (DataContext is InspectorViewModel vm)
                {
                    vm.ToggleEffectActiveCommand.Execute(effect);
                }
            }
        }

        private void OnTransformPlayheadDragged(object? sender, KeyframeTimeEventArgs e)
        {
            if (DataContext is not InspectorViewModel vm) return;
            vm.OnUnifiedTransformPlayheadDragged(e.Seconds);
        }

        // ===== Camera path track =====

        private void OnCameraSelectionChanged(object? sender, KeyframeSelectionEventArgs e)
        {
            // Camera selection is stored in the view model. A non-empty selection also raises the
            // keyframe notice and sets the main view model's DeleteMemory to Keyframes; clearing
            // the selection leaves DeleteMemory as it was.
            if (DataContext is InspectorViewModel vm)
            {
                vm.SetCameraSelectedTimes(e.Times);
                if (e.Times.Count > 0)
                {
                    vm.NotifyKeyframeSelectionChanged();
                    if (vm.Timeline?.MainViewModel is { } main)
                        main.DeleteMemory = DeleteTargetMemory.Keyframes;
                }
            }
        }

        private void OnCameraKeyAddRequested(object? sender, KeyframeTimeEventArgs e)
        {
            if (DataContext is InspectorViewModel vm)
                vm.AddCameraKeyAt(e.Seconds);
        }

        private void OnCameraKeysMoved(object? sender, KeyframeMoveEventArgs e)
        {
            if (DataContext is InspectorViewModel vm)
                vm.MoveCameraKeys(e.Moves, e.IsCopy);
        }

        private void OnCameraKeysDeleteRequested(object? sender, KeyframeSelectionEventArgs e)
        {
            if (DataContext is InspectorViewModel vm)
                vm.DeleteSelectedCameraKeys();
        }

        private void OnCameraKeyResetRequested(object? sender, KeyframeTimeEventArgs e)
        {
            if (DataContext is InspectorViewModel vm)
                vm.ResetCameraKey(e.Seconds);
        }

        /// <summary>
        /// Camera key context menu, built on each request like the transform menu but acting only
        /// on the view model's camera keys and listing TransitionKind.Easings; paste uses the
        /// clicked time.
        /// </summary>
        private void OnCameraEasingRequested(object? sender, KeyframeTimeEventArgs e)
        {
            if (DataContext is not InspectorViewModel vm) return;
            vm.NotifyKeyframeSelectionChanged();

            var menu = new ContextMenu();
            bool hasSelection = vm.CameraSelectedTimes.Count > 0;

            var cutItem = new MenuItem { Header = WelvoVanStrings.Color_InspectorView_79, InputGestureText = WelvoVanStrings.Color_InspectorView_80, IsEnabled = hasSelection };
            cutItem.Click += (_, _) => vm.CutSelectedCameraKeys();
            menu.Items.Add(cutItem);

            var copyItem = new MenuItem { Header = WelvoVanStrings.Color_InspectorView_81, InputGestureText = WelvoVanStrings.Color_InspectorView_82, IsEnabled = hasSelection };
            copyItem.Click += (_, _) => vm.CopySelectedCameraKeys();
            menu.Items.Add(copyItem);

            var pasteItem = new MenuItem { Header = WelvoVanStrings.Color_InspectorView_83, InputGestureText = WelvoVanStrings.Color_InspectorView_84, IsEnabled = vm.CanPasteCameraKeys() };
            pasteItem.Click += (_, _) => vm.PasteCameraKeysAt(e.Seconds);
            menu.Items.Add(pasteItem);

            var deleteItem = new MenuItem { Header = WelvoVanStrings.Color_InspectorView_85, InputGestureText = WelvoVanStrings.Color_InspectorView_86, IsEnabled = hasSelection };
            deleteItem.Click += (_, _) => vm.DeleteSelectedCameraKeys();
            menu.Items.Add(deleteItem);

            menu.Items.Add(new Separator());

            var easingMenu = new MenuItem { Header = WelvoVanStrings.Color_InspectorView_87, IsEnabled = hasSelection };
            foreach (string easing in TransitionKind.Easings)
            {
                string selected = easing;
                var item = new MenuItem { Header = selected };
                item.Click += (_, _) => vm.SetCameraEasingForSelected(selected);
                easingMenu.Items.Add(item);
            }
            menu.Items.Add(easingMenu);

            menu.PlacementTarget = sender as UIElement;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
        }

        private void OnCameraPlayheadDragged(object? sender, KeyframeTimeEventArgs e)
        {
            if (DataContext is not InspectorViewModel vm || vm.TargetClip is not { } clip)
                return;
            // The edit time is clamped to the track length. With sync on, the clip-local seconds
            // become timeline time as StartTime plus seconds, kept inside the clip; example: a
            // clip starting at 10 s and a drag to 2.5 s put the playhead at 12.5 s. Without sync,
            // only the camera position and the transform preview are refreshed.
            vm.CameraEditTime = Math.Clamp(e.Seconds, 0, vm.CameraTrackDuration);
            if (vm.IsCameraSyncPlayhead && vm.Timeline is not null)
            {
                TimeSpan timelineTime = clip.ClampInsideClip(clip.StartTime + TimeSpan.FromSeconds(e.Seconds));
                vm.Timeline.SetPlayhead(timelineTime, true);
            }
            else
            {
                vm.OnCameraPlayheadPositionChanged(false);
                vm.RequestTransformRefresh();
            }
        }

        // ===== Space 3D track =====

        private void OnSpace3DSelectionChanged(object? sender, KeyframeSelectionEventArgs e)
        {
            if (DataContext is InspectorViewModel vm)
            {
                // Space 3D selection follows the camera pattern, including the DeleteMemory update
                // for a non-empty selection.
                vm.SetSpace3DSelectedTimes(e.Times);
                if (e.Times.Count > 0)
                {
                    vm.NotifyKeyframeSelectionChanged();
                    if (vm.Timeline?.MainViewModel is { } main)
                        main.DeleteMemory = DeleteTargetMemory.Keyframes;
                }
            }
        }

        private void OnSpace3DKeyAddRequested(object? sender, KeyframeTimeEventArgs e)
        {
            if (DataContext is InspectorViewModel vm)
                vm.AddSpace3DKeyAt(e.Seconds);
        }

        private void OnSpace3DKeysMoved(object? sender, KeyframeMoveEventArgs e)
        {
            if (DataContext is InspectorViewModel vm)
                vm.MoveSpace3DKeys(e.Moves, e.IsCopy);
        }

        private void OnSpace3DKeysDeleteRequested(object? sender, KeyframeSelectionEventArgs e)
        {
            if (DataContext is InspectorViewModel vm)
                vm.DeleteSelectedSpace3DKeys();
        }

        private void OnSpace3DKeyResetRequested(object? sender, KeyframeTimeEventArgs e)
        {
            if (DataContext is InspectorViewModel vm)
                vm.ResetSpace3DKey(e.Seconds);
        }

        private void OnSpace3DEasingRequested(object? sender, KeyframeTimeEventArgs e)
        {
            if (DataContext is not InspectorViewModel vm) return;
            vm.NotifyKeyframeSelectionChanged();

            // Space 3D key menu with the camera menu's layout, except that its easing names come
            // from a fixed set of string resources.
            var menu = new ContextMenu();
            bool hasSelection = vm.Space3DSelectedTimes.Count > 0;

            var cutItem = new MenuItem { Header = WelvoVanStrings.Color_InspectorView_79, InputGestureText = WelvoVanStrings.Color_InspectorView_80, IsEnabled = hasSelection };
            cutItem.Click += (_, _) => vm.CutSelectedSpace3DKeys();
            menu.Items.Add(cutItem);

            var copyItem = new MenuItem { Header = WelvoVanStrings.Color_InspectorView_81, InputGestureText = WelvoVanStrings.Color_InspectorView_82, IsEnabled = hasSelection };
            copyItem.Click += (_, _) => vm.CopySelectedSpace3DKeys();
            menu.Items.Add(copyItem);

            var pasteItem = new MenuItem { Header = WelvoVanStrings.Color_InspectorView_83, InputGestureText = WelvoVanStrings.Color_InspectorView_84, IsEnabled = vm.CanPasteSpace3DKeys() };
            pasteItem.Click += (_, _) => vm.PasteSpace3DKeysAt(e.Seconds);
            menu.Items.Add(pasteItem);

            var deleteItem = new MenuItem { Header = WelvoVanStrings.Color_InspectorView_85, InputGestureText = WelvoVanStrings.Color_InspectorView_86, IsEnabled = hasSelection };
            deleteItem.Click += (_, _) => vm.DeleteSelectedSpace3DKeys();
            menu.Items.Add(deleteItem);

            menu.Items.Add(new Separator());

            var easingMenu = new MenuItem { Header = WelvoVanStrings.Color_InspectorView_87 };
            foreach (string easing in new[] {
                WelvoVanStrings.AI_InspectorView_51, WelvoVanStrings.AI_InspectorView_52, WelvoVanStrings.Color_InspectorView_169, WelvoVanStrings.Color_InspectorView_170,
                WelvoVanStrings.Color_InspectorView_171, WelvoVanStrings.Color_InspectorView_172 })
            {
                string selected = easing;
                var item = new MenuItem { Header = selected };
                item.Click += (_, _) => vm.SetSpace3DEasingForSelected(selected);
                easingMenu.Items.Add(item);
            }
            menu.Items.Add(easingMenu);

            menu.PlacementTarget = sender as UIElement;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
        }

        private void OnSpace3DPlayheadDragged(object? sender, KeyframeTimeEventArgs e)
        {
            if (DataContext is not InspectorViewModel vm || vm.TargetClip is not { } clip)
                return;
            // Same clamping and sync rules as the camera playhead.
            vm.Space3DEditTime = Math.Clamp(e.Seconds, 0, vm.Space3DTrackDuration);
            if (vm.IsSpace3DSyncPlayhead && vm.Timeline is not null)
            {
                TimeSpan timelineTime = clip.ClampInsideClip(clip.StartTime + TimeSpan.FromSeconds(e.Seconds));
                vm.Timeline.SetPlayhead(timelineTime, true);
            }
            else
            {
                vm.OnSpace3DPlayheadPositionChanged(false);
                vm.RequestTransformRefresh();
            }
        }

        // ===== Deform / Crop track handlers =====

        private void OnDeformSelectionChanged(object? sender, KeyframeSelectionEventArgs e)
        {
            // Deform selection is stored and raises the keyframe notice when not empty; unlike
            // camera and Space 3D, it does not change DeleteMemory.
            if (DataContext is InspectorViewModel vm)
            {
                vm.SetDeformSelectedTimes(e.Times);
                if (e.Times.Count > 0)
                    vm.NotifyKeyframeSelectionChanged();
            }
        }

        private void OnDeformKeyAddRequested(object? sender, KeyframeTimeEventArgs e)
        {
            if (DataContext is InspectorViewModel vm)
                vm.AddDeformKeyAt(e.Seconds);
        }

        private void OnDeformKeysMoved(object? sender, KeyframeMoveEventArgs e)
        {
            if (DataContext is InspectorViewModel vm)
                vm.MoveDeformKeys(e.Moves, e.IsCopy);
        }

        private void OnDeformKeysDeleteRequested(object? sender, KeyframeSelectionEventArgs e)
        {
            if (DataContext is InspectorViewModel vm)
                vm.DeleteSelectedDeformKeys();
        }

        private void OnDeformKeyResetRequested(object? sender, KeyframeTimeEventArgs e)
        {
            if (DataContext is InspectorViewModel vm)
                vm.ResetDeformKey(e.Seconds);
        }

        private void OnDeformEasingRequested(object? sender, KeyframeTimeEventArgs e)
        {
            if (DataContext is not InspectorViewModel vm) return;
            vm.NotifyKeyframeSelectionChanged();

            // Deform key menu with the camera menu's layout, acting on the view model's deform
            // keys.
            var menu = new ContextMenu();
            bool hasSelection = vm.DeformSelectedTimes.Count > 0;

            var cutItem = new MenuItem { Header = WelvoVanStrings.Color_InspectorView_79, InputGestureText = WelvoVanStrings.Color_InspectorView_80, IsEnabled = hasSelection };
            cutItem.Click += (_, _) => vm.CutSelectedDeformKeys();
            menu.Items.Add(cutItem);

            var copyItem = new MenuItem { Header = WelvoVanStrings.Color_InspectorView_81, InputGestureText = WelvoVanStrings.Color_InspectorView_82, IsEnabled = hasSelection };
            copyItem.Click += (_, _) => vm.CopySelectedDeformKeys();
            menu.Items.Add(copyItem);

            var pasteItem = new MenuItem { Header = WelvoVanStrings.Color_InspectorView_83, InputGestureText = WelvoVanStrings.Color_InspectorView_84, IsEnabled = vm.CanPasteDeformKeys() };
            pasteItem.Click += (_, _) => vm.PasteDeformKeysAt(e.Seconds);
            menu.Items.Add(pasteItem);

            var deleteItem = new MenuItem { Header = WelvoVanStrings.Color_InspectorView_85, InputGestureText = WelvoVanStrings.Color_InspectorView_86, IsEnabled = hasSelection };
            deleteItem.Click += (_, _) => vm.DeleteSelectedDeformKeys();
            menu.Items.Add(deleteItem);

            menu.Items.Add(new Separator());

            var easingMenu = new MenuItem { Header = WelvoVanStrings.Color_InspectorView_87, IsEnabled = hasSelection };
            foreach (string easing in TransitionKind.Easings)
            {
                string selected = easing;
                var item = new MenuItem { Header = selected };
                item.Click += (_, _) => vm.SetDeformEasingForSelected(selected);
                easingMenu.Items.Add(item);
            }
            menu.Items.Add(easingMenu);

            menu.PlacementTarget = sender as UIElement;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
        }

        private void OnDeformPlayheadDragged(object? sender, KeyframeTimeEventArgs e)
        {
            if (DataContext is not InspectorViewModel vm || vm.TargetClip is not { } clip)
                return;
            // Same clamp and sync rule. Without sync, only the deform position is updated, with no
            // separate transform refresh request.
            vm.DeformEditTime = Math.Clamp(e.Seconds, 0, vm.DeformTrackDuration);
            if (vm.IsDeformSyncPlayhead && vm.Timeline is not null)
            {
                TimeSpan timelineTime = clip.ClampInsideClip(clip.StartTime + TimeSpan.FromSeconds(e.Seconds));
                vm.Timeline.SetPlayhead(timelineTime, true);
            }
            else
            {
                vm.OnDeformPlayheadPositionChanged(false);
            }
        }

        private void OnCropSelectionChanged(object? sender, KeyframeSelectionEventArgs e)
        {
            if (DataContext is InspectorViewModel vm)
            {
                // Crop selection follows the deform pattern and leaves DeleteMemory unchanged.
                vm.SetCropSelectedTimes(e.Times);
                if (e.Times.Count > 0)
                    vm.NotifyKeyframeSelectionChanged();
            }
        }

        private void OnCropKeyAddRequested(object? sender, KeyframeTimeEventArgs e)
        {
            if (DataContext is InspectorViewModel vm)
                vm.AddCropKeyAt(e.Seconds);
        }

        private void OnCropKeysMoved(object? sender, KeyframeMoveEventArgs e)
        {
            if (DataContext is InspectorViewModel vm)
                vm.MoveCropKeys(e.Moves, e.IsCopy);
        }

        private void OnCropKeysDeleteRequested(object? sender, KeyframeSelectionEventArgs e)
        {
            if (DataContext is InspectorViewModel vm)
                vm.DeleteSelectedCropKeys();
        }

        private void OnCropKeyResetRequested(object? sender, KeyframeTimeEventArgs e)
        {
            if (DataContext is InspectorViewModel vm)
                vm.ResetCropKey(e.Seconds);
        }

        private void OnCropEasingRequested(object? sender, KeyframeTimeEventArgs e)
        {
            if (DataContext is not InspectorViewModel vm) return;
            vm.NotifyKeyframeSelectionChanged();

            // Crop key menu with the same layout, acting on the view model's crop keys.
            var menu = new ContextMenu();
            bool hasSelection = vm.CropSelectedTimes.Count > 0;

            var cutItem = new MenuItem { Header = WelvoVanStrings.Color_InspectorView_79, InputGestureText = WelvoVanStrings.Color_InspectorView_80, IsEnabled = hasSelection };
            cutItem.Click += (_, _) => vm.CutSelectedCropKeys();
            menu.Items.Add(cutItem);

            var copyItem = new MenuItem { Header = WelvoVanStrings.Color_InspectorView_81, InputGestureText = WelvoVanStrings.Color_InspectorView_82, IsEnabled = hasSelection };
            copyItem.Click += (_, _) => vm.CopySelectedCropKeys();
            menu.Items.Add(copyItem);

            var pasteItem = new MenuItem { Header = WelvoVanStrings.Color_InspectorView_83, InputGestureText = WelvoVanStrings.Color_InspectorView_84, IsEnabled = vm.CanPasteCropKeys() };
            pasteItem.Click += (_, _) => vm.PasteCropKeysAt(e.Seconds);
            menu.Items.Add(pasteItem);

            var deleteItem = new MenuItem { Header = WelvoVanStrings.Color_InspectorView_85, InputGestureText = WelvoVanStrings.Color_InspectorView_86, IsEnabled = hasSelection };
            deleteItem.Click += (_, _) => vm.DeleteSelectedCropKeys();
            menu.Items.Add(deleteItem);

            menu.Items.Add(new Separator());

            var easingMenu = new MenuItem { Header = WelvoVanStrings.Color_InspectorView_87, IsEnabled = hasSelection };
            foreach (string easing in TransitionKind.Easings)
            {
                string selected = easing;
                var item = new MenuItem { Header = selected };
                item.Click += (_, _) => vm.SetCropEasingForSelected(selected);
                easingMenu.Items.Add(item);
            }
            menu.Items.Add(easingMenu);

            menu.PlacementTarget = sender as UIElement;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
        }

        private void OnCropPlayheadDragged(object? sender, KeyframeTimeEventArgs e)
        {
            if (DataContext is not InspectorViewModel vm || vm.TargetClip is not { } clip)
                return;
            // Crop playhead uses the deform rule: clamp, sync to the timeline when enabled,
            // otherwise update the crop position only.
            vm.CropEditTime = Math.Clamp(e.Seconds, 0, vm.CropTrackDuration);
            if (vm.IsCropSyncPlayhead && vm.Timeline is not null)
            {
                TimeSpan timelineTime = clip.ClampInsideClip(clip.StartTime + TimeSpan.FromSeconds(e.Seconds));
                vm.Timeline.SetPlayhead(timelineTime, true);
            }
            else
            {
                vm.OnCropPlayheadPositionChanged(false);
            }
        }

        // ===== Effect keyframe tracks =====

        private void OnEffectSelectionChanged(object? sender, KeyframeSelectionEventArgs e)
        {
            // Falls back to the selected effect when the sender carries none.
            ClipEffect? effect = (sender as FrameworkElement)?.DataContext as ClipEffect
                ?? (DataContext as InspectorViewModel)?.SelectedVideoEffect;
            // Every effect-track handler resolves the effect in this way and does nothing when it
            // finds none. A non-empty selection here also sets DeleteMemory to Keyframes.
            if (DataContext is InspectorViewModel vm && effect is not null)
            {
                vm.SetEffectSelectedTimes(effect, e.Times);
                if (e.Times.Count > 0)
                {
                    vm.NotifyKeyframeSelectionChanged();
                    if (vm.Timeline?.MainViewModel is { } main)
                        main.DeleteMemory = DeleteTargetMemory.Keyframes;
                }
            }
        }

        private void OnEffectKeyAddRequested(object? sender, KeyframeTimeEventArgs e)
        {
            ClipEffect? effect = (sender as FrameworkElement)?.DataContext as ClipEffect
                ?? (DataContext as InspectorViewModel)?.SelectedVideoEffect;
            if (DataContext is InspectorViewModel vm && effect is not null)
                vm.AddEffectKeyAt(effect, e.Seconds);
        }

        private void OnEffectKeysMoved(object? sender, KeyframeMoveEventArgs e)
        {
            ClipEffect? effect = (sender as FrameworkElement)?.DataContext as ClipEffect
                ?? (DataContext as InspectorViewModel)?.SelectedVideoEffect;
            if (DataContext is InspectorViewModel vm && effect is not null)
                vm.MoveEffectKeys(effect, e.Moves, e.IsCopy);
        }

        private void OnEffectKeysDeleteRequested(object? sender, KeyframeSelectionEventArgs e)
        {
            ClipEffect? effect = (sender as FrameworkElement)?.DataContext as ClipEffect
                ?? (DataContext as InspectorViewModel)?.SelectedVideoEffect;
            if (DataContext is InspectorViewModel vm && effect is not null)
                vm.DeleteSelectedEffectKeys(effect);
        }

        private void OnEffectKeyResetRequested(object? sender, KeyframeTimeEventArgs e)
        {
            ClipEffect? effect = (sender as FrameworkElement)?.DataContext as ClipEffect
                ?? (DataContext as InspectorViewModel)?.SelectedVideoEffect;
            if (DataContext is InspectorViewModel vm && effect is not null)
                vm.ResetEffectKey(effect, e.Seconds);
        }

        private void OnEffectEasingRequested(object? sender, KeyframeTimeEventArgs e)
        {
            ClipEffect? effect = (sender as FrameworkElement)?.DataContext as ClipEffect
                ?? (DataContext as InspectorViewModel)?.SelectedVideoEffect;
            if (DataContext is not InspectorViewModel vm || effect is null) return;
            vm.NotifyKeyframeSelectionChanged();

            var menu = new ContextMenu();
            // A null SelectedTimes makes the lifted comparison false, so it counts as no
            // selection.
            bool hasSelection = effect.SelectedTimes?.Count > 0;

            var cutItem = new MenuItem { Header = WelvoVanStrings.Color_InspectorView_79, InputGestureText = WelvoVanStrings.Color_InspectorView_80, IsEnabled = hasSelection };
            cutItem.Click += (_, _) => vm.CutSelectedEffectKeys(effect);
            menu.Items.Add(cutItem);

            var copyItem = new MenuItem { Header = WelvoVanStrings.Color_InspectorView_81, InputGestureText = WelvoVanStrings.Color_InspectorView_82, IsEnabled = hasSelection };
            copyItem.Click += (_, _) => vm.CopySelectedEffectKeys(effect);
            menu.Items.Add(copyItem);

            var pasteItem = new MenuItem { Header = WelvoVanStrings.Color_InspectorView_83, InputGestureText = WelvoVanStrings.Color_InspectorView_84, IsEnabled = vm.CanPasteEffectKeys(effect) };
            pasteItem.Click += (_, _) => vm.PasteEffectKeysAt(effect, e.Seconds);
            menu.Items.Add(pasteItem);

            var deleteItem = new MenuItem { Header = WelvoVanStrings.Color_InspectorView_85, InputGestureText = WelvoVanStrings.Color_InspectorView_86, IsEnabled = hasSelection };
            deleteItem.Click += (_, _) => vm.DeleteSelectedEffectKeys(effect);
            menu.Items.Add(deleteItem);

            menu.Items.Add(new Separator());

            var easingMenu = new MenuItem { Header = WelvoVanStrings.Color_InspectorView_87, IsEnabled = hasSelection };
            foreach (string easing in TransitionKind.Easings)
            {
                string selected = easing;
                var item = new MenuItem { Header = selected };
                item.Click += (_, _) => vm.SetEffectEasingForSelected(effect, selected);
                easingMenu.Items.Add(item);
            }
            menu.Items.Add(easingMenu);

            menu.PlacementTarget = sender as UIElement;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
        }

        private void OnEffectPlayheadDragged(object? sender, KeyframeTimeEventArgs e)
        {
            ClipEffect? effect = (sender as FrameworkElement)?.DataContext as ClipEffect
                ?? (DataContext as InspectorViewModel)?.SelectedVideoEffect;
            if (DataContext is not InspectorViewModel vm || effect is null) return;
            vm.OnEffectPlayheadDragged(effect, e.Seconds);
        }

        /// <summary>
        /// Deletes the selected keyframes of the first track that has a selection:
        /// Space 3D, camera, transform, crop, deform, then the shared keyframe selection.
        /// Returns true when something was deleted.
        /// </summary>
        public bool TryConsumeKeyframeDelete()
        {
            if (DataContext is not InspectorViewModel vm) return false;

            // When the track control shows selected keys but the view model's list is empty, the
            // control's times are copied in first, so the delete removes the keys shown as
            // selected.
            if ((space3DPathTrack?.HasSelectedKeyframes ?? false) || vm.Space3DSelectedTimes.Count > 0)
            {
                if (space3DPathTrack is not null && vm.Space3DSelectedTimes.Count == 0 && space3DPathTrack.SelectedTimes is not null)
                    vm.SetSpace3DSelectedTimes(space3DPathTrack.SelectedTimes.ToList());
                vm.DeleteSelectedSpace3DKeys();
                return true;
            }

            // Camera uses the same copy-in step before deleting.
            if ((cameraPathTrack?.HasSelectedKeyframes ?? false) || vm.CameraSelectedTimes.Count > 0)
            {
                if (cameraPathTrack is not null && vm.CameraSelectedTimes.Count == 0 && cameraPathTrack.SelectedTimes is not null)
                    vm.SetCameraSelectedTimes(cameraPathTrack.SelectedTimes.ToList());
                vm.DeleteSelectedCameraKeys();
                return true;
            }

            // The transform track is found as in TransformKeyframeTrack. Its selection is copied
            // into the transformation editor when the editor has none, and a missing editor makes
            // the count test false.
            var transformTrack = _transformTrack ?? TransformKeyframeTrack;
            if (transformTrack?.HasSelectedKeyframes == true || vm.Transformation?.SelectedTimes.Count > 0)
            {
                if (transformTrack is not null && vm.Transformation is not null && vm.Transformation.SelectedTimes.Count == 0 && transformTrack.SelectedTimes is not null)
                    vm.Transformation.SetSelectedTimes(transformTrack.SelectedTimes.ToList());
                vm.Transformation?.DeleteSelectedKeys();
                return true;
            }

            // Crop and deform use only the view model's selection; after them, the shared keyframe
            // selection is checked.
            if (vm.CropSelectedTimes.Count > 0)
            {
                vm.DeleteSelectedCropKeys();
                return true;
            }

            if (vm.DeformSelectedTimes.Count > 0)
            {
                vm.DeleteSelectedDeformKeys();
                return true;
            }

            if (vm.HasAnySelectedKeyframes())
            {
                vm.DeleteSelectedKeyframes();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Applies a motion preset on a double click of its tile, ignoring presses on buttons
        /// inside the tile, and marks the event handled when a preset is applied.
        /// </summary>
        private void OnMotionPresetTileMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount < 2) return;
            if (DataContext is not InspectorViewModel vm) return;
            if (FindVisualAncestor<Button>(e.OriginalSource as DependencyObject) is not null) return;
            if ((sender as FrameworkElement)?.DataContext is TransformationPreset preset)
            {
                vm.ApplyMotionPresetCommand.Execute(preset);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Refreshes the focus target options each time the dropdown opens, so the list matches the
        /// state at that moment.
        /// </summary>
        private void OnFocusTargetDropDownOpened(object? sender, EventArgs e)
        {
            if (DataContext is InspectorViewModel vm)
                vm.RefreshFocusTargetOptions();
        }
    }
}
