/*
 * Draws a small animated preview of a named text animation inside a rounded, bordered tile. Every
 * loaded and visible instance registers in a static set, and a single static dispatcher timer
 * turns wall-clock time into one shared progress value in the range 0 to 1. The timer invalidates
 * each registered instance, so all previews move in the same phase. OnRender draws the frame and
 * clips the content, then RenderClassicText picks a branch by matching AnimationName against
 * localized names and draws the keyword through the DrawText and DrawEachCharacter helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SysPoint = System.Windows.Point;
using WelvoVan.Services;

namespace WelvoVan.Controls
{
    /// <summary>
    /// A lightweight 2D thumbnail control that draws animated preview samples
    /// of text animations using text metrics and easing equations.
    /// Synchronized to a shared ~30fps tick timer and only redraws thumbnails that are loaded and visible.
    /// </summary>
    public class TextAnimationThumbnailControl : FrameworkElement
    {
        /// <summary>
        /// Registry of instances that should repaint on each tick. The timer starts when this set
        /// goes from empty to one member and stops when it empties again.
        /// </summary>
        private static readonly HashSet<TextAnimationThumbnailControl> ActiveInstances = new();
        /// <summary>
        /// Created on first start and then reused. Stopping it leaves the object in place, so a
        /// later start only resets the clock and restarts it.
        /// </summary>
        private static DispatcherTimer? SharedTimer;
        /// <summary>
        /// Reset on every StartSharedTimer call, so the preview cycle begins again from zero
        /// whenever the first instance becomes active.
        /// </summary>
        private static DateTime SharedTimerStartTime = DateTime.UtcNow;
        /// <summary>
        /// One cycle lasts 2.4 s: 0.15 s held at progress 0, a 1.8 s linear ramp, then 0.45 s held
        /// at 1.
        /// </summary>
        private const double ThumbnailCycleSeconds = 2.4;
        /// <summary>
        /// One value read by every instance during render. This keeps all thumbnails in the same
        /// phase, but it only changes while the timer is running.
        /// </summary>
        private static double SharedLinearProgress = 0.0;

        private static readonly Typeface PremiereThumbnailTypeface = new Typeface(
            new FontFamily("Segoe UI"),
            FontStyles.Normal,
            FontWeights.Bold,
            FontStretches.Normal);

        /// <summary>
        /// The brushes are static and shared by all instances. The static constructor freezes them,
        /// so WPF skips change tracking on them.
        /// </summary>
        private static readonly SolidColorBrush BackgroundBrush = new SolidColorBrush(Color.FromRgb(24, 24, 24));
        private static readonly SolidColorBrush BorderBrush = new SolidColorBrush(Color.FromRgb(56, 56, 56));
        private static readonly SolidColorBrush SelectedBorderBrush = new SolidColorBrush(Color.FromRgb(0x00, 0xA3, 0xFF));
        private static readonly SolidColorBrush TextBrush = new SolidColorBrush(Color.FromRgb(238, 238, 238));
        private static readonly SolidColorBrush RedBrush = new SolidColorBrush(Color.FromRgb(34, 197, 94));
        private static readonly SolidColorBrush CyanBrush = new SolidColorBrush(Color.FromRgb(56, 189, 248));

        public static readonly DependencyProperty AnimationNameProperty =
            DependencyProperty.Register(
                "AnimationName",
                typeof(string),
                typeof(TextAnimationThumbnailControl),
                new FrameworkPropertyMetadata(WelvoVan.Resources.L10nManager.Loc.NoneLiteral, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register(
                "IsSelected",
                typeof(bool),
                typeof(TextAnimationThumbnailControl),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

        static TextAnimationThumbnailControl()
        {
            // Makes clipping to the control's bounds the default for this type, so transformed or
            // offset text cannot draw outside the tile.
            ClipToBoundsProperty.OverrideMetadata(typeof(TextAnimationThumbnailControl), new FrameworkPropertyMetadata(true));
            
            BackgroundBrush.Freeze();
            BorderBrush.Freeze();
            SelectedBorderBrush.Freeze();
            TextBrush.Freeze();
            RedBrush.Freeze();
            CyanBrush.Freeze();
        }

        /// <summary>
        /// Has the AffectsRender flag, so setting a new name schedules a redraw even when the timer
        /// is not running.
        /// </summary>
        public string AnimationName
        {
            get => (string)GetValue(AnimationNameProperty);
            set => SetValue(AnimationNameProperty, value);
        }

        /// <summary>
        /// Picks the border brush and pen width in OnRender. It also has AffectsRender, so a change
        /// redraws right away.
        /// </summary>
        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        public TextAnimationThumbnailControl()
        {
            // Fixed default size. OnRender falls back to these same numbers when the actual size
            // is still zero.
            Width = 96.0;
            Height = 54.0;

            // All three events go to UpdateRegistration, which reads IsLoaded and IsVisible
            // itself. It does not matter which event fires or in what order.
            Loaded += (_, _) => UpdateRegistration();
            Unloaded += (_, _) => UpdateRegistration();
            IsVisibleChanged += (_, _) => UpdateRegistration();
        }

        /// <summary>
        /// Adds or removes this instance depending on whether it is both loaded and visible. The
        /// timer is started or stopped only on the empty-to-one and one-to-empty transitions.
        /// </summary>
        private void UpdateRegistration()
        {
            if (IsLoaded && IsVisible)
            {
                // Add returns false when the instance is already registered. Repeated Loaded or
                // visibility events therefore do not restart the timer or reset its clock.
                if (ActiveInstances.Add(this))
                {
                    if (ActiveInstances.Count == 1)
                    {
                        StartSharedTimer();
                    }
                }
            }
            else
            {
                // Remove returns false if the instance was already gone, for example after the
                // tick handler pruned it. This stops a second StopSharedTimer call.
                if (ActiveInstances.Remove(this))
                {
                    if (ActiveInstances.Count == 0)
                    {
                        StopSharedTimer();
                    }
                }
            }
        }

        /// <summary>
        /// Resets the shared clock before starting, so the first tick after a restart reports
        /// progress 0.
        /// </summary>
        private static void StartSharedTimer()
        {
            SharedTimerStartTime = DateTime.UtcNow;
            if (SharedTimer == null)
            {
                // Render priority and a 33 ms interval give roughly 30 ticks per second. The tick
                // runs on the dispatcher thread that created the timer, so the static state is
                // used from that thread.
                SharedTimer = new DispatcherTimer(DispatcherPriority.Render)
                {
                    Interval = TimeSpan.FromMilliseconds(33)
                };
                SharedTimer.Tick += OnSharedTimerTick;
            }
            SharedTimer.Start();
        }

        private static void StopSharedTimer()
        {
            SharedTimer?.Stop();
        }

        /// <summary>
        /// Turns elapsed time into SharedLinearProgress, then invalidates every registered instance
        /// that is still loaded and visible. Instances that are no longer loaded or visible are
        /// removed from the registry.
        /// </summary>
        private static void OnSharedTimerTick(object? sender, EventArgs e)
        {
            var elapsedTotal = (DateTime.UtcNow - SharedTimerStartTime).TotalSeconds;
            // Example: 3.0 s elapsed gives 3.0 % 2.4 = 0.6 s into the cycle. That falls in the
            // ramp, so progress is (0.6 - 0.15) / 1.8 = 0.25.
            var cycleTime = elapsedTotal % ThumbnailCycleSeconds;
            
            if (cycleTime < 0.15)
            {
                SharedLinearProgress = 0.0;
            }
            else if (cycleTime < 0.15 + 1.8)
            {
                SharedLinearProgress = (cycleTime - 0.15) / 1.8;
            }
            else
            {
                SharedLinearProgress = 1.0;
            }

            // Progress is updated before this check, so the value stays current even on a tick
            // that finds no instances.
            if (ActiveInstances.Count == 0) return;

            // Stale entries go into a separate list and are removed after the loop. Removing them
            // from the HashSet during the foreach would throw.
            List<TextAnimationThumbnailControl>? staleInstances = null;
            foreach (var instance in ActiveInstances)
            {
                if (!instance.IsLoaded || !instance.IsVisible)
                {
                    staleInstances ??= new List<TextAnimationThumbnailControl>();
                    staleInstances.Add(instance);
                    continue;
                }
                instance.InvalidateVisual();
            }

            if (staleInstances != null)
            {
                foreach (var stale in staleInstances)
                {
                    ActiveInstances.Remove(stale);
                }
                // Pruning can empty the set without any Unloaded event, so the timer is also
                // stopped here.
                if (ActiveInstances.Count == 0)
                {
                    StopSharedTimer();
                }
            }
        }

        /// <summary>
        /// Draws the background and border at full size, then clips the animated text to a rounded
        /// rectangle 2 units inside the border.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            // Before layout, ActualWidth and ActualHeight can be 0. The numbers fall back to the
            // constructor size so the first render still lays out correctly.
            double width = ActualWidth > 0 ? ActualWidth : 96.0;
            double height = ActualHeight > 0 ? ActualHeight : 54.0;
            double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;

            var bgRect = new Rect(0, 0, width, height);
            
            // A new pen is built on each render because its brush and width depend on IsSelected.
            // Freezing it lets WPF treat it as immutable.
            var borderPen = new Pen(IsSelected ? SelectedBorderBrush : BorderBrush, IsSelected ? 2 : 1);
            borderPen.Freeze();
            
            dc.DrawRoundedRectangle(BackgroundBrush, borderPen, bgRect, 3, 3);

            // The 2-unit inset keeps text off the border. Math.Max stops the clip rectangle from
            // getting a negative size on a tile narrower than 4 units.
            var clipRect = new Rect(2, 2, Math.Max(0, width - 4), Math.Max(0, height - 4));
            dc.PushClip(new RectangleGeometry(clipRect, 2, 2));

            // The finally block makes sure the clip is popped even if a branch throws, which keeps
            // the drawing context's push and pop stack balanced.
            try
            {
                RenderClassicText(dc, width, height, pixelsPerDip, SharedLinearProgress);
            }
            finally
            {
                dc.Pop();
            }
        }

        /// <summary>
        /// Picks a preview by testing the animation name against localized names in a fixed order,
        /// and the first match wins. A name that matches several prefixes gets the earliest branch,
        /// so reordering branches changes the preview a name shows. Most branches draw the keyword
        /// centred and derive position, scale, rotation or opacity from linear or its eased form.
        /// </summary>
        private void RenderClassicText(DrawingContext dc, double width, double height, double pixelsPerDip, double linear)
        {
            // A null name is treated like the none value, which draws the keyword static at full
            // opacity.
            var names = AnimationName ?? WelvoVan.Resources.L10nManager.Loc.NoneLiteral;
            var text = WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword;
            double centerX = width / 2.0;
            double centerY = height / 2.0;

            double fontSize = 10.5;

            if (names.Equals(WelvoVan.Resources.L10nManager.Loc.NoneLiteral, StringComparison.OrdinalIgnoreCase))
            {
                DrawText(dc, text, centerX, centerY, fontSize, pixelsPerDip, TextBrush, 1.0);
                return;
            }

            // Computed once and shared by every branch that uses the cinematic curve.
            var easedIn = EasingEquations.Ease(CubicBezierEasing.Cinematic, linear);

            if (names.StartsWith(WelvoVan.Resources.L10nManager.Loc.PremierePreview_Typewriter, StringComparison.OrdinalIgnoreCase))
            {
                int numChars = WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword.Length;
                // The 1.35 factor makes the text complete before the end of the ramp. For a
                // 10-character keyword at linear 0.5, floor(6.75) shows 6 characters, and all 10
                // appear once linear reaches about 0.74.
                int count = (int)Math.Floor(linear * 1.35 * numChars);
                count = Math.Clamp(count, 0, numChars);
                string displayedText = WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword.Substring(0, count);
                
                // The cursor toggles each time linear*25 crosses an integer, which is every 0.04
                // of progress, about 72 ms. It is hidden from linear 0.9 onward.
                bool cursorBlink = linear < 0.9 && ((int)(linear * 25) % 2 == 0);
                var suffix = cursorBlink ? WelvoVan.Resources.L10nManager.Loc.TypingCursorUnderscore : "";
                DrawText(dc, displayedText + suffix, centerX, centerY, fontSize, pixelsPerDip, TextBrush, 1.0);
            }
            else if (names.StartsWith(WelvoVan.Resources.L10nManager.Loc.TextFxFamily, StringComparison.OrdinalIgnoreCase))
            {
                if (names.Contains(WelvoVan.Resources.L10nManager.Loc.TextFxDeal, StringComparison.OrdinalIgnoreCase))
                {
                    // Three steps: an underscore below 0.05, the first keyword character below
                    // 0.45, then the whole keyword. Substring(0, 1) needs a keyword with at least
                    // one character.
                    string display = (linear < 0.05) ? "_" :
                                     (linear < 0.45 ? WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword.Substring(0, 1) : WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword);
                    DrawText(dc, display, centerX, centerY, fontSize, pixelsPerDip, TextBrush, 1.0);
                }
                else if (names.Contains(WelvoVan.Resources.L10nManager.Loc.TextFxWipe, StringComparison.OrdinalIgnoreCase))
                {
                    // The text jumps from hidden to fully shown at linear 0.15, with no fade in
                    // between.
                    double opacity = (linear > 0.15) ? 1.0 : 0.0;
                    DrawText(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX, centerY, fontSize, pixelsPerDip, TextBrush, opacity);
                }
                else
                {
                    int numChars = WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword.Length;
                    // Same reveal as the typewriter branch with a 1.3 factor, so the text
                    // completes at linear of about 0.77, and no cursor is drawn.
                    int count = (int)Math.Floor(linear * 1.3 * numChars);
                    count = Math.Clamp(count, 0, numChars);
                    DrawText(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword.Substring(0, count), centerX, centerY, fontSize, pixelsPerDip, TextBrush, 1.0);
                }
            }
            else if (names.StartsWith(WelvoVan.Resources.L10nManager.Loc.PremierePreview_Scrambler, StringComparison.OrdinalIgnoreCase))
            {
                DrawEachCharacter(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX, centerY, fontSize, pixelsPerDip, (index, ch, cx, cy) =>
                {
                    // Each character bobs on a sine wave, phase-shifted by its index and scrolling
                    // with linear. The amplitude is 6.5 times (1 - easedIn), so the wave shrinks
                    // as the eased value rises.
                    double scrambleShiftY = Math.Sin((index * 0.55) - linear * 14.0) * 6.5 * (1.0 - easedIn);
                    // Fully opaque once linear reaches about 0.286.
                    double scrambleOpacity = Math.Clamp(linear * 3.5, 0.0, 1.0);
                    DrawText(dc, ch, cx, cy + scrambleShiftY, fontSize, pixelsPerDip, TextBrush, scrambleOpacity);
                });
            }
            else if (names.StartsWith(WelvoVan.Resources.L10nManager.Loc.PremierePreview_CharTrack, StringComparison.OrdinalIgnoreCase))
            {
                int numChars = WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword.Length;
                DrawEachCharacter(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX, centerY, fontSize, pixelsPerDip, (index, ch, cx, cy) =>
                {
                    // Characters settle left to right, with start times spread over the first 65%
                    // of progress. With 10 characters, index 5 starts at 0.325.
                    double trackStart = ((double)index / numChars) * 0.65;
                    if (linear < trackStart)
                    {
                        // Before its start time, a character is replaced by an alphabet entry
                        // chosen from linear*140 plus the index, so the choice changes every tick.
                        // The modulo keeps the index inside the alphabet.
                        var randomChar = WelvoVan.Resources.L10nManager.Loc.CipherScrambleAlphabet[Math.Abs((int)(linear * 140 + index)) % WelvoVan.Resources.L10nManager.Loc.CipherScrambleAlphabet.Length];
                        DrawText(dc, randomChar.ToString(), cx, cy, fontSize, pixelsPerDip, RedBrush, 0.7);
                    }
                    else
                    {
                        DrawText(dc, ch, cx, cy, fontSize, pixelsPerDip, TextBrush, 1.0);
                    }
                });
            }
            else if (names.StartsWith(WelvoVan.Resources.L10nManager.Loc.PremierePreview_Stretch, StringComparison.OrdinalIgnoreCase))
            {
                int numChars = WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword.Length;
                DrawEachCharacter(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX, centerY, fontSize, pixelsPerDip, (index, ch, cx, cy) =>
                {
                    // The start times cover the first 60% of progress. The duration is 0.6/n but
                    // never below 0.08: 10 characters give 0.06, so 0.08 is used.
                    double trackStart = ((double)index / numChars) * 0.6;
                    double trackEnd = Math.Max(0.08, 0.6 / numChars);

                    if (linear < trackStart)
                    {
                        // Characters whose start time has not been reached are not drawn at all.
                        return;
                    }

                    double charLinear = Math.Clamp((linear - trackStart) / trackEnd, 0.0, 1.0);
                    double charEased = EasingEquations.Ease(CubicBezierEasing.OffsetHang, charLinear);

                    // The character starts 16 units above its slot and moves down as charEased
                    // rises. It is fully opaque after 40% of its own window.
                    double offsetY = -(1.0 - charEased) * 16.0;
                    double charOpacity = Math.Clamp(charLinear * 2.5, 0.0, 1.0);
                    DrawText(dc, ch, cx, cy + offsetY, fontSize, pixelsPerDip, TextBrush, charOpacity);
                });
            }
            else if (names.StartsWith(WelvoVan.Resources.L10nManager.Loc.PremierePreview_FadeScale, StringComparison.OrdinalIgnoreCase))
            {
                int numChars = WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword.Length;
                DrawEachCharacter(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX, centerY, fontSize, pixelsPerDip, (index, ch, cx, cy) =>
                {
                    // Uses the same per-character timing as the stretch branch, but scales each
                    // glyph about its own centre instead of moving it.
                    double trackStart = ((double)index / numChars) * 0.6;
                    double trackEnd = Math.Max(0.08, 0.6 / numChars);

                    if (linear < trackStart)
                    {
                        return;
                    }

                    double charLinear = Math.Clamp((linear - trackStart) / trackEnd, 0.0, 1.0);
                    double charEased = EasingEquations.Ease(CubicBezierEasing.Cinematic, charLinear);

                    double charScale = 0.15 + 0.85 * charEased;
                    double charOpacity = Math.Clamp(charLinear * 2.0, 0.0, 1.0);

                    // The transform's centre is the character's own centre, so each glyph grows in
                    // place instead of toward the tile centre.
                    dc.PushTransform(new ScaleTransform(charScale, charScale, cx, cy));
                    DrawText(dc, ch, cx, cy, fontSize, pixelsPerDip, TextBrush, charOpacity);
                    dc.Pop();
                });
            }
            else if (names.StartsWith(WelvoVan.Resources.L10nManager.Loc.PremierePreview_CharFade, StringComparison.OrdinalIgnoreCase))
            {
                int numChars = WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword.Length;
                DrawEachCharacter(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX, centerY, fontSize, pixelsPerDip, (index, ch, cx, cy) =>
                {
                    double trackStart = ((double)index / numChars) * 0.65;
                    // Opacity rises from zero at the character's start time and reaches 1 about
                    // 0.286 later. Before the start the value clamps to 0, and DrawText skips the
                    // character.
                    double charOpacity = Math.Clamp((linear - trackStart) * 3.5, 0.0, 1.0);
                    DrawText(dc, ch, cx, cy, fontSize, pixelsPerDip, TextBrush, charOpacity);
                });
            }
            else if (names.StartsWith(WelvoVan.Resources.L10nManager.Loc.PremierePreview_Tracking, StringComparison.OrdinalIgnoreCase))
            {
                // Extra letter spacing starts at 5 units and shrinks linearly to 0 at linear 0.55.
                double tracking = (1.0 - Math.Clamp(linear / 0.55, 0.0, 1.0)) * 5.0;
                DrawEachCharacter(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX, centerY, fontSize, pixelsPerDip, TextBrush, tracking, Math.Clamp(linear * 2.5, 0.0, 1.0));
            }
            else if (names.Equals(WelvoVan.Resources.L10nManager.Loc.PremierePreview_SlideFromLeft, StringComparison.OrdinalIgnoreCase))
            {
                // The four slide branches need an exact match of the name, not just a prefix. The
                // text starts 65% of the tile width off-centre and eases back to the centre.
                double offsetX = -(width * 0.65) * (1.0 - easedIn);
                DrawText(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX + offsetX, centerY, fontSize, pixelsPerDip, TextBrush, Math.Clamp(linear * 2.0, 0.0, 1.0));
            }
            else if (names.Equals(WelvoVan.Resources.L10nManager.Loc.PremierePreview_SlideFromRight, StringComparison.OrdinalIgnoreCase))
            {
                double offsetX = width * 0.65 * (1.0 - easedIn);
                DrawText(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX + offsetX, centerY, fontSize, pixelsPerDip, TextBrush, Math.Clamp(linear * 2.0, 0.0, 1.0));
            }
            else if (names.Equals(WelvoVan.Resources.L10nManager.Loc.PremierePreview_SlideFromBottom, StringComparison.OrdinalIgnoreCase))
            {
                // WPF's y axis points down, so a positive offset starts the text below the centre.
                double offsetY = height * 0.65 * (1.0 - easedIn);
                DrawText(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX, centerY + offsetY, fontSize, pixelsPerDip, TextBrush, Math.Clamp(linear * 2.0, 0.0, 1.0));
            }
            else if (names.Equals(WelvoVan.Resources.L10nManager.Loc.PremierePreview_SlideFromTop, StringComparison.OrdinalIgnoreCase))
            {
                double offsetY = -(height * 0.65) * (1.0 - easedIn);
                DrawText(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX, centerY + offsetY, fontSize, pixelsPerDip, TextBrush, Math.Clamp(linear * 2.0, 0.0, 1.0));
            }
            else if (names.StartsWith(WelvoVan.Resources.L10nManager.Loc.PremierePreview_ScaleSlideLeft, StringComparison.OrdinalIgnoreCase))
            {
                // The scale transform is centred on the tile and applied on top of the offset. The
                // visible displacement is therefore offsetX times scale: at easedIn 0, half of
                // -0.6 width.
                double offsetX = -(width * 0.6) * (1.0 - easedIn);
                double scale = 0.5 + 0.5 * easedIn;

                dc.PushTransform(new ScaleTransform(scale, scale, centerX, centerY));
                DrawText(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX + offsetX, centerY, fontSize, pixelsPerDip, TextBrush, Math.Clamp(linear * 2.0, 0.0, 1.0));
                dc.Pop();
            }
            else if (names.StartsWith(WelvoVan.Resources.L10nManager.Loc.PremierePreview_ScaleSlideRight, StringComparison.OrdinalIgnoreCase))
            {
                double offsetX = width * 0.6 * (1.0 - easedIn);
                double scale = 0.5 + 0.5 * easedIn;

                dc.PushTransform(new ScaleTransform(scale, scale, centerX, centerY));
                DrawText(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX + offsetX, centerY, fontSize, pixelsPerDip, TextBrush, Math.Clamp(linear * 2.0, 0.0, 1.0));
                dc.Pop();
            }
            else if (names.StartsWith(WelvoVan.Resources.L10nManager.Loc.PremierePreview_Push, StringComparison.OrdinalIgnoreCase))
            {
                // The direction is +1 (entering from the right) when the name contains the
                // direction token, and -1 otherwise. The travel distance is 85% of the width.
                double direction = names.Contains(WelvoVan.Resources.L10nManager.Loc.PremierePreview_PushDirectionToken, StringComparison.OrdinalIgnoreCase) ? 1.0 : -1.0;
                double offsetX = direction * (width * 0.85) * (1.0 - easedIn);
                DrawText(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX + offsetX, centerY, fontSize, pixelsPerDip, TextBrush, Math.Clamp(linear * 2.2, 0.0, 1.0));
            }
            else if (names.StartsWith(WelvoVan.Resources.L10nManager.Loc.PremierePreview_Drop, StringComparison.OrdinalIgnoreCase))
            {
                // Uses the settle curve instead of the shared cinematic value. The text starts 70%
                // of the height above the centre.
                double dropEased = EasingEquations.Ease(CubicBezierEasing.Settle, linear);
                double offsetY = -(height * 0.7) * (1.0 - dropEased);
                DrawText(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX, centerY + offsetY, fontSize, pixelsPerDip, TextBrush, Math.Clamp(linear * 2.5, 0.0, 1.0));
            }
            else if (names.StartsWith(WelvoVan.Resources.L10nManager.Loc.PremierePreview_PopScale, StringComparison.OrdinalIgnoreCase))
            {
                double popEased = EasingEquations.Ease(CubicBezierEasing.OffsetHang, linear);
                // The 0.01 floor keeps the scale positive whatever the easing returns.
                double scale = Math.Max(0.01, 0.15 + 0.85 * popEased);

                dc.PushTransform(new ScaleTransform(scale, scale, centerX, centerY));
                DrawText(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX, centerY, fontSize, pixelsPerDip, TextBrush, Math.Clamp(linear * 3.0, 0.0, 1.0));
                dc.Pop();
            }
            else if (names.StartsWith(WelvoVan.Resources.L10nManager.Loc.PremierePreview_ScaleUp, StringComparison.OrdinalIgnoreCase))
            {
                // Grows from a quarter of full size to full size around the tile centre.
                double scale = 0.25 + 0.75 * easedIn;

                dc.PushTransform(new ScaleTransform(scale, scale, centerX, centerY));
                DrawText(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX, centerY, fontSize, pixelsPerDip, TextBrush, Math.Clamp(linear * 2.0, 0.0, 1.0));
                dc.Pop();
            }
            else if (names.StartsWith(WelvoVan.Resources.L10nManager.Loc.PremierePreview_ScaleX20, StringComparison.OrdinalIgnoreCase))
            {
                // Shrinks from twice full size to full size as easedIn goes from 0 to 1.
                dc.PushTransform(new ScaleTransform(2.0 - 1.0 * easedIn, 2.0 - 1.0 * easedIn, centerX, centerY));
                DrawText(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX, centerY, fontSize, pixelsPerDip, TextBrush, Math.Clamp(linear * 2.0, 0.0, 1.0));
                dc.Pop();
            }
            else if (names.StartsWith(WelvoVan.Resources.L10nManager.Loc.PremierePreview_RotateZoom, StringComparison.OrdinalIgnoreCase))
            {
                double rotation = -180.0 * (1.0 - easedIn);
                double scale = 0.2 + 0.8 * easedIn;

                // Rotation is pushed before scale, so both act about the tile centre. The two pops
                // below unwind them in reverse order.
                dc.PushTransform(new RotateTransform(rotation, centerX, centerY));
                dc.PushTransform(new ScaleTransform(scale, scale, centerX, centerY));
                DrawText(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX, centerY, fontSize, pixelsPerDip, TextBrush, Math.Clamp(linear * 2.0, 0.0, 1.0));
                dc.Pop();
                dc.Pop();
            }
            else if (names.StartsWith(WelvoVan.Resources.L10nManager.Loc.PremierePreview_Spin, StringComparison.OrdinalIgnoreCase))
            {
                // A damped wobble: the sine completes two full oscillations over the ramp while
                // exp(-2.2*linear) shrinks it. At linear 0.125 the sine is 1 and the decay about
                // 0.76, giving about 22.8 degrees.
                double rotation = Math.Sin(linear * Math.PI * 4.0) * Math.Exp(-linear * 2.2) * 30.0;
                // The pivot sits 14 units above the centre, so the text swings around a point
                // above itself.
                dc.PushTransform(new RotateTransform(rotation, centerX, centerY - 14.0));
                DrawText(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX, centerY, fontSize, pixelsPerDip, TextBrush, Math.Clamp(linear * 2.5, 0.0, 1.0));
                dc.Pop();
            }
            else if (names.StartsWith(WelvoVan.Resources.L10nManager.Loc.PremierePreview_Jitter, StringComparison.OrdinalIgnoreCase))
            {
                // Only the vertical scale is animated. The sine of a quarter turn maps easedIn
                // 0..1 onto 0..1, and the clamp to at least 0.05 keeps the glyphs from flattening
                // to nothing.
                double easedScale = Math.Clamp(Math.Abs(Math.Sin(easedIn * Math.PI * 0.5)), 0.05, 1.0);
                dc.PushTransform(new ScaleTransform(1.0, easedScale, centerX, centerY));
                DrawText(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX, centerY, fontSize, pixelsPerDip, TextBrush, Math.Clamp(linear * 2.0, 0.0, 1.0));
                dc.Pop();
            }
            else if (names.StartsWith(WelvoVan.Resources.L10nManager.Loc.PremierePreview_ScaleY05, StringComparison.OrdinalIgnoreCase))
            {
                double easedScale = Math.Clamp(Math.Abs(Math.Sin(easedIn * Math.PI * 0.5)), 0.05, 1.0);
                // Same curve as the branch above, but applied to the horizontal axis.
                dc.PushTransform(new ScaleTransform(easedScale, 1.0, centerX, centerY));
                DrawText(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX, centerY, fontSize, pixelsPerDip, TextBrush, Math.Clamp(linear * 2.0, 0.0, 1.0));
                dc.Pop();
            }
            else if (names.StartsWith(WelvoVan.Resources.L10nManager.Loc.PremierePreview_CornerGlow, StringComparison.OrdinalIgnoreCase))
            {
                // Unwinds a 270-degree rotation while growing from 0.15 to full scale, both about
                // the tile centre.
                double rotation = 270.0 * (1.0 - easedIn);
                double scale = 0.15 + 0.85 * easedIn;

                dc.PushTransform(new RotateTransform(rotation, centerX, centerY));
                dc.PushTransform(new ScaleTransform(scale, scale, centerX, centerY));
                DrawText(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX, centerY, fontSize, pixelsPerDip, TextBrush, Math.Clamp(linear * 2.0, 0.0, 1.0));
                dc.Pop();
                dc.Pop();
            }
            else if (names.StartsWith(WelvoVan.Resources.L10nManager.Loc.PremierePreview_FadeIn, StringComparison.OrdinalIgnoreCase) || names.StartsWith(WelvoVan.Resources.L10nManager.Loc.PremierePreview_FadeInAlt, StringComparison.OrdinalIgnoreCase))
            {
                // Linear fade that reaches full opacity at linear 0.55.
                double opacity = Math.Clamp(linear / 0.55, 0.0, 1.0);
                DrawText(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX, centerY, fontSize, pixelsPerDip, TextBrush, opacity);
            }
            else if (names.StartsWith(WelvoVan.Resources.L10nManager.Loc.PremierePreview_PopIn, StringComparison.OrdinalIgnoreCase))
            {
                // Opacity follows an exponential ease-out curve directly instead of a clamped
                // linear ramp.
                double opacity = EasingEquations.EaseExpoOut(linear);
                DrawText(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX, centerY, fontSize, pixelsPerDip, TextBrush, opacity);
            }
            else if (names.StartsWith(WelvoVan.Resources.L10nManager.Loc.PremierePreview_Blink, StringComparison.OrdinalIgnoreCase))
            {
                // The text alternates between shown and hidden each time linear*26 crosses an
                // integer, then stays shown after linear 0.65.
                bool visible = linear > 0.65 || ((int)(linear * 26) % 2) == 0;
                DrawText(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX, centerY, fontSize, pixelsPerDip, TextBrush, visible ? 1.0 : 0.0);
            }
            else if (names.StartsWith(WelvoVan.Resources.L10nManager.Loc.PremierePreview_Zoom, StringComparison.OrdinalIgnoreCase) || names.StartsWith(WelvoVan.Resources.L10nManager.Loc.PremierePreview_ZoomAlt, StringComparison.OrdinalIgnoreCase))
            {
                double opacity = Math.Clamp(linear * 1.8, 0.0, 1.0);
                // Shrinks from 1.25 times full size to full size while fading in over the first
                // 0.56 of progress.
                double scale = 1.25 - 0.25 * easedIn;
                
                dc.PushTransform(new ScaleTransform(scale, scale, centerX, centerY));
                DrawText(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX, centerY, fontSize, pixelsPerDip, TextBrush, opacity);
                dc.Pop();
            }
            else if (names.StartsWith(WelvoVan.Resources.L10nManager.Loc.PremierePreview_Shake, StringComparison.OrdinalIgnoreCase))
            {
                double shakeOffsetX = 0.0;
                // The offset applies only on ticks where floor(linear*24) is a multiple of 3, and
                // only below 0.7. The offset itself ranges from -6.6 to 6.6: at linear 0.125,
                // floor(3) passes, and floor(11.25) % 7 = 4 gives +2.2.
                if (linear < 0.7 && ((int)(linear * 24) % 3 == 0))
                {
                    shakeOffsetX = ((int)(linear * 90) % 7 - 3) * 2.2;
                }
                DrawText(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX + shakeOffsetX, centerY, fontSize, pixelsPerDip, TextBrush, Math.Clamp(linear * 2.0, 0.0, 1.0));
            }
            else if (names.StartsWith("Jolt", StringComparison.OrdinalIgnoreCase))
            {
                // These two branches match literal text, not localized values. A name containing
                // the fast token doubles the frequency and raises the amplitude from 2 to 3.5.
                double freq = names.Contains("Fast", StringComparison.OrdinalIgnoreCase) ? 40.0 : 20.0;
                double amp = names.Contains("Fast", StringComparison.OrdinalIgnoreCase) ? 3.5 : 2.0;
                double offsetX = Math.Sin(linear * freq) * amp;
                // The vertical motion runs 1.3 times faster at 70% of the horizontal amplitude, so
                // the text traces a looping jitter instead of a straight line.
                double offsetY = Math.Cos(linear * (freq * 1.3)) * (amp * 0.7);
                DrawText(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX + offsetX, centerY + offsetY, fontSize, pixelsPerDip, TextBrush, Math.Clamp(linear * 2.0, 0.0, 1.0));
            }
            else if (names.StartsWith(WelvoVan.Resources.L10nManager.Loc.PremierePreview_SlideUp, StringComparison.OrdinalIgnoreCase))
            {
                // The text starts half the tile height below the centre and eases upward. The down
                // variant below mirrors this from above.
                double currentOffset = height * 0.5 * (1.0 - easedIn);
                DrawText(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX, centerY + currentOffset, fontSize, pixelsPerDip, TextBrush, Math.Clamp(linear * 2.2, 0.0, 1.0));
            }
            else if (names.StartsWith(WelvoVan.Resources.L10nManager.Loc.PremierePreview_SlideDown, StringComparison.OrdinalIgnoreCase))
            {
                double currentOffset = -(height * 0.5) * (1.0 - easedIn);
                DrawText(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX, centerY + currentOffset, fontSize, pixelsPerDip, TextBrush, Math.Clamp(linear * 2.2, 0.0, 1.0));
            }
            else
            {
                // Names that match no branch show the keyword static at full opacity.
                DrawText(dc, WelvoVan.Resources.L10nManager.Loc.MotionTextKeyword, centerX, centerY, fontSize, pixelsPerDip, TextBrush, 1.0);
            }
        }

        /// <summary>
        /// Centres a single text run on the given point using its measured width and height.
        /// </summary>
        private static void DrawText(
            DrawingContext dc,
            string text,
            double centerX,
            double centerY,
            double fontSize,
            double pixelsPerDip,
            Brush foreground,
            double opacity)
        {
            // Empty text or near-zero opacity returns before any text is measured. Several
            // branches rely on this to hide text by passing opacity 0.
            if (string.IsNullOrEmpty(text) || opacity <= 0.001) return;

            var formatted = new FormattedText(
                text,
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                PremiereThumbnailTypeface,
                fontSize,
                foreground,
                pixelsPerDip);

            double startX = centerX - (formatted.Width / 2.0);
            double startY = centerY - (formatted.Height / 2.0);

            // The opacity layer is pushed only when the text is actually translucent, so fully
            // opaque text is drawn without an extra push and pop.
            if (opacity < 0.999)
            {
                dc.PushOpacity(opacity);
                dc.DrawText(formatted, new SysPoint(startX, startY));
                dc.Pop();
            }
            else
            {
                dc.DrawText(formatted, new SysPoint(startX, startY));
            }
        }

        /// <summary>
        /// Character overload used by the per-character branches. A char cannot be null or empty,
        /// so only the opacity is checked.
        /// </summary>
        private static void DrawText(
            DrawingContext dc,
            char ch,
            double centerX,
            double centerY,
            double fontSize,
            double pixelsPerDip,
            Brush foreground,
            double opacity)
        {
            if (opacity <= 0.001) return;

            var formatted = new FormattedText(
                ch.ToString(),
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                PremiereThumbnailTypeface,
                fontSize,
                foreground,
                pixelsPerDip);

            double startX = centerX - (formatted.Width / 2.0);
            double startY = centerY - (formatted.Height / 2.0);

            if (opacity < 0.999)
            {
                dc.PushOpacity(opacity);
                dc.DrawText(formatted, new SysPoint(startX, startY));
                dc.Pop();
            }
            else
            {
                dc.DrawText(formatted, new SysPoint(startX, startY));
            }
        }

        /// <summary>
        /// Measures each character on its own, adds up the widths to centre the whole run on
        /// centerX, then calls drawer with each character's index, the character and its centre.
        /// Measuring characters separately leaves out any spacing adjustment between neighbouring
        /// glyphs.
        /// </summary>
        private static void DrawEachCharacter(DrawingContext dc, string text, double centerX, double centerY, double fontSize, double pixelsPerDip, Action<int, char, double, double> drawer)
        {
            if (string.IsNullOrEmpty(text)) return;

            double totalWidth = 0;
            var charWidths = new double[text.Length];

            for (int i = 0; i < text.Length; i++)
            {
                var charFt = new FormattedText(
                    text[i].ToString(),
                    CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    PremiereThumbnailTypeface,
                    fontSize,
                    TextBrush,
                    pixelsPerDip);
                    
                // The widths are stored so the second pass can place each character without
                // measuring it again.
                charWidths[i] = charFt.Width;
                totalWidth += charFt.Width;
            }

            double cursorX = centerX - (totalWidth / 2.0);
            
            for (int i = 0; i < text.Length; i++)
            {
                double currentCharCenterX = cursorX + (charWidths[i] / 2.0);
                drawer(i, text[i], currentCharCenterX, centerY);
                cursorX += charWidths[i];
            }
        }

        /// <summary>
        /// Draws every character with one brush and one opacity, with an extra tracking gap between
        /// neighbours.
        /// </summary>
        private static void DrawEachCharacter(
            DrawingContext dc,
            string text,
            double centerX,
            double centerY,
            double fontSize,
            double pixelsPerDip,
            Brush foreground,
            double tracking,
            double opacity)
        {
            if (string.IsNullOrEmpty(text) || opacity <= 0.001) return;

            double totalWidth = 0;
            var charWidths = new double[text.Length];

            for (int i = 0; i < text.Length; i++)
            {
                var charFt = new FormattedText(
                    text[i].ToString(),
                    CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    PremiereThumbnailTypeface,
                    fontSize,
                    foreground, 
                    pixelsPerDip);
                    
                charWidths[i] = charFt.Width;
                // Tracking is added only between characters, not after the last one, so the run
                // stays centred. For n characters the total is the sum of widths plus (n - 1)
                // times tracking.
                totalWidth += charFt.Width + (i < text.Length - 1 ? tracking : 0);
            }

            double cursorX = centerX - (totalWidth / 2.0);
            
            for (int i = 0; i < text.Length; i++)
            {
                double currentCharCenterX = cursorX + (charWidths[i] / 2.0);
                DrawText(dc, text[i], currentCharCenterX, centerY, fontSize, pixelsPerDip, foreground, opacity);
                // The cursor also moves by tracking after the last character, but nothing is drawn
                // after that, so the layout is not affected.
                cursorX += charWidths[i] + tracking;
            }
        }
    }
}
