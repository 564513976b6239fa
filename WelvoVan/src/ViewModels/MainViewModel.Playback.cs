/*
 * Drives preview transport and scrubbing: manual playhead moves from the timeline or the preview
 * control, the end of a scrub, play, pause, stop, and a per-frame free-play tick. A manual move
 * while playing first pauses video and audio, then renders the new position. During a timeline
 * scrub, rendering is limited to about one update every 16 ms, with one deferred dispatcher flush,
 * and the move's speed decides how audio scrubs. Play readies the audio mixer and hooks
 * OnFreePlayTick to CompositionTarget.Rendering through EnsurePlaybackEngine. Each tick advances
 * the playhead by wall-clock time times PlaybackSpeed, steers it toward the audio clock when audio
 * plays, and wraps at loop bounds. The handlers share _clipUnderCursor, _loopRangeEntered, the
 * scrub timing fields and the free-play tick fields.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using WelvoVan;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Models;
using WelvoVan.Media;
using WelvoVan.Media.Wpf;
using WelvoVan.NativeCore;
using WelvoVan.Services;
using WelvoVan.Services.AudioEngine;
using WelvoVan.Views;
using Microsoft.Web.WebView2.Wpf;
using System.Windows.Media;
using System.Windows.Threading;

namespace WelvoVan.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Runs on each playhead move from the timeline. It pauses any running playback, publishes the
    /// new position to the preview, sorts the move into fast or slow scrubbing, and renders now or
    /// queues a deferred render.
    /// </summary>
    private void OnTimelinePlayheadMoved(TimeSpan position)
    {
        if (TimelineDebugLogger.Enabled)
        {
            // The previous value is read before it is overwritten, so the logged delta belongs to
            // this move. A negative previous value logs a delta of 0.
            var previousPlayhead = _lastLoggedPlayheadSeconds;
            var userScrub = Preview.IsUserScrubPending;
            _lastLoggedPlayheadSeconds = position.TotalSeconds;
            var hasAnyTrackVisual = Timeline.Tracks.Any(static t => t.IsInPreviewStack);
            TimelineDebugLogger.Log(
                "PLAYHEAD",
                $"{(userScrub ? "SCRUB" : "MOVE")}: {previousPlayhead:F3} -> {position.TotalSeconds:F3}s; delta={(previousPlayhead >= 0 ? (position.TotalSeconds - previousPlayhead) * 1000 : 0):F2}ms; previewPlaying={Preview.IsPlaying}; anyTrackVisual={hasAnyTrackVisual}");
            TimelineDebugLogger.Log("PREVIEW-DIAG", PreviewDiagnostics.DescribePlayhead(this, position));
        }

        // Moving the playhead during playback counts as a manual seek. The free-play loop,
        // secondary layers and both play flags are cleared, and audio is paused and seeked to the
        // new position.
        if (Preview.IsPlaying || Timeline.IsPlaying)
        {
            StopFreePlay();
            ClearSecondaryLayers();
            Timeline.IsPlaying = false;
            Preview.IsPlaying = false;
            _clipUnderCursor = null;
            _audioMixerEngine?.Pause();
            _audioMixerEngine?.Seek(position.TotalSeconds);
            Services.AppLogger.LogInfo("TIMELINE|AUTO-PAUSE", $"Timeline moved during playback; paused and moved playhead to {Timecode.FromTimeSpan(position)} ({position.TotalMilliseconds:F1}ms).");
        }

        // This is cleared in both branches, so the next preview update looks up the clip under the
        // cursor again.
        _clipUnderCursor = null;

        // _loopRangeEntered is true only when the new position lies in [LoopIn, LoopOut). With a
        // loop of 10–20 s and a move to 5 s it is false, and the tick sets it only once playback
        // reaches 10 s.
        if (Preview.IsLooping && Timeline.HasLoopRegion && Timeline.LoopOutPosition > Timeline.LoopInPosition)
        {
            _loopRangeEntered = position >= Timeline.LoopInPosition && position < Timeline.LoopOutPosition;
        }
        else
        {
            _loopRangeEntered = false;
        }

        var hasVisualNow = Timeline.Tracks.Any(static t => t.IsInPreviewStack);
        // The pending-scrub flag stays set until scrub end, a preview seek, play, pause or stop
        // clears it.
        Preview.IsUserScrubPending = true;
        Preview.HasActiveVisual = hasVisualNow;
        Preview.CurrentTime = position;
        _pendingPreviewPosition = position;

        if (Inspector != null && !Inspector.IsSliderDragging)
        {
            Inspector.OnTimelinePlayheadMoved();
        }

        // This is the wall-clock gap since the previous move, taken from Stopwatch ticks. After a
        // reset (_lastScrubTicks of 0) a gap of 0.1 s is assumed.
        var nowTicks = Stopwatch.GetTimestamp();
        var deltaSeconds = _lastScrubTicks > 0
            ? (nowTicks - _lastScrubTicks) / (double)Stopwatch.Frequency
            : 0.1;
        _lastScrubTicks = nowTicks;

        var distanceSeconds = Math.Abs((position - _lastScrubPosition).TotalSeconds);
        _lastScrubPosition = position;

        // Velocity is timeline seconds moved per wall second. Gaps of 5 ms or less give 0, so a
        // near-zero divisor can't inflate it. For example, 0.2 s moved in 0.05 s gives 4.
        var velocity = deltaSeconds > 0.005 ? distanceSeconds / deltaSeconds : 0;
        // Audio scrubbing counts as enabled when no settings are available.
        var audioScrubEnabled = _settingsService?.CurrentSettings?.EnableAudioScrubbing ?? true;
        bool isFastScrub;
        // With audio scrubbing off, every move counts as fast, so the slow snapshot-and-scrub path
        // at the end never runs.
        if (!audioScrubEnabled)
        {
            isFastScrub = true;
        }
        else if (deltaSeconds < 0.25)
        {
            // Moves less than 0.25 s apart smooth the velocity as 30% old plus 70% new. An old
            // value of 1.0 and a new one of 4.0 give 3.1, which is above 2.5, so the move is fast.
            // A jump over 0.4 s is fast at any velocity.
            _scrubVelocity = _scrubVelocity * 0.3 + velocity * 0.7;
            isFastScrub = _scrubVelocity > 2.5 || distanceSeconds > 0.4;
        }
        else
        {
            // After a gap of 0.25 s or more, smoothing restarts from the raw velocity and only the
            // jump size decides; for example, a 0.5 s jump is fast.
            _scrubVelocity = velocity;
            isFastScrub = distanceSeconds > 0.4;
        }

        _isFastScrubbing = isFastScrub;
        if (isFastScrub)
        {
            // Fast scrubs send the audio position at once, before any throttling, so audio follows
            // even when rendering is deferred.
            _audioMixerEngine?.ScrubAudio(position.TotalSeconds, isFastSeeking: true);
        }

        // _previewFlushQueued means a deferred flush is already queued. Later moves only update the state above
        // and let that flush render.
        var now = DateTime.UtcNow;
        if (_previewFlushQueued)
        {
            return;
        }

        // A move within 16 ms of the last direct render is not rendered here. One flush is queued
        // at Input priority, and the flag blocks further queueing; OnTimelineScrubEnded resets it.
        if ((now - _lastScrubPreviewTime).TotalMilliseconds < 16)
        {
            _previewFlushQueued = true;
            _ = Application.Current?.Dispatcher?.BeginInvoke(() => FlushUpdatePreviewAsync(), DispatcherPriority.Input);
            return;
        }

        // The timestamp advances only on a direct render, so the 16 ms window is measured from the
        // last frame actually drawn.
        _lastScrubPreviewTime = now;

        UpdatePreviewForPlayhead(position, targetChanged: false);

        // Only slow scrubs with scrubbing enabled push a fresh audio snapshot and scrub audio in
        // normal mode; fast scrubs were already sent above.
        if (!isFastScrub && audioScrubEnabled)
        {
            PushAudioSnapshot(position, true);
            _audioMixerEngine?.ScrubAudio(position.TotalSeconds, isFastSeeking: false);
        }
    }

    /// <summary>
    /// Resets all scrub timing state. MinValue lets the next move render at once, and zero ticks
    /// make the next move assume a 0.1 s gap.
    /// </summary>
    private void OnTimelineScrubEnded()
    {
        _previewFlushQueued = false;
        _lastScrubPreviewTime = DateTime.MinValue;
        _lastScrubTicks = 0L;
        _scrubVelocity = 0d;
        _isFastScrubbing = false;
        Preview.IsUserScrubPending = false;
        _audioMixerEngine?.EndScrub();

        if (TimelineDebugLogger.Enabled)
        {
            TimelineDebugLogger.Log("SCRUB-END", $"Playhead={Timeline.PlayheadPosition.TotalSeconds:F3}s; hasVisual={Preview.HasActiveVisual}; native={Preview.NativeEngineEngaged}");
        }

        // A final render and audio seek at the settled playhead are needed because the last
        // throttled move may never have been drawn.
        UpdatePreviewForPlayhead(Timeline.PlayheadPosition, targetChanged: false);
        _audioMixerEngine?.Seek(Timeline.PlayheadPosition.TotalSeconds);
        Preview.RaiseScrubEnded();
        if (TimelineDebugLogger.Enabled)
        {
            TimelineDebugLogger.Log("SCRUB-END", $"Post-settle: hasVisual={Preview.HasActiveVisual}; comp={PreviewDiagnostics.DescribeComposition(Preview)}");
        }
    }

    /// <summary>
    /// A seek from the preview control pauses the same way as a timeline move. It then pushes the
    /// position into the timeline and renders at once, without the scrub throttle.
    /// </summary>
    private void OnPreviewSeekRequested(TimeSpan position)
    {
        if (TimelineDebugLogger.Enabled)
        {
            TimelineDebugLogger.Log("SEEK-REQ", $"pos={position.TotalSeconds:F3}s; previewPlaying={Preview.IsPlaying}; timelinePlaying={Timeline.IsPlaying}; userScrub={Preview.IsUserScrubPending}; hasVisual={Preview.HasActiveVisual}; native={Preview.NativeEngineEngaged}");
        }

        if (Preview.IsPlaying || Timeline.IsPlaying)
        {
            StopFreePlay();
            ClearSecondaryLayers();
            Timeline.IsPlaying = false;
            Preview.IsPlaying = false;
            _audioMixerEngine?.Pause();
            _audioMixerEngine?.Seek(position.TotalSeconds);

            Services.AppLogger.LogInfo("PREVIEW|AUTO-PAUSE", $"Preview control moved during playback; paused and moved playhead to {Timecode.FromTimeSpan(position)} ({position.TotalMilliseconds:F1}ms).");
        }
        else
        {
            // When nothing is playing, only the audio position follows the seek.
            _audioMixerEngine?.Seek(position.TotalSeconds);
        }

        _clipUnderCursor = null;
        Preview.IsUserScrubPending = false;
        Timeline.SetPlayhead(position);
        Services.AppLogger.LogInfo("PREVIEW|POSITION", $"Playhead set to {Timecode.FromTimeSpan(position)} ({position.TotalMilliseconds:F1}ms) from preview control.");
        UpdatePreviewForPlayhead(position, targetChanged: false);
    }

    /// <summary>
    /// Only Timeline.IsPlaying is set here. EnsurePlaybackEngine at the end starts the free-play
    /// loop only if Preview.IsPlaying is already true by then, and otherwise stops it.
    /// </summary>
    private void OnPlayRequested()
    {
        Timeline.IsPlaying = true;
        _clipUnderCursor = null;
        // MinValue cannot equal any real playhead position.
        _lastPreviewPosition = TimeSpan.MinValue;
        Preview.IsUserScrubPending = false;

        
        // This is the same loop-entry rule as for a manual move, applied to the playhead where
        // play starts.
        if (Preview.IsLooping && Timeline.HasLoopRegion && Timeline.LoopOutPosition > Timeline.LoopInPosition)
        {
        _loopRangeEntered = Timeline.PlayheadPosition >= Timeline.LoopInPosition && Timeline.PlayheadPosition < Timeline.LoopOutPosition;
        }
        else
        {
        _loopRangeEntered = false;
        }

        Services.AppLogger.LogInfo("PREVIEW|PLAY", $"Preview play requested at {Timecode.FromTimeSpan(Timeline.PlayheadPosition)} ({Timeline.PlayheadPosition.TotalMilliseconds:F1}ms), fps={ProjectFps}.");
        // The mixer gets the current flattened audio clips before its seek and play, so audio
        // starts at the playhead with the current clip set.
        _audioMixerEngine?.UpdateSnapshot(Timeline.PlayheadPosition, GetFlattenedAudioClips());
        _audioMixerEngine?.Seek(Timeline.PlayheadPosition.TotalSeconds);
        _audioMixerEngine?.Play();
        Preview.IsUserScrubPending = false;

        // Every image clip on every track is preloaded from its resolved preview source. The calls
        // are not awaited, so play is not held up.
        foreach (var clip in Timeline.Tracks.SelectMany(static t => t.Clips))
        {
            if (clip.MediaItem?.Type == MediaType.Image && !string.IsNullOrEmpty(clip.MediaItem.FilePath))
            {
                PreloadImageAsync(ResolveImagePreviewSource(clip.MediaItem), null);
            }
        }
        UpdatePreviewForPlayhead(Timeline.PlayheadPosition, targetChanged: true);
        // The first tick after play then advances exactly one frame instead of the wall time since
        // the last tick.
        _advanceOneFrameOnNextTick = true;

        EnsurePlaybackEngine();
    }

    private void OnPauseRequested()
    {
        StopFreePlay();
        ClearSecondaryLayers();
        Timeline.IsPlaying = false;
        Preview.IsPlaying = false;
        _clipUnderCursor = null;
        Services.AppLogger.LogInfo("PREVIEW|PAUSE", $"Preview paused at {Timecode.FromTimeSpan(Timeline.PlayheadPosition)} ({Timeline.PlayheadPosition.TotalMilliseconds:F1}ms).");
        // Pausing keeps the playhead and renders a still at it. Audio is paused and seeked to the
        // same point, so a resume starts aligned.
        UpdatePreviewForPlayhead(Timeline.PlayheadPosition, targetChanged: false);
        _audioMixerEngine?.Pause();
        _audioMixerEngine?.Seek(Timeline.PlayheadPosition.TotalSeconds);
        Preview.IsUserScrubPending = false;
    }

    private void OnStopRequested()
    {
        StopFreePlay();
        ClearSecondaryLayers();
        Timeline.IsPlaying = false;
        Preview.IsPlaying = false;
        _clipUnderCursor = null;
        Preview.IsUserScrubPending = false;
        // Every secondary-layer active flag is cleared, including those not listed in _secondaryLayerIndices.
        Array.Clear(_lastLayerSignatureValid, 0, _lastLayerSignatureValid.Length);
        Services.AppLogger.LogInfo("PREVIEW|STOP", $"Preview stopped at {Timecode.FromTimeSpan(Timeline.PlayheadPosition)} ({Timeline.PlayheadPosition.TotalMilliseconds:F1}ms); reset to 00:00:00:00.");
        // The position is logged before it is reset to zero here.
        Timeline.SetPlayhead(TimeSpan.Zero, true);
        UpdatePreviewForPlayhead(TimeSpan.Zero, targetChanged: false);
        _audioMixerEngine?.Stop();
    }

    /// <summary>
    /// Resets each visual layer listed in _secondaryLayerIndices and marks its cached signature
    /// invalid.
    /// </summary>
    private void ClearSecondaryLayers()
    {
        if (Preview == null) return;
        // Indices out of range of VisualLayers or _lastLayerSignatureValid are skipped. _secondaryLayerIndices is emptied either way.
        foreach (var layerIndex in _secondaryLayerIndices)
        {
            if (layerIndex >= 0 && layerIndex < Preview.VisualLayers.Count)
            {
                Preview.VisualLayers[layerIndex].Reset();
                if (layerIndex < _lastLayerSignatureValid.Length)
                {
                    _lastLayerSignatureValid[layerIndex] = false;
                }
            }
        }
        _secondaryLayerIndices.Clear();
    }

    /// <summary>
    /// True only for a clip under the cursor that is not a graphic, has a media item that is not an
    /// image, and spans the playhead in [StartTime, EndTime).
    /// </summary>
    private bool IsActiveVideoClipUnderCursor()
    {
        if (_clipUnderCursor == null || _clipUnderCursor.IsGraphic || _clipUnderCursor.MediaItem == null || _clipUnderCursor.MediaItem.Type == Models.MediaType.Image)
        {
            return false;
        }

        var pos = Timeline.PlayheadPosition;
        return pos >= _clipUnderCursor.StartTime && pos < _clipUnderCursor.EndTime;
    }

    private void StartFreePlay()
    {
        _lastFreePlayTicks = Stopwatch.GetTimestamp();
        _advanceOneFrameOnNextTick = true;
        // Removing the handler before adding it keeps a single subscription, so repeated starts
        // never run two ticks per frame.
        CompositionTarget.Rendering -= OnFreePlayRendering;
        CompositionTarget.Rendering += OnFreePlayRendering;
    }

    private void StopFreePlay()
    {
        // Zeroing _lastFreePlayTicks makes the first tick after a restart use one frame interval
        // as its elapsed time.
        CompositionTarget.Rendering -= OnFreePlayRendering;
        _lastFreePlayTicks = 0L;
        hge = -1L;
        if (_playbackAdvanceTimer != null && _playbackAdvanceTimer.IsEnabled)
        {
            _playbackAdvanceTimer.Stop();
        }
    }

    private void OnFreePlayRendering(object? sender, EventArgs e)
    {
        OnFreePlayTick(sender, e);
    }

    private void EnsurePlaybackEngine()
    {
        if (!Preview.IsPlaying)
        {
            StopFreePlay();
            return;
        }

        StartFreePlay();
    }

    /// <summary>
    /// Walks the tracks in collection order and skips muted ones. It returns the speed of the first
    /// visible visual clip at pos, or 1.0 when that speed is not positive or no such clip exists.
    /// </summary>
    private double GetEffectivePlaybackSpeedAt(TimeSpan pos)
    {
        for (int i = 0; i < Timeline.Tracks.Count; i++)
        {
            var track = Timeline.Tracks[i];
            if (track.IsMuted)
            {
                continue;
            }

            var clip = VisibleClipAt(track, pos);
            if (clip != null && clip.IsVisibleVisual)
            {
                return clip.Speed > 0 ? clip.Speed : 1.0;
            }
        }

        return 1.0;
    }

    /// <summary>
    /// Called once per rendered frame while free play is hooked. It computes the next playhead from
    /// elapsed time, audio drift and loop rules, then publishes it and renders the preview.
    /// </summary>
    private void OnFreePlayTick(object? sender, EventArgs e)
    {
        if (!Preview.IsPlaying)
        {
            StopFreePlay();
            return;
        }

        // Falls back to 25 fps when ProjectFps is not positive.
        var fps = ProjectFps > 0 ? ProjectFps : 25.0;
        var nowTicks = Stopwatch.GetTimestamp();
        var elapsedSeconds = _lastFreePlayTicks > 0
            ? (nowTicks - _lastFreePlayTicks) / (double)Stopwatch.Frequency
            : 1.0 / fps;
        _lastFreePlayTicks = nowTicks;

        var delta = TimeSpan.FromSeconds(elapsedSeconds);

        // The first tick after a start is forced to exactly one frame, for example 40 ms at 25
        // fps.
        if (_advanceOneFrameOnNextTick)
        {
            _advanceOneFrameOnNextTick = false;
            var frameInterval = TimeSpan.FromSeconds(1.0 / fps);
            delta = frameInterval;
        }
        else if (delta > TimeSpan.FromMilliseconds(80))
        {
            // Gaps over 80 ms are capped at 250 ms: a 1 s stall advances only 250 ms, while a 120
            // ms gap is kept as it is.
            delta = TimeSpan.FromMilliseconds(Math.Min(delta.TotalMilliseconds, 250));
        }

        // The playhead moves in timeline time at the global PlaybackSpeed, as the audio clock
        // does. A clip's own speed is already in its Duration and its source offsets.
        double deltaAdvanceSeconds = delta.TotalSeconds * PlaybackSpeed;

        TimeSpan nextPosition;

        // While audio plays, the audio clock leads. Drift is the audio position minus where the
        // playhead would land without any correction.
        if (_audioMixerEngine?.IsAudioPlaying == true)
        {
            double audioPlaybackSeconds = _audioMixerEngine.GetPlaybackPositionSeconds();
            double currentSeconds = Timeline.PlayheadPosition.TotalSeconds;
            double idealNextSeconds = currentSeconds + deltaAdvanceSeconds;
            double driftSeconds = audioPlaybackSeconds - idealNextSeconds;

            const double deadbandSeconds = 0.04;
            const double maxRateCorrection = 0.05;
            const double reseekThresholdSeconds = 0.35;

            if (driftSeconds > reseekThresholdSeconds)
            {
                // When audio is more than 0.35 s ahead, the playhead jumps to the audio position,
                // but Max keeps it from going backwards.
                nextPosition = TimeSpan.FromSeconds(Math.Max(currentSeconds, audioPlaybackSeconds));
            }
            else if (driftSeconds < -reseekThresholdSeconds)
            {
                // When audio is more than 0.35 s behind, audio is reseeked to the ideal position
                // and the playhead advances normally.
                _audioMixerEngine.Seek(idealNextSeconds);
                nextPosition = Timeline.PlayheadPosition + TimeSpan.FromSeconds(deltaAdvanceSeconds);
            }
            else if (Math.Abs(driftSeconds) <= deadbandSeconds)
            {
                nextPosition = Timeline.PlayheadPosition + TimeSpan.FromSeconds(deltaAdvanceSeconds);
            }
            else
            {
                // Drift between 40 and 350 ms nudges the rate by a quarter of the drift beyond the
                // 40 ms deadband, clamped to ±5%. For example, +0.12 s gives 0.08, a factor of
                // 1.02, and a 40 ms frame becomes 40.8 ms. The advance never falls below 0.1 ms.
                double correctionSeconds = driftSeconds > 0
                    ? driftSeconds - deadbandSeconds
                    : driftSeconds + deadbandSeconds;
                double rateFactor = 1.0 + Math.Clamp(
                    correctionSeconds * 0.25,
                    -maxRateCorrection,
                    maxRateCorrection);
                nextPosition = Timeline.PlayheadPosition + TimeSpan.FromSeconds(
                    Math.Max(0.0001, deltaAdvanceSeconds * rateFactor));
            }
        }
        else
        {
            nextPosition = Timeline.PlayheadPosition + TimeSpan.FromSeconds(deltaAdvanceSeconds);
        }

        // Don't let the playhead regress during forward playback.  A clock-driven
        // correction can occasionally produce a position that's *behind* the
        // already-published playhead, which makes the preview briefly appear to
        // flash back and forth.  Snap forward to no-op instead.
        if (PlaybackSpeed > 0 && nextPosition < Timeline.PlayheadPosition)
        {
            nextPosition = Timeline.PlayheadPosition;
        }

        // Loop logic (single loop range or full-timeline loop)
        if (Preview.IsLooping && Timeline.HasLoopRegion && Timeline.LoopOutPosition > Timeline.LoopInPosition)
        {
            // Loop in and out points explicitly defined
            if (!_loopRangeEntered && nextPosition >= Timeline.LoopInPosition && nextPosition < Timeline.LoopOutPosition)
            {
                // Entry is recorded only when a position lands inside the range. Playback that
                // starts past LoopOut never enters it, so it does not wrap there.
                _loopRangeEntered = true;
            }

            if (_loopRangeEntered && nextPosition >= Timeline.LoopOutPosition)
            {
                // Wrapping sets LoopIn on the timeline, the preview and the audio, and forces a
                // re-render. The early return skips duration growth and telemetry for this tick.
                nextPosition = Timeline.LoopInPosition;
                Timeline.SetPlayhead(nextPosition, notify: false);
                Preview.CurrentTime = nextPosition;
                _audioMixerEngine?.Seek(nextPosition.TotalSeconds);
                UpdatePreviewForPlayhead(nextPosition, targetChanged: true);
                return;
            }
        }
        else if (Preview.IsLooping)
        {
            // Full timeline loop (loop is enabled but no explicit loop in/out markers set)
            var timelineEndTime = Timeline.Tracks
                .SelectMany(t => t.Clips)
                .Select(c => c?.EndTime ?? TimeSpan.Zero)
                .DefaultIfEmpty(TimeSpan.Zero)
                .Max();

            var effectiveEnd = timelineEndTime > TimeSpan.Zero ? timelineEndTime : Timeline.TimelineDuration;
            if (nextPosition >= effectiveEnd && effectiveEnd > TimeSpan.Zero)
            {
                nextPosition = TimeSpan.Zero;
                Timeline.SetPlayhead(nextPosition, notify: false);
                Preview.CurrentTime = nextPosition;
                _audioMixerEngine?.Seek(nextPosition.TotalSeconds);
                UpdatePreviewForPlayhead(nextPosition, targetChanged: true);
                return;
            }
        }
        // Within 5 s of the duration, the duration grows to the position plus two minutes. At a
        // duration of 60 s and a position of 55.5 s, it becomes 175.5 s.
        if (nextPosition >= Timeline.TimelineDuration - TimeSpan.FromSeconds(5))
        {
            Timeline.TimelineDuration = nextPosition + TimeSpan.FromMinutes(2);
        }

        // The regression guard above applies only to positive speeds, so a non-positive
        // PlaybackSpeed can bring the position below zero; it is clamped here.
        if (nextPosition < TimeSpan.Zero)
        {
            nextPosition = TimeSpan.Zero;
        }

        // Capture audio drift and the active clock for telemetry display.
        if (_audioMixerEngine?.IsAudioPlaying == true)
        {
            // Drift is measured against the playhead before this tick's SetPlayhead and reported
            // in milliseconds.
            var audioPlaybackSeconds = _audioMixerEngine.GetPlaybackPositionSeconds();
            var driftMs = (audioPlaybackSeconds - Timeline.PlayheadPosition.TotalSeconds) * 1000.0;
            PreviewTelemetry.Instance.UpdateDrift(driftMs);
            PreviewTelemetry.Instance.UpdateClockMaster("Audio");
        }
        else
        {
            PreviewTelemetry.Instance.UpdateDrift(0.0);
            PreviewTelemetry.Instance.UpdateClockMaster("Video");
        }

        Timeline.SetPlayhead(nextPosition, notify: false);
        Preview.CurrentTime = nextPosition;
        // The timeline keeps the playing playhead in the middle of its view when the preference asks.
        if (Timeline.FollowPlayheadWhilePlaying)
        {
            Timeline.ScrollPlayheadIntoView();
        }

        LogPlaybackDeepTick(nextPosition, "TICK-FREE", delta.TotalMilliseconds);

        // The inspector is refreshed per tick only while one of its playhead-synced or animate
        // options is on.
        if (Inspector != null && (Inspector.IsTransformSyncPlayhead || Inspector.IsCropSyncPlayhead || Inspector.Is3DAnimateChecked || Inspector.IsBasicAnimateChecked))
        {
            Inspector.OnTimelinePlayheadMoved();
        }

        UpdatePreviewForPlayhead(nextPosition, targetChanged: false, true);
    }

    /// <summary>
    /// Builds a one-line log description of a clip, with fields joined by '|': the first 8 hex
    /// digits of the Id, the name cut to 14 characters, the kind, the file name, optional tags,
    /// start, end and source start in ms, the z-index, and the source offset at the playhead. A
    /// null clip gives "none".
    /// </summary>
    private static string DeepClipDesc(TimelineClip? clip, TimeSpan playhead)
    {
        if (clip == null)
        {
            return "none";
        }

        // IsGraphic wins over the media type. A clip with no media item, or with a type other than
        // video or image, is "unknown".
        string kind = clip.IsGraphic
            ? "graphic"
            : clip.MediaItem == null
                ? "unknown"
                : clip.MediaItem.Type switch
                {
                    MediaType.Video => "video",
                    MediaType.Image => "image",
                    _ => "unknown"
                };
        var name = clip.Name.Length > 14 ? clip.Name.Substring(0, 14) : clip.Name;
        // Compact attribute tags: mute / rev / speed; speed omits the default 1.0x.
        var attrs = (clip.IsVideoMuted ? "/mute" : string.Empty)
            + (clip.IsReversed ? "/rev" : string.Empty)
            + (clip.Speed != 1.0 ? $"/{clip.Speed:F2}x" : string.Empty);
        // Any clip without a media item is labelled "graphic" here, even when IsGraphic is false.
        var file = clip.MediaItem != null ? System.IO.Path.GetFileName(clip.MediaItem.FilePath ?? string.Empty) : "graphic";
        return $"{clip.Id.ToString("N").Substring(0, 8)}|{name}|{kind}|{file}" + (attrs.Length > 0 ? "|" + attrs : string.Empty) + $"|s={clip.StartTime.TotalMilliseconds:F0}|e={clip.EndTime.TotalMilliseconds:F0}|ss={clip.SourceStartTime.TotalMilliseconds:F0}|z={clip.ZIndex}|srcOff={clip.GetSourceOffset(playhead).TotalMilliseconds:F0}";
    }
}
