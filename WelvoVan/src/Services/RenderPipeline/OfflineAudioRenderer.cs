/*
 * Mixes the audio of timeline clips over a time range into a 48 kHz, 16-bit stereo WAV file
 * without using the editor's playback engine. Clips are filtered by flags, time overlap and file
 * existence, then turned into descriptors and opened as sources on a dedicated native engine. The
 * range is rendered in chunks of 2048 frames: each overlapping source is read, time-stretched when
 * its speed is not 1, given fade, volume and pan gains, summed, then clamped and written as Int16.
 * When there is nothing to mix, a silent file of the same length is written and the method returns
 * false; true means real audio was mixed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WelvoVan.Models;
using WelvoVan.NativeCore;
using WelvoVan.Services.AudioEngine;
using NAudio.Wave;

namespace WelvoVan.Services.RenderPipeline
{
    public static class OfflineAudioRenderer
    {
        public const int SampleRate = 48000;
        public const int Channels = 2;

        /// <summary>
        /// Returns false whenever only silence was written: no eligible clips, engine creation
        /// failed, or no source could be opened. In each of those cases the output file still
        /// exists.
        /// </summary>
        public static async Task<bool> RenderAudioToWavAsync(
            IReadOnlyList<ClipRenderContext> audioClips,
            TimeSpan rangeStart,
            TimeSpan rangeEnd,
            string outputWavPath,
            CancellationToken ct)
        {
            return await Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();

                var startSeconds = rangeStart.TotalSeconds;
                var endSeconds = rangeEnd.TotalSeconds;
                // The length is floored at 0.01 s, so a reversed or empty range still gives a
                // 480-frame file rather than an empty one.
                var duration = Math.Max(0.01, endSeconds - startSeconds);

                var dir = Path.GetDirectoryName(outputWavPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var eligibleClips = new List<ClipRenderContext>();
                foreach (var clip in audioClips)
                {
                    var path = clip.EffectiveSourcePath;
                    // Clips whose source file is missing on disk are dropped here, so they neither
                    // fail the render nor count toward eligibility.
                    if (clip.SkipAudio || !clip.HasAudio || string.IsNullOrEmpty(path)) continue;
                    if (clip.EndTime.TotalSeconds <= startSeconds) continue;
                    if (clip.StartTime.TotalSeconds >= endSeconds) continue;
                    if (!File.Exists(path)) continue;
                    eligibleClips.Add(clip);
                }

                var waveFormat = new WaveFormat(SampleRate, 16, Channels);

                if (eligibleClips.Count == 0)
                {
                    WriteSilentWav(outputWavPath, duration, waveFormat);
                    return false;
                }

                var descriptors = new List<AudioClipDescriptor>(eligibleClips.Count);
                foreach (var clip in eligibleClips)
                {
                    var fadeState = new AudioFadeState(
                        clip.FadeInDuration, clip.FadeOutDuration,
                        clip.HeadOverlapSpan, clip.TailOverlapSpan,
                        clip.Volume, clip.Pan, clip.SkipAudio);
                    descriptors.Add(new AudioClipDescriptor(
                        clip.ClipId, clip.TrackIndex, clip.EffectiveSourcePath,
                        clip.StartTime, clip.Duration, clip.SourceStartTime,
                        (float)clip.Volume, (float)clip.Pan,
                        clip.Speed, clip.IsReversed, clip.SkipAudio, fadeState, null));
                }

                // Dedicated native engine — never touches the editor's playback engine.
                NativeAudioEngine engine;
                try
                {
                    engine = new NativeAudioEngine(SampleRate, Channels);
                }
                catch (Exception ex)
                {
                    AppLogger.LogWarning("OfflineAudioRenderer: Failed to create native audio engine: " + ex.Message,
                        "OfflineAudioRenderer", null);
                    WriteSilentWav(outputWavPath, duration, waveFormat);
                    return false;
                }

                using (engine)
                {
                    var sourceMap = new Dictionary<int, AudioClipDescriptor>();

                    foreach (var desc in descriptors)
                    {
                        try
                        {
                            var srcOffset = desc.GetSourceOffset(rangeStart).TotalSeconds;
                            // The offset comes from where rangeStart falls in the clip's source. A
                            // speed of zero or below is passed as 1.0.
                            var sourceId = engine.AddSource(desc.FilePath, srcOffset, 1.0, 0, (float)(desc.Speed > 0 ? desc.Speed : 1.0), desc.IsReversed);
                            // Sources are keyed by the id the engine returns. A clip whose open
                            // throws is logged and left out, so the mix can hold fewer clips than
                            // there are descriptors.
                            sourceMap[sourceId] = desc;
                        }
                        catch (Exception ex)
                        {
                            AppLogger.LogWarning($"OfflineAudioRenderer: Failed to open source '{desc.FilePath}': {ex.Message}",
                                "OfflineAudioRenderer", null);
                        }
                    }

                    if (sourceMap.Count == 0)
                    {
                        WriteSilentWav(outputWavPath, duration, waveFormat);
                        return false;
                    }

                    // This is opened only after at least one source exists, so the silent-file
                    // paths above never compete with this writer for the same file.
                    using var writer = new WaveFileWriter(outputWavPath, waveFormat);

                    // One stretcher is kept per source for the whole render so its internal state
                    // carries across chunk boundaries.
                    var stretchers = new Dictionary<int, WsolaTimeStretcher>();
                    const int chunkFrames = 2048;
                    // 4096 floats hold one full chunk of 2048 interleaved stereo frames; the byte
                    // buffer holds the same samples at two bytes each.
                    var readBuffer = new float[4096];
                    var mixBuffer = new float[4096];
                    var byteBuffer = new byte[8192];

                    // For example, a 10.5 s range gives 504000 frames: 246 full chunks and a final
                    // chunk of 192 frames.
                    var totalFrames = (long)Math.Round(duration * SampleRate);
                    long framesWritten = 0;

                    while (framesWritten < totalFrames)
                    {
                        ct.ThrowIfCancellationRequested();

                        var thisChunkFrames = (int)Math.Min(chunkFrames, totalFrames - framesWritten);
                        var thisChunk = thisChunkFrames * Channels;
                        Array.Clear(mixBuffer, 0, thisChunk);

                        var rangeChunkStart = startSeconds + framesWritten / (double)SampleRate;

                        foreach (var (sid, desc) in sourceMap)
                        {
                            var clipStart = desc.StartTime.TotalSeconds;
                            var clipEnd = desc.EndTime.TotalSeconds;
                            var chunkEnd = rangeChunkStart + thisChunkFrames / (double)SampleRate;
                            // This skips sources with no overlap with the chunk; a clip that ends
                            // mid-chunk is still read, and its fade gain shapes the tail.
                            if (chunkEnd < clipStart || rangeChunkStart > clipEnd) continue;
                            // A clip that starts inside this chunk is read into the frames from its
                            // start on, so its first source sample lands on clipStart.
                            int lead = clipStart > rangeChunkStart ? (int)Math.Round((clipStart - rangeChunkStart) * SampleRate) * Channels : 0;
                            if (lead >= thisChunk) continue;

                            int samplesRead;
                            // Speeds within 0.005 of 1 are read straight from the engine; any
                            // other speed goes through the stretcher, which pulls source samples
                            // through the callback.
                            if (Math.Abs(desc.Speed - 1.0) < 0.005)
                            {
                                samplesRead = engine.ReadSource(sid, readBuffer, thisChunk - lead);
                            }
                            else
                            {
                                if (!stretchers.TryGetValue(sid, out var stretcher))
                                {
                                    stretcher = new WsolaTimeStretcher();
                                    stretchers[sid] = stretcher;
                                }
                                samplesRead = stretcher.Process((buffer, count) => engine.ReadSource(sid, buffer, count), readBuffer, thisChunk - lead, desc.Speed);
                            }
                            if (samplesRead <= 0) continue;

                            var fadeState = desc.FadeState;
                            var sourceVolume = desc.Volume;
                            var sourcePan = desc.Pan;

                            // The step of 2 walks frames and assumes interleaved stereo. The guard
                            // below protects against an odd sample count.
                            for (int i = 0; i < samplesRead; i += 2)
                            {
                                // This is the timeline time of the current frame, so fades are
                                // evaluated per frame against the clip's own start and end.
                                var localSec = rangeChunkStart + (i + lead) / 2.0 / SampleRate;
                                var fade = (float)FadeEvaluation.CalculateAudioGain(localSec, clipStart, clipEnd, fadeState);
                                var gain = sourceVolume * fade;
                                // Pan only attenuates the far side. For example, pan 0.5 gives
                                // left 0.5 and right 1.0, and pan -1 gives left 1.0 and right 0.
                                var leftGain = (float)Math.Clamp(1.0 - sourcePan, 0.0, 1.0) * gain;
                                var rightGain = (float)Math.Clamp(1.0 + sourcePan, 0.0, 1.0) * gain;

                                mixBuffer[i + lead] += readBuffer[i] * leftGain;
                                if (i + 1 < samplesRead)
                                    mixBuffer[i + lead + 1] += readBuffer[i + 1] * rightGain;
                            }
                        }

                        // Float32 → Int16 interleaved, little-endian.
                        int writeIndex = 0;
                        for (int i = 0; i < thisChunk; i++)
                        {
                            // Sums from overlapping clips can exceed full scale; they are clamped
                            // first, so 1.2 becomes 32767 instead of wrapping around.
                            var sample = (short)Math.Round(Math.Clamp(mixBuffer[i], -1.0f, 1.0f) * 32767.0f);
                            byteBuffer[writeIndex++] = (byte)(sample & 0xFF);
                            byteBuffer[writeIndex++] = (byte)((sample >> 8) & 0xFF);
                        }

                        writer.Write(byteBuffer, 0, writeIndex);
                        // Frames advance by the planned chunk size, not by what the sources
                        // returned, so the file length always matches the range even when sources
                        // run short.
                        framesWritten += thisChunkFrames;
                    }

                    writer.Flush();
                }
                return true;
            }, ct);
        }

        private static void WriteSilentWav(string outputWavPath, double duration, WaveFormat waveFormat)
        {
            using var writer = new WaveFileWriter(outputWavPath, waveFormat);
            var totalFrames = (long)Math.Round(duration * waveFormat.SampleRate);
            // If rounding gives no frames, one second of silence is written instead.
            var frameCount = totalFrames > 0 ? (int)totalFrames : waveFormat.SampleRate;
            // The array is never filled, so it stays all zeros. At 48 kHz stereo 16-bit it is
            // 19200 bytes, a tenth of a second.
            var chunkBytes = new byte[waveFormat.AverageBytesPerSecond / 10];
            // For example, a 0.01 s duration gives 480 frames, or 1920 bytes, written in a single
            // pass.
            var remaining = frameCount * waveFormat.BlockAlign;
            while (remaining > 0)
            {
                var bytes = Math.Min(remaining, chunkBytes.Length);
                writer.Write(chunkBytes, 0, bytes);
                remaining -= bytes;
            }
            writer.Flush();
        }
    }
}
