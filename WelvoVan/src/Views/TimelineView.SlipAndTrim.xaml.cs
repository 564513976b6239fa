/*
 * Handles two pointer-driven timeline edits: slipping a clip's source window and starting an edge
 * trim or speed drag. A slip drag begins by recording each affected clip with its pre-drag
 * SourceStartTime. Each mouse move re-seeks those clips from their recorded starts, refreshes the
 * preview labels and asks an async worker for fresh edge frames. Release records undo actions and
 * regenerates stills, while cancel restores the recorded starts. _slipPreviewGeneration is shared
 * by all of these, and every end or restart of a drag bumps it so stale worker output is dropped.
 * Trim mouse-down snapshots clips, crossfade pins and ripple targets before capturing the mouse.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.ViewModels;

namespace WelvoVan.Views
{
    public partial class TimelineView : UserControl
    {
        /// <summary>
        /// Set when frames are requested while the current generation's worker is busy, so that the
        /// worker makes one more pass with the newest times.
        /// </summary>
        private bool _slipPreviewRerun;

        /// <summary>
        /// Abandons a slip drag without recording undo: each affected clip gets its pre-drag source
        /// start back and the preview is torn down. It does nothing when no slip drag is active.
        /// </summary>
        private void CancelSlipDrag()
        {
            if (!_isSlipDragging) return;
            foreach (var (clip, start) in _slipDragAffected)
                if (clip.SourceStartTime != start)
                    clip.SourceStartTime = start;
            _slipDragAffected.Clear();
            _isSlipDragging = false;
            _slipDragClip = null;
            _slipDragMoved = false;
            _slipDragPreviewVisible = false;
            // Bumping the generation makes any in-flight worker and any queued dispatcher callback
            // fail their generation check, so their frames are discarded.
            _slipPreviewGeneration++;
            _slipPreview?.Dispose();
            _slipPreview = null;
            SlipFramePreview.Visibility = Visibility.Collapsed;
            Mouse.OverrideCursor = null;
            if (DataContext is TimelineViewModel vm) vm.IsClipDragInProgress = false;
        }

        private void BeginSlipDrag(TimelineClip clip, TimelineViewModel vm, Point startPoint)
        {
            _isSlipDragging = true;
            _slipDragClip = clip;
            _slipDragStart = startPoint;
            _slipDragMoved = false;
            // A fresh generation keeps a worker from an earlier drag from writing frames into this
            // drag's images.
            _slipPreviewGeneration++;

            // Capture every grouped peer initialised to its current source-seek, so one grip drag
            // can re-seek a whole multi-selection by the same source-time delta.
            _slipDragAffected.Clear();
            if (clip.GroupId != null)
            {
                var peers = vm.Tracks
                    .SelectMany(t => t.Clips)
                    .Where(other => HasSelectedTrackPeerIdentity(clip, other))
                    .ToList();
                foreach (var other in peers)
                    _slipDragAffected.Add((other, other.SourceStartTime));
            }
            // When the clip is ungrouped, or the peer query matched nothing, the dragged clip is
            // slipped on its own.
            if (_slipDragAffected.Count == 0)
                _slipDragAffected.Add((clip, clip.SourceStartTime));

            vm.SetActiveEditClip(clip);
            vm.IsClipDragInProgress = true;
            Mouse.OverrideCursor = Cursors.SizeWE;

            var mediaPath = clip.MediaItem?.EffectiveVideoSourcePath;
            _slipPreview?.Dispose();
            // With no video path the session is null, so the worker exits at once and the stored
            // thumbnails stay in place.
            _slipPreview = string.IsNullOrEmpty(mediaPath) ? null : LiveFrameSession.Create(mediaPath);
            _slipDragPreviewVisible = true;
            SlipFramePreview.Visibility = Visibility.Visible;
            // Stored thumbnails are shown until live frames arrive, and a null load shows the
            // placeholder text instead.
            StartFrameImage.Source = LoadSlipPreviewBitmap(clip.StartFrameThumbnailPath);
            TailFrameImage.Source = LoadSlipPreviewBitmap(clip.TailFrameThumbnailPath);
            StartFrameMissingText.Visibility = StartFrameImage.Source == null ? Visibility.Visible : Visibility.Collapsed;
            TailFrameMissingText.Visibility = TailFrameImage.Source == null ? Visibility.Visible : Visibility.Collapsed;
            // At the start of the drag there is no source delta yet.
            UpdateSlipPreviewLabels(clip, vm, 0);
            PositionSlipPreviewPanel(startPoint);
        }

        private void UpdateSlipDrag(Point currentPos)
        {
            if (_slipDragClip == null || DataContext is not TimelineViewModel vm || vm.PixelsPerSecond <= 0)
                return;

            double deltaPixels = currentPos.X - _slipDragStart.X;
            // A plain click (no real pixel travel) must never shift a source; gate on real travel
            // rather than forever-latching the first MouseMove after mouse-down.
            if (!_slipDragMoved)
            {
                // This is a 3-pixel dead zone in which only the panel follows the pointer. Once it
                // is crossed, _slipDragMoved stays set for the rest of the drag, so moving back
                // within 3 px still slips.
                if (Math.Abs(deltaPixels) < 3)
                {
                    PositionSlipPreviewPanel(currentPos);
                    return;
                }
                _slipDragMoved = true;
            }
            // The handle clip's speed is used only for the delta label; each affected clip is
            // shifted by its own speed below.
            double speed = _slipDragClip.Speed > 0 ? _slipDragClip.Speed : 1.0;
            double timelineDeltaSeconds = deltaPixels / vm.PixelsPerSecond;

            foreach (var (clip, startSourceStart) in _slipDragAffected)
            {
                // SLIP: slide the source window later => reveal later source frames. Each clip is
                // offset from its own pre-drag source start by the same source-time delta (timeline
                // delta times THAT clip's speed).
                double clipSpeed = clip.Speed > 0 ? clip.Speed : 1.0;
                // A clip consumes its timeline duration times its speed in source time. For
                // example, a 4 s clip at 2× uses 8 s of source, so in 10 s of media maxSourceStart
                // is 2.
                double sourceDuration = clip.Duration.TotalSeconds * clipSpeed;
                // When the media duration is unknown or zero, only the lower bound of 0 is
                // enforced.
                double maxSourceStart = double.PositiveInfinity;
                if (clip.MediaItem != null && clip.MediaItem.Duration > TimeSpan.Zero)
                    maxSourceStart = Math.Max(0, clip.MediaItem.Duration.TotalSeconds - sourceDuration);

                // The target is computed from the pre-drag start rather than accumulated, so
                // returning to the origin restores it exactly. Example: 100 px/s with a 50 px drag
                // gives 0.5 s; at 2× that is +1 s, so 1.5 becomes 2.5, which is clamped to 2 in
                // the case above.
                double targetStart = startSourceStart.TotalSeconds + (timelineDeltaSeconds * clipSpeed);
                if (targetStart < 0) targetStart = 0;
                if (targetStart > maxSourceStart) targetStart = maxSourceStart;
                clip.SourceStartTime = TimeSpan.FromSeconds(targetStart);
            }

            UpdateSlipPreviewLabels(_slipDragClip, vm, timelineDeltaSeconds * speed);
            PositionSlipPreviewPanel(currentPos);
            RequestSlipPreviewFrames(_slipDragClip);
            // Per-mouse-move redraw so clip content tracks the cursor.
            vm.NotifyClipDragPreviewRefresh(false);
        }

        /// <summary>
        /// Uses GetSourceOffset to map the clip's first and last timeline frames to source times,
        /// snaps both to the source frame grid and writes the labels. The snapped times are stored
        /// for the preview worker.
        /// </summary>
        private void UpdateSlipPreviewLabels(TimelineClip clip, TimelineViewModel vm, double sourceDeltaSeconds)
        {
            double projectFps = vm.ProjectFps > 0 ? vm.ProjectFps : 25;
            // One project frame is subtracted from EndTime to reach the last shown frame; at the
            // 25 fps default that is 0.04 s.
            double sourceFrameSeconds = 1.0 / projectFps;
            double sourceFps = clip.MediaItem?.FrameRate > 0 ? clip.MediaItem.FrameRate : projectFps;
            TimeSpan startFrameSource = clip.GetSourceOffset(clip.StartTime);
            // The LAST frame of the clip (EndTime is exclusive).
            TimeSpan lastFrameSource = clip.GetSourceOffset(clip.EndTime - TimeSpan.FromSeconds(sourceFrameSeconds));
            if (startFrameSource < TimeSpan.Zero) startFrameSource = TimeSpan.Zero;
            if (lastFrameSource < TimeSpan.Zero) lastFrameSource = TimeSpan.Zero;

            // Math.Max keeps a frame from being longer than 1 s, even for a fractional or tiny
            // source rate.
            double sourceFrameDuration = 1.0 / Math.Max(1.0, sourceFps);
            startFrameSource = SnapToSourceFrame(startFrameSource, sourceFrameDuration);
            lastFrameSource = SnapToSourceFrame(lastFrameSource, sourceFrameDuration);

            DeltaText.Text = FormatSlipDelta(sourceDeltaSeconds);
            StartingFrameText.Text = Strings.Editor.SlipPreviewStart + FormatSlipTimecode(startFrameSource, sourceFps);
            EndingFrameText.Text = Strings.Editor.SlipPreviewEnd + FormatSlipTimecode(lastFrameSource, sourceFps);
            _slipPreviewStartTime = startFrameSource;
            _slipPreviewEndTime = lastFrameSource;
        }

        /// <summary>
        /// Rounds to the nearest whole source frame. Example at 25 fps (0.04 s): 1.03 s gives
        /// 25.75, which rounds to 26 and becomes 1.04 s. A non-positive frame length returns the
        /// input unchanged, and the result is never negative.
        /// </summary>
        private static TimeSpan SnapToSourceFrame(TimeSpan time, double sourceFrameSeconds)
        {
            if (sourceFrameSeconds <= 0) return time;
            double frame = Math.Round(time.TotalSeconds / sourceFrameSeconds);
            return TimeSpan.FromSeconds(Math.Max(0, frame * sourceFrameSeconds));
        }

        /// <summary>
        /// Zero takes the positive sign, and the invariant culture keeps the number's separator the
        /// same regardless of the user's locale.
        /// </summary>
        private static string FormatSlipDelta(double seconds)
        {
            string sign = seconds >= 0 ? Strings.Editor.SlipDeltaPositive : Strings.Editor.SlipDeltaNegative;
            return $"{sign}{Math.Abs(seconds).ToString(Strings.Editor.SlipDeltaMagnitudeFormat, CultureInfo.InvariantCulture)}{Strings.Editor.SlipDeltaSecondsSuffix}";
        }

        /// <summary>
        /// Negative times are shown as zero, and a missing frame rate falls back to 25.
        /// </summary>
        private static string FormatSlipTimecode(TimeSpan time, double fps)
        {
            return Models.Timecode.FromTimeSpan(time < TimeSpan.Zero ? TimeSpan.Zero : time, fps > 0 ? fps : 25);
        }

        private void PositionSlipPreviewPanel(Point pointerInCanvas)
        {
            if (SlipFramePreview.Visibility != Visibility.Visible)
                return;

            // The panel is measured with unconstrained space only while no positive size is
            // cached, and later moves reuse the cached size.
            if (_slipPreviewDesiredSize.Width <= 0 || _slipPreviewDesiredSize.Height <= 0)
            {
                SlipFramePreview.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                _slipPreviewDesiredSize = SlipFramePreview.DesiredSize;
            }

            double width = _slipPreviewDesiredSize.Width;
            double height = _slipPreviewDesiredSize.Height;
            if (width <= 0 || height <= 0)
                return;

            // The panel sits 26 px right of the pointer and 20 px above it, flips below when it
            // would pass the canvas top, flips left on right overflow, then is clamped. Example:
            // pointer (900, 50), panel 300×120, canvas 1000 wide: top −90 becomes 76, and left 926
            // becomes 574.
            double left = pointerInCanvas.X + 26;
            double top = pointerInCanvas.Y - height - 20;
            if (top < 0)
                top = pointerInCanvas.Y + 26;

            if (left + width > ClipDragCanvas.ActualWidth)
                left = pointerInCanvas.X - width - 26;
            if (left < 0)
                left = 0;
            if (left + width > ClipDragCanvas.ActualWidth)
                left = Math.Max(0, ClipDragCanvas.ActualWidth - width);
            if (top + height > ClipDragCanvas.ActualHeight)
                top = Math.Max(0, ClipDragCanvas.ActualHeight - height);

            Canvas.SetLeft(SlipFramePreview, left);
            Canvas.SetTop(SlipFramePreview, top);
        }

        private void RequestSlipPreviewFrames(TimelineClip clip)
        {
            // While a worker for the current generation is running, further requests mark it to
            // run again rather than starting a second worker.
            if (_slipPreviewBusy && _slipPreviewDirtyGeneration == _slipPreviewGeneration)
            {
                _slipPreviewRerun = true;
                return;
            }

            // Starting a worker records its generation, so a request from a newer generation
            // starts a new worker even while an older one is still marked busy.
            _slipPreviewBusy = true;
            _slipPreviewRerun = false;
            _slipPreviewDirtyGeneration = _slipPreviewGeneration;
            // The task is not awaited; the worker reports nothing back apart from its image
            // updates.
            _ = RunSlipPreviewWorkerAsync(clip, _slipPreviewGeneration);
        }

        /// <summary>
        /// Extracts the start frame and then the tail frame from the current session, reading the
        /// stored times afresh on each pass. It loops only while a rerun was requested, which
        /// collapses any number of mouse moves into a single extra pass, and it clears the busy
        /// flag however it exits.
        /// </summary>
        private async Task RunSlipPreviewWorkerAsync(TimelineClip clip, int generation)
        {
            try
            {
                while (true)
                {
                    // The drag may have ended or restarted before this pass; the same check
                    // repeats after the awaits.
                    if (!_isSlipDragging || generation != _slipPreviewGeneration)
                        return;

                    var session = _slipPreview;
                    if (session == null)
                        return;

                    // The two extractions run one after another on the same session, never at the
                    // same time.
                    await ExtractAndApplySlipFrameAsync(session, _slipPreviewStartTime, isStart: true, generation);
                    await ExtractAndApplySlipFrameAsync(session, _slipPreviewEndTime, isStart: false, generation);

                    if (!_isSlipDragging || generation != _slipPreviewGeneration)
                        return;

                    if (!_slipPreviewRerun)
                        return;

                    _slipPreviewRerun = false;
                }
            }
            finally
            {
                _slipPreviewBusy = false;
            }
        }

        /// <summary>
        /// Requests a frame at the given source time and applies it to the start or tail image. A
        /// null frame leaves the current image alone.
        /// </summary>
        private async Task ExtractAndApplySlipFrameAsync(LiveFrameSession session, TimeSpan source, bool isStart, int generation)
        {
            BitmapSource? frame = await session.GetFrameAsync(source, 320);
            if (frame == null)
                return;

            // The generation is checked after the await because the drag can end while extraction
            // is pending.
            if (!_isSlipDragging || generation != _slipPreviewGeneration)
                return;

            var image = isStart ? StartFrameImage : TailFrameImage;
            var placeholder = isStart ? StartFrameMissingText : TailFrameMissingText;

            // Invoke blocks until the UI thread runs the update at Background priority, which is
            // why the generation is checked once more inside it.
            Dispatcher.Invoke(() =>
            {
                if (!_isSlipDragging || generation != _slipPreviewGeneration)
                    return;

                SetSlipPreviewImage(image, placeholder, frame);
            }, DispatcherPriority.Background);
        }

        private static void SetSlipPreviewImage(Image image, TextBlock placeholder, BitmapSource? source)
        {
            image.Source = source;
            placeholder.Visibility = source == null ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Loads a stored thumbnail through the thumbnail converter. Any exception yields null,
        /// which makes the caller show the placeholder.
        /// </summary>
        private static ImageSource? LoadSlipPreviewBitmap(string? path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            try
            {
                var converter = new Converters.PathToThumbnailBitmapConverter();
                return converter.Convert(path, typeof(ImageSource), 320, CultureInfo.InvariantCulture) as ImageSource;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tears down the drag, then records one undo action for each clip whose source start
        /// changed. Start and duration are passed unchanged, so undo restores only the source
        /// offset.
        /// </summary>
        private void FinishSlipDrag()
        {
            var vm = DataContext as TimelineViewModel;
            _isSlipDragging = false;
            _slipDragClip = null;
            _slipDragMoved = false;
            _slipDragPreviewVisible = false;
            _slipPreviewGeneration++;
            _slipPreview?.Dispose();
            _slipPreview = null;
            SlipFramePreview.Visibility = Visibility.Collapsed;
            Mouse.OverrideCursor = null;
            // Releases the pointer capture that the drag relies on, if it is still held.
            if (TimelineRootGrid.IsMouseCaptured)
                TimelineRootGrid.ReleaseMouseCapture();
            if (vm != null)
            {
                vm.IsClipDragInProgress = false;
                vm.SetActiveEditClip(null);
            }
            // Without a view model no undo is recorded, and the clips keep their slipped source
            // starts.
            if (vm == null)
            {
                _slipDragAffected.Clear();
                return;
            }

            bool anyChanged = false;
            foreach (var (clip, startSourceStart) in _slipDragAffected)
            {
                if (clip.SourceStartTime == startSourceStart)
                    continue;
                anyChanged = true;
                vm.UndoRedoService?.Record(new TrimClipAction(
                    vm,
                    clip,
                    clip.StartTime,
                    clip.StartTime,
                    clip.Duration,
                    clip.Duration,
                    startSourceStart,
                    clip.SourceStartTime));

                // Slip moves the source window, changing both edge frames.
                if (clip.CanGenerateStartThumbnail)
                {
                    // The stale tail and mid thumbnail paths are dropped before the filmstrip
                    // refresh, and the still regeneration that follows is not awaited.
                    clip.MidFrameThumbnailPath = null;
                    clip.TailFrameThumbnailPath = null;
                    vm.RefreshFilmstrip(clip);
                    clip.RegenerateStillsAsync(invalidateOutboundTransitionVideoCaches: true, emitDiagnostics: true);
                }
            }
            _slipDragAffected.Clear();
            // Changed clips trigger a single modification notice; when nothing moved, overlaps are
            // still recomputed.
            if (anyChanged)
            {
                vm.NotifyClipModified();
            }
            else
            {
                vm.UpdateOverlaps();
            }
        }

        #region Clip Trim Drag Handling

        /// <summary>
        /// Left and Right are aliases with the same values as Start and End.
        /// </summary>
        private enum TrimEdge { None, Start, End, Left = Start, Right = End }

        /// <summary>
        /// Slip and Stretch share Speed's value, so a test against any of them is the same test.
        /// </summary>
        private enum EdgeDragMode { None, Trim, Roll, Speed, Slip = Speed, Stretch = Speed }

        /// <summary>
        /// Looks for a same-track clip overlapping the trimmed edge. For End it takes clips
        /// starting inside [start, end) and picks the earliest start; for Start it takes clips
        /// ending inside (start, end] and picks the latest end. Example: for a clip 0–10 with
        /// others starting at 8 and 9, End picks 8.
        /// </summary>
        private static TimelineClip? FindCrossfadePartner(TimelineViewModel vm, TimelineClip clip, TrimEdge edge)
        {
            if (clip.TrackIndex < 0 || clip.TrackIndex >= vm.Tracks.Count) return null;
            TimelineClip? best = null;
            foreach (var other in vm.Tracks[clip.TrackIndex].Clips)
            {
                if (ReferenceEquals(other, clip)) continue;
                bool contains = edge == TrimEdge.End
                    ? other.StartTime >= clip.StartTime && other.StartTime < clip.EndTime
                    : other.EndTime > clip.StartTime && other.EndTime <= clip.EndTime;
                if (!contains) continue;
                best = best == null
                    ? other
                    : (edge == TrimEdge.End ? (other.StartTime < best.StartTime ? other : best)
                                            : (other.EndTime > best.EndTime ? other : best));
            }
            return best;
        }

        /// <summary>
        /// The partner's edge is the opposite of the one being trimmed.
        /// </summary>
        private static OverlapEdge PartnerCrossfadeEdge(TrimEdge trimmedEdge) =>
            trimmedEdge == TrimEdge.End ? OverlapEdge.Start : OverlapEdge.End;

        /// <summary>
        /// Builds the worklist of clips whose crossfade edges a handle drag PINS for the whole drag:
        /// the trimmed clip's own trimmed edge, plus its partner's paired edge (Start-edge trim →
        /// partner's End edge, and vice versa). <see cref="EndCrossfadeEdgePins"/> clears the pins
        /// on release.
        /// </summary>
        private void BeginCrossfadeEdgePins(TimelineViewModel vm, TimelineClip trimmedClip, TrimEdge edge, TimelineClip? plateOwner)
        {
            _edgeDragCrossfadePins.Clear();
            _edgeDragCrossfadePinSnapshot.Clear();

            void Pin(TimelineClip clip, OverlapEdge pinnedEdge)
            {
                // Every clip considered goes into the snapshot, even when it carries no crossfade
                // on the pinned edge.
                if (!_edgeDragCrossfadePinSnapshot.Contains(clip))
                    _edgeDragCrossfadePinSnapshot.Add(clip);
                // Only a clip whose CrossfadeEdge includes the edge is pinned, and only once per
                // clip.
                if ((clip.CrossfadeEdge & pinnedEdge) == 0) return;
                if (_edgeDragCrossfadePins.Any(p => ReferenceEquals(p.Clip, clip))) return;
                _edgeDragCrossfadePins.Add((clip, pinnedEdge));
            }

            Pin(trimmedClip, edge == TrimEdge.End ? OverlapEdge.End : OverlapEdge.Start);

            // A known plate owner other than the trimmed clip is the partner; otherwise fall back
            // to detection by adjacency.
            if (plateOwner != null && !ReferenceEquals(plateOwner, trimmedClip))
            {
                Pin(plateOwner, PartnerCrossfadeEdge(edge));
            }
            else
            {
                var partner = FindCrossfadePartner(vm, trimmedClip, edge);
                if (partner != null)
                    Pin(partner, PartnerCrossfadeEdge(edge));
            }
            // The pinned edge is ORed into any pin flags the clip already has.
            foreach (var (pinClip, pinEdge) in _edgeDragCrossfadePins)
                pinClip.CrossfadeEdgePinned = pinClip.CrossfadeEdgePinned | pinEdge;
            vm.SetActiveCrossfadePins(_edgeDragCrossfadePins.Select(p => p.Clip));
        }

        /// <summary>
        /// Resets the pinned flag of each pinned clip to None, not just the edge added at drag
        /// start, then clears the active pins on the view model.
        /// </summary>
        private void EndCrossfadeEdgePins()
        {
            foreach (var (pinClip, _) in _edgeDragCrossfadePins)
                pinClip.CrossfadeEdgePinned = OverlapEdge.None;
            _edgeDragCrossfadePins.Clear();
            _edgeDragCrossfadePinSnapshot.Clear();
            (DataContext as TimelineViewModel)?.SetActiveCrossfadePins(Array.Empty<TimelineClip>());
        }

        private void OnClipTrimMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Any slip drag still in progress is rolled back before an edge drag starts.
            CancelSlipDrag();
            if (sender is not FrameworkElement fe || fe.DataContext is not TimelineClip clip) return;
            if (DataContext is not TimelineViewModel vm) return;
            if (e.LeftButton != MouseButtonState.Pressed) return;
            // A locked clip consumes the event, so no drag starts from it.
            if (clip.IsLocked)
            {
                e.Handled = true;
                return;
            }

            // Pause playback before an edge drag; adjustment clips leave it running.
            if (vm.IsPlaying && !clip.IsAdjustmentClip)
                vm.IsPlaying = false;

            vm.SetActiveEditClip(clip);
            // Any tag other than TrimEdgeTag.Start, including a missing tag, means the End edge.
            var edge = fe.Tag?.ToString() == TrimEdgeTag.Start ? TrimEdge.Start : TrimEdge.End;

            // Ctrl+drag on an edge changes the clip's speed instead of trimming it.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
                && clip.CanControlSpeed)
            {
                _edgeDragMode = EdgeDragMode.Speed;
                _edgeDragEdge = edge;
                _edgeDragClip = clip;
                _edgeDragElement = fe;
                _edgeDragStart = e.GetPosition(TimelineRootGrid);
                _edgeDragLastPixels = _edgeDragStart.X;
                Mouse.OverrideCursor = Cursors.SizeWE;
                _speedDragOriginal.Clear();
                // Speed mode records only the handle clip, with its start, duration and speed.
                _speedDragOriginal.Add((clip, clip.StartTime, clip.Duration, clip.Speed));
                // Each move rescales the keys; undo puts them back from this.
                _edgeDragBefore.Clear();
                _edgeDragBefore[clip] = ClipSnapshot.Capture(clip);
            }
            else
            {
                // Normal trim drag.
                _edgeDragMode = EdgeDragMode.Trim;
                _edgeDragEdge = edge;
                _edgeDragClip = clip;
                _edgeDragElement = fe;
                _edgeDragStart = e.GetPosition(TimelineRootGrid);
                _edgeDragLastPixels = _edgeDragStart.X;
                // These originals belong to the handle clip; each grouped peer's own originals are
                // kept in _edgeDragAffected.
                _edgeDragOriginalStart = clip.StartTime;
                _edgeDragOriginalDuration = clip.Duration;
                _edgeDragOriginalSourceStartTime = clip.SourceStartTime;
                // Snapping state from an earlier drag is reset so it cannot bias this one.
                vm.ResetSnapHysteresis();
                BeginCrossfadeEdgePins(vm, clip, edge, null);

                // A trim drags every grouped peer by the same delta, not just the handle owner.
                _edgeDragAffected.Clear();
                if (clip.GroupId != null)
                {
                    var peers = vm.Tracks
                        .SelectMany(t => t.Clips)
                        .Where(other => HasSelectedTrackPeerIdentity(clip, other))
                        .ToList();
                    foreach (var other in peers)
                        _edgeDragAffected.Add((other, other.StartTime, other.Duration, other.SourceStartTime));
                }
                else
                {
                    _edgeDragAffected.Add((clip, clip.StartTime, clip.Duration, clip.SourceStartTime));
                }
                _edgeDragBefore.Clear();
                foreach (var peer in _edgeDragAffected) _edgeDragBefore[peer.Clip] = ClipSnapshot.Capture(peer.Clip);

                // Ripple delete (setting on or Z held): snapshot the downstream clips of the edited
                // clip's own track with their pre-drag starts, ordered by start time.
                _edgeDragRippled.Clear();
                // Only the edited clip's own track is searched, and only when its index is in
                // range.
                if ((vm.IsRippleDeleteEnabled || Keyboard.IsKeyDown(Key.Z))
                    && clip.TrackIndex >= 0 && clip.TrackIndex < vm.Tracks.Count)
                {
                    // The edited clip itself and grouped clips are left out.
                    foreach (var other in vm.Tracks[clip.TrackIndex].Clips
                        .Where(c => c != clip && c.GroupId == null && c.StartTime >= clip.StartTime)
                        .OrderBy(c => c.StartTime)
                        .ToList())
                        _edgeDragRippled.Add((other, other.StartTime));
                }
            }

            // The clip is selected once the drag state is in place, and the drag-in-progress flag
            // is then raised.
            vm.SelectClip(clip);
            vm.IsClipDragInProgress = true;
            _clickedClip = null;

            if (_edgeDragMode != EdgeDragMode.Roll)
            {
                // The trimming flags mark which edge is active on the handle clip and on every
                // clip recorded in the trim and speed lists.
                clip.IsStartEdgeTrimming = edge == TrimEdge.Start;
                clip.IsEndEdgeTrimming = edge == TrimEdge.End;
                foreach (var peer in _edgeDragAffected)
                {
                    peer.Clip.IsStartEdgeTrimming = edge == TrimEdge.Start;
                    peer.Clip.IsEndEdgeTrimming = edge == TrimEdge.End;
                }
                foreach (var peer in _speedDragOriginal)
                {
                    peer.Clip.IsStartEdgeTrimming = edge == TrimEdge.Start;
                    peer.Clip.IsEndEdgeTrimming = edge == TrimEdge.End;
                }
            }

            // Capturing on the handle element keeps move and up events coming after the pointer
            // leaves it.
            fe.CaptureMouse();
            e.Handled = true;
        }

        #endregion
    }
}
