/*
 * Builds an XMEML version 5 document from the editor's main view model and, through Export, saves
 * it to a file. GenerateXmlDocument first settles the project rate, frame size and name, falling
 * back to defaults. It then walks the tracks in TrackIndex order, puts each one in the video or
 * the audio section, and turns each clip it writes into a clipitem through CreateClipItemElement.
 * Each clipitem holds standard filter elements plus a dfx element carrying the editor's own clip
 * state. Markers and an extension element with timeline, view and media-pool state follow.
 * SecondsToFrames and FramesToTimecode convert every time with one fps, and every number is
 * formatted with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Services
{
    public static class XmemlExportService
    {
        /// <summary>
        /// Every number written into the document is formatted with this invariant culture. Because
        /// of it, a decimal always comes out with a dot (1.5, not 1,5), whatever the user's
        /// regional settings are, so the importer can parse the values the same way on any machine.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Builds the whole document in memory first and only then writes it to filePath, so a
        /// failure while building leaves the target file untouched. XDocument.Save replaces an
        /// existing file. An exception from building or saving reaches the caller, and the info
        /// line is logged only after a successful save.
        /// </summary>
        public static void Export(string filePath, MainViewModel mainVm)
        {
            // GenerateXmlDocument does the building and can also be called alone, for example to
            // inspect or test the XML without touching the disk.
            var doc = GenerateXmlDocument(mainVm);
            doc.Save(filePath);
            AppLogger.LogInfo($"XMEML project saved to {filePath}", "XmemlExport");
        }

        /// <summary>
        /// Generates XMEML as an <see cref="XDocument"/> without writing to disk.
        /// </summary>
        public static XDocument GenerateXmlDocument(MainViewModel mainVm)
        {
            // A rate of zero or below falls back to 30. Every frame count below is computed from
            // this fps, so the whole document uses one consistent rate. For example, a 10-second
            // timeline at 30 fps becomes a duration of 300 frames.
            double fps = mainVm.ProjectFps > 0 ? mainVm.ProjectFps : 30.0;
            // XMEML stores whole-number timebases, so fractional rates are rounded: 29.97 gives a
            // timebase of 30, 23.976 gives 24 and 59.94 gives 60. The ntsc flag below marks the
            // fractional cases.
            int timebase = (int)Math.Round(fps);
            // Rates within 0.05 of the three fractional rates are flagged as NTSC, but a whole
            // rate is not. A rate of 29.95 counts as NTSC, but 29.9 and 30 do not.
            bool ntsc = fps != timebase && (Math.Abs(fps - 29.97) < 0.05 || Math.Abs(fps - 23.976) < 0.05 || Math.Abs(fps - 59.94) < 0.05);

            // A width or height of zero or below falls back to 1920 by 1080. These values feed the
            // sequence format, the file sample characteristics of clips whose media reports no
            // size, the dfx block and the extension element.
            int width = mainVm.ProjectWidth > 0 ? mainVm.ProjectWidth : 1920;
            int height = mainVm.ProjectHeight > 0 ? mainVm.ProjectHeight : 1080;

            TimeSpan timelineDur = mainVm.Timeline.TimelineDuration;
            // The sequence duration is never below one frame, even for an empty timeline. An empty
            // timeline gives zero frames from SecondsToFrames, and Math.Max turns that into 1.
            long durationFrames = Math.Max(1L, SecondsToFrames(timelineDur, fps));
            // A null, empty or whitespace-only project name is written as "Untitled Timeline". The
            // same name is then passed on to the extension element, so both places agree.
            string projectName = !string.IsNullOrWhiteSpace(mainVm.ProjectName) ? mainVm.ProjectName! : "Untitled Timeline";

            // Snapshots the media pool into a dictionary keyed by Id. ToDictionary throws if two
            // media items share an Id, which stops the whole export. The dictionary is handed to
            // each CreateClipItemElement call.
            var mediaDict = mainVm.MediaPool.MediaItems.ToList().ToDictionary(m => m.Id);

            // The sequence carries its duration in frames, a rate element, and a start timecode at
            // frame 0 formatted through FramesToTimecode, which gives "00:00:00:00". The
            // displayformat is DF when the rate was flagged as NTSC and NDF otherwise.
            var sequence = new XElement("sequence",
                new XAttribute("id", "sequence-1"),
                new XElement("name", projectName),
                new XElement("duration", durationFrames),
                MakeRate(timebase, ntsc),
                new XElement("timecode",
                    MakeRate(timebase, ntsc),
                    new XElement("string", FramesToTimecode(0L, fps)),
                    new XElement("frame", 0),
                    new XElement("displayformat", ntsc ? "DF" : "NDF"))
            );

            // ========================
            // VIDEO TRACKS SECTION
            // ========================
            var videoTracksNode = new XElement("video");
            // The video section opens with one format element that gives the project frame size,
            // square pixels and the same rate as the sequence. Track elements are appended after
            // it.
            videoTracksNode.Add(new XElement("format",
                new XElement("samplecharacteristics",
                    new XElement("width", width),
                    new XElement("height", height),
                    new XElement("pixelaspectratio", "square"),
                    MakeRate(timebase, ntsc))));

            // The audio section has no format element. It receives only the tracks classified as
            // audio below.
            var audioTracksNode = new XElement("audio");

            // Tracks sorted by their actual index
            var sortedLayers = mainVm.Timeline.Tracks.OrderBy(l => l.TrackIndex).ToList();

            // A running counter shared by all tracks, used for the clipitem ids. It advances only
            // when a clip is actually written, so the ids run clipitem-1, clipitem-2 and so on
            // without gaps, in track order and then in start-time order.
            int clipIdx = 1;

            foreach (var layer in sortedLayers)
            {
                // A track counts as audio only if it has at least one clip and every clip is audio
                // without visual presence. An empty track is therefore exported as a video track.
                // A mixed track also stays video, and its pure-audio clips are then left out
                // entirely.
                bool isAudioTrack = layer.Clips.Count > 0 && layer.Clips.All(c => c.IsAudioClip && !c.HasVisualPresence);
                // Clips are ordered by StartTime inside each track, so the clipitems appear in
                // timeline order whatever order the track's list holds them in.
                var sortedClips = layer.Clips.OrderBy(c => c.StartTime).ToList();

                if (!isAudioTrack)
                {
                    var trackElem = new XElement("track");
                    trackElem.Add(new XElement("name", layer.Name));
                    // The XMEML enabled flag is the inverse of the track's mute state: a muted
                    // track is written as enabled FALSE. XMEML-style flags here use upper-case
                    // TRUE and FALSE, while the extension and dfx elements use lower-case.
                    trackElem.Add(new XElement("enabled", layer.IsMuted ? "FALSE" : "TRUE"));
                    trackElem.Add(new XElement("locked", layer.IsLocked ? "TRUE" : "FALSE"));
                    trackElem.Add(new XElement("solo", layer.IsSolo ? "TRUE" : "FALSE"));

                    trackElem.Add(new XElement("track_type", layer.LayerType.ToString()));
                    // Besides the standard name, enabled, locked and solo fields, each track
                    // carries editor-specific fields (type, display height, colour, index and
                    // layer Id). These let the editor restore its own track layout on import.
                    trackElem.Add(new XElement("height", layer.Height.ToString("0.#", Inv)));
                    trackElem.Add(new XElement("color", layer.ColorHex ?? ""));
                    trackElem.Add(new XElement("track_index", layer.TrackIndex));
                    trackElem.Add(new XElement("layer_id", layer.Id.ToString()));

                    // The final argument false tells CreateClipItemElement that the clip sits on a
                    // video track. That choice decides which mute flag controls its enabled value.
                    foreach (var clip in sortedClips)
                    {
                        // Pure audio clips without visual presence are not written to video tracks.
                        if (!clip.IsAudioClip || clip.HasVisualPresence)
                            trackElem.Add(CreateClipItemElement(clip, clipIdx++, fps, timebase, ntsc, width, height, mediaDict, false));
                    }
                    videoTracksNode.Add(trackElem);
                }
                else
                {
                    // Audio tracks get the same set of track fields as video tracks, in the same
                    // order, so a reader can parse both kinds with the same code.
                    var trackElem = new XElement("track");
                    trackElem.Add(new XElement("name", layer.Name));
                    trackElem.Add(new XElement("enabled", layer.IsMuted ? "FALSE" : "TRUE"));
                    trackElem.Add(new XElement("locked", layer.IsLocked ? "TRUE" : "FALSE"));
                    trackElem.Add(new XElement("solo", layer.IsSolo ? "TRUE" : "FALSE"));

                    trackElem.Add(new XElement("track_type", layer.LayerType.ToString()));
                    trackElem.Add(new XElement("height", layer.Height.ToString("0.#", Inv)));
                    trackElem.Add(new XElement("color", layer.ColorHex ?? ""));
                    trackElem.Add(new XElement("track_index", layer.TrackIndex));
                    trackElem.Add(new XElement("layer_id", layer.Id.ToString()));

                    foreach (var clip in sortedClips)
                    {
                        // Every clip on an audio track is written with isAudioClip true. As a
                        // result the clip's enabled flag follows IsAudioMuted, and its audio-level
                        // filter is always included.
                        trackElem.Add(CreateClipItemElement(clip, clipIdx++, fps, timebase, ntsc, width, height, mediaDict, true));
                    }
                    audioTracksNode.Add(trackElem);
                }
            }

            // Both sections are always present, even if one of them holds no tracks. The audio
            // element may be empty and the video element may hold only its format.
            var mediaNode = new XElement("media", videoTracksNode, audioTracksNode);
            sequence.Add(mediaNode);

            // ========================
            // MARKERS SECTION
            // ========================
            if (mainVm.Timeline.Markers.Count > 0)
            {
                var markersNode = new XElement("markers");
                foreach (var marker in mainVm.Timeline.Markers)
                {
                    // Marker times use the same rounding as clips. For example, a marker at 2.5 s
                    // on a 30 fps project lands on frame 75, with the timecode 00:00:02:15.
                    long markerFrames = SecondsToFrames(marker.Time, fps);
                    // Each marker is a point, written with out set to -1 and an empty comment. The
                    // time element keeps the exact seconds with three decimals next to the rounded
                    // frame number.
                    var markerElem = new XElement("marker",
                        new XElement("name", marker.Name ?? "Marker"),
                        new XElement("comment", string.Empty),
                        new XElement("in", markerFrames),
                        new XElement("out", -1),
                        new XElement("time", marker.Time.TotalSeconds.ToString("0.000", Inv)),
                        new XElement("timecode", FramesToTimecode(markerFrames, fps))
                    );
                    markersNode.Add(markerElem);
                }
                // Only the marker elements are added to the sequence, not their markers container.
                // So in the output each marker appears as a direct child of sequence, after the
                // media element.
                sequence.Add(markersNode.Elements());
            }

            // The extension element is added last, after media and the markers. It receives the
            // resolved name, size, fps and timeline duration, so it agrees with the defaults
            // chosen above.
            sequence.Add(CreateProjectExtensionNode(mainVm, projectName, width, height, fps, timelineDur));

            XDeclaration decl = new XDeclaration("1.0", "UTF-8", null);
            // The document has a UTF-8 declaration, an xmeml DOCTYPE with no public or system
            // identifier, and an xmeml root with version 5 that wraps the single sequence.
            XDocument doc = new XDocument(
                decl,
                new XDocumentType("xmeml", null, null, null),
                new XElement("xmeml",
                    new XAttribute("version", "5"),
                    sequence
                )
            );
            return doc;
        }

        /// <summary>
        /// Collects editor state that standard XMEML has no place for. This covers project
        /// metadata, the active timeline's playhead, loop, zoom and snapping settings, a summary of
        /// every timeline, and the media pool's bins and items. Times are written as seconds with
        /// three decimals, and the active-timeline times also as timecodes computed with the same
        /// fps as the sequence.
        /// </summary>
        private static XElement CreateProjectExtensionNode(MainViewModel mainVm, string projectName, int projectWidth, int projectHeight, double fps, TimeSpan timelineDuration)
        {
            var timelineVm = mainVm.Timeline;

            var ext = new XElement("extension",
                new XElement("version", "2117.0.0.0"),
                new XElement("timeline_name", projectName),
                new XElement("created_date", mainVm.ProjectCreatedDate.ToString("yyyy-MM-dd HH:mm:ss", Inv)),
                new XElement("exported_date", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", Inv)),
                new XElement("width", projectWidth),
                new XElement("height", projectHeight),
                new XElement("fps", fps.ToString("0.###", Inv)),
                new XElement("aspect_ratio", ProjectService.GetAspectRatioString(projectWidth, projectHeight)),
                new XElement("is_portrait", mainVm.IsPortraitMode ? "true" : "false")
            );

            // Timeline Playback (For Sequence Synchronization)
            var activeTimelineNode = new XElement("active_timeline",
                new XElement("id", timelineVm.ActiveTimeline?.Id.ToString() ?? string.Empty),
                new XElement("name", timelineVm.ActiveTimeline?.Name ?? "Timeline 1"),
                new XElement("active_timeline_index", timelineVm.ActiveTimeline != null ? timelineVm.Timelines.IndexOf(timelineVm.ActiveTimeline) : -1),
                new XElement("duration", timelineDuration.TotalSeconds.ToString("0.000", Inv)),
                new XElement("duration_timecode", FramesToTimecode(SecondsToFrames(timelineDuration, fps), fps)),
                new XElement("playback_time", timelineVm.PlayheadPosition.TotalSeconds.ToString("0.000", Inv)),
                new XElement("playback_timecode", FramesToTimecode(SecondsToFrames(timelineVm.PlayheadPosition, fps), fps)),
                new XElement("has_loop_region", timelineVm.HasLoopRegion ? "true" : "false"),
                new XElement("loop_in", timelineVm.LoopInPosition.TotalSeconds.ToString("0.000", Inv)),
                new XElement("loop_in_timecode", FramesToTimecode(SecondsToFrames(timelineVm.LoopInPosition, fps), fps)),
                new XElement("loop_out", timelineVm.LoopOutPosition.TotalSeconds.ToString("0.000", Inv)),
                new XElement("loop_out_timecode", FramesToTimecode(SecondsToFrames(timelineVm.LoopOutPosition, fps), fps)),
                new XElement("pixels_per_second", timelineVm.PixelsPerSecond.ToString("0.000", Inv)),
                new XElement("zoom_level", timelineVm.ZoomLevel.ToString("0.000", Inv)),
                new XElement("ripple_delete", timelineVm.IsRippleDeleteEnabled ? "true" : "false"),
                new XElement("snap_to_grid", timelineVm.SnapToGrid ? "true" : "false"),
                new XElement("snap_to_clips", timelineVm.SnapToClips ? "true" : "false"),
                new XElement("snap_to_playhead", timelineVm.SnapToPlayhead ? "true" : "false"),
                new XElement("snap_to_markers", timelineVm.SnapToMarkers ? "true" : "false"),
                new XElement("snap_strength_percent", timelineVm.SnapStrengthPercent.ToString("0.#", Inv))
            );
            // When no timeline is active, the active timeline's id is written empty, its name as
            // "Timeline 1" and its index as -1. Otherwise the index is the position in the
            // Timelines list. Loop positions are written even when has_loop_region is false.
            ext.Add(activeTimelineNode);

            // Persist Multi-Timelines of the active project
            if (timelineVm.Timelines.Count > 0)
            {
                // The timelines element appears only when at least one timeline exists. Its count
                // attribute equals the number of timeline children written below.
                var timelinesNode = new XElement("timelines",
                    new XAttribute("count", timelineVm.Timelines.Count));

                foreach (var timeline in timelineVm.Timelines)
                {
                    // Each timeline gets a summary only: its view and playback settings plus track
                    // and marker counts. Its clips are not serialized here; only the active
                    // timeline's tracks are written as XMEML tracks in GenerateXmlDocument.
                    var timelineElem = new XElement("timeline",
                        new XElement("id", timeline.Id.ToString()),
                        new XElement("name", timeline.Name ?? string.Empty),
                        new XElement("is_active", timeline.IsActive ? "true" : "false"),
                        new XElement("duration", timeline.TimelineDuration.TotalSeconds.ToString("0.000", Inv)),
                        new XElement("playback_time", timeline.PlayheadPosition.TotalSeconds.ToString("0.000", Inv)),
                        new XElement("has_loop_region", timeline.HasLoopRegion ? "true" : "false"),
                        new XElement("loop_in", timeline.LoopInPosition.TotalSeconds.ToString("0.000", Inv)),
                        new XElement("loop_out", timeline.LoopOutPosition.TotalSeconds.ToString("0.000", Inv)),
                        new XElement("pixels_per_second", timeline.PixelsPerSecond.ToString("0.000", Inv)),
                        new XElement("zoom_level", timeline.ZoomLevel.ToString("0.000", Inv)),
                        new XElement("track_count", timeline.Tracks.Count),
                        new XElement("marker_count", timeline.Markers.Count)
                    );

                    timelinesNode.Add(timelineElem);
                }
                ext.Add(timelinesNode);
            }

            // The media pool element always holds a bins list and an items list, each with a count
            // attribute, even when a list is empty and the count is 0.
            var mediaPoolNode = new XElement("media_pool");

            // Persist Media Bins metadata
            var mediaBinsNode = new XElement("media_bins",
                new XAttribute("count", mainVm.MediaPool.Bins.Count));
            // Bins are written in pool order with their Id and name; a null name becomes empty.
            foreach (var bin in mainVm.MediaPool.Bins)
            {
                mediaBinsNode.Add(new XElement("bin",
                    new XElement("id", bin.Id.ToString()),
                    new XElement("name", bin.Name ?? string.Empty)));
            }
            mediaPoolNode.Add(mediaBinsNode);

            // Persist Media Pool MediaItems metadata
            var mediaItemsNode = new XElement("media_pool_items",
                new XAttribute("count", mainVm.MediaPool.MediaItems.Count));
            // The items list walks the pool directly, in pool order, independent of the dictionary
            // built in GenerateXmlDocument. A null string field becomes empty, and an item without
            // a bin or nested timeline gets an empty bin_id or nested_timeline_id.
            foreach (var item in mainVm.MediaPool.MediaItems)
            {
                mediaItemsNode.Add(new XElement("media_pool_item",
                    new XElement("id", item.Id.ToString()),
                    new XElement("file_name", item.FileName ?? string.Empty),
                    new XElement("file_path", item.FilePath ?? string.Empty),
                    new XElement("proxy_file_path", item.ProxyFilePath ?? string.Empty),
                    new XElement("proxy_suppressed", item.ProxySuppressed ? "true" : "false"),
                    new XElement("proxy_disabled", item.ProxyDisabled ? "true" : "false"),
                    new XElement("type", item.Type.ToString()),
                    new XElement("duration", item.Duration.TotalSeconds.ToString("0.000", Inv)),
                    new XElement("width", item.Width),
                    new XElement("height", item.Height),
                    new XElement("frame_rate", item.FrameRate.ToString("0.###", Inv)),
                    new XElement("video_codec", item.VideoCodec ?? string.Empty),
                    new XElement("audio_codec", item.AudioCodec ?? string.Empty),
                    new XElement("file_size_bytes", item.FileSizeBytes),
                    new XElement("has_video_stream", item.HasVideoStream ? "true" : "false"),
                    new XElement("has_audio_stream", item.HasAudioStream ? "true" : "false"),
                    new XElement("rotation", item.Rotation.ToString("0.#", Inv)),
                    new XElement("pixel_format", item.PixelFormat ?? string.Empty),
                    new XElement("bit_depth", item.BitDepth),
                    new XElement("bin_id", item.BinId?.ToString() ?? string.Empty),
                    new XElement("is_nest", item.IsNest ? "true" : "false"),
                    new XElement("nested_timeline_id", item.NestedTimelineId?.ToString() ?? string.Empty)
                ));
            }
            mediaPoolNode.Add(mediaItemsNode);
            ext.Add(mediaPoolNode);

            return ext;
        }

        /// <summary>
        /// Builds a new rate element on every call. Each parent then gets its own element, and all
        /// rate elements in the document share one timebase and NTSC flag.
        /// </summary>
        private static XElement MakeRate(int timebase, bool ntsc)
        {
            return new XElement("rate",
                new XElement("timebase", timebase),
                new XElement("ntsc", ntsc ? "TRUE" : "FALSE"));
        }

        /// <summary>
        /// Builds one XMEML clipitem. The fields go in this order: timing in frames, enabled and
        /// locked flags, an optional file reference, a motion filter, an opacity filter, audio
        /// levels and colour correction when they apply, and last the dfx element with the full
        /// editor state. isAudioClip tells whether the clip is being written to an audio track.
        /// </summary>
        private static XElement CreateClipItemElement(TimelineClip clip, int itemIdx, double fps, int timebase, bool ntsc, int projectWidth, int projectHeight, Dictionary<Guid, MediaItem> mediaDict, bool isAudioClip)
        {
            // Start, duration and source-in are each rounded to frames separately, and end and out
            // are derived from duration. This way end minus start and out minus in always equal
            // the duration. For example, at 24 fps a clip starting at 2 s, lasting 1.5 s and taken
            // from 10 s into its source gives start 48, end 84, in 240 and out 276.
            long startFrames = SecondsToFrames(clip.StartTime, fps);
            // A clip is never shorter than one frame. A zero-length clip still gets duration 1,
            // with end = start + 1 and out = in + 1.
            long durationFrames = Math.Max(1L, SecondsToFrames(clip.Duration, fps));
            long endFrames = startFrames + durationFrames;
            long inFrames = SecondsToFrames(clip.SourceStartTime, fps);
            long outFrames = inFrames + durationFrames;

            // A clipitem is disabled in only two cases: it is on a video track and IsVideoMuted is
            // set, or it is on an audio track and IsAudioMuted is set. Muting the other kind of
            // media leaves it enabled here. DisplayClipName is used as the name and falls back to
            // Name when it is null.
            var clipElem = new XElement("clipitem",
                new XAttribute("id", $"clipitem-{itemIdx}"),
                new XElement("name", clip.DisplayClipName ?? clip.Name),
                new XElement("duration", durationFrames),
                MakeRate(timebase, ntsc),
                new XElement("start", startFrames),
                new XElement("end", endFrames),
                new XElement("in", inFrames),
                new XElement("out", outFrames),
                new XElement("enabled", (clip.IsVideoMuted && !isAudioClip) || (clip.IsAudioMuted && isAudioClip) ? "FALSE" : "TRUE"),
                new XElement("locked", clip.IsLocked ? "TRUE" : "FALSE")
            );

            // A file element is written only for clips backed by a media item that are neither
            // adjustment clips nor graphics, so other clips carry no file reference.
            var mediaItem = clip.MediaItem;
            // Adjustment clips and title/graphic clips have no media file.
            if (mediaItem != null && !clip.IsAdjustmentClip && !clip.IsGraphic)
            {
                // The file duration is the media's own length in frames, at least one frame. If
                // the media item reports no positive duration, the clip's own frame duration is
                // used instead.
                long fileDuration = mediaItem.Duration > TimeSpan.Zero ? Math.Max(1L, SecondsToFrames(mediaItem.Duration, fps)) : durationFrames;

                // The file id comes from the media item's Guid in "N" format (32 hex digits, no
                // hyphens). Clips that share a media item therefore write the same file id. A
                // missing FileName falls back to the last part of FilePath, or to "Unknown" when
                // FilePath is null.
                var fileElem = new XElement("file",
                    new XAttribute("id", $"file-{mediaItem.Id:N}"),
                    new XElement("name", !string.IsNullOrEmpty(mediaItem.FileName) ? mediaItem.FileName : System.IO.Path.GetFileName(mediaItem.FilePath ?? "Unknown")),
                    new XElement("pathurl", ToFileUrl(mediaItem.FilePath)),
                    MakeRate(timebase, ntsc),
                    new XElement("duration", fileDuration),
                    new XElement("media",
                        new XElement("video",
                            new XElement("samplecharacteristics",
                                new XElement("width", mediaItem.Width > 0 ? mediaItem.Width : projectWidth),
                                new XElement("height", mediaItem.Height > 0 ? mediaItem.Height : projectHeight)
                            )
                        )
                    )
                );

                clipElem.Add(fileElem);
            }

            // The motion and opacity filters are added to every clip, including audio-only and
            // graphic clips, so each clipitem has at least these two filters before the dfx
            // element.
            clipElem.Add(CreateCommonTransformElement(clip, fps));
            clipElem.Add(CreateOpacityFilterElement(clip, fps));

            // Audio levels are written for clips that report audio presence, and for every clip
            // placed on an audio track even if it reports none.
            if (clip.HasAudioPresence || isAudioClip)
                clipElem.Add(CreateAudioFiltersElement(clip));

            // The standard colour-correction filter is added only when HasColorAdjust is true. The
            // full colour state goes into the dfx element in any case.
            if (clip.HasColorAdjust)
                clipElem.Add(CreateGradingFilterElement(clip));

            // The dfx element is always the last child of the clipitem, after the file and all
            // filters.
            clipElem.Add(CreateDfxAttributesElement(clip, fps, projectWidth, projectHeight));

            return clipElem;
        }

        /// <summary>
        /// Builds the standard motion filter. The editor's Scale becomes a percentage, Rotation is
        /// written as is, PositionX and PositionY become the center, and the anchor is fixed at
        /// 0,0. When the clip's motion track is enabled and has keyframes, matching keyframes are
        /// added to scale and center.
        /// </summary>
        private static XElement CreateCommonTransformElement(TimelineClip clip, double fps)
        {
            var effect = new XElement("effect",
                new XElement("name", "Basic Motion"),
                new XElement("effectid", "basic"),
                new XElement("effectcategory", "motion"),
                new XElement("effecttype", "motion"),
                new XElement("mediatype", "video"));

            // Scale is stored as a factor and XMEML expects a percentage: 1.25 becomes "125". The
            // "0.#" format keeps one decimal, so 0.3333 becomes "33.3".
            double scalePercent = clip.Scale * 100.0;
            var scaleParam = new XElement("parameter",
                new XElement("parameterid", "scale"),
                new XElement("name", "Scale"),
                new XElement("valuemin", 0),
                new XElement("valuemax", 10000),
                new XElement("value", scalePercent.ToString("0.#", Inv)));

            // The rotation value is written without conversion; the valuemin and valuemax of
            // ±360000 bound what the field accepts.
            var rotationParam = new XElement("parameter",
                new XElement("parameterid", "rotation"),
                new XElement("name", "Rotation"),
                new XElement("valuemin", -360000),
                new XElement("valuemax", 360000),
                new XElement("value", clip.Rotation.ToString("0.#", Inv)));

            // The center takes the clip position as it is, with one decimal per axis, so 12.34
            // becomes "12.3". Full precision stays in the dfx Transform element.
            var centerParam = new XElement("parameter",
                new XElement("parameterid", "center"),
                new XElement("name", "Center"),
                new XElement("value",
                    new XElement("horiz", clip.PositionX.ToString("0.#", Inv)),
                    new XElement("vert", clip.PositionY.ToString("0.#", Inv))));

            // The anchor point is always written as 0,0. The clip's own CenterPointX and
            // CenterPointY are kept only in the dfx element.
            var anchorParam = new XElement("parameter",
                new XElement("parameterid", "centerOffset"),
                new XElement("name", "Anchor Point"),
                new XElement("value",
                    new XElement("horiz", 0),
                    new XElement("vert", 0)));

            // Motion keyframes are written as XMEML keyframes on the scale and center parameters.
            if (clip.MotionTrack?.HasKeyframes == true && clip.MotionTrack.Enabled)
            {
                // Keyframes are skipped when the track is disabled, even if it has keyframes. The
                // static value stays as the parameter's value either way.
                foreach (var kf in clip.MotionTrack.Keyframes)
                {
                    // Keyframe times are stored in seconds and converted to frames with the
                    // project rate. For example, 1.2 s at 25 fps becomes when 30. A time of zero
                    // or below becomes frame 0.
                    long kfFrames = SecondsToFrames(TimeSpan.FromSeconds(kf.Time), fps);
                    scaleParam.Add(new XElement("keyframe",
                        new XElement("when", kfFrames),
                        new XElement("value", (kf.Scale * 100.0).ToString("0.#", Inv))));
                    centerParam.Add(new XElement("keyframe",
                        new XElement("when", kfFrames),
                        new XElement("value",
                            new XElement("horiz", kf.PositionX.ToString("0.#", Inv)),
                            new XElement("vert", kf.PositionY.ToString("0.#", Inv)))));
                }
            }

            // Parameters are added after the keyframe loop, so each parameter already holds its
            // keyframes when it joins the effect. Their order is scale, rotation, center, then
            // anchor.
            effect.Add(scaleParam, rotationParam, centerParam, anchorParam);
            return new XElement("filter", effect);
        }

        /// <summary>
        /// Builds the standard opacity filter. The editor's 0-to-1 Opacity becomes a percentage in
        /// the 0-100 range, so 0.5 becomes "50".
        /// </summary>
        private static XElement CreateOpacityFilterElement(TimelineClip clip, double fps)
        {
            double opacityPercent = clip.Opacity * 100.0;
            var opacityParam = new XElement("parameter",
                new XElement("parameterid", "opacity"),
                new XElement("name", "Opacity"),
                new XElement("valuemin", 0),
                new XElement("valuemax", 100),
                new XElement("value", opacityPercent.ToString("0.#", Inv)));

            // It uses the same condition as the motion filter, so opacity keyframes are written
            // only when the motion track is enabled and has keyframes. There is one opacity
            // keyframe for each motion keyframe, at the same frame.
            if (clip.MotionTrack?.HasKeyframes == true && clip.MotionTrack.Enabled)
            {
                foreach (var kf in clip.MotionTrack.Keyframes)
                {
                    long kfFrames = SecondsToFrames(TimeSpan.FromSeconds(kf.Time), fps);
                    opacityParam.Add(new XElement("keyframe",
                        new XElement("when", kfFrames),
                        new XElement("value", (clip.Opacity * 100.0).ToString("0.#", Inv))));
                }
            }

            // The opacity effect is built last, with its parameter already filled, and wrapped in
            // its own filter element next to the motion filter.
            var effect = new XElement("effect",
                new XElement("name", "Opacity"),
                new XElement("effectid", "opacity"),
                new XElement("effectcategory", "motion"),
                new XElement("effecttype", "motion"),
                new XElement("mediatype", "video"),
                opacityParam);

            return new XElement("filter", effect);
        }

        /// <summary>
        /// Writes the clip's Volume and Pan with three decimals, without converting them to any
        /// decibel or percentage scale. The values go into an audio-levels effect with one level
        /// and one pan parameter.
        /// </summary>
        private static XElement CreateAudioFiltersElement(TimelineClip clip)
        {
            var effect = new XElement("effect",
                new XElement("name", "Audio Levels"),
                new XElement("effectid", "audiolevels"),
                new XElement("parameter",
                    new XElement("parameterid", "level"),
                    new XElement("name", "Volume"),
                    new XElement("value", clip.Volume.ToString("0.000", Inv))
                ),
                new XElement("parameter",
                    new XElement("parameterid", "pan"),
                    new XElement("name", "Pan"),
                    new XElement("value", clip.Pan.ToString("0.000", Inv))
                )
            );

            return new XElement("filter", effect);
        }

        /// <summary>
        /// Writes nine basic grading values into a colour-correction effect, in a fixed order, each
        /// through MakeGradingParameter. The many other grading settings (lift, gain, levels,
        /// curves, selective colour and so on) appear only in the dfx ColorAdjust element.
        /// </summary>
        private static XElement CreateGradingFilterElement(TimelineClip clip)
        {
            var effect = new XElement("effect",
                new XElement("name", "Color Correction"),
                new XElement("effectid", "colorcorrection"),
                MakeGradingParameter("temperature", "Temperature", clip.Temperature),
                MakeGradingParameter("tint", "Tint", clip.Tint),
                MakeGradingParameter("exposure", "Exposure", clip.Exposure),
                MakeGradingParameter("brightness", "Brightness", clip.Brightness),
                MakeGradingParameter("contrast", "Contrast", clip.Contrast),
                MakeGradingParameter("saturation", "Saturation", clip.Saturation),
                MakeGradingParameter("highlights", "Highlights", clip.Highlights),
                MakeGradingParameter("shadows", "Shadows", clip.Shadows),
                MakeGradingParameter("gamma", "Gamma", clip.Gamma)
            );
            return new XElement("filter", effect);
        }

        /// <summary>
        /// Grading values are rounded to one decimal here, so 0.04 becomes "0" and 12.35 is
        /// shortened to one decimal place. The dfx element keeps three decimals of the same value.
        /// </summary>
        private static XElement MakeGradingParameter(string parameterId, string name, double value)
        {
            return new XElement("parameter",
                new XElement("parameterid", parameterId),
                new XElement("name", name),
                new XElement("value", value.ToString("0.#", Inv)));
        }

        /// <summary>
        /// Serializes the editor-only clip state (transform, 3D space, camera, colour, effects, graphics,
        /// playback, crop and deform) into one element so the importer can restore the clip.
        /// </summary>
        private static XElement CreateDfxAttributesElement(TimelineClip clip, double fps, int projectWidth, int projectHeight)
        {
            // Each section is a child element named in PascalCase. Numbers are written with three
            // decimals, times in seconds together with a timecode, and flags as lower-case true or
            // false. Sections for keyframes, effects, graphics and deform appear only when there
            // is data for them.
            var dfx = new XElement("dfx");

            // The identity section repeats the start, duration and source start both in seconds
            // and as timecodes. Optional Guid references such as MediaId, nested_timeline_id and
            // ModifiesClipId are written empty when they are absent.
            var clipNode = new XElement("Clip",
                new XElement("ClipId", clip.Id.ToString()),
                new XElement("name", clip.Name),
                new XElement("TrackIndex", clip.TrackIndex),
                new XElement("StartTime", clip.StartTime.TotalSeconds.ToString("0.000", Inv)),
                new XElement("StartTimecode", FramesToTimecode(SecondsToFrames(clip.StartTime, fps), fps)),
                new XElement("duration", clip.Duration.TotalSeconds.ToString("0.000", Inv)),
                new XElement("duration_timecode", FramesToTimecode(SecondsToFrames(clip.Duration, fps), fps)),
                new XElement("SourceStartTime", clip.SourceStartTime.TotalSeconds.ToString("0.000", Inv)),
                new XElement("SourceStartTimecode", FramesToTimecode(SecondsToFrames(clip.SourceStartTime, fps), fps)),
                new XElement("colorhex", clip.ColorHex ?? string.Empty),
                new XElement("ZIndex", clip.ZIndex),
                new XElement("MediaId", clip.MediaItem?.Id.ToString() ?? string.Empty),
                new XElement("IsVideoMuted", clip.IsVideoMuted ? "true" : "false"),
                new XElement("IsAudioMuted", clip.IsAudioMuted ? "true" : "false"),
                new XElement("IsLocked", clip.IsLocked ? "true" : "false"),
                new XElement("IsSplitHead", clip.IsSplitHead ? "true" : "false"),
                new XElement("IsSplitTail", clip.IsSplitTail ? "true" : "false"),
                new XElement("is_nest", (clip.MediaItem?.IsNest ?? false) ? "true" : "false"),
                new XElement("nested_timeline_id", clip.MediaItem?.NestedTimelineId?.ToString() ?? string.Empty),
                new XElement("ModifiesClipId", clip.ModifiesClipId?.ToString() ?? string.Empty)
            );
            // Transform comes next. Its bool MotionEnabled is written by LINQ to XML as lower-case
            // true or false, which matches the string flags. When there is no motion track, it is
            // written as true.
            dfx.Add(clipNode);

            // Transform
            var transformNode = new XElement("Transform",
                new XElement("PositionX", clip.PositionX.ToString("0.000", Inv)),
                new XElement("PositionY", clip.PositionY.ToString("0.000", Inv)),
                new XElement("PositionZ", clip.PositionZ.ToString("0.000", Inv)),
                new XElement("scale", clip.Scale.ToString("0.000", Inv)),
                new XElement("ScaleX", clip.ScaleX.ToString("0.000", Inv)),
                new XElement("ScaleY", clip.ScaleY.ToString("0.000", Inv)),
                new XElement("ScaleZ", clip.ScaleZ.ToString("0.000", Inv)),
                new XElement("CenterPointX", clip.CenterPointX.ToString("0.000", Inv)),
                new XElement("CenterPointY", clip.CenterPointY.ToString("0.000", Inv)),
                new XElement("IsUniformScale", clip.IsUniformScale ? "true" : "false"),
                new XElement("IsCropBeforeTransform", clip.IsCropBeforeTransform ? "true" : "false"),
                new XElement("rotation", clip.Rotation.ToString("0.000", Inv)),
                new XElement("SourceRotation", clip.SourceRotation.ToString("0.000", Inv)),
                new XElement("RotationX", clip.RotationX.ToString("0.000", Inv)),
                new XElement("RotationY", clip.RotationY.ToString("0.000", Inv)),
                new XElement("RotationZ", clip.RotationZ.ToString("0.000", Inv)),
                new XElement("opacity", clip.Opacity.ToString("0.000", Inv)),
                new XElement("BlendMode", clip.BlendMode ?? "Normal"),
                new XElement("IsFlippedHorizontally", clip.IsFlippedHorizontally ? "true" : "false"),
                new XElement("IsFlippedVertically", clip.IsFlippedVertically ? "true" : "false"),
                new XElement("IsTransformBypassed", clip.IsTransformBypassed ? "true" : "false"),
                new XElement("IsMotionKeysFrozen", clip.IsMotionKeysFrozen ? "true" : "false"),
                new XElement("MotionPresetName", clip.MotionPresetName ?? string.Empty),
                new XElement("MotionEnabled", clip.MotionTrack?.Enabled ?? true)
            );

            // Motion keyframes are kept here even when the motion track is disabled, unlike the
            // XMEML motion filter. Their times stay in seconds with three decimals instead of
            // frames.
            if (clip.MotionTrack?.HasKeyframes == true)
            {
                var motionKeyframesNode = new XElement("MotionKeyframes");
                // Each keyframe holds the full set of position, scale, centre and rotation values
                // plus an easing name, which is "linear" when Easing is null.
                foreach (var kf in clip.MotionTrack.Keyframes)
                {
                    motionKeyframesNode.Add(new XElement("keyframe",
                        new XElement("time", kf.Time.ToString("0.000", Inv)),
                        new XElement("PositionX", kf.PositionX.ToString("0.000", Inv)),
                        new XElement("PositionY", kf.PositionY.ToString("0.000", Inv)),
                        new XElement("PositionZ", kf.PositionZ.ToString("0.000", Inv)),
                        new XElement("scale", kf.Scale.ToString("0.000", Inv)),
                        new XElement("ScaleX", kf.ScaleX.ToString("0.000", Inv)),
                        new XElement("ScaleY", kf.ScaleY.ToString("0.000", Inv)),
                        new XElement("ScaleZ", kf.ScaleZ.ToString("0.000", Inv)),
                        new XElement("CenterPointX", kf.CenterPointX.ToString("0.000", Inv)),
                        new XElement("CenterPointY", kf.CenterPointY.ToString("0.000", Inv)),
                        new XElement("rotation", kf.Rotation.ToString("0.000", Inv)),
                        new XElement("RotationX", kf.RotationX.ToString("0.000", Inv)),
                        new XElement("RotationY", kf.RotationY.ToString("0.000", Inv)),
                        new XElement("RotationZ", kf.RotationZ.ToString("0.000", Inv)),
                        new XElement("ScaleZ", kf.ScaleZ.ToString("0.000", Inv)),
                        new XElement("easing", kf.Easing ?? "linear")
                    ));
                }
                transformNode.Add(motionKeyframesNode);
            }
            // Transform is added after its optional MotionKeyframes child, so the keyframes are
            // nested inside Transform.
            dfx.Add(transformNode);

            // 3D space
            var space3DNode = new XElement("Space3D",
                new XElement("IsSpace3D", clip.IsSpace3D ? "true" : "false"),
                new XElement("Space3DDepth", clip.Space3DDepth.ToString("0.000", Inv)),
                new XElement("Space3DDepthRangeLimit", clip.Space3DDepthRangeLimit.ToString("0.000", Inv)),
                new XElement("Space3DScale", clip.Space3DScale.ToString("0.000", Inv)),
                new XElement("Space3DPosX", clip.Space3DPosX.ToString("0.000", Inv)),
                new XElement("Space3DPosY", clip.Space3DPosY.ToString("0.000", Inv)),
                new XElement("Space3DPosZ", clip.Space3DPosZ.ToString("0.000", Inv)),
                new XElement("Space3DScaleRangeLimit", clip.Space3DScaleRangeLimit.ToString("0.000", Inv)),
                new XElement("Space3DPosXRangeLimit", clip.Space3DPosXRangeLimit.ToString("0.000", Inv)),
                new XElement("Space3DPosYRangeLimit", clip.Space3DPosYRangeLimit.ToString("0.000", Inv)),
                new XElement("Space3DPosZRangeLimit", clip.Space3DPosZRangeLimit.ToString("0.000", Inv)),
                new XElement("Space3DRotationXRangeLimit", clip.Space3DRotationXRangeLimit.ToString("0.000", Inv)),
                new XElement("Space3DRotationYRangeLimit", clip.Space3DRotationYRangeLimit.ToString("0.000", Inv)),
                new XElement("Space3DRotationZRangeLimit", clip.Space3DRotationZRangeLimit.ToString("0.000", Inv)),
                new XElement("Space3DEnabled", (clip.Space3DTrack?.Enabled ?? true) ? "true" : "false"),
                new XElement("Space3DRotationX", clip.Space3DRotationX.ToString("0.000", Inv)),
                new XElement("Space3DRotationY", clip.Space3DRotationY.ToString("0.000", Inv)),
                new XElement("Space3DRotationZ", clip.Space3DRotationZ.ToString("0.000", Inv)),
                new XElement("Space3DParentId", clip.Space3DParentId?.ToString() ?? string.Empty),
                new XElement("GroupId", clip.GroupId?.ToString() ?? string.Empty),
                new XElement("Space3DGroupColor", clip.Space3DGroupColor ?? string.Empty)
            );

            // The Space3D section always holds the static 3D values; Space3DEnabled counts as true
            // when there is no track. The Space3DKeyframes child is added only when the track has
            // keyframes, and each keyframe's easing is "Linear" when null.
            if (clip.Space3DTrack?.HasKeyframes == true)
            {
                var space3DKeyframesNode = new XElement("Space3DKeyframes");
                foreach (var kf in clip.Space3DTrack.Keyframes)
                {
                    space3DKeyframesNode.Add(new XElement("keyframe",
                        new XElement("time", kf.Time.ToString("0.000", Inv)),
                        new XElement("PosX", kf.PosX.ToString("0.000", Inv)),
                        new XElement("PosY", kf.PosY.ToString("0.000", Inv)),
                        new XElement("PosZ", kf.PosZ.ToString("0.000", Inv)),
                        new XElement("scale", kf.Scale.ToString("0.000", Inv)),
                        new XElement("RotX", kf.RotX.ToString("0.000", Inv)),
                        new XElement("RotY", kf.RotY.ToString("0.000", Inv)),
                        new XElement("RotZ", kf.RotZ.ToString("0.000", Inv)),
                        new XElement("easing", kf.Easing ?? "Linear")
                    ));
                }
                space3DNode.Add(space3DKeyframesNode);
            }
            // Camera follows Space3D. Its static fields are always written, and CameraEnabled is
            // true when the clip has no camera track.
            dfx.Add(space3DNode);

            // Camera
            var cameraNode = new XElement("Camera",
                new XElement("CameraPosX", clip.CameraPosX.ToString("0.000", Inv)),
                new XElement("CameraPosXRangeLimit", clip.CameraPosXRangeLimit.ToString("0.000", Inv)),
                new XElement("CameraPosY", clip.CameraPosY.ToString("0.000", Inv)),
                new XElement("CameraPosYRangeLimit", clip.CameraPosYRangeLimit.ToString("0.000", Inv)),
                new XElement("CameraPosZ", clip.CameraPosZ.ToString("0.000", Inv)),
                new XElement("CameraPosZRangeLimit", clip.CameraPosZRangeLimit.ToString("0.000", Inv)),
                new XElement("CameraPitch", clip.CameraPitch.ToString("0.000", Inv)),
                new XElement("CameraYaw", clip.CameraYaw.ToString("0.000", Inv)),
                new XElement("CameraRoll", clip.CameraRoll.ToString("0.000", Inv)),
                new XElement("ScenePitch", clip.ScenePitch.ToString("0.000", Inv)),
                new XElement("SceneYaw", clip.SceneYaw.ToString("0.000", Inv)),
                new XElement("SceneRoll", clip.SceneRoll.ToString("0.000", Inv)),
                new XElement("CameraAnchorPoint", clip.CameraAnchorPoint.ToString("0.000", Inv)),
                new XElement("CameraFov", clip.CameraFov.ToString("0.000", Inv)),
                new XElement("CameraFocalLength", clip.CameraFocalLength.ToString("0.000", Inv)),
                new XElement("CameraAutoCenter", clip.CameraAutoCenter ? "true" : "false"),
                new XElement("CameraDofEnabled", clip.CameraDofEnabled ? "true" : "false"),
                new XElement("CameraFocusDistance", clip.CameraFocusDistance.ToString("0.000", Inv)),
                new XElement("CameraBlurAmount", clip.CameraBlurAmount.ToString("0.000", Inv)),
                new XElement("CameraApertureChangeBlur", clip.CameraApertureChangeBlur ? "true" : "false"),
                new XElement("CameraApertureChangeLight", clip.CameraApertureChangeLight ? "true" : "false"),
                new XElement("IsFocusOnTargetObject", clip.IsFocusOnTargetObject ? "true" : "false"),
                new XElement("CameraFocusTargetId", clip.CameraFocusTargetId?.ToString() ?? string.Empty),
                new XElement("CameraEnabled", clip.CameraTrack?.Enabled ?? true)
            );

            // Camera keyframes are written only when the camera track has any. Each one repeats
            // every camera and scene field, including the depth-of-field flags, so the importer
            // can rebuild each keyframe on its own.
            if (clip.CameraTrack?.HasKeyframes == true)
            {
                var cameraKeyframesNode = new XElement("CameraKeyframes");
                foreach (var kf in clip.CameraTrack.Keyframes)
                {
                    cameraKeyframesNode.Add(new XElement("keyframe",
                        new XElement("time", kf.Time.ToString("0.000", Inv)),
                        new XElement("PosX", kf.PosX.ToString("0.000", Inv)),
                        new XElement("PosY", kf.PosY.ToString("0.000", Inv)),
                        new XElement("PosZ", kf.PosZ.ToString("0.000", Inv)),
                        new XElement("Pitch", kf.Pitch.ToString("0.000", Inv)),
                        new XElement("Yaw", kf.Yaw.ToString("0.000", Inv)),
                        new XElement("Roll", kf.Roll.ToString("0.000", Inv)),
                        new XElement("ScenePitch", kf.ScenePitch.ToString("0.000", Inv)),
                        new XElement("SceneYaw", kf.SceneYaw.ToString("0.000", Inv)),
                        new XElement("SceneRoll", kf.SceneRoll.ToString("0.000", Inv)),
                        new XElement("Fov", kf.Fov.ToString("0.000", Inv)),
                        new XElement("FocalLength", kf.FocalLength.ToString("0.000", Inv)),
                        new XElement("AnchorPoint", kf.AnchorPoint.ToString("0.000", Inv)),
                        new XElement("AutoCenter", kf.AutoCenter ? "true" : "false"),
                        new XElement("DofEnabled", kf.DofEnabled ? "true" : "false"),
                        new XElement("FocusDistance", kf.FocusDistance.ToString("0.000", Inv)),
                        new XElement("BlurAmount", kf.BlurAmount.ToString("0.000", Inv)),
                        new XElement("ChangeBlur", kf.ChangeBlur ? "true" : "false"),
                        new XElement("ChangeLight", kf.ChangeLight ? "true" : "false"),
                        new XElement("easing", kf.Easing ?? "linear")
                    ));
                }
                cameraNode.Add(cameraKeyframesNode);
            }
            // Adjustment state comes next: the flag, the child count and the summary are always
            // written, followed by the optional list of child ids.
            dfx.Add(cameraNode);

            // Adjustment clip / child layers
            var adjustmentNode = new XElement("Adjustment",
                new XElement("IsAdjustmentClip", clip.IsAdjustmentClip ? "true" : "false"),
                new XElement("ChildLayerCount", clip.ChildLayerCount),
                new XElement("ChildLayersSummary", clip.ChildLayersSummary)
            );
            // The ChildLayerIds list is written only when the ids are present and not empty. A
            // null list and an empty list both leave the element out.
            if (clip.ChildLayerIds != null && clip.ChildLayerIds.Count > 0)
            {
                var childIdsNode = new XElement("ChildLayerIds");
                foreach (var childId in clip.ChildLayerIds)
                {
                    childIdsNode.Add(new XElement("id", childId.ToString()));
                }
                adjustmentNode.Add(childIdsNode);
            }
            // ColorAdjust follows Adjustment. It always carries every grading field with three
            // decimals, and a null Filter, CreativeLook or LutPath is written as empty.
            dfx.Add(adjustmentNode);

            // Colour adjustments
            var colorNode = new XElement("ColorAdjust",
                new XElement("temperature", clip.Temperature.ToString("0.000", Inv)),
                new XElement("tint", clip.Tint.ToString("0.000", Inv)),
                new XElement("exposure", clip.Exposure.ToString("0.000", Inv)),
                new XElement("brightness", clip.Brightness.ToString("0.000", Inv)),
                new XElement("contrast", clip.Contrast.ToString("0.000", Inv)),
                new XElement("highlights", clip.Highlights.ToString("0.000", Inv)),
                new XElement("Midtones", clip.Midtones.ToString("0.000", Inv)),
                new XElement("shadows", clip.Shadows.ToString("0.000", Inv)),
                new XElement("Whites", clip.Whites.ToString("0.000", Inv)),
                new XElement("Blacks", clip.Blacks.ToString("0.000", Inv)),
                new XElement("saturation", clip.Saturation.ToString("0.000", Inv)),
                new XElement("Vibrance", clip.Vibrance.ToString("0.000", Inv)),
                new XElement("gamma", clip.Gamma.ToString("0.000", Inv)),
                new XElement("Hue", clip.Hue.ToString("0.000", Inv)),
                new XElement("InvertColors", clip.InvertColors ? "true" : "false"),
                new XElement("LiftHue", clip.LiftHue.ToString("0.000", Inv)),
                new XElement("LiftSaturation", clip.LiftSaturation.ToString("0.000", Inv)),
                new XElement("LiftLuminance", clip.LiftLuminance.ToString("0.000", Inv)),
                new XElement("GammaHue", clip.GammaHue.ToString("0.000", Inv)),
                new XElement("GammaSaturation", clip.GammaSaturation.ToString("0.000", Inv)),
                new XElement("GammaLuminance", clip.GammaLuminance.ToString("0.000", Inv)),
                new XElement("GainHue", clip.GainHue.ToString("0.000", Inv)),
                new XElement("GainSaturation", clip.GainSaturation.ToString("0.000", Inv)),
                new XElement("GainLuminance", clip.GainLuminance.ToString("0.000", Inv)),
                new XElement("OffsetHue", clip.OffsetHue.ToString("0.000", Inv)),
                new XElement("OffsetSaturation", clip.OffsetSaturation.ToString("0.000", Inv)),
                new XElement("OffsetLuminance", clip.OffsetLuminance.ToString("0.000", Inv)),
                new XElement("LevelsBlackPoint", clip.LevelsBlackPoint.ToString("0.000", Inv)),
                new XElement("LevelsMidpoint", clip.LevelsMidpoint.ToString("0.000", Inv)),
                new XElement("LevelsWhitePoint", clip.LevelsWhitePoint.ToString("0.000", Inv)),
                new XElement("LevelsOutputBlack", clip.LevelsOutputBlack.ToString("0.000", Inv)),
                new XElement("LevelsOutputWhite", clip.LevelsOutputWhite.ToString("0.000", Inv)),
                new XElement("ColorBalanceRed", clip.ColorBalanceRed.ToString("0.000", Inv)),
                new XElement("ColorBalanceGreen", clip.ColorBalanceGreen.ToString("0.000", Inv)),
                new XElement("ColorBalanceBlue", clip.ColorBalanceBlue.ToString("0.000", Inv)),
                new XElement("CurvesShadows", clip.CurvesShadows.ToString("0.000", Inv)),
                new XElement("CurvesMidtones", clip.CurvesMidtones.ToString("0.000", Inv)),
                new XElement("CurvesHighlights", clip.CurvesHighlights.ToString("0.000", Inv)),
                new XElement("ColorizeHue", clip.ColorizeHue.ToString("0.000", Inv)),
                new XElement("ColorizeSaturation", clip.ColorizeSaturation.ToString("0.000", Inv)),
                new XElement("ColorizeAmount", clip.ColorizeAmount.ToString("0.000", Inv)),
                new XElement("filter", clip.Filter ?? string.Empty),
                new XElement("Grayscale", clip.Grayscale.ToString("0.000", Inv)),
                new XElement("Sepia", clip.Sepia.ToString("0.000", Inv)),
                new XElement("CreativeLook", clip.CreativeLook ?? string.Empty),
                new XElement("CreativeLookIntensity", clip.CreativeLookIntensity.ToString("0.000", Inv)),
                new XElement("LutPath", clip.LutPath ?? string.Empty),
                new XElement("IsColorAdjustBypassed", clip.IsColorAdjustBypassed ? "true" : "false")
            );

            var selectiveNode = new XElement("SelectiveColors");
            // Always writes exactly eight SelectiveColor entries, indexes 0 to 7, with each value
            // read through the clip's getters, so the element is complete even when no selective
            // colour was changed.
            for (int index = 0; index < 8; index++)
            {
                selectiveNode.Add(new XElement("SelectiveColor",
                    new XAttribute("index", index),
                    new XElement("Hue", clip.GetSelectiveHue(index).ToString("0.000", Inv)),
                    new XElement("saturation", clip.GetSelectiveSat(index).ToString("0.000", Inv)),
                    new XElement("Luminance", clip.GetSelectiveLum(index).ToString("0.000", Inv)),
                    new XElement("Range", clip.GetSelectiveRange(index).ToString("0.000", Inv)),
                    new XElement("Shade", clip.GetSelectiveShade(index).ToString("0.000", Inv)),
                    new XElement("Smooth", clip.GetSelectiveSmooth(index).ToString("0.000", Inv))
                ));
            }
            colorNode.Add(selectiveNode);
            // ColorAdjust is added only after its SelectiveColors child, so the selective entries
            // sit inside it.
            dfx.Add(colorNode);

            // Effect stack (built-in transform-like effects are not exported here)
            if (clip.Effects != null && clip.Effects.Count > 0)
            {
                // The Effects element is written only when the clip has at least one effect. If
                // every effect is skipped by the name filter below, an empty Effects element is
                // still added.
                var effectsNode = new XElement("Effects");
                foreach (var cf in clip.Effects)
                {
                    // Effects named Opacity, Crop, Motion, Basic 3D, Text, Graphic or Deform,
                    // matched without regard to letter case, are left out of the stack. Their
                    // state is written by the dedicated sections of this element instead.
                    if (string.Equals(cf.Name, "Opacity", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(cf.Name, "Crop", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(cf.Name, "Motion", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(cf.Name, "Basic 3D", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(cf.Name, "Text", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(cf.Name, "Graphic", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(cf.Name, "Deform", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // For mask effects, SaveMasksData runs before any field or parameter of the
                    // effect is read, so whatever it updates on the effect is already in place
                    // when it is serialized. It is the one call in this exporter that acts on the
                    // model instead of only reading it.
                    if (cf.IsMask) cf.SaveMasksData();
                    var effectNode = new XElement("effect",
                        new XElement("id", cf.Id),
                        new XElement("name", cf.Name),
                        new XElement("category", cf.Category ?? ""),
                        new XElement("sub_category", cf.SubCategory ?? ""),
                        new XElement("description", cf.Description ?? ""),
                        new XElement("is_enabled", cf.IsEnabled ? "true" : "false"),
                        new XElement("expanded", cf.IsExpanded ? "true" : "false"),
                        new XElement("order", cf.Order),
                        new XElement("custom_name", cf.CustomName ?? ""),
                        new XElement("keycolorhex", cf.KeyColorHex ?? ""));

                    // Each parameter keeps its value together with its range, default, step and
                    // unit, all with three decimals, so the importer can rebuild the control and
                    // not just the value.
                    var prmsNode = new XElement("parameters");
                    foreach (var p in cf.Parameters)
                    {
                        prmsNode.Add(new XElement("parameter",
                            new XElement("name", p.Name),
                            new XElement("display_name", p.DisplayName ?? ""),
                            new XElement("value", p.Value.ToString("0.000", Inv)),
                            new XElement("min", p.MinValue.ToString("0.000", Inv)),
                            new XElement("max", p.MaxValue.ToString("0.000", Inv)),
                            new XElement("default", p.DefaultValue.ToString("0.000", Inv)),
                            new XElement("step", p.Step.ToString("0.000", Inv)),
                            new XElement("unit", p.Unit ?? ""),
                            new XElement("is_color", p.IsColor ? "true" : "false"),
                            new XElement("colorhex", p.ColorHex ?? "")
                        ));
                    }
                    effectNode.Add(prmsNode);

                    // A keyframes element is added only when the track exists and has at least one
                    // keyframe. Its enabled flag comes first, then one keyframe per entry in list
                    // order.
                    var kft = cf.KeyframeTrack;
                    if (kft != null && kft.Keyframes != null && kft.Keyframes.Count > 0)
                    {
                        var kftNode = new XElement("keyframes", new XElement("enabled", kft.Enabled ? "true" : "false"));
                        foreach (var kf in kft.Keyframes)
                        {
                            var kfNode = new XElement("keyframe", new XElement("time", kf.Time.ToString("0.000", Inv)), new XElement("easing", kf.Easing ?? "linear"));
                            // Numeric keyframe values go into valuesdict as entry elements with a
                            // key attribute and three-decimal text. The dictionary is left out
                            // when it is null or empty.
                            if (kf.Values != null && kf.Values.Count > 0)
                            {
                                var valsNode = new XElement("valuesdict");
                                foreach (var kv in kf.Values)
                                {
                                    valsNode.Add(new XElement("entry",
                                        new XAttribute("key", kv.Key),
                                        kv.Value.ToString("0.000", Inv)));
                                }
                                kfNode.Add(valsNode);
                            }
                            // Colour keyframe values are written as their string text under
                            // colorvaluesdict, without reformatting, and only when at least one is
                            // present.
                            if (kf.ColorValues != null && kf.ColorValues.Count > 0)
                            {
                                var colsNode = new XElement("colorvaluesdict");
                                foreach (var kc in kf.ColorValues)
                                {
                                    colsNode.Add(new XElement("color",
                                        new XAttribute("key", kc.Key),
                                        kc.Value));
                                }
                                kfNode.Add(colsNode);
                            }
                            kftNode.Add(kfNode);
                        }
                        effectNode.Add(kftNode);
                    }

                    effectsNode.Add(effectNode);
                }
                dfx.Add(effectsNode);
            }

            // Graphic clip metadata
            if (clip.IsGraphic && clip.GraphicData != null)
            {
                // Graphic metadata is written only for graphic clips that have GraphicData. A
                // graphic clip whose data is null gets no Graphic element. Text, background and
                // shape fields are all written together, whatever the Kind is.
                var grpData = clip.GraphicData;
                var grpNode = new XElement("Graphic",
                    new XElement("Kind", grpData.Kind.ToString()),
                    new XElement("TextContent", grpData.TextContent ?? string.Empty),
                    new XElement("FontFamily", grpData.FontFamily ?? string.Empty),
                    new XElement("FontSize", grpData.FontSize.ToString("0.000", Inv)),
                    new XElement("FontColor", grpData.FontColorHex ?? string.Empty),
                    new XElement("IsBold", grpData.IsBold ? "true" : "false"),
                    new XElement("IsItalic", grpData.IsItalic ? "true" : "false"),
                    new XElement("TextAlignment", grpData.TextAlignment?.ToString() ?? "Center"),
                    new XElement("HasOutline", grpData.HasOutline ? "true" : "false"),
                    new XElement("OutlineColor", grpData.OutlineColorHex ?? string.Empty),
                    new XElement("OutlineThickness", grpData.OutlineThickness.ToString("0.000", Inv)),
                    new XElement("ShadowOpacity", grpData.ShadowOpacity.ToString("0.000", Inv)),
                    new XElement("HasTextOutline", grpData.HasTextOutline ? "true" : "false"),
                    new XElement("TextOutlineColor", grpData.TextOutlineColorHex ?? string.Empty),
                    new XElement("TextOutlineThickness", grpData.TextOutlineThickness.ToString("0.000", Inv)),
                    new XElement("Tracking", grpData.Tracking.ToString("0.000", Inv)),
                    new XElement("LineSpacing", grpData.LineSpacing.ToString("0.000", Inv)),
                    new XElement("AnimationType", grpData.AnimationType ?? string.Empty),
                    new XElement("AnimationExitType", grpData.AnimationExitType ?? string.Empty),
                    new XElement("AnimationEndPercent", grpData.AnimationEndPercent.ToString("0.000", Inv)),
                    new XElement("AnimationEasing", grpData.AnimationEasing ?? string.Empty),
                    new XElement("TypingMode", grpData.TypingMode ?? string.Empty),
                    new XElement("AnimationFadeInOut", grpData.AnimationFadeInOut ? "true" : "false"),
                    new XElement("AnimationFadeOut", grpData.AnimationFadeOut ? "true" : "false"),
                    new XElement("HasBackground", grpData.HasBackground ? "true" : "false"),
                    new XElement("BackgroundColor", grpData.BackgroundColorHex ?? string.Empty),
                    new XElement("BackgroundOpacity", grpData.BackgroundOpacity.ToString("0.000", Inv)),
                    new XElement("CornerRadius", grpData.CornerRadius.ToString("0.000", Inv)),
                    new XElement("Padding", grpData.Padding.ToString("0.000", Inv)),
                    new XElement("BackgroundWidth", grpData.BackgroundWidth.ToString("0.000", Inv)),
                    new XElement("BackgroundHeight", grpData.BackgroundHeight.ToString("0.000", Inv)),
                    new XElement("ShapeType", grpData.ShapeType.ToString()),
                    new XElement("FillColor", grpData.FillColorHex ?? string.Empty),
                    new XElement("StrokeColor", grpData.StrokeColorHex ?? string.Empty),
                    new XElement("StrokeThickness", grpData.StrokeThickness.ToString("0.000", Inv)),
                    new XElement("ShapeCornerRadius", grpData.ShapeCornerRadius.ToString("0.000", Inv)),
                    new XElement("ShapeWidth", grpData.ShapeWidth.ToString("0.000", Inv)),
                    new XElement("ShapeHeight", grpData.ShapeHeight.ToString("0.000", Inv))
                );
                // Graphic comes after the effect stack and before Playback.
                dfx.Add(grpNode);
            }

            // Playback state
            var playbackNode = new XElement("Playback",
                new XElement("Volume", clip.Volume.ToString("0.000", Inv)),
                new XElement("pan", clip.Pan.ToString("0.000", Inv)),
                new XElement("IsAudioMuted", clip.IsAudioMuted ? "true" : "false"),
                new XElement("Speed", clip.Speed.ToString("0.000", Inv)),
                new XElement("IsReversed", clip.IsReversed ? "true" : "false"),
                new XElement("fade_in_duration", clip.FadeInDuration.TotalSeconds.ToString("0.000", Inv)),
                new XElement("fade_out_duration", clip.FadeOutDuration.TotalSeconds.ToString("0.000", Inv)),
                new XElement("FadeInTransition", clip.FadeInTransition.ToString()),
                new XElement("FadeOutTransition", clip.FadeOutTransition.ToString()),
                new XElement("CrossfadeTransition", clip.CrossfadeTransition ?? string.Empty),
                new XElement("crossfade_edge", clip.CrossfadeEdge.ToString()),
                new XElement("FadeInEasing", clip.FadeInEasing ?? "linear"),
                new XElement("FadeOutEasing", clip.FadeOutEasing ?? "linear"),
                new XElement("CrossfadeEasing", clip.CrossfadeEasing ?? "linear"),
                new XElement("HeadCrossfadeTransition", clip.HeadCrossfadeTransition ?? string.Empty),
                new XElement("TailCrossfadeTransition", clip.TailCrossfadeTransition ?? string.Empty),
                new XElement("HeadCrossfadeEasing", clip.HeadCrossfadeEasing ?? string.Empty),
                new XElement("TailCrossfadeEasing", clip.TailCrossfadeEasing ?? string.Empty),
                new XElement("ShadowedFadeInDuration", clip.ShadowedFadeInDuration?.TotalSeconds.ToString("0.000", Inv) ?? string.Empty),
                new XElement("ShadowedFadeOutDuration", clip.ShadowedFadeOutDuration?.TotalSeconds.ToString("0.000", Inv) ?? string.Empty),
                new XElement("HeadOverlapSpan", clip.HeadOverlapSpan.TotalSeconds.ToString("0.000", Inv)),
                new XElement("TailOverlapSpan", clip.TailOverlapSpan.TotalSeconds.ToString("0.000", Inv))
            );
            // Playback state is always written. The fade and overlap spans are in seconds, and the
            // nullable shadowed fade durations are written empty when they have no value.
            dfx.Add(playbackNode);

            // Source-space crop
            var cropNode = new XElement("Crop",
                new XElement("CropLeft", clip.CropLeft.ToString("0.000", Inv)),
                new XElement("CropTop", clip.CropTop.ToString("0.000", Inv)),
                new XElement("CropRight", clip.CropRight.ToString("0.000", Inv)),
                new XElement("CropBottom", clip.CropBottom.ToString("0.000", Inv)),
                new XElement("CropCornerRadius", clip.CropCornerRadius.ToString("0.000", Inv)),
                new XElement("CropRotation", clip.CropRotation.ToString("0.000", Inv)),
                new XElement("CropEnabled", (clip.CropTrack?.Enabled ?? true) ? "true" : "false")
            );

            // Crop keyframes
            if (clip.CropTrack?.HasKeyframes == true)
            {
                // Crop keyframes are nested inside Crop, which is written even when there are
                // none. Each keyframe's easing is "Linear" when null.
                var cropKeyframesNode = new XElement("CropKeyframes");
                foreach (var kf in clip.CropTrack.Keyframes)
                {
                    var kfNode = new XElement("keyframe",
                        new XElement("time", kf.Time.ToString("0.000", Inv)),
                        new XElement("Left", kf.Left.ToString("0.000", Inv)),
                        new XElement("Top", kf.Top.ToString("0.000", Inv)),
                        new XElement("Right", kf.Right.ToString("0.000", Inv)),
                        new XElement("Bottom", kf.Bottom.ToString("0.000", Inv)),
                        new XElement("CornerRadius", kf.CornerRadius.ToString("0.000", Inv)),
                        new XElement("rotation", kf.Rotation.ToString("0.000", Inv)),
                        new XElement("Feather", kf.Feather.ToString("0.000", Inv)),
                        new XElement("easing", kf.Easing ?? "Linear")
                    );
                    cropKeyframesNode.Add(kfNode);
                }
                cropNode.Add(cropKeyframesNode);
            }
            // The Crop section is always present, with its static values and CropEnabled, which is
            // true when there is no crop track.
            dfx.Add(cropNode);

            // Deform keyframes
            if (clip.DeformTrack?.HasKeyframes == true)
            {
                // Unlike Crop, the whole Deform section exists only when the deform track has
                // keyframes. A clip without deform keyframes gets no Deform element and no
                // DeformEnabled flag.
                var deformTrack = new XElement("Deform",
                    new XElement("DeformEnabled", clip.DeformTrack.Enabled ? "true" : "false"));

                var deformKeyframesNode = new XElement("DeformKeyframes");
                foreach (var kf in clip.DeformTrack.Keyframes)
                {
                    var kfNode = new XElement("keyframe",
                        new XElement("time", kf.Time.ToString("0.000", Inv)),
                        new XElement("SkewX", kf.SkewX.ToString("0.000", Inv)),
                        new XElement("SkewY", kf.SkewY.ToString("0.000", Inv)),
                        new XElement("Pinch", kf.Pinch.ToString("0.000", Inv)),
                        new XElement("PinchRadius", kf.PinchRadius.ToString("0.000", Inv)),
                        new XElement("ScaleWidth", kf.ScaleWidth.ToString("0.000", Inv)),
                        new XElement("ScaleHeight", kf.ScaleHeight.ToString("0.000", Inv)),
                        new XElement("EdgeLeft", kf.EdgeLeft.ToString("0.000", Inv)),
                        new XElement("EdgeRight", kf.EdgeRight.ToString("0.000", Inv)),
                        new XElement("EdgeTop", kf.EdgeTop.ToString("0.000", Inv)),
                        new XElement("EdgeBottom", kf.EdgeBottom.ToString("0.000", Inv)),
                        new XElement("CurveTop", kf.CurveTop.ToString("0.000", Inv)),
                        new XElement("CurveBottom", kf.CurveBottom.ToString("0.000", Inv)),
                        new XElement("CurveLeft", kf.CurveLeft.ToString("0.000", Inv)),
                        new XElement("CurveRight", kf.CurveRight.ToString("0.000", Inv)),
                        new XElement("RadiusTopLeft", kf.RadiusTopLeft.ToString("0.000", Inv)),
                        new XElement("RadiusTopRight", kf.RadiusTopRight.ToString("0.000", Inv)),
                        new XElement("RadiusBottomRight", kf.RadiusBottomRight.ToString("0.000", Inv)),
                        new XElement("RadiusBottomLeft", kf.RadiusBottomLeft.ToString("0.000", Inv)),
                        new XElement("easing", kf.Easing ?? "Linear")
                    );
                    deformKeyframesNode.Add(kfNode);
                }
                deformTrack.Add(deformKeyframesNode);
                dfx.Add(deformTrack);
            }

            return dfx;
        }

        /// <summary>
        /// Converts a time to a whole frame count by rounding seconds times fps. Zero or negative
        /// times, and a rate of zero or below, give 0. Math.Round rounds halves to the even number,
        /// so 1/60 s at 30 fps (0.5 frames) becomes 0, while 2.5 s at 29.97 fps (74.925) becomes
        /// 75.
        /// </summary>
        private static long SecondsToFrames(TimeSpan time, double fps)
        {
            if (time <= TimeSpan.Zero || fps <= 0)
                return 0L;
            return (long)Math.Round(time.TotalSeconds * fps);
        }

        /// <summary>
        /// Formats a frame count as HH:MM:SS:FF. The seconds come from dividing by the exact fps
        /// and dropping the fraction; the frame field is the remainder modulo the rounded timebase.
        /// At 30 fps, 111750 frames give 01:02:05:00. Hours do not wrap at 24, and more than two
        /// digits are printed when needed.
        /// </summary>
        private static string FramesToTimecode(long frames, double fps)
        {
            if (fps <= 0)
                fps = 30.0;
            // The cast to long drops the fraction, so 75 frames at 30 fps give 2 whole seconds.
            // Together with the remainder of 15 frames, that yields 00:00:02:15.
            long totalSeconds = (long)(frames / fps);
            long frameRemainder = frames % (long)Math.Round(fps);
            long hours = totalSeconds / 3600L;
            long minutes = totalSeconds % 3600L / 60L;
            long seconds = totalSeconds % 60L;
            return $"{hours:00}:{minutes:00}:{seconds:00}:{frameRemainder:00}";
        }

        /// <summary>
        /// Turns a local path into a file URL for pathurl, and returns empty for null or blank
        /// input. A relative path is first resolved against the current directory, then backslashes
        /// become forward slashes. Leading slashes are trimmed so that exactly three slashes follow
        /// "file:".
        /// </summary>
        private static string ToFileUrl(string? filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath)) return string.Empty;
            try
            {
                var full = System.IO.Path.GetFullPath(filePath).Replace('\\', '/');
                return "file:///" + full.TrimStart('/');
            }
            catch
            {
                return filePath.Replace('\\', '/');
            }
        }
    }
}
