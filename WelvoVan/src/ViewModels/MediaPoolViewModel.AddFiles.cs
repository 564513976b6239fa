using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Media;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Views;

namespace WelvoVan.ViewModels
{
    public partial class MediaPoolViewModel : ObservableObject
    {
        /// <summary>A new bin for an import batch that names no bin; its id.</summary>
        private Guid? CreateImportBatchBin(IReadOnlyCollection<string> paths)
        {
            var bin = new MediaBin { Name = $"Import {DateTime.Now:yyyy-MM-dd HH:mm}" };
            Bins.Add(bin);
            RefreshBinState();
            return bin.Id;
        }

        /// <summary>Phase 2 of an import for one item: probe, thumbnail and strip, proxy.</summary>
        private Task RunPhase2ForSingleItemAsync(MediaItem item, CancellationToken ct) => ImportMediaBackgroundAsync(item, ct);

        /// <summary>The queued part of an import for one item: media info, thumbnail and waveform.</summary>
        private Task RunThumbnailAndWaveformForItemAsync(MediaItem item, CancellationToken ct) => LoadMediaInfoInBackgroundAsync(item, ct);

        /// <summary>
        /// Imports a batch into one bin. Rejects unsupported files, adds the rest one by one with a
        /// progress window, and queues background work per clip. The whole batch is recorded as a
        /// single undo step.
        /// </summary>
        public async Task AddFilesAsync(IEnumerable<string> filePaths, Guid? binId = null)
        {
            Guid? targetBin = binId;
            // Cancel any prior in-flight enrichment so a re-import doesn't collide
            // with leftover background work from the previous batch.
            _enrichmentCts?.Cancel();
            // Each import owns its own token source. Starting a new import cancels the previous
            // one, so a later batch stops the loops and background work of an earlier one.
            var enrichmentCts = new CancellationTokenSource();
            _enrichmentCts = enrichmentCts;
            var token = enrichmentCts.Token;

            // Paths that no longer exist are dropped silently. They appear neither in the
            // rejection notice nor in the count.
            // Sidecar files next to the media are dropped without logging, so dropping a folder
            // that holds both does not flood the log with skip messages.
            var candidates = filePaths.Where(File.Exists)
                .Where(p => !p.EndsWith(MetaSidecarService.SidecarExtension, StringComparison.OrdinalIgnoreCase)).ToList();

            // Block unsupported file types at the import door so the user
            // never sees a clip that imports successfully and then fails to decode at
            // playback. We surface a single dialog listing every rejected file rather
            // than popping one dialog per clip.
            if (candidates.Count > 0)
            {
                var rejected = new List<string>();
                var allowed  = new List<string>(candidates.Count);
                foreach (var path in candidates)
                {
                    // If a newer import cancels this one during filtering, the loop stops. Files
                    // not yet checked are neither rejected nor imported.
                    if (enrichmentCts.Token.IsCancellationRequested) break;
                    if (!MediaItem.SupportedExtensions.Contains(Path.GetExtension(path).ToLowerInvariant()))
                    {
                        AppLogger.LogInfo($"Import skipped: {Path.GetFileName(path)}", nameof(MediaPoolViewModel));
                        continue;
                    }
                    if (UnsupportedCodecService.IsUnsupportedFile(path))
                    {
                        rejected.Add(Path.GetFileName(path));
                        continue;
                    }
                    allowed.Add(path);
                }
                candidates = allowed;

                if (rejected.Count > 0)
                {
                    AppLogger.LogWarning(
                        $"AddFilesAsync rejected {rejected.Count} unsupported file(s): {string.Join(", ", rejected)}",
                        nameof(MediaPoolViewModel));
                    // Fire-and-forget — the import pipeline does not block on user dismissal.
                    _dialogService.ShowMessage(
                        UnsupportedCodecService.BuildRejectionMessage(rejected),
                        "Unsupported Media");
                }
            }

            // Precedence is the explicit binId, then a non-empty ActiveBinId, then a new batch
            // bin. CreateImportBatchBin only runs when neither of the first two gives a bin, so an
            // import into an existing bin never creates an empty extra one.
            targetBin ??= (ActiveBinId ?? Guid.Empty) != Guid.Empty
                ? ActiveBinId
                : candidates.Count > 0 ? CreateImportBatchBin(candidates) : null;

            if (enrichmentCts.Token.IsCancellationRequested)
            {
                // Even on an early exit the token source is handed to FinishImport. No window has
                // been created at this point, so none is passed.
                FinishImport(enrichmentCts);
                return;
            }

            // Phase 1 spawns the loading window on the UI thread up-front so
            // the user gets immediate visual feedback. The window is handed to
            // FinishImport when the batch ends.
            var phase1Total = candidates.Count;
            var phase1Done  = 0;
            var phase1Added = 0;
            var phase1Items  = new List<MediaItem>();

            // The window is created only when at least one file passed filtering. An empty batch
            // shows nothing, and every later window call is null-conditional.
            var phase1Window = phase1Total >= 1 ? new LoadingMediaWindow() : null;
            phase1Window?.Show();
            AppLogger.LogInfo($"AddFilesAsync Phase 1: importing {phase1Total} file(s)", nameof(MediaPoolViewModel));

            foreach (var filePath in candidates)
            {
                if (enrichmentCts.Token.IsCancellationRequested)
                {
                    AppLogger.LogInfo("AddFilesAsync Phase 1: cancelled", nameof(MediaPoolViewModel));
                    break;
                }

                // Yielding on each file lets the progress window and status text repaint between
                // files, even when the duration probe finishes synchronously.
                await Task.Yield();

                phase1Done++;
                // Integer percent after this file is counted. For example, 2 of 3 files gives 66
                // and 3 of 3 gives 100. The zero guard only matters when the loop has no files to
                // run.
                var phase1Percent = phase1Total > 0
                    ? (phase1Done * 100) / phase1Total
                    : 0;
                phase1Window?.UpdateProgress(phase1Percent, $"Importing {phase1Done} / {phase1Total}…");
                StatusMessage = $"Importing {Path.GetFileName(filePath)}…";

                try
                {
                    var mediaType = MediaItem.GetMediaType(filePath);

                    // Fast duration probe; images without a duration default to three seconds.
                    var duration = await FastMediaInfoService
                        .TryGetMediaDurationFastAsync(filePath, mediaType, enrichmentCts.Token)
                        .ConfigureAwait(true);
                    // A zero or negative duration is replaced only for images. Video or audio with
                    // no probed duration keeps its value.
                    if (duration <= TimeSpan.Zero && mediaType == MediaType.Image)
                        duration = TimeSpan.FromSeconds(3);

                    // Video clips start flagged as generating a thumbnail at 0%. Images use their
                    // own file as the thumbnail and start at 100%. Only audio is marked as having
                    // an audio stream. Codecs stay empty at this point.
                    var item = new MediaItem
                    {
                        Id = Guid.NewGuid(),
                        FilePath = filePath,
                        FileName = Path.GetFileName(filePath),
                        BinId = targetBin,
                        FileSizeBytes = new System.IO.FileInfo(filePath).Exists ? new System.IO.FileInfo(filePath).Length : 0L,
                        Type = mediaType,
                        Duration = duration,
                        ThumbnailPath = mediaType == MediaType.Image ? filePath : null,
                        HoverThumbnailPath = null,
                        IsHoverScrubbing = false,
                        IsThumbnailGenerating = mediaType == MediaType.Video,
                        ThumbnailGenerationProgress = mediaType == MediaType.Video ? 0 : 100,
                        ThumbnailStatus = mediaType == MediaType.Video ? "Queued for thumbnail generation" : "Thumbnail ready",
                        IsProxyActive = false,
                        IsProxyGenerating = false,
                        ProxyProgress = 0,
                        WaveformData = null,
                        WaveformSampleRate = 250,
                        HasVideoStream = mediaType != MediaType.Audio,
                        HasAudioStream = mediaType == MediaType.Audio,
                        VideoCodec = string.Empty,
                        AudioCodec = string.Empty,
                        IsOnTimeline = false
                    };

                    // The item goes into the pool before any background work starts. This lets
                    // both background tasks find it and update it.
                    MediaItems.Add(item);
                    phase1Items.Add(item);
                    phase1Added++;

                    // Only the first item added becomes selected, and only when nothing was
                    // selected already. A later import does not change the selection.
                    if (SelectedMediaItem == null)
                        SelectedMediaItem = item;

                    AppLogger.LogInfo($"AddFilesAsync Phase 1: {item.FileName} duration={item.Duration.TotalSeconds:F1}s", nameof(MediaPoolViewModel));

                    // Phase 2a — kick off enrichment for THIS item immediately,
                    // decoupled from the still-running Phase 1 loop.
                    _ = Task.Run(() => RunPhase2ForSingleItemAsync(item, token));

                    // Phase 2b — route thumbnail + waveform generation through the shared
                    // BackgroundTaskScheduler.
                    BackgroundTaskScheduler.Media.Enqueue(
                        work: async () => await RunThumbnailAndWaveformForItemAsync(item, token).ConfigureAwait(true),
                        label: item.FileName);
                }
                catch (OperationCanceledException)
                {
                    // A cancelled probe ends the whole batch, not just this file. Files not yet
                    // handled are skipped.
                    AppLogger.LogInfo("AddFilesAsync Phase 1: cancelled", nameof(MediaPoolViewModel));
                    break;
                }
                catch (Exception ex)
                {
                    // A failure affects only this file, and the loop moves on. The progress count
                    // already includes it, so the bar still reaches 100%.
                    StatusMessage = $"Could not import {Path.GetFileName(filePath)}: {ex.Message}";
                    AppLogger.LogError($"AddFilesAsync Phase 1: failed for '{filePath}'", nameof(MediaPoolViewModel), ex);
                }
            }

            // Push the entire batch as a single undo step.
            // One undo removes every clip added in this import.
            if (phase1Items.Count > 0)
                UndoRedoService?.Record(new AddMediaItemsAction(this, phase1Items));

            try
            {
                // If the user cancelled mid-import, skip the grace delay; FinishImport
                // below still closes the loading window and disposes the CTS.
                if (enrichmentCts.Token.IsCancellationRequested)
                {
                    // Returning inside the try still runs the finally, so the window closes and
                    // the token source is handed off.
                    return;
                }

                // Brief pause so the user reads the final message
                await Task.Delay(200, token);

                // The status is cleared only after a full, uncancelled run. A cancelled import
                // leaves its last message in place.
                StatusMessage = string.Empty;
            }
            catch (OperationCanceledException)
            {
                // Cancelled during the grace delay — FinishImport still runs from
                // the finally below.
            }
            finally
            {
                FinishImport(enrichmentCts, phase1Window);
                TabSessionService.Instance.SaveCurrentTab(notify: false);
            }
        }

