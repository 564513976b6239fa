/*
 * Saves the editor's open project to an indented JSON file and loads one back into the main view
 * model. Saving walks the media pool, the live track list and every timeline sequence into a
 * ProjectModel, serializes it with the shared options, and writes it by replacing a temp file over
 * the target. Loading reads and migrates the model, takes a temporary JSON snapshot of the current
 * state, then applies the new model; if applying throws, the snapshot is applied instead and the
 * error is rethrown. Clip conversion in both directions, path anchoring and keyframe-track
 * rebuilding are shared by save, load and restore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using WelvoVan.ViewModels;
using WelvoVan.Models;

namespace WelvoVan.Services
{
    /// <summary>
    /// Holds no instance state: every member is static, and data moves only through the
    /// MainViewModel argument, the ProjectModel tree and the file on disk.
    /// </summary>
    public class ProjectService
    {
        /// <summary>
        /// Prefix that marks a stored path as relative to the project folder. MakePathRelative
        /// writes it, and MakePathAbsolute recognises it case-insensitively and strips it before
        /// combining the rest with the folder. A path without it is returned unchanged on load.
        /// </summary>
        private const string RelativeMediaAnchor = ".\\";

        /// <summary>
        /// Shared by save, load and snapshot restore, so a file is read back under the same rules
        /// it was written with. Property names match regardless of case on read, and the four
        /// listed enum types go through TolerantEnumConverter instead of the default enum handling.
        /// It is internal so other code in the assembly can read or write project JSON with
        /// identical settings.
        /// </summary>
        internal static readonly JsonSerializerOptions ProjectJsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            Converters =
            {
                new TolerantEnumConverter<MediaType>(),
                new TolerantEnumConverter<TimelineLayerType>(),
                new TolerantEnumConverter<GraphicKind>(),
                new TolerantEnumConverter<GraphicShapeType>()
            }
        };

        /// <summary>
        /// Builds a ProjectModel from the live view model and writes it to filePath. Media, LUT and
        /// effect paths are measured against filePath itself, so saving to a new location anchors
        /// them to that location. LoadProjectAsync also calls this with a temp path to take its
        /// snapshot. Any exception is logged and rethrown to the caller.
        /// </summary>
        public static async Task SaveProjectAsync(string filePath, MainViewModel mainVm, string projectName)
        {
            try
            {
                // Top-level settings come straight from the view model and its timeline.
                // ModifiedDate is stamped in UTC at save time, while CreatedDate keeps the
                // project's stored value. AspectRatio is derived from width and height, so
                // 1920x1080 gives the SixteenNine label. Markers are copied into new
                // TimelineMarker objects that carry only Time and Name.
                var project = new ProjectModel
                {
                    Version = ProjectSchema.CurrentVersion,
                    ProjectName = projectName,
                    CreatedDate = mainVm.ProjectCreatedDate,
                    ModifiedDate = DateTime.UtcNow,
                    TimelineDuration = mainVm.Timeline.TimelineDuration,
                    PlayheadPosition = mainVm.Timeline.PlayheadPosition,
                    Width = mainVm.ProjectWidth,
                    Height = mainVm.ProjectHeight,
                    FrameRate = mainVm.ProjectFps,
                    IsPortraitMode = mainVm.IsPortraitMode,
                    AspectRatio = GetAspectRatioString(mainVm.ProjectWidth, mainVm.ProjectHeight),
                    HasLoopRegion = mainVm.Timeline.HasLoopRegion,
                    LoopInPosition = mainVm.Timeline.LoopInPosition,
                    LoopOutPosition = mainVm.Timeline.LoopOutPosition,
                    Markers = mainVm.Timeline.Markers.Select(m => new TimelineMarker { Time = m.Time, Name = m.Name }).ToList()
                };

                // Serialize MediaPool (MediaBins + MediaItems)
                foreach (var bin in mainVm.MediaPool.Bins)
                {
                    project.MediaBins.Add(new ProjectMediaBin
                    {
                        Id = bin.Id,
                        Name = bin.Name
                    });
                }
                // Each media item keeps its Id so clips can point back to it through MediaItemId.
                // FilePath, ProxyFilePath and ThumbnailPath pass through MakePathRelative: a file
                // in or below the project file's folder is stored with the anchor prefix, and
                // anything else stays absolute.
                foreach (var item in mainVm.MediaPool.MediaItems)
                {
                    project.MediaItems.Add(new ProjectMediaItem
                    {
                        Id = item.Id,
                        IsNest = item.IsNest,
                        NestedTimelineId = item.NestedTimelineId,
                        BinId = item.BinId,
                        FileName = item.FileName,
                        FilePath = MakePathRelative(item.FilePath, filePath),
                        ProxyFilePath = MakePathRelative(item.ProxyFilePath, filePath),
                        ProxySuppressed = item.ProxySuppressed,
                        ProxyDisabled = item.ProxyDisabled,
                        Type = item.Type,
                        Duration = item.Duration,
                        Width = item.Width,
                        Height = item.Height,
                        FrameRate = item.FrameRate,
                        VideoCodec = item.VideoCodec,
                        AudioCodec = item.AudioCodec,
                        FileSizeBytes = item.FileSizeBytes,
                        ThumbnailPath = MakePathRelative(item.ThumbnailPath, filePath),
                        HasVideoStream = item.HasVideoStream,
                        HasAudioStream = item.HasAudioStream,
                        Rotation = item.Rotation,
                        PixelFormat = item.PixelFormat,
                        BitDepth = item.BitDepth
                    });
                }

                // Collects the layers built from mainVm.Timeline.Tracks so that the active
                // sequence below can reuse them instead of converting its clips a second time.
                var activeProjectTracks = new List<ProjectLayer>();
                foreach (var track in mainVm.Timeline.Tracks)
                {
                    var projTrack = new ProjectLayer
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
                    foreach (var clip in track.Clips)
                    {
                        projTrack.Clips.Add(ToProjectClip(clip, filePath));
                    }
                    activeProjectTracks.Add(projTrack);
                    // The same ProjectLayer instance goes into both project.Tracks and
                    // activeProjectTracks. The options set no reference handling, so when the
                    // active sequence reuses these layers below, the serializer writes their full
                    // content in both places.
                    project.Tracks.Add(projTrack);
                }

                // Save all multi-timelines (independent sequences/nests)
                mainVm.Timeline.SaveActiveTimelineState();
                // SaveActiveTimelineState is called before this loop reads each sequence's own
                // duration, playhead, loop region, zoom and markers. Example: with three sequences
                // where the second is active, ActiveTimelineIndex is set to 1.
                for (int i = 0; i < mainVm.Timeline.Timelines.Count; i++)
                {
                    var seq = mainVm.Timeline.Timelines[i];
                    var projTimeline = new ProjectTimeline
                    {
                        Id = seq.Id,
                        Name = seq.Name,
                        TimelineDuration = seq.TimelineDuration,
                        PlayheadPosition = seq.PlayheadPosition,
                        HasLoopRegion = seq.HasLoopRegion,
                        LoopInPosition = seq.LoopInPosition,
                        LoopOutPosition = seq.LoopOutPosition,
                        PixelsPerSecond = seq.PixelsPerSecond,
                        ZoomLevel = seq.ZoomLevel,
                        Markers = seq.Markers.Select(m => new TimelineMarker { Time = m.Time, Name = m.Name }).ToList()
                    };

                    // For the active sequence, tracks come from the layers already built from
                    // mainVm.Timeline.Tracks, not from seq.Tracks. The file therefore records the
                    // live track list for whichever sequence is active.
                    if (mainVm.Timeline.ActiveTimeline == seq)
                    {
                        foreach (var projTrack in activeProjectTracks)
                        {
                            projTimeline.Tracks.Add(projTrack);
                        }
                    }
                    else
                    {
                        // Inactive sequences are converted from their own stored tracks, using the
                        // same layer mapping and ToProjectClip as the live list.
                        foreach (var track in seq.Tracks)
                        {
                            var projTrack = new ProjectLayer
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
                            foreach (var clip in track.Clips)
                            {
                                projTrack.Clips.Add(ToProjectClip(clip, filePath));
                            }
                            projTimeline.Tracks.Add(projTrack);
                        }
                    }
                    project.Timelines.Add(projTimeline);

                    // If no sequence equals ActiveTimeline, ActiveTimelineIndex keeps whatever
                    // value a new ProjectModel starts with.
                    if (mainVm.Timeline.ActiveTimeline == seq)
                        project.ActiveTimelineIndex = i;
                }

                // Serialized with the shared options, so the output is indented and matches what
                // LoadProjectAsync expects to read.
                var json = JsonSerializer.Serialize(project, ProjectJsonOptions);
                await WriteFileAtomicallyAsync(filePath, json);
                AppLogger.LogInfo("Projekt erfolgreich gespeichert: " + filePath, "ProjectService");
            }
            catch (Exception ex)
            {
                AppLogger.LogError("Fehler beim Speichern des Projekts: " + filePath, "ProjectService", ex);
                // The bare throw keeps the original stack trace after logging. LoadProjectAsync
                // depends on this exception reaching it, because it sets its snapshot path to null
                // when the snapshot save fails.
                throw;
            }
        }

        /// <summary>
        /// Writes content to a sibling file named filePath plus .tmp, copies any existing target to
        /// filePath plus .bak, then moves the temp file over the target with overwrite enabled. The
        /// target itself is changed only by that final move, so a failed write leaves the previous
        /// file in place. A failure is rethrown after the temp file has been removed.
        /// </summary>
        public static async Task WriteFileAtomicallyAsync(string filePath, string content)
        {
            var dirPath = Path.GetDirectoryName(filePath);
            // Creates a missing parent folder, so a first save into a new folder works. An empty
            // directory name, as for a bare file name, refers to the current folder and is
            // skipped.
            if (!string.IsNullOrEmpty(dirPath) && !Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }

            // Both names are fixed per target. Each save overwrites the .tmp file, and the .bak
            // file holds the copy of the target taken just before the most recent replace.
            string tempPath = filePath + ".tmp";
            string backupPath = filePath + ".bak";

            try
            {
                // The content is written in full to the temp file first. If this throws, the catch
                // below deletes the partial temp file and the target is never touched.
                await File.WriteAllTextAsync(tempPath, content);

                // 1. Write to temporary file
                // 2. Backup existing target file
                try
                {
                    // Backup failures are swallowed so that a .bak file that cannot be written
                    // does not stop the save. When the target does not exist yet, as on a first
                    // save or for LoadProjectAsync's fresh snapshot name, no .bak is made.
                    if (File.Exists(filePath))
                    {
                        File.Copy(filePath, backupPath, true);
                    }
                }
                catch
                {
                }

                // 3. Replace target file atomically
                File.Move(tempPath, filePath, true);
            }
            catch
            {
                // Cleanup temp file on failure if it exists
                try
                {
                    // Cleanup errors are ignored so that the original exception, not a delete
                    // failure, reaches the caller through the rethrow below.
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch
                {
                }
                throw;
            }
        }

        // Computes a friendly aspect ratio label from a width/height pair, e.g. 1920x1080 -> 16:9.
        internal static string GetAspectRatioString(int width, int height)
        {
            // Zero or negative sizes cannot form a ratio, so the SixteenNine label is returned.
            // This also means the Gcd fallback only ever sees positive values.
            if (width <= 0 || height <= 0)
            {
                return AspectRatioValues.SixteenNine;
            }

            // Cast to double before dividing; integer division would give 1 for 1920/1080 instead
            // of 1.7778.
            var ratio = (double)width / height;

            // Known standard aspect ratios — prefer these over reduced fractions.
            var standard = new (string Label, double Value)[]
            {
                (AspectRatioValues.SixteenNine, 16d / 9d),
                (AspectRatioValues.NineSixteen, 9d / 16d),
                (AspectRatioValues.FourThree, 4d / 3d),
                (AspectRatioValues.ThreeFour, 3d / 4d),
                (AspectRatioValues.OneOne, 1d / 1d),
                (AspectRatioValues.SevenThree, 7d / 3d),
                (AspectRatioValues.TwoOne, 2d / 1d),
                (AspectRatioValues.ScopeCinemascope, 2.39),
                (AspectRatioValues.ScopeAnamorphic, 2.35),
                (AspectRatioValues.ScopeFlat, 1.25),
                (AspectRatioValues.FourFive, 4d / 5d)
            };

            // Labels are tested in table order, and the first one within 0.01 wins. Example:
            // 1920x1080 gives 1.7778 and returns SixteenNine, 1080x1920 gives 0.5625 and returns
            // NineSixteen, and 1440x1080 gives 1.3333 and returns FourThree.
            foreach (var (label, value) in standard)
            {
                if (Math.Abs(ratio - value) < 0.01)
                {
                    return label;
                }
            }

            // Fall back to the reduced fraction.
            var gcd = Gcd(width, height);
            // Example: 2560x1080 gives 2.370, which misses 7/3 (2.333), 2.39 and 2.35 by more than
            // 0.01. Gcd(2560, 1080) is 40, so the label is 64 and 27 joined by the Separator
            // value.
            return $"{width / gcd}{AspectRatioValues.Separator}{height / gcd}";
        }

        /// <summary>
        /// Euclid's algorithm by repeated remainder. Gcd(2560, 1080) steps through the pairs (1080,
        /// 400), (400, 280), (280, 120), (120, 40) and (40, 0), then returns 40.
        /// </summary>
        private static int Gcd(int a, int b)
        {
            while (b != 0)
            {
                var t = b;
                b = a % b;
                a = t;
            }
            // If both inputs are zero, a stays 0; returning 1 keeps callers from dividing by zero.
            return a == 0 ? 1 : a;
        }

        /// <summary>
        /// Reads an aspect label of the form a:b. It returns true only when both parts parse as
        /// positive numbers and the first is smaller than the second, as in 9:16 or 4:5. It returns
        /// false for 16:9, for 1:1, for a blank string, for a label without exactly one colon, and
        /// for a non-numeric part. ApplyProjectModelAsync uses the result to turn on portrait mode.
        /// </summary>
        private static bool IsCinemascopeAspect(string? aspectRatio)
        {
            if (string.IsNullOrWhiteSpace(aspectRatio))
            {
                return false;
            }

            var parts = aspectRatio.Split(':', StringSplitOptions.None);
            if (parts.Length != 2)
            {
                return false;
            }

            if (!double.TryParse(parts[0], out var w) || !double.TryParse(parts[1], out var h))
            {
                return false;
            }

            if (w <= 0 || h <= 0)
            {
                return false;
            }

            // Equal parts such as 1:1 give false, so this check does not switch a square project
            // to portrait.
            return w < h;
        }

        /// <summary>
        /// Loads filePath into mainVm, replacing the current project. Before the view model is
        /// changed, SaveProjectAsync writes a temporary snapshot of the current state. If applying
        /// the new project throws, that snapshot is applied back, the previous ProjectFilePath is
        /// restored, and the original exception is rethrown. Deletion of the snapshot is attempted
        /// in every outcome.
        /// </summary>
        public static async Task LoadProjectAsync(string filePath, MainViewModel mainVm)
        {
            string? tempJsonPath = null;
            // Captured up front so that every failure path can put the old project path back,
            // including failures that happen before the path was changed.
            var previousProjectPath = mainVm.ProjectFilePath;
            try
            {
                if (!File.Exists(filePath))
                {
                    throw new FileNotFoundException("Projektdatei nicht gefunden.", filePath);
                }

                var json = await File.ReadAllTextAsync(filePath);
                // Malformed JSON throws here and reaches the catch below like any other load
                // failure. A JSON literal null instead yields a null model, which is handled next.
                var project = JsonSerializer.Deserialize<ProjectModel>(json, ProjectJsonOptions);

                if (project == null)
                {
                    throw new InvalidOperationException("Projektdatei konnte nicht deserialisiert werden.");
                }

                // Migration runs on the freshly read model, with the version stored in the file,
                // before any of it is applied.
                ProjectSchema.Migrate(project, project.Version);

                // Back up the current state to a temporary file before applying the new
                // project, so a failed load can restore it.
                try
                {
                    var tempPath = Path.GetTempPath();
                    // A new GUID in N format gives each load its own snapshot name in the user's
                    // temp folder, so snapshots from separate loads do not collide.
                    tempJsonPath = Path.Combine(tempPath, $"WelvoVan_Project_{Guid.NewGuid():N}.json");
                    // The snapshot is a full project save, so MakePathRelative measures its paths
                    // against this temp path; the restore below sets ProjectFilePath to the same
                    // temp path so that any anchored paths resolve the same way. A project without
                    // a name is saved under the fallback name Projekt.
                    await SaveProjectAsync(tempJsonPath, mainVm, mainVm.ProjectName ?? "Projekt");
                }
                catch (Exception ex)
                {
                    AppLogger.LogWarning($"Konnte temporäre Sicherung nicht anlegen: {ex.Message}", "ProjectService", null);
                    tempJsonPath = null; // never read a stale file
                }

                // ApplyProjectModelAsync clears the current tracks, media and bins first. A
                // failure partway through leaves a mix of old and new state, which the catch block
                // below replaces from the backup. Anchored media paths resolve against the file
                // being opened, so its path is set first.
                mainVm.ProjectFilePath = filePath;
                await ApplyProjectModelAsync(project, mainVm);

                // The project name comes from the file name without its extension, not from the
                // ProjectName stored inside the file; a file named Demo.json gives Demo. The
                // modified flag is then cleared, while the restore path below sets it to true
                // instead.
                mainVm.ProjectName = Path.GetFileNameWithoutExtension(filePath);
                mainVm.IsProjectModified = false;
                AppLogger.LogInfo($"Projekt '{filePath}' erfolgreich geladen. Tracks: {project.Tracks.Count}, MediaItems: {project.MediaItems.Count}, Größe: {mainVm.ProjectWidth}x{mainVm.ProjectHeight}, " +
                    $"FPS: {mainVm.ProjectFps}", "ProjectService");
            }
            catch (Exception ex)
            {
                // Reached for a missing file, bad JSON, a failed migration, or a failure while
                // applying. A snapshot exists only when migration succeeded and the snapshot save
                // worked, so it is reapplied only in those cases.
                AppLogger.LogError($"Fehler beim Laden des Projekts: {filePath}", "ProjectService", ex);
                mainVm.ProjectFilePath = previousProjectPath;

                // Reload autosave
                if (tempJsonPath != null)
                {
                    try
                    {
                        // The snapshot is read and deserialized with the same options used to
                        // write it. If this or the reapply throws, the error is logged and the
                        // original load exception is still rethrown below.
                        var tempJson = await File.ReadAllTextAsync(tempJsonPath);
                        var project = JsonSerializer.Deserialize<ProjectModel>(tempJson, ProjectJsonOptions);
                        if (project != null)
                        {
                            // The backup's media paths are anchored to the temp file.
                            mainVm.ProjectFilePath = tempJsonPath;
                            // Applying clears tracks, media, bins, markers and sequences again
                            // before rebuilding them, so the partial results of the failed load
                            // are replaced by the snapshot's content.
                            await ApplyProjectModelAsync(project, mainVm);
                            mainVm.ProjectFilePath = previousProjectPath;
                            // Marked as modified because the restored content came from the
                            // snapshot rather than from the project file on disk.
                            mainVm.IsProjectModified = true;
                            AppLogger.LogInfo("Temporäre Sicherung erfolgreich geladen.", "ProjectService");
                        }
                    }
                    catch (Exception ex2)
                    {
                        mainVm.ProjectFilePath = previousProjectPath;
                        AppLogger.LogError($"Fehler beim Laden der temporären Sicherung: {ex2.Message}", "ProjectService", ex2);
                    }
                }
                // Rethrows the original load exception even when the restore succeeded, so the
                // caller still learns that the requested file did not load.
                throw; // rethrowing to notify the caller
            }
            finally
            {
                // tempJsonPath is null when the snapshot save failed or was never attempted, so
                // nothing is deleted in that case. Errors from the delete are ignored.
                if (tempJsonPath != null)
                {
                    try { File.Delete(tempJsonPath); } catch { }
                }
            }
        }

        /// <summary>
        /// Replaces the view model's project state with a ProjectModel's content. The steps run in
        /// order: clear old tracks, media, caches and bins; rebuild bins and canvas settings;
        /// rebuild media while probing and queueing background jobs; restore timeline metadata and
        /// markers; rebuild the sequences and pick the active one; then sort clips and queue clip
        /// thumbnails. Media must come before clips, because clip conversion looks items up by Id
        /// in mediaMap. Progress goes through a throttled wrapper: media maps to 0–25, global-track
        /// clips to 25–85, and fixed steps follow up to 100.
        /// </summary>
        public static async Task ApplyProjectModelAsync(ProjectModel project, MainViewModel mainVm, IProgress<WorkProgress>? progress = null)
        {
            // Clear all existing state
            mainVm.Timeline.Tracks.Clear();
            // The old project's tracks and media items are dropped here. Markers and sequences are
            // cleared further down, so until then the timeline still holds the old sequences.
            mainVm.MediaPool.MediaItems.Clear();
            mainVm.ProjectCreatedDate = project.CreatedDate;
            MainViewModel.ClearBitmapCache();
            ProxyService.ReleasePinnedProxies();
            // Bins are rebuilt with their saved Ids, because media items refer to bins by Id.
            mainVm.MediaPool.ClearBins();
            foreach (var bin in project.MediaBins)
            {
                mainVm.MediaPool.Bins.Add(new MediaBin { Id = bin.Id, Name = bin.Name });
            }

            // Fall back to "all clips" once if a project references a bin it does not contain.
            var knownBinIds = mainVm.MediaPool.Bins.Select(b => b.Id).ToHashSet();

            // Portrait mode is on when the file says so or when the saved height exceeds the
            // width. For 1080x1920 it is on; for 1920x1080 it depends on the flag and on the
            // aspect label.
            bool isPortraitMode = project.IsPortraitMode || project.Height > project.Width;
            // When neither of those applies, an aspect label whose first number is smaller, such
            // as 9:16 or 4:5, also selects portrait. This covers files whose width and height are
            // zero but whose label is set.
            if (!isPortraitMode && IsCinemascopeAspect(project.AspectRatio))
            {
                isPortraitMode = true;
            }

            mainVm.IsPortraitMode = isPortraitMode;
            mainVm.IsLandscapeMode = !isPortraitMode;

            // Missing sizes (zero or negative) fall back by orientation: portrait gets 1080x1920
            // and landscape gets 1920x1080. A zero or negative frame rate becomes 25. Example:
            // Width 0, Height 0 and label 9:16 give portrait mode and a 1080x1920 canvas.
            mainVm.ProjectWidth = project.Width > 0 ? project.Width : (isPortraitMode ? 1080 : 1920);
            mainVm.ProjectHeight = project.Height > 0 ? project.Height : (isPortraitMode ? 1920 : 1080);
            mainVm.ProjectFps = project.FrameRate > 0 ? project.FrameRate : 25.0;

            // The preview canvas copies the resolved values. Clip conversion later reads
            // CanvasWidth and CanvasHeight from here, so these must be set before any clip is
            // built.
            mainVm.Preview.ProjectFps = mainVm.ProjectFps;
            mainVm.Preview.CanvasWidth = mainVm.ProjectWidth;
            mainVm.Preview.CanvasHeight = mainVm.ProjectHeight;

            // Media items by id, for resolving clip references.
            var mediaMap = new Dictionary<Guid, MediaItem>();
            // Collects the display names of clips rejected as unsupported, so that one warning is
            // shown after the media loop instead of one dialog per clip.
            var unsupportedFiles = new List<string>();

            // Keep background FFprobe and thumbnail generation jobs silent and non-blocking!

            // Restore imported clips on the load thread. Only light metadata work stays inline.
            var mediaLoadThrottle = new ThrottledProgress(progress);
            // mediaSyncProcessed counts every item handled, including rejected ones, so the media
            // phase still reaches 25 percent when clips are skipped. Example: the 10th of 40 items
            // maps to 0 + 0.25 × 25 = 6.25, which rounds to 6.
            var mediaItemsToLoad = project.MediaItems.Count;
            int mediaSyncProcessed = 0;
            foreach (var pItem in project.MediaItems)
            {
                // Drop references to bins that no longer exist.
                var resolvedBinId = pItem.BinId.HasValue && knownBinIds.Contains(pItem.BinId.Value) ? pItem.BinId : null;

                // A fresh MediaItem is declared inside the loop body, so each background job
                // queued below captures its own item. Paths are resolved with MakePathAbsolute
                // against mainVm.ProjectFilePath, which LoadProjectAsync sets to the file being
                // opened or to the snapshot.
                var mediaItem = new MediaItem
                {
                    Id = pItem.Id,
                    IsNest = pItem.IsNest,
                    NestedTimelineId = pItem.NestedTimelineId,
                    BinId = resolvedBinId,
                    FileName = pItem.FileName,
                    FilePath = MakePathAbsolute(pItem.FilePath, mainVm.ProjectFilePath),
                    ProxyFilePath = MakePathAbsolute(pItem.ProxyFilePath, mainVm.ProjectFilePath),
                    ProxySuppressed = pItem.ProxySuppressed,
                    ProxyDisabled = pItem.ProxyDisabled,
                    Type = pItem.Type,
                    Duration = pItem.Duration,
                    Width = pItem.Width,
                    Height = pItem.Height,
                    FrameRate = pItem.FrameRate,
                    VideoCodec = pItem.VideoCodec,
                    AudioCodec = pItem.AudioCodec,
                    FileSizeBytes = pItem.FileSizeBytes,
                    ThumbnailPath = MakePathAbsolute(pItem.ThumbnailPath, mainVm.ProjectFilePath),
                    HasVideoStream = pItem.HasVideoStream,
                    HasAudioStream = pItem.HasAudioStream,
                    Rotation = pItem.Rotation,
                    PixelFormat = pItem.PixelFormat,
                    BitDepth = pItem.BitDepth
                };

                // Probing, the unsupported-codec check and proxy handling apply only to items
                // typed Video. Other types go straight to the file-based scheduling below.
                if (mediaItem.Type == MediaType.Video)
                {
                    // Probe ONLY the rotation fast (a camera clip stored with Rotation 0 may
                    // really be 90). We bail out after 500 ms so no clip can stall project loading.
                    if (mediaItem.Rotation == 0 && System.IO.File.Exists(mediaItem.FilePath))
                    {
                        var ffprobeTask = FastMediaInfoService.TryGetFastInfoAsync(mediaItem.FilePath, mediaItem.Type);
                        // The probe task is started once and raced against a 500 ms delay. If the
                        // delay wins, the task keeps running unobserved, its result is ignored,
                        // and Rotation stays 0.
                        if (await Task.WhenAny(ffprobeTask, Task.Delay(500)) == ffprobeTask)
                        {
                            try
                            {
                                // Awaiting the finished task rethrows any exception it ended with,
                                // and the catch logs it as a warning. A null result or a probed
                                // rotation of 0 leaves the saved value.
                                var fastInfo = await ffprobeTask;
                                if (fastInfo != null && fastInfo.Rotation != 0)
                                {
                                    mediaItem.Rotation = fastInfo.Rotation;
                                }
                            }
                            catch (Exception ex)
                            {
                                AppLogger.LogWarning($"Synchroner Schoen-Check fehlgeschlagen für '{mediaItem.FilePath}'", "ProjectService", ex);
                            }
                        }
                    }

                    // Fast local metadata: fill in a missing video codec, audio codec, pixel
                    // format or bit depth from a native probe; the audio stream flag and
                    // audio codec follow what the probe reports.
                    if (File.Exists(mediaItem.FilePath))
                    {
                        try
                        {
                            var probe = default(WelvoVan.NativeCore.NativeMediaInfo);
                            // TryProbe fills probe through its out parameter; when it returns
                            // false, nothing on the item changes. Codecs are stored trimmed and
                            // upper-cased, so a reported "h264 " becomes "H264". A missing pixel
                            // format is filled with the probe's value, or with an empty string
                            // when the probe has none.
                            if (WelvoVan.NativeCore.NativeImageTools.TryProbe(mediaItem.FilePath, out probe))
                            {
                                if (string.IsNullOrEmpty(mediaItem.VideoCodec) && !string.IsNullOrWhiteSpace(probe.VideoCodec))
                                    mediaItem.VideoCodec = probe.VideoCodec.Trim().ToUpperInvariant();
                                if (string.IsNullOrEmpty(mediaItem.AudioCodec) && !string.IsNullOrWhiteSpace(probe.AudioCodec))
                                    mediaItem.AudioCodec = probe.AudioCodec.Trim().ToUpperInvariant();
                                if (string.IsNullOrEmpty(mediaItem.PixelFormat))
                                    mediaItem.PixelFormat = probe.PixelFormat ?? string.Empty;
                                // A BitDepth of zero or less counts as missing and takes the
                                // probe's bits-per-raw-sample value.
                                if (mediaItem.BitDepth <= 0)
                                    mediaItem.BitDepth = probe.BitsPerRawSample;
                                // Unlike the fields above, audio presence is taken from the probe
                                // whenever the probe succeeds. A non-zero HasAudio sets the flag
                                // and replaces the codec when one is reported, and zero clears
                                // both, whatever the file said. The result decides below whether a
                                // waveform job is queued.
                                if (probe.HasAudio != 0)
                                {
                                    mediaItem.HasAudioStream = true;
                                    if (!string.IsNullOrWhiteSpace(probe.AudioCodec))
                                        mediaItem.AudioCodec = probe.AudioCodec.Trim().ToUpperInvariant();
                                }
                                else
                                {
                                    mediaItem.HasAudioStream = false;
                                    mediaItem.AudioCodec = string.Empty;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            AppLogger.LogWarning($"Synchroner FFProbe-Schoen-Check fehlgeschlagen für '{mediaItem.FilePath}'", "ProjectService", ex);
                        }
                    }

                    // Reject proprietary / DRM / unsupported-codec clips before they enter the pool.
                    if (UnsupportedCodecService.IsUnsupported(mediaItem))
                    {
                        // A rejected item falls back to the file name from FilePath when FileName
                        // is blank. Rejected items are added to neither the pool nor mediaMap, so
                        // clips that point at them get no media item unless they carry graphic
                        // data or are adjustment clips.
                        unsupportedFiles.Add(string.IsNullOrWhiteSpace(mediaItem.FileName)
                            ? Path.GetFileName(mediaItem.FilePath)
                            : mediaItem.FileName);
                        AppLogger.LogWarning($"Projekt-Clip '{mediaItem.FileName}' besitzt kein unterstütztes Codec-Profil und wird nicht in den Pool geladen.", "ProjectService", null);
                        mediaSyncProcessed++;
                        mediaLoadThrottle.Report(MapProgress(mediaSyncProcessed, mediaItemsToLoad, 0, 25),
                            "Medien vorbereiten", $"{mediaSyncProcessed} von {mediaItemsToLoad} Clips erfasst");
                        // Progress is advanced before skipping, which keeps the count in step with
                        // mediaItemsToLoad.
                        continue;
                    }

                    // Proxies: pin an existing proxy when the clip has proxies disabled or
                    // suppressed; otherwise attach a proxy left on disk by a previous session.
                    if (mediaItem.ProxyDisabled || mediaItem.ProxySuppressed)
                    {
                        ProxyService.PinExistingProxy(mediaItem);
                    }
                    else
                    {
                        ProxyService.TryAttachExistingProxy(mediaItem);
                    }
                }

                // All background work below needs the source file. For a missing file, the item is
                // still added to the pool with its saved metadata, but no thumbnail, hover or
                // waveform job is queued.
                if (File.Exists(mediaItem.FilePath))
                {
                    // Image clips use their original file as thumbnail, so no
                    // thumbnail extraction is scheduled for them.
                    bool isImageClip = mediaItem.Type == MediaType.Image;

                    // Schedule thumbnail generation in the background by default. A project can
                    // list many media files; blocking the project apply step on every thumbnail
                    // makes project switches feel hung even though the project state is valid.
                    if (isImageClip && (string.IsNullOrEmpty(mediaItem.ThumbnailPath) || !File.Exists(mediaItem.ThumbnailPath)))
                    {
                        mediaItem.ThumbnailPath = mediaItem.FilePath;
                    }
                    else if (string.IsNullOrEmpty(mediaItem.ThumbnailPath) || !File.Exists(mediaItem.ThumbnailPath))
                    {
                        // A non-image item with an empty or missing thumbnail path gets an
                        // extraction job on the Visuals scheduler, taken one third of a second
                        // into the file. The job writes the result onto the item when it runs,
                        // which may be after this method has returned.
                        BackgroundTaskScheduler.Visuals.Enqueue(
                            async () =>
                            {
                                mediaItem.ThumbnailPath = await FFmpegService.ExtractThumbnailAsync(mediaItem.FilePath, TimeSpan.FromSeconds(1.0 / 3.0));
                            },
                            $"Thumbnail-Planung für {mediaItem.FileName}");
                    }

                    // Schedule hover-scrub slice generation ONLY for video clips.
                    if (mediaItem.Type == MediaType.Video)
                    {
                        // Queued on the Media scheduler for every video whose file exists. This
                        // method does not check whether slices already exist;
                        // EnsureHoverSlicesAsync receives the item itself.
                        BackgroundTaskScheduler.Media.Enqueue(
                            () => HoverScrubService.EnsureHoverSlicesAsync(mediaItem),
                            $"Hover-Vorschau für {mediaItem.FileName}");
                    }

                    // Schedule waveform generation for any clip with audio (video w/ stream
                    // + audio-only clips).
                    if (mediaItem.HasAudioStream || mediaItem.Type == MediaType.Audio)
                    {
                        // An item gets a waveform job when it has an audio stream, using
                        // HasAudioStream as updated by the native probe above, or when it is typed
                        // Audio. Exceptions are caught and logged inside the job, so a failed
                        // extraction leaves WaveformData unset.
                        BackgroundTaskScheduler.Media.Enqueue(
                            async () =>
                            {
                                try
                                {
                                    // Uses the shared FFmpegService instance when one exists and a
                                    // new one otherwise. The duration in seconds comes from the
                                    // saved metadata, and no cancellation token is passed.
                                    var ffmpeg = FFmpegService.Instance ?? new FFmpegService();
                                    mediaItem.WaveformData = await ffmpeg.ExtractWaveformDataAsync(mediaItem.FilePath, mediaItem.Duration.TotalSeconds, default);
                                }
                                catch (Exception ex)
                                {
                                    AppLogger.LogError($"Audio-Waveform fehlgeschlagen für '{mediaItem.FileName}'", "AudioWaveform", ex);
                                }
                            },
                            $"Audio-Waveform für {mediaItem.FileName}");
                    }
                }

                // The item goes into the pool and into mediaMap under its saved Id. If the file
                // contains a duplicate Id, the later item overwrites the earlier map entry, so
                // clips resolve to the last item with that Id while the pool holds both.
                mainVm.MediaPool.MediaItems.Add(mediaItem);
                mediaMap[mediaItem.Id] = mediaItem;

                mediaSyncProcessed++;
                mediaLoadThrottle.Report(MapProgress(mediaSyncProcessed, mediaItemsToLoad, 0, 25),
                    "Medien vorbereiten", $"{mediaSyncProcessed} von {mediaItemsToLoad} Clips erfasst");
                // Every 40 processed items, the UI dispatcher gets a pass, so pending progress
                // updates can be drawn during long media lists.
                if (mediaSyncProcessed % 40 == 0) await FlushProgressAsync();
            }

            // Bin state is refreshed once, after all items are in, rather than once per item.
            mainVm.MediaPool.RefreshBinState();

            if (unsupportedFiles.Count > 0)
            {
                var app = System.Windows.Application.Current;
                var dispatcher = app?.Dispatcher;
                // When there is no WPF dispatcher, or the code is already on the UI thread, the
                // warning is shown directly. Otherwise it is marshalled to the dispatcher and
                // awaited, so loading continues only after the dialog call returns.
                if (dispatcher == null || dispatcher.CheckAccess())
                {
                    ShowUnsupportedClipsWarning(mainVm, unsupportedFiles);
                }
                else
                {
                    await dispatcher.InvokeAsync(() => ShowUnsupportedClipsWarning(mainVm, unsupportedFiles));
                }
            }

            // Restore timeline state
            mainVm.Timeline.TimelineDuration = project.TimelineDuration;
            mainVm.Timeline.HasLoopRegion = project.HasLoopRegion;
            mainVm.Timeline.LoopInPosition = project.LoopInPosition;
            mainVm.Timeline.LoopOutPosition = project.LoopOutPosition;
            // The playhead is set from the saved position here and again at the end, after the
            // tracks and sequences exist.
            mainVm.Timeline.SetPlayhead(project.PlayheadPosition, true);

            // Restore markers
            mainVm.Timeline.Markers.Clear();
            // The marker list may be absent from the file. A marker without a name is restored as
            // Marker.
            if (project.Markers != null)
            {
                foreach (var m in project.Markers)
                {
                    mainVm.Timeline.Markers.Add(new TimelineMarker
                    {
                        Time = m.Time,
                        Name = m.Name ?? "Marker"
                    });
                }
            }

            // Restore multiple independent timelines (sequences/nests/timecode contexts)
            mainVm.Timeline.Timelines.Clear();
            // A file with a non-empty Timelines list rebuilds every sequence from its own tracks.
            // A file without one takes the global Tracks list and a default timeline instead.
            if (project.Timelines != null && project.Timelines.Count > 0)
            {
                foreach (var pTimeline in project.Timelines)
                {
                    // Each sequence is rebuilt with its saved Id, view settings and markers.
                    // Unlike the top-level markers, a null marker name is kept as null here.
                    var tSeq = new TimelineSequence
                    {
                        Id = pTimeline.Id,
                        Name = pTimeline.Name,
                        TimelineDuration = pTimeline.TimelineDuration,
                        PlayheadPosition = pTimeline.PlayheadPosition,
                        HasLoopRegion = pTimeline.HasLoopRegion,
                        LoopInPosition = pTimeline.LoopInPosition,
                        LoopOutPosition = pTimeline.LoopOutPosition,
                        PixelsPerSecond = pTimeline.PixelsPerSecond,
                        ZoomLevel = pTimeline.ZoomLevel
                    };
                    foreach (var m in pTimeline.Markers)
                    {
                        tSeq.Markers.Add(new TimelineMarker
                        {
                            Time = m.Time,
                            Name = m.Name
                        });
                    }
                    foreach (var pTrack in pTimeline.Tracks)
                    {
                        var track = new TimelineLayer
                        {
                            Id = pTrack.Id,
                            Name = pTrack.Name,
                            TrackIndex = pTrack.TrackIndex,
                            Height = pTrack.Height,
                            IsHeightCustomised = pTrack.IsHeightCustomised,
                            IsMuted = pTrack.IsMuted,
                            IsLocked = pTrack.IsLocked,
                            IsSolo = pTrack.IsSolo,
                            ColorHex = pTrack.ColorHex,
                            TrackType = pTrack.TrackType
                        };
                        foreach (var pClip in pTrack.Clips)
                        {
                            // Clips in every sequence resolve media through the same mediaMap, so
                            // clips in different sequences that refer to one item share the same
                            // MediaItem instance.
                            var clip = ToTimelineClip(pClip, mediaMap, mainVm.Preview.CanvasWidth, mainVm.Preview.CanvasHeight, mainVm.ProjectFilePath);
                            track.Clips.Add(clip);
                        }
                        tSeq.Tracks.Add(track);
                    }
                    mainVm.Timeline.Timelines.Add(tSeq);
                }

                // A fixed 70 percent step; this branch reports no per-clip progress while it
                // builds the sequences.
                mediaLoadThrottle.Report(70, "Timeline wird geladen", $"{mainVm.Timeline.Timelines.Count} Timeline(s)");

                if (mainVm.Timeline.Timelines.Count > 0)
                {
                    // The saved index is clamped into range: with three sequences, 5 becomes 2 and
                    // -1 becomes 0.
                    int activeIndex = System.Math.Clamp(project.ActiveTimelineIndex, 0, mainVm.Timeline.Timelines.Count - 1);
                    var activeTimeline = mainVm.Timeline.Timelines[activeIndex];
                    // Undo/Redo can produce a sequence with metadata but no media tracks.
                    // Never let an empty sequence hide the project's Tracks payload.
                    if (activeTimeline.Tracks.Count == 0 && project.Tracks.Count > 0)
                    {
                        // LoadProjectTracksAsync fills mainVm.Timeline.Tracks, so its layers are
                        // moved into the active sequence and the live list is emptied before
                        // SwitchToTimeline is called.
                        await LoadProjectTracksAsync();
                        foreach (var track in mainVm.Timeline.Tracks) activeTimeline.Tracks.Add(track);
                        mainVm.Timeline.Tracks.Clear();
                    }
                    mainVm.Timeline.SwitchToTimeline(activeTimeline);
                }
                else
                {
                    AppLogger.LogWarning("Timelines-Liste in der Projektdatei war leer. Fallback auf die globale Track-Liste wird aktiviert.", "ProjectService", null);
                    await LoadProjectTracksAsync();
                    mainVm.Timeline.InitializeDefaultTimeline();
                }
            }
            else
            {
                // A file without sequences loads the global track list straight into the live
                // timeline, and InitializeDefaultTimeline is called afterwards.
                await LoadProjectTracksAsync();
                mainVm.Timeline.InitializeDefaultTimeline();

                if (mainVm.Timeline.ActiveTimeline != null)
                {
                    // The top-level markers restored above are also added to the default
                    // timeline's own marker list. The same TimelineMarker objects are held by both
                    // lists.
                    foreach (var m in mainVm.Timeline.Markers)
                    {
                        mainVm.Timeline.ActiveTimeline.Markers.Add(m);
                    }
                }
            }

            mediaLoadThrottle.Report(85, "Clips syncn...", string.Empty);

            // Undo history is cleared only after the new state is in place. When UndoRedo is null,
            // nothing happens.
            mainVm.UndoRedo?.Clear();

            // Tracks are reindexed and renamed first, then each track's clips are rebuilt in
            // start-time order. OrderBy is stable, so clips with equal StartTime keep their saved
            // order.
            mainVm.Timeline.ReindexAndRenameTracks();
            foreach (var track in mainVm.Timeline.Tracks)
            {
                // Keep each track's clips ordered by start time.
                var sortedClips = track.Clips.OrderBy(c => c.StartTime).ToList();
                // Clearing and re-adding keeps the same Clips collection instance instead of
                // replacing it with a new one.
                track.Clips.Clear();
                foreach (var clip in sortedClips)
                {
                    track.Clips.Add(clip);
                }
            }
            // UpdateTimelineDuration and RequestFitToContent run only after every track holds its
            // sorted clips. The saved TimelineDuration assigned earlier is only the starting
            // value.
            mainVm.Timeline.UpdateTimelineDuration();
            mainVm.Timeline.RequestFitToContent();
            mediaLoadThrottle.Report(90, "Zeitskala fertig...", string.Empty);

            // Start-frame thumbnail jobs are queued only for tracks in mainVm.Timeline.Tracks
            // after the switch, and only for clips whose CanGenerateStartThumbnail is true. Each
            // job calls UpdateStartThumbnailAsync on the clip it was queued for.
            foreach (var track in mainVm.Timeline.Tracks)
            {
                foreach (var clip in track.Clips)
                {
                    // Start-frame thumbnails are generated in the background so they
                    // don't slow down project loading.
                    if (clip.CanGenerateStartThumbnail)
                    {
                        var clipItem = clip;
                        BackgroundTaskScheduler.Visuals.Enqueue(
                            () => clipItem.UpdateStartThumbnailAsync(),
                            $"Projektlade-Clipbild für {clipItem.Name}");
                    }
                }
            }
            mediaLoadThrottle.Report(95, "Clips eingelesen...", string.Empty);
            // Gives the dispatcher one more pass to draw the 95 percent step before the final
            // notifications run.
            await FlushProgressAsync();

            // Once all clips exist, this notifies listeners of clip changes, syncs nest items in
            // the pool with the restored sequences, pre-decodes timeline segments, sets the
            // playhead again and refreshes the preview masks.
            mainVm.Timeline.NotifyClipModified();
            mainVm.MediaPool.SyncNestItems(mainVm.Timeline.Timelines);
            mainVm.PreDecodeTimelineSegments();
            mainVm.Timeline.SetPlayhead(project.PlayheadPosition, true);
            mainVm.Preview?.RefreshMasks();
            mediaLoadThrottle.Report(100, "Fertig", string.Empty);

            // Trim the proxy cache in the background.
            _ = Task.Run(async () => await ProxyService.CheckAndCleanProxyCacheAsync());

            // Loads the project's global track list into the timeline.
            async Task LoadProjectTracksAsync()
            {
                // A local function that shares project, mediaMap, mainVm and the progress wrapper
                // with the enclosing method. It appends to mainVm.Timeline.Tracks, which was
                // emptied at the start of the method. totalClips counts the clips across all
                // global tracks; when it is zero, MapProgress returns 85.
                var totalClips = project.Tracks.Sum(t => t.Clips.Count);
                var loadedClips = 0;
                foreach (var pTrack in project.Tracks)
                {
                    var track = new TimelineLayer
                    {
                        Id = pTrack.Id,
                        Name = pTrack.Name,
                        TrackIndex = pTrack.TrackIndex,
                        Height = pTrack.Height,
                        IsHeightCustomised = pTrack.IsHeightCustomised,
                        IsMuted = pTrack.IsMuted,
                        IsLocked = pTrack.IsLocked,
                        IsSolo = pTrack.IsSolo,
                        ColorHex = pTrack.ColorHex,
                        TrackType = pTrack.TrackType
                    };
                    foreach (var pClip in pTrack.Clips)
                    {
                        var clip = ToTimelineClip(pClip, mediaMap, mainVm.Preview.CanvasWidth, mainVm.Preview.CanvasHeight, mainVm.ProjectFilePath);
                        track.Clips.Add(clip);
                        loadedClips++;
                        // Reports progress per clip in the 25–85 band and yields to the dispatcher
                        // every 40 clips, the same flush rhythm as the media loop.
                        mediaLoadThrottle.Report(MapProgress(loadedClips, totalClips, 25, 85),
                            "Timeline wird geladen", $"{loadedClips} von {totalClips} Clips");
                        if (loadedClips % 40 == 0) await FlushProgressAsync();
                    }
                    // A track is added to the live list only after all of its clips have been
                    // converted.
                    mainVm.Timeline.Tracks.Add(track);
                }
            }
        }

        /// <summary>
        /// Sets the media pool status line to the skipped count and shows a modal OK warning that
        /// lists the rejected files. The owner window is null when there is no application main
        /// window. Its caller runs it on the dispatcher thread whenever a dispatcher exists.
        /// </summary>
        private static void ShowUnsupportedClipsWarning(MainViewModel mainVm, List<string> unsupportedFiles)
        {
            mainVm.MediaPool.StatusMessage = $"Projekt geladen: {unsupportedFiles.Count} Clip(s) ohne unterstütztes Codec-Profil übersprungen.";
            WelvoVan.Views.AppDialog.Show(
                System.Windows.Application.Current?.MainWindow,
                UnsupportedCodecService.BuildRejectionMessage(unsupportedFiles),
                "Nicht unterstützte Medien",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }

        // Lets the dispatcher process pending UI work (progress updates) before continuing.
        internal static Task FlushProgressAsync()
        {
            // Queues an empty action at Background priority and returns that action's task.
            // Awaiting it resumes only after the dispatcher has worked through higher-priority
            // items, such as rendering pending progress updates. Without a WPF application, a
            // completed task is returned and nothing waits.
            return System.Windows.Application.Current?.Dispatcher
                .InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background).Task
                ?? Task.CompletedTask;
        }

        #region Transforms

        /// <summary>
        /// Copies every clip setting into the save model. Speed 0 or below is written as 1.0, and
        /// focal length 0 or below as 50. File paths inside the project folder are written relative to it.
        /// </summary>
        internal static ProjectClip ToProjectClip(TimelineClip clip, string? projectFilePath = null)
        {
            // The save model is a plain copy of the clip's values. ChildLayerIds is copied into a
            // new list, and GraphicData is passed through its Clone method. A clip without a media
            // item stores Guid.Empty, which ToTimelineClip treats as no reference. Each of the six
            // selective-colour lists holds exactly eight entries read through the clip's getters.
            // With projectFilePath null, MakePathRelative returns the LUT path unchanged.
            var projClip = new ProjectClip
            {
                Id = clip.Id,
                MediaItemId = clip.MediaItem?.Id ?? Guid.Empty,
                Name = clip.Name,
                TrackIndex = clip.TrackIndex,
                StartTime = clip.StartTime,
                Duration = clip.Duration,
                SourceStartTime = clip.SourceStartTime,
                ColorHex = clip.ColorHex,
                IsSplitTail = clip.IsSplitTail,
                // Position & Scaling
                PositionX = clip.PositionX,
                PositionY = clip.PositionY,
                Scale = clip.Scale,
                ScaleX = clip.ScaleX,
                ScaleY = clip.ScaleY,
                IsUniformScale = clip.IsUniformScale,
                IsCropBeforeTransform = clip.IsCropBeforeTransform,
                // Rotation
                Rotation = clip.Rotation,
                SourceRotation = clip.SourceRotation,
                RotationX = clip.RotationX,
                RotationY = clip.RotationY,
                RotationZ = clip.RotationZ,
                PositionZ = clip.PositionZ,
                ScaleZ = clip.ScaleZ,
                // Anchor Point
                CenterPointX = clip.CenterPointX,
                CenterPointY = clip.CenterPointY,
                // Opacity & Blend
                Opacity = clip.Opacity,
                IsTransformBypassed = clip.IsTransformBypassed,
                BlendMode = clip.BlendMode,
                // Flip
                IsFlippedHorizontally = clip.IsFlippedHorizontally,
                IsFlippedVertically = clip.IsFlippedVertically,
                // Audio
                Volume = clip.Volume,
                Pan = clip.Pan,
                // Playback
                Speed = clip.Speed > 0 ? clip.Speed : 1.0,
                IsReversed = clip.IsReversed,
                IsAudioMuted = clip.IsAudioMuted,
                IsVideoMuted = clip.IsVideoMuted,
                // Layer
                ZIndex = clip.ZIndex,
                IsSplitHead = clip.IsSplitHead,
                // Lock, group, and adjustment layers
                IsLocked = clip.IsLocked,
                GroupId = clip.GroupId,
                IsAdjustmentClip = clip.IsAdjustmentClip,
                ChildLayerIds = clip.ChildLayerIds != null ? clip.ChildLayerIds.ToList() : new List<Guid>(),
                // Space 3D
                IsSpace3D = clip.IsSpace3D,
                Space3DDepth = clip.Space3DDepth,
                Space3DDepthRangeLimit = clip.Space3DDepthRangeLimit,
                Space3DScale = clip.Space3DScale,
                Space3DScaleRangeLimit = clip.Space3DScaleRangeLimit,
                Space3DPosX = clip.Space3DPosX,
                Space3DPosXRangeLimit = clip.Space3DPosXRangeLimit,
                Space3DPosY = clip.Space3DPosY,
                Space3DPosYRangeLimit = clip.Space3DPosYRangeLimit,
                Space3DPosZ = clip.Space3DPosZ,
                Space3DPosZRangeLimit = clip.Space3DPosZRangeLimit,
                Space3DRotationX = clip.Space3DRotationX,
                Space3DRotationXRangeLimit = clip.Space3DRotationXRangeLimit,
                Space3DRotationY = clip.Space3DRotationY,
                Space3DRotationYRangeLimit = clip.Space3DRotationYRangeLimit,
                Space3DRotationZ = clip.Space3DRotationZ,
                Space3DRotationZRangeLimit = clip.Space3DRotationZRangeLimit,
                // Camera
                CameraPosX = clip.CameraPosX,
                CameraPosXRangeLimit = clip.CameraPosXRangeLimit,
                CameraPosY = clip.CameraPosY,
                CameraPosYRangeLimit = clip.CameraPosYRangeLimit,
                CameraPosZ = clip.CameraPosZ,
                CameraPosZRangeLimit = clip.CameraPosZRangeLimit,
                CameraPitch = clip.CameraPitch,
                CameraYaw = clip.CameraYaw,
                CameraRoll = clip.CameraRoll,
                ScenePitch = clip.ScenePitch,
                SceneYaw = clip.SceneYaw,
                SceneRoll = clip.SceneRoll,
                CameraAnchorPoint = clip.CameraAnchorPoint,
                CameraFov = clip.CameraFov,
                CameraFocalLength = clip.CameraFocalLength > 0 ? clip.CameraFocalLength : 50.0,
                CameraAutoCenter = clip.CameraAutoCenter,
                CameraDofEnabled = clip.CameraDofEnabled,
                CameraFocusDistance = clip.CameraFocusDistance,
                CameraBlurAmount = clip.CameraBlurAmount,
                CameraApertureChangeBlur = clip.CameraApertureChangeBlur,
                CameraApertureChangeLight = clip.CameraApertureChangeLight,
                IsFocusOnTargetObject = clip.IsFocusOnTargetObject,
                CameraFocusTargetId = clip.CameraFocusTargetId,
                Space3DGroupColor = clip.Space3DGroupColor,
                Space3DParentId = clip.Space3DParentId,
                ClipThumbnailPath = clip.ClipThumbnailPath,
                // Color correction
                Filter = clip.Filter,
                Exposure = clip.Exposure,
                Brightness = clip.Brightness,
                Contrast = clip.Contrast,
                Saturation = clip.Saturation,
                Gamma = clip.Gamma,
                Highlights = clip.Highlights,
                Midtones = clip.Midtones,
                Shadows = clip.Shadows,
                Temperature = clip.Temperature,
                Tint = clip.Tint,
                Hue = clip.Hue,
                Vibrance = clip.Vibrance,
                InvertColors = clip.InvertColors,
                Whites = clip.Whites,
                Blacks = clip.Blacks,
                LiftHue = clip.LiftHue,
                LiftSaturation = clip.LiftSaturation,
                LiftLuminance = clip.LiftLuminance,
                GammaHue = clip.GammaHue,
                GammaSaturation = clip.GammaSaturation,
                GammaLuminance = clip.GammaLuminance,
                GainHue = clip.GainHue,
                GainSaturation = clip.GainSaturation,
                GainLuminance = clip.GainLuminance,
                OffsetHue = clip.OffsetHue,
                OffsetSaturation = clip.OffsetSaturation,
                OffsetLuminance = clip.OffsetLuminance,
                LevelsBlackPoint = clip.LevelsBlackPoint,
                LevelsMidpoint = clip.LevelsMidpoint,
                LevelsWhitePoint = clip.LevelsWhitePoint,
                LevelsOutputBlack = clip.LevelsOutputBlack,
                LevelsOutputWhite = clip.LevelsOutputWhite,
                ColorBalanceRed = clip.ColorBalanceRed,
                ColorBalanceGreen = clip.ColorBalanceGreen,
                ColorBalanceBlue = clip.ColorBalanceBlue,
                CurvesShadows = clip.CurvesShadows,
                CurvesMidtones = clip.CurvesMidtones,
                CurvesHighlights = clip.CurvesHighlights,
                ColorizeHue = clip.ColorizeHue,
                ColorizeSaturation = clip.ColorizeSaturation,
                ColorizeAmount = clip.ColorizeAmount,
                Grayscale = clip.Grayscale,
                Sepia = clip.Sepia,
                CreativeLook = clip.CreativeLook,
                CreativeLookIntensity = clip.CreativeLookIntensity,
                LutPath = MakePathRelative(clip.LutPath, projectFilePath!),
                SelectiveHues = Enumerable.Range(0, 8).Select(i => clip.GetSelectiveHue(i)).ToList(),
                SelectiveSats = Enumerable.Range(0, 8).Select(i => clip.GetSelectiveSat(i)).ToList(),
                SelectiveLums = Enumerable.Range(0, 8).Select(i => clip.GetSelectiveLum(i)).ToList(),
                SelectiveRanges = Enumerable.Range(0, 8).Select(i => clip.GetSelectiveRange(i)).ToList(),
                SelectiveShades = Enumerable.Range(0, 8).Select(i => clip.GetSelectiveShade(i)).ToList(),
                SelectiveSmooths = Enumerable.Range(0, 8).Select(i => clip.GetSelectiveSmooth(i)).ToList(),
                IsColorAdjustBypassed = clip.IsColorAdjustBypassed,
                // Animation & UI
                MotionKeyframes = clip.MotionTrack?.ToProjectList(),
                DeformKeyframes = clip.DeformTrack?.ToProjectList(),
                DeformTrackEnabled = clip.DeformTrack?.Enabled ?? true,
                CropKeyframes = clip.CropTrack?.ToProjectList(),
                CropTrackEnabled = clip.CropTrack?.Enabled ?? true,
                CameraKeyframes = clip.CameraTrack?.ToProjectList(),
                CameraTrackEnabled = clip.CameraTrack?.Enabled ?? true,
                Space3DKeyframes = clip.Space3DTrack?.ToProjectList(),
                Space3DTrackEnabled = clip.Space3DTrack?.Enabled ?? true,
                CropLeft = clip.CropLeft,
                CropTop = clip.CropTop,
                CropRight = clip.CropRight,
                CropBottom = clip.CropBottom,
                CropCornerRadius = clip.CropCornerRadius,
                CropRotation = clip.CropRotation,
                CropFeather = clip.CropFeather,
                MotionTrackEnabled = clip.MotionTrack?.Enabled ?? true,
                MotionKeysFrozen = clip.IsMotionKeysFrozen,
                MotionPresetName = clip.MotionPresetName,
                ModifiesClipId = clip.ModifiesClipId,
                // Transitions
                FadeInDuration = clip.FadeInDuration,
                FadeOutDuration = clip.FadeOutDuration,
                // Shadowed Fade Times
                ShadowedFadeInDuration = clip.ShadowedFadeInDuration,
                ShadowedFadeOutDuration = clip.ShadowedFadeOutDuration,
                FadeInTransition = clip.FadeInTransition,
                FadeOutTransition = clip.FadeOutTransition,
                CrossfadeTransition = clip.CrossfadeTransition,
                FadeInEasing = clip.FadeInEasing,
                FadeOutEasing = clip.FadeOutEasing,
                CrossfadeEasing = clip.CrossfadeEasing,
                HeadCrossfadeTransition = clip.HeadCrossfadeTransition,
                TailCrossfadeTransition = clip.TailCrossfadeTransition,
                HeadCrossfadeEasing = clip.HeadCrossfadeEasing,
                TailCrossfadeEasing = clip.TailCrossfadeEasing,
                // Timeline graphics
                GraphicData = clip.GraphicData?.Clone()
            };

            // Save effect stack
            if (clip.Effects != null && clip.Effects.Count > 0)
            {
                foreach (var effect in clip.Effects)
                {
                    // Masks store their shape data before the parameters are copied.
                    if (effect.IsMask) effect.SaveMasksData();
                    // OriginalMediaFilePath is anchored like media paths, and a null value comes
                    // back from MakePathRelative as an empty string. The effect's Order is saved
                    // so that ToTimelineClip can restore the stack order.
                    var projEffect = new ProjectClipEffect
                    {
                        Id = effect.Id,
                        Name = effect.Name,
                        Category = effect.Category,
                        SubCategory = effect.SubCategory,
                        Description = effect.Description,
                        IconGeometry = effect.IconGeometry,
                        IsEnabled = effect.IsEnabled,
                        IsExpanded = effect.IsExpanded,
                        Order = effect.Order,
                        CustomName = effect.CustomName,
                        // Chroma Key — persisted so reloads keep the picked
                        // key colour even for non-default keys.
                        KeyColorHex = effect.KeyColorHex,
                        IsStabilized = effect.IsStabilized,
                        OriginalMediaFilePath = MakePathRelative(effect.OriginalMediaFilePath!, projectFilePath!)
                    };

                    // Each parameter is copied with its range and metadata. The Options array is
                    // cloned, so the saved model does not share the effect's array.
                    foreach (var param in effect.Parameters)
                    {
                        projEffect.Parameters.Add(new ProjectEffectParameter
                        {
                            Name = param.Name,
                            DisplayName = param.DisplayName,
                            Value = param.Value,
                            MinValue = param.MinValue,
                            MaxValue = param.MaxValue,
                            DefaultValue = param.DefaultValue,
                            Step = param.Step,
                            Unit = param.Unit,
                            Options = param.Options != null ? (string[])param.Options.Clone() : null,
                            IsColor = param.IsColor,
                            ColorHex = param.ColorHex,
                            DefaultColorHex = param.DefaultColorHex
                        });
                    }

                    // Keyframes are saved only when the effect has a keyframe track, along with
                    // that track's Enabled flag. Value and colour dictionaries are copied into new
                    // dictionaries with case-insensitive keys.
                    if (effect.KeyframeTrack != null)
                    {
                        projEffect.KeyframeTrackEnabled = effect.KeyframeTrack.Enabled;
                        foreach (var kf in effect.KeyframeTrack.Keyframes)
                        {
                            projEffect.Keyframes.Add(new ProjectEffectKeyframe
                            {
                                Time = kf.Time,
                                Easing = kf.Easing,
                                Values = new Dictionary<string, double>(kf.Values, System.StringComparer.OrdinalIgnoreCase),
                                ColorValues = new Dictionary<string, string>(kf.ColorValues, System.StringComparer.OrdinalIgnoreCase)
                            });
                        }
                    }

                    projClip.Effects.Add(projEffect);
                }
            }

            return projClip;
        }

        /// <summary>
        /// Builds a live TimelineClip from a saved one; projectFilePath resolves the anchored LUT
        /// and effect media paths. A SourceRotation of 0 takes the media item's Rotation, so a
        /// rotation of 90 found by the load-time probe applies. Camera height is migrated: saved
        /// PosY 0 with PosZ 600 becomes PosY 600 and PosZ 0, both zero gives PosY 800 and PosZ 0,
        /// and a non-zero PosY keeps both values as saved.
        /// </summary>
        private static TimelineClip ToTimelineClip(ProjectClip projClip, Dictionary<Guid, MediaItem> mediaMap, int canvasW, int canvasH, string projectFilePath)
        {
            MediaItem? mediaItem = null;
            // Guid.Empty marks a clip saved without media. An Id that is missing from mediaMap, as
            // for a rejected or absent item, also leaves mediaItem null.
            if (projClip.MediaItemId != Guid.Empty)
            {
                mediaMap.TryGetValue(projClip.MediaItemId, out mediaItem);
            }

            // If no media item found but graphic data exists or it's an adjustment clip, generate a synthetic media item for display backwards compatibility
            if (mediaItem == null && (projClip.GraphicData != null || projClip.IsAdjustmentClip))
            {
                // The placeholder gets a new random Id on every load and is not added to the pool
                // or to mediaMap. Each such clip therefore gets its own item, typed Image, with
                // the clip's name and duration.
                mediaItem = new MediaItem
                {
                    Id = Guid.NewGuid(),
                    FileName = projClip.Name,
                    Type = MediaType.Image,
                    Duration = projClip.Duration
                };
            }

            // Loading is also a migration step. Zero or negative numeric values count as unset and
            // get defaults: Scale 1, CameraFov 68, CameraFocalLength 50,
            // CameraBlurAmount 2.8, CameraFocusDistance 800, LevelsWhitePoint 255, Curves
            // 25/50/75, CreativeLookIntensity 100; a negative Volume gets 1, while 0 is a muted
            // clip. ScaleX and ScaleY fall back to Scale before 1.
            // Opacity is clamped to 0..1 and Pan to -1..1. Range limits at or below 10 (0.1 for
            // the scale limit) are replaced by defaults such as 5000, 1920 or 360.
            var timelineClip = new TimelineClip
            {
                Id = projClip.Id,
                MediaItem = mediaItem,
                Name = projClip.Name,
                TrackIndex = projClip.TrackIndex,
                StartTime = projClip.StartTime,
                Duration = projClip.Duration,
                SourceStartTime = projClip.SourceStartTime,
                // Adjustment clips saved with one of the grade colours get the
                // base adjustment-layer colour.
                ColorHex = projClip.IsAdjustmentClip &&
                    (projClip.ColorHex == TimelineClip.AdjustmentLayerGradeHex ||
                     projClip.ColorHex == TimelineClip.AdjustmentLayerGradeHighAlphaHex)
                    ? TimelineClip.AdjustmentLayerBaseColorHex
                    : projClip.ColorHex,
                IsSplitTail = projClip.IsSplitTail,
                // Position & Scaling
                PositionX = projClip.PositionX,
                PositionY = projClip.PositionY,
                CenterPointX = projClip.CenterPointX,
                CenterPointY = projClip.CenterPointY,
                // Set before the scales: in uniform mode each scale setter overwrites the other two.
                IsUniformScale = projClip.IsUniformScale,
                Scale = projClip.Scale > 0 ? projClip.Scale : 1.0,
                ScaleX = projClip.ScaleX > 0 ? projClip.ScaleX : (projClip.Scale > 0 ? projClip.Scale : 1.0),
                ScaleY = projClip.ScaleY > 0 ? projClip.ScaleY : (projClip.Scale > 0 ? projClip.Scale : 1.0),
                IsCropBeforeTransform = projClip.IsCropBeforeTransform,
                // Rotation
                Rotation = projClip.Rotation,
                SourceRotation = projClip.SourceRotation != 0 ? projClip.SourceRotation : mediaItem?.Rotation ?? 0.0,
                RotationX = projClip.RotationX,
                RotationY = projClip.RotationY,
                RotationZ = projClip.RotationZ,
                PositionZ = projClip.PositionZ,
                ScaleZ = projClip.ScaleZ > 0 ? projClip.ScaleZ : 1.0,
                // Opacity & Blend
                Opacity = Math.Clamp(projClip.Opacity, 0.0, 1.0),
                IsTransformBypassed = projClip.IsTransformBypassed,
                BlendMode = string.IsNullOrEmpty(projClip.BlendMode) ? "Normal" : projClip.BlendMode,
                // Flip
                IsFlippedHorizontally = projClip.IsFlippedHorizontally,
                IsFlippedVertically = projClip.IsFlippedVertically,
                // Audio
                Volume = projClip.Volume >= 0 ? projClip.Volume : 1.0,
                Pan = Math.Clamp(projClip.Pan, -1.0, 1.0),
                // Playback
                Speed = projClip.Speed > 0 ? projClip.Speed : 1.0,
                IsReversed = projClip.IsReversed,
                IsAudioMuted = projClip.IsAudioMuted,
                IsVideoMuted = projClip.IsVideoMuted,
                // Layer
                ZIndex = projClip.ZIndex,
                IsSplitHead = projClip.IsSplitHead,
                // Lock, group, and adjustment layers
                IsLocked = projClip.IsLocked,
                GroupId = projClip.GroupId,
                IsAdjustmentClip = projClip.IsAdjustmentClip,
                ChildLayerIds = new System.Collections.ObjectModel.ObservableCollection<Guid>(projClip.ChildLayerIds ?? new List<Guid>()),
                // Space 3D
                IsSpace3D = projClip.IsSpace3D,
                Space3DDepth = projClip.Space3DDepth,
                Space3DDepthRangeLimit = projClip.Space3DDepthRangeLimit > 10.0 ? projClip.Space3DDepthRangeLimit : 5000.0,
                Space3DScale = projClip.Space3DScale > 0 ? projClip.Space3DScale : 1.0,
                Space3DScaleRangeLimit = projClip.Space3DScaleRangeLimit > 0.1 ? projClip.Space3DScaleRangeLimit : 2.0,
                Space3DPosX = projClip.Space3DPosX,
                Space3DPosXRangeLimit = projClip.Space3DPosXRangeLimit > 10.0 ? projClip.Space3DPosXRangeLimit : 1920.0,
                Space3DPosY = projClip.Space3DPosY,
                Space3DPosYRangeLimit = projClip.Space3DPosYRangeLimit > 10.0 ? projClip.Space3DPosYRangeLimit : 5000.0,
                Space3DPosZ = projClip.Space3DPosZ,
                Space3DPosZRangeLimit = projClip.Space3DPosZRangeLimit > 10.0 ? projClip.Space3DPosZRangeLimit : 5000.0,
                Space3DRotationX = projClip.Space3DRotationX,
                Space3DRotationXRangeLimit = projClip.Space3DRotationXRangeLimit > 10.0 ? projClip.Space3DRotationXRangeLimit : 360.0,
                Space3DRotationY = projClip.Space3DRotationY,
                Space3DRotationYRangeLimit = projClip.Space3DRotationYRangeLimit > 10.0 ? projClip.Space3DRotationYRangeLimit : 360.0,
                Space3DRotationZ = projClip.Space3DRotationZ,
                Space3DRotationZRangeLimit = projClip.Space3DRotationZRangeLimit > 10.0 ? projClip.Space3DRotationZRangeLimit : 360.0,
                // Camera
                CameraPosX = projClip.CameraPosX,
                CameraPosXRangeLimit = projClip.CameraPosXRangeLimit > 10.0 ? projClip.CameraPosXRangeLimit : 5000.0,
                CameraPosY = (projClip.CameraPosY == 0.0 && projClip.CameraPosZ != 0.0) ? projClip.CameraPosZ : (projClip.CameraPosY != 0.0 ? projClip.CameraPosY : 800.0),
                CameraPosYRangeLimit = projClip.CameraPosYRangeLimit > 10.0 ? projClip.CameraPosYRangeLimit : 5000.0,
                CameraPosZ = (projClip.CameraPosY == 0.0 && projClip.CameraPosZ != 0.0) ? 0.0 : projClip.CameraPosZ,
                CameraPosZRangeLimit = projClip.CameraPosZRangeLimit > 10.0 ? projClip.CameraPosZRangeLimit : 5000.0,
                CameraPitch = projClip.CameraPitch,
                CameraYaw = projClip.CameraYaw,
                CameraRoll = projClip.CameraRoll,
                ScenePitch = projClip.ScenePitch,
                SceneYaw = projClip.SceneYaw,
                SceneRoll = projClip.SceneRoll,
                CameraAnchorPoint = projClip.CameraAnchorPoint,
                CameraFov = projClip.CameraFov > 0 ? projClip.CameraFov : 68.0,
                CameraFocalLength = projClip.CameraFocalLength > 0 ? projClip.CameraFocalLength : 50.0,
                CameraAutoCenter = projClip.CameraAutoCenter,
                CameraDofEnabled = projClip.CameraDofEnabled,
                CameraFocusDistance = projClip.CameraFocusDistance != 0.0 ? projClip.CameraFocusDistance : CameraKeyframe.DefaultFocusDistance,
                CameraBlurAmount = projClip.CameraBlurAmount > 0 ? projClip.CameraBlurAmount : CameraKeyframe.DefaultAperture,
                CameraApertureChangeBlur = projClip.CameraApertureChangeBlur,
                CameraApertureChangeLight = projClip.CameraApertureChangeLight,
                IsFocusOnTargetObject = projClip.IsFocusOnTargetObject,
                CameraFocusTargetId = projClip.CameraFocusTargetId,
                Space3DGroupColor = projClip.Space3DGroupColor,
                Space3DParentId = projClip.Space3DParentId,
                // Animation & UI
                MotionTrack = projClip.MotionKeyframes != null ? CreateMotionKeyframeTrack(projClip.MotionKeyframes, projClip.MotionTrackEnabled) : null,
                DeformTrack = projClip.DeformKeyframes != null ? CreateDeformKeyframeTrack(projClip.DeformKeyframes, projClip.DeformTrackEnabled) : null,
                CropTrack = projClip.CropKeyframes != null ? CreateCropKeyframeTrack(projClip.CropKeyframes, projClip.CropTrackEnabled) : null,
                Space3DTrack = projClip.Space3DKeyframes != null ? CreateSpace3DKeyframeTrack(projClip.Space3DKeyframes, projClip.Space3DTrackEnabled) : null,
                CameraTrack = projClip.CameraKeyframes != null ? CreateCameraKeyframeTrack(projClip.CameraKeyframes, projClip.CameraTrackEnabled) : null,
                CropLeft = projClip.CropLeft,
                CropTop = projClip.CropTop,
                CropRight = projClip.CropRight,
                CropBottom = projClip.CropBottom,
                CropCornerRadius = projClip.CropCornerRadius,
                CropRotation = projClip.CropRotation,
                CropFeather = projClip.CropFeather,
                IsMotionKeysFrozen = projClip.MotionKeysFrozen,
                MotionPresetName = projClip.MotionPresetName,
                ModifiesClipId = projClip.ModifiesClipId,
                ClipThumbnailPath = projClip.ClipThumbnailPath,
                // Color correction
                Filter = string.IsNullOrEmpty(projClip.Filter) ? VideoFilterNames.None : projClip.Filter,
                Exposure = projClip.Exposure,
                Brightness = projClip.Brightness,
                Contrast = projClip.Contrast,
                Saturation = projClip.Saturation,
                Gamma = projClip.Gamma,
                Highlights = projClip.Highlights,
                Midtones = projClip.Midtones,
                Shadows = projClip.Shadows,
                Temperature = projClip.Temperature,
                Tint = projClip.Tint,
                Hue = projClip.Hue,
                Vibrance = projClip.Vibrance,
                InvertColors = projClip.InvertColors,
                Whites = projClip.Whites,
                Blacks = projClip.Blacks,
                LiftHue = projClip.LiftHue,
                LiftSaturation = projClip.LiftSaturation,
                LiftLuminance = projClip.LiftLuminance,
                GammaHue = projClip.GammaHue,
                GammaSaturation = projClip.GammaSaturation,
                GammaLuminance = projClip.GammaLuminance,
                GainHue = projClip.GainHue,
                GainSaturation = projClip.GainSaturation,
                GainLuminance = projClip.GainLuminance,
                OffsetHue = projClip.OffsetHue,
                OffsetSaturation = projClip.OffsetSaturation,
                OffsetLuminance = projClip.OffsetLuminance,
                LevelsBlackPoint = projClip.LevelsBlackPoint,
                LevelsMidpoint = projClip.LevelsMidpoint > 0 ? projClip.LevelsMidpoint : 1.0,
                LevelsWhitePoint = projClip.LevelsWhitePoint > 0 ? projClip.LevelsWhitePoint : 255.0,
                LevelsOutputBlack = projClip.LevelsOutputBlack,
                LevelsOutputWhite = projClip.LevelsOutputWhite > 0 ? projClip.LevelsOutputWhite : 255.0,
                ColorBalanceRed = projClip.ColorBalanceRed,
                ColorBalanceGreen = projClip.ColorBalanceGreen,
                ColorBalanceBlue = projClip.ColorBalanceBlue,
                CurvesShadows = projClip.CurvesShadows > 0 ? projClip.CurvesShadows : 25.0,
                CurvesMidtones = projClip.CurvesMidtones > 0 ? projClip.CurvesMidtones : 50.0,
                CurvesHighlights = projClip.CurvesHighlights > 0 ? projClip.CurvesHighlights : 75.0,
                ColorizeHue = projClip.ColorizeHue,
                ColorizeSaturation = projClip.ColorizeSaturation,
                ColorizeAmount = projClip.ColorizeAmount,
                Grayscale = projClip.Grayscale,
                Sepia = projClip.Sepia,
                CreativeLook = string.IsNullOrEmpty(projClip.CreativeLook) ? VideoFilterNames.None : projClip.CreativeLook,
                CreativeLookIntensity = projClip.CreativeLookIntensity > 0 ? projClip.CreativeLookIntensity : 100.0,
                LutPath = MakePathAbsolute(projClip.LutPath!, projectFilePath),
                IsColorAdjustBypassed = projClip.IsColorAdjustBypassed,
                // Transitions
                FadeInDuration = projClip.FadeInDuration,
                FadeOutDuration = projClip.FadeOutDuration,
                FadeInTransition = string.IsNullOrEmpty(projClip.FadeInTransition) ? TransitionNames.Cross : projClip.FadeInTransition,
                FadeOutTransition = string.IsNullOrEmpty(projClip.FadeOutTransition) ? TransitionNames.Cross : projClip.FadeOutTransition,
                CrossfadeTransition = string.IsNullOrEmpty(projClip.CrossfadeTransition) ? TransitionNames.Cross : projClip.CrossfadeTransition,
                FadeInEasing = string.IsNullOrEmpty(projClip.FadeInEasing) ? Keyframe.LinearEasing : projClip.FadeInEasing,
                FadeOutEasing = string.IsNullOrEmpty(projClip.FadeOutEasing) ? Keyframe.LinearEasing : projClip.FadeOutEasing,
                CrossfadeEasing = string.IsNullOrEmpty(projClip.CrossfadeEasing) ? Keyframe.LinearEasing : projClip.CrossfadeEasing,
                HeadCrossfadeTransition = string.IsNullOrEmpty(projClip.HeadCrossfadeTransition) ? projClip.CrossfadeTransition : projClip.HeadCrossfadeTransition,
                TailCrossfadeTransition = string.IsNullOrEmpty(projClip.TailCrossfadeTransition) ? projClip.CrossfadeTransition : projClip.TailCrossfadeTransition,
                HeadCrossfadeEasing = string.IsNullOrEmpty(projClip.HeadCrossfadeEasing) ? projClip.CrossfadeEasing : projClip.HeadCrossfadeEasing,
                TailCrossfadeEasing = string.IsNullOrEmpty(projClip.TailCrossfadeEasing) ? projClip.CrossfadeEasing : projClip.TailCrossfadeEasing,
                GraphicData = projClip.GraphicData
            };

            // Selective range, shade and smooth values are restored for at most eight bands. A
            // shorter list leaves the remaining bands at whatever a new TimelineClip holds; for
            // example, a list of five sets bands 0 to 4.
            if (projClip.SelectiveRanges != null) for (int i = 0; i < Math.Min(8, projClip.SelectiveRanges.Count); i++) timelineClip.SetSelectiveRange(i, projClip.SelectiveRanges[i]);
            if (projClip.SelectiveShades != null) for (int i = 0; i < Math.Min(8, projClip.SelectiveShades.Count); i++) timelineClip.SetSelectiveShade(i, projClip.SelectiveShades[i]);
            if (projClip.SelectiveSmooths != null) for (int i = 0; i < Math.Min(8, projClip.SelectiveSmooths.Count); i++) timelineClip.SetSelectiveSmooth(i, projClip.SelectiveSmooths[i]);

            // Hue, saturation and luminance are restored only when all three lists exist. The band
            // count comes from the hue list, and the other two lists are bounds-checked, so eight
            // hues with five saturations set saturation bands 0 to 4 only.
            if (projClip.SelectiveHues != null && projClip.SelectiveSats != null && projClip.SelectiveLums != null)
            {
                for (int i = 0; i < Math.Min(8, projClip.SelectiveHues.Count); i++)
                {
                    if (i < projClip.SelectiveHues.Count) timelineClip.SetSelectiveHue(i, projClip.SelectiveHues[i]);
                    if (i < projClip.SelectiveSats.Count) timelineClip.SetSelectiveSat(i, projClip.SelectiveSats[i]);
                    if (i < projClip.SelectiveLums.Count) timelineClip.SetSelectiveLum(i, projClip.SelectiveLums[i]);
                }
            }

            // Restore shadow timings after the normal durations are set
            timelineClip.RestoreShadowedFadeIn(projClip.ShadowedFadeInDuration);
            timelineClip.RestoreShadowedFadeOut(projClip.ShadowedFadeOutDuration);

            // Load effect stack
            if (projClip.Effects != null && projClip.Effects.Count > 0)
            {
                // Any effects a new TimelineClip starts with are removed, then the saved effects
                // are added in ascending Order. OrderBy is stable, so equal Order values keep file
                // order. A clip with no saved effects keeps the effects it was created with.
                timelineClip.Effects.Clear();
                foreach (var projEffect in projClip.Effects.OrderBy(effect => effect.Order))
                {
                    // A catalog definition supplies the current parameter set and defaults. An
                    // unknown name yields a placeholder that carries the saved Id and descriptive
                    // fields instead.
                    var definition = ClipEffectCatalog.CreateEffect(projEffect.Name);
                    if (definition == null)
                    {
                        // Backwards compat: if the named definition is no longer in the
                        // catalog, fall back to a placeholder carrying the saved metadata.
                        definition = new ClipEffect
                        {
                            Id = projEffect.Id,
                            Name = projEffect.Name,
                            Category = projEffect.Category,
                            SubCategory = projEffect.SubCategory,
                            Description = projEffect.Description,
                            IconGeometry = projEffect.IconGeometry,
                            Order = projEffect.Order
                        };
                    }

                    // The saved flags, Order and anchored media path override the catalog
                    // defaults. The custom name and key colour replace the definition's values
                    // only when the saved text is not blank.
                    definition.IsEnabled = projEffect.IsEnabled;
                    definition.IsExpanded = projEffect.IsExpanded;
                    definition.IsStabilized = projEffect.IsStabilized;
                    definition.OriginalMediaFilePath = MakePathAbsolute(projEffect.OriginalMediaFilePath!, projectFilePath);
                    definition.Order = projEffect.Order;
                    if (!string.IsNullOrWhiteSpace(projEffect.CustomName))
                    {
                        definition.CustomName = projEffect.CustomName;
                    }

                    // Chroma Key — restore the key colour before the parameter loop.
                    if (!string.IsNullOrWhiteSpace(projEffect.KeyColorHex))
                    {
                        definition.KeyColorHex = projEffect.KeyColorHex;
                    }

                    // A keyframe track is rebuilt only when at least one keyframe was saved;
                    // otherwise the definition keeps its own track. Keyframes with a blank easing
                    // get the smooth easing, and IsAnimated is copied from the rebuilt track.
                    if (projEffect.Keyframes != null && projEffect.Keyframes.Count > 0)
                    {
                        var tr = new EffectKeyframeTrack { Enabled = projEffect.KeyframeTrackEnabled };
                        foreach (var pk in projEffect.Keyframes)
                        {
                            var k = new EffectKeyframe { Time = pk.Time, Easing = string.IsNullOrWhiteSpace(pk.Easing) ? Keyframe.SmoothEasing : pk.Easing };
                            foreach (var kv in pk.Values ?? new Dictionary<string, double>()) k.SetValue(kv.Key, kv.Value);
                            foreach (var kv in pk.ColorValues ?? new Dictionary<string, string>()) k.SetColor(kv.Key, kv.Value);
                            tr.Keyframes.Add(k);
                        }
                        definition.KeyframeTrack = tr;
                        definition.IsAnimated = tr.IsAnimated;
                    }

                    // Mask params are synced while restoring saved values; parameters
                    // missing from the current definition are appended.
                    if (definition.IsMask) definition.IsSyncingMaskParams = true;
                    // The try/finally resets IsSyncingMaskParams even when a parameter assignment
                    // throws, so a failed restore does not leave the mask in syncing mode.
                    try
                    {
                        foreach (var projParam in projEffect.Parameters)
                        {
                            // Saved parameters are matched by name. A match takes the saved value,
                            // takes the colour fields only when they are not blank, and takes
                            // IsColor only when it is true. An unmatched name is appended with all
                            // of its saved metadata. Parameters that the definition has but the
                            // file lacks keep their catalog defaults.
                            var existing = definition.GetParam(projParam.Name);
                            if (existing != null)
                            {
                                existing.Value = projParam.Value;
                                if (!string.IsNullOrWhiteSpace(projParam.ColorHex)) existing.ColorHex = projParam.ColorHex;
                                if (!string.IsNullOrWhiteSpace(projParam.DefaultColorHex)) existing.DefaultColorHex = projParam.DefaultColorHex;
                                if (projParam.IsColor) existing.IsColor = true;
                            }
                            else
                            {
                                // Param no longer exists in the current definition — append it
                                // so renames/upgrades don't silently drop saved values.
                                definition.Parameters.Add(new EffectParameter
                                {
                                    Name = projParam.Name,
                                    DisplayName = projParam.DisplayName,
                                    Value = projParam.Value,
                                    MinValue = projParam.MinValue,
                                    MaxValue = projParam.MaxValue,
                                    DefaultValue = projParam.DefaultValue,
                                    Step = projParam.Step,
                                    Unit = projParam.Unit,
                                    Options = projParam.Options,
                                    IsColor = projParam.IsColor,
                                    ColorHex = projParam.ColorHex,
                                    DefaultColorHex = projParam.DefaultColorHex
                                });
                            }
                        }
                    }
                    finally
                    {
                        if (definition.IsMask) definition.IsSyncingMaskParams = false;
                    }

                    // Build the colour-gradient node collections from the restored
                    // GradientStops param. Must run AFTER the parameter restore above
                    // so a reloaded project keeps its curve and regenerates the LUT.
                    if (definition.IsGradientMap) definition.InitOrLoadGradientStops();

                    // Mask effects load their shapes from the restored parameters.
                    if (definition.IsMask) definition.InitOrLoadMasks(true);

                    timelineClip.Effects.Add(definition);
                }
                // The effect-change notification is raised once, after the whole stack is rebuilt,
                // rather than once per effect.
                timelineClip.NotifyEffectsChanged();
            }

            return timelineClip;
        }

        // Stores paths inside the project folder relative to it, so a moved project
        // still resolves its media. Paths outside the project folder (or an empty
        // anchor) stay absolute. Inverse of MakePathAbsolute.
        internal static string MakePathRelative(string absolutePath, string projectFilePath)
        {
            // If either path is empty, the input is returned, with null turned into an empty
            // string. A caller without a project location therefore stores paths unchanged.
            if (string.IsNullOrEmpty(absolutePath) || string.IsNullOrEmpty(projectFilePath)) return absolutePath ?? string.Empty;
            try
            {
                var projectDir = Path.GetDirectoryName(Path.GetFullPath(projectFilePath)) ?? string.Empty;
                var dir = Path.GetDirectoryName(Path.GetFullPath(absolutePath)) ?? string.Empty;
                // The case-insensitive prefix test on folder strings is followed by the ".." check
                // below, which rejects false matches. Example with project C:\Proj\p: media
                // C:\Proj\Media\a.mp4 becomes .\Media\a.mp4. Media in C:\Proj2 passes the prefix
                // test, but its relative form ..\Proj2\a.mp4 starts with "..", so it stays
                // absolute. Media in C:\ passes the reverse test and is rejected the same way.
                if (dir.StartsWith(projectDir, StringComparison.OrdinalIgnoreCase)
                    || projectDir.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                {
                    var rel = Path.GetRelativePath(projectDir, absolutePath);
                    // Only paths in or below the project folder get the anchor. The prefix lets
                    // MakePathAbsolute tell them apart from stored absolute paths.
                    if (!rel.StartsWith("..")) return RelativeMediaAnchor + rel;
                }
            }
            catch { /* unanchorable → keep absolute */ }
            // Reached when neither folder is a prefix of the other, as with another drive, when
            // the relative form climbs out with "..", or when path normalisation throws.
            return absolutePath; // e.g. another drive → stays absolute
        }

        // Inverse of MakePathRelative: anchored paths resolve against the project folder,
        // otherwise the stored path is used as-is (old/external projects).
        private static string MakePathAbsolute(string relativePath, string projectFilePath)
        {
            // Mirrors the early exit in MakePathRelative. With no project path, an anchored path
            // is returned still anchored rather than resolved.
            if (string.IsNullOrEmpty(relativePath) || string.IsNullOrEmpty(projectFilePath)) return relativePath ?? string.Empty;
            if (relativePath.StartsWith(RelativeMediaAnchor, StringComparison.OrdinalIgnoreCase))
            {
                var projectDir = Path.GetDirectoryName(Path.GetFullPath(projectFilePath)) ?? string.Empty;
                // The anchor is stripped, the rest is combined with the project folder, and
                // GetFullPath normalises the result: .\Media\a.mp4 under project C:\Proj\p becomes
                // C:\Proj\Media\a.mp4. During a snapshot restore, the folder is the temp folder.
                return Path.GetFullPath(Path.Combine(projectDir, relativePath.Substring(RelativeMediaAnchor.Length)));
            }
            // Unanchored values, including absolute paths and any relative path without the
            // prefix, are returned exactly as stored.
            return relativePath;
        }

        /// <summary>
        /// Rebuilds motion keyframes for LoadFrom. Negative times move to 0, Scale and ScaleZ at or
        /// below 0 become 1, ScaleX and ScaleY are passed as saved, and a blank easing becomes the
        /// smooth easing. Example: a key at -0.5 s with Scale 0 loads at 0 s with Scale 1.
        /// </summary>
        private static MotionKeyframeTrack CreateMotionKeyframeTrack(List<ProjectMotionKeyframe> keys, bool enabled)
        {
            var motionTrack = new MotionKeyframeTrack();
            // Select is deferred, so the keyframe objects are created as LoadFrom enumerates the
            // sequence. The enabled flag is passed to LoadFrom along with them.
            motionTrack.LoadFrom(keys.Select(k => new MotionKeyframe
            {
                Time = Math.Max(0.0, k.Time), // Pre-roll keyframes at T<0 migrate to start-anchor at T=0.
                PositionX = k.PositionX,
                PositionY = k.PositionY,
                Scale = k.Scale <= 0 ? 1.0 : k.Scale,
                ScaleX = k.ScaleX,
                ScaleY = k.ScaleY,
                Rotation = k.Rotation,
                RotationX = k.RotationX,
                RotationY = k.RotationY,
                RotationZ = k.RotationZ,
                ScaleZ = k.ScaleZ <= 0 ? 1.0 : k.ScaleZ,
                PositionZ = k.PositionZ,
                CenterPointX = k.CenterPointX,
                CenterPointY = k.CenterPointY,
                Easing = string.IsNullOrWhiteSpace(k.Easing) ? Keyframe.SmoothEasing : k.Easing
            }), enabled);
            return motionTrack;
        }

        /// <summary>
        /// Deform keyframes keep every shape value as saved. Only the time is clamped to 0 or more,
        /// and a blank easing is replaced with the smooth easing.
        /// </summary>
        private static DeformKeyframeTrack CreateDeformKeyframeTrack(List<ProjectDeformKeyframe> keys, bool enabled)
        {
            var deformTrack = new DeformKeyframeTrack();
            deformTrack.LoadFrom(keys.Select(k => new DeformKeyframe
            {
                Time = Math.Max(0.0, k.Time),
                Easing = string.IsNullOrWhiteSpace(k.Easing) ? Keyframe.SmoothEasing : k.Easing,
                SkewX = k.SkewX,
                SkewY = k.SkewY,
                Pinch = k.Pinch,
                PinchRadius = k.PinchRadius,
                ScaleWidth = k.ScaleWidth,
                ScaleHeight = k.ScaleHeight,
                EdgeLeft = k.EdgeLeft,
                EdgeRight = k.EdgeRight,
                EdgeTop = k.EdgeTop,
                EdgeBottom = k.EdgeBottom,
                CurveTop = k.CurveTop,
                CurveBottom = k.CurveBottom,
                CurveLeft = k.CurveLeft,
                CurveRight = k.CurveRight,
                RadiusTopLeft = k.RadiusTopLeft,
                RadiusTopRight = k.RadiusTopRight,
                RadiusBottomRight = k.RadiusBottomRight,
                RadiusBottomLeft = k.RadiusBottomLeft
            }), enabled);
            return deformTrack;
        }

        /// <summary>
        /// Crop keyframes keep their edges, corner radius, rotation and feather as saved. Only the
        /// time is clamped to 0 or more, and a blank easing is replaced.
        /// </summary>
        private static CropKeyframeTrack CreateCropKeyframeTrack(List<ProjectCropKeyframe> keys, bool enabled)
        {
            var cropTrack = new CropKeyframeTrack();
            cropTrack.LoadFrom(keys.Select(k => new CropKeyframe
            {
                Time = Math.Max(0.0, k.Time),
                Easing = string.IsNullOrWhiteSpace(k.Easing) ? Keyframe.SmoothEasing : k.Easing,
                Left = k.Left,
                Top = k.Top,
                Right = k.Right,
                Bottom = k.Bottom,
                CornerRadius = k.CornerRadius,
                Rotation = k.Rotation,
                Feather = k.Feather
            }), enabled);
            return cropTrack;
        }

        /// <summary>
        /// Camera keyframes default the focal length to 50 and the blur to the default aperture
        /// when the saved value is zero or less. FocusDistance and Fov are passed as saved.
        /// </summary>
        private static CameraKeyframeTrack CreateCameraKeyframeTrack(List<ProjectCameraKeyframe> keys, bool enabled)
        {
            var camTrack = new CameraKeyframeTrack();
            camTrack.LoadFrom(keys.Select(k => new CameraKeyframe
            {
                Time = Math.Max(0.0, k.Time),
                Easing = string.IsNullOrWhiteSpace(k.Easing) ? Keyframe.SmoothEasing : k.Easing,
                PosX = k.PosX,
                PosY = k.PosY,
                PosZ = k.PosZ,
                Pitch = k.Pitch,
                Yaw = k.Yaw,
                Roll = k.Roll,
                ScenePitch = k.ScenePitch,
                SceneYaw = k.SceneYaw,
                SceneRoll = k.SceneRoll,
                Fov = k.Fov,
                FocalLength = k.FocalLength > 0 ? k.FocalLength : 50.0,
                AnchorPoint = k.AnchorPoint,
                AutoCenter = k.AutoCenter,
                DofEnabled = k.DofEnabled,
                FocusDistance = k.FocusDistance,
                BlurAmount = k.BlurAmount > 0 ? k.BlurAmount : CameraKeyframe.DefaultAperture,
                ChangeBlur = k.ChangeBlur,
                ChangeLight = k.ChangeLight
            }), enabled);
            return camTrack;
        }

        private static Space3DKeyframeTrack CreateSpace3DKeyframeTrack(List<ProjectSpace3DKeyframe> keys, bool enabled)
        {
            // Unlike the other tracks, the saved Space 3D keyframes are passed to LoadFrom as they
            // are, with no time clamp or easing default here, and Enabled is set on the track
            // before loading.
            var s3dTrack = new Space3DKeyframeTrack { Enabled = enabled };
            s3dTrack.LoadFrom(keys);
            return s3dTrack;
        }
        #endregion

        #region Maths & helpers

        // Maps (current/total) into a [start..end] percentage range — returns the end
        // value when total is 0 instead of dividing by zero.
        private static int MapProgress(int current, int total, int start, int end)
        {
            // A total of zero or less returns end. An empty list therefore jumps straight to the
            // phase's final value; for example, a project without media reports 25.
            if (total <= 0) return end;
            var fraction = Math.Clamp((double)current / total, 0.0, 1.0);
            // The fraction is clamped to 0..1, so a current value beyond total cannot go past end.
            // Example: 1 of 3 in the 0..25 band gives 8.33, which rounds to 8; 30 of 60 in the
            // 25..85 band gives 25 + 0.5 × 60 = 55.
            return (int)Math.Round(start + fraction * (end - start));
        }

        #endregion
    }
}
