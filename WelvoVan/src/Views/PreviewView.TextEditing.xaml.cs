/*
 * Builds and manages the on-canvas text of graphic clips in the preview. A clip split into
 * components becomes a grid of per-component layers, each with optional outline copies, glow,
 * background and its own scale/rotate/translate; a static entry point builds the same layers for
 * export with no mouse handlers. For the clip open in the inspector's Text tab, the matching
 * on-screen element is located and a rotated box with corner and rotation handles is laid over it,
 * and pressing a handle records the drag's starting angle or distance. Inline editing hides that
 * element and box behind a TextBox until Enter, Escape or focus loss ends it, using the shared
 * `_isInlineTextEditing` and `_inlineEditingVisual` fields. The color picker reads one pixel from
 * the native engine's readback bitmap or from a render of the preview.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WelvoVan.ViewModels;
using WelvoVan.Models;

namespace WelvoVan.Views
{
    public partial class PreviewView : UserControl
    {
        /// <summary>
        /// Forwards mouse wheel events from broken text wrappers to the preview root.
        /// </summary>
        private void OnBrokenTextWrapperPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Only unhandled wheel events are forwarded, so a wrapper that has already consumed
            // the scroll does not also scroll the preview.
            if (!e.Handled)
            {
                // A fresh args object is raised on `PreviewRoot` instead of re-raising `e`, which
                // keeps the original event's routing state intact; the original `Source` is kept
                // so handlers there still see where the wheel happened.
                var forwarded = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = Mouse.PreviewMouseWheelEvent,
                    Source = e.Source
                };
                PreviewRoot.RaiseEvent(forwarded);
                
                // The handled flag is copied back so the wrapper's ancestors do not also react to
                // the same wheel turn.
                if (forwarded.Handled)
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Static version of CreateBrokenTextContainer for export, without interaction handlers.
        /// Builds the same layout as the preview so export and preview match.
        /// </summary>
        public static FrameworkElement CreateBrokenTextVisualForExport(GraphicClipData g, double progress = 1.0)
        {
            // Passing null for both handlers means the per-component mouse handler is never
            // attached.
            return CreateBrokenTextContainerStatic(g, progress, null, null);
        }

        /// <summary>
        /// Builds the broken text container used for preview and export.
        /// When interactive=true, wires up the click handler that selects a component.
        /// </summary>
        private FrameworkElement CreateBrokenTextContainer(GraphicClipData g, double progress, bool interactive)
        {
            // The handler acts only when the clicked component differs from the current selection,
            // so clicking the already-selected component does nothing. It sets the selection, then
            // flushes the inspector's pending edit, then refreshes the overlay and interaction
            // visibility.
            Action<TextComponent, FrameworkElement> onClick = interactive ? (comp, el) =>
            {
                if (_inspector != null && g.SelectedComponentId != comp.Id)
                {
                    g.SelectedComponentId = comp.Id;
                    _inspector.FlushClipEditToModel();
                    UpdateGraphicOverlay(true);
                    UpdateGraphicInteractionsVisibility();
                }
            } : null;

            // No double-click action is supplied here, so a second click on a component is only
            // marked handled.
            Action<TextComponent, FrameworkElement> onDoubleClick = null;

            var container = CreateBrokenTextContainerStatic(g, progress, onClick, onDoubleClick);
            
            // The static builder always returns a Grid whose direct children are the per-component
            // wrappers. Removing before adding leaves at most one wheel subscription on each
            // wrapper.
            if (container is Grid mainGrid)
            {
                foreach (var textWrapper in mainGrid.Children.OfType<FrameworkElement>())
                {
                    textWrapper.PreviewMouseWheel -= OnBrokenTextWrapperPreviewMouseWheel;
                    textWrapper.PreviewMouseWheel += OnBrokenTextWrapperPreviewMouseWheel;
                }
            }
            
            return container;
        }

        private static FrameworkElement CreateBrokenTextContainerStatic(
            GraphicClipData g,
            double progress,
            Action<TextComponent, FrameworkElement> onClick,
            Action<TextComponent, FrameworkElement> onDoubleClick)
        {
            // ClipToBounds is off so components translated outside the grid's own bounds still
            // draw.
            var container = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                ClipToBounds = false
            };

            // One wrapper per leaf component, added in order; in a Grid, later children draw above
            // earlier ones.
            foreach (var comp in g.GetLeafComponents())
            {
                // An empty run list is passed as null rather than as an empty collection.
                var runs = (comp.Runs.Count > 0) ? comp.Runs : null;
                string textToShow = comp.GetDisplayText();

                var tb = CreateTextBlockForGraphic(g, textToShow, runs, null, false, progress);

                FrameworkElement textEl = tb;
                if (g.HasTextOutline && g.TextOutlineThickness > 0)
                {
                    var outlineGrid = new Grid
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    var op = ParseBrush(g.TextOutlineColorHex, Brushes.Black);
                    double th = g.TextOutlineThickness;
                    // The outline is made from copies of the text in the outline color, offset
                    // around a circle of radius equal to the thickness: 8 copies up to a thickness
                    // of 3, 12 above. With thickness 2 and 8 steps, copy 1 sits at 45 degrees,
                    // shifted by about 1.41 in both x and y.
                    int steps = th > 3.0 ? 12 : 8;
                    for (int i = 0; i < steps; i++)
                    {
                        double angle = 2.0 * Math.PI * i / steps;
                        double dx = Math.Cos(angle) * th;
                        double dy = Math.Sin(angle) * th;
                        var outlineTb = CreateTextBlockForGraphic(g, textToShow, runs, op, false, progress);
                        // The negative right and bottom margins offset each copy without changing
                        // its size.
                        outlineTb.Margin = new Thickness(dx, dy, -dx, -dy);
                        outlineGrid.Children.Add(outlineTb);
                    }
                    // The real text block is added last so it draws above every outline copy.
                    outlineGrid.Children.Add(tb);
                    textEl = outlineGrid;
                }

                if (g.HasOutline && g.OutlineThickness > 0)
                {
                    // This outline is a zero-depth drop shadow, so it renders as a glow around the
                    // text; the blur is twice the thickness, so thickness 3 gives a blur radius of
                    // 6. It applies to whichever element `textEl` is at this point, including the
                    // outline grid.
                    textEl.Effect = new DropShadowEffect
                    {
                        Color = ParseColor(g.OutlineColorHex, Colors.Black),
                        BlurRadius = g.OutlineThickness * 2,
                        ShadowDepth = 0,
                        Opacity = 1
                    };
                }

                FrameworkElement chipWrapper = textEl;
                if (g.HasBackground)
                {
                    chipWrapper = BuildTextBackgroundBorder(g, textEl);
                }

                var transformGroup = new TransformGroup();
                // A non-positive scale is treated as 1. The group scales, then rotates, then
                // translates, so the offset is not rotated; scale and rotation pivot on the
                // wrapper's center through RenderTransformOrigin.
                transformGroup.Children.Add(new ScaleTransform(comp.Scale > 0 ? comp.Scale : 1.0, comp.Scale > 0 ? comp.Scale : 1.0));
                transformGroup.Children.Add(new RotateTransform(comp.Rotation));
                transformGroup.Children.Add(new TranslateTransform(comp.PositionX, comp.PositionY));

                // `Tag = comp` is what `FindElementByComponentId` matches on. The transparent
                // background makes the whole wrapper area hit-testable, not just the glyphs.
                var textWrapper = new Grid
                {
                    Tag = comp,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = transformGroup,
                    Cursor = Cursors.Hand,
                    Background = Brushes.Transparent
                };
                textWrapper.Children.Add(chipWrapper);

                if (onClick != null || onDoubleClick != null)
                {
                    // Marking every press handled keeps ancestor click handlers from also acting
                    // on a component click.
                    textWrapper.MouseLeftButtonDown += (s, e) =>
                    {
                        if (e.ClickCount == 1)
                        {
                            onClick?.Invoke(comp, chipWrapper);
                        }
                        else if (e.ClickCount == 2)
                        {
                            onDoubleClick?.Invoke(comp, chipWrapper);
                        }
                        
                        e.Handled = true;
                    };
                }

                container.Children.Add(textWrapper);
            }

            return container;
        }

        private FrameworkElement FindActiveTextVisualElement(GraphicClipData g)
        {
            // Searches the ten graphic slots for the presenter tagged with this clip; the first
            // match wins.
            var presenters = new ContentPresenter[]
            {
                PART_GraphicSlot0, PART_GraphicSlot1, PART_GraphicSlot2, PART_GraphicSlot3,
                PART_GraphicSlot4, PART_GraphicSlot5, PART_GraphicSlot6, PART_GraphicSlot7,
                PART_GraphicSlot8, PART_GraphicSlot9
            };
            foreach (var p in presenters)
            {
                if (p != null && p.Tag == g && p.Content is FrameworkElement fe)
                {
                    // For a broken clip with a selected component, the selected component's
                    // wrapper is returned; if it cannot be found, the whole slot content is used
                    // instead.
                    if (g.IsBroken && g.SelectedComponentId != null)
                    {
                        var specific = FindElementByComponentId(fe, g.SelectedComponentId.Value);
                        if (specific != null) return specific;
                    }
                    return fe;
                }
            }
            return null;
        }

        /// <summary>
        /// Depth-first, pre-order search of the visual tree that returns the first element tagged
        /// with a component of the given id, or null.
        /// </summary>
        private static FrameworkElement FindElementByComponentId(DependencyObject root, Guid id)
        {
            if (root is FrameworkElement fe && fe.Tag is TextComponent comp && comp.Id == id)
            {
                return fe;
            }
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var found = FindElementByComponentId(VisualTreeHelper.GetChild(root, i), id);
                if (found != null) return found;
            }
            return null;
        }

        private void UpdateTextTransformBoundingBox()
        {
            if (TextTransformOverlay == null || PreviewGridContainer == null) return;

            var inspector = _vm?.Inspector;
            // The box shows only when playback is stopped, 3D space is off, no inline edit is
            // running, and the inspector's Text tab targets a clip whose graphic is of kind Text.
            bool showBox = _vm != null &&
                           !_vm.IsPlaying &&
                           !_vm.IsSpace3DActive &&
                           !_isInlineTextEditing &&
                           inspector != null &&
                           inspector.SelectedTab == InspectorTab.Text &&
                           inspector.TargetClip != null &&
                           inspector.TargetClip.IsTextGraphic &&
                           inspector.TargetClip.GraphicData != null &&
                           inspector.TargetClip.GraphicData.Kind == GraphicKind.Text;

            if (!showBox)
            {
                TextTransformOverlay.Visibility = Visibility.Collapsed;
                return;
            }

            var g = inspector.TargetClip.GraphicData!;
            var targetEl = FindActiveTextVisualElement(g);

            // An element that is unloaded or has zero size gives no usable geometry, so the box is
            // hidden instead.
            if (targetEl == null || !targetEl.IsLoaded || targetEl.ActualWidth <= 0 || targetEl.ActualHeight <= 0)
            {
                TextTransformOverlay.Visibility = Visibility.Collapsed;
                return;
            }

            try
            {
                // Forcing layout first makes the actual sizes and the transform below reflect the
                // latest component changes.
                PreviewGridContainer.UpdateLayout();
                targetEl.UpdateLayout();

                var visualToRoot = targetEl.TransformToVisual(PreviewGridContainer);
                double w = targetEl.ActualWidth;
                double h = targetEl.ActualHeight;

                // Mapping three corners through the element's full transform chain captures its
                // scale and rotation: p0 to p1 is the top edge and p0 to p2 the left edge.
                Point p0 = visualToRoot.Transform(new Point(0, 0));
                Point p1 = visualToRoot.Transform(new Point(w, 0));
                Point p2 = visualToRoot.Transform(new Point(0, h));
                Point center = visualToRoot.Transform(new Point(w / 2.0, h / 2.0));

                // The box adds 16 of width and 12 of height around the text, with a floor of 24.
                // For example, a 100x40 element scaled by 1.5 gives edges of 150 and 60, so the
                // box is 166 by 72.
                double visualWidth = Math.Max(24, (p1 - p0).Length + 16);
                double visualHeight = Math.Max(24, (p2 - p0).Length + 12);
                // The box angle follows the direction of the element's top edge.
                double visualAngle = Math.Atan2(p1.Y - p0.Y, p1.X - p0.X) * 180.0 / Math.PI;

                // The center is stored for the rotate and scale drag calculations in
                // `OnTextTransformHandleMouseDown`.
                _textBoundingBoxCenterInRoot = center;
                TextTransformOverlay.Visibility = Visibility.Visible;

                TextTransformBoxRoot.Width = visualWidth;
                TextTransformBoxRoot.Height = visualHeight;
                // The box is placed so its center coincides with the element's center, then
                // rotated to match it.
                Canvas.SetLeft(TextTransformBoxRoot, center.X - visualWidth / 2.0);
                Canvas.SetTop(TextTransformBoxRoot, center.Y - visualHeight / 2.0);
                TextTransformBoxRoot.RenderTransform = new RotateTransform(visualAngle);

                TextTransformBorder.Width = visualWidth;
                TextTransformBorder.Height = visualHeight;

                if (TextTransformHeader != null)
                {
                    TextTransformHeader.Width = Math.Max(20, visualWidth - 12);
                }

                // Each corner handle is set 7 units up and left of its corner of the box.
                Canvas.SetLeft(PART_HandleTL, -7); Canvas.SetTop(PART_HandleTL, -7);
                Canvas.SetLeft(PART_HandleTR, visualWidth - 7); Canvas.SetTop(PART_HandleTR, -7);
                Canvas.SetLeft(PART_HandleBL, -7); Canvas.SetTop(PART_HandleBL, visualHeight - 7);
                Canvas.SetLeft(PART_HandleBR, visualWidth - 7); Canvas.SetTop(PART_HandleBR, visualHeight - 7);

                // The rotation line runs 26 units straight up from the top center; the rotation
                // handle is placed with an 8-unit offset around its top end.
                PART_RotationLine.X1 = visualWidth / 2.0;
                PART_RotationLine.Y1 = 0;
                PART_RotationLine.X2 = visualWidth / 2.0;
                PART_RotationLine.Y2 = -26;

                Canvas.SetLeft(PART_RotationHandle, visualWidth / 2.0 - 8);
                Canvas.SetTop(PART_RotationHandle, -26 - 8);
            }
            catch
            {
                // Any failure while measuring or mapping coordinates hides the box instead of
                // leaving it misplaced.
                TextTransformOverlay.Visibility = Visibility.Collapsed;
            }
        }

        private void OnTextTransformHandleMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The handle's string Tag picks the mode: the rotate tag starts a rotation and every
            // other tag starts a scale.
            if (sender is not FrameworkElement fe || fe.Tag is not string tag) return;
            var inspector = _vm?.Inspector;
            if (inspector == null || PreviewGridContainer == null) return;

            var rootPos = e.GetPosition(PreviewGridContainer);
            // The inspector snapshot is taken before the drag changes any values.
            inspector.RecordSnapshotBeforeEdit();

            if (tag == AppMessages.DragTagTransformRotate)
            {
                _transformDragMode = AppMessages.DragTagTransformRotate;
                // The starting mouse angle and the current rotation are kept so later moves can be
                // measured from this press.
                _transformInitialMouseAngle = Math.Atan2(rootPos.Y - _textBoundingBoxCenterInRoot.Y, rootPos.X - _textBoundingBoxCenterInRoot.X) * 180.0 / Math.PI;
                _transformInitialHandleRotation = inspector.ActiveTransformRotation;
            }
            else
            {
                _transformDragMode = AppMessages.DragTagTransformScale;
                // The starting distance from the box center is kept at 10 or more, so a press near
                // the center does not give a near-zero baseline.
                _transformInitialMouseDist = Math.Max(10.0, (rootPos - _textBoundingBoxCenterInRoot).Length);
                _transformInitialHandleScale = inspector.ActiveTransformScale;
            }

            // Capturing on `PreviewRoot` keeps move and release events coming to it even when the
            // pointer leaves the handle.
            PreviewRoot.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// A null `comp` edits the whole clip's text instead of one component.
        /// </summary>
        private void BeginInlineTextEdit(GraphicClipData g, TextComponent? comp, FrameworkElement targetEl)
        {
            if (PART_InlineTextEditorOverlay == null || PART_InlineTextEditorBox == null || PreviewGridContainer == null) return;

            _isInlineTextEditing = true;
            _inlineEditingComponentId = comp?.Id;
            _inlineEditingVisual = targetEl;

            // Hide the text on-canvas so it doesn't draw double alongside the inline TextBox.
            _inlineEditingVisual.Visibility = Visibility.Hidden;

            TextTransformOverlay.Visibility = Visibility.Collapsed;

            string initialText = comp != null ? comp.GetDisplayText() : g.GetDisplayText();
            // Font settings come from the component's first run, or else from the clip's first
            // rich-text run when rich text is on, or else from clip-level properties.
            var firstRun = comp?.Runs.FirstOrDefault() ?? (g.UseRichText ? g.TextRuns.FirstOrDefault() : null);
            double baseFontSize = firstRun != null && firstRun.FontSize > 0 ? firstRun.FontSize : (g.FontSize > 0 ? g.FontSize : 54);
            // Scale the inline font size by the inspector scale so it matches the visual size on-canvas
            double visualScale = _vm?.Inspector?.Scale ?? 1.0;
            // For example, a run size of 40, component scale 1.5 and inspector scale 2 give 120,
            // which the clamp below keeps within 16 to 220.
            double scaledFontSize = baseFontSize * (comp?.Scale ?? 1.0) * visualScale;

            PART_InlineTextEditorBox.Text = initialText;
            PART_InlineTextEditorBox.FontFamily = new FontFamily(string.IsNullOrWhiteSpace(firstRun?.FontFamily) ? (string.IsNullOrWhiteSpace(g.FontFamily) ? "Arial" : g.FontFamily) : firstRun.FontFamily);
            PART_InlineTextEditorBox.FontSize = Math.Clamp(scaledFontSize, 16, 220);
            PART_InlineTextEditorBox.FontWeight = (firstRun?.IsBold ?? g.IsBold) ? FontWeights.Bold : FontWeights.Normal;
            PART_InlineTextEditorBox.FontStyle = (firstRun?.IsItalic ?? g.IsItalic) ? FontStyles.Italic : FontStyles.Normal;
            PART_InlineTextEditorBox.HorizontalContentAlignment = g.TextAlignment == "Left" ? HorizontalAlignment.Left : (g.TextAlignment == "Right" ? HorizontalAlignment.Right : HorizontalAlignment.Center);

            // The editor is kept at least 260 by 64, and otherwise a little larger than the text
            // it covers.
            double overlayWidth = Math.Max(260, targetEl.ActualWidth + 60.0);
            double overlayHeight = Math.Max(64, targetEl.ActualHeight + 24.0);
            Point targetCenterInRoot;
            try
            {
                PreviewGridContainer.UpdateLayout();
                targetEl.UpdateLayout();
                targetCenterInRoot = targetEl.TransformToVisual(PreviewGridContainer).Transform(new Point(targetEl.ActualWidth / 2.0, targetEl.ActualHeight / 2.0));
            }
            catch
            {
                // If the element cannot be mapped into the container, the editor is centered in
                // the container instead.
                targetCenterInRoot = new Point(PreviewGridContainer.ActualWidth / 2.0, PreviewGridContainer.ActualHeight / 2.0);
            }

            PART_InlineTextEditorBox.MinWidth = overlayWidth;
            PART_InlineTextEditorBox.MinHeight = overlayHeight;
            // The editor keeps a 10-unit margin inside the container. `Math.Max(10, ...)` keeps
            // the upper bound from falling below the lower one, which would make `Math.Clamp`
            // throw; with a 200-wide container and a 260-wide editor the left edge becomes 10.
            Canvas.SetLeft(PART_InlineTextEditorBox, Math.Clamp(targetCenterInRoot.X - overlayWidth / 2.0, 10, Math.Max(10, PreviewGridContainer.ActualWidth - overlayWidth - 10)));
            Canvas.SetTop(PART_InlineTextEditorBox, Math.Clamp(targetCenterInRoot.Y - overlayHeight / 2.0, 10, Math.Max(10, PreviewGridContainer.ActualHeight - overlayHeight - 10)));

            // The start time lets `OnPreviewInlineTextBoxLostFocus` ignore focus losses within 200
            // ms of opening.
            _inlineEditorBeginTime = DateTime.UtcNow;
            PART_InlineTextEditorOverlay.Visibility = Visibility.Visible;

            // Focus is deferred at Input priority so it happens after the overlay has become
            // visible. The flag is checked again because the edit may have ended before this runs.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_isInlineTextEditing && PART_InlineTextEditorBox != null)
                {
                    PART_InlineTextEditorBox.Focus();
                    Keyboard.Focus(PART_InlineTextEditorBox);
                    PART_InlineTextEditorBox.SelectAll();
                }
            }), DispatcherPriority.Input);
        }

        private void CommitInlineTextEdit()
        {
            // The flag is cleared first so a reentrant call, such as a focus loss caused by hiding
            // the overlay, returns at once.
            if (!_isInlineTextEditing) return;
            _isInlineTextEditing = false;

            // Restore visibility of the visual representation on canvas
            if (_inlineEditingVisual != null)
            {
                _inlineEditingVisual.Visibility = Visibility.Visible;
                _inlineEditingVisual = null;
            }

            string newText = PART_InlineTextEditorBox.Text ?? string.Empty;
            // The component id is read before the field is cleared, then passed with the new text
            // to the inspector.
            Guid? compId = _inlineEditingComponentId;
            _inlineEditingComponentId = null;

            PART_InlineTextEditorOverlay.Visibility = Visibility.Collapsed;
            _vm?.Inspector?.ApplyInlineTextEdit(compId, newText);

            // Both refreshes run after the flag is cleared, so the bounding box can show again.
            UpdateGraphicOverlay(true);
            UpdateTextTransformBoundingBox();
        }

        /// <summary>
        /// Ends the edit like `CommitInlineTextEdit`, but discards the typed text and leaves the
        /// overlay to be redrawn only by the bounding-box refresh.
        /// </summary>
        private void CancelInlineTextEdit()
        {
            if (!_isInlineTextEditing) return;
            _isInlineTextEditing = false;

            // Restore visibility of the visual representation on canvas
            if (_inlineEditingVisual != null)
            {
                _inlineEditingVisual.Visibility = Visibility.Visible;
                _inlineEditingVisual = null;
            }

            _inlineEditingComponentId = null;
            PART_InlineTextEditorOverlay.Visibility = Visibility.Collapsed;
            UpdateTextTransformBoundingBox();
        }

        private void OnPreviewInlineTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                CancelInlineTextEdit();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                CommitInlineTextEdit();
                e.Handled = true;
            }
        }

        private void OnPreviewInlineTextBoxLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Focus losses right after opening are ignored so the edit is not committed the moment
            // it starts.
            if ((DateTime.UtcNow - _inlineEditorBeginTime).TotalMilliseconds < 200.0) return;
            CommitInlineTextEdit();
        }

        /// <summary>
        /// Null, whitespace or an unparseable string returns the given fallback brush itself, not a
        /// copy.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush ParseBrush(string? hex, System.Windows.Media.SolidColorBrush fallback)
        {
            if (string.IsNullOrWhiteSpace(hex)) return fallback;
            try
            {
                var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
                return new System.Windows.Media.SolidColorBrush(color);
            }
            catch
            {
                return fallback;
            }
        }

        public static System.Windows.Controls.Border BuildTextBackgroundBorder(WelvoVan.Models.GraphicClipData g, System.Windows.FrameworkElement child)
        {
            // BackgroundOpacity is scaled to an alpha byte and clamped, so 0.5 gives 127 and
            // values above 1 give 255.
            var bgColor = ParseColor(g.BackgroundColorHex, System.Windows.Media.Colors.Black);
            bgColor.A = (byte)System.Math.Clamp((int)(g.BackgroundOpacity * 255), 0, 255);

            child.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            child.VerticalAlignment = System.Windows.VerticalAlignment.Center;

            var border = new System.Windows.Controls.Border
            {
                Background = new System.Windows.Media.SolidColorBrush(bgColor),
                CornerRadius = new System.Windows.CornerRadius(g.CornerRadius),
                Padding = new System.Windows.Thickness(g.Padding),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child = child
            };

            // A fixed width or height is set only when positive; otherwise the border sizes to its
            // content plus padding.
            if (g.BackgroundWidth > 0)
                border.Width = g.BackgroundWidth;
            if (g.BackgroundHeight > 0)
                border.Height = g.BackgroundHeight;

            return border;
        }

        private static System.Windows.Media.Color ParseColor(string? hex, System.Windows.Media.Color fallback)
        {
            if (string.IsNullOrWhiteSpace(hex)) return fallback;
            try
            {
                return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// File URIs are compared by full local path, ignoring case; other sources compare their
        /// original string with the target. Any exception, such as from path resolution, gives
        /// false.
        /// </summary>
        private static bool IsSameSource(Uri? source, string? targetPath)
        {
            if (source == null || string.IsNullOrEmpty(targetPath)) return false;
            try
            {
                if (source.IsFile)
                {
                    return string.Equals(System.IO.Path.GetFullPath(source.LocalPath), System.IO.Path.GetFullPath(targetPath), StringComparison.OrdinalIgnoreCase);
                }
                return string.Equals(source.OriginalString, targetPath, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        public string? PickColorFromPreview(Point screenPoint)
        {
            try
            {
                // Maps the point into `PreviewRoot` coordinates when a transform exists, otherwise
                // uses it unchanged. Any exception makes the method return null.
                Point relPos = PreviewRoot != null ? (base.TransformToDescendant(PreviewRoot)?.Transform(screenPoint) ?? screenPoint) : screenPoint;
                return PickColorFromViewport(relPos);
            }
            catch { }
            return null;
        }

        public string? PickColorFromViewport(Point vpPos)
        {
            try
            {
                // With the native engine active, the point is mapped into `PreviewGridContainer`
                // and scaled to bitmap pixels. For example, a 960-wide container and a 1920-pixel
                // bitmap map x = 100 to pixel 200, clamped to the bitmap's edges.
                if (_vm?.NativeEngineEngaged == true)
                {
                    var engineBitmap = NativePresenter?.CpuReadbackBitmap;
                    if (engineBitmap != null)
                    {
                        var rootPos = PreviewRoot.TransformToDescendant(PreviewGridContainer)?.Transform(vpPos) ?? vpPos;
                        double engW = PreviewGridContainer.ActualWidth > 0 ? PreviewGridContainer.ActualWidth : engineBitmap.PixelWidth;
                        double engH = PreviewGridContainer.ActualHeight > 0 ? PreviewGridContainer.ActualHeight : engineBitmap.PixelHeight;
                        int x = (int)Math.Clamp(rootPos.X / engW * engineBitmap.PixelWidth, 0, engineBitmap.PixelWidth - 1);
                        int y = (int)Math.Clamp(rootPos.Y / engH * engineBitmap.PixelHeight, 0, engineBitmap.PixelHeight - 1);
                        var bytes = new byte[4];
                        engineBitmap.CopyPixels(new Int32Rect(x, y, 1, 1), bytes, 4, 0);
                        // The four bytes are read as blue, green, red and alpha; alpha is dropped
                        // and the result is a lowercase `#rrggbb` string.
                        byte r = bytes[2];
                        byte g = bytes[1];
                        byte b = bytes[0];
                        return $"#{r:x2}{g:x2}{b:x2}";
                    }
                }

                // Otherwise the viewbox, or `PreviewRoot` if the viewbox is null, is rendered at
                // 96 DPI and the pixel at the given point is read. Pbgra32 is premultiplied, so
                // partly transparent pixels come out darker.
                var targetVisual = (FrameworkElement?)PreviewViewbox ?? (FrameworkElement?)PreviewRoot;
                if (targetVisual == null || targetVisual.ActualWidth <= 0 || targetVisual.ActualHeight <= 0) return null;

                var rtb = new RenderTargetBitmap(
                    (int)Math.Max(1, targetVisual.ActualWidth),
                    (int)Math.Max(1, targetVisual.ActualHeight),
                    96, 96, PixelFormats.Pbgra32);
                rtb.Render(targetVisual);

                int ix = (int)Math.Clamp(vpPos.X, 0, rtb.PixelWidth - 1);
                int iy = (int)Math.Clamp(vpPos.Y, 0, rtb.PixelHeight - 1);
                var bytesArr = new byte[4];
                rtb.CopyPixels(new Int32Rect(ix, iy, 1, 1), bytesArr, 4, 0);

                byte rv = bytesArr[2];
                byte gv = bytesArr[1];
                byte bv = bytesArr[0];
                return $"#{rv:x2}{gv:x2}{bv:x2}";
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Holds a callback that takes a color string; it is only stored and returned here.
        /// </summary>
        public Action<string> GenericEyedropRichTextCallback
        {
            get { return _genericEyedropRichTextCallback; }
            set { _genericEyedropRichTextCallback = value; }
        }

        /// <summary>
        /// When the mouse leaves the preview, hide the eyedropper magnifier.
        /// </summary>
        private void OnPreviewViewportMouseLeave(object sender, MouseEventArgs e)
        {
            // The magnifier is hidden and the cursor override cleared only while the generic
            // eyedropper is active.
            if (_vm?.Inspector?.IsGenericEyedropperActive == true)
            {
                HideEyedropMagnifier();
                Mouse.OverrideCursor = null;
            }
        }
    }
}