        /// <summary>
        /// Resumes proxy generation for every video or image clip in the given set
        /// and records the whole operation as one undo step.
        /// </summary>
        public async Task ResumeProxiesAsync(IEnumerable<MediaItem> items)
        {
            // Only video and image clips that are not missing qualify. Duplicates are removed so
            // that no clip is resumed twice or gets two undo entries.
            var targets = items
                .Where(m => m != null && !m.IsMissing && (m.Type == MediaType.Video || m.Type == MediaType.Image))
                .Distinct()
                .ToList();
            if (targets.Count == 0) return;

            // Each clip's state is captured before suppression is cleared. Undo can then restore
            // the suppressed flag, proxy path, active flag and disabled flag exactly.
            var before = targets.ToDictionary(
                m => m,
                m => (Suppressed: m.ProxySuppressed, ProxyPath: m.ProxyFilePath, Active: m.IsProxyActive, Disabled: m.ProxyDisabled));

            StatusMessage = targets.Count == 1
                ? $"Resuming proxy for '{targets[0].FileName}'…"
                : $"Resuming proxies for {targets.Count} clips…";

            foreach (var item in targets)
                item.ProxySuppressed = false;

            // All clips resume concurrently. The undo step and the summary are built only after
            // every resume has finished.
            await Task.WhenAll(targets.Select(ProxyService.ResumeProxyForItemAsync));

            // The "after" values are read back from the item rather than assumed, because the
            // resume may leave a clip without an active proxy.
            var actions = targets
                .Select(m => (IUndoableAction)new SetProxySuppressedAction(
                    m,
                    before[m].Suppressed, m.ProxySuppressed,
                    before[m].ProxyPath, before[m].Active,
                    m.ProxyFilePath, m.IsProxyActive,
                    before[m].Disabled, m.ProxyDisabled))
                .ToList();
            UndoRedoService?.Record(new CompositeUndoableAction("Resume Proxies", actions));

            // A clip counts as resumed only when its proxy became active. Any shortfall is
            // reported as a partial result.
            var activeCount = targets.Count(m => m.IsProxyActive);
            StatusMessage = activeCount == targets.Count
                ? $"Proxy resumed for {targets.Count} clip(s)"
                : $"Proxy resumed for {activeCount} / {targets.Count} clip(s); the rest could not be resumed";
        }

