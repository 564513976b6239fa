/*
 * Handles files dropped from the file explorer onto the timeline. The helpers classify the dragged
 * paths, check pointer position and choose the target track. ProcessFileDrop captures that track
 * and the playhead time, then probes each file in turn, rejecting unsupported codecs and
 * optionally starting proxy generation. It adds the accepted clips in one batch on the dispatcher,
 * then reports any rejected names in a warning dialog and the log.
 */
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WelvoVan.Views
{
    public partial class TimelineView : UserControl
    {
        #region File Drop from File Explorer

        /// <summary>Returns true if none of the dragged paths is a video file.</summary>
        private static bool ContainsOnlyAudioFiles(string[] paths)
        {
            // An empty array yields true. Paths whose extension is not in SupportedExtensions
            // never count as video.
            foreach (var p in paths)
            {
                var ext = System.IO.Path.GetExtension(p)?.ToLowerInvariant() ?? string.Empty;
                if (MediaItem.SupportedExtensions.Contains(ext) && MediaItem.GetMediaType(ext) == MediaType.Video) return false;  // contains a video file
            }
            return true; // all files are audio
        }

        /// <summary>True when the pointer is physically over the timeline SurfaceCanvas.</summary>
        private bool IsPointerOverSurface()
        {
            var pos = Mouse.GetPosition(SurfaceCanvas);
            // The bounds are inclusive, so a pointer exactly on the canvas edge still counts as
            // over the surface.
            return pos.X >= 0 && pos.X <= SurfaceCanvas.ActualWidth
                && pos.Y >= 0 && pos.Y <= SurfaceCanvas.ActualHeight;
        }

        /// <summary>Returns the track index where the cursor currently sits.</summary>
        private int GetDropTrackIndex()
        {
            var vm = ViewModel ?? GetViewModelFromTree();
            if (vm is null) return 0;
            // With no tracks, one is created so that index 0 is valid for the insert.
            if (vm.Tracks.Count == 0)
            {
                vm.AddTrackToBottom();
                return 0;
            }
            return _fileDropTrackIndex;
        }

        /// <summary>Processes OLE file drops from Windows Explorer.</summary>
        private async void ProcessFileDrop(string[] filePaths)
        {
            // The track and time are read before the first await, so moving the playhead during
            // probing does not shift where the clips land.
            int      trackIndex = GetDropTrackIndex();
            TimeSpan insertTime = PlayheadService.Time;
            var importedMedia = new List<MediaItem>();
            var rejectedNames = new List<string>();

            foreach (var path in filePaths)
            {
                // Missing paths are skipped silently and are not listed as rejected.
                if (!File.Exists(path)) continue;

                // Rejection happens in two stages: a path check before probing, then a check of
                // the probed media.
                if (UnsupportedCodecService.IsUnsupportedFile(path))
                {
                    rejectedNames.Add(Path.GetFileName(path));
                    continue;
                }

                var ffmpeg = new FFmpegService();
                var media  = await ffmpeg.ProbeMediaAsync(path);

                if (UnsupportedCodecService.IsUnsupported(media))
                {
                    rejectedNames.Add(media.FileName);
                    continue;
                }

                if ((Application.Current.MainWindow?.DataContext as MainViewModel)?.MediaPool.IsCreateProxiesEnabled ?? false)
                {
                    // Proxy work is started without awaiting it. IsProxyGenerating is set first so
                    // the item shows as in progress right away.
                    if (ProxyService.NeedsProxy(media) && !ProxyService.TryAttachExistingProxy(media))
                    {
                        ProxyService.UpdateProxyResolutionLabel(media);
                        media.IsProxyGenerating = true;
                        _ = Task.Run(async () => await ProxyService.GenerateProxyIfNeededAsync(media));
                    }
                }
                importedMedia.Add(media);
            }

            // Insert the accepted clips at the drop track and insert time.
            int insertedCount = 0;
            if (importedMedia.Count > 0)
            {
                // Invoke is synchronous, so insertedCount is set before it is logged below.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    var added = ViewModel?.AddClips(importedMedia, trackIndex, insertTime);
                    insertedCount = added?.Count ?? 0;
                });
            }

            if (rejectedNames.Count > 0)
            {
                Services.AppLogger.LogWarning(
                    $"File drop: {rejectedNames.Count} file(s) rejected — unsupported codec: " +
                    string.Join(", ", rejectedNames));
                Application.Current?.Dispatcher.Invoke(() =>
                    AppDialog.Show(
                        Application.Current.MainWindow,
                        UnsupportedCodecService.BuildRejectionMessage(rejectedNames),
                        "Unsupported Codec",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning));
            }

            // Dropping three files where one is missing and one is rejected logs one clip, if
            // AddClips accepts it.
            Services.AppLogger.LogInfo($"File drop: {insertedCount} clip(s) inserted/imported.");
        }
        #endregion
    }
}
