/*
 * Reads an FCP7 XMEML file and turns its first sequence into a ProjectModel plus an
 * XmemlImportReport. Import loads the XML through ProgressStream and parses the media pool of file
 * resources and the sequence's tracks, clipitems, transitions, effects and markers. It then runs
 * the other parts of this class in a fixed order: track placement per track, transition mapping,
 * link grouping, and then media resolution, clip building, effects, transitions and annotations
 * for each group, followed by still durations and normalisation. Progress runs through bands set
 * by the Progress constants, and MapFraction maps each phase onto its band. Failures to read the
 * file surface as InvalidDataException.
 */
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using WelvoVan.Models;
using Path = System.IO.Path;

namespace WelvoVan.Services;

public static partial class XmemlImportService
{
    /// <summary>
    /// Length given to image media items until ApplyStillImageDurations replaces it with the length
    /// of their longest clip.
    /// </summary>
    public const double DefaultStillDurationSeconds = 5.0;

    /// <summary>
    /// Progress percentages at the end of each phase: loading fills 0-22, the media pool 22-26,
    /// clipitem parsing 26-62, track placement 62-70, transition mapping 70-76 and clip building
    /// 76-96. A value of 100 is reported when the import is done.
    /// </summary>
    private const int ProgressFileLoaded = 22;
    private const int ProgressMediaPoolRead = 26;
    private const int ProgressItemsParsed = 62;
    private const int ProgressTracksPlaced = 70;
    private const int ProgressTransitionsMapped = 76;
    private const int ProgressClipsBuilt = 96;

    /// <summary>
    /// Read-only wrapper around a FileStream that reports the byte position after every read that
    /// returned data, so the XML loader drives the loading progress. Seeking, setting Position and
    /// writing throw, and Length is the size passed in rather than one read from the file.
    /// </summary>
    private sealed class ProgressStream : Stream
    {
        private readonly FileStream _fs;
        private readonly long _total;
        private readonly Action<long> _onProgress;

        public ProgressStream(string path, long total, Action<long> onProgress)
        {
            // Opens the file for sequential reads with a 65536-byte buffer; FileShare.Read lets
            // other readers open the file at the same time.
            _fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, false);
            _total = total;
            _onProgress = onProgress;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => _total;
        public override long Position { get => _fs.Position; set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = _fs.Read(buffer, offset, count);
            if (n > 0) _onProgress(_fs.Position);
            return n;
        }

        public override int Read(Span<byte> buffer)
        {
            int n = _fs.Read(buffer);
            if (n > 0) _onProgress(_fs.Position);
            return n;
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void Flush() { }
        protected override void Dispose(bool disposing) { if (disposing) _fs.Dispose(); base.Dispose(disposing); }
    }

    /// <summary>
    /// One fade or crossfade for a clip, built by BuildTransitionMapping. Edge tells which side of
    /// the clip it belongs to, and DurationFrames is counted in sequence frames.
    /// </summary>
    private sealed class TransitionMapping
    {
        public XmemlClipEdge Edge { get; set; }
        public string TransitionName { get; set; } = "Fade";
        public double DurationFrames { get; set; }
        public string Label { get; set; } = string.Empty;
    }

    /// <summary>
    /// One clip to build. Anchor supplies placement and track, VideoItem is null for audio-only
    /// groups, and MergedAudioItem is the audio part whose filters set gain and pan; for audio-only
    /// groups it is the anchor itself.
    /// </summary>
    private sealed class ClipMediaGroup
    {
        public XmemlClipItem Anchor = null!;
        public XmemlClipItem? VideoItem { get; set; }
        public XmemlClipItem? MergedAudioItem { get; set; }
        public bool HasSeparateAudioFile { get; set; }
    }

