using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WelvoVan.Models;

namespace WelvoVan.Services
{
    /// <summary>The media jobs of <see cref="FFmpegService"/>: probe, thumbnails, filmstrips, waveform, export.</summary>
    public partial class FFmpegService : IFFmpegService
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static string CacheDirectory
        {
            get
            {
                string dir = FLEXStorageService.ThumbnailsDirectory;
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// First 16 hex digits of the SHA-1 of the key, used as a file name. Any change in the key
        /// text gives a new file, and old ones stay.
        /// </summary>
        private static string Hash(string text) =>
            Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(text)))[..16].ToLowerInvariant();

        /// <summary>
        /// Negative times become 0. Invariant culture with up to three decimals: 1.23456 s gives
        /// "1.235".
        /// </summary>
        private static string Seconds(TimeSpan t) => Math.Max(0, t.TotalSeconds).ToString("0.###", Inv);

        /// <summary>Extracts one frame as a JPEG into the given path; true when the file was written.</summary>
        private static async Task<bool> ExtractFrameAsync(string source, TimeSpan position, string target, int width, CancellationToken ct = default)
        {
            string ffmpeg = FFmpegExecutablePath;
            if (string.IsNullOrEmpty(ffmpeg) || !File.Exists(source)) return false;
            // -ss before -i seeks in the input; -an leaves out audio.
            var args = new List<string> { "-y", "-v", "error", "-ss", Seconds(position), "-i", source, "-frames:v", "1", "-an" };
            // -2 keeps the aspect ratio with the height rounded to an even number.
            if (width > 0) args.AddRange(new[] { "-vf", $"scale={width}:-2" });
            // -update 1 lets ffmpeg write one image to a plain file name without a sequence
            // pattern.
            args.AddRange(new[] { "-q:v", "3", "-update", "1", target });
            var r = await RunAsync(ffmpeg, args, ct);
            // Exit code 0 alone is not taken as success; the file must exist and be non-empty.
            if (r.ExitCode == 0 && File.Exists(target) && new FileInfo(target).Length > 0) return true;
            // A seek past the end gives no frame; the first frame is used instead.
            if (position > TimeSpan.Zero) return await ExtractFrameAsync(source, TimeSpan.Zero, target, width, ct);
            return false;
        }

