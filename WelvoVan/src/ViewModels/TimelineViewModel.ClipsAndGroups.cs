/*
 * Adds media to the timeline as clips and handles clip selection, grouping and locking. AddClip
 * rejects nests that would loop back to the active timeline, picks or creates a track that accepts
 * the clip, then sets its colour, duration and stacking order before adding it, moving the
 * playhead and selecting it. Selection goes through SelectClip, which rewrites the flags on every
 * clip, and NotifySelectionChanged, which raises the event and then re-derives track highlighting
 * from the selected clips. The grouping and lock commands record their undo action first and then
 * change GroupId, Space3DGroupColor or IsLocked on the chosen clips.
 */
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelvoVan.ViewModels
{
    public partial class TimelineViewModel : ObservableObject
    {
        /// <summary>
        /// Returns null, adding nothing, when the media is a nest that would contain itself or form
        /// a cycle, or when the target track is locked. Passing recordUndo false lets AddClips
        /// record one undo entry for a whole batch; the same flag goes to any track this method
        /// creates.
        /// </summary>
        public TimelineClip? AddClip(MediaItem mediaItem, int trackIndex, TimeSpan startTime, bool recordUndo = true)
        {
            // A nest that points at the timeline now being edited is refused outright.
            if (mediaItem.IsNest && mediaItem.NestedTimelineId == ActiveTimeline?.Id)
            {
                AppLogger.LogWarning("不能将时间线嵌套到自身", "嵌套序列", null);
                return null;
            }

            // Indirect loops are checked too, where the nested timeline contains, somewhere below
            // it, the active timeline.
            if (mediaItem.IsNest && mediaItem.NestedTimelineId.HasValue
                && WouldIntroduceNestCycle(mediaItem.NestedTimelineId.Value))
            {
                AppLogger.LogWarning("嵌套会产生循环引用", "嵌套序列", null);
                return null;
            }

            // Computed before any default track is created, so it reflects whether the timeline
            // had no clips at all before this call; it later decides whether to offer the
            // resolution prompt.
            bool isFirstClip = !Tracks.Any(t => t.Clips.Count > 0);

            if (Tracks.Count == 0)
            {
                AppLogger.LogInfo("没有轨道，创建默认轨道", "时间线");
                var newTrack = CreateTrack();
                InsertTrack(newTrack, 0, recordUndo);
            }

            // An out-of-range index falls back to the first unlocked track. Example: index -1 with
            // tracks [locked, unlocked] gives 1. If every track is locked it gives 0, and the lock
            // check below then returns null.
            if (trackIndex < 0 || trackIndex >= Tracks.Count)
            {
                var unlocked = Tracks.FirstOrDefault(t => !t.IsLocked);
                trackIndex = unlocked != null ? Tracks.IndexOf(unlocked) : 0;
            }

            var track = Tracks[trackIndex];
            // A valid index that names a locked track is not redirected; the call just returns
            // null.
            if (track.IsLocked) return null;

            // The colour is fixed once, from the theme in use and the media kind. Nested sequences
            // get their own hue, checked before the type switch.
            bool isBlueTheme = ThemeManager.CurrentTheme == AppTheme.Blue;
            string colorHex;
            if (mediaItem.IsNest)
            {
                colorHex = isBlueTheme ? "#FF6D5BD0" : "#FF8E6FD8";
            }
            else
            {
                switch (mediaItem.Type)
                {
                    case MediaType.Video:
                        colorHex = isBlueTheme ? "#FF3A6EA5" : "#FF4A7FB5";
                        break;
                    case MediaType.Audio:
                        colorHex = isBlueTheme ? "#FF2E8B57" : "#FF3CA66B";
                        break;
                    case MediaType.Image:
                        colorHex = isBlueTheme ? "#FFB5763A" : "#FFC98A4B";
                        break;
                    default:
                        colorHex = isBlueTheme ? "#FF5A6B7D" : "#FF4A7FB5";
                        break;
                }
            }

            // A nest uses its own length, or 1 s if that is unknown. A still image always gets 3
            // s. Other media use the probed length, or a placeholder while probing has not yet
            // produced one.
            TimeSpan duration;
            if (mediaItem.IsNest)
                duration = mediaItem.Duration > TimeSpan.Zero ? mediaItem.Duration : TimeSpan.FromSeconds(1);
            else if (mediaItem.Type == MediaType.Image)
                duration = TimeSpan.FromSeconds(3);
            else
                duration = mediaItem.Duration > TimeSpan.Zero ? mediaItem.Duration : TimelineClip.ProbingPlaceholderDuration;

            var clip = new TimelineClip
            {
                MediaItem = mediaItem,
                TrackIndex = trackIndex,
                StartTime = startTime,
                Duration = duration,
                SourceStartTime = TimeSpan.Zero,
                Name = mediaItem.FileName,
                ColorHex = colorHex,
                Volume = DefaultClipVolume
            };

            // If the track refuses the clip, the first track that accepts it is used instead. If
            // none does, a new track is appended at the end. TrackIndex is updated each time so
            // the clip matches the track it lands on.
            if (!track.CanAcceptClip(clip))
            {
                var accepting = Tracks.FirstOrDefault(t => t.CanAcceptClip(clip));
                if (accepting != null)
                {
                    track = accepting;
                    trackIndex = Tracks.IndexOf(accepting);
                    clip.TrackIndex = trackIndex;
                }
                else
                {
                    var newTrack = CreateTrack();
                    InsertTrack(newTrack, Tracks.Count, recordUndo);
                    track = newTrack;
                    trackIndex = Tracks.IndexOf(newTrack);
                    clip.TrackIndex = trackIndex;
                }
            }

            // The clip stacks one level above the highest clip it overlaps on that track. Example:
            // a new 2–5 s clip over clips at 0–3 s (Z 0) and 4–6 s (Z 2) gets Z 3. A clip ending
            // exactly at startTime does not count, because both comparisons are strict.
            int zIndex = 0;
            foreach (var existing in track.Clips)
            {
                if (existing.StartTime < startTime + duration && existing.EndTime > startTime)
                    zIndex = Math.Max(zIndex, existing.ZIndex + 1);
            }
            clip.ZIndex = zIndex;

            // Offered only for the first clip on an empty timeline, when the setting is on and the
            // media reports real dimensions. It is skipped if the main window's DataContext is not
            // a MainViewModel, or if the sizes already match.
            if (isFirstClip && PromptToMatchProjectSettingsOnFirstClip && mediaItem.Width > 0 && mediaItem.Height > 0)
            {
                var main = Application.Current?.MainWindow?.DataContext as MainViewModel;
                if (main != null && (mediaItem.Width != main.ProjectWidth || mediaItem.Height != main.ProjectHeight))
                {
                    var owner = Application.Current?.MainWindow;
                    var message = $"素材分辨率为 {mediaItem.Width}x{mediaItem.Height}，项目分辨率为 {main.ProjectWidth}x{main.ProjectHeight}。是否将项目分辨率改为与素材一致？";
                    if (AppDialog.Show(owner, message, "匹配项目设置", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        main.ChangeProjectResolution(mediaItem.Width, mediaItem.Height, true);
                }
            }

            // The clip is added first so that the playhead move, selection and duration
            // recalculation all see it. The thumbnail task is started without being awaited.
            track.Clips.Add(clip);
            SetPlayhead(clip.EndTime, true);
            SelectClip(clip);
            if (clip.CanGenerateStartThumbnail)
                _ = clip.UpdateStartThumbnailAsync();
            UpdateTimelineDuration();
            NotifyClipModified();
            AppLogger.LogInfo($"添加片段: {clip.Name}，时长 {clip.FormattedDuration}，轨道 {trackIndex} ({track.Name})，起始 {startTime}", "时间线");

            // Recorded only after the clip is fully in place on its track.
            if (recordUndo)
                UndoRedoService?.Record(new AddClipAction(this, clip, trackIndex));

            return clip;
        }

        /// <summary>
        /// Places items back to back: each one starts where the previously added clip ended.
        /// Example: starting at 0, a 4 s video then an image puts the image at 4 s. Refused items
        /// do not move the position forward.
        /// </summary>
        public List<TimelineClip> AddClips(IEnumerable<MediaItem> mediaItems, int trackIndex, TimeSpan startTime)
        {
            var added = new List<TimelineClip>();
            var position = startTime;
            foreach (var item in mediaItems)
            {
                var clip = AddClip(item, trackIndex, position, false);
                if (clip != null)
                {
                    added.Add(clip);
                    position = clip.EndTime;
                }
            }

            // One clip gets a plain add action, several get a single batch action, and none
            // records nothing.
            if (added.Count == 1)
                UndoRedoService?.Record(new AddClipAction(this, added[0], added[0].TrackIndex));
            else if (added.Count > 1)
                UndoRedoService?.Record(new BatchAddClipsAction(this, added));

            return added;
        }

        /// <summary>
        /// Without an active timeline nothing can loop back to it. A new visited set is made for
        /// every query.
        /// </summary>
        private bool WouldIntroduceNestCycle(Guid sourceTimelineId)
        {
            if (ActiveTimeline == null) return false;
            var visited = new HashSet<Guid>();
            return ReachesActiveTimeline(sourceTimelineId, visited);
        }

        /// <summary>
        /// True only while SelectClipProgrammatically runs. It tells SelectClip not to ask for
        /// panel focus.
        /// </summary>
        public bool IsRestoringSelection
        {
            get => isRestoringSelection;
            private set => isRestoringSelection = value;
        }

        /// <summary>
        /// The finally block clears the flag even if SelectClip throws, so later user selections
        /// still request focus.
        /// </summary>
        public void SelectClipProgrammatically(TimelineClip clip)
        {
            IsRestoringSelection = true;
            try { SelectClip(clip); }
            finally { IsRestoringSelection = false; }
        }

        /// <summary>
        /// Makes a single selection, or clears all selection when clip is null. A call that arrives
        /// while one is already running is ignored, not queued.
        /// </summary>
        public void SelectClip(TimelineClip? clip)
        {
            if (isUpdatingSelection) return;
            isUpdatingSelection = true;
            try
            {
                foreach (var track in Tracks)
                {
                    foreach (var c in track.Clips)
                    {
                        c.IsSelected = c == clip;
                        c.IsPrimarySelected = c == clip;
                    }
                }

                SelectedClip = clip;
                AnchorClip = clip;

                if (!IsRestoringSelection)
                    NotifyPanelFocusRequested();

                // Choosing a clip clears any track selection; passing null leaves track selection
                // as it was.
                if (clip != null)
                {
                    DeselectAllTracks();
                    AppLogger.LogInfo($"选中片段: {clip.Name} 轨道 {clip.TrackIndex + 1}", "时间线");
                }

                NotifySelectionChanged();
            }
            finally
            {
                isUpdatingSelection = false;
            }
        }

        /// <summary>
        /// The event is raised before the track flags are re-synced, so handlers still see the old
        /// HasSelectedClip values.
        /// </summary>
        public void NotifySelectionChanged()
        {
            SelectionChanged?.Invoke();
            SyncTrackSelectionFromClips();
        }

        /// <summary>
        /// Scans tracks in order, then clips in order, so the earliest track's first selected clip
        /// wins.
        /// </summary>
        private TimelineClip? FirstSelectedClip()
        {
            foreach (var track in Tracks)
                foreach (var c in track.Clips)
                    if (c.IsSelected) return c;
            return null;
        }

        /// <summary>
        /// Passing null clears the highlight on every track.
        /// </summary>
        public void SetActiveTargetTrack(TimelineLayer? track)
        {
            foreach (var t in Tracks)
                t.IsHighlighted = (t == track);
        }

        /// <summary>
        /// Only the first track holding a selected clip gets highlighted. When no clip is selected,
        /// track highlights are left untouched.
        /// </summary>
        private void SyncTrackSelectionFromClips()
        {
            var trackActive = Tracks.FirstOrDefault(t =>
                t.Clips.Any(c => c.IsSelected));

            foreach (var t in Tracks)
                t.HasSelectedClip = t.Clips.Any(c => c.IsSelected);

            if (trackActive != null)
            {
                DeselectAllTracks();
                SetActiveTargetTrack(trackActive);
            }
        }

        /// <summary>
        /// Skips locked tracks and locked clips, and does not set IsPrimarySelected. The per-track
        /// highlighting done here is replaced when NotifySelectionChanged runs: if any clip got
        /// selected, only the first track holding a selected clip stays highlighted.
        /// </summary>
        [RelayCommand]
        public void SelectAll()
        {
            TimelineClip? firstClip = null;

            foreach (var track in Tracks)
            {
                if (track.IsLocked) continue;
                track.IsHighlighted = true;
                track.IsSelected = false;
                foreach (var clip in track.Clips)
                {
                    if (clip.IsLocked) continue;
                    clip.IsSelected = true;
                    if (firstClip == null) firstClip = clip;
                }
            }

            SelectedClip = firstClip;
            AnchorClip = firstClip;
            NotifyPanelFocusRequested();
            NotifySelectionChanged();
            AppLogger.LogInfo("全选片段和轨道", "时间线");
        }
        // ── Clip grouping ──

        /// <summary>取消选中片段的组合关系；组内只剩一个未选中片段时一并解除</summary>
        [RelayCommand]
        public void UngroupSelectedClips()
        {
            // When no clip carries IsSelected, the current SelectedClip is used as the selection.
            var selectedClips = Tracks
                .SelectMany(t => t.Clips)
                .Where(c => c.IsSelected)
                .ToList();

            if (selectedClips.Count == 0 && SelectedClip != null)
                selectedClips.Add(SelectedClip);

            var groupedClips = selectedClips.Where(c => c.IsGrouped).ToList();
            if (groupedClips.Count == 0) return;

            var affectedGroupIds = groupedClips
                .Select(c => c.GroupId)
                .Where(g => g.HasValue)
                .Select(g => g!.Value)
                .Distinct()
                .ToList();

            var affectedClips = new List<TimelineClip>();
            // If a group would have one member or none left after this ungroup, that member is
            // freed too. Example: ungrouping A from {A,B,C} keeps B and C together, while
            // ungrouping A and B also frees C.
            foreach (var gid in affectedGroupIds)
            {
                var grpClips = Tracks
                    .SelectMany(t => t.Clips)
                    .Where(c => c.GroupId == gid && !groupedClips.Contains(c))
                    .ToList();
                if (grpClips.Count <= 1)
                    affectedClips.AddRange(grpClips);
            }

            var allAffected = groupedClips.Concat(affectedClips).Distinct().ToList();
            // The action is built while the clips still carry their GroupId and colour.
            UndoRedoService?.Record(new UngroupClipsAction(allAffected));

            foreach (var c in allAffected)
            {
                // The group colour is cleared together with the id, adjustment clips included.
                c.GroupId = null;
                c.Space3DGroupColor = null;
            }

            AppLogger.LogInfo($"取消组合 {groupedClips.Count} 个片段", "时间线");
        }

        /// <summary>计算下一个可用的调整组颜色（排除已有颜色）</summary>
        public static string GetNextAdjustmentGroupColor(IEnumerable<TimelineClip> allClips)
        {
            // Collects, ignoring case, the colours already used by adjustment clips or clips with
            // a Space3D parent. It returns the first palette entry not in that set. Once every
            // entry is taken, it cycles by count: with 7 distinct used colours and a 6-colour
            // palette it returns entry 1.
            var existing = allClips
                .Where(c => (c.IsAdjustmentClip || c.Space3DParentId != null) && !string.IsNullOrEmpty(c.Space3DGroupColor))
                .Select(c => c.Space3DGroupColor!)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            return AdjustmentGroupColorPalette.FirstOrDefault(c => !existing.Contains(c))
                ?? AdjustmentGroupColorPalette[existing.Count % AdjustmentGroupColorPalette.Length];
        }

        /// <summary>将选中的多个片段组合为一组</summary>
        [RelayCommand]
        public void GroupSelectedClips()
        {
            var selectedClips = Tracks
                .SelectMany(t => t.Clips)
                .Where(c => c.IsSelected)
                .ToList();

            // Grouping needs at least two selected clips. Unlike ungrouping, there is no fallback
            // to SelectedClip.
            if (selectedClips.Count <= 1) return;

            // Every call makes a new group. Selected clips already in a group have their old
            // GroupId overwritten.
            var groupId = Guid.NewGuid();
            // 含调整片段时使用下一个可用的调整组颜色
            var groupColor = selectedClips.Any(c => c.IsAdjustmentClip || c.Space3DParentId != null)
                ? GetNextAdjustmentGroupColor(Tracks.SelectMany(t => t.Clips))
                : "#FF3B82F6"; // 普通组蓝色

            UndoRedoService?.Record(new GroupClipsAction(selectedClips, groupId, groupColor));
            foreach (var clip in selectedClips)
            {
                clip.GroupId = groupId;
                clip.Space3DGroupColor = groupColor;
            }
        }

        /// <summary>选中片段中有已组合的则拆分，否则组合。</summary>
        [RelayCommand]
        public void ToggleGroupSelectedClips()
        {
            var selectedClips = Tracks
                .SelectMany(t => t.Clips)
                .Where(c => c.IsSelected)
                .ToList();

            // Any grouped clip in the selection means ungroup, so a mixed selection is ungrouped.
            // With nothing flagged selected, this takes the group branch, which returns at once.
            if (selectedClips.Any(c => c.IsGrouped))
                UngroupSelectedClips();
            else
                GroupSelectedClips();
        }

        // ── Lock clips ──

        [RelayCommand]
        public void ToggleLockSelectedClips()
        {
            var selectedClips = Tracks
                .SelectMany(t => t.Clips)
                .Where(c => c.IsSelected)
                .ToList();
            if (selectedClips.Count == 0 && SelectedClip != null)
                selectedClips.Add(SelectedClip);
            if (selectedClips.Count == 0) return;

            // Locks unless every clip is already locked. Example: one locked and one unlocked clip
            // become both locked; two locked clips become both unlocked.
            bool newState = !selectedClips.All(c => c.IsLocked);
            UndoRedoService?.Record(new ToggleClipLockAction(selectedClips, newState));
            foreach (var clip in selectedClips)
            {
                clip.IsLocked = newState;
                // A newly locked clip cannot stay selected.
                if (newState) { clip.IsSelected = false; clip.IsPrimarySelected = false; }
            }
            if (newState)
            {
                // SelectedClip moves to any remaining selected, unlocked clip, or null. AnchorClip
                // is not changed.
                SelectedClip = Tracks.SelectMany(t => t.Clips).FirstOrDefault(c => c.IsSelected && !c.IsLocked);
                NotifySelectionChanged();
            }
            AppLogger.LogInfo($"锁定状态: {newState}，共 {selectedClips.Count} 个片段", "时间线");
        }

        [RelayCommand]
        public void ToggleLockClip(TimelineClip? clip)
        {
            var targetClips = ResolveTargetClips(clip);
            if (targetClips.Count == 0) return;
            // The new state comes from the first target alone, unlike the selection command, which
            // uses All. Example: [locked, unlocked] gives both unlocked.
            bool newState = !targetClips[0].IsLocked;
            UndoRedoService?.Record(new ToggleClipLockAction(targetClips, newState));
            foreach (var c in targetClips)
            {
                c.IsLocked = newState;
                if (newState) { c.IsSelected = false; c.IsPrimarySelected = false; }
            }
            if (newState)
            {
                SelectedClip = Tracks.SelectMany(t => t.Clips).FirstOrDefault(c => c.IsSelected && !c.IsLocked);
                NotifySelectionChanged();
            }
            AppLogger.LogInfo($"锁定状态（右键菜单）: {newState}，共 {targetClips.Count} 个片段", "时间线");
        }

        [RelayCommand]
        public void OpenClipEffects(TimelineClip? clip)
        {
            // A null clip is ignored. Otherwise the clip is selected before the inspector switches
            // to the Effects tab, and any exception is logged rather than thrown.
            if (clip == null) return;
            try
            {
                SelectClip(clip);

                var main = Application.Current.MainWindow?.DataContext as MainViewModel;
                if (main != null)
                    main.Inspector.SelectedTab = InspectorTab.Effects;
            }
            catch (Exception ex)
            {
                AppLogger.LogError($"打开效果面板失败: {ex.Message}", "时间线", ex);
            }
        }
    }
}