    /// <summary>
    /// Throws ArgumentException for a blank path and FileNotFoundException for a missing file. It
    /// throws InvalidDataException when the XML cannot be read, is empty or has no sequence.
    /// </summary>
    public static XmemlImportResult Import(string xmlFilePath, IProgress<WorkProgress>? progress = null)
    {
        if (string.IsNullOrWhiteSpace(xmlFilePath))
        {
            throw new ArgumentException("XMEML file path is required.", nameof(xmlFilePath));
        }

        if (!File.Exists(xmlFilePath))
        {
            throw new FileNotFoundException("The selected XMEML file was not found.", xmlFilePath);
        }

        var report = new XmemlImportReport { ProjectName = Path.GetFileNameWithoutExtension(xmlFilePath) };

        var tprog = new ThrottledProgress(progress);
        long fileLen = 0;
        // The file size is read on a best-effort basis. When it is 0, the first step shows the
        // file name, and MapFraction reports the end of the loading band for every read.
        try { fileLen = new FileInfo(xmlFilePath).Length; } catch { }
        tprog.Report(0, "载入FCP7 XML", fileLen > 0 ? FormatBytes(fileLen) : Path.GetFileName(xmlFilePath));

        XDocument document;
        try
        {
            // Any error from opening or reading the file, including XML syntax errors, becomes an
            // InvalidDataException that keeps the original as its inner exception.
            using (var file = new ProgressStream(xmlFilePath, fileLen, pos =>
                tprog.Report(MapFraction(pos, fileLen, 0, ProgressFileLoaded), "载入FCP7 XML", FormatBytes(pos))))
            {
                // The <!DOCTYPE xmeml> that XMEML files carry is skipped, not processed.
                using (var reader = XmlReader.Create(file, new XmlReaderSettings { IgnoreWhitespace = true, DtdProcessing = DtdProcessing.Ignore }))
                    document = XDocument.Load(reader);
            }
        }
        catch (Exception ex)
        {
            throw new InvalidDataException($"Could not parse '{Path.GetFileName(xmlFilePath)}' as FCP7 XML: {ex.Message}", ex);
        }

        if (document.Root == null)
        {
            throw new InvalidDataException("The XML document is empty.");
        }

        tprog.Report(ProgressFileLoaded, "解析文档结构", "读取媒体池");
        // File resources are collected before the sequence so that clipitems can later be matched
        // to them by file id.
        var fileResources = ParseFileResources(document.Root);
        tprog.Report(ProgressMediaPoolRead, "读取媒体池", $"{fileResources.Count} {(fileResources.Count == 1 ? "项" : "项")}素材");
        var sequence = ParseSequence(document.Root, report, tprog);

        // Some FCP7 sequence <media> blocks omit or zero out <width>/<height> even though the actual media
        // resolution is recorded on the <file> resources referenced by the clip items. Without a usable size the
        // importer falls back to 1920x1080 landscape, so infer the timeline resolution from the dominant media
        // resolution instead.
        if (sequence.Width <= 0 || sequence.Height <= 0)
        {
            // Counts how many file resources share each positive width and height.
            var resolutionCounts = new Dictionary<(int w, int h), int>();
            foreach (var f in fileResources.Values)
            {
                if (f.Width <= 0 || f.Height <= 0)
                {
                    continue;
                }
                var key = (f.Width, f.Height);
                resolutionCounts[key] = resolutionCounts.TryGetValue(key, out var n) ? n + 1 : 1;
            }
            var best = (w: 0, h: 0);
            int bestCount = 0;
            long bestArea = 0;
            foreach (var kv in resolutionCounts)
            {
                long area = (long)kv.Key.w * kv.Key.h;
                // The most common size wins, and ties go to the larger area: two 1080x1920 files
                // and one 1920x1080 file give 1080x1920. When no file has a size, the sequence
                // keeps 0 and the 1920x1080 default below applies.
                if (kv.Value > bestCount || (kv.Value == bestCount && area > bestArea))
                {
                    best = kv.Key;
                    bestCount = kv.Value;
                    bestArea = area;
                }
            }
            if (best.w > 0)
            {
                sequence.Width = best.w;
                sequence.Height = best.h;
            }
        }

        double frameRate = sequence.FrameRate;
        // A non-positive frame rate is kept as it is here; FramesToTimeSpan and the marker code
        // substitute 25 where they divide by it.
        int width = sequence.Width > 0 ? sequence.Width : 1920;
        int height = sequence.Height > 0 ? sequence.Height : 1080;

        report.SequenceName = string.IsNullOrEmpty(sequence.Name) ? "XML Project" : sequence.Name;
        report.SequenceWidth = width;
        report.SequenceHeight = height;
        report.SequenceFrameRate = frameRate;
        report.VideoTrackCount = sequence.VideoTracks.Count;
        report.AudioTrackCount = sequence.AudioTracks.Count;

        // Each track + its transitions/clip items in document order. Also keep track structure info.
        int videoTrackCount = sequence.VideoTracks.Count;

        // Video tracks come first, so clip grouping sees video parts before audio parts, and the
        // first video part per file comes from the lowest video track.
        var allTracks = new List<XmemlTrack>();
        allTracks.AddRange(sequence.VideoTracks);
        allTracks.AddRange(sequence.AudioTracks);

        var clipTrackIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        var fileOfClip = new Dictionary<string, XmemlFile?>(StringComparer.Ordinal);
        int totalTracks = allTracks.Count;
        int ti = 0;
        foreach (var track in allTracks)
        {
            // Both branches equal DocumentOrder. ParseSequence numbers video tracks first and
            // audio tracks after them, so audio tracks get indexes from videoTrackCount upward.
            int layerIndex = track.Kind == XmemlMediaKind.Video ? track.DocumentOrder : videoTrackCount + (track.DocumentOrder - videoTrackCount);
            int localOrder = 0;
            foreach (var item in track.ClipItems)
            {
                // Clipitems without an id get one built from their track and position, such as
                // TRACK-2-CLIP-0, because placement, transition mapping and grouping all key clips
                // by id.
                if (string.IsNullOrEmpty(item.Id))
                {
                    item.Id = $"TRACK-{layerIndex}-CLIP-{localOrder}";
                }
                localOrder++;

                // When two clipitems share an id, the later clipitem's track and file replace the
                // earlier one's in these maps.
                clipTrackIndex[item.Id] = layerIndex;
                fileResources.TryGetValue(item.FileId, out var file);
                fileOfClip[item.Id] = file;
                // A clipitem whose file id matches no resource gets an empty path, which
                // ResolveMediaItem treats as a clip with no file.
                item.ResolvedPath = file?.ResolvedPath ?? string.Empty;
            }
            ti++;
            tprog.Report(MapFraction(ti, totalTracks, ProgressItemsParsed, ProgressTracksPlaced), "解析轨道", $"轨道 {ti}/{totalTracks}");
            // Placement runs for each track right after its ids and paths are set. It fills
            // ResolvedStart and ResolvedEnd, which transition mapping adjusts later.
            ComputeTrackPlacements(track, sequence.DurationFrames, report);
        }

        tprog.Report(ProgressTracksPlaced, "解析剪辑", "构建剪辑关联");
        // This must follow placement, because it overwrites the resolved edges of the clips next
        // to each transition.
        var transitionsByAnchor = BuildTransitionMapping(allTracks, report);
        tprog.Report(ProgressTransitionsMapped, "剪辑", "准备剪辑");

        var projectModel = new ProjectModel
        {
            ProjectName = string.IsNullOrEmpty(sequence.Name) ? report.ProjectName : sequence.Name,
            Width = width,
            Height = height,
            FrameRate = frameRate,
            IsPortraitMode = height > width,
            AspectRatio = GetAspectRatio(width, height),
        };

        var mediaItemMap = new Dictionary<string, ProjectMediaItem>(StringComparer.OrdinalIgnoreCase);
        var mediaItemById = new Dictionary<Guid, ProjectMediaItem>();

        int zIndex = 0;

        var allClipItems = allTracks.SelectMany(t => t.ClipItems).ToList();

        // Linked video and audio clipitems of the same file become one clip on the video layer; other parts stay
        // clips of their own.
        var pairedClips = ProgressPair(allClipItems, report);
        int pci = 0;
        foreach (var group in pairedClips)
        {
            var anchor = group.Anchor;
            ProjectMediaItem? mediaItem = ResolveMediaItem(anchor, fileOfClip, mediaItemMap, report, frameRate, width, height);
            // Groups whose media cannot be resolved produce no clip, but they still advance the
            // progress.
            if (mediaItem != null && clipTrackIndex.TryGetValue(anchor.Id, out int trackIndex))
            {
                EnsureLayer(projectModel, trackIndex, videoTrackCount);

                var projectClip = ToProjectClip(group, mediaItem, trackIndex, frameRate);
                // ZIndex follows group order; when NormalizeProject sorts, it breaks ties between
                // clips that have the same start.
                projectClip.ZIndex = zIndex++;
                // Effects come from the video part when there is one. Audio effects among them are
                // left to ApplyAudioFiltersToProjectClip.
                ApplyEffectToClip(projectClip, group.VideoItem ?? anchor, height, frameRate, report);

                // Apply cross-dissolve / fade transitions onto the anchor clip.
                if (transitionsByAnchor.TryGetValue(anchor.Id, out var tList))
                    foreach (var trans in tList)
                        ApplyTransitionToClip(projectClip, trans, frameRate);

                // Merge project-only annotations from the FLEX node of the anchor clipitem, or else of the video part,
                // last, so they override the values derived from the FCP7 filters and transitions.
                ApplyProjectAnnotations(projectClip, anchor.WelvoVanNode ?? group.VideoItem?.WelvoVanNode);

                // Find the anchor layer and append the clip there.
                var anchorLayer = projectModel.Layers.First(l => l.LayerIndex == trackIndex);
                anchorLayer.Clips.Add(projectClip);
                mediaItemById[projectClip.Id] = mediaItem;
                report.ClipCount++;
            }
            pci++;
            tprog.Report(MapFraction(pci, pairedClips.Count, ProgressTransitionsMapped, ProgressClipsBuilt), "剪辑", $"剪辑 {pci}/{pairedClips.Count}");
        }

        tprog.Report(ProgressClipsBuilt, "构建项目", "收尾数据");
        // Only media items stored in the path map become the project's media list.
        projectModel.MediaItems = mediaItemMap.Values.ToList();
        ApplyStillImageDurations(projectModel, mediaItemById, frameRate);
        // Normalisation runs after still durations are set and drops media items that are left
        // without clips.
        NormalizeProject(projectModel);
        report.MediaItemCount = projectModel.MediaItems.Count;

        foreach (var marker in sequence.Markers)
        {
            // Marker frames are divided by the sequence rate, or by 25 when that rate is not
            // positive. Markers before zero are dropped, which is why MarkerCount is recounted
            // after the loop.
            double seconds = marker.When / (frameRate > 0 ? frameRate : 25.0);
            if (seconds < 0.0)
            {
                continue;
            }
            projectModel.Markers.Add(new TimelineMarker
            {
                Time = TimeSpan.FromSeconds(seconds),
                Name = marker.DisplayName,
            });
        }
        report.MarkerCount = projectModel.Markers.Count;

        double timelineEndFrames = 0.0;
        foreach (var layer in projectModel.Layers)
        {
            foreach (var clip in layer.Clips)
            {
                // The timeline ends at the latest clip end, converted back to frames: a clip that
                // starts at 4 s and lasts 6 s at 25 fps ends at frame 250.
                double clipEnd = clip.StartTime.TotalSeconds * frameRate + clip.Duration.TotalSeconds * frameRate;
                if (clipEnd > timelineEndFrames)
                    timelineEndFrames = clipEnd;
            }
        }
        // With no clips, or with a non-positive frame rate that makes every end 0, the sequence
        // duration is used instead.
        if (timelineEndFrames <= 0)
            timelineEndFrames = sequence.DurationFrames;
        projectModel.TimelineDuration = FramesToTimeSpan(timelineEndFrames, frameRate);
        if (projectModel.TimelineDuration <= TimeSpan.Zero)
            projectModel.TimelineDuration = FramesToTimeSpan(sequence.DurationFrames, frameRate);

        tprog.Report(100, "导入完成", "已完成");
        return new XmemlImportResult { Project = projectModel, Report = report };
    }

