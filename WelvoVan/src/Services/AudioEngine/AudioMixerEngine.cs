/*
 * Mixes the audio of timeline clips into one 44.1 kHz stereo float stream that an NAudio output
 * device pulls through Read. It also reports a position clock derived from how many samples that
 * device has consumed. UpdateSnapshot picks the clips under or just ahead of the playhead and
 * keeps one native decoder source per clip. Seek, MaterializePreroll and ScrubAudio fill the
 * sample queue directly, while DecoderLoop keeps it filled during playback on a background thread.
 * Shared state is split across two locks: _lock guards the source maps, positions and clock base,
 * and _readLock guards the queue that Read drains.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using WelvoVan.Models;
using WelvoVan.NativeCore;
using System.Diagnostics;

namespace WelvoVan.Services.AudioEngine
{
    /// <summary>
    /// Multi-threaded audio mixer engine.
    /// Runs an audio decoder loop on a background thread to prevent UI and Video thread lag.
    /// Provides a circular audio buffer to the WASAPI playback device.
    /// </summary>
    public sealed class AudioMixerEngine : ISampleProvider, IDisposable, WelvoVan.Media.IAudioHardwareClock
    {
        // Output format: 44.1kHz, Stereo (interleaved float)
        private const int SampleRate = 44100;
        /// <summary>
        /// Samples are interleaved left/right, so every conversion from sample counts to seconds
        /// divides by SampleRate * Channels; for example, 88200 samples make one second.
        /// </summary>
        private const int Channels = 2;
        /// <summary>
        /// Created lazily by EnsureNativeEngine, rebuilt there when it reports IsAvailable false,
        /// and disposed in Dispose.
        /// </summary>
        private NativeAudioEngine? _nativeEngine;
        /// <summary>
        /// Set when constructing the native engine throws; from then on EnsureNativeEngine returns
        /// at once for the life of this instance.
        /// </summary>
        private bool _nativeEngineUnavailable;
        /// <summary>
        /// Stays null until SelectOutputDeviceIfNeeded opens a device; device recovery sets it back
        /// to null so that a new device is opened.
        /// </summary>
        private IWavePlayer? _waveOut;
        /// <summary>
        /// True when no output device could be opened or the device stopped with an error;
        /// IsAudioDeviceStable reports false while it is set.
        /// </summary>
        private volatile bool _needsPlaybackInit;
        
        // Decoder thread state
        private Thread? _decoderThread;
        /// <summary>
        /// UpdateSnapshot sets this only while the timeline is playing and a clip is active or
        /// upcoming; Play sets it from the source count. DecoderLoop idles while it is false.
        /// </summary>
        private volatile bool _hasActiveAudioClips;
        /// <summary>
        /// Set by Play and cleared by Pause, Stop and Dispose; it gates clock advance in Read,
        /// drift seeks in UpdateSnapshot and the whole decoder loop.
        /// </summary>
        private volatile bool _isTimelinePlaying;
        /// <summary>
        /// Ends DecoderLoop and blocks device recovery once Dispose has run.
        /// </summary>
        private volatile bool _isClosing;
        /// <summary>
        /// When true, ApplyNormalization folds each stereo pair into a mono value before any gain
        /// is applied.
        /// </summary>
        private volatile bool _isMonoMode;
        /// <summary>
        /// Zero or below disables loudness normalization in ApplyNormalization.
        /// </summary>
        private volatile float _normalizeTargetDb;
        /// <summary>
        /// Peak tracker that rises at once to a louder block and falls slowly otherwise; it is only
        /// touched in ApplyNormalization.
        /// </summary>
        private float _runningPeak;
        /// <summary>
        /// Raised for the whole of Seek so that DecoderLoop does not run its own drift resync
        /// against half-updated positions.
        /// </summary>
        private volatile bool _isSeeking;
        /// <summary>
        /// True while the output device is meant to be running; the clock only adds played samples
        /// while it is set.
        /// </summary>
        private volatile bool _isPlaying;
        /// <summary>
        /// True only when a clip covers the playhead itself; clips that are merely upcoming do not
        /// count.
        /// </summary>
        private volatile bool _hasClipsAtPlayhead;
        
        /// <summary>
        /// 4410 samples are 2205 frames, or 50 ms at 44.1 kHz stereo. This is also the queue fill
        /// that Play and DecoderLoop wait for before starting the device.
        /// </summary>
        private const int ScrubMaterializationSize = 4410; // ~50ms of interleaved stereo samples
        /// <summary>
        /// Clips that start within this window after the playhead get a source early. For example,
        /// at playhead 10.0 a clip starting at 10.4 is opened and one at 10.5 is not.
        /// </summary>
        private const double UpcomingClipWindowSeconds = 0.45;

        /// <summary>
        /// While true, Read keeps serving queued audio even when the timeline is paused.
        /// </summary>
        private volatile bool _isScrubbing;

        // Audio hardware clock state
        private long _totalFramesPlayed;
        /// <summary>
        /// Stopwatch timestamp used to interpolate the clock between device callbacks; zero turns
        /// the interpolation off, and every reset in this class writes zero.
        /// </summary>
        private long _baseMediaTimeTicks;
        /// <summary>
        /// Timeline seconds the clock counts from; GetPlaybackPositionSeconds adds played samples
        /// on top of this value.
        /// </summary>
        private double _cachedPlaybackPositionSeconds;
        /// <summary>
        /// Subtracted from the computed clock. It is equal to the 25 ms latency requested from
        /// WasapiOut.
        /// </summary>
        private const double AudioHardwareLatencyCompensationSeconds = 0.025;

        /// <summary>
        /// Latest timeline position from UpdateSnapshot or Seek; DecoderLoop fills audio up to 350
        /// ms past it.
        /// </summary>
        private double _playhead;
        /// <summary>
        /// Timeline time of the next sample the decoder produces. Each chunk advances it, scaled by
        /// playback speed, and Seek, resyncs and snapshots move it.
        /// </summary>
        private double _audioDecoderHeadSeconds;

        /// <summary>Gets the standard PCM WaveFormat of this mixer.</summary>
        public WaveFormat WaveFormat => _outputFormat;

        /// <summary>
        /// Guards the source maps, positions, clock base and native engine. Where both locks are
        /// held, as in MaterializePreroll and ScrubAudio, _lock is taken first; keeping that order
        /// avoids deadlock with Read, which takes only _readLock.
        /// </summary>
        private readonly object _lock = new();

        // Native engine integration state
        private readonly Dictionary<Guid, int> _sourceIds = new();
        /// <summary>
        /// Holds the descriptor each source was opened with or last updated with. The next snapshot
        /// compares against it to detect volume, pan, file or direction changes.
        /// </summary>
        private readonly Dictionary<Guid, AudioClipDescriptor> _sourceDescriptors = new();
        /// <summary>
        /// Per-clip effect processors, created when a clip with effects is first mixed and reset by
        /// Seek so that old filter state does not carry over.
        /// </summary>
        private readonly Dictionary<Guid, ClipDspProcessor> _sourceDspProcessors = new();
        /// <summary>
        /// These reusable lists are cleared at the start of every UpdateSnapshot so that building
        /// the snapshot does not allocate.
        /// </summary>
        private readonly List<TimelineClip> _cachedActiveClips = new(16);
        private readonly List<TimelineClip> _cachedUpcomingClips = new(16);
        private readonly List<AudioClipDescriptor> _cachedAllDescriptors = new(32);
        /// <summary>
        /// Holds the ids of both active and upcoming clips. A false result from Add drops duplicate
        /// clips, and the set is used to find sources that have gone stale.
        /// </summary>
        private readonly HashSet<Guid> _cachedActiveClipIdSet = new(32);

        // Cache file existence checks to avoid repeated synchronous I/O
        private readonly Dictionary<string, bool> _fileExistenceCache = new(StringComparer.OrdinalIgnoreCase);

        // Loudness Normalization State
        private float _normalizeGain = 1.0f;
        /// <summary>
        /// Gain actually applied by normalization; each buffer moves it 5% toward the target, so
        /// the level changes without clicks.
        /// </summary>
        private float _smoothedGain = 1.0f;

        /// <summary>
        /// Scratch buffers for ScrubAudio; only their first 3968 samples are used.
        /// </summary>
        private readonly float[] _scrubReadBuffer = new float[8192];
        private readonly float[] _scrubProcBuffer = new float[8192];

        /// <summary>
        /// Sources that overlap the decoder head, collected under _lock each loop pass and then
        /// mixed outside it.
        /// </summary>
        private readonly List<(int nativeSourceId, AudioClipDescriptor descriptor)> _cachedActiveAudioSources = new(16);
        /// <summary>
        /// Keyed by native source id rather than clip id; a stretcher exists only for sources whose
        /// clip speed differs from 1.
        /// </summary>
        private readonly Dictionary<int, WsolaTimeStretcher> _stretchers = new();

        // Circular buffer for smooth audio playback (2 seconds = 176400 samples)
        private readonly object _readLock = new();
        /// <summary>
        /// Interleaved samples waiting for the device. DecoderLoop, MaterializePreroll and
        /// ScrubAudio enqueue into it, and Read dequeues from it.
        /// </summary>
        private readonly Queue<float> _circularBuffer = new Queue<float>(SampleRate * Channels * 2);
        /// <summary>
        /// Must describe what Read writes: 32-bit float, 44.1 kHz, two interleaved channels.
        /// </summary>
        private readonly WaveFormat _outputFormat = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, Channels);

        /// <summary>
        /// Multiplier on the timeline rate. Every use in this class treats a value of zero or below
        /// as 1.
        /// </summary>
        private double _playbackSpeed = 1d;

        /// <summary>
        /// The native engine and output device are both created lazily later, so construction opens
        /// nothing.
        /// </summary>
        public AudioMixerEngine(string ffmpegPath)
        {
            // Native core is preferred. No FFmpeg.AutoGen binary binding dependency needed.
        }

        /// <summary>
        /// Selects and configures the audio output device (NAudio).
        /// Uses shared-mode WasapiOut with 25ms latency and falls back to WaveOut.
        /// </summary>
        public void SelectOutputDeviceIfNeeded()
        {
            // Once a device exists it is kept; device recovery clears _waveOut first so that this
            // method reopens one.
            if (_waveOut != null)
                return;

            // Init binds this mixer through ToWaveProvider, so the device calls Read on its own
            // thread whenever it needs samples.
            try
            {
                var wasapi = new WasapiOut(NAudio.CoreAudioApi.AudioClientShareMode.Shared, 25);
                // The handler is attached before Init, so any stop with an error reaches
                // OnPlaybackStopped.
                wasapi.PlaybackStopped += OnPlaybackStopped;
                wasapi.Init(this.ToWaveProvider());
                _waveOut = wasapi;
                _needsPlaybackInit = false;
            }
            catch (Exception ex)
            {
                // Any failure of WASAPI setup falls through to the older WaveOut device with the
                // same provider.
                AppLogger.LogWarning($"WasapiOut failed: {ex.Message}. Falling back to WaveOut...", nameof(AudioMixerEngine));
                try
                {
                    var waveOut = new WaveOut();
                    waveOut.PlaybackStopped += OnPlaybackStopped;
                    waveOut.Init(this.ToWaveProvider());
                    _waveOut = waveOut;
                    _needsPlaybackInit = false;
                }
                catch (Exception ex2)
                {
                    AppLogger.LogError($"Standard waveOut fallback failed: {ex2.Message}", nameof(AudioMixerEngine), ex2);
                    // _waveOut stays null, so the guard at the top lets the next call try both
                    // devices again.
                    _needsPlaybackInit = true;
                }
            }
        }

        /// <summary>
        /// Stops without an exception, such as those caused by Stop in Pause or Seek, are ignored.
        /// A stop with an error during timeline playback schedules a device reopen.
        /// </summary>
        private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
        {
            if (e.Exception != null)
            {
                if (_isTimelinePlaying)
                {
                    AppLogger.LogWarning($"Audio playback stopped unexpectedly: {e.Exception.Message}", nameof(AudioMixerEngine));
                    _needsPlaybackInit = true;
                    // The reopen runs on the thread pool after 250 ms; the task is discarded, and
                    // OnDeviceRecoveryTaskCompleted checks again that playback is still wanted.
                    _ = Task.Delay(250).ContinueWith(OnDeviceRecoveryTaskCompleted);
                }
            }
        }

        #region Hardware Master Audio Clock Implementation

        /// <summary>
        /// All conditions are read under _lock so that they form one consistent snapshot; the
        /// property is true only with a live device, open sources and active playback.
        /// </summary>
        public bool IsAudioDeviceStable
        {
            get
            {
                lock (_lock)
                {
                    return _isPlaying && _isTimelinePlaying && _hasActiveAudioClips && !_needsPlaybackInit && _waveOut != null && _sourceIds.Count > 0;
                }
            }
        }

        /// <summary>
        /// Same value as GetPlaybackPositionSeconds, exposed for the clock interface.
        /// </summary>
        public double GetAudioPositionSeconds()
        {
            return GetPlaybackPositionSeconds();
        }

        /// <summary>
        /// Also requires that the device has consumed samples. The property is therefore false
        /// right after a seek, pause or snapshot reset until Read has run during playback.
        /// </summary>
        public bool IsAudioPlaying
        {
            get
            {
                lock (_lock)
                {
                    return _isTimelinePlaying && _hasActiveAudioClips && _isPlaying && _hasClipsAtPlayhead && Interlocked.Read(ref _totalFramesPlayed) > 0;
                }
            }
        }

        /// <summary>
        /// True when clips are active during playback and at least one native source is open.
        /// </summary>
        public bool HasActiveSources
        {
            get
            {
                lock (_lock)
                {
                    return _hasActiveAudioClips && _sourceIds.Count > 0;
                }
            }
        }

        /// <summary>
        /// Not locked. DecoderLoop reads it each chunk, and sources opened after a change receive
        /// it through AddSource.
        /// </summary>
        public double PlaybackSpeed
        {
            get => _playbackSpeed;
            set => _playbackSpeed = value;
        }

        /// <summary>
        /// Returns the cached base while nothing has played or playback is off. Otherwise it
        /// returns base plus played time plus interpolation minus latency. For example, with base
        /// 10.0 and 44100 samples played at speed 1, the result is 10.0 + 0.5 - 0.025 = 10.475.
        /// </summary>
        public double GetPlaybackPositionSeconds()
        {
            long samplesPlayed = Interlocked.Read(ref _totalFramesPlayed);

            if (samplesPlayed == 0L || !_isTimelinePlaying || !_isPlaying)
            {
                lock (_lock)
                {
                    return _cachedPlaybackPositionSeconds;
                }
            }

            // The counter holds samples, not frames, so dividing by SampleRate * Channels gives
            // seconds of device time; playback speed turns that into timeline seconds.
            double playedSeconds = samplesPlayed / (double)(SampleRate * Channels) * (PlaybackSpeed > 0d ? PlaybackSpeed : 1d);

            double basePosition;
            lock (_lock)
            {
                basePosition = _cachedPlaybackPositionSeconds;
            }

            // Interpolate between device callbacks, capped to one callback period
            long lastTicks = Volatile.Read(ref _baseMediaTimeTicks);
            double sinceLastCallback = 0d;
            // A timestamp of zero means that no callback time was recorded, so no interpolation is
            // added.
            if (lastTicks > 0L)
            {
                sinceLastCallback = (Stopwatch.GetTimestamp() - lastTicks) / (double)Stopwatch.Frequency;
                // The gap is capped at 50 ms and floored at zero, so a stalled device cannot push
                // the clock far ahead.
                if (sinceLastCallback > 0.05) sinceLastCallback = 0.05;
                if (sinceLastCallback < 0d) sinceLastCallback = 0d;
                sinceLastCallback *= PlaybackSpeed > 0d ? PlaybackSpeed : 1d;
            }

            // Math.Max keeps the clock from falling behind its base. For example, 441 samples just
            // after a reset give 10.0 + 0.005 - 0.025 = 9.98, which is clamped to 10.0.
            double position = basePosition + playedSeconds + sinceLastCallback - AudioHardwareLatencyCompensationSeconds;
            return Math.Max(basePosition, position);
        }

        #endregion

        /// <summary>
        /// Results are kept until UpdateSnapshot finds no audible clip and clears the cache. A
        /// failed AddSource also stores false here, so that file is skipped until then.
        /// </summary>
        private bool CachedFileExists(string path)
        {
            if (!_fileExistenceCache.TryGetValue(path, out bool exists))
            {
                exists = File.Exists(path);
                _fileExistenceCache[path] = exists;
            }
            return exists;
        }

        #region Snapshot & Lifecycle methods

        /// <summary>
        /// Updates the audible clip set for the given playhead, adding and removing native sources
        /// as needed. During playback a jump away from the decoder head triggers a seek.
        /// </summary>
        public void UpdateSnapshot(TimeSpan playhead, IReadOnlyList<TimelineClip> allClips)
        {
            // Collects active and upcoming clips, syncs native sources to them, then decides
            // whether playback needs a seek.
            var newPlayheadSeconds = playhead.TotalSeconds;

            // Clear all four reusable collections before they are rebuilt for this playhead.
            _cachedActiveClips.Clear();
            _cachedUpcomingClips.Clear();
            _cachedAllDescriptors.Clear();
            _cachedActiveClipIdSet.Clear();

            for (int i = 0; i < allClips.Count; i++)
            {
                var clip = allClips[i];
                // Muted clips and clips without audio never get a source.
                if (clip.IsAudioMuted || !clip.HasAudioPresence) continue;
                if (clip.MediaItem == null) continue;

                var filePath = clip.MediaItem.FilePath;
                // Clips with no file path or a missing file are skipped. The existence check is
                // cached, so a file that appears later stays skipped until the cache is cleared.
                if (string.IsNullOrEmpty(filePath) || !CachedFileExists(filePath)) continue;

                // ContainsTime decides whether a clip is active. A later clip counts as upcoming
                // only if it starts within UpcomingClipWindowSeconds of the playhead.
                if (clip.ContainsTime(playhead))
                {
                    _cachedActiveClips.Add(clip);
                }
                else if (clip.StartTime > playhead
                    && clip.StartTime.TotalSeconds <= newPlayheadSeconds + UpcomingClipWindowSeconds)
                {
                    _cachedUpcomingClips.Add(clip);
                }
            }

            // Active clips are added first, so descriptors list them before upcoming ones. The id
            // set keeps a clip listed twice from getting two descriptors.
            for (int i = 0; i < _cachedActiveClips.Count; i++)
            {
                var clip = _cachedActiveClips[i];
                if (_cachedActiveClipIdSet.Add(clip.Id))
                {
                    _cachedAllDescriptors.Add(AudioClipDescriptor.FromClip(clip));
                }
            }

            for (int i = 0; i < _cachedUpcomingClips.Count; i++)
            {
                var clip = _cachedUpcomingClips[i];
                if (_cachedActiveClipIdSet.Add(clip.Id))
                {
                    _cachedAllDescriptors.Add(AudioClipDescriptor.FromClip(clip));
                }
            }

            // _hasActiveAudioClips stays false while paused, which keeps DecoderLoop idle even
            // when clips are present.
            lock (_lock)
            {
                _hasClipsAtPlayhead = _cachedActiveClips.Count > 0;
                _playhead = newPlayheadSeconds;
                _hasActiveAudioClips = (_cachedActiveClips.Count > 0 || _cachedUpcomingClips.Count > 0) && _isTimelinePlaying;
            }

            // The output device is opened only once there is something to play.
            if (_hasActiveAudioClips)
            {
                SelectOutputDeviceIfNeeded();
            }

            // With no clip under the playhead, the clock follows the playhead directly and the
            // device counters restart from zero. So does the decoder head, except that while
            // playing it stays past the silence already queued.
            if (_cachedActiveClips.Count == 0)
            {
                // While playing, Math.Max keeps the head past silence already queued. For example,
                // with the head at 12.3 and the playhead at 12.0, the head stays at 12.3; when
                // paused, it snaps to the playhead.
                lock (_lock)
                {
                    _audioDecoderHeadSeconds = _isTimelinePlaying ? Math.Max(_audioDecoderHeadSeconds, newPlayheadSeconds) : newPlayheadSeconds;
                    _cachedPlaybackPositionSeconds = newPlayheadSeconds;
                }
                // Resetting both counters makes GetPlaybackPositionSeconds return the playhead
                // exactly.
                Interlocked.Exchange(ref _totalFramesPlayed, 0L);
                Volatile.Write(ref _baseMediaTimeTicks, 0L);
            }

            // With nothing audible, the existence cache is cleared and every source is removed.
            // The method returns before any native engine is created.
            if (_cachedAllDescriptors.Count == 0)
            {
                if (_fileExistenceCache.Count > 0)
                {
                    _fileExistenceCache.Clear();
                }
                StopSources();
                return;
            }

            // Rebuilding the engine clears the source maps, so this must run before the maps are
            // diffed against the new snapshot.
            EnsureNativeEngine();

            lock (_lock)
            {
                // Remove sources whose clips are no longer active or upcoming
                var staleClipIds = _sourceIds
                    .Where(kvp => !_cachedActiveClipIdSet.Contains(kvp.Key))
                    .Select(kvp => kvp.Key)
                    .ToList();

                // Stale sources leave all three clip-keyed maps, so a returning clip gets a fresh
                // source and a fresh processor.
                foreach (var clipId in staleClipIds)
                {
                    int engineSourceId = _sourceIds[clipId];
                    _nativeEngine?.RemoveSource(engineSourceId);
                    _sourceIds.Remove(clipId);
                    _sourceDescriptors.Remove(clipId);
                    _sourceDspProcessors.Remove(clipId);
                }

                foreach (var desc in _cachedAllDescriptors)
                {
                    // Offset into the source file for this playhead. Upcoming clips give a
                    // negative offset, which is clamped to 0 so that they open at their first
                    // sample.
                    double sourceOffset = desc.GetSourceOffset(playhead).TotalSeconds;
                    if (sourceOffset < 0) sourceOffset = 0;

                    // A source decodes one file in one direction; a clip whose file or direction
                    // changed since it was opened gets a new source.
                    if (_sourceIds.TryGetValue(desc.ClipId, out int openedId) && _sourceDescriptors.TryGetValue(desc.ClipId, out var opened)
                        && (opened.IsReversed != desc.IsReversed || opened.FilePath != desc.FilePath))
                    {
                        // Only the id is dropped; the else branch below then adds a new source and
                        // overwrites the descriptor.
                        _nativeEngine?.RemoveSource(openedId);
                        _sourceIds.Remove(desc.ClipId);
                    }

                    // Existing sources are updated only when volume or pan moved by more than
                    // 0.001; the offset passed along is not applied otherwise.
                    if (_sourceIds.TryGetValue(desc.ClipId, out int engineSourceId))
                    {
                        // Only push volume/pan changes to the native engine when they actually changed
                        if (!_sourceDescriptors.TryGetValue(desc.ClipId, out var previous)
                            || Math.Abs(previous.Volume - desc.Volume) > 0.001f
                            || Math.Abs(previous.Pan - desc.Pan) > 0.001f)
                        {
                            _nativeEngine?.UpdateSource(engineSourceId, desc.Volume, desc.Pan, sourceOffset);
                        }
                        // The descriptor is stored on every pass, so the next comparison uses the
                        // latest values even when nothing was pushed.
                        _sourceDescriptors[desc.ClipId] = desc;
                    }
                    else
                    {
                        try
                        {
                            // The clip speed and playback speed multiply; for example, a clip at
                            // 2.0 played at 1.5 opens at 3.0.
                            float sourceSpeed = (float)(desc.Speed * (PlaybackSpeed > 0d ? PlaybackSpeed : 1d));
                            int newSourceId = _nativeEngine!.AddSource(desc.FilePath, sourceOffset, desc.Volume, desc.Pan, sourceSpeed, desc.IsReversed);
                            _sourceIds[desc.ClipId] = newSourceId;
                            _sourceDescriptors[desc.ClipId] = desc;
                        }
                        catch (Exception ex)
                        {
                            // A failed open marks the file as missing in the cache, so later
                            // snapshots skip the clip instead of retrying every call.
                            AppLogger.LogWarning($"Failed to open audio source '{desc.FilePath}': {ex.Message}", nameof(AudioMixerEngine));
                            _fileExistenceCache[desc.FilePath] = false;
                        }
                    }
                }
            }

            // During playback, a seek happens only when the playhead leaves the range from head
            // minus 0.45 to head plus 0.8. With the head at 20.0, a playhead of 19.5 seeks and a
            // playhead of 20.5 does not.
            bool needsSeek = false;
            lock (_lock)
            {
                if (_isTimelinePlaying
                    && (newPlayheadSeconds < _audioDecoderHeadSeconds - 0.45 || newPlayheadSeconds > _audioDecoderHeadSeconds + 0.8))
                {
                    needsSeek = true;
                }
                else if (!_isTimelinePlaying)
                {
                    // While paused, all positions follow the playhead directly, so the next Play
                    // starts from here without a seek in this method.
                    _playhead = newPlayheadSeconds;
                    _cachedPlaybackPositionSeconds = newPlayheadSeconds;
                    _audioDecoderHeadSeconds = newPlayheadSeconds;
                }
            }

            if (needsSeek)
            {
                Seek(newPlayheadSeconds);
            }
        }

        /// <summary>
        /// Repositions all sources to the given timeline position, flushes buffered audio
        /// and pre-fills a short block of audio at the new position.
        /// </summary>
        public void Seek(double playheadSeconds)
        {
            // Negative positions are clamped to the timeline start.
            if (playheadSeconds < 0) playheadSeconds = 0;

            EnsureNativeEngine();
            // Suppresses DecoderLoop's drift resync for the duration of the seek; the finally
            // block clears the flag even if a step throws.
            _isSeeking = true;
            try
            {
                lock (_lock)
                {
                    // All three positions move together, so the clock, the decoder and the fill
                    // target agree.
                    _playhead = playheadSeconds;
                    _audioDecoderHeadSeconds = playheadSeconds;
                    _cachedPlaybackPositionSeconds = playheadSeconds;
                }

                // Audio queued for the old position is dropped before anything new is decoded.
                lock (_readLock)
                {
                    _circularBuffer.Clear();
                }

                // Restarting both counters makes the clock read exactly playheadSeconds.
                Interlocked.Exchange(ref _totalFramesPlayed, 0L);
                Volatile.Write(ref _baseMediaTimeTicks, 0L);

                // The device is stopped here. Play or DecoderLoop starts it again once at least
                // 4410 samples are queued.
                _isPlaying = false;
                try
                {
                    _waveOut?.Stop();
                }
                catch { }

                lock (_lock)
                {
                    // Without an available engine, sources keep their positions and only the
                    // preroll is attempted.
                    if (_nativeEngine != null && _nativeEngine.IsAvailable)
                    {
                        foreach (var kvp in _sourceIds)
                        {
                            if (!_sourceDescriptors.TryGetValue(kvp.Key, out var desc))
                                continue;

                            double sourceOffset = desc.GetSourceOffset(TimeSpan.FromSeconds(playheadSeconds)).TotalSeconds;
                            if (sourceOffset < 0) sourceOffset = 0;

                            // A failure to seek one source is ignored, so the remaining sources
                            // are still positioned.
                            try { _nativeEngine.SeekSource(kvp.Value, sourceOffset); } catch { }
                        }

                        // Effect and stretcher history from the old position is cleared so that it
                        // does not bleed into the new audio.
                        foreach (var processor in _sourceDspProcessors.Values)
                        {
                            processor.Reset();
                        }
                        foreach (var stretcher in _stretchers.Values)
                        {
                            stretcher.Reset();
                        }
                    }
                }

                // Fills the queue with 50 ms at the new position, so playback can begin without
                // waiting for DecoderLoop.
                MaterializePreroll(playheadSeconds);
            }
            finally
            {
                _isSeeking = false;
            }
        }

        /// <summary>
        /// Decodes a short block of mixed audio at the playhead so playback can start immediately.
        /// </summary>
        private void MaterializePreroll(double playheadSeconds)
        {
            // Runs entirely under _lock, with the queue lock nested inside it. With no engine or
            // no sources, the queue stays as Seek left it.
            lock (_lock)
            {
                if (_nativeEngine == null || !_nativeEngine.IsAvailable || _sourceIds.Count == 0)
                    return;

                int blockSize = ScrubMaterializationSize;
                // Both buffers are allocated per call, so mixBuffer starts at zero.
                var readBuffer = new float[blockSize];
                var mixBuffer = new float[blockSize];

                foreach (var kvp in _sourceIds)
                {
                    if (!_sourceDescriptors.TryGetValue(kvp.Key, out var desc))
                        continue;

                    double clipStart = desc.StartTime.TotalSeconds;
                    double clipEnd = desc.EndTime.TotalSeconds;
                    // Allows 50 ms around clip bounds; for a clip spanning 5.0 to 8.0, a playhead
                    // of 4.96 is mixed and one of 4.9 is not.
                    if (playheadSeconds < clipStart - 0.05 || playheadSeconds > clipEnd + 0.05) continue;

                    // Reading advances the source, so the decoder continues from where the preroll
                    // stopped.
                    int read = _nativeEngine.ReadSource(kvp.Value, readBuffer, blockSize);
                    if (read <= 0) continue;

                    float vol = desc.Volume;
                    float pan = desc.Pan;

                    // j steps over stereo pairs, and j / 2 is the frame index; for example, j =
                    // 882 is frame 441, which lies 0.01 s after the playhead.
                    for (int j = 0; j < read; j += 2)
                    {
                        double sampleTime = playheadSeconds + (j / 2.0 / SampleRate);
                        float gain = vol * (float)FadeEvaluation.CalculateAudioGain(sampleTime, clipStart, clipEnd, desc.FadeState);

                        // Pan gains are 1 - pan for the left channel and 1 + pan for the right,
                        // each clamped to 0..1. Pan 0.5 gives left 0.5 and right 1, and pan -1
                        // gives left 1 and right 0.
                        mixBuffer[j] += readBuffer[j] * ((float)Math.Clamp(1.0 - pan, 0.0, 1.0) * gain);
                        if (j + 1 < read)
                        {
                            mixBuffer[j + 1] += readBuffer[j + 1] * ((float)Math.Clamp(1.0 + pan, 0.0, 1.0) * gain);
                        }
                    }
                }

                // Mono folding and normalization apply to the whole block, including any silent
                // tail.
                ApplyNormalization(mixBuffer, blockSize);

                lock (_readLock)
                {
                    // The queue is cleared again so that only the preroll block is queued.
                    _circularBuffer.Clear();
                    for (int i = 0; i < blockSize; i++)
                    {
                        _circularBuffer.Enqueue(mixBuffer[i]);
                    }
                }

                // The head moves past the preroll by 4410 / 88200 = 0.05 s; for example, a
                // playhead of 10.0 leaves the head at 10.05.
                _audioDecoderHeadSeconds = playheadSeconds + blockSize / (double)(SampleRate * Channels);
            }
        }

        /// <summary>Play audio clips.</summary>
        public void Play()
        {
            // Play depends on sources that an earlier UpdateSnapshot opened; it does not open any
            // itself.
            SelectOutputDeviceIfNeeded();
            bool needsPreload;
            lock (_lock)
            {
                _isTimelinePlaying = true;
                // The flag is set from open sources alone. With none open, the device is not
                // started and DecoderLoop stays idle.
                _hasActiveAudioClips = _sourceIds.Count > 0;
            }

            lock (_readLock)
            {
                // Less than 50 ms queued forces a seek, which reloads the preroll at the current
                // playhead.
                needsPreload = _circularBuffer.Count < ScrubMaterializationSize;
            }

            if (needsPreload && _hasActiveAudioClips)
            {
                double playhead;
                lock (_lock)
                {
                    playhead = _playhead;
                }
                // Force a seek to pre-load the circular decoder buffer
                Seek(playhead);

                // The check is repeated after the seek. If no source overlaps the playhead, the
                // preroll queues nothing and the device is not started here.
                lock (_readLock)
                {
                    needsPreload = _circularBuffer.Count < ScrubMaterializationSize;
                }
            }

            // The device starts only with a full preroll; start errors are swallowed, and the
            // flags stay set.
            if (!needsPreload && _hasActiveAudioClips)
            {
                _isPlaying = true;
                try
                {
                    _waveOut?.Play();
                }
                catch { }
            }
        }

        public bool IsScrubbing => _isScrubbing;

        /// <summary>Starts continuous audio scrub decoding.</summary>
        public void StartScrub()
        {
            // Scrubbing uses the same device as playback, and it is started even while the
            // timeline is paused.
            SelectOutputDeviceIfNeeded();
            
            lock (_lock)
            {
                // This flag makes Read serve queued scrub audio instead of silence.
                _isScrubbing = true;
            }

            try
            {
                if (_waveOut != null && _waveOut.PlaybackState != PlaybackState.Playing)
                {
                    _waveOut.Play();
                }
            }
            catch { }
        }

        /// <summary>Stops continuous audio scrub decoding.</summary>
        public void EndScrub()
        {
            // Clearing the flag and the queue makes Read output silence immediately.
            lock (_lock)
            {
                _isScrubbing = false;
            }
            lock (_readLock)
            {
                _circularBuffer.Clear();
            }

            try
            {
                // The device is stopped only if the timeline is not playing, so ending a scrub
                // during playback leaves output running.
                if (!_isTimelinePlaying)
                {
                    _waveOut?.Stop();
                }
            }
            catch { }
        }

        /// <summary>
        /// Scrubs audio directly from the active clips at the specified playhead time, bypassing the background
        /// read-ahead cache for responsive playhead seek-preview.
        /// </summary>
        public void ScrubAudio(double playheadSeconds, bool isFastSeeking)
        {
            // Negative positions are clamped to the timeline start.
            if (playheadSeconds < 0) playheadSeconds = 0;

            // During fast motion, no audio is decoded at all; clearing the queue keeps a stale
            // block from playing.
            if (isFastSeeking)
            {
                // Fast scrubbing is in motion. Clear any queued chunks so no audible stale block playback occurs.
                lock (_readLock)
                {
                    _circularBuffer.Clear();
                }
                return;
            }

            // The first scrub call opens and starts the device.
            if (!_isScrubbing)
            {
                StartScrub();
            }

            EnsureNativeEngine();

            // Without a native engine there is nothing to decode, and the queue is left untouched.
            if (_nativeEngine == null || !_nativeEngine.IsAvailable) return;

            // 3968 samples are 1984 frames, or about 45 ms at 44.1 kHz.
            const int innerScrubBufferSize = 3968; // ~45ms direct buffer
            // Only the part used this call is zeroed, because the loop below sums sources into it.
            Array.Clear(_scrubProcBuffer, 0, innerScrubBufferSize);
            bool retrieved = false;

            // Source reads and the effect-processor map are both accessed under _lock.
            lock (_lock)
            {
                if (_sourceIds.Count == 0)
                {
                    // No active clips; output silence but keep buffer empty
                    lock (_readLock)
                    {
                        _circularBuffer.Clear();
                    }
                    return;
                }

                // Every open source whose clip covers the playhead is mixed into one buffer.
                foreach (var kvp in _sourceIds)
                {
                    if (!_sourceDescriptors.TryGetValue(kvp.Key, out var desc))
                        continue;

                    double clipStart = desc.StartTime.TotalSeconds;
                    double clipEnd = desc.EndTime.TotalSeconds;

                    // Only scrub if playhead is inside active clip boundaries
                    if (playheadSeconds < clipStart - 0.02 || playheadSeconds >= clipEnd) continue;

                    // Calculate absolute source media position for the clip
                    double sourceOffset = desc.GetSourceOffset(TimeSpan.FromSeconds(playheadSeconds)).TotalSeconds;
                    if (sourceOffset < 0) sourceOffset = 0;

                    try
                    {
                        // Seeking before each read makes the block start exactly at the scrub
                        // position, wherever the last read left the source.
                        _nativeEngine.SeekSource(kvp.Value, sourceOffset);
                        int read = _nativeEngine.ReadSource(kvp.Value, _scrubReadBuffer, innerScrubBufferSize);
                        if (read <= 0) continue;

                        // Set as soon as any source returns samples, even if later sources fail.
                        retrieved = true;
                        float vol = desc.Volume;
                        float pan = desc.Pan;

                        for (int j = 0; j < read; j += 2)
                        {
                            // Compute local playhead time for this stereo sample pair
                            double globalSampleTime = playheadSeconds + (j / 2.0 / SampleRate);
                            float fadeGain = (float)FadeEvaluation.CalculateAudioGain(globalSampleTime, clipStart, clipEnd, desc.FadeState);
                            float combinedVol = vol * fadeGain;

                            float leftGain = (float)Math.Clamp(1.0 - pan, 0.0, 1.0) * combinedVol;
                            float rightGain = (float)Math.Clamp(1.0 + pan, 0.0, 1.0) * combinedVol;

                            // Sum the panned samples into the mix buffer
                            _scrubProcBuffer[j] += _scrubReadBuffer[j] * leftGain;
                            // Guards against an odd sample count so that the right-channel write
                            // stays within what was read.
                            if (j + 1 < read)
                            {
                                _scrubProcBuffer[j + 1] += _scrubReadBuffer[j + 1] * rightGain;
                            }
                        }

                        // Apply DSP clip effects
                        if (desc.AudioEffects != null && desc.AudioEffects.Count > 0)
                        {
                            // Processors are shared with DecoderLoop by clip id and created here
                            // on first use.
                            if (!_sourceDspProcessors.TryGetValue(desc.ClipId, out var proc))
                            {
                                proc = new ClipDspProcessor(SampleRate);
                                _sourceDspProcessors[desc.ClipId] = proc;
                            }
                            proc.Process(_scrubProcBuffer, read, desc.AudioEffects);
                        }
                    }
                    catch { }
                }
            }

            // When no source produced audio, the queue is emptied so the device plays silence
            // rather than old scrub audio.
            if (!retrieved)
            {
                lock (_readLock)
                {
                    _circularBuffer.Clear();
                }
                return;
            }

            // Apply a short fade in/out window to prevent crackles (clicks and pops)
            int totalSamples = innerScrubBufferSize;
            // 3968 samples give 1984 stereo pairs to ramp over.
            int pairs = totalSamples / 2;
            const int fadeRampPairs = 64; // ~1.45ms ramp at 44.1kHz
            // The ramp-in gain is i / 64: pair 0 is silent, pair 32 is at 0.5 and pair 63 is at
            // 63/64.
            for (int i = 0; i < fadeRampPairs && i < pairs; i++)
            {
                float fadeIn = (float)i / fadeRampPairs;
                _scrubProcBuffer[i * 2] *= fadeIn;
                _scrubProcBuffer[i * 2 + 1] *= fadeIn;
            }
            for (int i = Math.Max(0, pairs - fadeRampPairs); i < pairs; i++)
            {
                // The ramp-out gain reaches zero on the last pair; pair 1983 gives 0, and pair
                // 1920 gives 63/64.
                float fadeOut = ((pairs - 1) - i) / (float)fadeRampPairs;
                _scrubProcBuffer[i * 2] *= fadeOut;
                _scrubProcBuffer[i * 2 + 1] *= fadeOut;
            }

            // Apply Loudness Normalization
            ApplyNormalization(_scrubProcBuffer, innerScrubBufferSize);

            // Feed audio level meter for real-time visual metering
            AudioLevelMeter.Instance.Publish(_scrubProcBuffer, innerScrubBufferSize);

            // The cap is 88200 * 60 / 1000 = 5292 samples. Old samples are dropped first, so after
            // appending 3968 the queue holds at most 9260 samples, about 105 ms.
            lock (_readLock)
            {
                // Trim buffered scrub audio before enqueueing (max 60ms)
                while (_circularBuffer.Count > SampleRate * Channels * 60 / 1000)
                {
                    _circularBuffer.Dequeue();
                }

                for (int i = 0; i < innerScrubBufferSize; i++)
                {
                    _circularBuffer.Enqueue(_scrubProcBuffer[i]);
                }
            }
        }

        /// <summary>Pause playback.</summary>
        public void Pause()
        {
            // The flags change under _lock so that property readers see playback end as a whole.
            lock (_lock)
            {
                _isTimelinePlaying = false;
                _isPlaying = false;
                _isScrubbing = false;
            }
            // Device stop errors are ignored; the flags already make Read output silence.
            try
            {
                _waveOut?.Stop();
            }
            catch { }
            // The queue is emptied, so the next Play finds less than 50 ms queued and seeks to
            // _playhead.
            lock (_readLock)
            {
                _circularBuffer.Clear();
            }
            // The clock falls back to its cached base until playback resumes.
            Interlocked.Exchange(ref _totalFramesPlayed, 0L);
            Volatile.Write(ref _baseMediaTimeTicks, 0L);
        }

        /// <summary>Stop playback and reset time to zero.</summary>
        public void Stop()
        {
            // These are volatile flags written without _lock; Read and DecoderLoop see them on
            // their next check.
            _isTimelinePlaying = false;
            _isPlaying = false;
            _isScrubbing = false;
            try
            {
                _waveOut?.Stop();
            }
            catch { }

            // All positions return to the timeline start.
            lock (_lock)
            {
                _audioDecoderHeadSeconds = 0.0;
                _playhead = 0.0;
                _cachedPlaybackPositionSeconds = 0.0;
            }

            // All sources are removed, so UpdateSnapshot must run again before Play has anything
            // to mix.
            StopSources();
            lock (_readLock)
            {
                _circularBuffer.Clear();
            }
            Interlocked.Exchange(ref _totalFramesPlayed, 0L);
            Volatile.Write(ref _baseMediaTimeTicks, 0L);
        }

        #endregion

        #region Monitor Mode & Loudness Normalization Methods

        public void SetMonitorMode(Models.AudioMonitorMode mode)
        {
            // Takes effect on the next buffer passed through ApplyNormalization.
            _isMonoMode = (mode == Models.AudioMonitorMode.Mono);
        }

        public void SetNormalizeTargetDb(double targetDb)
        {
            // The stored target decides in ApplyNormalization whether normalization runs at all.
            _normalizeTargetDb = (float)targetDb;
            // A target of zero or below disables normalization and resets the applied gain to
            // unity; _normalizeGain keeps its last value.
            if (targetDb <= 0.0)
            {
                _smoothedGain = 1.0f;
            }
            else
            {
                // Converts decibels to linear amplitude; for example, 6 dB gives about 1.995.
                _normalizeGain = (float)Math.Pow(10.0, targetDb / 20.0);
            }
        }

        /// <summary>
        /// Called on every mixed block before it is queued, from the decoder thread and from the
        /// callers of Seek and ScrubAudio.
        /// </summary>
        private void ApplyNormalization(float[] buffer, int count)
        {
            // Monitor Mode: Mono downmix
            if (_isMonoMode)
            {
                // The bound count - 1 stops before a lone trailing sample, so buffer[i + 1] stays
                // in range.
                for (int i = 0; i < count - 1; i += 2)
                {
                    // For example, L 0.8 and R 0.2 average to 0.5, and scaling by 0.7071 gives
                    // about 0.354 on both channels.
                    float mono = (buffer[i] + buffer[i + 1]) * 0.5f * 0.7071f;
                    buffer[i] = mono;
                    buffer[i + 1] = mono;
                }
            }

            // Loudness Normalization
            if (_normalizeTargetDb <= 0f)
            {
                return;
            }

            // Absolute peak of this block only.
            float maxSample = 0;
            for (int i = 0; i < count; i++)
            {
                float val = Math.Abs(buffer[i]);
                if (val > maxSample) maxSample = val;
            }

            // Smoothly track peak using exponential leak to handle peaks gracefully
            if (maxSample > _runningPeak)
            {
                // A louder block sets the tracker at once; otherwise it leaks toward the block
                // peak, so a silent block takes 1.0 down to 0.9995.
                _runningPeak = maxSample;
            }
            else
            {
                _runningPeak = (_runningPeak * 0.9995f) + (maxSample * 0.0005f);
            }

            // A near-silent tracker means there is nothing to normalize, and unity gain avoids
            // boosting noise.
            if (_runningPeak > 0.0001f)
            {
                // For example, a 6 dB target gives a gain of 1.995; dividing by a peak of 0.25
                // gives 7.98, which the cap holds at 4. One smoothing step from 1 then reaches
                // 1.15.
                float targetGain = _normalizeGain / _runningPeak;
                targetGain = Math.Min(targetGain, 4.0f); // 12dB max gain safety
                
                // Smooth gain transitions to prevent clicks
                _smoothedGain += (targetGain - _smoothedGain) * 0.05f;
            }
            else
            {
                _smoothedGain = 1.0f;
            }

            // The whole block is scaled by one gain value, and the smoothing spreads changes
            // across blocks.
            for (int i = 0; i < count; i++)
            {
                buffer[i] *= _smoothedGain;
            }
        }

        #endregion

        #region Native Engine Integration Methods

        /// <summary>
        /// Lazy re-initialization guard.
        /// Avoids holding a dead engine after a device-lost or init failure.
        /// </summary>
        private void EnsureNativeEngine()
        {
            // The fast path reads without the lock; a disposed or failed engine falls through to a
            // rebuild.
            if (_nativeEngine != null && _nativeEngine.IsAvailable)
                return;

            // After one failed construction, no further attempts are made.
            if (_nativeEngineUnavailable)
                return;

            lock (_lock)
            {
                // The dead engine is disposed before being replaced, so its resources are
                // released.
                _nativeEngine?.Dispose();
                _nativeEngine = null;

                try
                {
                    _nativeEngine = new NativeAudioEngine(SampleRate, Channels);
                }
                catch (Exception ex)
                {
                    _nativeEngine = null;
                    _nativeEngineUnavailable = true;
                    AppLogger.LogWarning(
                        $"Native audio engine unavailable: {ex.GetType().Name}: {ex.Message}. " +
                        "Multi-track audio will be disabled for the current run.",
                        nameof(AudioMixerEngine));
                    return;
                }


                // Source ids belonged to the old engine, so the maps are emptied and the next
                // snapshot reopens every clip.
                _sourceIds.Clear();
                _sourceDescriptors.Clear();
                _sourceDspProcessors.Clear();
            }
        }

        /// <summary>
        /// Removal failures are ignored; the three maps are cleared whether or not the engine is
        /// still available.
        /// </summary>
        private void StopSources()
        {
            lock (_lock)
            {
                if (_nativeEngine != null && _nativeEngine.IsAvailable)
                {
                    foreach (var engineSourceId in _sourceIds.Values)
                    {
                        try { _nativeEngine.RemoveSource(engineSourceId); } catch { }
                    }
                }
                _sourceIds.Clear();
                _sourceDescriptors.Clear();
                _sourceDspProcessors.Clear();
            }
        }

        /// <summary>
        /// Background decoder loop: keeps the circular buffer filled up to 350ms ahead of the playhead,
        /// mixing every source that overlaps the decoder head.
        /// </summary>
        private void DecoderLoop()
        {
            // Allocated once for the thread's lifetime. The resample buffer holds up to eight
            // chunks of source samples, for example 4096 frames at rate 2 need 16384 samples.
            var sourceBuffer = new float[8192];
            var mixBuffer = new float[8192];
            var resampleBuffer = new float[65536];

            // The loop runs until Dispose sets _isClosing; each pass mixes one chunk or sleeps
            // briefly.
            while (!_isClosing)
            {
                // While paused, or with no active clips, the loop polls every 5 ms.
                if (!_isTimelinePlaying || !_hasActiveAudioClips)
                {
                    Thread.Sleep(5);
                    continue;
                }

                double playhead;
                lock (_lock)
                {
                    playhead = _playhead;
                }

                // The fill target is 350 ms ahead; with the playhead at 10.0, a head of 10.4 waits
                // and a head of 10.2 decodes.
                double fillTarget = playhead + 0.35;
                if (_audioDecoderHeadSeconds >= fillTarget && _hasActiveAudioClips)
                {
                    Thread.Sleep(5);
                    continue;
                }

                // Resynchronize when the decoder head drifted too far from the playhead
                if (!_isSeeking
                    && (_audioDecoderHeadSeconds < playhead - 0.45 || _audioDecoderHeadSeconds > playhead + 1.5))
                {
                    // A resync happens when the head leaves the range from playhead minus 0.45 to
                    // playhead plus 1.5. For example, with the playhead at 10.0, a head of 9.5 or
                    // 11.6 snaps back to 10.0.
                    _audioDecoderHeadSeconds = playhead;

                    lock (_readLock)
                    {
                        _circularBuffer.Clear();
                    }

                    lock (_lock)
                    {
                        // The clock base moves with the head, and every source is repositioned for
                        // the playhead.
                        _cachedPlaybackPositionSeconds = playhead;
                        if (_nativeEngine != null && _nativeEngine.IsAvailable)
                        {
                            foreach (var kvp in _sourceIds)
                            {
                                if (!_sourceDescriptors.TryGetValue(kvp.Key, out var desc))
                                    continue;

                                double sourceOffset = desc.GetSourceOffset(TimeSpan.FromSeconds(playhead)).TotalSeconds;
                                if (sourceOffset < 0) sourceOffset = 0;

                                try { _nativeEngine.SeekSource(kvp.Value, sourceOffset); } catch { }
                                // Stretchers hold audio from the old position, so they are reset
                                // along with the seek.
                                if (_stretchers.TryGetValue(kvp.Value, out var stretcher)) stretcher.Reset();
                            }
                        }
                    }

                    // Clock counters restart, so the position reads the new playhead until the
                    // device plays more samples.
                    Interlocked.Exchange(ref _totalFramesPlayed, 0L);
                    Volatile.Write(ref _baseMediaTimeTicks, 0L);
                }

                if (!_hasActiveAudioClips)
                {
                    Thread.Sleep(5);
                    continue;
                }

                // The engine reference is captured under _lock and used for the whole chunk.
                NativeAudioEngine? engine = null;
                _cachedActiveAudioSources.Clear();

                lock (_lock)
                {
                    // With no open sources there is nothing to mix, so the loop retries after 1
                    // ms.
                    if (_sourceIds.Count == 0)
                    {
                        Thread.Sleep(1);
                        continue;
                    }

                    // Mixing below uses this captured reference rather than the field, so a
                    // rebuild during the chunk does not switch engines midway.
                    engine = _nativeEngine;
                    if (engine != null && engine.IsAvailable)
                    {
                        foreach (var kvp in _sourceIds)
                        {
                            if (!_sourceDescriptors.TryGetValue(kvp.Key, out var desc))
                                continue;

                            double clipStart = desc.StartTime.TotalSeconds;
                            double clipEnd = desc.EndTime.TotalSeconds;
                            // A source joins the chunk in which its clip starts (it is placed at its
                            // start below) and stays 50 ms past its end. Fade evaluation then
                            // decides how loud it is.
                            if (_audioDecoderHeadSeconds < clipStart - 4096.0 / SampleRate * (PlaybackSpeed > 0d ? PlaybackSpeed : 1d) || _audioDecoderHeadSeconds > clipEnd + 0.05) continue;
                            // Sources at end of file are left out and contribute silence.
                            if (engine.IsSourceEof(kvp.Value)) continue;

                            _cachedActiveAudioSources.Add((kvp.Value, desc));
                        }
                    }
                }

                // With no source under the head the chunk below is silence; it still moves the
                // head, so a clip that starts after it joins in its own chunk.
                if (engine == null || !engine.IsAvailable)
                {
                    // Without an available engine, no chunk is produced and the head does not
                    // move.
                    Thread.Sleep(1);
                    continue;
                }

                // 8192 samples are 4096 frames, or about 92.9 ms of device time.
                const int chunkSize = 8192;
                Array.Clear(mixBuffer, 0, chunkSize);

                for (int s = 0; s < _cachedActiveAudioSources.Count; s++)
                {
                    var (nativeSourceId, desc) = _cachedActiveAudioSources[s];
                    double clipStart = desc.StartTime.TotalSeconds;
                    double clipEnd = desc.EndTime.TotalSeconds;

                    if (engine.IsSourceEof(nativeSourceId)) continue;

                    // This speed only scales the timeline position of each frame; the rate below
                    // also includes the clip speed.
                    double speed = PlaybackSpeed > 0d ? PlaybackSpeed : 1d;
                    // A clip's own speed is time-stretched, keeping its pitch as the export does;
                    // only the playback speed is left to the resampling below.
                    WsolaTimeStretcher? stretcher = null;
                    // A stretcher is created when the clip speed differs from 1 by at least 0.005.
                    // It is made lazily under _lock and kept per native source.
                    if (Math.Abs(desc.Speed - 1.0) >= 0.005)
                    {
                        lock (_lock)
                        {
                            if (!_stretchers.TryGetValue(nativeSourceId, out stretcher))
                                _stretchers[nativeSourceId] = stretcher = new WsolaTimeStretcher();
                        }
                    }
                    // Reads go straight from the source, or through the stretcher, which pulls raw
                    // samples and applies the clip speed.
                    Func<float[], int, int> readSource = stretcher == null
                        ? (buffer, count) => engine.ReadSource(nativeSourceId, buffer, count)
                        : (buffer, count) => stretcher.Process((b, n) => engine.ReadSource(nativeSourceId, b, n), buffer, count, desc.Speed);
                    // With a stretcher, only the playback speed is resampled; without one, clip
                    // speed and playback speed multiply. The floor of 0.05 keeps the division
                    // below bounded.
                    double rate = Math.Max(0.05, (stretcher == null ? desc.Speed : 1d) * speed);
                    // 4096 frames fill one chunk.
                    int framesWanted = chunkSize / 2;
                    int produced;
                    // A clip that starts inside this chunk is read into the frames from its start on.
                    int lead = clipStart > _audioDecoderHeadSeconds ? Math.Min(framesWanted, (int)Math.Round((clipStart - _audioDecoderHeadSeconds) / speed * SampleRate)) : 0;
                    // Lead frames stay silent for a clip that starts inside the chunk. For
                    // example, with the head at 10.0, a clip start of 10.05 and speed 1, lead is
                    // 2205 frames and 1891 frames are read.
                    framesWanted -= lead;
                    if (framesWanted <= 0) continue;

                    // A rate within 0.005 of 1 is read directly without resampling.
                    if (Math.Abs(rate - 1.0) < 0.005)
                    {
                        produced = readSource(sourceBuffer, framesWanted * 2);
                    }
                    else
                    {
                        // Linear-interpolation resampling to apply the playback rate
                        int samplesToRead = Math.Min((int)Math.Ceiling(framesWanted * rate) * 2, resampleBuffer.Length);
                        // The number of samples read depends on what the source returns; a read of
                        // zero or less drops this source for the chunk.
                        int read = readSource(resampleBuffer, samplesToRead);
                        if (read <= 0) continue;

                        // Output frames are limited by the source frames available; at rate 1.5
                        // with all 6144 frames read, 6144 / 1.5 gives the full 4096.
                        int framesRead = read / 2;
                        int framesOut = Math.Min(framesWanted, (int)(framesRead / rate));
                        for (int frame = 0; frame < framesOut; frame++)
                        {
                            // Each output frame samples the source at frame * rate; frame 3 at
                            // rate 1.5 lands on 4.5, which averages source frames 4 and 5.
                            double sourcePos = frame * rate;
                            int sourceFrame = (int)sourcePos;
                            float frac = (float)(sourcePos - sourceFrame);
                            int current = sourceFrame * 2;
                            // next is clamped to the last frame read, so interpolation never reads
                            // past the data returned.
                            int next = Math.Min((sourceFrame + 1) * 2, Math.Max(0, (framesRead - 1) * 2));

                            sourceBuffer[frame * 2] = resampleBuffer[current] * (1f - frac) + resampleBuffer[next] * frac;
                            sourceBuffer[frame * 2 + 1] = resampleBuffer[current + 1] * (1f - frac) + resampleBuffer[next + 1] * frac;
                        }

                        // A short read leaves zeros after the last output frame.
                        if (framesOut < framesWanted)
                        {
                            Array.Clear(sourceBuffer, framesOut * 2, (framesWanted - framesOut) * 2);
                        }
                        produced = framesOut * 2;
                    }

                    // A source that produced nothing adds nothing to the mix.
                    if (produced <= 0) continue;

                    // Apply DSP clip effects
                    if (desc.AudioEffects != null && desc.AudioEffects.Count > 0)
                    {
                        // The processor for this clip is fetched or created under _lock, because
                        // ScrubAudio uses the same map.
                        ClipDspProcessor? proc;
                        lock (_lock)
                        {
                            if (!_sourceDspProcessors.TryGetValue(desc.ClipId, out proc))
                            {
                                proc = new ClipDspProcessor(SampleRate);
                                _sourceDspProcessors[desc.ClipId] = proc;
                            }
                        }
                        // Effects run on this source alone, before volume, fade and pan are
                        // applied.
                        proc.Process(sourceBuffer, produced, desc.AudioEffects);
                    }

                    float vol = desc.Volume;
                    float pan = desc.Pan;

                    for (int j = 0; j < produced; j += 2)
                    {
                        // Timeline time of each frame, counting the lead frames and scaling by
                        // playback speed, which is what fade evaluation expects.
                        double sampleTime = _audioDecoderHeadSeconds + (j / 2.0 + lead) / SampleRate * speed;
                        float gain = vol * (float)FadeEvaluation.CalculateAudioGain(sampleTime, clipStart, clipEnd, desc.FadeState);

                        // Writes start after the lead frames. framesWanted was reduced by lead, so
                        // a read of at most framesWanted frames ends within the chunk.
                        mixBuffer[j + lead * 2] += sourceBuffer[j] * ((float)Math.Clamp(1.0 - pan, 0.0, 1.0) * gain);
                        if (j + 1 < produced)
                        {
                            mixBuffer[j + lead * 2 + 1] += sourceBuffer[j + 1] * ((float)Math.Clamp(1.0 + pan, 0.0, 1.0) * gain);
                        }
                    }
                }

                int enqueued = 0;
                // The whole chunk, including silent parts, goes through mono folding,
                // normalization and the level meter.
                ApplyNormalization(mixBuffer, chunkSize);
                AudioLevelMeter.Instance.Publish(mixBuffer, chunkSize);

                lock (_readLock)
                {
                    // The queue has no cap here; the 350 ms fill target is what limits it.
                    for (int i = 0; i < chunkSize; i++)
                    {
                        _circularBuffer.Enqueue(mixBuffer[i]);
                    }
                    enqueued = chunkSize;
                }

                double headSpeed = PlaybackSpeed > 0d ? PlaybackSpeed : 1d;
                // The head advances by 8192 / 88200, about 0.0929 s, times speed; at speed 2 that
                // is about 0.186 timeline seconds per chunk.
                _audioDecoderHeadSeconds += enqueued / (double)(SampleRate * Channels) * headSpeed;

                // Start the output device once enough audio is buffered
                if (_hasActiveAudioClips && !_isPlaying)
                {
                    bool ready;
                    lock (_readLock)
                    {
                        // After a seek stops the device, it starts again here once 50 ms is
                        // queued.
                        ready = _circularBuffer.Count >= ScrubMaterializationSize;
                    }

                    if (ready)
                    {
                        // The flag is set before Play is called, so a failed start is swallowed
                        // while the flag stays set.
                        _isPlaying = true;
                        try
                        {
                            if (_waveOut != null && _waveOut.PlaybackState != PlaybackState.Playing)
                            {
                                _waveOut.Play();
                            }
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>Thread-safe WASAPI circular buffer read pass-through.</summary>
        public int Read(Span<float> buffer)
        {
            // Called by the output device on its own thread; it takes only _readLock, so it never
            // waits on work done under _lock.
            lock (_readLock)
            {
                // When neither playing nor scrubbing, the device gets silence and the queue is
                // left untouched.
                if (!_isTimelinePlaying && !_isScrubbing)
                {
                    // Write absolute digital silence to the soundcard when loop is halted:
                    for (int i = 0; i < buffer.Length; i++)
                    {
                        buffer[i] = 0f;
                    }
                    return buffer.Length;
                }

                int readCount = 0;
                // Dequeues as many samples as are queued, up to the buffer length.
                for (int i = 0; i < buffer.Length && _circularBuffer.Count > 0; i++)
                {
                    buffer[i] = _circularBuffer.Dequeue();
                    readCount++;
                }

                // Pad remaining buffer with silence to maintain linear clock speed
                for (int i = readCount; i < buffer.Length; i++)
                {
                    buffer[i] = 0f;
                }

                // The clock counts the whole buffer, including silent padding, and only during
                // timeline playback, not during scrubbing.
                if (_isTimelinePlaying)
                {
                    Interlocked.Add(ref _totalFramesPlayed, buffer.Length);
                }
                // The full length is always returned, so the device never sees the stream end.
                return buffer.Length;
            }
        }

        #endregion

        /// <summary>Start the background audio decoder thread.</summary>
        public void StartBackgroundThread()
        {
            // A second call does nothing; the thread is created once per instance.
            if (_decoderThread != null)
                return;

            // A background thread does not keep the process alive at exit; its raised priority
            // helps keep the queue filled ahead of the device.
            _decoderThread = new Thread(DecoderLoop)
            {
                IsBackground = true,
                Name = "RenvoTro-AudioDecoderThread",
                Priority = ThreadPriority.AboveNormal // High priority for audio buffer decoding
            };
            _decoderThread.Start();
        }

        public void Dispose()
        {
            // The flags drop first, so DecoderLoop exits on its next check and Read returns
            // silence.
            _isClosing = true;
            _isTimelinePlaying = false;
            _hasActiveAudioClips = false;
            _isScrubbing = false;
            (_waveOut as IDisposable)?.Dispose();
            // Sources are removed through the engine before the engine itself is disposed under
            // _lock.
            StopSources();

            lock (_lock)
            {
                // The engine is cleared under _lock, so code that captured it earlier under the
                // lock finishes with the old reference.
                _nativeEngine?.Dispose();
                _nativeEngine = null;
            }
        }

        /// <summary>Auto-recover the output device on playback stop (e.g., headphones disconnect).</summary>
        private void OnDeviceRecoveryTaskCompleted(Task task)
        {
            // Runs on the thread pool; the device is reopened only while playback is still wanted
            // and the mixer is not closing.
            if (_isTimelinePlaying && !_isClosing)
            {
                lock (_lock)
                {
                    // Disposal errors from a broken device are swallowed, and _waveOut is cleared
                    // so SelectOutputDeviceIfNeeded opens a new one.
                    try {
                        (_waveOut as IDisposable)?.Dispose();
                    } catch {
                    }
                    _waveOut = null;

                    // If reopening fails, _needsPlaybackInit stays true and _waveOut stays null; a
                    // later UpdateSnapshot, Play or StartScrub tries again.
                    SelectOutputDeviceIfNeeded();
                    // Output restarts only if it was running, and the queued audio resumes where
                    // it left off.
                    if (_waveOut != null && _isPlaying)
                    {
                        try
                        {
                            _waveOut.Play();
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }
    }
}
