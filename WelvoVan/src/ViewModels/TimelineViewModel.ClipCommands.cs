/*
 * Holds the clip-level timeline commands: splitting a VA clip's audio into a linked duplicate,
 * toggling audio and video mute, resetting transforms, adding and removing fades, showing clip
 * properties, and changing speed with ripple. Most commands get their clips from
 * ResolveTargetClips, record an undo action through UndoRedoService, change the clips, log, and
 * then call NotifyClipModified so views refresh. Recording uses a null-conditional call, so with
 * no UndoRedoService the edits still happen but cannot be undone. DetachAudio and
 * OpenSpeedControlDialog record after they change the clips, because their undo data depends on
 * what the change produced.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;

namespace WelvoVan.ViewModels;

public partial class TimelineViewModel : ObservableObject
{
    /// <summary>
    /// Gives each chosen VA clip an audio-only duplicate on the track below it. The source becomes
    /// video-only, and both clips share a new group id and group color.
    /// </summary>
    [RelayCommand]
    public void DetachAudio(TimelineClip? clip)
    {
        var target = clip ?? SelectedClip;
        // Selected VA clips on every track take priority. The clicked clip, or SelectedClip, is
        // used only when no VA clip is selected.
        var requested = Tracks.SelectMany(t => t.Clips).Where(c => c.IsSelected && c.IsVAClip).ToList();
        if (requested.Count == 0 && target != null && target.IsVAClip) requested.Add(target);
        // Expanding to group members can pull in non-VA clips, so the list is filtered to VA clips
        // again.
        if (requested.Count > 0) requested = ExpandToGroupMembers(requested).Where(c => c.IsVAClip).ToList();
        if (requested.Count == 0)
        {
            AppLogger.LogWarning("Không có VA clip nào được chọn để tách Audio", "FLEX.Timeline.DetachAudio");
            return;
        }
        // Sources are handled from the highest track down. A track inserted below one source then
        // only shifts tracks above the sources still waiting, so their indices stay valid.
        var ordered = requested.OrderByDescending(c => c.TrackIndex).ToList();
        var newClips = new List<TimelineClip>();
        var entries = new List<WelvoVan.Services.DetachedAudioEntry>();

        foreach (var source in ordered)
        {
            var sourceTrackIndex = source.TrackIndex;
            // A stale TrackIndex falls back to the track that actually holds the clip. If no track
            // holds it, IndexOf(null) gives -1, which becomes track 0.
            if (sourceTrackIndex < 0 || sourceTrackIndex >= Tracks.Count)
            {
                sourceTrackIndex = Tracks.IndexOf(Tracks.FirstOrDefault(t => t.Clips.Contains(source)));
                if (sourceTrackIndex < 0) sourceTrackIndex = 0;
            }

            TimelineLayer? targetTrack = null;
            TimelineLayer? createdTrack = null;
            int createdTrackIndex = -1;
            int audioTrackIndex = sourceTrackIndex + 1;
            // The next track is reused only if it is unlocked and has no clip overlapping the
            // source's time span. Otherwise a new track is created.
            if (audioTrackIndex < Tracks.Count)
            {
                var next = Tracks[audioTrackIndex];
                if (!next.IsLocked && !next.Clips.Any(c => c.IntersectsWith(source.StartTime, source.EndTime))) targetTrack = next;
            }
            if (targetTrack == null)
            {
                var insertIndex = sourceTrackIndex + 1;
                targetTrack = CreateTrack();
                createdTrack = targetTrack;
                createdTrackIndex = insertIndex;
                // The clamp keeps the index within 0..Count, which Insert accepts. For example, a
                // source on track 3 of 4 inserts at 4, which appends the new track.
                Tracks.Insert(Math.Clamp(insertIndex, 0, Tracks.Count), targetTrack);
                // Reindexing must run before the duplicate reads targetTrack.TrackIndex, or the
                // clip and the undo entry would get the new track's old index.
                ReindexAndRenameTracks();
                AppLogger.LogInfo("Tạo track mới '" + targetTrack.Name + "' ngay dưới track VA để chứa audio tách", "FLEX.Timeline.DetachAudio");
            }

            // The duplicate copies timing, transform, audio and fade settings from the source.
            // GraphicData is cloned, so edits to one clip's graphic do not reach the other.
            var duplicate = new TimelineClip
            {
                MediaItem = source.MediaItem, TrackIndex = targetTrack.TrackIndex, StartTime = source.StartTime,
                Duration = source.Duration, SourceStartTime = source.SourceStartTime, Name = source.Name,
                ColorHex = source.ColorHex, IsSplitHead = source.IsSplitHead, IsSplitTail = source.IsSplitTail,
                PositionX = source.PositionX, PositionY = source.PositionY, Scale = source.Scale,
                Rotation = source.Rotation, RotationX = source.RotationX, RotationY = source.RotationY,
                RotationZ = source.RotationZ, ScaleZ = source.ScaleZ, IsFlippedHorizontally = source.IsFlippedHorizontally,
                IsFlippedVertically = source.IsFlippedVertically, Opacity = source.Opacity, Speed = source.Speed,
                IsReversed = source.IsReversed, Volume = source.Volume, Pan = source.Pan,
                FadeInDuration = source.FadeInDuration, FadeOutDuration = source.FadeOutDuration,
                Filter = source.Filter, GraphicData = source.GraphicData?.Clone(), IsVideoMuted = true,
                IsAudioMuted = false, ZIndex = source.ZIndex
            };
            // The source's previous mute flags, group id and group color are saved for the undo
            // entry before they are overwritten.
            var oldSourceAudioMuted = source.IsAudioMuted; var oldSourceVideoMuted = source.IsVideoMuted;
            var oldSourceGroupId = source.GroupId; source.IsAudioMuted = true; source.IsVideoMuted = false;
            duplicate.IsVideoMuted = true; duplicate.IsAudioMuted = false;
            // A fresh group id ties the video half and the audio half together, so later group
            // expansion treats them as one unit.
            var detachGroupId = Guid.NewGuid(); source.GroupId = detachGroupId; duplicate.GroupId = detachGroupId;
            var newGroupColor = AutoGroupColors.Next(); var oldSourceGroupColor = source.Space3DGroupColor;
            source.Space3DGroupColor = newGroupColor; duplicate.Space3DGroupColor = newGroupColor;
            targetTrack.Clips.Add(duplicate);
            newClips.Add(duplicate);
            // CreatedTrack stays null and CreatedTrackIndex stays -1 when an existing track was
            // reused. This tells the undo action whether it must also remove a track.
            entries.Add(new WelvoVan.Services.DetachedAudioEntry
            {
                SourceClip = source, DuplicateClip = duplicate, TargetTrackIndex = targetTrack.TrackIndex,
                OldSourceAudioMuted = oldSourceAudioMuted, OldSourceVideoMuted = oldSourceVideoMuted,
                OldSourceGroupId = oldSourceGroupId, OldSourceGroupColor = oldSourceGroupColor,
                CreatedTrack = createdTrack, CreatedTrackIndex = createdTrackIndex
            });
            AppLogger.LogInfo($"Đã tách audio của clip '{source.Name}' sang track mới '{targetTrack.Name}'. Cả hai clip thuộc GroupId={detachGroupId}", "FLEX.Timeline.DetachAudio");
        }
        // Recorded after all sources are processed, so a single undo step reverts the whole
        // detach.
        if (entries.Count > 0) UndoRedoService?.Record(new WelvoVan.Services.DetachAudioAction(this, entries));
        UpdateTimelineDuration();
        NotifyClipModified();
    }

    [RelayCommand]
    public void ToggleAudioMute(TimelineClip? clip)
    {
        var targets = ResolveTargetClips(clip);
        if (targets.Count == 0) return;

        // The new state is the inverse of the first target's state and is applied to all targets.
        // A mixed selection therefore becomes uniform: if the first clip is muted and the second
        // is not, both end up unmuted.
        bool newValue = !targets[0].IsAudioMuted;
        // Recorded before the loop sets the flag. The callback lets undo and redo refresh the
        // views as well.
        UndoRedoService?.Record(new WelvoVan.Services.ToggleClipMuteAction(targets, isVideo: false, newValue, () => NotifyClipModified()));

        foreach (var t in targets) t.IsAudioMuted = newValue;
        string prefix = "[ClipMute] ";

        string detail = targets.Count <= 1
            ? $"IsAudioMuted={newValue} cho clip '{targets[0].Name}'"
            : $"IsAudioMuted={newValue} cho {targets.Count} clip";
        AppLogger.LogInfo(prefix + detail + " (âm thanh video)", "FLEX.Timeline.ClipMute");
        NotifyClipModified();
    }

    [RelayCommand]
    public void ToggleVideoMute(TimelineClip? clip)
    {
        var targets = ResolveTargetClips(clip);
        if (targets.Count == 0) return;

        // Same rule as for audio: the first target's IsVideoMuted decides the value for every
        // target.
        bool newValue = !targets[0].IsVideoMuted;
        UndoRedoService?.Record(new WelvoVan.Services.ToggleClipMuteAction(targets, isVideo: true, newValue, () => NotifyClipModified()));

        foreach (var t in targets) t.IsVideoMuted = newValue;
        string prefix = "[ClipMute] ";

        string detail = targets.Count <= 1
            ? $"IsVideoMuted={newValue} cho clip '{targets[0].Name}'"
            : $"IsVideoMuted={newValue} cho {targets.Count} clip";
        AppLogger.LogInfo(prefix + detail + " (hình ảnh video)", "FLEX.Timeline.ClipMute");
        NotifyClipModified();
    }

    [RelayCommand]
    public void ResetSelectedTransform(TimelineClip? clip)
    {
        var targets = ResolveTargetClips(clip);
        if (targets.Count == 0) return;

        // The action is recorded before ResetTransforms changes the clips. The log text says this
        // also resets the filter.
        UndoRedoService?.Record(new WelvoVan.Services.ResetClipTransformAction(targets, () => NotifyClipModified()));
        foreach (var t in targets) t.ResetTransforms();

        AppLogger.LogInfo($"Đã đặt lại toàn bộ Transform và Filter của {targets.Count} clip 3D", "FLEX.3D.Timeline");
        NotifyClipModified();
    }

    [RelayCommand]
    public void RemoveFadeIn(TimelineClip? clip)
    {
        var targets = ResolveTargetClips(clip);
        if (targets.Count == 0) return;

        // Removing a fade sets the duration to zero rather than changing a flag.
        UndoRedoService?.Record(new WelvoVan.Services.RemoveFadeAction(targets, isFadeIn: true));

        foreach (var t in targets) t.FadeInDuration = TimeSpan.Zero;

        AppLogger.LogInfo($"Đã bỏ Fade In của {targets.Count} clip", "FLEX.Timeline.Fade");
        NotifyClipModified();
    }

    [RelayCommand]
    public void AddFadeIn(TimelineClip? clip)
    {
        var targets = ResolveTargetClips(clip);
        if (targets.Count == 0) return;

        UndoRedoService?.Record(new WelvoVan.Services.AddFadeAction(targets, isFadeIn: true));

        // Each clip gets its own default length from DefaultFadeSeconds, so clips of different
        // lengths can get different fades.
        foreach (var t in targets) t.FadeInDuration = TimeSpan.FromSeconds(DefaultFadeSeconds(t));

        AppLogger.LogInfo($"Đã thêm Fade In mặc định của {targets.Count} clip", "FLEX.Timeline.Fade");
        NotifyClipModified();
    }

    [RelayCommand]
    public void RemoveFadeOut(TimelineClip? clip)
    {
        var targets = ResolveTargetClips(clip);
        if (targets.Count == 0) return;

        UndoRedoService?.Record(new WelvoVan.Services.RemoveFadeAction(targets, isFadeIn: false));

        foreach (var t in targets) t.FadeOutDuration = TimeSpan.Zero;

        AppLogger.LogInfo($"Đã bỏ Fade Out của {targets.Count} clip", "FLEX.Timeline.Fade");
        NotifyClipModified();
    }

    [RelayCommand]
    public void AddFadeOut(TimelineClip? clip)
    {
        var targets = ResolveTargetClips(clip);
        if (targets.Count == 0) return;

        UndoRedoService?.Record(new WelvoVan.Services.AddFadeAction(targets, isFadeIn: false));

        foreach (var t in targets) t.FadeOutDuration = TimeSpan.FromSeconds(DefaultFadeSeconds(t));

        AppLogger.LogInfo($"Đã thêm Fade Out mặc định của {targets.Count} clip", "FLEX.Timeline.Fade");
        NotifyClipModified();
    }

    /// <summary>
    /// The default fade is one second, capped at the clip's length. A 5 s clip gets 1.0 s, a 0.4 s
    /// clip gets 0.4 s, and a zero or negative duration gets 0.
    /// </summary>
    private static double DefaultFadeSeconds(TimelineClip c)
    {
        double d = c.Duration.TotalSeconds;
        if (d <= 0) return 0;
        return Math.Min(1.0, d);
    }

    [RelayCommand]
    public void ShowClipProperties(TimelineClip? clip)
    {
        // Showing properties also makes the clip the current selection.
        var target = clip ?? SelectedClip;
        if (target == null) return;
        SelectClip(target);

        // Graphic clip: mở dialog chỉnh sửa text/style thay vì hộp thoại thuộc tính.
        if (target.IsGraphic || target.GraphicData != null)
        {
            // Graphic clips return here, so they show neither the text dialog nor fire
            // clipActivated.
            RequestGraphicPropertiesDialog(target);
            return;
        }

        var media = target.MediaItem;
        var info = new System.Text.StringBuilder();
        info.AppendLine($"Tên: {target.Name}");
        if (media != null && !string.IsNullOrEmpty(media.FileName)) info.AppendLine($"Tên file: {media.FileName}");
        if (media != null && !string.IsNullOrEmpty(media.FilePath)) info.AppendLine($"Đường dẫn: {media.FilePath}");
        // TrackIndex is zero-based and is shown one-based.
        info.AppendLine($"Track: {target.TrackIndex + 1}");
        // The colons and dot are escaped because TimeSpan custom formats treat them as literals
        // only when escaped.
        info.AppendLine($"Bắt đầu: {target.StartTime:hh\\:mm\\:ss\\.fff}");
        info.AppendLine($"Kết thúc: {target.EndTime:hh\\:mm\\:ss\\.fff}");
        info.AppendLine($"Thời lượng: {target.Duration:hh\\:mm\\:ss\\.fff}");
        if (media != null)
        {
            info.AppendLine($"Loại: {media.Type}");
            if (media.Width > 0 && media.Height > 0) info.AppendLine($"Kích thước: {media.Width} x {media.Height}");
            if (media.FrameRate > 0) info.AppendLine($"Tốc độ khung hình: {media.FrameRate:0.##} fps");
            if (!string.IsNullOrEmpty(media.DisplayCodec)) info.AppendLine($"Codec: {media.DisplayCodec}");
            if (media.Duration > TimeSpan.Zero) info.AppendLine($"Thời lượng tệp: {media.FormattedDuration}");
            // Converts bytes to binary megabytes, for example 5,242,880 bytes shows as 5 MB.
            if (media.FileSizeBytes > 0) { double mb = media.FileSizeBytes / (1024.0 * 1024.0); info.AppendLine($"Kích thước tệp: {mb:0.##} MB"); }
        }
        // Speed is listed only when it differs from normal (1.0).
        if (target.Speed != 1.0) info.AppendLine($"Tốc độ phát: {target.Speed:0.##}x");
        if (target.HasFadeIn) info.AppendLine($"Fade In: {target.FadeInDuration.TotalSeconds:0.##}s");
        if (target.HasFadeOut) info.AppendLine($"Fade Out: {target.FadeOutDuration.TotalSeconds:0.##}s");

        AppLogger.LogInfo($"Hiển thị thông tin thuộc tính clip '{target.Name}'", "FLEX.Timeline.ClipProperties");
        Views.AppDialog.Show(System.Windows.Application.Current.MainWindow, info.ToString().TrimEnd(), $"Thuộc tính - {target.Name}", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        // clipActivated fires after the dialog call returns.
        clipActivated?.Invoke(target);
    }

    [RelayCommand]
    public void OpenSpeedControlDialog(TimelineClip? clip)
    {
        // Uses only the passed clip, with no SelectedClip fallback. Clips that cannot change speed
        // are ignored.
        var target = clip;
        if (target == null || !target.CanControlSpeed) return;

        // 1. Mở hộp thoại giao diện Dialog WPF
        var dialog = new Views.SpeedControlDialog(target, this)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };

        // Only a true result applies the change. Cancel or null leaves the clip unchanged and
        // records nothing.
        bool? result = dialog.ShowDialog();
        if (result == true)
        {
            // 2. Lưu giá trị tốc độ cũ trước khi áp dụng mới
            double oldSpeed = target.Speed;
            bool oldReversed = target.IsReversed;
            TimeSpan oldDuration = target.Duration;

            // Lưu vị trí gốc (StartTime) của các clip trên Track trước khi chạy ripple
            var oldPositions = new Dictionary<TimelineClip, TimeSpan>();
            // The track is found by membership rather than by TrackIndex.
            var currentTrack = Tracks.FirstOrDefault(t => t.Clips.Contains(target));
            if (currentTrack != null)
            {
                // The target itself is included, since its StartTime is equal to its own.
                foreach (var c in currentTrack.Clips.Where(c => c.StartTime >= target.StartTime))
                {
                    oldPositions[c] = c.StartTime;
                }
            }

            // 3. Thực hiện chỉnh tăng/giảm tốc độ clip hiện tại và dịch chuyển cấu trúc các clip phía sau
            ApplyClipSpeed(target, dialog.SpeedValue, dialog.RippleAdjustSize, dialog.ReversePlayback);

            // Lưu vị trí sau khi ripple
            var movedClips = oldPositions
                .Where(kv => kv.Key.StartTime != kv.Value)
                .Select(kv => (kv.Key, kv.Key.TrackIndex, kv.Key.TrackIndex, kv.Value, kv.Key.StartTime))
                .ToList();

            // 4. Đẩy vào Undo/Redo (Ghi nhận đầy đủ cả metadata đổi tốc độ lẫn dịch chuyển các clip ripple)
            var compoundActions = new List<IUndoableAction>
            {
                new ModifyClipSpeedAction(target, this, oldSpeed, oldReversed, oldDuration, 
                    target.Speed, target.IsReversed, target.Duration)
            };
            // Modifier reconciliation is added after the speed action, so it sees the clip's new
            // span.
            compoundActions.Add(ReconcileModifiersAfterSpanEdit(new[] { target }));
            // A batch move is added only when the ripple actually shifted some clip.
            if (movedClips.Count > 0)
            {
                compoundActions.Add(new BatchMoveClipsAction(this, movedClips));
            }
            // Speed, modifier and move actions form one compound entry, so a single undo reverts
            // them together.
            RecordCompound(compoundActions, "Thay đổi tốc độ clip và Ripple");
        }
    }
}