    /// <summary>
    /// Maps progress within a phase onto its band: 5 of 10 between 26 and 62 gives 44. A
    /// non-positive total yields the end of the band, and the fraction is clamped to 0..1.
    /// </summary>
    private static int MapFraction(long current, long total, int lo, int hi)
    {
        if (total <= 0) return hi;
        var frac = Math.Clamp((double)current / total, 0.0, 1.0);
        return (int)Math.Round(lo + frac * (hi - lo));
    }

    /// <summary>
    /// Uses binary units with at most one decimal: 1536 bytes give 1.5 KB and 1048576 bytes give 1
    /// MB.
    /// </summary>
    private static string FormatBytes(long bytes) =>
        bytes >= (1L << 30) ? (bytes / (double)(1L << 30)).ToString("0.#", CultureInfo.InvariantCulture) + " GB" :
        bytes >= (1L << 20) ? (bytes / (double)(1L << 20)).ToString("0.#", CultureInfo.InvariantCulture) + " MB" :
        bytes >= (1L << 10) ? (bytes / (double)(1L << 10)).ToString("0.#", CultureInfo.InvariantCulture) + " KB" :
        bytes.ToString(CultureInfo.InvariantCulture) + " B";

    private static Dictionary<string, XmemlFile> ParseFileResources(XElement root)
    {
        var result = new Dictionary<string, XmemlFile>(StringComparer.OrdinalIgnoreCase);
        // Descendants finds every file element, including those nested inside clipitems; ids are
        // compared case-insensitively.
        foreach (var fileElement in root.Descendants("file"))
        {
            var file = ParseFile(fileElement);
            if (file == null || string.IsNullOrEmpty(file.Id))
            {
                continue;
            }
            // If we already see a file with the same id and this replaces a missing path with a resolved one, keep the better version.
            if (result.TryGetValue(file.Id, out var existing))
            {
                // The first element for an id is kept unless it lacks a path and a later one has
                // one. A bare reference followed by the full definition therefore keeps the
                // definition.
                if (string.IsNullOrEmpty(existing.ResolvedPath) && !string.IsNullOrEmpty(file.ResolvedPath))
                {
                    result[file.Id] = file;
                }
                continue;
            }
            result[file.Id] = file;
        }
        return result;
    }