        /// <summary>
        /// Resumes proxy generation for a single clip and records it as an undo step.
        /// </summary>
        public async Task ResumeProxyAsync(MediaItem item)
        {
            if (item == null) return;

            StatusMessage = $"Resuming proxy for '{item.FileName}'…";

            // The prior state is captured here so the undo step can restore it exactly. Unlike the
            // batch version, this method does not clear ProxySuppressed itself and does not check
            // the clip's type.
            var wasSuppressed = item.ProxySuppressed;
            var wasDisabled = item.ProxyDisabled;
            var oldProxyPath = item.ProxyFilePath;
            var wasActive = item.IsProxyActive;

            await ProxyService.ResumeProxyForItemAsync(item);

            UndoRedoService?.Record(new SetProxySuppressedAction(
                item,
                wasSuppressed, item.ProxySuppressed,
                oldProxyPath, wasActive,
                item.ProxyFilePath, item.IsProxyActive,
                wasDisabled, item.ProxyDisabled));

            StatusMessage = item.IsProxyActive
                ? $"Proxy ready for '{item.FileName}'"
                : $"Proxy could not be generated for '{item.FileName}'";
        }

        /// <summary>
        /// Opens the media file picker and imports the chosen files into the given bin.
        /// </summary>
        public async Task AddFilesToBinAsync(MediaBin bin)
        {
            if (bin == null) return;

            // The bin menus and panel close before the file picker opens.
            _isBinMenuOpen = false;
            _isBinContextMenuOpen = false;
            IsBinPanelOpen = false;

            var files = _dialogService.OpenMediaFilesDialog();
            if (files == null || files.Length == 0) return;

            // The chosen bin becomes the active bin, so later imports without a bin also go there.
            // This happens only when files were actually picked.
            ActiveBinId = bin.Id;
            await AddFilesAsync(files, bin.Id);
        }
    }
}
