/*
 * Turns a trimmed video range or a single image into a transparent output by piping frames through
 * two FFmpeg processes with a matting model between them. The decoder FFmpeg scales each frame to
 * the processing size and writes raw RGB24 to its stdout. Each whole frame is converted to planar
 * floats, matted into an alpha plane, combined into RGBA and written to the encoder FFmpeg's
 * stdin. The encoder scales back to source size and writes ProRes 4444 with alpha, or for images a
 * file in the output path's format. FindModel and FindImageModel only search the disk for ONNX
 * files; the bake reads its model path from the request. One static session is shared by all bakes
 * and replaced under a lock each time a bake loads one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelvoVan.Services.Matting;

namespace WelvoVan.Services.BackgroundRemoval
{
    /// <summary>
    /// Finds a matting model, then removes the background from a clip or image (RVM or BiRefNet) and encodes a transparent result via FFmpeg.
    /// </summary>
    public static class RvmBackgroundRemovalService
    {
        /// Discovers the RVM ONNX model. Checks <c>FLEX_RVM_MODEL</c>, then the base dir and its model folders, then the FLEX root storage folder <c>models/</c>.
        public static string FindModel()
        {
            // Ordered list of paths where the first one that exists on disk wins, so insertion
            // order is the priority order.
            List<string> candidates = new();

            // An environment override is tried before any folder scan; a blank value is ignored.
            string? envOverride = Environment.GetEnvironmentVariable("FLEX_RVM_MODEL");
            if (!string.IsNullOrWhiteSpace(envOverride)) candidates.Add(envOverride);

            // Appends every top-level .onnx file in dir, with the first whose file name contains
            // "rvm" listed once more at the front, so that file is picked before the rest of its
            // folder. A missing or unreadable folder adds nothing.
            static void AddCandidates(string dir, ref List<string> list)
            {
                try
                {
                    if (!Directory.Exists(dir)) return;

                    // Best-first: put an RVM-named model ahead of the rest.
                    var onnxMatches = Directory.GetFiles(dir, "*.onnx", SearchOption.TopDirectoryOnly).ToList();
                    string? best = onnxMatches.FirstOrDefault(n => Path.GetFileName(n).Contains("rvm", StringComparison.OrdinalIgnoreCase));
                    if (best != null) list.Add(best);

                    foreach (string name in onnxMatches)
                    {
                        list.Add(name);
                    }
                }
                catch
                {
                    // Unreadable folder – skip it.
                }
            }

            // Folders are scanned in this order: base directory, its dist/models and models
            // subfolders, then the models folder under the storage root. A model in an earlier
            // folder beats any later one, whatever its name.
            AddCandidates(AppContext.BaseDirectory, ref candidates);
            AddCandidates(Path.Combine(AppContext.BaseDirectory, "dist", "models"), ref candidates);
            AddCandidates(Path.Combine(AppContext.BaseDirectory, "models"), ref candidates);
            AddCandidates(Path.Combine(FLEXStorageService.RootDirectory, "models"), ref candidates);

            // Existence is checked here because the environment path was added without any check.
            foreach (string name in candidates)
            {
                if (File.Exists(name))
                    return name;
            }

            // Returns null when nothing is found, even though the signature says non-null, so
            // callers must test the result.
            return null!;
        }

        /// Discovers a matting model for still images (BiRefNet/BEN2 ONNX). Searches the same folders as `FindModel`, preferring those bundles.
        public static string FindImageModel()
        {
            List<string> candidates = new();

            // FLEX_BEN2_MODEL is read only when FLEX_BIREFNET_MODEL is not set at all; a set but
            // blank first variable leaves no override.
            string? envOverride = Environment.GetEnvironmentVariable("FLEX_BIREFNET_MODEL")
                ?? Environment.GetEnvironmentVariable("FLEX_BEN2_MODEL");
            if (!string.IsNullOrWhiteSpace(envOverride)) candidates.Add(envOverride);

            // Same scan as in FindModel, but the name preferred within a folder is one containing
            // birefnet, ben2 or b-e-n-2.
            static void AddCandidates(string dir, ref List<string> list)
            {
                try
                {
                    if (!Directory.Exists(dir)) return;

                    var onnxMatches = Directory.GetFiles(dir, "*.onnx", SearchOption.TopDirectoryOnly).ToList();
                    string? best = onnxMatches.FirstOrDefault(n => Path.GetFileName(n).Contains("birefnet", StringComparison.OrdinalIgnoreCase)
                        || Path.GetFileName(n).Contains("ben2", StringComparison.OrdinalIgnoreCase)
                        || Path.GetFileName(n).Contains("b-e-n-2", StringComparison.OrdinalIgnoreCase));
                    if (best != null) list.Add(best);

                    foreach (string name in onnxMatches)
                    {
                        list.Add(name);
                    }
                }
                catch
                {
                    // Unreadable folder – skip it.
                }
            }

            AddCandidates(AppContext.BaseDirectory, ref candidates);
            AddCandidates(Path.Combine(AppContext.BaseDirectory, "dist", "models"), ref candidates);
            AddCandidates(Path.Combine(AppContext.BaseDirectory, "models"), ref candidates);
            AddCandidates(Path.Combine(FLEXStorageService.RootDirectory, "models"), ref candidates);

            // First pass takes the environment path or any existing file whose name marks it as
            // BiRefNet or BEN2, in folder order. So a BiRefNet model in the storage models folder
            // beats a generic .onnx in the base directory.
            foreach (string name in candidates)
            {
                string file = Path.GetFileName(name);
                if (File.Exists(name) && (name == envOverride
                    || file.Contains("birefnet", StringComparison.OrdinalIgnoreCase)
                    || file.Contains("ben2", StringComparison.OrdinalIgnoreCase)
                    || file.Contains("b-e-n-2", StringComparison.OrdinalIgnoreCase)))
                    return name;
            }

            // Second pass runs only with no named match and returns any existing .onnx, such as an
            // RVM model, so the result is not always an image model.
            foreach (string name in candidates)
            {
                if (File.Exists(name))
                    return name;
            }

            return null!;
        }

        /// <summary>
        /// Guards _session; every replacement of it goes through LoadSession under this lock.
        /// </summary>
        private static readonly object _sessionSync = new();
        /// <summary>
        /// Most recently loaded session, kept static so the next load can dispose it.
        /// </summary>
        private static MattingModelSession? _session;

        /// <summary>
        /// Result of a bake. Width and Height report the source size, since the encoder scales the
        /// matte back up.
        /// </summary>
        public sealed class BakeResult
        {
            /// <summary>Path to the baked transparent output.</summary>
            public required string OutputPath { get; init; }
            public int Width { get; init; }
            public int Height { get; init; }
            /// <summary>Baked output frame rate (the rounded source FPS).</summary>
            public double FrameRate { get; init; }
        }

        /// Runs matting on the trimmed range and encodes a transparent result. Throws if FFmpeg or the matting model is missing so the caller can show a clear message.
        public static Task<BakeResult> BakeAsync(BackgroundRemovalRequest request, IProgress<BackgroundRemovalProgress>? progress = null, CancellationToken ct = default)
        {
            // Checked before Task.Run so a null request fails synchronously instead of inside the
            // returned task.
            if (request is null) throw new ArgumentNullException(nameof(request));

            // The bake blocks on pipe I/O and inference, so it runs on the thread pool. A token
            // already cancelled makes Task.Run return a cancelled task without starting the work.
            return Task.Run(() => BakeInternal(request, progress, ct), ct);
        }

        /// Computes the matte size: scales the source down so the longest side ≤ MaxDimension, aligns to even sizes, and for RVM to multiples of 32.
        public static (int width, int height) ComputeProcessingSize(BackgroundRemovalRequest request)
        {
            // Each side is clamped to at least 2, so a zero or missing size still yields a valid
            // frame.
            int width = Math.Max(2, request.SourceWidth);
            int height = Math.Max(2, request.SourceHeight);
            double longest = Math.Max(width, height);
            // Example: 1920x1080 with MaxDimension 1024 gives scale 0.5333, so 1024x576. A source
            // already within the limit is not scaled.
            if (longest > request.MaxDimension)
            {
                double scale = request.MaxDimension / longest;
                width = (int)Math.Round(width * scale);
                height = (int)Math.Round(height * scale);
            }

            // Rounds odd sizes down to even, e.g. 1000x563 becomes 1000x562.
            width -= width % 2;
            height -= height % 2;

            // RVM then rounds up to multiples of 32 with a minimum of 32: 1000x562 becomes
            // 1024x576. The slight change of aspect is reversed by the encoder's scale back to
            // source size.
            if (request.Engine == MattingEngine.Rvm)
            {
                width = Math.Max(32, (width + 31) / 32 * 32);
                height = Math.Max(32, (height + 31) / 32 * 32);
            }

            return (Math.Max(2, width), Math.Max(2, height));
        }

        /// <summary>
        /// Runs the whole bake on the calling thread. It validates inputs, loads the model, starts
        /// both FFmpeg processes, pumps frames between them, then waits for them and checks the
        /// output file. Every full frame read produces exactly one frame written, even when matting
        /// fails.
        /// </summary>
        private static BakeResult BakeInternal(BackgroundRemovalRequest request, IProgress<BackgroundRemovalProgress>? progress, CancellationToken ct)
        {
            // FFmpeg is checked before any model load, so a missing executable is reported without
            // loading a model.
            string ffmpegPath = FFmpegService.FFmpegExecutablePath;
            if (string.IsNullOrWhiteSpace(ffmpegPath) || !File.Exists(ffmpegPath))
                throw new InvalidOperationException("FFmpeg was not found. Install FFmpeg to remove backgrounds.");

            if (!File.Exists(request.InputPath))
                throw new FileNotFoundException("The source file for background removal was not found.", request.InputPath);

            progress?.Report(new BackgroundRemovalProgress
            {
                Percent = 2,
                Message = request.Engine == MattingEngine.BiRefNet
                    ? "Loading BiRefNet model…"
                    : "Loading RVM model…",
            });

            // The model path comes only from the request. BiRefNet requires one here, while for
            // RVM an empty path fails in LoadSession.
            string? modelPath = request.ModelPath;
            if (string.IsNullOrWhiteSpace(modelPath) && request.Engine == MattingEngine.BiRefNet)
                throw new InvalidOperationException("No BiRefNet model was found for image background removal.");
            // A given path that does not exist fails here for every engine.
            if (!string.IsNullOrWhiteSpace(modelPath) && !File.Exists(modelPath))
                throw new FileNotFoundException("The matting model file was not found.", modelPath);

            // Load RVM once up front for video clips; BiRefNet for images loads per image.
            MattingModelSession? session = request.Engine == MattingEngine.Rvm || !request.IsImage
                ? LoadSession(modelPath, request.DownsampleRatio)
                : null;

            (int targetWidth, int targetHeight) = ComputeProcessingSize(request);
            // Creates the output's folder, falling back to the storage root when the path has no
            // directory part.
            FLEXStorageService.EnsureDirectory(Path.GetDirectoryName(request.OutputPath) ?? FLEXStorageService.RootDirectory);
            // Removing an earlier output means the size check at the end cannot pass on a stale
            // file.
            if (File.Exists(request.OutputPath)) File.Delete(request.OutputPath);

            // The encoder gets an integer rate: 29.97 becomes 30, and anything under 0.5 is raised
            // to 1.
            int fps = Math.Max(1, (int)Math.Round(request.FrameRate));
            // Used only for progress: a 10.5 s range at 30 fps expects 315 frames. The real count
            // comes from the decoder and may differ.
            int expectedFrames = (int)Math.Max(1, Math.Round(request.Duration.TotalSeconds * fps));

            using Process decoder = StartProcess(ffmpegPath,
                BuildDecodeArguments(request, targetWidth, targetHeight), redirectStdin: true);
            using Process encoder = StartProcess(ffmpegPath,
                BuildEncodeArguments(request, targetWidth, targetHeight, fps), redirectStdin: true);

            // Both stderr pipes and the encoder's stdout are read in the background so a full pipe
            // buffer cannot stall FFmpeg; the decoder's stdout is read by the frame loop. These
            // tasks are not awaited and end when the pipes close.
            _ = DrainStderrWithCaptureAsync(decoder, "decoder");
            _ = DrainStderrWithCaptureAsync(encoder, "encoder");
            _ = DrainStdoutAsync(encoder);

            // Buffer layouts: the RGB buffer holds 3 bytes per pixel, the output buffer holds 4 (RGBA), and
            // the float planes hold one value per channel per pixel.
            byte[] rgbBuffer = new byte[targetWidth * targetHeight * 3];
            // Reused as scratch for every frame; its length equals rgbBuffer's, which ToNchw01
            // relies on.
            float[] srcNchw = new float[targetWidth * targetHeight * 3];
            // Bytes are written in R, G, B, A order, matching the encoder's -pix_fmt rgba.
            byte[] bgraBuffer = new byte[targetWidth * targetHeight * 4];

            Stopwatch sw = Stopwatch.StartNew();
            int frameCount = 0;
            // Raw streams are used because frames are binary.
            Stream decoderIn = decoder.StandardOutput.BaseStream;
            Stream encoderIn = encoder.StandardInput.BaseStream;

            try
            {
                if (request.IsImage)
                {
                    // Single image: exactly one frame in → one frame out.
                    if (ReadFully(decoderIn, rgbBuffer, rgbBuffer.Length))
                    {
                        progress?.Report(new BackgroundRemovalProgress { Percent = 10, Frame = 0, TotalFrames = 1, Message = "Removing background…" });
                        // BiRefNet runs through an RvmMatter that is created and disposed for this
                        // one image, and its alpha goes to Compose.
                        if (request.Engine == MattingEngine.BiRefNet && !string.IsNullOrWhiteSpace(modelPath) && File.Exists(modelPath))
                        {
                            try
                            {
                                using var bir = new RvmMatter(modelPath);
                                MatteResult single = bir.Matte(rgbBuffer, targetWidth, targetHeight);
                                Compose(bgraBuffer, rgbBuffer, single.Alpha, targetWidth * targetHeight);
                            }
                            catch (Exception ex)
                            {
                                // Any matting failure writes the image fully opaque instead of
                                // aborting, so a result file is still produced.
                                AppLogger.LogWarning($"BiRefNet matting failed for image, writing opaque frame instead: {ex.Message}", "RvmBackgroundRemoval");
                                for (int p = 0; p < rgbBuffer.Length / 3; p++)
                                {
                                    int o = p * 4;
                                    bgraBuffer[o] = rgbBuffer[p * 3]; bgraBuffer[o + 1] = rgbBuffer[p * 3 + 1]; bgraBuffer[o + 2] = rgbBuffer[p * 3 + 2]; bgraBuffer[o + 3] = 255;
                                }
                            }
                        }
                        else
                        {
                            try
                            {
                                // Loads a session only if none was loaded above.
                                session ??= LoadSession(modelPath, request.DownsampleRatio);
                                srcNchw = ToNchw01(rgbBuffer, srcNchw);
                                var m = session.Process(srcNchw, targetWidth, targetHeight);
                                // If the matte is almost entirely empty, keep the source fully opaque
                                // instead of producing a blank transparent frame.
                                float sum = 0f;
                                // Mean alpha over all pixels. If under 0.05, e.g. a subject
                                // covering 3% of the frame at full alpha, the whole image is kept
                                // opaque.
                                for (int p = 0; p < targetWidth * targetHeight; p++)
                                    sum += m.Alpha[p];
                                float avg = sum / (targetWidth * targetHeight);
                                if (avg < 0.05f)
                                {
                                    for (int p = 0; p < targetWidth * targetHeight; p++)
                                        m.Alpha[p] = 1f;
                                }
                                Compose(bgraBuffer, rgbBuffer, m, targetWidth * targetHeight);
                            }
                            catch (Exception ex)
                            {
                                AppLogger.LogWarning($"Matting failed for image, writing opaque frame instead: {ex.Message}", "RvmBackgroundRemoval");
                                for (int p = 0; p < rgbBuffer.Length / 3; p++)
                                {
                                    int o = p * 4;
                                    bgraBuffer[o] = rgbBuffer[p * 3]; bgraBuffer[o + 1] = rgbBuffer[p * 3 + 1]; bgraBuffer[o + 2] = rgbBuffer[p * 3 + 2]; bgraBuffer[o + 3] = 255;
                                }
                            }
                        }

                        // The single frame is written and stdin closed at once, so the encoder
                        // sees EOF and writes the file.
                        encoderIn.Write(bgraBuffer, 0, bgraBuffer.Length);
                        encoderIn.Close();
                        frameCount = 1;
                        progress?.Report(new BackgroundRemovalProgress { Percent = 100, Frame = 1, TotalFrames = 1, Message = "Background removed." });
                    }
                }
                else
                {
                while (true)
                {
                    // Cancellation is checked once per frame, before the next read.
                    ct.ThrowIfCancellationRequested();
                    // A partial final frame counts as end of stream and is dropped.
                    if (!ReadFully(decoderIn, rgbBuffer, rgbBuffer.Length))
                        break; // EOF – decoder finished.

                    try
                    {
                        // Every non-image bake loaded a session above, so session is non-null
                        // here. Process is called once per frame, in decode order, on that one
                        // session.
                        srcNchw = ToNchw01(rgbBuffer, srcNchw);
                        MattingModelSession.MattingFrame result = session!.Process(srcNchw, targetWidth, targetHeight);
                        Compose(bgraBuffer, rgbBuffer, result, targetWidth * targetHeight);
                    }
                    catch (Exception ex)
                    {
                        // Fall back to an opaque frame for this tick so the timeline stays in sync
                        // instead of killing the whole bake.
                        AppLogger.LogWarning($"RVM matting failed, writing opaque frame instead: {ex.Message}", "RvmBackgroundRemoval");
                        for (int p = 0; p < rgbBuffer.Length / 3; p++)
                        {
                            int o = p * 4;
                            bgraBuffer[o] = rgbBuffer[p * 3];
                            bgraBuffer[o + 1] = rgbBuffer[p * 3 + 1];
                            bgraBuffer[o + 2] = rgbBuffer[p * 3 + 2];
                            bgraBuffer[o + 3] = 255;
                        }
                    }

                    // The write blocks while the encoder's pipe is full, which paces the loop to
                    // the encoder. If the encoder has exited, the write throws and the general
                    // catch below handles it.
                    encoderIn.Write(bgraBuffer, 0, bgraBuffer.Length);

                    frameCount++;
                    // Progress every 5 frames and at the expected last frame. Frame 150 of 315
                    // reports 47%; the clamp keeps a longer clip at 100.
                    if (progress != null && (frameCount % 5 == 0 || frameCount == expectedFrames))
                    {
                        int percent = Math.Max(0, Math.Min(100, (int)(frameCount * 100.0 / expectedFrames)));
                        progress.Report(new BackgroundRemovalProgress
                        {
                            Percent = percent,
                            Frame = frameCount,
                            TotalFrames = expectedFrames,
                            Message = $"Removing background: {frameCount}/{expectedFrames} frames ({percent}%)",
                        });
                    }
                }
                }
            }
            catch (OperationCanceledException)
            {
                // Both processes are killed so none outlive the cancelled bake, then the
                // cancellation is rethrown unchanged.
                TryKillProcess(decoder);
                TryKillProcess(encoder);
                throw;
            }
            catch
            {
                // When the encoder has already exited with a nonzero code, the failure is reported
                // as an encoder failure with that code; otherwise the original exception is
                // rethrown.
                int encoderExitCode = -1;
                bool encoderExited = false;
                // HasExited and ExitCode can throw, so each read is guarded and -1 stays when the
                // code cannot be read.
                try { encoderExited = encoder.HasExited; } catch { }
                if (encoderExited)
                {
                    try { encoderExitCode = encoder.ExitCode; } catch { }
                }

                TryKillProcess(decoder);
                TryKillProcess(encoder);
                if (encoderExited && encoderExitCode != 0)
                    throw new InvalidOperationException($"FFmpeg encoder failed while writing transparent video (exit code {encoderExitCode}). The bake is using prores_ks (ProRes 4444) with transparency; verify FFmpeg was built with prores_ks available.");
                throw;
            }
            finally
            {
                // Closing stdin tells the encoder input is done and runs on every path; a repeat
                // close after the image branch is absorbed by the try.
                try { encoderIn.Close(); } catch { }
            }

            // The encoder gets a long wait because it may still be flushing its output after its
            // input closes. The decoder only has to exit after its output was read to EOF.
            if (!encoder.WaitForExit(TimeSpan.FromSeconds(300)))
                TryKillProcess(encoder);
            // The return value is ignored here.
            decoder.WaitForExit(TimeSpan.FromSeconds(30));

            // Zero frames means the decoder produced no full frame, for instance when the start
            // lies past the clip's end.
            if (frameCount == 0)
                throw new InvalidOperationException($"FFmpeg decoded no frames from '{request.InputPath}' starting at {request.Start}.");

            AppLogger.LogInfo($"RVM background removal wrote {frameCount} frames in {sw.Elapsed.TotalSeconds:F1}s → {request.OutputPath}", "RvmBackgroundRemoval");

            // A missing or empty output file fails the bake even when FFmpeg exited.
            if (!File.Exists(request.OutputPath) || new FileInfo(request.OutputPath).Length == 0)
                throw new InvalidOperationException($"FFmpeg finished without producing a transparent video (exit code {encoder.ExitCode}).");

            // FrameRate is the integer rate the encoder was given, not the request's rate.
            return new BakeResult
            {
                OutputPath = request.OutputPath,
                Width = request.SourceWidth,
                Height = request.SourceHeight,
                FrameRate = fps,
            };
        }

        /// <summary>
        /// Replaces the shared session with a new one for modelPath and returns it.
        /// </summary>
        private static MattingModelSession LoadSession(string? modelPath, float downsampleRatio)
        {
            // Checked outside the lock, so an empty path leaves the current session in place.
            if (string.IsNullOrWhiteSpace(modelPath))
                throw new InvalidOperationException("RVM model path is empty.");

            // The session is static and shared, so loading and swapping happen under one
            // lock.
            lock (_sessionSync)
            {
                // Each bake starts from a fresh session, since the recurrent state belongs to one
                // frame sequence. The old session is disposed first, so only one model is held at a time.
                _session?.Dispose();
                _session = new MattingModelSession(modelPath, downsampleRatio);
                return _session;
            }
        }

        /// <summary>
        /// Builds the decoder's command line: input seek with -ss before -i, a -t length, first
        /// video stream only, scaled to the processing size, raw RGB24 frames on stdout.
        /// </summary>
        private static string BuildDecodeArguments(BackgroundRemovalRequest request, int width, int height)
        {
            string start = FormatFfmpegTime(request.Start);
            string duration = FormatFfmpegTime(request.Duration);

            // Images ignore Start and Duration and emit exactly one frame.
            if (request.IsImage)
            {
                string[] args =
                [
                    "-hide_banner",
                    "-loglevel",
                    "error",
                    "-i",
                    Quote(request.InputPath),
                    "-map",
                    "0:v:0",
                    "-an",
                    "-vf",
                    Quote($"scale={width}:{height}:flags=bicubic"),
                    "-frames:v",
                    "1",
                    "-f",
                    "rawvideo",
                    "-pix_fmt",
                    "rgb24",
                    "pipe:1",
                ];
                return string.Join(' ', args);
            }

            // -fps_mode passthrough passes frames on as decoded, without duplicating or dropping
            // any to reach a rate.
            return string.Join(' ', new[]
            {
                "-hide_banner",
                "-loglevel", "error",
                "-ss", Quote(start),
                "-i", Quote(request.InputPath),
                "-t", Quote(duration),
                "-map", "0:v:0",
                "-an",
                "-vf", Quote($"scale={width}:{height}:flags=bicubic"),
                "-f", "rawvideo",
                "-pix_fmt", "rgb24",
                "-fps_mode", "passthrough",
                "pipe:1",
            });
        }

        /// <summary>
        /// Builds the encoder's command line: raw RGBA at the processing size and the integer rate
        /// from stdin, scaled back to the source size.
        /// </summary>
        private static string BuildEncodeArguments(BackgroundRemovalRequest request, int width, int height, int fps)
        {
            // For images, the container and codec follow from the output path's extension, and -r
            // 1 with -frames:v 1 describes the single frame.
            if (request.IsImage)
            {
                string[] imageArgs =
                [
                    "-hide_banner",
                    "-loglevel",
                    "error",
                    "-nostdin",
                    "-f",
                    "rawvideo",
                    "-pix_fmt",
                    "rgba",
                    "-s",
                    $"{width}x{height}",
                    "-r",
                    "1",
                    "-i",
                    "pipe:0",
                    "-vf",
                    Quote($"scale={request.SourceWidth}:{request.SourceHeight}"),
                    "-frames:v",
                    "1",
                    Quote(request.OutputPath),
                ];
                return string.Join(' ', imageArgs);
            }

            var args = new List<string>()
            {
                "-hide_banner",
                "-loglevel", "error",
                "-nostdin",
                "-f", "rawvideo",
                "-pix_fmt", "rgba",
                "-s", $"{width}x{height}",
                "-r", fps.ToString(),
                "-i", "pipe:0",
            };
            // The source file is opened again as input 1, seeked to the same range, only to supply
            // audio; input 0 stays the piped video.
            if (request.HasAudio)
                args.AddRange(new[] { "-ss", FormatFfmpegTime(request.Start), "-t", FormatFfmpegTime(request.Duration), "-i", Quote(request.InputPath) });

            args.Add("-map");
            args.Add("0:v:0");
            // The matte was made at the processing size; the result goes back to the clip's own size.
            args.AddRange(new[] { "-vf", Quote($"scale={request.SourceWidth}:{request.SourceHeight}") });
            // Only the first audio stream is mapped, re-encoded as AAC; without audio only the
            // video map is added.
            if (request.HasAudio)
                args.AddRange(new[] { "-map", "1:a:0", "-c:a", "aac" });

            // ProRes 4444 (profile 4) in yuva444p10le keeps the alpha plane, and ffmpeg's own
            // decoder, which the export and the preview use, reads it back.
            args.AddRange(new[] { "-c:v", "prores_ks", "-profile:v", "4", "-pix_fmt", "yuva444p10le", Quote(request.OutputPath) });
            return string.Join<string>(' ', args);
        }

        /// <summary>
        /// Hours come from TotalHours so ranges over a day don't wrap: 1 h 2 min 3.045 s gives
        /// 01:02:03.045, and 26 h gives 26:00:00.000.
        /// </summary>
        private static string FormatFfmpegTime(TimeSpan value)
        {
            int hours = (int)value.TotalHours;
            return $"{hours:00}:{value.Minutes:00}:{value.Seconds:00}.{value.Milliseconds:000}";
        }

        /// <summary>
        /// Wraps the value in double quotes so paths with spaces stay one argument.
        /// </summary>
        private static string Quote(string path) => "\"" + path + "\"";

        /// <summary>
        /// stdout is redirected together with stdin, since both processes use both pipes. stderr is
        /// always redirected so it can be drained and logged.
        /// </summary>
        private static Process StartProcess(string exePath, string arguments, bool redirectStdin)
        {
            ProcessStartInfo psi = new()
            {
                FileName = exePath,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = redirectStdin,
                RedirectStandardOutput = redirectStdin,
                RedirectStandardError = true,
            };

            // Process.Start can return null, which becomes an error here.
            Process process = Process.Start(psi) ?? throw new InvalidOperationException($"Failed to start FFmpeg process '{exePath}'.");
            return process;
        }

        /// Read exactly <paramref name="count"/> bytes; returns false at EOF.
        private static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            // Loops because a pipe read may return fewer bytes than asked. Bytes read before an
            // early EOF are discarded with the false result.
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read <= 0) return false;
                offset += read;
            }
            return true;
        }

        /// <summary>
        /// Reads the encoder's stdout to the end and discards it.
        /// </summary>
        private static async Task DrainStdoutAsync(Process process)
        {
            try
            {
                var reader = process.StandardOutput;
                char[] buf = new char[4096];
                while (await reader.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false) > 0)
                {
                    // Drain only.
                }
            }
            catch
            {
                // Draining stdout is best-effort.
            }
        }

        /// <summary>
        /// Logs each non-empty stderr line with its tag; with -loglevel error only errors arrive
        /// here.
        /// </summary>
        private static async Task DrainStderrWithCaptureAsync(Process process, string tag)
        {
            try
            {
                string? line;
                while ((line = await process.StandardError.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    if (line.Length > 0) AppLogger.LogInfo($"ffmpeg {tag}: {line}", "RvmBackgroundRemoval");
                }
            }
            catch
            {
                // Best-effort.
            }
        }

        /// <summary>
        /// Converts interleaved RGB bytes to planar R, G, B floats in 0..1: two pixels [r0 g0 b0 r1
        /// g1 b1] become [r0 r1 g0 g1 b0 b1] / 255. scratch must hold at least rgb.Length values;
        /// it is filled in place and returned.
        /// </summary>
        private static float[] ToNchw01(byte[] rgb, float[] scratch)
        {
            int channelSize = rgb.Length / 3;
            for (int c = 0; c < 3; c++)
            {
                int channelOffset = c * channelSize;
                for (int i = 0; i < channelSize; i++)
                    scratch[channelOffset + i] = rgb[i * 3 + c] * (1f / 255f);
            }
            return scratch;
        }

        /// Composes RGBA from RGB + alpha (the alpha is straight, not premultiplied).
        private static void Compose(byte[] bgraOut, byte[] rgbIn, MattingModelSession.MattingFrame matte, int pixels)
        {
            // Alpha is read as one float per pixel and converted by ToByte; color bytes are copied
            // unchanged.
            float[] srcAlpha = matte.Alpha;
            for (int i = 0; i < pixels; i++)
            {
                int d = i * 4;
                int s = i * 3;
                bgraOut[d] = rgbIn[s];
                bgraOut[d + 1] = rgbIn[s + 1];
                bgraOut[d + 2] = rgbIn[s + 2];
                bgraOut[d + 3] = ToByte(srcAlpha[i]);
            }
        }

        /// <summary>
        /// Same layout as the overload above, for an alpha plane already in bytes 0..255.
        /// </summary>
        private static void Compose(byte[] bgraOut, byte[] rgbIn, byte[] alpha, int pixels)
        {
            for (int i = 0; i < pixels; i++)
            {
                int d = i * 4;
                int s = i * 3;
                bgraOut[d] = rgbIn[s];
                bgraOut[d + 1] = rgbIn[s + 1];
                bgraOut[d + 2] = rgbIn[s + 2];
                bgraOut[d + 3] = alpha[i];
            }
        }

        private static byte ToByte(float v)
        {
            // Rounds to nearest and clamps: 0.5 gives 128, -0.1 gives 0, 1.2 gives 255.
            int b = (int)(v * 255f + 0.5f);
            return (byte)(b < 0 ? 0 : (b > 255 ? 255 : b));
        }

        /// <summary>
        /// Kills the process and its children, waits up to 5 s, and swallows any error, so cleanup
        /// paths can call it without a second exception escaping.
        /// </summary>
        private static void TryKillProcess(Process process)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(5000);
                }
            }
            catch
            {
                // Process already exited / no permission to kill – fine.
            }
        }
    }
}