    private static XmemlFile? ParseFile(XElement element)
    {
        var file = new XmemlFile
        {
            Id = Attr(element, "id") ?? string.Empty,
            Name = Text(element, "name") ?? string.Empty,
            PathUrl = Text(element, "pathurl") ?? string.Empty,
        };

        var rateElement = element.Element("rate");
        if (rateElement != null)
        {
            file.Rate = ParseRate(rateElement);
        }

        file.DurationFrames = ParseDouble(Text(element, "duration"), 0.0);
        file.ResolvedPath = ResolveMediaPath(file.PathUrl);

        // Media element contains video and/or audio stream descriptors.
        var mediaElement = element.Element("media");
        if (mediaElement != null)
        {
            var videoElement = mediaElement.Element("video");
            if (videoElement != null)
            {
                file.HasVideo = true;
                var sampleChars = videoElement.Element("samplecharacteristics");
                if (sampleChars != null)
                {
                    // Sizes are parsed as doubles and truncated to int; missing values leave 0.
                    file.Width = (int)ParseDouble(Text(sampleChars, "width"), 0.0);
                    file.Height = (int)ParseDouble(Text(sampleChars, "height"), 0.0);
                }
            }

            var audioElement = mediaElement.Element("audio");
            if (audioElement != null)
            {
                file.HasAudio = true;
                var sampleChars = audioElement.Element("samplecharacteristics");
                if (sampleChars != null)
                {
                    file.AudioChannelCount = (int)ParseDouble(Text(sampleChars, "channelcount"), 0.0);
                    file.AudioSampleRate = (int)ParseDouble(Text(sampleChars, "samplerate"), 0.0);
                }
            }
        }

        // Stills carry no audio.
        if (file.IsStill)
        {
            file.HasAudio = false;
        }

        return file;
    }

