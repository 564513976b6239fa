/*
 * Copies a project's media, proxies, LUT files and nested timelines into the folder of a chosen
 * project file, then points the live project at that copy and saves it there. AnalyzeProject and
 * GetMissingMediaItems report counts and offline items before a collect. CollectProjectAsync saves
 * the source project, gathers the media ids the timelines use, copies each media item and proxy,
 * copies LUTs and updates stabilizer source paths, and writes each nest as its own project in a
 * subfolder. The root project is then saved under the new path. Every copy goes through
 * CopyFileIntoFolderAsync, whose shared source map and reserved-name set let a file be copied once
 * and keep destination names from clashing. The copies rewrite the paths on the live MediaItem,
 * clip and effect objects in place, and a copy that fails only adds a warning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Services
{
    /// <summary>
    /// Handles Project Archiving (Project & Media Collector)
    /// Gathers all used clips, proxies, and associated files into a single target folder,
    /// creating a standalone, ready-to-deliver project.
    /// </summary>
    public static class ProjectCollectorService
    {
        /// <summary>
        /// Analyzes the given project and returns detailed stats about the timeline content,
        /// identifying used, unused, and nested media items.
        /// </summary>
        public static CollectProjectStats AnalyzeProject(MainViewModel mainVm)
        {
            // Save active timeline state so that any current track modifications are synced to active Timeline
            mainVm.Timeline.SaveActiveTimelineState();

            // Gather set of all media item ids used in timelines
            var usedMediaIds = GetUsedMediaIds(mainVm);

            // Nest items are left out, so every count below is over real media files. A used id
            // that belongs to a nest item, or to no pool item, does not raise the used count.
            var allMediaItems = mainVm.MediaPool.MediaItems
                .Where(m => !m.IsNest)
                .ToList();

            int totalMediaItems = allMediaItems.Count;
            int usedMediaCount = allMediaItems.Count(m => usedMediaIds.Contains(m.Id));
            // Unused is the remainder of the non-nest pool. For example, 10 non-nest items with 7
            // of their ids on some timeline give 7 used and 3 unused.
            int unusedMediaCount = totalMediaItems - usedMediaCount;

            // Compute Nests and Proxies
            int nestCount = mainVm.Timeline.Timelines.Count > 1 
                ? mainVm.MediaPool.MediaItems.Count(m => m.IsNest) 
                : 0;

            // Like the nest count above, which stays zero while only one timeline exists, this
            // counts only proxies whose file is on disk at call time, not every proxy path that is
            // set.
            int proxyCount = allMediaItems.Count(m => !string.IsNullOrEmpty(m.ProxyFilePath) && File.Exists(m.ProxyFilePath));

            // A blank project name is shown as "Untitled Project", the same fallback that
            // CollectProjectAsync uses when it saves the source project.
            return new CollectProjectStats
            {
                ProjectName = string.IsNullOrWhiteSpace(mainVm.ProjectName) ? "Untitled Project" : mainVm.ProjectName,
                TotalMediaItems = totalMediaItems,
                UsedMediaCount = usedMediaCount,
                UnusedMediaCount = unusedMediaCount,
                NestCount = nestCount,
                ProxyCount = proxyCount
            };
        }

        /// <summary>
        /// An item counts as missing when its path is blank or names no existing file. Nest items
        /// are skipped because their path is checked nowhere else in this class.
        /// </summary>
        public static List<MediaItem> GetMissingMediaItems(MainViewModel mainVm)
        {
            return mainVm.MediaPool.MediaItems
                .Where(m => !m.IsNest && (string.IsNullOrWhiteSpace(m.FilePath) || !File.Exists(m.FilePath)))
                .ToList();
        }

        /// <summary>
        /// Core logic: performs the physical copy and JSON serialization
        /// of the collected project.
        /// </summary>
        public static async Task<CollectProjectResult> CollectProjectAsync(
            MainViewModel mainVm,
            string targetProjectFilePath,
            CollectProjectOptions options,
            bool overwriteExisting = false)
        {
            ArgumentNullException.ThrowIfNull(mainVm);
            ArgumentNullException.ThrowIfNull(options);

            // The path is made absolute, and relative input resolves against the current
            // directory. This lets the source comparison below and every Path.Combine under the
            // destination folder work on absolute paths.
            string resolvedTargetProjectFilePath = Path.GetFullPath(targetProjectFilePath);
            // GetDirectoryName returns null for a root path with no parent folder. That case is
            // turned into an exception before anything is written.
            string destinationFolder = Path.GetDirectoryName(resolvedTargetProjectFilePath)
                ?? throw new InvalidOperationException("Could not resolve target project folder.");
            // The archive's name comes from the target file name. For example,
            // "D:\Archive\MyCut.flex" gives folder "D:\Archive" and name "MyCut".
            string destinationProjectName = Path.GetFileNameWithoutExtension(resolvedTargetProjectFilePath);

            Directory.CreateDirectory(destinationFolder);

            // The source project is saved to its own file before any path is rewritten, so that
            // file keeps the original media paths. The save is skipped when the project was never
            // saved, or when the target is the same file (compared without case), because the
            // final save writes that file anyway.
            if (!string.IsNullOrWhiteSpace(mainVm.ProjectFilePath))
            {
                string sourceProjectFilePath = Path.GetFullPath(mainVm.ProjectFilePath);
                if (!string.Equals(sourceProjectFilePath, resolvedTargetProjectFilePath, StringComparison.OrdinalIgnoreCase))
                {
                    await ProjectService.SaveProjectAsync(
                        sourceProjectFilePath,
                        mainVm,
                        string.IsNullOrWhiteSpace(mainVm.ProjectName) ? "Untitled Project" : mainVm.ProjectName);
                }
            }

            // Save active timeline state
            mainVm.Timeline.SaveActiveTimelineState();

            // Used ids are gathered after the active timeline state is saved, so edits on the
            // active tracks count as usage.
            var warnings = new List<string>();
            var usedMediaIds = GetUsedMediaIds(mainVm);

            string destinationMediaFolder = Path.Combine(destinationFolder, "media");
            string destinationProxyFolder = Path.Combine(destinationFolder, "proxies");

            // Each map goes from a full source path to the full path of its copy. Media and LUTs
            // share one map and one name set, while proxies have their own, so a proxy named like
            // a media file gets no suffix.
            var copiedSources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var usedMediaFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var copiedProxies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var usedProxyFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // copiedMediaCount and copiedProxyCount count distinct source files copied, not items
            // rewritten. Only the nest count feeds the log line and result as a per-item count.
            int copiedMediaCount = 0;
            int copiedProxyCount = 0;
            int collectedNestCount = 0;

            // Collect regular media files
            foreach (var mediaItem in mainVm.MediaPool.MediaItems)
            {
                // Used items are collected when CopyUsedMedia is set, and unused ones when
                // IncludeUnusedMedia is set. With both off, the loop skips every item, proxies
                // included.
                bool isUsedMedia = usedMediaIds.Contains(mediaItem.Id);
                bool shouldCollect =
                    (isUsedMedia && options.CopyUsedMedia) ||
                    (!isUsedMedia && options.IncludeUnusedMedia);

                // Nest items are skipped here whatever the options say. Their folders are built in
                // the nest pass below.
                if (!shouldCollect || mediaItem.IsNest)
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(mediaItem.FilePath) && File.Exists(mediaItem.FilePath))
                {
                    try
                    {
                        // Checked before the copy, because CopyFileIntoFolderAsync records the
                        // source. Only the first item copied from a given file raises copiedMediaCount.
                        // Items sharing that file still get their FilePath rewritten.
                        bool isNewCopy = !copiedSources.ContainsKey(Path.GetFullPath(mediaItem.FilePath));

                        string copiedMediaPath = await CopyFileIntoFolderAsync(
                            mediaItem.FilePath,
                            destinationMediaFolder,
                            copiedSources,
                            usedMediaFileNames,
                            overwriteExisting);

                        // Items that share a source file get the same returned path from the map,
                        // so the final save records one copy for all of them.
                        mediaItem.FilePath = copiedMediaPath;

                        if (isNewCopy)
                        {
                            copiedMediaCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // On failure FilePath is left unchanged, so the saved archive still points
                        // at the original location of this item.
                        string warning = $"Failed to copy media '{mediaItem.FileName}': {ex.Message}";
                        warnings.Add(warning);
                        AppLogger.LogWarning(warning, "ProjectCollectorService");
                    }
                }
                else if (!string.IsNullOrWhiteSpace(mediaItem.FilePath))
                {
                    // An item with a path that no longer exists keeps that path and is reported.
                    // An item with a blank path is skipped with no warning.
                    string missingMediaWarning = $"Offline or missing media skipped: {mediaItem.FilePath}";
                    warnings.Add(missingMediaWarning);
                    AppLogger.LogWarning(missingMediaWarning, "ProjectCollectorService");
                }

                // Copy Proxy if requested
                if (options.CopyProxies && !string.IsNullOrWhiteSpace(mediaItem.ProxyFilePath) && File.Exists(mediaItem.ProxyFilePath))
                {
                    // The proxy is copied whether or not the media copy above worked, or whether
                    // the media file was found at all.
                    try
                    {
                        bool isNewProxyCopy = !copiedProxies.ContainsKey(Path.GetFullPath(mediaItem.ProxyFilePath));

                        string copiedProxyPath = await CopyFileIntoFolderAsync(
                            mediaItem.ProxyFilePath,
                            destinationProxyFolder,
                            copiedProxies,
                            usedProxyFileNames,
                            overwriteExisting);

                        // The live proxy path is rewritten, so the final save records the archived
                        // proxy.
                        mediaItem.ProxyFilePath = copiedProxyPath;

                        if (isNewProxyCopy)
                        {
                            copiedProxyCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // On failure ProxyFilePath still names the original proxy file.
                        string warning = $"Failed to copy proxy for '{mediaItem.FileName}': {ex.Message}";
                        warnings.Add(warning);
                        AppLogger.LogWarning(warning, "ProjectCollectorService");
                    }
                }
            }

            // LUT files go with the media, and a stabilizer's original-media path follows its copy.
            foreach (var clip in mainVm.Timeline.TracksOfAllSequences.SelectMany(t => t.Clips))
            {
                // LUTs are copied for clips in every sequence, even when CopyUsedMedia is off.
                // They share the media map and name set, so a LUT used by several clips is copied
                // once into "media", and a name clash with a media file gets a numeric suffix.
                try
                {
                    if (!string.IsNullOrWhiteSpace(clip.LutPath) && File.Exists(clip.LutPath))
                        clip.LutPath = await CopyFileIntoFolderAsync(clip.LutPath, destinationMediaFolder, copiedSources, usedMediaFileNames, overwriteExisting);
                }
                catch (Exception ex)
                {
                    // clip.LutPath is assigned only after a successful copy, so the warning shows
                    // the original path.
                    string warning = $"Failed to copy LUT '{clip.LutPath}': {ex.Message}";
                    warnings.Add(warning);
                    AppLogger.LogWarning(warning, "ProjectCollectorService");
                }
                // Only effects with an original-media path are looked at. Lookups use the full
                // path, so a relative or differently written form of the same file still matches
                // the map key.
                foreach (var effect in clip.Effects.Where(e => !string.IsNullOrEmpty(e.OriginalMediaFilePath)))
                {
                    // The path is replaced only when that file was copied in the media or LUT
                    // passes above. Otherwise it keeps pointing at the source.
                    if (copiedSources.TryGetValue(Path.GetFullPath(effect.OriginalMediaFilePath!), out var copiedOriginal))
                        effect.OriginalMediaFilePath = copiedOriginal;
                }
            }

            // Collect nests (nested timelines)
            if (options.CollectNests && mainVm.Timeline.Timelines.Count > 1)
            {
                // With a single timeline no nest can be resolved, so the pass is skipped and the
                // nest count stays zero, matching AnalyzeProject.
                string destinationNestsFolder = Path.Combine(destinationFolder, "nests");

                HashSet<string> usedNestFolderNames =
                    new(StringComparer.OrdinalIgnoreCase);

                // Nest items with no timeline id are skipped silently. Only a dangling id, one
                // that matches no timeline, is reported below.
                foreach (var nestedMediaItem in mainVm.MediaPool.MediaItems.Where(m => m.IsNest && m.NestedTimelineId.HasValue))
                {
                    var nestedTimeline = mainVm.Timeline.Timelines.FirstOrDefault(t => t.Id == nestedMediaItem.NestedTimelineId!.Value);
                    if (nestedTimeline == null)
                    {
                        var missingWarning = $"Nested timeline referenced by '{nestedMediaItem.FileName}' could not be found.";
                        warnings.Add(missingWarning);
                        AppLogger.LogWarning(missingWarning, "ProjectCollectorService");
                        continue;
                    }

                    // A blank timeline name falls back to the media item's file name.
                    string baseNestName = !string.IsNullOrWhiteSpace(nestedTimeline.Name)
                        ? nestedTimeline.Name
                        : nestedMediaItem.FileName;

                    string safeBaseNestName = SanitizeFileName(
                        baseNestName,
                        "Nested Timeline");

                    // Names are unique within this collect only, compared without case. For
                    // example, two nests named "Intro" become "Intro" and "Intro_1".
                    string nestedFolderName =
                        GetUniqueName(
                            safeBaseNestName,
                            usedNestFolderNames);

                    // Layout per nest is nests/<name>/<name>.flex, with its own media and proxies
                    // subfolders.
                    string nestFolderPath =
                        Path.Combine(
                            destinationNestsFolder,
                            nestedFolderName);

                    string nestMediaFolder =
                        Path.Combine(
                            nestFolderPath,
                            "media");

                    string nestProxyFolder =
                        Path.Combine(
                            nestFolderPath,
                            "proxies");

                    string nestProjectFilePath =
                        Path.Combine(
                            nestFolderPath,
                            nestedFolderName + ".flex");

                    Directory.CreateDirectory(
                        nestFolderPath);

                    // Each nest gets fresh copy maps inside the callee, so a file is copied again
                    // into each nest folder that uses it. It is copied from whatever path its
                    // MediaItem holds now, which may already be the root-folder copy written
                    // above.
                    await CollectNestedTimelineAsync(
                        mainVm,
                        nestedTimeline,
                        nestedFolderName,
                        nestProjectFilePath,
                        nestMediaFolder,
                        nestProxyFolder,
                        options.CopyProxies,
                        overwriteExisting,
                        warnings);

                    // The nest item in the root project now points at the nest's .flex file as an
                    // absolute path.
                    nestedMediaItem.FilePath =
                        nestProjectFilePath;

                    collectedNestCount++;
                }
            }

            // Save root project to new folder
            mainVm.ProjectFilePath = resolvedTargetProjectFilePath;
            // mainVm is switched to the archive before saving, so later edits and saves go to the
            // copy, not the source.
            mainVm.ProjectName = destinationProjectName;

            // Sync proxy root path so future proxy generation targets new project folder
            ProxyService.SetProjectRoot(resolvedTargetProjectFilePath);

            // This save writes all the rewritten media, proxy, LUT, effect and nest paths that the
            // passes above set on the live objects.
            await ProjectService.SaveProjectAsync(
                resolvedTargetProjectFilePath,
                mainVm,
                destinationProjectName);

            // The archive was just saved, so the modified flag is cleared and the title shows the
            // new name.
            mainVm.IsProjectModified = false;
            mainVm.ProjectTitle = destinationProjectName;
            mainVm.StatusMessage = $"Archived project to {destinationFolder}";

            AppLogger.LogInfo(
                $"Collected project: {resolvedTargetProjectFilePath} | Media: {copiedMediaCount} | Proxies: {copiedProxyCount} | Nests: {collectedNestCount}",
                "ProjectCollectorService");

            var result = new CollectProjectResult
            {
                TargetProjectPath = resolvedTargetProjectFilePath,
                CopiedMediaCount = copiedMediaCount,
                CopiedProxyCount = copiedProxyCount,
                CollectedNestCount = collectedNestCount
            };

            // Warnings collected from every pass, nests included, are handed to the caller. Copy
            // failures therefore do not stop the collect.
            result.Warnings.AddRange(warnings);
            return result;
        }

        /// <summary>
        /// Gathers all unique media object IDs used in the current project's timelines.
        /// </summary>
        private static HashSet<Guid> GetUsedMediaIds(MainViewModel mainVm)
        {
            // The live tracks of the active timeline are read as well as every stored timeline's
            // tracks. The hash set removes the duplicates that arise when the active timeline
            // appears in both.
            var usedMediaIds = new HashSet<Guid>();

            CollectMediaIds(mainVm.Timeline.Tracks, usedMediaIds);

            foreach (var timeline in mainVm.Timeline.Timelines)
            {
                CollectMediaIds(timeline.Tracks, usedMediaIds);
            }

            return usedMediaIds;
        }

        /// <summary>
        /// Clips without a media item, or with an empty Guid as id, add nothing.
        /// </summary>
        private static void CollectMediaIds(IEnumerable<TimelineLayer> tracks, HashSet<Guid> usedMediaIds)
        {
            foreach (var track in tracks)
            {
                foreach (var clip in track.Clips)
                {
                    if (clip.MediaItem != null && clip.MediaItem.Id != Guid.Empty)
                    {
                        usedMediaIds.Add(clip.MediaItem.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Copies one file into destinationFolder and returns the full path of the copy.
        /// copiedSources and usedDestinationFileNames are shared across calls by the caller, which
        /// makes repeat sources return their first copy and keeps names unique within one collect.
        /// </summary>
        private static async Task<string> CopyFileIntoFolderAsync(
            string sourceFilePath,
            string destinationFolder,
            Dictionary<string, string> copiedSources,
            HashSet<string> usedDestinationFileNames,
            bool overwriteExisting)
        {
            string fullSourcePath = Path.GetFullPath(sourceFilePath);

            // A source already copied in this collect returns its earlier destination without
            // touching the disk.
            if (copiedSources.TryGetValue(
                    fullSourcePath,
                    out string? existingDestinationPath))
            {
                return existingDestinationPath;
            }

            Directory.CreateDirectory(destinationFolder);

            string fileName = Path.GetFileName(fullSourcePath);
            string baseName = Path.GetFileNameWithoutExtension(fileName);
            string extension = Path.GetExtension(fileName);

            string desiredPath =
                Path.Combine(destinationFolder, fileName);

            int suffix = 1;

            // A name is skipped if this collect already reserved it, or, unless overwriting, if a
            // file exists there. For example, with clip.mp4 on disk the loop tries clip_1.mp4,
            // then clip_2.mp4. With overwriteExisting set, only reserved names are skipped and
            // existing files are replaced.
            while (usedDestinationFileNames.Contains(desiredPath) ||
                   (!overwriteExisting && File.Exists(desiredPath)))
            {
                desiredPath =
                    Path.Combine(
                        destinationFolder,
                        $"{baseName}_{suffix}{extension}");

                suffix++;
            }

            string destinationFilePath =
                Path.GetFullPath(desiredPath);

            // The name is reserved before the copy starts, so if File.Copy throws, it stays
            // reserved; the source is mapped only after the copy, so a later item with the same
            // source tries a new copy under another name.
            usedDestinationFileNames.Add(desiredPath);

            // Source and destination can match only when overwriting is allowed, since otherwise
            // the existing source file forces a suffix. In that case no copy is made and the file
            // is just mapped to itself.
            if (!string.Equals(
                    fullSourcePath,
                    destinationFilePath,
                    StringComparison.OrdinalIgnoreCase))
            {
                // File.Copy runs on the thread pool so the caller's context is not blocked, and it
                // overwrites only when overwriteExisting is set.
                await Task.Run(
                    () => File.Copy(
                        fullSourcePath,
                        destinationFilePath,
                        overwriteExisting));
            }
            copiedSources[fullSourcePath] = destinationFilePath;

            return destinationFilePath;
        }

        /// <summary>
        /// Builds a standalone project model holding one nested timeline and its media, then writes
        /// it as JSON to destinationProjectFilePath. Frame size, rate and created date come from
        /// the root project, while duration, playhead, loop and markers come from the nest.
        /// </summary>
        private static async Task CollectNestedTimelineAsync(
            MainViewModel mainVm,
            TimelineSequence nestedTimeline,
            string destinationProjectName,
            string destinationProjectFilePath,
            string destinationMediaFolder,
            string destinationProxyFolder,
            bool copyProxies,
            bool overwriteExisting,
            List<string> warnings)
        {
            var projectModel =
                new ProjectModel
                {
                    Version = ProjectSchema.CurrentVersion,
                    ProjectName = destinationProjectName,
                    CreatedDate = mainVm.ProjectCreatedDate,
                    ModifiedDate = DateTime.UtcNow,

                    TimelineDuration = nestedTimeline.TimelineDuration,
                    PlayheadPosition = nestedTimeline.PlayheadPosition,

                    Width = mainVm.ProjectWidth,
                    Height = mainVm.ProjectHeight,
                    FrameRate = mainVm.ProjectFps,

                    IsPortraitMode = mainVm.IsPortraitMode,
                    AspectRatio =
                        ProjectService.GetAspectRatioString(
                            mainVm.ProjectWidth,
                            mainVm.ProjectHeight),

                    HasLoopRegion = nestedTimeline.HasLoopRegion,
                    LoopInPosition = nestedTimeline.LoopInPosition,
                    LoopOutPosition = nestedTimeline.LoopOutPosition,

                    Markers =
                        nestedTimeline.Markers
                            .Select(m => new TimelineMarker
                            {
                                Time = m.Time,
                                Name = m.Name
                            })
                            .ToList()
                };

            // These maps are local, so files are deduplicated within this nest only, never against
            // the root or other nests.
            var copiedSources =
                new Dictionary<string, string>(
                    StringComparer.OrdinalIgnoreCase);

            var usedMediaFileNames =
                new HashSet<string>(
                    StringComparer.OrdinalIgnoreCase);

            var copiedProxies =
                new Dictionary<string, string>(
                    StringComparer.OrdinalIgnoreCase);

            var usedProxyFileNames =
                new HashSet<string>(
                    StringComparer.OrdinalIgnoreCase);

            // Media is keyed by id, so an item used by several clips is copied and written once,
            // and the first clip's object wins. Nest items inside this nest are not written as
            // media items.
            var mediaLookup =
                new Dictionary<Guid, MediaItem>();

            foreach (var track in nestedTimeline.Tracks)
            {
                foreach (var clip in track.Clips)
                {
                    if (clip.MediaItem != null &&
                        !clip.MediaItem.IsNest)
                    {
                        mediaLookup.TryAdd(
                            clip.MediaItem.Id,
                            clip.MediaItem);
                    }
                }
            }

            foreach (var mediaItem in mediaLookup.Values)
            {
                // If the file is missing or the copy fails, the record keeps the item's current
                // path unchanged.
                string sourceMediaPath =
                    mediaItem.FilePath;

                if (!string.IsNullOrWhiteSpace(
                        mediaItem.FilePath) &&
                    File.Exists(mediaItem.FilePath))
                {
                    try
                    {
                        string copiedPath =
                            await CopyFileIntoFolderAsync(
                                mediaItem.FilePath,
                                destinationMediaFolder,
                                copiedSources,
                                usedMediaFileNames,
                                overwriteExisting);

                        // Written relative to the nest .flex, for example ".\media\clip_1.mp4", so
                        // the load resolves it. Only the nest's ProjectMediaItem records change;
                        // the live MediaItem shared with the root timeline is left untouched.
                        sourceMediaPath =
                            ProjectService.MakePathRelative(copiedPath, destinationProjectFilePath);
                    }
                    catch (Exception ex)
                    {
                        string warning =
                            $"Failed to copy nest media '{mediaItem.FileName}' in '{destinationProjectName}': {ex.Message}";

                        warnings.Add(warning);

                        AppLogger.LogWarning(
                            warning,
                            "ProjectCollectorService");
                    }
                }

                // The proxy path likewise stays as it is when proxies are not copied or the copy
                // fails.
                string sourceProxyPath =
                    mediaItem.ProxyFilePath;

                if (copyProxies &&
                    !string.IsNullOrWhiteSpace(
                        mediaItem.ProxyFilePath) &&
                    File.Exists(
                        mediaItem.ProxyFilePath))
                {
                    try
                    {
                        string copiedProxyPath =
                            await CopyFileIntoFolderAsync(
                                mediaItem.ProxyFilePath,
                                destinationProxyFolder,
                                copiedProxies,
                                usedProxyFileNames,
                                overwriteExisting);

                        sourceProxyPath =
                            ProjectService.MakePathRelative(copiedProxyPath, destinationProjectFilePath);
                    }
                    catch (Exception ex)
                    {
                        string warning =
                            $"Failed to copy nest proxy '{mediaItem.FileName}' in '{destinationProjectName}': {ex.Message}";

                        warnings.Add(warning);

                        AppLogger.LogWarning(
                            warning,
                            "ProjectCollectorService");
                    }
                }

                // Each record is written as a plain media item with no bin, because the nest
                // project has no bins or nested entries of its own.
                projectModel.MediaItems.Add(
                    new ProjectMediaItem
                    {
                        Id = mediaItem.Id,
                        IsNest = false,
                        NestedTimelineId = null,

                        BinId = null,

                        FileName = mediaItem.FileName,
                        FilePath = sourceMediaPath,

                        ProxyFilePath = sourceProxyPath,
                        ProxySuppressed = mediaItem.ProxySuppressed,
                        ProxyDisabled = mediaItem.ProxyDisabled,

                        Type = mediaItem.Type,
                        Duration = mediaItem.Duration,
                        Width = mediaItem.Width,
                        Height = mediaItem.Height,
                        FrameRate = mediaItem.FrameRate,

                        VideoCodec = mediaItem.VideoCodec,
                        AudioCodec = mediaItem.AudioCodec,

                        FileSizeBytes =
                            mediaItem.FileSizeBytes,

                        ThumbnailPath =
                            mediaItem.ThumbnailPath,

                        HasVideoStream =
                            mediaItem.HasVideoStream,

                        HasAudioStream =
                            mediaItem.HasAudioStream,

                        Rotation = mediaItem.Rotation,

                        PixelFormat =
                            mediaItem.PixelFormat,

                        BitDepth = mediaItem.BitDepth
                    });
            }

            var projectTimeline = new ProjectTimeline
            {
                Id = nestedTimeline.Id,
                Name = nestedTimeline.Name,

                TimelineDuration = nestedTimeline.TimelineDuration,
                PlayheadPosition =
                    nestedTimeline.PlayheadPosition,

                HasLoopRegion = nestedTimeline.HasLoopRegion,
                LoopInPosition =
                    nestedTimeline.LoopInPosition,

                LoopOutPosition =
                    nestedTimeline.LoopOutPosition,

                PixelsPerSecond =
                    nestedTimeline.PixelsPerSecond,

                ZoomLevel =
                    nestedTimeline.ZoomLevel,

                Markers =
                    nestedTimeline.Markers
                        .Select(m => new TimelineMarker
                        {
                            Time = m.Time,
                            Name = m.Name
                        })
                        .ToList()
            };

            // The same layer object goes into the model's top-level Tracks and into the single
            // timeline's Tracks, so both lists serialize the same tracks.
            foreach (var track in nestedTimeline.Tracks)
            {
                var layer = new ProjectLayer
                {
                    Id = track.Id,
                    Name = track.Name,
                    TrackIndex = track.TrackIndex,
                    Height = track.Height,
                    IsHeightCustomised = track.IsHeightCustomised,
                    IsMuted = track.IsMuted,
                    IsLocked = track.IsLocked,
                    IsSolo = track.IsSolo,
                    ColorHex = track.ColorHex,
                    TrackType = track.TrackType
                };

                // Clips are converted through the shared project converter, so the nest file uses
                // the same clip format as a normal project save.
                foreach (var clip in track.Clips)
                {
                    layer.Clips.Add(
                        ProjectService.ToProjectClip(
                            clip));
                }

                projectModel.Tracks.Add(layer);
                projectTimeline.Tracks.Add(layer);
            }

            projectModel.Timelines.Add(projectTimeline);
            // The nest file holds exactly one timeline, so index 0 makes it the active one on
            // load.
            projectModel.ActiveTimelineIndex = 0;

            string json =
                JsonSerializer.Serialize(
                    projectModel,
                    ProjectService.ProjectJsonOptions);

            // The JSON uses the shared project options and is written through the atomic helper,
            // like a normal project save.
            await ProjectService.WriteFileAtomicallyAsync(
                destinationProjectFilePath,
                json);
        }

        /// <summary>
        /// Returns a name that can be used as one path segment. Blank input gives the fallback.
        /// </summary>
        private static string SanitizeFileName(string? name, string fallback)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return fallback;
            }

            var invalidChars = Path.GetInvalidFileNameChars();
            // Invalid characters become underscores, and trimmed leading and trailing dots are
            // removed. For example, "  Intro/Outro. " gives "Intro_Outro".
            string safeName = new string(name.Trim()
                .Select(c => invalidChars.Contains(c) ? '_' : c)
                .ToArray()).Trim('.');

            // A name made only of dots, such as "...", trims to empty and gives the fallback.
            return string.IsNullOrWhiteSpace(safeName) ? fallback : safeName;
        }

        /// <summary>
        /// HashSet.Add both tests and reserves, so the returned name is already recorded. A base
        /// already taken gets _1, _2, and so on, the same way the file copier numbers its names.
        /// </summary>
        private static string GetUniqueName(string baseName, HashSet<string> usedNames)
        {
            string candidate = baseName;
            int suffix = 1;

            while (!usedNames.Add(candidate))
            {
                candidate = $"{baseName}_{suffix}";
                suffix++;
            }

            return candidate;
        }
    }
}
