/*
 * Builds the WPF visuals that show graphic clips in the preview. Text graphics become TextBlocks
 * whose inlines are split into animation units (lines, words or characters), and each unit gets an
 * opacity and transform computed for the clip's current progress; shape graphics become an ellipse
 * or a rectangle. RenderGraphicToHost is the entry point. It binds a GraphicClipData to a
 * ContentPresenter through the presenter's Tag, subscribes to the graphic's property changes and
 * mouse events, and either reapplies the animation to the existing content or rebuilds it through
 * CreateTextBlockForGraphic. CreateTextBlockForGraphic calls AddAnimatedRunInlines for each line
 * segment and threads one unit counter through all of them. Progress is clip-relative time in
 * 0..1, and after text content changes, the bounding-box update is queued at Loaded priority so it
 * runs after layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Text.Json;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.ViewModels;
using Microsoft.Win32;
using DrawingPoint = System.Windows.Point;

namespace WelvoVan.Views
{
    /// <summary>
    /// Code-behind for the Preview Panel UserControl.
    /// </summary>
    public partial class PreviewView : UserControl
    {
        /// <summary>
        /// Opacity of one unit in a staggered entrance and exit. Each unit gets an equal slot
        /// inside 0..enterEnd and another inside exitStart..1. Example with totalUnits 4 and
        /// enterEnd 0.25: slotEnter = 0.25*0.95/4 = 0.059375, so unit 2 starts at 0.11875. With
        /// fading, that unit is at (0.15-0.11875)/0.059375 ≈ 0.53 when progress is 0.15. The 0.95
        /// factor makes the last unit finish slightly before the window ends.
        /// </summary>
        public static double ComputeUnitOpacity(int unitIndex, int totalUnits, double progress, bool fadeInOut, bool hasExit,
            bool smoothEntrance = false, double enterEnd = 0.25, double exitStart = 0.75)
        {
            // With no units there is nothing to stagger, and this also avoids dividing by zero
            // below.
            if (totalUnits <= 0) return 1.0;

            // Once progress reaches 1.0 the whole clip is done.
            if (progress >= 1.0) return hasExit ? 0.0 : 1.0;

            // Spread enter animations to fit entirely within enterEnd.
            double slotEnter = enterEnd * 0.95 / totalUnits;
            double unitStart = unitIndex * slotEnter;
            double unitEnterEnd = unitStart + slotEnter;
            // A unit is hidden before its slot begins, whatever the fade flags say.
            if (progress < unitStart)
                return 0.0;

            double opacity = 1.0;
            // Without fade or smooth entrance, a unit jumps to full opacity at the start of its
            // slot.
            if (progress < unitEnterEnd)
                opacity = (fadeInOut || smoothEntrance)
                    ? Math.Clamp((progress - unitStart) / Math.Max(0.001, slotEnter), 0.0, 1.0)
                    : 1.0;
            else
                opacity = 1.0;

            // Exit slots use the same order as entrance slots, so earlier units leave first.
            // Example with exitStart 0.75 and 4 units: slotExit = 0.059375, and unit 2 fades out
            // between 0.86875 and 0.928125. The 0.01 floor keeps the exit window from collapsing.
            if (hasExit && progress >= exitStart)
            {
                // Spread exit animations to fit entirely between exitStart and 1.0
                double slotExit = Math.Max(0.01, 1.0 - exitStart) * 0.95 / totalUnits;
                double unitExitStart = exitStart + unitIndex * slotExit;
                double unitExitEnd = unitExitStart + slotExit;

                // A unit whose exit slot has passed stays hidden until the clip ends.
                if (progress >= unitExitEnd) return 0.0;
                if (progress >= unitExitStart)
                    opacity = Math.Clamp(1.0 - ((progress - unitExitStart) / Math.Max(0.001, slotExit)), 0.0, 1.0);
            }
            return Math.Clamp(opacity, 0.0, 1.0);
        }

        /// <summary>
        /// Builds one TextBlock for a text graphic at the given progress. The renderer calls it
        /// once for the visible text and once per outline copy, passing overrideForeground for the
        /// copies. The unit count computed here must match how AddAnimatedRunInlines numbers units,
        /// so that each unit gets its own slot.
        /// </summary>
        public static TextBlock CreateTextBlockForGraphic(GraphicClipData g, string displayText, IList<TextRun>? runs,
            Brush? overrideForeground = null, bool isAnimated = false, double progress = 1.0)
        {
            var tb = new TextBlock
            {
                TextAlignment = g.TextAlignment switch
                {
                    var v when v == Strings.LeftAlignment => TextAlignment.Left,
                    var v when v == Strings.RightAlignment => TextAlignment.Right,
                    _ => TextAlignment.Center
                },
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            // Ideal formatting and grayscale antialiasing keep glyph shapes independent of the
            // pixel grid, which suits text that is scaled or transformed in the preview.
            TextOptions.SetTextFormattingMode(tb, TextFormattingMode.Ideal);
            TextOptions.SetTextRenderingMode(tb, TextRenderingMode.Grayscale);
            TextOptions.SetTextHintingMode(tb, TextHintingMode.Auto);
            RenderOptions.SetBitmapScalingMode(tb, BitmapScalingMode.HighQuality);
            RenderOptions.SetEdgeMode(tb, EdgeMode.Unspecified);

            // A positive LineSpacing is used as a fixed line height for every line.
            if (g.LineSpacing > 0)
            {
                tb.LineHeight = g.LineSpacing;
                tb.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            }
            else
            {
                // The default line height is 0.9 × the base size, e.g. 48 → 43.2. If any run is
                // scaled above 1.01, MaxHeight lets a line grow to fit the larger glyphs instead
                // of clipping them to the fixed height.
                double defaultBaseSize = g.FontSize > 0 ? g.FontSize : 48.0;
                bool hasScaledRuns = runs != null && runs.Any(r => r.Scale > 1.01);
                tb.LineHeight = defaultBaseSize * 0.9;
                tb.LineStackingStrategy = hasScaledRuns ? LineStackingStrategy.MaxHeight : LineStackingStrategy.BlockLineHeight;
            }

            string mode = g.EffectiveTypingMode;
            bool effectiveFadeInOut = g.HasFadeInOut;
            bool hasExit = g.AnimationFadeOut;

            // totalUnits is only read on the animated path, so it stays 1 for static text.
            int totalUnits = 1;
            if (isAnimated)
            {
                // Rich-text runs are joined so that units are counted across the whole text, not
                // per run.
                string fullText = runs != null && runs.Count > 0
                    ? string.Join(Strings.Empty, runs.Select(r => r.Text ?? Strings.Empty))
                    : displayText;
                if (mode == Strings.TypingModeLine)
                {
                    // Line mode counts segments between separators, e.g. "a\nb" gives 2. The
                    // separators are the same ones used when building inlines below, so the count
                    // matches the number of line units.
                    totalUnits = Math.Max(1, fullText.Split(new[] { Environment.NewLine, Strings.NewLineChar, Strings.CarriageReturnChar }, StringSplitOptions.None).Length);
                }
                else if (mode == Strings.TypingModeWord)
                {
                    // Word mode counts non-empty whitespace-separated words, so "a  b" gives 2.
                    totalUnits = Math.Max(1, fullText.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Length);
                }
                else
                {
                    // Character mode counts every character of the joined text.
                    totalUnits = Math.Max(1, fullText.Length);
                }
            }

            // Passed by ref so that unit numbering continues across runs and line breaks instead
            // of restarting at 0.
            int currentUnitIdx = 0;
            if (runs != null && runs.Count > 0)
            {
                foreach (var run in runs)
                {
                    if (string.IsNullOrEmpty(run.Text)) continue;
                    var lines = run.Text.Split(new[] { Environment.NewLine, Strings.NewLineChar, Strings.CarriageReturnChar }, StringSplitOptions.None);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        // Each separator becomes a LineBreak. In line mode it also moves the
                        // counter to the next line's unit.
                        if (i > 0)
                        {
                            tb.Inlines.Add(new LineBreak());
                            if (isAnimated && mode == Strings.TypingModeLine) currentUnitIdx++;
                        }
                        // Empty segments, such as blank lines, produce only the break and no
                        // inlines.
                        if (lines[i].Length > 0)
                        {
                            AddAnimatedRunInlines(tb, lines[i], g, run, overrideForeground, isAnimated, mode, effectiveFadeInOut, hasExit, progress, totalUnits, ref currentUnitIdx);
                        }
                    }
                }
            }
            else
            {
                // Plain text is styled through a synthetic run built from the graphic's own font
                // settings, with a default size of 54 and the default font family.
                var defaultRun = new TextRun
                {
                    FontSize = g.FontSize > 0 ? g.FontSize : 54,
                    FontFamily = string.IsNullOrWhiteSpace(g.FontFamily) ? Strings.SegoeUiVariableFontFamily : g.FontFamily,
                    FontColorHex = g.FontColorHex,
                    IsBold = g.IsBold,
                    IsItalic = g.IsItalic,
                    IsUnderline = false
                };
                var lines = displayText.Split(new[] { Environment.NewLine, Strings.NewLineChar, Strings.CarriageReturnChar }, StringSplitOptions.None);
                for (int i = 0; i < lines.Length; i++)
                {
                    if (i > 0)
                    {
                        tb.Inlines.Add(new LineBreak());
                        if (isAnimated && mode == Strings.TypingModeLine) currentUnitIdx++;
                    }
                    if (lines[i].Length > 0)
                        AddAnimatedRunInlines(tb, lines[i], g, defaultRun, overrideForeground, isAnimated, mode, effectiveFadeInOut, hasExit, progress, totalUnits, ref currentUnitIdx);
                }
            }
            return tb;
        }

        /// <summary>
        /// Appends the inlines for one line segment of one run. Static text, and animation types
        /// this method does not animate per unit, get ordinary runs with tracking. Otherwise each
        /// unit (the whole line, each word or each character) becomes an inline whose opacity,
        /// offset and scale come from progress, and currentUnitIdx advances once per unit.
        /// </summary>
        private static void AddAnimatedRunInlines(TextBlock textBlock, string lineText, GraphicClipData g, TextRun run,
            Brush? overrideForeground, bool isAnimated, string mode, bool fadeInOut, bool hasExit, double progress,
            int totalUnits, ref int currentUnitIdx)
        {
            // Outline copies pass a single outline brush. Otherwise the run's colour is used,
            // falling back to white when it cannot be parsed.
            var foreground = overrideForeground ?? ParseBrush(run.FontColorHex, Brushes.White);
            var fontFamily = new System.Windows.Media.FontFamily(string.IsNullOrWhiteSpace(run.FontFamily) ? Strings.SegoeUiVariableFontFamily : run.FontFamily);
            double scale = run.Scale > 0.0 ? run.Scale : 1.0;
            // Effective size is the font size times scale, at least 1. For example, 54 × 1.5 = 81.
            double size = Math.Max(1.0, (run.FontSize > 0 ? run.FontSize : 54) * scale);
            var weight = run.IsBold ? FontWeights.Bold : FontWeights.Normal;
            var style = run.IsItalic ? FontStyles.Italic : FontStyles.Normal;

            // Rotation and offsets need a transformable element, because a plain Run cannot carry
            // a RenderTransform.
            bool hasOtherEffects = Math.Abs(run.Rotation) > 0.01 || Math.Abs(run.OffsetX) > 0.01 || Math.Abs(run.OffsetY) > 0.01;
            // exitStart here marks the end of the entrance, taken from AnimationEndPercent and
            // limited to 5–95%. The exit fade starts at exitStartBound, which is never before the
            // entrance end and never after 0.99, so 1 - exitStartBound stays positive. For
            // example, 80 and 70 give 0.8 and 0.8.
            double exitStart = Math.Clamp(g.AnimationEndPercent / 100.0, 0.05, 0.95);
            double exitStartBound = Math.Clamp(g.AnimationExitStartPercent / 100.0, exitStart, 0.99);

            bool hasSlideLeft = g.AnimationType.StartsWith(Strings.SlideLeft, StringComparison.OrdinalIgnoreCase);
            bool hasSlideRight = g.AnimationType.StartsWith(Strings.SlideRight, StringComparison.OrdinalIgnoreCase);
            bool isWriteOn = g.AnimationType.StartsWith(Strings.WriteOn, StringComparison.OrdinalIgnoreCase);
            bool hasSlideUp = g.AnimationType.StartsWith(Strings.SlideUp, StringComparison.OrdinalIgnoreCase);
            bool hasTypewriter = g.AnimationType.StartsWith(Strings.Typewriter, StringComparison.OrdinalIgnoreCase);
            bool isZoom = g.AnimationType.StartsWith(Strings.ZoomIn, StringComparison.OrdinalIgnoreCase);
            bool hasSlideDown = g.AnimationType.StartsWith(Strings.SlideDown, StringComparison.OrdinalIgnoreCase);
            bool isGlitch = g.AnimationType.StartsWith(Strings.Glitch, StringComparison.OrdinalIgnoreCase);
            bool isNativeAnimating = (hasSlideLeft || hasSlideRight || isWriteOn || hasSlideUp || hasTypewriter || isZoom || hasSlideDown || isGlitch);
            double effectiveTracking = g.Tracking;
            // Zoom also animates tracking from -12 to the graphic's tracking across the entrance.
            // With tracking 0 and eased progress 0.5, the result is -6.
            if (isZoom && isAnimated)
            {
                double prog = Math.Clamp(progress / exitStart, 0.0, 1.0);
                double easedProg = WelvoVan.Services.EasingEquations.Ease(g.AnimationEasing, prog);
                double gStart = -12.0;
                effectiveTracking = gStart + (g.Tracking - gStart) * easedProg;
            }

            // Runs unchanged when not animating or when the type has no per-unit behaviour here.
            // Any other animation is left to TextAnimationEngine on the whole container.
            if (!isAnimated || !isNativeAnimating)
            {
                AddRunOrTrackedCharacters(textBlock, lineText, effectiveTracking,
                    text => new Run(text) { FontFamily = fontFamily, FontSize = size, FontWeight = weight, FontStyle = style, Foreground = foreground });
                return;
            }

            // In line mode the whole segment is one unit. Its index was already advanced by the
            // caller at each line break.
            if (mode == Strings.TypingModeLine)
            {
                textBlock.Inlines.Add(CreateFontTransformedInline(lineText, currentUnitIdx));
            }
            else if (mode == Strings.TypingModeWord)
            {
                // Splitting on single spaces yields empty entries for repeated spaces. Those still
                // get a space run but consume no unit index.
                var words = lineText.Split(' ');
                for (int w = 0; w < words.Length; w++)
                {
                    if (w > 0)
                    {
                        // Write-on and typewriter show spaces at once. For other types, a space is
                        // hidden only while no unit has been numbered yet.
                        double spaceOpacity = (isWriteOn || hasTypewriter) ? 1.0 : (currentUnitIdx > 0 ? 1.0 : 0.0);
                        textBlock.Inlines.Add(CreateFontTransformedRun(Strings.Space, spaceOpacity));
                    }
                    if (words[w].Length > 0)
                        textBlock.Inlines.Add(CreateFontTransformedInline(words[w], currentUnitIdx++));
                }
            }
            else // Character
            {
                // Number of characters the typewriter cursor has passed. Example: progress 0.4,
                // exitStart 0.8 and 10 characters give 0.5 × 1.05 × 10 = 5.25, which floors to 5.
                // The 1.05 factor lets the cursor reach the last character before the entrance
                // ends.
                int revealedCount = (int)Math.Floor(Math.Clamp(progress / exitStart, 0.0, 1.0) * 1.05 * lineText.Length);
                for (int c = 0; c < lineText.Length; c++)
                {
                    char ch = lineText[c];
                    textBlock.Inlines.Add(CreateFontTransformedInline(ch.ToString(), currentUnitIdx++));

                    // The cursor follows the character at revealedCount, capped at the last
                    // character.
                    if (hasTypewriter && c == Math.Min(lineText.Length - 1, revealedCount))
                    {
                        // The cursor blinks by the parity of progress × 40, toggling every 1/40 of
                        // the clip, and disappears once progress passes 1.2 × exitStart.
                        if (progress < exitStart * 1.2 && (int)(progress * 40) % 2 == 0)
                        {
                            var punchBlock = CreateFontTransformedRun(Strings.PunchCursorString, 0.9);
                            punchBlock.Foreground = Brushes.DeepSkyBlue;
                            textBlock.Inlines.Add(punchBlock);
                        }
                    }

                    // Spacers go between characters only, never after the last one. Negative
                    // tracking gives zero-width spacers.
                    if (c < lineText.Length - 1 && effectiveTracking != 0)
                    {
                        var spacerBox = new Border
                        {
                            Width = Math.Max(0, effectiveTracking),
                            Height = 0
                        };
                        textBlock.Inlines.Add(new InlineUIContainer(spacerBox));
                    }
                }
            }

            // One unit of the per-unit animations: it appears at its share of the entrance
            // (0..exitStart), moves in by the animation type, and fades with the exit.
            Inline CreateFontTransformedInline(string text, int unitIndex)
            {
                // Units start at equal steps across 0..exitStart. Example with 10 units and
                // exitStart 0.8: unit 3 starts at 0.24 with span 0.08, so p = 0.5 at progress
                // 0.28. The 0.04 floor on span lets units finish after exitStart when there are
                // many of them.
                double start = (double)unitIndex / totalUnits * exitStart;
                double span = Math.Max(0.04, exitStart / totalUnits);
                double p = Math.Clamp((progress - start) / span, 0.0, 1.0);
                double eased = WelvoVan.Services.EasingEquations.Ease(g.AnimationEasing, p);
                // Write-on and typewriter units appear fully as soon as their slot starts. Other
                // types fade in with eased progress.
                double opacity = isWriteOn || hasTypewriter ? (p > 0.0 ? 1.0 : 0.0) : eased;
                // The exit fades linearly from exitStartBound to 1. With a bound of 0.8 and
                // progress 0.9, opacity is halved.
                if (hasExit && progress > exitStartBound)
                    opacity *= 1.0 - Math.Clamp((progress - exitStartBound) / (1.0 - exitStartBound), 0.0, 1.0);

                // Offsets shrink to 0 as eased progress reaches 1. Slide left starts 40 px to the
                // right and moves left; slide up starts 38 px lower and moves up.
                double dx = hasSlideLeft ? (1.0 - eased) * 40.0 : hasSlideRight ? -(1.0 - eased) * 40.0 : 0.0;
                double dy = hasSlideUp ? (1.0 - eased) * 38.0 : hasSlideDown ? -(1.0 - eased) * 38.0 : 0.0;
                // Glitch jitter is deterministic per unit: (index × 7919) % 9 - 4 lies in -4..4.
                // It is doubled and fades as p rises. For unit 1, 7919 % 9 = 8, so the jitter is 8
                // × (1 - p).
                if (isGlitch && p < 1.0) dx += ((unitIndex * 7919) % 9 - 4) * 2.0 * (1.0 - p);
                // Zoom scales each unit from half size to full size.
                double unitScale = isZoom ? 0.5 + 0.5 * eased : 1.0;
                // When nothing moves or scales, a plain Run keeps normal text flow and avoids an
                // element container.
                if (!hasOtherEffects && dx == 0.0 && dy == 0.0 && unitScale == 1.0)
                    return CreateFontTransformedRun(text, opacity);

                var group = new TransformGroup();
                if (Math.Abs(run.Rotation) > 0.01) group.Children.Add(new RotateTransform(run.Rotation));
                if (unitScale != 1.0) group.Children.Add(new ScaleTransform(unitScale, unitScale));
                group.Children.Add(new TranslateTransform(run.OffsetX + dx, run.OffsetY + dy));
                // The brush is cloned before its opacity is set. Predefined brushes such as
                // Brushes.White are frozen and cannot be modified, and a clone also keeps each
                // unit's opacity separate.
                var brush = foreground.Clone();
                brush.Opacity = opacity;
                var block = new TextBlock
                {
                    Text = text, FontFamily = fontFamily, FontSize = size, FontWeight = weight, FontStyle = style, Foreground = brush,
                    RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = group
                };
                if (run.IsUnderline) block.TextDecorations = TextDecorations.Underline;
                // Baseline alignment keeps the embedded TextBlock on the same baseline as the
                // neighbouring runs.
                return new InlineUIContainer(block) { BaselineAlignment = BaselineAlignment.Baseline };
            }

            Run CreateFontTransformedRun(string text, double opacity)
            {
                var brush = foreground.Clone();
                brush.Opacity = opacity;
                var r = new Run(text) { FontFamily = fontFamily, FontSize = size, FontWeight = weight, FontStyle = style, Foreground = brush };
                if (run.IsUnderline) r.TextDecorations = TextDecorations.Underline;
                return r;
            }
        }

        /// <summary>
        /// With positive tracking, the text is split into one run per character with fixed-width,
        /// zero-height Border spacers between them. Zero or negative tracking adds the text as a
        /// single run. Empty or null text adds nothing.
        /// </summary>
        private static void AddRunOrTrackedCharacters(TextBlock textBlock, string text, double tracking, Func<string, Inline> runFactory)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (tracking <= 0)
            {
                textBlock.Inlines.Add(runFactory(text));
                return;
            }

            for (int index = 0; index < text.Length; index++)
            {
                textBlock.Inlines.Add(runFactory(text[index].ToString()));
                if (index < text.Length - 1)
                {
                    var spacerBox = new Border { Width = tracking, Height = 0 };
                    textBlock.Inlines.Add(new InlineUIContainer(spacerBox));
                }
            }
        }

        /// <summary>
        /// The host's Tag holds the graphic currently displayed, and that reference decides whether
        /// the content must be rebuilt. Passing a null graphic clears the host and unsubscribes
        /// from the old graphic.
        /// </summary>
        private void RenderGraphicToHost(ContentPresenter host, GraphicClipData? g, PreviewVisualLayer? layer = null, bool force = false)
        {
            if (host == null) return;
            if (g == null)
            {
                // The host is already empty, so there is nothing to detach.
                if (host.Tag == null && host.Content == null) return;
                if (host.Tag is GraphicClipData oldGraphic) oldGraphic.PropertyChanged -= OnGraphicClipDataPropertyChanged;
                host.Tag = null;
                host.Content = null;
                return;
            }
            // Animation needs a layer with a positive duration, because progress is computed
            // relative to the clip.
            bool isAnimated = g.IsAnimatedText && layer != null && layer.ClipDuration > TimeSpan.Zero;
            // Remove runs first and always, so a pending-rebuild mark for this graphic is used up
            // on every call. The other checks detect a different graphic or missing content.
            bool selectionChanged = _graphicsPendingRebuild.Remove(g) || !ReferenceEquals(host.Tag, g) || host.Content == null;
            // Nothing changed for a static graphic that is already displayed, so the existing
            // content stays.
            if (!force && !selectionChanged && !isAnimated &&
                ReferenceEquals(host.Tag, g) && host.Content != null) return;

            if (host.Tag is GraphicClipData previousGraphic && !ReferenceEquals(previousGraphic, g))
                previousGraphic.PropertyChanged -= OnGraphicClipDataPropertyChanged;
            // Removing the handler before adding it keeps exactly one subscription, even though
            // this method runs repeatedly for the same graphic. The mouse handlers below use the
            // same pattern.
            g.PropertyChanged -= OnGraphicClipDataPropertyChanged;
            g.PropertyChanged += OnGraphicClipDataPropertyChanged;
            host.Tag = g;
            // Plain text lets clicks pass through to what is underneath. Broken text and shapes
            // receive clicks; shapes show a hand cursor.
            host.IsHitTestVisible = g.Kind != GraphicKind.Text || g.IsBroken;
            host.Cursor = g.Kind == GraphicKind.Text ? Cursors.Arrow : Cursors.Hand;

            host.MouseLeftButtonDown -= OnGraphicHostMouseLeftButtonDown;
            host.MouseLeftButtonDown += OnGraphicHostMouseLeftButtonDown;
            host.PreviewMouseWheel -= OnGraphicHostPreviewMouseWheel;
            host.PreviewMouseWheel += OnGraphicHostPreviewMouseWheel;

            if (g.Kind == GraphicKind.Text)
            {
                // These types produce progress-dependent inlines or containers, so they need a
                // full rebuild on every call instead of reusing the existing element.
                bool hasNativeAnimation = isAnimated && (
                    g.AnimationType.StartsWith(Strings.WriteOn, StringComparison.OrdinalIgnoreCase) ||
                    g.AnimationType.StartsWith(Strings.Typewriter, StringComparison.OrdinalIgnoreCase) ||
                    g.AnimationType.StartsWith(Strings.Glitch, StringComparison.OrdinalIgnoreCase) ||
                    g.AnimationType.StartsWith(Strings.SlideDown, StringComparison.OrdinalIgnoreCase) ||
                    g.AnimationType.StartsWith(Strings.Punch, StringComparison.OrdinalIgnoreCase) ||
                    g.AnimationType.StartsWith(Strings.SlideLeft, StringComparison.OrdinalIgnoreCase) ||
                    g.AnimationType.StartsWith(Strings.SlideRight, StringComparison.OrdinalIgnoreCase) ||
                    g.AnimationType.StartsWith(Strings.Zoom, StringComparison.OrdinalIgnoreCase) ||
                    g.AnimationType.StartsWith(Strings.SlideUp, StringComparison.OrdinalIgnoreCase));

                // Fast path: the same graphic with no per-unit animation only gets
                // TextAnimationEngine reapplied to the element already shown.
                if (!selectionChanged && !hasNativeAnimation && !g.IsBroken && host.Content is FrameworkElement existingText)
                {
                    double textProgress = 1.0;
                    // Example: a clip starting at 2 s with a 4 s duration, at current time 3 s,
                    // gives progress 0.25. The result is clamped to 0..1, and the 0.001 floor
                    // guards against division by zero.
                    if (isAnimated)
                        textProgress = Math.Clamp((_viewModel?.CurrentTime ?? TimeSpan.Zero).Subtract(layer!.ClipStartTime).TotalSeconds / Math.Max(0.001, layer.ClipDuration.TotalSeconds), 0.0, 1.0);
                    Services.TextAnimationEngine.ApplyAnimation(existingText, g, textProgress, layer?.ClipDuration.TotalSeconds ?? 5.0);
                    // Queued at Loaded priority so the bounding box is measured after the new
                    // content has been laid out.
                    Dispatcher.InvokeAsync(UpdateTextTransformBoundingBox, DispatcherPriority.Loaded);
                    return;
                }

                double progress = 1.0;
                if (isAnimated)
                    progress = Math.Clamp((_viewModel?.CurrentTime ?? TimeSpan.Zero).Subtract(layer!.ClipStartTime).TotalSeconds / Math.Max(0.001, layer.ClipDuration.TotalSeconds), 0.0, 1.0);

                // Broken text is built by CreateBrokenTextContainer and returns early, so it gets
                // neither outlines nor a background here.
                if (g.IsBroken)
                {
                    var brokenContainer = CreateBrokenTextContainer(g, progress, true);
                    if (isAnimated)
                        Services.TextAnimationEngine.ApplyAnimation(brokenContainer, g, progress, layer?.ClipDuration.TotalSeconds ?? 5.0);

                    host.Content = brokenContainer;
                    Dispatcher.InvokeAsync(UpdateTextTransformBoundingBox, DispatcherPriority.Loaded);
                    return;
                }

                string displayText = g.GetDisplayText();
                var runs = g.UseRichText ? g.TextRuns : null;
                var textBlock = CreateTextBlockForGraphic(g, displayText, runs, null, isAnimated, progress);

                FrameworkElement contentRoot = textBlock;
                // The outline is drawn by stacking 8 offset copies, or 12 when thickness is above
                // 3, evenly spaced around a circle. Example with thickness 2 and 8 samples: copy 1
                // sits at 45°, offset about (1.41, 1.41). The negative far margins shift each copy
                // without resizing it, and the real text is added last so it draws on top.
                if (g.HasTextOutline && g.TextOutlineThickness > 0)
                {
                    var grid = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                    var outlineBrush = ParseBrush(g.TextOutlineColorHex, Brushes.Black);
                    double thickness = g.TextOutlineThickness;
                    int outlineSamples = thickness > 3.0 ? 12 : 8;
                    for (int i = 0; i < outlineSamples; i++)
                    {
                        double angle = 2.0 * Math.PI * i / outlineSamples;
                        double dx = Math.Cos(angle) * thickness;
                        double dy = Math.Sin(angle) * thickness;
                        var outlineBlock = CreateTextBlockForGraphic(g, displayText, runs, outlineBrush, isAnimated, progress);
                        outlineBlock.Margin = new Thickness(dx, dy, -dx, -dy);
                        grid.Children.Add(outlineBlock);
                    }
                    grid.Children.Add(textBlock);
                    contentRoot = grid;
                }

                // A drop shadow with zero depth acts as a glow around the text. Its blur radius is
                // twice the outline thickness.
                if (g.HasOutline && g.OutlineThickness > 0)
                {
                    var outlineEffectColor = ParseColor(g.OutlineColorHex, Colors.Black);
                    contentRoot.Effect = new DropShadowEffect { Color = outlineEffectColor, BlurRadius = g.OutlineThickness * 2.0, ShadowDepth = 0.0, Opacity = 1.0 };
                }

                FrameworkElement finalContainer = contentRoot;
                if (g.HasBackground)
                    finalContainer = BuildTextBackgroundBorder(g, contentRoot);

                // Static text has any animation state reset. The glow set above is kept when that
                // outline is enabled.
                if (isAnimated)
                {
                    Services.TextAnimationEngine.ApplyAnimation(finalContainer, g, progress, layer?.ClipDuration.TotalSeconds ?? 5.0);
                }
                else
                {
                    finalContainer.Opacity = 1.0;
                    finalContainer.RenderTransform = null;
                    if (!g.HasOutline || g.OutlineThickness <= 0)
                        finalContainer.Effect = null;
                    finalContainer.Clip = null;
                }

                host.Content = finalContainer;
                Dispatcher.InvokeAsync(UpdateTextTransformBoundingBox, DispatcherPriority.Loaded);
                return;
            }

            if (g.Kind == GraphicKind.Shape)
            {
                // Shape colours fall back to DodgerBlue fill and white stroke when the hex values
                // cannot be parsed.
                var fill = ParseBrush(g.FillColorHex, Brushes.DodgerBlue);
                var stroke = ParseBrush(g.StrokeColorHex, Brushes.White);
                double thickness = g.StrokeThickness;
                RenderOptions.SetBitmapScalingMode(host, BitmapScalingMode.HighQuality);
                RenderOptions.SetEdgeMode(host, EdgeMode.Unspecified);

                if (g.ShapeType == GraphicShapeType.Circle)
                {
                    // Circle diameter is the smaller positive side, e.g. 300×200 gives 200. With
                    // only one positive side that side is used, and with neither the diameter is
                    // 200.
                    double diameter = g.ShapeWidth > 0 && g.ShapeHeight > 0 ? Math.Min(g.ShapeWidth, g.ShapeHeight) :
                                      g.ShapeWidth > 0 ? g.ShapeWidth :
                                      g.ShapeHeight > 0 ? g.ShapeHeight : 200;

                    var ellipse = new Ellipse
                    {
                        Width = diameter,
                        Height = diameter,
                        Fill = fill,
                        Stroke = thickness > 0 ? stroke : null,
                        StrokeThickness = thickness,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    RenderOptions.SetBitmapScalingMode(ellipse, BitmapScalingMode.HighQuality);
                    RenderOptions.SetEdgeMode(ellipse, EdgeMode.Unspecified);
                    host.Content = ellipse;
                }
                else
                {
                    // Rectangles default to 300×200 when a dimension is not positive.
                    double width = g.ShapeWidth > 0 ? g.ShapeWidth : 300;
                    double height = g.ShapeHeight > 0 ? g.ShapeHeight : 200;

                    var rect = new Rectangle
                    {
                        Width = width,
                        Height = height,
                        Fill = fill,
                        Stroke = thickness > 0 ? stroke : null,
                        StrokeThickness = thickness,
                        RadiusX = g.ShapeCornerRadius,
                        RadiusY = g.ShapeCornerRadius,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    RenderOptions.SetBitmapScalingMode(rect, BitmapScalingMode.HighQuality);
                    RenderOptions.SetEdgeMode(rect, EdgeMode.Unspecified);
                    host.Content = rect;
                }
            }
        }

        /// <summary>
        /// Wraps the animation type in a temporary graphic with fade enabled, so
        /// TextAnimationEngine can be applied to any element with a 5 s duration.
        /// </summary>
        public static void ApplySlideAnimation(FrameworkElement element, string animationType, double progress)
        {
            var g = new GraphicClipData { AnimationType = animationType, AnimationFadeInOut = true };
            Services.TextAnimationEngine.ApplyAnimation(element, g, progress, 5.0);
        }

        public static void ApplyFadeInOutAnimation(FrameworkElement element, double progress)
        {
            var g = new GraphicClipData { AnimationType = Strings.FadeInOut, AnimationFadeInOut = true };
            Services.TextAnimationEngine.ApplyAnimation(element, g, progress, 5.0);
        }

        /// <summary>
        /// On a double-click, finds the timeline clip whose GraphicData is this host's graphic and
        /// selects it. Text then opens the inspector's text tab, and other kinds request the
        /// properties dialog. Single clicks are left unhandled.
        /// </summary>
        private void OnGraphicHostMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement host || host.Tag is not GraphicClipData gObj) return;
            var mainVm = Application.Current.MainWindow?.DataContext as WelvoVan.ViewModels.MainViewModel;
            if (mainVm == null) return;

            var matchingClip = mainVm.Timeline.Tracks
                .SelectMany(t => t.Clips)
                .FirstOrDefault(c => c.GraphicData == gObj);

            if (matchingClip == null) return;

            if (e.ClickCount == 2)
            {
                mainVm.Timeline.SelectClip(matchingClip);
                if (gObj.Kind == GraphicKind.Text)
                {
                    mainVm.Inspector.SwitchToTextTab();
                    e.Handled = true;
                }
                else
                {
                    mainVm.Timeline.RequestGraphicPropertiesDialog(matchingClip);
                    e.Handled = true;
                }
            }
        }

        private void OnGraphicHostPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Wheel input is ignored while an overlay drag, resize or geometry handle drag is in
            // progress.
            if (_isDraggingUniqueOverlayUI || _isResizingUniqueOverlayUI || _geoDraggingHandle != null) return;
            if (!e.Handled)
            {
                // A copy of the event is raised on PreviewCanvas as PreviewMouseWheel. If the
                // canvas handles it, the original event is marked handled too.
                var wrapped = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = UIElement.PreviewMouseWheelEvent,
                    Source = e.Source
                };
                PreviewCanvas.RaiseEvent(wrapped);
                if (wrapped.Handled) e.Handled = true;
            }
        }
    }
}