    private static XmemlSequence ParseSequence(XElement root, XmemlImportReport report, ThrottledProgress progress)
    {
        // A direct child sequence is preferred; otherwise the first sequence anywhere in the
        // document is used, and any further sequences are ignored.
        var sequenceElement = root.Elements("sequence").FirstOrDefault() ?? root.Descendants("sequence").FirstOrDefault();
        if (sequenceElement == null)
        {
            throw new InvalidDataException("The XML document does not contain a sequence element.");
        }

        var sequence = new XmemlSequence
        {
            Name = Text(sequenceElement, "name") ?? "XML Project",
            DurationFrames = ParseDouble(Text(sequenceElement, "duration"), 0.0),
            TimecodeFrame = ParseDouble(Text(sequenceElement.Element("timecode"), "frame"), 0.0),
        };

        var rateElement = sequenceElement.Element("rate");
        if (rateElement != null)
        {
            sequence.Rate = ParseRate(rateElement);
        }

        var mediaElement = sequenceElement.Element("media");
        var videoElement = mediaElement?.Element("video");

        if (videoElement != null)
        {
            // Width and height are read from media/video, else from its format/samplecharacteristics
            // (where the exporter writes them); when missing they stay 0 and Import infers the
            // size from the file resources.
            var formatChars = videoElement.Element("format")?.Element("samplecharacteristics");
            // When the video element has a width child, its text is used even if it does not
            // parse, and the format value is not tried.
            sequence.Width = (int)ParseDouble(Text(videoElement, "width") ?? Text(formatChars, "width"), 0.0);
            sequence.Height = (int)ParseDouble(Text(videoElement, "height") ?? Text(formatChars, "height"), 0.0);
        }

        // Video tracks are listed before audio tracks, so document order numbers run across both
        // kinds.
        var allTracks = new List<(XElement el, XmemlMediaKind kind)>();
        var videoTracksGroup = mediaElement?.Element("video");
        if (videoTracksGroup != null)
        {
            foreach (var trackElement in videoTracksGroup.Elements("track"))
                allTracks.Add((trackElement, XmemlMediaKind.Video));
        }
        var audioTracksGroup = mediaElement?.Element("audio");
        if (audioTracksGroup != null)
        {
            foreach (var trackElement in audioTracksGroup.Elements("track"))
                allTracks.Add((trackElement, XmemlMediaKind.Audio));
        }

        // totalTracks counts clipitems across all tracks, and progress within the parse band
        // advances once per clipitem.
        int totalTracks = allTracks.Sum(t => t.el.Elements("clipitem").Count());
        int parsedItems = 0;
        int trackOrder = 0;
        foreach (var (trackElement, kind) in allTracks)
        {
            // trackOrder increments across both kinds, so audio tracks get DocumentOrder values
            // after the video tracks.
            var track = ParseTrack(trackElement, kind, trackOrder++, onItemParsed: () => {
                parsedItems++;
                progress.Report(MapFraction(parsedItems, totalTracks, ProgressMediaPoolRead, ProgressItemsParsed), "解析剪辑", $"剪辑 {parsedItems}/{totalTracks}");
            });
            if (kind == XmemlMediaKind.Video)
            {
                sequence.VideoTracks.Add(track);
            }
            else
            {
                sequence.AudioTracks.Add(track);
            }
        }

        progress.Report(ProgressItemsParsed, "解析剪辑", $"{totalTracks} 个剪辑");

        // Only markers directly under the sequence are read, and When comes from the marker's in
        // point.
        foreach (var markerElement in sequenceElement.Elements("marker"))
        {
            var marker = new XmemlMarker
            {
                When = ParseDouble(Text(markerElement, "in"), 0.0),
                Name = Text(markerElement, "name") ?? string.Empty,
                Comment = Text(markerElement, "comment") ?? string.Empty,
                Type = Text(markerElement, "type") ?? "marker",
            };
            sequence.Markers.Add(marker);
        }
        // This count is provisional; Import recounts after dropping markers before zero.
        report.MarkerCount = sequence.Markers.Count;

        // This warning is added on every import.
        report.Warn("Sequence format metadata was read from FCP7 XML; geometry from the <format> element may be missing.");
        return sequence;
    }

