/*
 * Builds, caches and loads waveform peak data for media files. A caller asks GetOrQueuePeaksAsync
 * for peaks; it first looks for a valid cached peak file, and otherwise starts a single shared
 * background job per media path. That job runs FFmpeg, turns the streamed PCM into four values per
 * point (low, mid and high band levels plus overall peak) and writes them to a binary peak file
 * with a fixed 40-byte header. A one-slot semaphore makes decode jobs run one at a time, and the
 * service raises progress, completion and queue-status events while a job runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WelvoVan.Models;

namespace WelvoVan.Services;

/// <summary>
/// Used as a process-wide singleton through Instance, so every caller shares the same job table,
/// semaphore and busy counter.
/// </summary>
public class AudioPeakService
{
    /// <summary>
    /// Peak points written per second of media. Each point is four floats, so one second gives 250
    /// points, which is 1000 floats in the file.
    /// </summary>
    public const int TargetPeakSampleRate = 250;
    /// <summary>
    /// Four-byte ASCII tag at the start of every peak file; IsPeakFileValid and ReadPeakFile reject
    /// a file whose first four bytes differ.
    /// </summary>
    private const string PeakFileMagic = "FSFK";
    /// <summary>
    /// Files written with any other version are treated as invalid, and IsPeakFileValid deletes
    /// them so they get rebuilt.
    /// </summary>
    private const int PeakFileVersion = 6;

    private static readonly Lazy<AudioPeakService> _instance = new(() => new AudioPeakService());
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    /// <summary>
    /// Maps a media path to its running decode task so that concurrent requests for the same file
    /// await one job. Keys compare case-insensitively, so two spellings of a path that differ only
    /// in case share one job.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<float[]>> _pendingJobs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Changed only with Interlocked. It is incremented after the semaphore is taken, so it counts
    /// the job that is running, not jobs still waiting.
    /// </summary>
    private int _busyCount;

    /// <summary>
    /// Has the same value as TargetPeakSampleRate.
    /// </summary>
    public const int InMemoryPeakSampleRate = 250;

    public static AudioPeakService Instance => _instance.Value;

    /// <summary>
    /// Raised from the background decode task with the media path and progress from 0 to 1, not on
    /// the caller's thread.
    /// </summary>
    public event Action<string, double>? PeakProgressChanged;
    public event Action<string, float[]>? PeakCompleted;
    /// <summary>
    /// Arguments are busy flag, current file name and progress; it is raised through
    /// RaiseQueueStatusChanged, which swallows exceptions thrown by handlers.
    /// </summary>
    public event Action<bool, string, double>? QueueStatusChanged;

    public bool IsBuildingPeaks => _busyCount > 0;
    public double CurrentProgress { get; private set; }
    public string CurrentFileName { get; private set; } = string.Empty;

    /// <summary>
    /// The canonical name is the media file name plus an MD5 hex digest of the lower-cased full
    /// path, so same-named files in different folders get different peak files. For example,
    /// song.wav becomes song.wav.&lt;32 hex chars&gt;.sfk in the peaks directory.
    /// </summary>
    public static string GetPeakFilePath(string mediaFilePath)
    {
        // An empty path yields an empty result; File.Exists then returns false for it, so
        // IsPeakFileValid rejects it.
        if (string.IsNullOrEmpty(mediaFilePath)) return string.Empty;

        string sfkDir = FLEXStorageService.AudioPeaksDirectory;

        using var md5 = MD5.Create();
        byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(mediaFilePath.ToLowerInvariant()));
        string hex = Convert.ToHexString(hash);

        string fileName = Path.GetFileName(mediaFilePath);
        string peakFilePath = Path.Combine(sfkDir, fileName + "." + hex + ".sfk");

        // The canonical file wins whenever it exists, and the two other locations below are
        // checked only if it does not.
        if (File.Exists(peakFilePath)) return peakFilePath;

        try
        {
            // A peak file stored next to the media is moved into the peaks directory. If the move
            // fails, its current path is returned so it can still be read.
            string localSfkPath = mediaFilePath + ".sfk";
            if (File.Exists(localSfkPath))
            {
                try
                {
                    File.Move(localSfkPath, peakFilePath, overwrite: true);
                    return peakFilePath;
                }
                catch
                {
                    return localSfkPath;
                }
            }

            // Same file name as the canonical one, but under the user's local application data
            // folder. It is checked and moved the same way.
            string LocalAppDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppConfig.AppName,
                AppConfig.AudioPeaksDirectoryName,
                fileName + "." + hex + ".sfk");

            if (File.Exists(LocalAppDataPath))
            {
                try
                {
                    File.Move(LocalAppDataPath, peakFilePath, overwrite: true);
                    return peakFilePath;
                }
                catch
                {
                    return LocalAppDataPath;
                }
            }
        }
        catch
        {
        }

        // When no file exists anywhere, or any check above throws, the canonical path is returned
        // so a new file gets written there.
        return peakFilePath;
    }

    /// <summary>
    /// Resolves to the same path as GetPeakFilePath. A second call can still return a different
    /// file, because the first call may have moved a file from another location into the canonical
    /// place.
    /// </summary>
    private static string GetLocalSfkPath(string mediaFilePath) => GetPeakFilePath(mediaFilePath);


    /// <summary>
    /// Checks the header against the current media file. A file is only valid if the media length
    /// and last-write time it records still match, and its size equals the header plus the stated
    /// number of floats.
    /// </summary>
    public static bool IsPeakFileValid(string sfkPath, string mediaFilePath)
    {
        if (string.IsNullOrEmpty(sfkPath) || !File.Exists(sfkPath)) return false;
        if (string.IsNullOrEmpty(mediaFilePath) || !File.Exists(mediaFilePath)) return false;

        try
        {
            var mediaInfo = new FileInfo(mediaFilePath);
            var sfkInfo = new FileInfo(sfkPath);

            // 40 bytes is the full header: magic 4, version 4, sample rate 4, channels 4, point
            // count 4, media length 8, media ticks 8, max peak 4. A shorter file cannot hold a
            // header.
            if (sfkInfo.Length < 40) return false;

            using var fs = new FileStream(sfkPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = new BinaryReader(fs);

            byte[] magic = reader.ReadBytes(4);
            if (Encoding.ASCII.GetString(magic) != PeakFileMagic) return false;

            if (reader.ReadInt32() != PeakFileVersion)
            {
                // The reader and stream are closed before the delete so the file is not held open
                // by this method.
                reader.Close();
                fs.Close();
                try { File.Delete(sfkPath); } catch { }
                return false;
            }

            // Skips the stored sample rate and channel count. Neither takes part in the validity
            // check.
            reader.ReadInt32();
            reader.ReadInt32();
            int pointCount = reader.ReadInt32();
            long mediaLength = reader.ReadInt64();
            long mediaTicks = reader.ReadInt64();
            reader.ReadSingle();

            if (mediaLength != mediaInfo.Length || mediaTicks != mediaInfo.LastWriteTimeUtc.Ticks)
                return false;

            // pointCount counts floats, not four-float points. For example, 1000 floats need 40 +
            // 4000 = 4040 bytes. The cast to long keeps a large count from overflowing int.
            long expectedSize = 40L + pointCount * (long)sizeof(float);
            return sfkInfo.Length == expectedSize && pointCount > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the float payload after the header and returns null on a bad tag, a wrong version, an
    /// out-of-range count, a short read or any exception. It does not compare the media length or
    /// time, so callers check those with IsPeakFileValid first.
    /// </summary>
    public static float[]? ReadPeakFile(string sfkPath)
    {
        try
        {
            using var fs = new FileStream(sfkPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = new BinaryReader(fs);

            byte[] magic = reader.ReadBytes(4);
            if (Encoding.ASCII.GetString(magic) != PeakFileMagic) return null;
            if (reader.ReadInt32() != PeakFileVersion) return null;

            reader.ReadInt32();
            reader.ReadInt32();
            int pointCount = reader.ReadInt32();
            reader.ReadInt64();
            reader.ReadInt64();
            reader.ReadSingle();

            // The count is limited to 50,000,000 floats, which is 200 MB of payload, before any
            // buffer is allocated from the header value.
            if (pointCount <= 0 || pointCount > 50_000_000) return null;

            var peaks = new float[pointCount];
            var byteData = new byte[pointCount * sizeof(float)];
            if (fs.Read(byteData, 0, byteData.Length) != byteData.Length) return null;

            Buffer.BlockCopy(byteData, 0, peaks, 0, byteData.Length);

            return peaks;
        }
        catch (Exception ex)
        {
            AppLogger.LogError($"Failed to read .fsk file: {sfkPath}", "AudioPeak", ex);
            return null;
        }
    }

    /// <summary>
    /// Writes the header and then the raw float bytes in the layout that IsPeakFileValid and
    /// ReadPeakFile expect. The media length and last-write time are stored so a later edit of the
    /// media invalidates the file.
    /// </summary>
    public static bool SavePeakFile(string sfkPath, string mediaFilePath, float[] peaks, float maxPeak)
    {
        try
        {
            var mediaInfo = new FileInfo(mediaFilePath);
            string? dir = Path.GetDirectoryName(sfkPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // The data goes to a .tmp file first and is then moved over the target. A reader
            // therefore sees either the old complete file or the new one, never a half-written
            // file.
            string tempPath = sfkPath + ".tmp";

            using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new BinaryWriter(fs))
            {
                writer.Write(Encoding.ASCII.GetBytes(PeakFileMagic));
                writer.Write(PeakFileVersion);
                writer.Write(TargetPeakSampleRate);
                writer.Write(1); // channels = 1 (mono)
                writer.Write(peaks.Length);
                writer.Write(mediaInfo.Length);
                writer.Write(mediaInfo.LastWriteTimeUtc.Ticks);
                writer.Write(maxPeak);

                var byteData = new byte[peaks.Length * sizeof(float)];
                Buffer.BlockCopy(peaks, 0, byteData, 0, byteData.Length);
                writer.Write(byteData);

                writer.Flush();
            }

            // The overwrite flag replaces an existing peak file at the target path. If any step
            // throws, the method logs the error and returns false.
            File.Move(tempPath, sfkPath, overwrite: true);

            AppLogger.LogInfo(
                $"Saved .sfk file ({peaks.Length} points, {TargetPeakSampleRate}Hz, {new FileInfo(sfkPath).Length / 1024}KB): {sfkPath}",
                "AudioPeak");
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.LogError($"Failed to save .sfk file: {sfkPath}", "AudioPeak", ex);
            return false;
        }
    }

    /// <summary>
    /// Returns cached peaks when the peak file is valid. Otherwise it joins or starts the shared
    /// decode job for this path. A failed build yields an empty array, not null, because
    /// ReduceForPlayback maps null to empty. Null comes back only for a missing or empty path.
    /// </summary>
    public async Task<float[]?> GetOrQueuePeaksAsync(string mediaFilePath, double knownDurationSeconds = 0, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(mediaFilePath) || !File.Exists(mediaFilePath))
            return null;

        string sfkPath = GetPeakFilePath(mediaFilePath);

        if (IsPeakFileValid(sfkPath, mediaFilePath))
        {
            var peaks = ReadPeakFile(sfkPath);
            // A file that passes validation but still cannot be read falls through to a rebuild.
            if (peaks != null && peaks.Length > 0)
                return ReduceForPlayback(peaks, TargetPeakSampleRate).peaks;
        }

        // GetOrAdd may run the factory more than once under a race, but only the stored task is
        // awaited by every caller. The first caller's token and duration are the ones the job
        // uses.
        var job = _pendingJobs.GetOrAdd(mediaFilePath, _ =>
            Task.Run(() => DecodeAndStorePeaksAsync(mediaFilePath, sfkPath, knownDurationSeconds, ct)));

        var rawPeaks = await job;

        return ReduceForPlayback(rawPeaks, TargetPeakSampleRate).peaks;
    }

    /// <summary>
    /// Returns the input array unchanged with the fixed rate of 250. Null or empty input becomes an
    /// empty array. sourceRate does not affect the result.
    /// </summary>
    public static (float[] peaks, int sampleRate) ReduceForPlayback(float[] peaks, int sourceRate)
    {
        if (peaks == null || peaks.Length == 0) return (Array.Empty<float>(), TargetPeakSampleRate);
        return (peaks, TargetPeakSampleRate);
    }

    /// <summary>
    /// Deletes any existing peak file for the media, clears the item's waveform, and then always
    /// starts a fresh decode, replacing any queued job for the path. On success it stores the new
    /// peaks and rate on the item.
    /// </summary>
    public async Task<float[]?> RebuildPeaksAsync(string mediaFilePath, MediaItem? mediaItem = null, double knownDurationSeconds = 0)
    {
        if (string.IsNullOrEmpty(mediaFilePath) || !File.Exists(mediaFilePath))
            return null;

        try
        {
            string sfkPath = GetPeakFilePath(mediaFilePath);
            // Deletion errors are ignored, so the rebuild goes ahead even when an old file cannot
            // be removed.
            if (File.Exists(sfkPath)) File.Delete(sfkPath);

            string localSfkPath = GetLocalSfkPath(mediaFilePath);
            if (File.Exists(localSfkPath)) File.Delete(localSfkPath);
        }
        catch
        {
        }

        if (mediaItem is not null)
            mediaItem.WaveformData = null;

        // The entry is removed first so the fresh task is not merged into an older job. The
        // indexer assignment below then makes later GetOrQueuePeaksAsync calls await this rebuild.
        _pendingJobs.TryRemove(mediaFilePath, out _);
        string sfkPath2 = GetPeakFilePath(mediaFilePath);
        // Runs with no cancellation, so a rebuild cannot be cancelled by a caller's token.
        var peakTask = Task.Run(() => DecodeAndStorePeaksAsync(mediaFilePath, sfkPath2, knownDurationSeconds, CancellationToken.None));
        _pendingJobs[mediaFilePath] = peakTask;

        var peaks = await peakTask;

        if (peaks is not null && mediaItem is not null)
        {
            mediaItem.WaveformSampleRate = TargetPeakSampleRate;
            mediaItem.WaveformData = peaks;
        }

        return peaks;
    }

    /// <summary>
    /// Runs one decode at a time behind the semaphore. It updates the shared progress state and
    /// events, saves non-empty results, and always removes its job entry and releases the semaphore
    /// in the finally block.
    /// </summary>
    private async Task<float[]?> DecodeAndStorePeaksAsync(string mediaFilePath, string sfkFilePath, double knownDurationSeconds, CancellationToken ct)
    {
        try
        {
            // If the wait is cancelled, the semaphore was never taken, so only the job entry is
            // removed before the exception reaches the awaiting callers. The finally block below
            // would otherwise release a slot this job never held.
            await _semaphore.WaitAsync(ct);
        }
        catch
        {
            _pendingJobs.TryRemove(mediaFilePath, out _);
            throw;
        }

        Interlocked.Increment(ref _busyCount);
        string fileName = Path.GetFileName(mediaFilePath);
        CurrentFileName = fileName;
        CurrentProgress = 0;
        RaiseQueueStatusChanged(true, fileName, 0);

        try
        {
            var peaks = await PeakDecodeMkv(mediaFilePath, knownDurationSeconds, progress =>
            {
                CurrentProgress = progress;
                PeakProgressChanged?.Invoke(mediaFilePath, progress);
                RaiseQueueStatusChanged(true, fileName, progress);
            }, ct);

            if (peaks != null && peaks.Length > 0)
            {
                // The result is already normalised, so the header's max-peak field is written as
                // 1. A save failure is logged inside SavePeakFile and does not stop the peaks from
                // being returned.
                SavePeakFile(sfkFilePath, mediaFilePath, peaks, 1f);
                PeakCompleted?.Invoke(mediaFilePath, peaks);
            }

            return peaks;
        }
        catch (Exception ex)
        {
            AppLogger.LogError($"Peak build failed: {mediaFilePath}", "AudioPeak", ex);
            return null;
        }
        finally
        {
            _pendingJobs.TryRemove(mediaFilePath, out _);
            _semaphore.Release();
            // Only when the counter drops to zero does the service report idle, with progress set
            // to 1 and an empty file name.
            if (Interlocked.Decrement(ref _busyCount) <= 0)
            {
                CurrentProgress = 1;
                RaiseQueueStatusChanged(false, string.Empty, 1);
            }
        }
    }

    /// <summary>
    /// Decodes the whole file to a temporary mono 32-bit float PCM file at 24 kHz, then loads it
    /// and scales it by the largest absolute sample. The result is one float per sample in -1 to 1,
    /// not four-band points. Progress is reported only at the fixed steps 0.1, 0.8 and 1.0.
    /// </summary>
    private static async Task<float[]?> DecodePeaksWithFFmpegAsync(string mediaFilePath, Action<double> onProgress, CancellationToken ct)
    {
        var ffmpegPath = FFmpegService.FFmpegExecutablePath;
        if (string.IsNullOrEmpty(ffmpegPath) || !File.Exists(ffmpegPath))
            return null;

        // A GUID in the name keeps concurrent decodes from sharing a temp file. The finally block
        // removes the file on every path.
        string tempFile = Path.Combine(Path.GetTempPath(), $"peaks_{Guid.NewGuid():N}.pcm");

        try
        {
            onProgress(0.1);

            var psi = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                WorkingDirectory = Path.GetDirectoryName(ffmpegPath) ?? string.Empty,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            psi.ArgumentList.Add("-loglevel"); psi.ArgumentList.Add("warning");
            psi.ArgumentList.Add("-y");
            psi.ArgumentList.Add("-i"); psi.ArgumentList.Add(mediaFilePath);
            psi.ArgumentList.Add("-vn");
            psi.ArgumentList.Add("-f");		psi.ArgumentList.Add("f32le");
            psi.ArgumentList.Add("-ac");	psi.ArgumentList.Add("1");
            psi.ArgumentList.Add("-ar");	psi.ArgumentList.Add("24000");
            psi.ArgumentList.Add(tempFile);

            using (var process = Process.Start(psi))
            {
                if (process is null) return null;

                try
                {
                    // Lowering the priority can throw, for example when the process has already
                    // exited. That failure is ignored because it does not affect the output.
                    process.PriorityClass = ProcessPriorityClass.BelowNormal;
                }
                catch
                {
                }

                await process.WaitForExitAsync(ct);
            }

            onProgress(0.8);

            if (File.Exists(tempFile))
            {
                var bytes = await File.ReadAllBytesAsync(tempFile, ct);

                try { File.Delete(tempFile); } catch { }

                int totalPoints = bytes.Length / sizeof(float);
                if (totalPoints == 0) return null;

                var peaks = new float[totalPoints];
                Buffer.BlockCopy(bytes, 0, peaks, 0, bytes.Length);

                float maxPeak = 0f;
                for (int i = 0; i < peaks.Length; i++)
                {
                    float abs = Math.Abs(peaks[i]);
                    if (abs > maxPeak) maxPeak = abs;
                }

                // For example, a largest absolute sample of 0.5 doubles every value. All-silent
                // input is left at zero, which avoids dividing by zero.
                if (maxPeak > 0f)
                {
                    for (int i = 0; i < peaks.Length; i++)
                        peaks[i] /= maxPeak;
                }

                onProgress(1.0);

                return peaks;
            }

            return null;
        }
        catch (Exception ex)
        {
            AppLogger.LogError($"FFmpeg peak decode failed: {ex.Message}", "AudioPeak", ex);
            return null;
        }
        finally
        {
            if (File.Exists(tempFile))
            {
                try { File.Delete(tempFile); } catch { }
            }
        }
    }

    private void RaiseQueueStatusChanged(bool isBusy, string fileName, double progress)
    {
        try
        {
            QueueStatusChanged?.Invoke(isBusy, fileName, progress);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Parses a RIFF/WAVE file directly and produces four floats per output point at
    /// TargetPeakSampleRate. It returns null for a non-WAVE file, a missing fmt or data chunk, an
    /// unsupported format code or any exception.
    /// </summary>
    private static float[]? PeakDecodeWav(string filePath, Action<double> onProgress, CancellationToken ct)
    {
        try
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = new BinaryReader(fs);

            if (new string(reader.ReadChars(4)) != "RIFF") return null;
            reader.ReadInt32();
            if (new string(reader.ReadChars(4)) != "WAVE") return null;

            // Defaults used if the data chunk is reached before any fmt chunk.
            short channels = 1;
            int sampleRate = 44100;
            short bitsPerSample = 16;
            short audioFormat = 1;
            long dataChunkPos = 0;
            long dataChunkSize = 0;

            // Walks the chunk headers and stops at the data chunk. The loop needs at least 8 bytes
            // left to read a chunk id and size.
            while (fs.Position < fs.Length - 8)
            {
                string chunkId = new string(reader.ReadChars(4));
                int chunkSize = reader.ReadInt32();

                if (chunkId == "fmt ")
                {
                    audioFormat = reader.ReadInt16();
                    channels = reader.ReadInt16();
                    sampleRate = reader.ReadInt32();
                    reader.ReadInt32();
                    reader.ReadInt16();
                    bitsPerSample = reader.ReadInt16();

                    // Only the first 16 bytes of fmt are read. Any extension bytes are skipped so
                    // the next chunk header lines up.
                    int remaining = chunkSize - 16;
                    if (remaining > 0) fs.Seek(remaining, SeekOrigin.Current);
                }
                else if (chunkId == "data")
                {
                    dataChunkPos = fs.Position;
                    dataChunkSize = chunkSize;
                    break;
                }
                else
                {
                    fs.Seek(chunkSize, SeekOrigin.Current);
                }
            }

            if (dataChunkPos <= 0 || dataChunkSize <= 0 || channels <= 0 || sampleRate <= 0)
                return null;

            int bytesPerSample;
            int bytesPerFrame;
            long totalFrames;

            switch (audioFormat)
            {
                case 1: // PCM
                case 3: // IEEE Float
                {
                    bytesPerSample = bitsPerSample / 8;
                    if (bytesPerSample <= 0) return null;

                    bytesPerFrame = channels * bytesPerSample;
                    totalFrames = dataChunkSize / bytesPerFrame;
                    if (totalFrames <= 0) return null;

                    double fileDurationSeconds = (double)totalFrames / sampleRate;

                    // For example, 441,000 frames at 44,100 Hz is 10 s, so 2,500 points and a
                    // result of 10,000 floats.
                    int targetPoints = Math.Max(1, (int)Math.Ceiling(fileDurationSeconds * TargetPeakSampleRate));
                    var result = new float[targetPoints * 4];

                    // Source frames per output point, which can be fractional. At 44,100 Hz it is
                    // 176.4, so points close after frames 176, 352, 529 and so on, following
                    // (long)((index + 1) * 176.4).
                    double framesPerOutput = (double)sampleRate / TargetPeakSampleRate;

                    var buffer = new byte[65536];

                    fs.Seek(dataChunkPos, SeekOrigin.Begin);
                    long remainingBytes = dataChunkSize;
                    int chunksRead = 0;

                    // One filter instance is used for the whole file, so its state carries across
                    // buffer reads.
                    var filter = new ThreeBandAudioFilter(sampleRate);

                    long framesProcessed = 0;

                    int outputIndex = 0;
                    long nextOutputBoundary = (long)framesPerOutput;
                    float bandLow = 0f;
                    float bandMid = 0f;
                    float bandHigh = 0f;
                    float bandPeak = 0f;

                    // Reading ends when the data chunk is used up or every output point is filled.
                    // Frames beyond targetPoints are never decoded.
                    while (remainingBytes > 0 && outputIndex < targetPoints)
                    {
                        ct.ThrowIfCancellationRequested();

                        int bytesToRead = (int)Math.Min(buffer.Length, remainingBytes);
                        int read = fs.Read(buffer, 0, bytesToRead);
                        if (read <= 0) break;

                        remainingBytes -= read;

                        // A frame split across two reads is not carried over; its bytes are
                        // skipped and decoding resumes at the next read's start.
                        int frameCount = read / bytesPerFrame;
                        for (int i = 0; i < frameCount; i++)
                        {
                            int offset = i * bytesPerFrame;

                            float left = 0f;
                            float right = 0f;
                            if (audioFormat == 1)
                            {
                                if (bitsPerSample == 16)
                                {
                                    left = BitConverter.ToInt16(buffer, offset) / 32768f;
                                    right = channels > 1 ? BitConverter.ToInt16(buffer, offset + 2) / 32768f : left;
                                }
                                else if (bitsPerSample == 24)
                                {
                                    // Little-endian 24-bit samples. Setting the top byte when bit
                                    // 23 is set sign-extends the value, so bytes FF FF FF give -1
                                    // and divide to a tiny negative level.
                                    int vLeft = (buffer[offset + 2] << 16) | (buffer[offset + 1] << 8) | buffer[offset];
                                    if ((vLeft & 0x00800000) != 0) vLeft |= unchecked((int)0xFF000000);
                                    left = vLeft / 8388608.0f;

                                    if (channels > 1)
                                    {
                                        int vRight = (buffer[offset + 5] << 16) | (buffer[offset + 4] << 8) | buffer[offset + 3];
                                        if ((vRight & 0x00800000) != 0) vRight |= unchecked((int)0xFF000000);
                                        right = vRight / 8388608.0f;
                                    }
                                    else
                                    {
                                        right = left;
                                    }
                                }
                                else if (bitsPerSample == 8)
                                {
                                    // 8-bit PCM is unsigned with 128 as silence, so 0 maps to -1
                                    // and 255 to about 0.99.
                                    left = (buffer[offset] - 128) / 128.0f;
                                    right = channels > 1 ? (buffer[offset + 1] - 128) / 128.0f : left;
                                }
                            }
                            else if (audioFormat == 3 && bitsPerSample == 32)
                            {
                                // Any PCM or float bit depth not handled above leaves both
                                // channels at zero, which produces silent points.
                                left = BitConverter.ToSingle(buffer, offset);
                                right = channels > 1 ? BitConverter.ToSingle(buffer, offset + 4) : left;
                            }

                            float mono = (left + right) * 0.5f;
                            filter.Process(mono, out float low, out float mid, out float high);

                            float absLow = Math.Abs(low);
                            if (absLow > bandLow) bandLow = absLow;

                            float absMid = Math.Abs(mid);
                            if (absMid > bandMid) bandMid = absMid;

                            float absHigh = Math.Abs(high);
                            if (absHigh > bandHigh) bandHigh = absHigh;

                            float peak = Math.Max(Math.Abs(left), Math.Abs(right));
                            if (peak > bandPeak) bandPeak = peak;

                            framesProcessed++;

                            // When the boundary is reached, the four maxima for the span are
                            // written and then reset for the next point.
                            if (framesProcessed >= nextOutputBoundary && outputIndex < targetPoints)
                            {
                                int baseIdx = outputIndex * 4;
                                result[baseIdx] = Math.Clamp(bandLow, 0f, 1f);
                                result[baseIdx + 1] = Math.Clamp(bandMid, 0f, 1f);
                                result[baseIdx + 2] = Math.Clamp(bandHigh, 0f, 1f);
                                result[baseIdx + 3] = Math.Clamp(bandPeak, 0f, 1f);

                                bandLow = 0f;
                                bandMid = 0f;
                                bandHigh = 0f;
                                bandPeak = 0f;
                                outputIndex++;
                                nextOutputBoundary = (long)((outputIndex + 1) * framesPerOutput);
                            }
                        }

                        if (++chunksRead % 20 == 0)
                        {
                            double progress = (double)framesProcessed / totalFrames;
                            onProgress(Math.Clamp(progress, 0.0, 1.0));
                        }
                    }

                    // Writes the last partial span when the data ran out before all points were
                    // filled.
                    if (outputIndex < targetPoints)
                    {
                        int baseIdx = outputIndex * 4;
                        result[baseIdx] = Math.Clamp(bandLow, 0f, 1f);
                        result[baseIdx + 1] = Math.Clamp(bandMid, 0f, 1f);
                        result[baseIdx + 2] = Math.Clamp(bandHigh, 0f, 1f);
                        result[baseIdx + 3] = Math.Clamp(bandPeak, 0f, 1f);
                    }

                    float globalMax = 0f;
                    for (int j = 0; j < result.Length; j++)
                        if (result[j] > globalMax) globalMax = result[j];

                    // Quiet material, with a maximum between 0.01 and 0.15, is scaled up so its
                    // maximum becomes 0.45. For example, 0.09 is scaled by 5. Louder or
                    // near-silent results are left as they are.
                    if (globalMax > 0.01f && globalMax < 0.15f)
                    {
                        float scale = 0.45f / globalMax;
                        for (int j = 0; j < result.Length; j++)
                            result[j] = Math.Clamp(result[j] * scale, 0f, 1f);
                    }

                    onProgress(1.0);
                    return result;
                }
                default:
                    return null;
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Streams stereo 16-bit PCM at 24 kHz from FFmpeg's standard output and turns every 96 frames
    /// into one four-float point. 24,000 / 96 gives exactly the 250 points per second used in the
    /// peak file. It returns null if FFmpeg is missing or nothing was decoded.
    /// </summary>
    private static async Task<float[]?> PeakDecodeMkv(string filePath, double knownDurationSeconds, Action<double> onProgress, CancellationToken ct)
    {
        var ffmpegPath = FFmpegService.FFmpegExecutablePath;
        if (string.IsNullOrEmpty(ffmpegPath) || !File.Exists(ffmpegPath))
            return null;

        // Four bytes per frame: two 16-bit channels. A block is 96 frames, or 384 bytes.
        const int bytesPerFrame = 4;
        const int framesPerBlock = 96;
        const int blockSize = framesPerBlock * bytesPerFrame;
        const int targetSampleRate = 24000;

        var psi = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            WorkingDirectory = Path.GetDirectoryName(ffmpegPath) ?? string.Empty,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        psi.ArgumentList.Add("-loglevel"); psi.ArgumentList.Add("warning");
        psi.ArgumentList.Add("-i"); psi.ArgumentList.Add(filePath);
        psi.ArgumentList.Add("-vn");
        // Stereo 16-bit frames, 4 bytes each, as PeakProcessFrames reads them. A mono source (its
        // one channel is FC) goes to both channels at full level; -ac 2 would upmix it at 1/sqrt(2).
        psi.ArgumentList.Add("-af"); psi.ArgumentList.Add("pan=stereo|FL<FL+FC|FR<FR+FC");
        psi.ArgumentList.Add("-ar"); psi.ArgumentList.Add(targetSampleRate.ToString());
        psi.ArgumentList.Add("-f");  psi.ArgumentList.Add("s16le");
        psi.ArgumentList.Add("-");

        using var process = new Process { StartInfo = psi };
        process.Start();
        try
        {
            process.PriorityClass = ProcessPriorityClass.BelowNormal;
        }
        catch
        {
        }

        Stream output = process.StandardOutput.BaseStream;
        // Standard error is drained at the same time as standard output. Otherwise FFmpeg could
        // block on a full error pipe while this method waits on standard output.
        Task<string> stderrTask = process.StandardError.ReadToEndAsync(ct);

        // The known duration only pre-sizes the list and drives progress. The number of points
        // comes from the decoded data.
        int targetPoints = knownDurationSeconds > 0
            ? (int)(knownDurationSeconds * TargetPeakSampleRate)
            : 0;

        var resultList = targetPoints > 0 ? new List<float>(targetPoints * 4) : new List<float>();

        var filter = new ThreeBandAudioFilter(targetSampleRate);

        byte[] readBuffer = new byte[32768];
        byte[] carryOver = new byte[blockSize];
        int carryOverCount = 0;
        long totalBytesRead = 0;
        // Expected PCM bytes: seconds times 24,000 frames times 4 bytes. For example, 60 s gives
        // 5,760,000 bytes.
        long totalExpectedBytes = knownDurationSeconds > 0
            ? (long)(knownDurationSeconds * targetSampleRate * 4)
            : 0;
        int batchesRead = 0;

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            int bytesRead = await output.ReadAsync(readBuffer.AsMemory(0, readBuffer.Length), ct);
            if (bytesRead <= 0) break;

            totalBytesRead += bytesRead;

            int offset = 0;

            // Completes a block left partly filled by the previous read. For example, a
            // 32,768-byte read holds 85 full blocks (32,640 bytes) and leaves 128 bytes, so the
            // next read supplies 256 more.
            if (carryOverCount > 0)
            {
                int needed = blockSize - carryOverCount;
                int copy = Math.Min(needed, bytesRead);
                Buffer.BlockCopy(readBuffer, 0, carryOver, carryOverCount, copy);
                carryOverCount += copy;
                offset += copy;

                if (carryOverCount == blockSize)
                {
                    PeakProcessFrames(carryOver, 0, framesPerBlock, filter, resultList);
                    carryOverCount = 0;
                }
            }

            while (offset + blockSize <= bytesRead)
            {
                PeakProcessFrames(readBuffer, offset, framesPerBlock, filter, resultList);
                offset += blockSize;
            }

            int remaining = bytesRead - offset;
            if (remaining > 0)
            {
                Buffer.BlockCopy(readBuffer, offset, carryOver, 0, remaining);
                carryOverCount = remaining;
            }

            // Progress is reported every 30 reads and held at 0.99 or below until the stream ends.
            // Without a known duration, only the final 1.0 is reported.
            if (++batchesRead % 30 == 0)
            {
                if (totalExpectedBytes > 0)
                    onProgress(Math.Clamp((double)totalBytesRead / totalExpectedBytes, 0.0, 0.99));
            }
        }

        // The final partial block becomes one shorter point. Leftover bytes that do not make a
        // whole 4-byte frame are dropped.
        if (carryOverCount >= bytesPerFrame)
        {
            int finalFrameCount = carryOverCount / bytesPerFrame;
            PeakProcessFrames(carryOver, 0, finalFrameCount, filter, resultList);
        }

        await process.WaitForExitAsync(ct);
        await stderrTask;

        if (resultList.Count == 0)
            return null;

        var peaks = resultList.ToArray();

        float maxPeak = 0f;
        for (int i = 0; i < peaks.Length; i++)
            if (peaks[i] > maxPeak) maxPeak = peaks[i];

        // Same quiet-signal boost as the WAV path: a maximum between 0.01 and 0.15 is scaled to
        // 0.45.
        if (maxPeak > 0.01f && maxPeak < 0.15f)
        {
            float scale = 0.45f / maxPeak;
            for (int i = 0; i < peaks.Length; i++)
                peaks[i] = Math.Clamp(peaks[i] * scale, 0f, 1f);
        }

        onProgress(1.0);
        return peaks;
    }


    /// <summary>
    /// Turns frameCount interleaved stereo 16-bit frames into exactly one point appended as low,
    /// mid, high and peak. The shared filter keeps its state between calls, so filtering runs
    /// continuously across blocks.
    /// </summary>
    private static void PeakProcessFrames(byte[] buffer, int offset, int frameCount, ThreeBandAudioFilter filter, List<float> resultList)
    {
        float bandLow = 0f;
        float bandMid = 0f;
        float bandHigh = 0f;
        float bandPeak = 0f;

        for (int i = 0; i < frameCount; i++)
        {
            int frameOffset = offset + i * 4;
            short left = BitConverter.ToInt16(buffer, frameOffset);
            short right = BitConverter.ToInt16(buffer, frameOffset + 2);
            // Averages the two channels and scales to about -1 to 1 in one step. For example, left
            // and right both at 16384 give 32768 / 65536 = 0.5.
            float mono = (left + right) / 65536f;

            filter.Process(mono, out float low, out float mid, out float high);

            if (Math.Abs(low) > bandLow) bandLow = Math.Abs(low);
            if (Math.Abs(mid) > bandMid) bandMid = Math.Abs(mid);
            if (Math.Abs(high) > bandHigh) bandHigh = Math.Abs(high);

            // The peak uses the louder channel, not the averaged signal. For example, -16384 gives
            // 0.5.
            float peak = Math.Max(Math.Abs(left), Math.Abs(right)) / 32768f;
            if (peak > bandPeak) bandPeak = peak;
        }

        // Each band is capped at the overall peak so no band level ever reaches above the
        // waveform's outline.
        if (bandLow > bandPeak) bandLow = bandPeak;
        if (bandMid > bandPeak) bandMid = bandPeak;
        if (bandHigh > bandPeak) bandHigh = bandPeak;

        resultList.Add(Math.Clamp(bandLow, 0f, 1f));
        resultList.Add(Math.Clamp(bandMid, 0f, 1f));
        resultList.Add(Math.Clamp(bandHigh, 0f, 1f));
        resultList.Add(Math.Clamp(bandPeak, 0f, 1f));
    }
}
