/*
 * Connects the preview to the timeline and inspector view models, and builds animated text
 * inlines. The 3D and camera helpers search every track for a clip. They write values into the
 * inspector when it targets that clip, or onto the clip directly, and they log exceptions instead
 * of throwing. Preview-driven selection and transforms are skipped while the current target is an
 * adjustment clip. TextRunAnimationContext is filled with one run's style and timing, and its
 * CreateAnimatedInline then produces one Run or transformed container per unit.
 */
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.ViewModels;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace WelvoVan.Views
{
    public partial class PreviewView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Matches only adjustment clips flagged as 3D space whose video is not muted; it is the
        /// fallback lookup for camera edits.
        /// </summary>
        private static bool IsActiveSpace3DAdjustment(TimelineClip c)
        {
            return c.IsAdjustmentClip && c.IsSpace3D && !c.IsVideoMuted;
        }

        /// <summary>
        /// Half-open interval: a clip spanning 2 s to 5 s is visible at 2 s and 4.999 s but not at
        /// 5 s, so adjacent clips never both match at the cut.
        /// </summary>
        private static bool IsClipVisibleAt(TimelineClip c, TimeSpan time)
        {
            return !c.IsVideoMuted && c.IsVisibleVisual && c.StartTime <= time && time < c.EndTime;
        }

        /// <summary>
        /// Compares by reference, so only the clip holding this exact GraphicClipData instance
        /// matches, not one with equal content.
        /// </summary>
        private static bool UsesGraphicData(TimelineClip c, GraphicClipData graphicData)
        {
            return ReferenceEquals(c.GraphicData, graphicData);
        }

        /// <summary>
        /// Writes a 3D transform onto the clip with the given id, mirroring it into the inspector
        /// when the inspector edits that same instance. The arguments arrive in X, Z, Y order, and
        /// posY is written to both Space3DPosY and Space3DDepth.
        /// </summary>
        private void ApplySpace3DTransform(Guid clipId, double posX, double posZ, double posY, double scale, double rotationZ)
        {
            try
            {
                if (mainViewModel?.Timeline == null)
                {
                    return;
                }
                // The inspector target takes precedence over the timeline selection; when it is an
                // adjustment clip the call changes nothing, and camera edits go through
                // ApplyCameraToAdjustmentClip instead.
                TimelineClip current = mainViewModel.Inspector?.TargetClip ?? mainViewModel.Timeline.SelectedClip;
                if (current != null && current.IsAdjustmentClip)
                {
                    return;
                }
                // Linear search over every clip on every track, taking the first id match; an
                // unknown id leaves everything unchanged.
                TimelineClip clip = mainViewModel.Timeline.Tracks.SelectMany(t => t.Clips).FirstOrDefault(c => c.Id == clipId);
                if (clip != null)
                {
                    clip.Space3DPosX = posX;
                    clip.Space3DPosZ = posZ;
                    clip.Space3DPosY = posY;
                    clip.Space3DDepth = posY;
                    clip.Space3DScale = scale;
                    clip.Space3DRotationZ = rotationZ;
                    // Mirrored only when the inspector targets this exact clip object, keeping its
                    // displayed fields in step with the clip.
                    if (ReferenceEquals(mainViewModel.Inspector?.TargetClip, clip))
                    {
                        mainViewModel.Inspector.Space3DPosX = posX;
                        mainViewModel.Inspector.Space3DPosZ = posZ;
                        mainViewModel.Inspector.Space3DPosY = posY;
                        mainViewModel.Inspector.Space3DDepth = posY;
                        mainViewModel.Inspector.Space3DScale = scale;
                        mainViewModel.Inspector.Space3DRotationZ = rotationZ;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged with the exception message appended and not rethrown, so the
                // preview interaction carries on.
                AppLogger.LogError(q.ahb.acnx() + ex.Message, q.ahb.uzg(), ex);
            }
        }

        /// <summary>
        /// Uses the same adjustment-clip guard as ApplySpace3DTransform, so clicking in the preview
        /// does not move selection away from an adjustment clip being edited.
        /// </summary>
        private void SelectClipById(Guid clipId)
        {
            try
            {
                if (mainViewModel?.Timeline == null)
                {
                    return;
                }
                TimelineClip current = mainViewModel.Inspector?.TargetClip ?? mainViewModel.Timeline.SelectedClip;
                if (current != null && current.IsAdjustmentClip)
                {
                    return;
                }
                TimelineClip clip = mainViewModel.Timeline.Tracks.SelectMany(t => t.Clips).FirstOrDefault(c => c.Id == clipId);
                if (clip != null)
                {
                    mainViewModel.Timeline.SelectClip(clip);
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError(q.ahb.acny() + ex.Message, q.ahb.uzg(), ex);
            }
        }

        /// <summary>
        /// Camera values go to the inspector's target when it is an adjustment clip. Otherwise they
        /// go to the first active 3D adjustment clip found in track order.
        /// </summary>
        private void ApplyCameraToAdjustmentClip(double posX, double posY, double posZ, double pitch, double yaw, double roll)
        {
            try
            {
                if (mainViewModel?.Inspector == null)
                {
                    return;
                }
                InspectorViewModel inspector = mainViewModel.Inspector;
                TimelineClip clip = inspector.TargetClip;
                if (clip == null || !clip.IsAdjustmentClip)
                {
                    TimelineViewModel timeline = mainViewModel.Timeline;
                    // A null Timeline leaves clip null here, and the method then returns without
                    // changes.
                    clip = timeline?.Tracks.SelectMany(t => t.Clips).FirstOrDefault(IsActiveSpace3DAdjustment);
                }
                if (clip == null)
                {
                    return;
                }
                // Through the inspector, its properties receive the values. On the direct path all
                // six values are set on the clip first, and NotifyTransformChanged is raised once
                // afterwards.
                if (ReferenceEquals(inspector.TargetClip, clip))
                {
                    inspector.CameraPosX = posX;
                    inspector.CameraPosY = posY;
                    inspector.CameraPosZ = posZ;
                    inspector.CameraPitch = pitch;
                    inspector.CameraYaw = yaw;
                    inspector.CameraRoll = roll;
                }
                else
                {
                    clip.CameraPosX = posX;
                    clip.CameraPosY = posY;
                    clip.CameraPosZ = posZ;
                    clip.CameraPitch = pitch;
                    clip.CameraYaw = yaw;
                    clip.CameraRoll = roll;
                    clip.NotifyTransformChanged();
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError(q.ahb.acnz() + ex.Message, q.ahb.uzg(), ex);
            }
        }

        /// <summary>
        /// A no-op when previewScrollViewer is null; horizontal and vertical offsets are applied
        /// independently.
        /// </summary>
        private void RestoreScrollOffsets(double horizontalOffset, double verticalOffset)
        {
            previewScrollViewer?.ScrollToHorizontalOffset(horizontalOffset);
            previewScrollViewer?.ScrollToVerticalOffset(verticalOffset);
        }

        /// <summary>
        /// Builds a one-line diagnostic joining current time, surface position, seek flag, playing
        /// state, active visual and host visibility. Drift is surface position minus current time
        /// in milliseconds: surface 10.040 s against 10.000 s gives (10.040 − 10.000) × 1000 = 40,
        /// positive meaning the surface is ahead.
        /// </summary>
        private string DescribeFrameSync(WelvoVan.Media.Wpf.FrameSurface surface, bool seekRequested)
        {
            string surfaceInfo;
            if (surface == null)
            {
                surfaceInfo = q.ahb.acoa();
            }
            else
            {
                surfaceInfo = q.ahb.acob()
                    + surface.TimelinePositionSeconds.ToString(q.ahb.ugo())
                    + q.ahb.acoc()
                    + ((surface.TimelinePositionSeconds - mainViewModel.CurrentTime.TotalSeconds) * 1000d).ToString(q.ahb.uzr())
                    + q.ahb.wry();
            }
            return q.ahb.acod()
                + mainViewModel.CurrentTime.TotalSeconds.ToString(q.ahb.ugo())
                + q.ahb.acoe()
                + surfaceInfo
                + q.ahb.uyu()
                + seekRequested.ToString()
                + q.ahb.uyv()
                + q.ahb.uyt()
                + mainViewModel.IsPlaying.ToString()
                + q.ahb.uzk()
                + mainViewModel.HasActiveVisual.ToString()
                + q.ahb.uzn()
                + previewSurfaceHost.Visibility.ToString();
        }

        /// <summary>
        /// Requires a non-null surface, since it is dereferenced directly, unlike in
        /// DescribeFrameSync.
        /// </summary>
        private string DescribeSurfaceDrift(WelvoVan.Media.Wpf.FrameSurface surface)
        {
            return q.ahb.acof()
                + surface.TimelinePositionSeconds.ToString(q.ahb.ugo())
                + q.ahb.acog()
                + mainViewModel.CurrentTime.TotalSeconds.ToString(q.ahb.ugo())
                + q.ahb.ugp();
        }

        /// <summary>
        /// When the inspector edits a different clip, first selects the clip owning graphicData,
        /// then asks the inspector to select the component by its Id.
        /// </summary>
        private void SelectBrokenComponent(GraphicClipData graphicData, TextComponent component, FrameworkElement element)
        {
            if (mainViewModel?.Inspector == null)
            {
                return;
            }
            // The owning clip is looked up through the MainViewModel in the main window's
            // DataContext. If no clip matches, the inspector still receives the component id.
            if (!ReferenceEquals(mainViewModel.Inspector.TargetClip?.GraphicData, graphicData))
            {
                if (Application.Current.MainWindow?.DataContext is MainViewModel mainWindowViewModel)
                {
                    TimelineClip clip = mainWindowViewModel.Timeline.Tracks.SelectMany(t => t.Clips).FirstOrDefault(c => UsesGraphicData(c, graphicData));
                    if (clip != null)
                    {
                        mainWindowViewModel.Timeline.SelectClip(clip);
                    }
                }
            }
            mainViewModel.Inspector.SelectBrokenComponent(component.Id);
        }

        /// <summary>
        /// ClickCount 2 selects, then activates, and marks the event handled so it stops routing.
        /// Any other count, including 3, only selects and leaves the event unhandled.
        /// </summary>
        private static void HandleComponentMouseDown(MouseButtonEventArgs e, TextComponent component, Grid container, Action<TextComponent, FrameworkElement> onSelect, Action<TextComponent, FrameworkElement> onActivate)
        {
            if (e.ClickCount == 2)
            {
                onSelect?.Invoke(component, container);
                onActivate?.Invoke(component, container);
                e.Handled = true;
                return;
            }
            onSelect?.Invoke(component, container);
        }

        /// <summary>
        /// Per-run state: the caller sets the style fields, timing values and effect flags, then
        /// calls CreateAnimatedInline for each unit index. The out phase measures its span as 1 −
        /// OutAnimationStart, treating 1 as the end of Elapsed's range.
        /// </summary>
        private sealed class TextRunAnimationContext
        {
            public Brush TextBrush;
            public double TextSize;
            public FontFamily Family;
            public FontWeight Weight;
            public FontStyle Style;
            public WelvoVan.Models.TextRun SourceRun;
            public bool HasRunTransform;
            public double AnimationDuration;
            /// <summary>
            /// Divides the start and span in the slide-up, pop and scramble effects, so it must be
            /// positive there.
            /// </summary>
            public int UnitCount;
            public double Elapsed;
            public GraphicClipData GraphicData;
            public bool HasOutAnimation;
            public double OutAnimationStart;
            /// <summary>
            /// RevealByUnit or FadeByUnit enables per-unit fading in CreateFadeInline; RevealByUnit
            /// is also passed on by itself.
            /// </summary>
            public bool RevealByUnit;
            public bool FadeByUnit;
            public bool HideUnrevealed;
            public bool CollapseUnrevealed;
            /// <summary>
            /// Checked in the order slide-up, pop, wave, scramble; the first true flag wins, and
            /// with none set the fade path is used.
            /// </summary>
            public bool UseSlideUp;
            public bool UsePop;
            public bool UseWave;
            public bool UseScramble;

            internal Run CreateRun(string text, double opacity)
            {
                // Each inline gets its own clone, so setting its opacity leaves the shared
                // TextBrush untouched.
                Brush brush = TextBrush.Clone();
                brush.Opacity = opacity;
                Run run = new Run(text)
                {
                    FontSize = TextSize,
                    FontFamily = Family,
                    FontWeight = Weight,
                    FontStyle = Style,
                    Foreground = brush
                };
                if (SourceRun.IsUnderline)
                {
                    run.TextDecorations = TextDecorations.Underline;
                }
                return run;
            }

            /// <summary>
            /// With no run transform, returns the animation transform or Identity. Otherwise
            /// TransformGroup applies children in order: run rotation, then run offset, then
            /// animation. Values within 0.01 of zero are skipped, and an empty group acts as
            /// identity.
            /// </summary>
            internal Transform ComposeTransform(Transform animationTransform)
            {
                if (!HasRunTransform)
                {
                    return animationTransform ?? Transform.Identity;
                }
                TransformGroup group = new TransformGroup();
                if (Math.Abs(SourceRun.Rotation) > 0.01)
                {
                    group.Children.Add(new RotateTransform(SourceRun.Rotation));
                }
                if (Math.Abs(SourceRun.OffsetX) > 0.01 || Math.Abs(SourceRun.OffsetY) > 0.01)
                {
                    group.Children.Add(new TranslateTransform(SourceRun.OffsetX, SourceRun.OffsetY));
                }
                if (animationTransform != null)
                {
                    group.Children.Add(animationTransform);
                }
                return group;
            }

            /// <summary>
            /// A Run cannot take a RenderTransform, so the text is placed in a TextBlock inside an
            /// InlineUIContainer. The centred origin makes scale and rotation pivot on the unit's
            /// middle. Baseline alignment keeps it on the text line, and disabled rounding and
            /// snapping allow sub-pixel offsets.
            /// </summary>
            private Inline CreateBlockInline(string text, double opacity, Transform animationTransform)
            {
                Brush brush = TextBrush.Clone();
                brush.Opacity = opacity;
                TextBlock block = new TextBlock
                {
                    Text = text,
                    FontSize = TextSize,
                    FontFamily = Family,
                    FontWeight = Weight,
                    FontStyle = Style,
                    Foreground = brush,
                    UseLayoutRounding = false,
                    SnapsToDevicePixels = false,
                    RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                    RenderTransform = ComposeTransform(animationTransform)
                };
                if (SourceRun.IsUnderline)
                {
                    block.TextDecorations = TextDecorations.Underline;
                }
                return new InlineUIContainer(block)
                {
                    BaselineAlignment = BaselineAlignment.Baseline
                };
            }

            /// <summary>
            /// Without a run transform a plain Run is returned; otherwise a container carrying only
            /// the run's own transform.
            /// </summary>
            internal Inline CreateInline(string text, double opacity)
            {
                if (!HasRunTransform)
                {
                    return CreateRun(text, opacity);
                }
                return CreateBlockInline(text, opacity, null);
            }

            internal Inline CreateInline(string text)
            {
                return CreateInline(text, 1d);
            }

            /// <summary>
            /// Example: duration 1, UnitCount 4 gives window 0.95, so unit 2 starts at 0.475 with
            /// span max(0.04, 0.2375) = 0.2375. At Elapsed 0.5, progress is 0.025 / 0.2375 ≈ 0.105
            /// and opacity ≈ 0.26. The unit then sits (1 − eased) × 38 below its rest position.
            /// </summary>
            internal Inline CreateSlideUpInline(string text, int unitIndex)
            {
                double window = AnimationDuration * 0.95;
                double start = (double)unitIndex / UnitCount * window;
                double span = Math.Max(0.04, window / UnitCount);
                if (Elapsed < start)
                {
                    // Units not yet started still render at opacity 0, so they keep their space in
                    // the layout.
                    return CreateInline(text, 0d);
                }
                double progress = Math.Clamp((Elapsed - start) / span, 0d, 1d);
                double opacity = Math.Clamp(progress * 2.5, 0d, 1d);
                // A fallback easing is used when the graphic has no AnimationEasing set.
                double eased = EasingEquations.Ease(GraphicData.AnimationEasing ?? q.ahb.acoh(), progress);
                double offsetY = (1d - eased) * 38d;
                // The out phase replaces opacity, reaching 0 at outProgress 2/3, and slides the
                // unit up to another 38 further down.
                if (HasOutAnimation && Elapsed >= OutAnimationStart)
                {
                    double outSpan = Math.Max(0.01, 1d - OutAnimationStart);
                    double outProgress = Math.Clamp((Elapsed - OutAnimationStart) / outSpan, 0d, 1d);
                    opacity = Math.Clamp(1d - outProgress * 1.5, 0d, 1d);
                    offsetY += outProgress * 38d;
                }
                return CreateBlockInline(text, opacity, new TranslateTransform(0d, offsetY));
            }

            internal Inline CreatePopInline(string text, int unitIndex)
            {
                double window = AnimationDuration * 0.95;
                double start = (double)unitIndex / UnitCount * window;
                double span = Math.Max(0.04, window / UnitCount);
                if (Elapsed < start)
                {
                    return CreateInline(text, 0d);
                }
                double progress = Math.Clamp((Elapsed - start) / span, 0d, 1d);
                double opacity = Math.Clamp(progress * 2d, 0d, 1d);
                double eased = EasingEquations.Ease(GraphicData.AnimationEasing ?? q.ahb.ygf(), progress);
                // Scale grows from 0.15 to 1 with the eased progress. At outProgress 1 it shrinks
                // back to 1 − 0.85 = 0.15, never below 0.01.
                double scale = 0.15 + 0.85 * eased;
                if (HasOutAnimation && Elapsed >= OutAnimationStart)
                {
                    double outSpan = Math.Max(0.01, 1d - OutAnimationStart);
                    double outProgress = Math.Clamp((Elapsed - OutAnimationStart) / outSpan, 0d, 1d);
                    opacity = Math.Clamp(1d - outProgress * 1.5, 0d, 1d);
                    scale = Math.Max(0.01, 1d - outProgress * 0.85);
                }
                return CreateBlockInline(text, opacity, new ScaleTransform(scale, scale));
            }

            internal Inline CreateWaveInline(string text, int unitIndex)
            {
                // No per-unit start: every unit shares one opacity, which reaches 1 at a quarter
                // of the duration. Each unit's sine phase is shifted 0.5 rad from the previous
                // one. The 16-pixel amplitude is damped by (1 − eased), so motion settles to 0 at
                // full progress. AnimationEasing is passed here with no fallback.
                double progress = Math.Clamp(Elapsed / AnimationDuration, 0d, 1d);
                double eased = EasingEquations.Ease(GraphicData.AnimationEasing, progress);
                double offsetY = Math.Sin(unitIndex * 0.5 - Elapsed / AnimationDuration * 16d) * 16d * (1d - eased);
                double opacity = Math.Clamp(Elapsed / AnimationDuration * 4d, 0d, 1d);
                if (HasOutAnimation && Elapsed >= OutAnimationStart)
                {
                    double outSpan = Math.Max(0.01, 1d - OutAnimationStart);
                    double outProgress = Math.Clamp((Elapsed - OutAnimationStart) / outSpan, 0d, 1d);
                    opacity = Math.Clamp(1d - outProgress * 1.5, 0d, 1d);
                    offsetY += outProgress * 16d;
                }
                return CreateBlockInline(text, opacity, new TranslateTransform(0d, offsetY));
            }

            /// <summary>
            /// Before its start, each unit shows one lime-green placeholder at 0.65 opacity, taken
            /// from the q.ahb.acoi() characters. The index (Elapsed × 150 + unitIndex) changes with
            /// time and differs per unit. For example, Elapsed 0.2 on unit 3 gives 33 modulo the
            /// set length.
            /// </summary>
            internal Inline CreateScrambleInline(string text, int unitIndex)
            {
                double window = AnimationDuration * 0.9;
                double start = (double)unitIndex / UnitCount * window;
                if (Elapsed < start)
                {
                    int glyphIndex = Math.Abs((int)(Elapsed * 150d) + unitIndex) % q.ahb.acoi().Length;
                    Run placeholder = CreateRun(q.ahb.acoi()[glyphIndex].ToString(), 0.65);
                    placeholder.Foreground = Brushes.LimeGreen;
                    return placeholder;
                }
                // After reveal, there is no motion; the out phase only fades, reaching 0 at
                // outProgress 2/3.
                if (HasOutAnimation && Elapsed >= OutAnimationStart)
                {
                    double outSpan = Math.Max(0.01, 1d - OutAnimationStart);
                    double outProgress = Math.Clamp((Elapsed - OutAnimationStart) / outSpan, 0d, 1d);
                    double fade = Math.Clamp(1d - outProgress * 1.5, 0d, 1d);
                    return CreateInline(text, fade);
                }
                return CreateInline(text, 1d);
            }

            /// <summary>
            /// Opacity comes from ComputeUnitOpacity, with fadeUnits true when either per-unit flag
            /// is set.
            /// </summary>
            internal Inline CreateFadeInline(string text, int unitIndex)
            {
                bool fadeUnits = RevealByUnit | FadeByUnit;
                double opacity = PreviewView.ComputeUnitOpacity(unitIndex, UnitCount, Elapsed, RevealByUnit, HasOutAnimation, fadeUnits, AnimationDuration, OutAnimationStart);
                // When unrevealed units are hidden or collapsed, opacities at or below 0.001 are
                // forced to exactly 0.
                if ((HideUnrevealed | CollapseUnrevealed) && opacity <= 0.001)
                {
                    return CreateInline(text, 0d);
                }
                return CreateInline(text, opacity);
            }

            /// <summary>
            /// Dispatches on the effect flags, falling back to the fade path.
            /// </summary>
            internal Inline CreateAnimatedInline(string text, int unitIndex)
            {
                if (UseSlideUp)
                {
                    return CreateSlideUpInline(text, unitIndex);
                }
                if (UsePop)
                {
                    return CreatePopInline(text, unitIndex);
                }
                if (UseWave)
                {
                    return CreateWaveInline(text, unitIndex);
                }
                if (UseScramble)
                {
                    return CreateScrambleInline(text, unitIndex);
                }
                return CreateFadeInline(text, unitIndex);
            }
        }
    }
}