    private static XmemlTrack ParseTrack(XElement element, XmemlMediaKind kind, int documentOrder, Action? onItemParsed = null)
    {
        // A track is enabled unless its enabled text is FALSE, and locked only when its locked
        // text is TRUE, both compared case-insensitively. Missing elements therefore mean enabled
        // and unlocked.
        var track = new XmemlTrack
        {
            DocumentOrder = documentOrder,
            Kind = kind,
            IsEnabled = !string.Equals(Text(element, "enabled"), "FALSE", StringComparison.OrdinalIgnoreCase),
            IsLocked = string.Equals(Text(element, "locked"), "TRUE", StringComparison.OrdinalIgnoreCase),
        };

        // itemOrder is shared by clipitems and transitionitems, and Items keeps both interleaved
        // in document order, which the neighbour lookup in BuildTransitionMapping depends on.
        int itemOrder = 0;
        foreach (var child in element.Elements())
        {
            switch (child.Name.LocalName)
            {
                case "clipitem":
                    var clipItem = ParseClipItem(child, itemOrder++);
                    // A clipitem that names no source track takes the kind of the track it sits on.
                    if (string.IsNullOrEmpty(clipItem.SourceTrackType))
                        clipItem.SourceTrackType = Models.Localization.S(kind == XmemlMediaKind.Audio ? "common.audio" : "common.video");
                    track.ClipItems.Add(clipItem);
                    track.Items.Add(clipItem);
                    // Progress is reported per clipitem only. Children other than clipitem and
                    // transitionitem are skipped.
                    onItemParsed?.Invoke();
                    break;

                case "transitionitem":
                    var transition = ParseTransition(child, itemOrder++);
                    track.Transitions.Add(transition);
                    track.Items.Add(transition);
                    break;
            }
        }

        return track;
    }

    private static XmemlClipItem ParseClipItem(XElement element, int documentOrder)
    {
        // Start and End fall back to -1 rather than 0 when missing or unparsable, while In, Out
        // and Duration fall back to 0.
        var item = new XmemlClipItem
        {
            DocumentOrder = documentOrder,
            Id = Attr(element, "id") ?? string.Empty,
            Name = Text(element, "name") ?? string.Empty,
            MasterClipId = Text(element, "masterclipid") ?? string.Empty,
            In = ParseDouble(Text(element, "in"), 0.0),
            Out = ParseDouble(Text(element, "out"), 0.0),
            Start = ParseDouble(Text(element, "start"), -1),
            End = ParseDouble(Text(element, "end"), -1),
            Duration = ParseDouble(Text(element, "duration"), 0.0),
            FileId = Attr(element.Element("file"), "id") ?? string.Empty,
            SourceTrackType = Text(element.Element("sourcetrack"), "mediatype") ?? string.Empty,
        };

        var rateElement = element.Element("rate");
        if (rateElement != null)
        {
            item.Rate = ParseRate(rateElement);
        }

        // Link references with an empty id are skipped, and the list keeps their order and any
        // duplicates.
        foreach (var linkRef in element.Elements("linkclipref"))
        {
            var id = Text(linkRef, "linkclipid");
            if (!string.IsNullOrEmpty(id))
            {
                item.LinkRefs.Add(id);
            }
        }

        // Filter effects hang off the <filter> elements on the clipitem.
        foreach (var filterElement in element.Elements("filter"))
        {
            foreach (var effectElement in filterElement.Elements("effect"))
            {
                var effect = ParseEffect(effectElement);
                if (effect != null)
                {
                    item.Effects.Add(effect);
                }
            }
        }

        // Some writers put an inline <effect> directly on the clipitem.
        foreach (var effectElement in element.Elements("effect"))
        {
            var effect = ParseEffect(effectElement);
            if (effect != null)
            {
                item.Effects.Add(effect);
            }
        }

        // The dfx child, when present, is kept as raw XML for ApplyProjectAnnotations.
        item.WelvoVanNode = element.Element("dfx");
        return item;
    }

