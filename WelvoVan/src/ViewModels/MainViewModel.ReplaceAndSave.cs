/*
 * Swaps the media behind a clip for every timeline clip that shares it, and saves the project to
 * its stored path or to one chosen in a save dialog. ReplaceWholeClipAsync finds the new file in
 * the media pool or imports it, snapshots each affected clip, rewrites the clips, removes the old
 * media item and records one undoable action. SaveProjectAsync defers to SaveProjectAsAsync when
 * no path is set, and SaveProjectAsAsync calls back into SaveProjectAsync once it has a path. Each
 * save sets IsSavingProject and clears it only after a 250 ms delay that starts when the work
 * ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan;
using WelvoVan.Models;
using WelvoVan.Services;

namespace WelvoVan.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        internal async Task ReplaceWholeClipAsync(TimelineClip clip, string filePath)
        {
            // A null clip, a blank path or a file missing on disk ends the call with no change and
            // no message.
            if (clip == null || string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return;

            // Graphic clips and clips without a media file path have no shared media to swap, so
            // only this one clip is replaced.
            if (clip.IsGraphic || string.IsNullOrEmpty(clip.MediaItem?.FilePath))
            {
                await ReplaceClipOnlyAsync(clip, filePath);
                return;
            }

            var oldMedia = clip.MediaItem;
            // Choosing the same file, compared ignoring case, changes nothing and only sets a
            // status message.
            if (string.Equals(oldMedia.FilePath, filePath, StringComparison.OrdinalIgnoreCase))
            {
                StatusMessage = q.ahb.acul();
                return;
            }

            // Taken before the import so the undo action can tell whether the new item was already
            // in the pool or was added by this call.
            bool wasAlreadyInPool = MediaPool.MediaItems.Any(m => string.Equals(m.FilePath, filePath, StringComparison.OrdinalIgnoreCase));

            // Null means the file did not end up in the pool after import.
            var newMedia = await ResolveOrImportMediaAsync(filePath);
            if (newMedia is null)
            {
                StatusMessage = q.ahb.acuk();
                return;
            }

            // Matched by reference, so every clip on any track that uses the old media item is
            // replaced, not only the clip passed in.
            var affectedClips = Timeline.Tracks
                .SelectMany(t => t.Clips)
                .Where(c => c.MediaItem == oldMedia)
                .ToList();

            var states = new List<ReplaceWholeClipState>();
            foreach (var affected in affectedClips)
            {
                // A zero or negative speed is treated as 1 so the division below stays positive
                // and finite.
                double speed = affected.Speed > 0d ? affected.Speed : 1d;
                TimeSpan newDuration = affected.Duration;
                // Images and sources without a known duration leave the clip length unchanged.
                if (newMedia.Type != MediaType.Image && newMedia.Duration > TimeSpan.Zero)
                {
                    // The clip may not run past the end of the new source at its playback speed;
                    // for example, 10 s of media at speed 2 allows at most 5 s, so an 8 s clip is
                    // cut to 5 s.
                    // Only the part of the new source after the kept source offset is available.
                    TimeSpan maxDuration = TimeSpan.FromSeconds(Math.Max(0d, newMedia.Duration.TotalSeconds - affected.SourceStartTime.TotalSeconds) / speed);
                    // The limit only shortens a clip; a longer new source never lengthens it.
                    if (newDuration > maxDuration)
                        newDuration = maxDuration;
                }

                // Each snapshot is taken before any clip changes and holds the old values plus the
                // computed new duration.
                states.Add(new ReplaceWholeClipState(
                    affected,
                    affected.MediaItem,
                    affected.SourceStartTime,
                    affected.Duration,
                    affected.Name,
                    affected.ClipThumbnailPath,
                    affected.MidFrameThumbnailPath,
                    affected.TailFrameThumbnailPath,
                    affected.ClipFilmstripPath,
                    newDuration,
                    affected.IsReversed));
            }

            // Clips are changed in a second pass, after every snapshot exists.
            foreach (var state in states)
            {
                state.Clip.MediaItem = newMedia;
                state.Clip.SourceStartTime = state.OldSourceStart;
                state.Clip.Duration = state.NewDuration;
                state.Clip.Name = newMedia.FileName;
                // Thumbnail and filmstrip paths were made from the old media, so they are cleared,
                // and reversal is switched off.
                state.Clip.ClipThumbnailPath = null;
                state.Clip.MidFrameThumbnailPath = null;
                state.Clip.TailFrameThumbnailPath = null;
                state.Clip.ClipFilmstripPath = null;
                state.Clip.IsReversed = false;
                InvalidateEffectiveVideoSource(state.Clip.Id);
                // The start thumbnail is regenerated without waiting for it.
                if (state.Clip.CanGenerateStartThumbnail)
                    _ = state.Clip.UpdateStartThumbnailAsync();
            }

            // The old item leaves the pool only after no clip points to it.
            MediaPool.MediaItems.Remove(oldMedia);
            MediaPool.RefreshAfterMediaPoolMutation();
            // Nothing is recorded when there is no undo service.
            Timeline.UndoRedoService?.Record(new ReplaceWholeMediaAction(MediaPool, Timeline, oldMedia, newMedia, wasAlreadyInPool, states));
            Timeline.UpdateTimelineDuration();
            Timeline.NotifyClipModified();
            UpdateMediaPoolTimelineUsage();
            MarkModified();

            StatusMessage = $"{q.ahb.acum()}{oldMedia.FileName}{q.ahb.acun()}{newMedia.FileName}{q.ahb.wxn()}{affectedClips.Count}{q.ahb.acuo()}";
        }

        private async Task<MediaItem> ResolveOrImportMediaAsync(string filePath)
        {
            // An item already in the pool with the same path, ignoring case, is reused rather than
            // imported again.
            var existing = MediaPool.MediaItems.FirstOrDefault(m => string.Equals(m.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
                return existing;

            await MediaPool.AddFilesAsync(new[] { filePath }, null);
            // The pool is searched again after the import, which gives null if the file was not
            // added.
            return MediaPool.MediaItems.FirstOrDefault(m => string.Equals(m.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
        }

        [RelayCommand]
        private async Task SaveProjectAsAsync()
        {
            IsSavingProject = true;
            Task? busyIndicatorVisibleTask = null;
            Exception? saveFailure = null;

            try
            {
                var sfd = new Microsoft.Win32.SaveFileDialog
                {
                    Title = q.ahb.acup(),
                    Filter = q.ahb.acrz(),
                    DefaultExt = q.ahb.uks(),
                    FileName = ProjectName
                };

                var owner = System.Windows.Application.Current?.MainWindow;
                // The dialog is owned by the main window when there is one.
                var dialogResult = owner != null ? sfd.ShowDialog(owner) : sfd.ShowDialog();
                // Cancelling skips the save but still passes through the delay below.
                if (dialogResult == true)
                {
                    ProjectFilePath = sfd.FileName;
                    ProjectName = Path.GetFileNameWithoutExtension(sfd.FileName);
                    // The proxy root is set from the chosen file before the save runs.
                    ProxyService.SetProjectRoot(sfd.FileName);
                    await SaveProjectAsync();
                }
            }
            catch (Exception ex)
            {
                // The error is kept so the busy flag can be cleared before it is rethrown.
                saveFailure = ex;
            }
            finally
            {
                // Started in finally, so the indicator shows for at least this long after success,
                // cancel or failure.
                busyIndicatorVisibleTask = Task.Delay(250);
            }

            try
            {
                await busyIndicatorVisibleTask!;
            }
            finally
            {
                IsSavingProject = false;
            }

            if (saveFailure is not null)
                ExceptionDispatchInfo.Capture(saveFailure).Throw();
        }

        [RelayCommand]
        public async Task SaveProjectAsync()
        {
            // With no path yet, the save-as dialog runs, and it calls back here once a path is
            // set.
            if (string.IsNullOrEmpty(ProjectFilePath))
            {
                await SaveProjectAsAsync();
                return;
            }

            IsSavingProject = true;
            Task? busyIndicatorVisibleTask = null;

            try
            {
                // Save project via ProjectService
                await ProjectService.SaveProjectAsync(ProjectFilePath, this, ProjectName);

                IsProjectModified = false;
                // A null project name falls back to a fixed title string.
                ProjectTitle = ProjectName ?? q.ahb.ujg();
                _lastModified = DateTime.Now;
                StatusMessage = q.ahb.acuq() + ProjectName;

                // Track in recent projects
                AddToRecentProjects(ProjectFilePath, ProjectName);
            }
            catch (Exception ex)
            {
                // Errors from the save are shown in the status bar and not rethrown.
                StatusMessage = q.ahb.acur() + ex.Message;
            }
            finally
            {
                busyIndicatorVisibleTask = Task.Delay(250);
            }

            try
            {
                if (busyIndicatorVisibleTask is not null)
                    await busyIndicatorVisibleTask;
            }
            finally
            {
                IsSavingProject = false;
            }
        }
    }
}