        /// <summary>Thumbnail of a media file at a position, cached by file, size, date and time.</summary>
        public static async Task<string?> ExtractThumbnailAsync(string filePath, TimeSpan position, CancellationToken ct = default)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return null;
            var fi = new FileInfo(filePath);
            // The key holds path, size, write time and position, so a changed source gets a new
            // name. The file-name prefix is only for readability.
            string target = Path.Combine(CacheDirectory,
                $"{Path.GetFileNameWithoutExtension(filePath)}_{Hash($"{fi.FullName}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}|{position.Ticks}")}.jpg");
            // A cached file is returned without checking its content.
            if (File.Exists(target)) return target;
            return await ExtractFrameAsync(filePath, position, target, 320, ct) ? target : null;
        }

        /// <summary>Start, mid or tail frame of a timeline clip. Images are their own thumbnail.</summary>
        public static Task<string?> ExtractFrameThumbnailForClipAsync(string filePath, TimeSpan position, MediaType mediaType)
        {
            if (mediaType == MediaType.Image) return Task.FromResult<string?>(File.Exists(filePath) ? filePath : null);
            // Audio has no thumbnail: null.
            if (mediaType == MediaType.Audio) return Task.FromResult<string?>(null);
            return ExtractThumbnailAsync(filePath, position);
        }

        /// <summary>
        /// Column counts are rounded to steps so that small zoom changes reuse one strip: exact up
        /// to 8, then in steps of 4, then 8 from 32 on.
        /// </summary>
        public static int QuantizeFilmstripColumns(int columns)
        {
            // Examples: 0 becomes 1, 5 stays 5, 9 becomes 12, 30 becomes 32, 33 becomes 40, and
            // 137 rounds to 144 and is capped at 140.
            columns = Math.Clamp(columns, 1, 140);
            int step = columns <= 8 ? 1 : columns <= 32 ? 4 : 8;
            return Math.Min(140, (columns + step - 1) / step * step);
        }

        /// <summary>Cache path of a filmstrip for the given source span, column count and aspect ratio.</summary>
        public static string? GetFilmstripCachePath(string sourcePath, TimeSpan sourceStart, TimeSpan duration, int columns, double aspectRatio)
        {
            if (string.IsNullOrEmpty(sourcePath)) return null;
            // A missing file gets stamp 0 but still a path. The aspect is written with three
            // decimals, so 1.7777 and 1.7778 share one key.
            long stamp = File.Exists(sourcePath) ? File.GetLastWriteTimeUtc(sourcePath).Ticks : 0;
            string key = $"{sourcePath}|{stamp}|{sourceStart.Ticks}|{duration.Ticks}|{columns}|{aspectRatio.ToString("0.###", Inv)}";
            return Path.Combine(CacheDirectory, $"strip_{Hash(key)}.jpg");
        }

        /// <summary>
        /// One image with <paramref name="columns"/> frames side by side, spread evenly over the
        /// source span (ffmpeg fps + tile filters). Returns the cached file. The count is not
        /// quantized: the clip draws each column one frame wide, so extra columns would push the
        /// span's end past its right edge.
        /// </summary>
        public static async Task<string?> GenerateFilmstripForClipAsync(string sourcePath, TimeSpan sourceStart, TimeSpan duration, int columns, double aspectRatio)
        {
            string ffmpeg = FFmpegExecutablePath;
            // A positive duration is needed because the fps below divides by it.
            if (string.IsNullOrEmpty(ffmpeg) || !File.Exists(sourcePath) || duration <= TimeSpan.Zero) return null;
            string? target = GetFilmstripCachePath(sourcePath, sourceStart, duration, columns, aspectRatio);
            if (target == null) return null;
            if (File.Exists(target)) return target;

            const int tileHeight = 72;
            // Height 72, width rounded to even and at least 16: 16:9 gives 128. An aspect of 0 or
            // less uses 16:9.
            int tileWidth = Math.Max(16, (int)Math.Round(tileHeight * (aspectRatio > 0 ? aspectRatio : 16.0 / 9.0) / 2) * 2);
            // One frame per column: 10 columns over 5 s is 2 fps, and -frames:v 1 writes the first
            // full tile.
            double fps = columns / duration.TotalSeconds;
            string vf = $"fps={fps.ToString("0.######", Inv)},scale={tileWidth}:{tileHeight},tile={columns}x1";
            var r = await RunAsync(ffmpeg, new[] { "-y", "-v", "error", "-ss", Seconds(sourceStart), "-t", Seconds(duration), "-i", sourcePath,
                "-an", "-vf", vf, "-frames:v", "1", "-q:v", "4", target });
            // Only the exit code and the file's existence are checked here.
            return r.ExitCode == 0 && File.Exists(target) ? target : null;
        }

        /// <summary>Builds pool items for dropped files: type from the extension, metadata from ffprobe.</summary>
        public static List<MediaItem> CreateMediaItemsFromFiles(IEnumerable<string> filePaths)
        {
            // With no shared Instance a new service does the probes.
            var service = Instance ?? new FFmpegService();
            var items = new List<MediaItem>();
            foreach (var path in filePaths)
            {
                if (!File.Exists(path)) continue;
                // Waits for each probe before the next file. A failed probe skips only that file
                // and is logged.
                try { items.Add(service.ProbeMediaAsync(path).GetAwaiter().GetResult()); }
                catch (Exception ex) { AppLogger.LogWarning($"Probe failed for {Path.GetFileName(path)}: {ex.Message}", "FFmpegService"); }
            }
            return items;
        }

        private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
            { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".ico" };
        private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
            { ".mp3", ".wav", ".flac", ".aac", ".m4a", ".ogg", ".opus", ".wma", ".aiff", ".aif" };

        /// <summary>Reads streams and format of a file with ffprobe into a new MediaItem.</summary>
        public async Task<MediaItem> ProbeMediaAsync(string filePath)
        {
            var item = new MediaItem(filePath)
            {
                FilePath = filePath,
                FileName = Path.GetFileName(filePath),
                FileSizeBytes = File.Exists(filePath) ? new FileInfo(filePath).Length : 0L,
            };
            string ext = Path.GetExtension(filePath);
            // Anything not listed as image or audio is treated as video; ApplyProbe may turn it
            // into audio.
            item.Type = ImageExtensions.Contains(ext) ? MediaType.Image : AudioExtensions.Contains(ext) ? MediaType.Audio : MediaType.Video;
            var info = await ProbeAsync(filePath);
            if (info != null) ApplyProbe(item, info.Value);
            // Video thumbnails are taken at half the duration, at most 1 s: a 0.6 s clip uses 0.3
            // s.
            if (item.Type == MediaType.Image)
                item.ThumbnailPath = filePath;
            else if (item.Type == MediaType.Video)
                item.ThumbnailPath = await GenerateThumbnailAsync(filePath, TimeSpan.FromSeconds(Math.Min(1.0, item.Duration.TotalSeconds / 2)), item.Type);
            return item;
        }

        /// <summary>ffprobe's JSON for streams and format, or null when ffprobe is missing or fails.</summary>
        internal async Task<JsonElement?> ProbeAsync(string filePath)
        {
            string ffprobe = FFprobePath;
            if (string.IsNullOrEmpty(ffprobe) || !File.Exists(filePath)) return null;
            var r = await RunAsync(ffprobe, new[] { "-v", "error", "-print_format", "json", "-show_format", "-show_streams", filePath });
            if (r.ExitCode != 0 || string.IsNullOrWhiteSpace(r.StdOut)) return null;
            // Malformed output throws JsonException to the caller.
            using var doc = JsonDocument.Parse(r.StdOut);
            // Cloned because the document is disposed when the method returns, which would
            // invalidate its root.
            return doc.RootElement.Clone();
        }

        private static string? Str(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        /// <summary>
        /// ffprobe writes most numbers as strings ("12.5") and some as JSON numbers; both are read,
        /// anything else is 0.
        /// </summary>
        private static double Num(JsonElement e, string name) =>
            double.TryParse(Str(e, name), NumberStyles.Float, Inv, out double d) ? d
            : e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

        /// <summary>"30000/1001" → 29.97; 0 when unreadable.</summary>
        internal static double ParseRate(string? rate)
        {
            if (string.IsNullOrEmpty(rate)) return 0;
            var parts = rate.Split('/');
            if (parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, Inv, out double n)
                && double.TryParse(parts[1], NumberStyles.Float, Inv, out double d) && d != 0)
                return n / d;
            // A plain number is also accepted ("25" gives 25); "25/0" and text give 0.
            return double.TryParse(rate, NumberStyles.Float, Inv, out double v) ? v : 0;
        }

        /// <summary>Copies what ffprobe reports into the item: size, rate, codecs, duration, rotation.</summary>
        internal static void ApplyProbe(MediaItem item, JsonElement info)
        {
            double duration = info.TryGetProperty("format", out var format) ? Num(format, "duration") : 0;
            bool hasVideo = false, hasAudio = false;
            if (info.TryGetProperty("streams", out var streams))
            {
                foreach (var s in streams.EnumerateArray())
                {
                    string? kind = Str(s, "codec_type");
                    // Cover art shows up as a video stream with attached_pic = 1 and is skipped,
                    // so an audio file with artwork is not taken for video.
                    bool attachedPic = s.TryGetProperty("disposition", out var disp) && disp.TryGetProperty("attached_pic", out var ap) && ap.GetInt32() == 1;
                    // Only the first real video stream and the first audio stream are read.
                    if (kind == "video" && !hasVideo && !attachedPic)
                    {
                        hasVideo = true;
                        item.Width = (int)Num(s, "width");
                        item.Height = (int)Num(s, "height");
                        // avg_frame_rate when positive, else r_frame_rate; "0/0" reads as 0 and
                        // falls back.
                        item.FrameRate = ParseRate(Str(s, "avg_frame_rate")) is > 0 and var avg ? avg : ParseRate(Str(s, "r_frame_rate"));
                        item.VideoCodec = (Str(s, "codec_name") ?? string.Empty).ToUpperInvariant();
                        item.PixelFormat = Str(s, "pix_fmt") ?? string.Empty;
                        int bits = (int)Num(s, "bits_per_raw_sample");
                        if (bits > 0) item.BitDepth = bits;
                        // Display-matrix example: −90 gives 90, 90 gives 270, 180 stays 180.
                        if (s.TryGetProperty("tags", out var tags) && Str(tags, "rotate") is string rot && int.TryParse(rot, out int r))
                            item.Rotation = r;
                        // Newer ffprobe reports it only as the display matrix's counter-clockwise
                        // angle; negated to the clockwise 0..359 that the native probe gives.
                        else if (s.TryGetProperty("side_data_list", out var sides))
                            foreach (var side in sides.EnumerateArray())
                                if (side.TryGetProperty("rotation", out var rv) && rv.ValueKind == JsonValueKind.Number)
                                    item.Rotation = ((-(int)Math.Round(rv.GetDouble())) % 360 + 360) % 360;
                        // The container's duration wins; a stream's duration is used only when the
                        // format gives none.
                        if (duration <= 0) duration = Num(s, "duration");
                    }
                    else if (kind == "audio" && !hasAudio)
                    {
                        hasAudio = true;
                        item.AudioCodec = (Str(s, "codec_name") ?? string.Empty).ToUpperInvariant();
                        if (duration <= 0) duration = Num(s, "duration");
                    }
                }
            }
            // A file typed as audio by its extension never counts as having video.
            item.HasVideoStream = hasVideo && item.Type != MediaType.Audio;
            item.HasAudioStream = hasAudio;
            // A video extension with only an audio stream becomes Audio.
            if (!hasVideo && hasAudio && item.Type == MediaType.Video) item.Type = MediaType.Audio;
            // Images keep their duration; ffprobe's is ignored for them.
            if (duration > 0 && item.Type != MediaType.Image) item.Duration = TimeSpan.FromSeconds(duration);
        }

        /// <summary>
        /// The ! only silences the nullability warning; the result is still null for audio and for
        /// missing files.
        /// </summary>
        public Task<string> GenerateThumbnailAsync(string filePath, TimeSpan position, MediaType mediaType) =>
            ExtractFrameThumbnailForClipAsync(filePath, position, mediaType)!;

        public Task<string> GenerateFastMediaPoolThumbnailAsync(string filePath, MediaType mediaType) =>
            ExtractFrameThumbnailForClipAsync(filePath, mediaType == MediaType.Video ? TimeSpan.FromSeconds(1) : TimeSpan.Zero, mediaType)!;

        public Task<string> ExtractFrameThumbnailAsync(string filePath, TimeSpan position, MediaType mediaType) =>
            ExtractFrameThumbnailForClipAsync(filePath, position, mediaType)!;

        /// <summary>
        /// The clip waveform's peaks, in the packed 250-per-second form the timeline draws, through
        /// the shared peak cache of <see cref="AudioPeakService"/>; empty when there are none.
        /// </summary>
        public async Task<float[]> ExtractWaveformDataAsync(string filePath, double knownDurationSeconds = 0, CancellationToken cancellationToken = default) =>
            await AudioPeakService.Instance.GetOrQueuePeaksAsync(filePath, knownDurationSeconds, cancellationToken) ?? Array.Empty<float>();

        /// <summary>
        /// Plain export: the video clips one after another (each trimmed from its source and scaled
        /// to the resolution), the audio clips mixed at their timeline positions, cut to the range.
        /// </summary>
        public async Task ExportCompositionAsync(List<TimelineClip> videoClips, List<TimelineClip> audioClips, string outputPath,
            TimeSpan rangeStart, TimeSpan rangeEnd, string resolution, string fps, string bitrate, bool includeAudio,
            IProgress<double> progress, CancellationToken cancellationToken)
        {
            string ffmpeg = FFmpegExecutablePath;
            if (string.IsNullOrEmpty(ffmpeg)) throw new FileNotFoundException("ffmpeg not found");
            // "1920×1080" and "1920 x 1080" both become "1920x1080". Anything else falls back to
            // 1920x1080 in full.
            string size = (resolution ?? "1920x1080").Replace('×', 'x').Replace(" ", string.Empty);
            var parts = size.Split('x');
            string w = parts.Length == 2 ? parts[0] : "1920", h = parts.Length == 2 ? parts[1] : "1080";
            string rate = string.IsNullOrWhiteSpace(fps) ? "30" : fps;
            // At least 1 ms, so the colour source length and the progress division are never zero.
            double total = Math.Max(0.001, (rangeEnd - rangeStart).TotalSeconds);

            // Input 0 is a black canvas as long as the range; -progress pipe:1 writes key=value
            // lines to stdout.
            var args = new List<string> { "-y", "-v", "error", "-progress", "pipe:1", "-f", "lavfi", "-i", $"color=c=black:s={w}x{h}:r={rate}:d={total.ToString("0.###", Inv)}" };
            var filter = new StringBuilder();
            string last = "[0:v]";
            int input = 1;
            // Inputs are numbered in the order they are added, and the [N:v] and [N:a] labels rely
            // on that order. Later clips are overlaid on top.
            foreach (var clip in videoClips.Where(c => c.MediaItem != null && File.Exists(c.MediaItem.FilePath)).OrderBy(c => c.StartTime))
            {
                double start = (clip.StartTime - rangeStart).TotalSeconds;
                double end = start + clip.Duration.TotalSeconds;
                if (end <= 0 || start >= total) continue;
                // A still has one frame, so it is looped for the clip's duration.
                if (clip.MediaItem!.Type == MediaType.Image) args.AddRange(new[] { "-loop", "1", "-t", Seconds(clip.Duration) });
                else args.AddRange(new[] { "-ss", Seconds(clip.SourceStartTime), "-t", Seconds(clip.Duration) });
                args.AddRange(new[] { "-i", clip.MediaItem.FilePath });
                string offset = start.ToString("0.###", Inv);
                // Scaled to fit inside, padded to the exact size with the picture centred, and
                // shifted by setpts to its timeline offset.
                filter.Append($"[{input}:v]scale={w}:{h}:force_original_aspect_ratio=decrease,pad={w}:{h}:(ow-iw)/2:(oh-ih)/2,setpts=PTS-STARTPTS+{offset}/TB[v{input}];");
                // eof_action=pass shows the layer below once the clip ends; enable limits the
                // overlay to the clip's span.
                filter.Append($"{last}[v{input}]overlay=eof_action=pass:enable='between(t,{offset},{end.ToString("0.###", Inv)})'[o{input}];");
                last = $"[o{input}]";
                input++;
            }
            var audioLabels = new List<string>();
            if (includeAudio)
            {
                foreach (var clip in audioClips.Where(c => c.MediaItem != null && File.Exists(c.MediaItem.FilePath)))
                {
                    double start = (clip.StartTime - rangeStart).TotalSeconds;
                    if (start + clip.Duration.TotalSeconds <= 0 || start >= total) continue;
                    args.AddRange(new[] { "-ss", Seconds(clip.SourceStartTime), "-t", Seconds(clip.Duration), "-i", clip.MediaItem!.FilePath });
                    // Milliseconds for every channel (all=1): a start of 2.5 s gives 2500, and a
                    // negative start gives 0.
                    int delay = (int)Math.Max(0, start * 1000);
                    filter.Append($"[{input}:a]adelay={delay}:all=1[a{input}];");
                    audioLabels.Add($"[a{input}]");
                    input++;
                }
                if (audioLabels.Count > 0)
                    filter.Append($"{string.Concat(audioLabels)}amix=inputs={audioLabels.Count}:normalize=0[aout];");
            }
            // Gives the final video the fixed label [vout] even with no clips ([0:v]null).
            filter.Append($"{last}null[vout]");
            args.AddRange(new[] { "-filter_complex", filter.ToString(), "-map", "[vout]" });
            if (audioLabels.Count > 0) args.AddRange(new[] { "-map", "[aout]", "-c:a", "aac" });
            args.AddRange(new[] { "-c:v", "libx264", "-pix_fmt", "yuv420p", "-r", rate, "-t", total.ToString("0.###", Inv) });
            if (!string.IsNullOrWhiteSpace(bitrate)) args.AddRange(new[] { "-b:v", bitrate });
            args.Add(outputPath);

            var psi = new ProcessStartInfo(ffmpeg) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            // stderr is drained at the same time so that a full error pipe cannot stall ffmpeg
            // while stdout is read.
            var err = p.StandardError.ReadToEndAsync(cancellationToken);
            try
            {
                string? line;
                while ((line = await p.StandardOutput.ReadLineAsync(cancellationToken)) != null)
                {
                    // "out_time_us=" is 12 characters long. The value is in microseconds:
                    // 15,000,000 over a 60 s range reports 25.
                    if (line.StartsWith("out_time_us=", StringComparison.Ordinal) && long.TryParse(line.AsSpan(12), out long us))
                        progress?.Report(Math.Clamp(us / 1_000_000.0 / total * 100.0, 0, 100));
                }
                await p.WaitForExitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Kills the whole process tree; errors are ignored because the process may already
                // have exited.
                try { p.Kill(true); } catch { }
                throw;
            }
            if (p.ExitCode != 0) throw new InvalidOperationException($"ffmpeg failed ({p.ExitCode}): {await err}");
            progress?.Report(100);
        }
    }
}