    private static XmemlTransitionItem ParseTransition(XElement element, int documentOrder)
    {
        // Alignment defaults to center and is trimmed. A missing start or end becomes -1, which
        // BuildTransitionMapping skips with a warning.
        var transition = new XmemlTransitionItem
        {
            DocumentOrder = documentOrder,
            Alignment = (Text(element, "alignment") ?? "center").Trim(),
            Start = ParseDouble(Text(element, "start"), -1),
            End = ParseDouble(Text(element, "end"), -1),
        };

        var rateElement = element.Element("rate");
        if (rateElement != null)
        {
            transition.Rate = ParseRate(rateElement);
        }

        // Only the first effect child is read.
        var effectElement = element.Element("effect");
        if (effectElement != null)
        {
            transition.Effect = ParseEffect(effectElement);
        }

        return transition;
    }

    private static XmemlEffect? ParseEffect(XElement element)
    {
        // Reverse and Invert are true only for TRUE in any casing. Numeric fields fall back to 0,
        // and wipecode is truncated to int.
        var effect = new XmemlEffect
        {
            Name = Text(element, "name") ?? string.Empty,
            EffectId = (Text(element, "effectid") ?? string.Empty).Trim(),
            Category = Text(element, "effectcategory") ?? string.Empty,
            EffectType = Text(element, "effecttype") ?? string.Empty,
            MediaType = Text(element, "mediatype") ?? string.Empty,
            WipeCode = (int)ParseDouble(Text(element, "wipecode"), 0.0),
            StartRatio = ParseDouble(Text(element, "startratio"), 0.0),
            EndRatio = ParseDouble(Text(element, "endratio"), 0.0),
            Reverse = string.Equals(Text(element, "reverse"), "TRUE", StringComparison.OrdinalIgnoreCase),
            Invert = string.Equals(Text(element, "invert"), "TRUE", StringComparison.OrdinalIgnoreCase),
        };

        foreach (var paramElement in element.Elements("parameter"))
        {
            effect.Parameters.Add(ParseParameter(paramElement));
        }

        // Nested sub-effects (e.g. a blur inside a composite).
        foreach (var subEffect in element.Elements("effect"))
        {
            var sub = ParseEffect(subEffect);
            if (sub != null)
            {
                effect.Effects.Add(sub);
            }
        }

        return effect;
    }

    private static XmemlParameter ParseParameter(XElement element)
    {
        var param = new XmemlParameter
        {
            Name = Text(element, "name") ?? string.Empty,
            ParameterId = (Text(element, "parameterid") ?? string.Empty).Trim(),
            ValueMin = ParseDouble(Text(element, "valuemin"), 0.0),
            ValueMax = ParseDouble(Text(element, "valuemax"), 0.0),
        };

        var valueElement = element.Element("value");
        if (valueElement != null)
        {
            // A value with child elements is read as a point, otherwise as a single number, so
            // only one of the two forms is filled. The one-argument ParseDouble used here leaves
            // Value, Horiz and Vert null when the text is missing or unparsable.
            if (valueElement.HasElements)
            {
                // Composite point value: <horiz>/<vert>.
                param.Horiz = ParseDouble(Text(valueElement, "horiz"));
                param.Vert = ParseDouble(Text(valueElement, "vert"));
            }
            else
            {
                param.Value = ParseDouble(valueElement.Value);
            }
        }

        // Keyframe-driven parameters store <keyframe> children directly on the <parameter>.
        foreach (var kfElement in element.Elements("keyframe"))
        {
            // When defaults to 0 if missing, and a keyframe is kept even when it has no value.
            var keyframe = new XmemlKeyframe
            {
                When = ParseDouble(Text(kfElement, "when"), 0.0),
            };
            var kfInterp = Text(kfElement, "interpolation");
            if (!string.IsNullOrWhiteSpace(kfInterp))
            {
                // Interpolation is replaced only when the text is non-blank; otherwise the
                // keyframe's default stays.
                keyframe.Interpolation = kfInterp!.Trim();
            }
            var kfValueElement = kfElement.Element("value");
            if (kfValueElement != null)
            {
                if (kfValueElement.HasElements)
                {
                    keyframe.Horiz = ParseDouble(Text(kfValueElement, "horiz"));
                    keyframe.Vert = ParseDouble(Text(kfValueElement, "vert"));
                }
                else
                {
                    keyframe.Value = ParseDouble(kfValueElement.Value);
                }
            }
            param.Keyframes.Add(keyframe);
        }
        return param;
    }

    private static XmemlRate ParseRate(XElement element)
    {
        // Only TRUE, in any casing, sets the NTSC flag, and the timebase falls back to 0.
        return new XmemlRate
        {
            Timebase = ParseDouble(Text(element, "timebase"), 0.0),
            Ntsc = string.Equals(Text(element, "ntsc"), "TRUE", StringComparison.OrdinalIgnoreCase),
        };
    }

    /// <summary>
    /// Turns a file URL into a Windows path. It strips the URL prefix and in some cases a leading
    /// host segment, percent-decodes the rest, switches slashes to backslashes, and returns either
    /// a drive path or a path prefixed with two backslashes.
    /// </summary>
    public static string ResolveMediaPath(string pathUrl)
    {
        if (string.IsNullOrWhiteSpace(pathUrl))
        {
            return string.Empty;
        }

        string path = pathUrl.Trim();

        // This marker is cut only when it appears after the start of the string; other prefixes
        // are handled by the branches below.
        int fileSchemeIndex = path.IndexOf("file://localhost/", StringComparison.Ordinal);
        if (fileSchemeIndex > 0)
        {
            path = path.Substring(fileSchemeIndex + "file://localhost/".Length);
        }
        else if (path.StartsWith("file:///", StringComparison.OrdinalIgnoreCase))
        {
            path = path.Substring("file:///".Length);
        }
        else if (path.Contains("file://", StringComparison.Ordinal))
        {
            // Unusual prefixes; keep only the final path segment.
            int last = path.LastIndexOf('/');
            if (last >= 0) path = path.Substring(last + 1);
        }

        path = path.TrimStart('/');

        int slash = path.IndexOf('/');
        if (slash > 0)
        {
            // If the first chars look like a drive ("D:"), keep the whole thing; otherwise drop a leading host segment.
            bool isDrive = char.IsLetter(path[0]) && path[1] == ':';
            if (!isDrive)
            {
                string firstSegment = path.Substring(0, slash);
                // The first segment is dropped only when no colon appears anywhere in the path, so
                // server/share/x.mov becomes share/x.mov.
                if (firstSegment.Contains(':') == false && firstSegment.Length > 0 && !path.Contains(':'))
                {
                    path = path.Substring(slash + 1);
                }
            }
        }

        if (path.Length == 0)
        {
            return string.Empty;
        }

        // Percent escapes are decoded after the prefix and host are removed, so an escaped slash
        // also ends up as a backslash.
        string decoded = Uri.UnescapeDataString(path).Replace('/', '\\');

        // Drive letters without a separator after the colon ("D:folder") lose the drive prefix.
        if (decoded.Length > 1 && char.IsLetter(decoded[0]) && decoded[1] == ':')
        {
            if (decoded.Length > 2 && decoded[2] != '\\')
            {
                return decoded.Substring(2).TrimStart('\\');
            }
            return decoded;
        }

        // Anything else is treated as a UNC path (\\server\share).
        if (!decoded.StartsWith("\\\\", StringComparison.Ordinal))
        {
            return @"\\" + decoded;
        }

        return decoded;
    }

    /// <summary>
    /// Both helpers return null when the element or the named child is missing. Text returns the
    /// concatenated text of the child and all its descendants.
    /// </summary>
    private static string? Attr(XElement? element, string name) => element?.Attribute(name)?.Value;

    private static string? Text(XElement? element, string name) => element?.Element(name)?.Value;

    /// <summary>
    /// NumberStyles.Float with the invariant culture accepts a sign, decimals and exponents but no
    /// thousands separators. Null, empty and unparsable text all give the fallback.
    /// </summary>
    private static double ParseDouble(string? value, double fallback = 0.0)
    {
        if (!double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
        {
            return fallback;
        }
        return parsed;
    }

    /// <summary>
    /// A call that passes only the text binds to this overload rather than the one above, because
    /// C# prefers the candidate without defaulted parameters. It returns null where the other
    /// overload returns the fallback.
    /// </summary>
    private static double? ParseDouble(string? value)
    {
        if (!double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
        {
            return null;
        }
        return parsed;
    }

    internal static TimeSpan FramesToTimeSpan(double frames, double frameRate)
    {
        // Example: 50 frames at 25 fps give 2 s; a non-positive rate is taken as 25.
        if (frameRate <= 0)
        {
            frameRate = 25.0;
        }
        return TimeSpan.FromSeconds(frames / frameRate);
    }

    internal static string GetAspectRatio(int width, int height)
    {
        // Example: 1920x1080 gives 16:9 and 1080x1920 gives 9:16; a non-positive side gives 16:9.
        if (width <= 0 || height <= 0)
        {
            return "16:9";
        }

        int gcd = Gcd(width, height);
        return $"{width / gcd}:{height / gcd}";
    }

    private static int Gcd(int a, int b)
    {
        while (b != 0)
        {
            int remainder = a % b;
            a = b;
            b = remainder;
        }
        // Euclid's remainder loop. A zero result becomes 1, so callers never divide by zero.
        return a == 0 ? 1 : a;
    }
}
