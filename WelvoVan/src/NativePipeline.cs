/*
 * Composites timeline layers into BGRA surfaces on a dedicated background thread, ahead of a
 * playhead target, and hands them to a polling consumer through a bounded surface pipe. Callers
 * first Start the pipeline, then move the target with SubmitTarget, SubmitSeek, NotifyScrubEnd or
 * RequestVisualRefresh. Each call stores playheadTarget, may raise the seekPending, scrubbing or
 * visualRefreshPending flags, and sets a wake event. The producer wakes, takes those flags to
 * decide whether to seek the compositor and clear the pipe, then walks frame-grid indices from
 * fillIndex, composing each point until the pipe is full or a look-ahead limit is passed.
 * Consumers pull with TryPullFrame and return each surface through ReleaseFrame; Stop detaches
 * shared resources under the sync lock and disposes them once the producer has exited.
 */
using FFmpeg.AutoGen;
using WelvoVan.Media;
using WelvoVan.Media.Wpf;
using WelvoVan.Services;
using WelvoVan.Services.RenderPipeline;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace WelvoVan
{
    /// <summary>
    /// State crosses threads: UI callers write the target and the 0/1 flags with
    /// Volatile/Interlocked, while the producer thread reads and clears them. The compositor,
    /// surfacePipe, converters and render/canvas sizes are swapped under sync, and every compositor
    /// Seek is also taken under sync.
    /// </summary>
    public sealed class NativePipeline : IDisposable
    {
        // Lock-step：消费者按对齐网格交付帧；生产端用满池容量与醒后连续
        // 追齐 targetTime（非慢速来回 seek），使播放/倍速/暂停下不出网格点即播。
        // Keep buffer-ahead seconds proportional to project-fps estimate 0.5s.
        private const double AheadSeconds = 0.5d;
        /// <summary>
        /// Floor applied to both the look-ahead count and the memory-budget count in
        /// ComputeFrameBufferCount, so the pipe never holds fewer than six surfaces.
        /// </summary>
        private const int MinFrameBufferCount = 6;
        /// <summary>
        /// Upper clamp on the look-ahead count before the memory budget is applied.
        /// </summary>
        private const int FrameBufferHardCap = 32;
        // Keep retained BGRA frame surfaces within a bounded memory budget.
        private const int BaseFrameBufferCount = 12;
        /// <summary>
        /// 192 MiB of BGRA surfaces; at 3840x2160 one frame is 33,177,600 bytes, so the budget
        /// allows 6 frames.
        /// </summary>
        private const long MaxFrameBufferMemoryBytes = 192L * 1024 * 1024;
        private const int MaxPullMatchToleranceFrames = 12;
        /// <summary>
        /// After this many failed composites in a row, the producer re-seeks the compositor at the
        /// target instead of retrying in place.
        /// </summary>
        private const int MaxConsecutiveFailures = 30;
        /// <summary>
        /// A forward jump larger than this, measured from the last produced time, counts as a large
        /// jump that needs a real seek.
        /// </summary>
        private const double FrameCatchUpLimitSeconds = 0.8;
        /// <summary>
        /// Multiplies the grid-point tolerance in TryPullFrame while scrubbing, so a nearby frame
        /// can be shown during a drag.
        /// </summary>
        private const double ScrubEpsilonScale = 2.5;
        /// <summary>
        /// Used with a 2.5 s gap check: if the target runs that far ahead and nothing has been
        /// produced for 2000 ms, the producer re-seeks.
        /// </summary>
        private const double StallReseekMilliseconds = 2000d;
        /// <summary>
        /// During normal playback, grid points more than 80 ms behind the latest target are skipped
        /// rather than composed.
        /// </summary>
        private const double StaleFrameSkipSeconds = 0.08;
        /// <summary>
        /// Scrub state expires this long after the last scrub submit; on expiry the producer treats
        /// it as a seek.
        /// </summary>
        private const long ScrubLatchMilliseconds = 80L;
        private const double PacerIntervalSeconds = 0.15;
        /// <summary>
        /// Minimum spacing between the producer's own wake-ups when playback has an empty pipe.
        /// </summary>
        private const long PacerIntervalMilliseconds = 150L;

        private SurfacePipe? surfacePipe;
        
        // Pool dimension cache for resize tracking
        private FrameSurfacePool framePool = new FrameSurfacePool(BaseFrameBufferCount);
        /// <summary>
        /// Holds the current pool size, so EnsurePoolCapacity only ever swaps in a larger pool.
        /// </summary>
        private int framePoolCapacity = BaseFrameBufferCount;
        
        // Scratch pool for per-layer conversions during composition
        private readonly FrameSurfacePool scratchPool = new FrameSurfacePool(4);
        /// <summary>
        /// Guards compositor, surfacePipe, converters and the size fields, and serialises every
        /// compositor Seek against the producer.
        /// </summary>
        private readonly object sync = new object();
        private bool isRunning;
        /// <summary>
        /// Volatile because SetPlaying writes it on the caller's thread while the producer and
        /// TryPullFrame read it.
        /// </summary>
        private volatile bool isPlaying;
        
        // Composite engine dependencies
        private LayerVideoCompositor? compositor;
        /// <summary>
        /// Replaced by Start from the project fps; every grid index and time conversion in the
        /// pipeline goes through it.
        /// </summary>
        private FrameGrid grid = FrameGrid.Default;

        // Last grid index served to the consumer
        private long lastPulledIndex = -1;
        /// <summary>
        /// Conversion contexts cached by source size, source format and target size; read and
        /// written only while sync is held.
        /// </summary>
        private readonly Dictionary<FrameConverterKey, FrameConverter> converters = new Dictionary<FrameConverterKey, FrameConverter>();
        private readonly GpuStackCompositor gpuCompositor = new GpuStackCompositor();

        // Producer progress tracking
        private double lastProducedTime = -1;
        private DateTime lastProgressUtc = DateTime.UtcNow;
        private DateTime lastPacerWakeUtc = DateTime.MinValue;
        /// <summary>
        /// A negative value makes the producer idle. Stop writes -1, and Start writes the initial
        /// time.
        /// </summary>
        private double playheadTarget = -1d;
        /// <summary>
        /// A new event is created on each Start; the producer thread captures the instance that
        /// exists when its loop begins.
        /// </summary>
        private ManualResetEventSlim wakeEvent = new ManualResetEventSlim(false);
        private readonly NativeStats stats = new NativeStats();

        /// <summary>
        /// Next grid index to compose. The producer trusts it only while fillIndexValid is true;
        /// otherwise it rebuilds it from the current target.
        /// </summary>
        private long fillIndex;
        private bool fillIndexValid;
        /// <summary>
        /// Latest segment end reported by the compositor; the producer uses it to stop quietly near
        /// the end and to gate pacer wake-ups.
        /// </summary>
        private double maxSegmentEnd;
        private int canvasPixelWidth;
        private int canvasPixelHeight;
        private int targetRenderWidth;
        private int targetRenderHeight;
        private int consecutiveFailures;
        /// <summary>
        /// The seekPending, visualRefreshPending and scrubbing fields are 0/1 ints so they can be
        /// swapped with Interlocked.Exchange across threads.
        /// </summary>
        private int seekPending;
        private int visualRefreshPending;
        /// <summary>
        /// Incremented once per published surface, so each surface carries a strictly increasing
        /// RenderId.
        /// </summary>
        private long renderIdCounter;
        private int scrubbing;
        /// <summary>
        /// Environment.TickCount64 of the last scrub submit; the producer compares it against
        /// ScrubLatchMilliseconds.
        /// </summary>
        private long scrubLastTick;
        private CancellationTokenSource? cancellationSource;
        private Task? producerTask;
        private int frameWidth;
        private int frameHeight;
        /// <summary>
        /// Backing delegate for FrameProduced, updated without a lock by the compare-exchange loops
        /// below.
        /// </summary>
        private Action? frameProduced;

        public bool IsRunning
        {
            get => isRunning;
            private set => isRunning = value;
        }

        public int FrameWidth
        {
            get => frameWidth;
            private set => frameWidth = value;
        }

        public int FrameHeight
        {
            get => frameHeight;
            private set => frameHeight = value;
        }

        /// <summary>
        /// Zero until Start and after Stop; when zero, the producer falls back to the canvas size
        /// and then to the primary frame size.
        /// </summary>
        public int RenderWidth => targetRenderWidth;
        public int RenderHeight => targetRenderHeight;

        public NativeStats Stats => stats;

        /// <summary>Raised on the background producer thread when a fresh composited
        /// frame has just been published to the buffer.
        /// Subscribers gate their own dispatch cadence.</summary>
        public event Action? FrameProduced
        {
            // Lock-free subscribe: combines with the value just read and retries if another thread
            // replaced the field before the compare-exchange.
            add
            {
                Action? orig, updated;
                Action? cur = frameProduced;
                do
                {
                    orig = cur;
                    updated = (Action?)Delegate.Combine(orig, value);
                } while ((cur = Interlocked.CompareExchange(ref frameProduced, updated, orig)) != orig);
            }
            // Lock-free unsubscribe, using the same retry pattern as add so concurrent add/remove
            // calls never lose a handler.
            remove
            {
                Action? orig, updated;
                Action? cur = frameProduced;
                do
                {
                    orig = cur;
                    updated = (Action?)Delegate.Remove(orig, value);
                } while ((cur = Interlocked.CompareExchange(ref frameProduced, updated, orig)) != orig);
            }
        }

        public Action<FrameSurface?>? PresentAction { get; set; }

        /// <summary>项目帧网格给出的名义放置节奏（由 timebase 精确推导）。</summary>
        public double ProjectFps => grid.NominalFps;

        /// <summary>项目画面的权威帧网格块。</summary>
        public FrameGrid Grid => grid;

        /// <summary>项目帧率与管线网格的名义帧率是否一致。</summary>
        public bool MatchesProjectFps(double fps) => grid.NominalFps == fps;

        /// <summary>判定帧是否落在当前网格点内的时间容差：一个网格周期，
        /// 夹在 [4ms, 50ms] 内。</summary>
        private double FrameEpsilonSeconds => Math.Clamp(grid.FrameDuration, 0.004, 0.05);

        /// <summary>
        /// Wakes the producer so its next pass uses the new look-ahead limit: the target plus
        /// AheadSeconds while playing, the target alone while paused.
        /// </summary>
        public void SetPlaying(bool isPlaying)
        {
            this.isPlaying = isPlaying;
            if (TimelineDebugLogger.IsActive)
            {
                TimelineDebugLogger.Log("NativePipeline", $"Playback state changed: IsPlaying={isPlaying}, clock={Volatile.Read(ref playheadTarget):F3}s");
            }
            Wakeup();
        }

        public void SynchronizeClock(double audioPositionSeconds)
        {
            // Audio clock sync disabled to give producer full control over timeline playback.
        }

        /// <summary>
        /// 参数级快速增量更新至正在运行的解码线程，并根据时间刷新帧池缓冲。
        /// </summary>
        public bool TryUpdateVisualProperties(IReadOnlyList<TimelineSegment> updatedSegments)
        {
            // Convenience overload that discards the timingChanged result.
            return TryUpdateVisualProperties(updatedSegments, out _);
        }

        /// <summary>
        /// Returns false when no compositor is running or when the compositor rejects the update. A
        /// timing change requests a full seek; otherwise only a visual refresh is queued, which
        /// recomposes from the cursor without seeking.
        /// </summary>
        public bool TryUpdateVisualProperties(IReadOnlyList<TimelineSegment> updatedSegments, out bool timingChanged)
        {
            timingChanged = false;
            var stack = compositor;
            if (stack is null) return false;

            if (stack.TryUpdateVisualProperties(updatedSegments, out timingChanged))
            {
                maxSegmentEnd = stack.MaxSegmentEnd;
                if (timingChanged)
                {
                    Volatile.Write(ref seekPending, 1);
                }
                else
                {
                    Volatile.Write(ref visualRefreshPending, 1);
                }
                Wakeup();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Ignored while not running. It moves the target and queues a refresh, so a paused view
        /// recomposes the frame at timelineSeconds.
        /// </summary>
        public void RequestVisualRefresh(double timelineSeconds)
        {
            if (!IsRunning) return;
            Volatile.Write(ref playheadTarget, timelineSeconds);
            Interlocked.Exchange(ref visualRefreshPending, 1);
            Wakeup();
        }

        /// <summary>
        /// Returns without starting on null or empty segments, on FFmpeg initialisation failure, or
        /// when the compositor or pipe cannot be built; IsRunning then stays false. A running
        /// pipeline is stopped first.
        /// </summary>
        public void Start(IReadOnlyList<TimelineSegment> segments, double initialTime, int renderWidth = 0, int renderHeight = 0, int canvasWidth = 0, int canvasHeight = 0, double projectFps = 25d)
        {
            if (segments is null || segments.Count == 0) return;
            if (IsRunning) Stop();
            try
            {
                FFmpegLoader.Initialize();
            }
            catch (Exception ex)
            {
                AppLogger.LogError($"[NativePipeline] FFmpeg runtime initialization failed: {ex.Message} -> native decode path remains degraded.", nameof(NativePipeline), ex);
                return;
            }

            // Canvas falls back to the render dimensions when not provided
            int canvasW = canvasWidth > 0 ? canvasWidth : renderWidth;
            int canvasH = canvasHeight > 0 ? canvasHeight : renderHeight;
            // A non-positive fps falls back to a 25 fps grid. The grid must be set before
            // ComputeFrameBufferCount, which reads it.
            grid = FrameGrid.FromFps(projectFps > 0 ? projectFps : 25);

            // Lock-step：池容量按「超前时长内的网格点数」+ 内存预算算，满载时合成前瞻
            // 能跟上播放；大画幅（4K/8K）由内存预算压住。
            int pooledFrameCount = ComputeFrameBufferCount(renderWidth, renderHeight);
            // The shared pool grows to cover the pipe's surfaces before the pipe is built on top
            // of it.
            EnsurePoolCapacity(pooledFrameCount);

            LayerVideoCompositor stack;
            SurfacePipe buffer;
            double localMax;

            try
            {
                stack = new LayerVideoCompositor(segments, 0.5, 12, canvasW, canvasH);
                buffer = new SurfacePipe(pooledFrameCount, framePool);
                localMax = stack.MaxSegmentEnd;
            }
            catch (Exception ex)
            {
                AppLogger.LogError($"[NativePipeline] Failed to initialize compositor or buffer: {ex.Message}", nameof(NativePipeline), ex);
                return;
            }

            // Everything the producer snapshots is published together under sync, so it never sees
            // a new compositor paired with an old pipe.
            lock (sync)
            {
                compositor = stack;
                surfacePipe = buffer;
                maxSegmentEnd = localMax;

                targetRenderWidth = Math.Max(0, renderWidth);
                targetRenderHeight = Math.Max(0, renderHeight);
                canvasPixelWidth = Math.Max(0, canvasW);
                canvasPixelHeight = Math.Max(0, canvasH);

                lastProducedTime = -1;
                consecutiveFailures = 0;
                lastProgressUtc = DateTime.UtcNow;

                playheadTarget = initialTime;
                fillIndex = 0;
                fillIndexValid = false;
                lastPulledIndex = -1;
                // Forces the first producer pass to seek the compositor to initialTime and clear
                // the pipe.
                Volatile.Write(ref seekPending, 1);
                Volatile.Write(ref scrubbing, 0);
                Volatile.Write(ref scrubLastTick, 0L);

                wakeEvent = new ManualResetEventSlim(false);
                cancellationSource = new CancellationTokenSource();
                var token = cancellationSource.Token;
                // The producer runs on a dedicated thread, not the thread pool; this completion
                // gives Stop a Task it can wait on or chain clean-up to.
                var completion = new TaskCompletionSource();
                new Thread(() =>
                {
                    try
                    {
                        ProducerLoop(token);
                    }
                    finally
                    {
                        completion.TrySetResult();
                    }
                })
                {
                    // Background thread, so a producer still running does not keep the process
                    // alive at exit.
                    IsBackground = true,
                    Name = "NativePipelineProducer",
                    Priority = ThreadPriority.AboveNormal
                }.Start();
                producerTask = completion.Task;
            }

            IsRunning = true;
            // Kicks the first producer pass, which handles the pending seek.
            Wakeup();
        }

        /// <summary>帧池容量 = 消费者超前时长换算的网格点 + 内存预算（取小者），
        /// 大画幅（4K/8K）下由内存预算压住。
        /// 上界 <see cref="FrameBufferHardCap"/> 锚死绝对内存。</summary>
        private int ComputeFrameBufferCount(int width, int height)
        {
            // Example at 25 fps: ceil(12.5)+2 = 15 grid points. At 1920x1080 the budget allows
            // 201,326,592 / 8,294,400 = 24 frames, so 15 are used; at 3840x2160 the budget gives
            // 6.
            int byAhead = (int)Math.Ceiling((grid.ExactFps > 0 ? grid.ExactFps : 25d) * AheadSeconds) + 2;
            int count = Math.Clamp(byAhead, MinFrameBufferCount, FrameBufferHardCap);
            // Math.Max(1, …) keeps a zero or unset size from dividing by zero; the frame then
            // counts as 4 bytes.
            long frameBytes = (long)Math.Max(1, width) * Math.Max(1, height) * 4L;
            if (frameBytes > 0)
            {
                long memoryCount = Math.Max(MinFrameBufferCount, MaxFrameBufferMemoryBytes / frameBytes);
                count = (int)Math.Min(count, memoryCount);
            }
            return Math.Max(MinFrameBufferCount, count);
        }

        /// <summary>按需扩大帧池：换入更大的池，旧池随即关闭。</summary>
        private void EnsurePoolCapacity(int capacity)
        {
            // Adds four surfaces of headroom above the pipe capacity. The pool only grows, and the
            // replaced pool is shut down with its errors swallowed.
            int need = capacity + 4;
            if (need <= framePoolCapacity) return;
            var old = framePool;
            framePool = new FrameSurfacePool(need);
            framePoolCapacity = need;
            try { old.Shutdown(); } catch { }
        }

        /// <summary>
        /// Runs in two phases. It first cancels and detaches the producer, then detaches the
        /// compositor, pipe and converters. These are disposed right away only if the thread exited
        /// within 30 ms; otherwise disposal is chained to the thread's completion.
        /// </summary>
        public void Stop()
        {
            CancellationTokenSource? localCts;
            Task? localTask;
            Task? runningTask = null;
            lock (sync)
            {
                localCts = cancellationSource;
                cancellationSource = null;
                localTask = producerTask;
                producerTask = null;

                // A negative target makes any still-running producer pass stop filling at its next
                // target read.
                playheadTarget = -1.0;
            }

            if (localCts is not null)
            {
                try { localCts.Cancel(); } catch { }
                try { Wakeup(); } catch { }

                // Wait for background task up to 30ms. If timeout, offload clean-up
                // to the task continuation to prevent blocking Dispatcher slots.
                try
                {
                    // Waits at most 30 ms so the calling UI thread is not held up. On timeout,
                    // both token disposal and resource release move to continuations.
                    if (localTask is not null && !localTask.Wait(30))
                    {
                        _ = localTask.ContinueWith(_ => { try { localCts.Dispose(); } catch { } }, TaskScheduler.Default);
                        runningTask = localTask;
                        localTask = null;
                    }
                    else
                    {
                        localCts.Dispose();
                    }
                }
                catch
                {
                    try { localCts.Dispose(); } catch { }
                }
            }

            LayerVideoCompositor? oldStack;
            SurfacePipe? oldPipe;
            FrameConverter[] oldConverters;
            lock (sync)
            {
                // Compositor, pipe and converters are detached under sync and disposed once the
                // producer has exited, since it may still be using them outside the lock.
                oldStack = compositor;
                compositor = null;

                oldPipe = surfacePipe;
                surfacePipe = null;

                // Detach FFmpeg SWS conversion contexts
                oldConverters = new FrameConverter[converters.Count];
                converters.Values.CopyTo(oldConverters, 0);
                converters.Clear();

                maxSegmentEnd = 0;
                targetRenderWidth = 0;
                targetRenderHeight = 0;
                canvasPixelWidth = 0;
                canvasPixelHeight = 0;
                lastProducedTime = -1;
                lastPulledIndex = -1;
                consecutiveFailures = 0;
            }

            // Frees the detached objects. It runs either now or after the producer task completes,
            // so the producer never touches a disposed compositor or pipe.
            Action release = () =>
            {
                oldStack?.Dispose();
                oldPipe?.Dispose();
                foreach (var converter in oldConverters)
                {
                    try { converter.Dispose(); } catch { }
                }
            };
            if (runningTask is not null)
            {
                _ = runningTask.ContinueWith(_ => { try { release(); } catch { } }, TaskScheduler.Default);
            }
            else
            {
                release();
            }

            IsRunning = false;
        }

        /// <summary>纯目标提交：载入/播放权威绝对时间写入 target，生产侧按
        /// 对齐网格逐帧 catch-up 直达。唯一写者即本调用。</summary>
        public void SubmitTarget(double timelineSeconds, bool isSeekOrScrub = false)
        {
            // Calls before Start, or after Stop, are dropped.
            if (!IsRunning) return;

            Volatile.Write(ref playheadTarget, timelineSeconds);

            if (isSeekOrScrub)
            {
                // Only the 0→1 transition requests a seek. The first scrub update clears old
                // frames; later updates during the same drag only move the target.
                int prev = Interlocked.Exchange(ref scrubbing, 1);
                // Refreshed on every scrub submit. If no new submit arrives within 80 ms, the
                // producer ends the scrub latch itself.
                Interlocked.Exchange(ref scrubLastTick, Environment.TickCount64);

                if (prev == 0)
                {
                    // 进入 scrub 时须刷新生产端中间态，否则池里残留旧位置的帧（跳转残影）。
                    Interlocked.Exchange(ref seekPending, 1);
                }
            }
            else
            {
                // A plain playback target clears scrubbing without requesting a seek, so the
                // producer keeps filling from its current cursor.
                Interlocked.Exchange(ref scrubbing, 0);
            }

            Wakeup();
        }

        /// <summary>拖动/确认跳转：目标写入的同时一次性丢弃生产端全部中间态，强制完整路径。
        /// 跳转由线程提交目标，不直连生产态（线程模型：异步跳转）。</summary>
        public void SubmitSeek(double timelineSeconds)
        {
            // Unlike SubmitTarget, this always requests a seek, ends any scrub, and forgets the
            // last served index in both the pipeline and the pipe.
            if (!IsRunning) return;
            if (TimelineDebugLogger.IsActive)
            {
                TimelineDebugLogger.Log("NativePipeline",
                    $"SubmitSeek: t={timelineSeconds:F3}s, app={isPlaying}");
            }
            Volatile.Write(ref playheadTarget, timelineSeconds);
            Interlocked.Exchange(ref scrubbing, 0);
            Interlocked.Exchange(ref lastPulledIndex, -1);
            Interlocked.Exchange(ref seekPending, 1);
            lock (sync) { surfacePipe?.ResetLastServed(); }
            Wakeup();
        }

        /// <summary>鼠标/键盘释放时由界面调用，立即清零 scrub 锁存（不必等待
        /// 80ms 的锁存超时）。</summary>
        public void NotifyScrubEnd()
        {
            if (!IsRunning) return;
            // Acts only if a scrub was active; it then requests a seek so the producer re-anchors
            // cleanly at the final drag position.
            if (Interlocked.Exchange(ref scrubbing, 0) == 1)
            {
                Interlocked.Exchange(ref seekPending, 1);
                Wakeup();
            }
        }

        /// <summary>界面轮询取出最终 BGRA 帧（非阻塞；失败 null）。</summary>
        public FrameSurface? TryPullFrame(double targetTime, bool isScrubbing = false)
        {
            // The pipe is read under sync because Stop may detach it concurrently; a null pipe
            // means the pipeline is stopped and nothing is returned.
            SurfacePipe? buffer;
            lock (sync) { buffer = surfacePipe; }
            if (buffer is null) return null;

            FrameSurface? frame = null;
            // A negative target skips grid matching and asks the pipe for its freshest frame.
            if (targetTime < 0)
            {
                frame = buffer.AcquireFreshestFrame();
                if (frame is not null)
                {
                    Stats.RecordConsumed();
                }
                Stats.RecordCacheLookup(frame is not null);
                Stats.SetDropped(buffer.DroppedFramesCount);
                return frame;
            }

            // Snap to the REAL project frame grid. A frame is valid when its
            // content time is within ~ frame epsilon of the target time.
            long targetIndex = grid.IndexAt(targetTime);
            // True when the requested grid point differs from the last one served; only such pulls
            // count as misses during playback.
            bool isPlayheadAdvance = ((targetIndex != Interlocked.Read(ref lastPulledIndex)));

            // Example at 25 fps (frame duration 0.04 s): tolerance is 0.04 s, 0.1 s while
            // scrubbing, and 0.2 s on the scrub retry below.
            double epsilon = isScrubbing ? (FrameEpsilonSeconds * ScrubEpsilonScale) : FrameEpsilonSeconds;

            frame = buffer.AcquireClosestFrame(targetTime, epsilon);
            if (frame is null && isScrubbing)
            {
                // Retry with extra tolerance for scrubbing
                frame = buffer.AcquireClosestFrame(targetTime, epsilon * 2.0);
                if (frame is null)
                {
                    frame = buffer.AcquireFreshestFrame();
                }
            }
            else if (frame is null && !isPlaying)
            {
                frame = buffer.AcquireFreshestFrame();
            }

            if (frame is not null)
            {
                // Updated only on success, so repeated misses for the same index keep counting as
                // advances.
                Interlocked.Exchange(ref lastPulledIndex, targetIndex);
                Stats.RecordConsumed();
                Stats.RecordCacheLookup(true);
            }
            else if (isPlayheadAdvance && isPlaying)
            {
                // Playing but buffer empty while advancing playhead!
                Stats.RecordCacheLookup(false);
            }

            Stats.SetDropped(buffer.DroppedFramesCount);

            if (TimelineDebugLogger.IsActive && frame is not null)
            {
                TimelineDebugLogger.Log("NativePipeline",
                    $"Present frame: Time={frame.TimelinePositionSeconds:F3}s, target={targetTime:F3}s, isScrub={isScrubbing}, app={isPlaying}");
            }

            return frame;
        }

        /// <summary>
        /// Surfaces must come back through here. After Stop has detached the pipe, they go straight
        /// back to the shared frame pool.
        /// </summary>
        public void ReleaseFrame(FrameSurface? surface)
        {
            if (surface is null) return;
            SurfacePipe? buffer;
            lock (sync) { buffer = surfacePipe; }
            if (buffer is not null)
            {
                buffer.ReleaseConsumed(surface);
            }
            else
            {
                framePool.Return(surface);
            }
        }

        public void Dispose()
        {
            // Stop comes first, so the producer has been told to stop before the pools and the GPU
            // compositor it uses are shut down.
            Stop();
            try
            {
                gpuCompositor.Dispose();
            }
            catch {}
            try
            {
                framePool.Shutdown();
            }
            catch {}
            try
            {
                scratchPool.Shutdown();
            }
            catch {}
            try
            {
                wakeEvent.Dispose();
            }
            catch {}
        }

        private void Wakeup()
        {
            // Exceptions are swallowed because the event may already be disposed during Dispose or
            // Stop.
            try { wakeEvent.Set(); } catch {}
        }

        /// <summary>
        /// Each pass waits for a wake, snapshots shared state, turns the pending flags into a seek,
        /// clear or refresh, then fills the pipe grid point by grid point. It ends with an optional
        /// self-wake when playback has starved.
        /// </summary>
        private void ProducerLoop(CancellationToken token)
        {
            // Captured once, because Start replaces wakeEvent; each producer thread keeps waiting
            // on the event it started with.
            var evt = wakeEvent;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Wait throws on cancellation, which ends the loop. Reset comes after Wait, so
                    // a Wakeup that arrives during the fill triggers another pass.
                    evt.Wait(token);
                    evt.Reset();
                }
                catch { break; }

                LayerVideoCompositor? stack;
                SurfacePipe? buffer;
                double currentTarget;
                double maxEnd;

                lock (sync)
                {
                    stack = compositor;
                    buffer = surfacePipe;
                    currentTarget = Volatile.Read(ref playheadTarget);
                    maxEnd = maxSegmentEnd;
                }

                // Stopped, or not yet targeted: nothing to produce, so the thread goes back to
                // waiting.
                if (stack is null || buffer is null || currentTarget < 0) continue;

                // The flags are read and cleared atomically, so each seek or refresh request is
                // handled exactly once even if several calls set it.
                bool isSeekOrScrub = Interlocked.Exchange(ref seekPending, 0) == 1;
                bool isVisualRefresh = Interlocked.Exchange(ref visualRefreshPending, 0) == 1;
                bool isScrubbing = Volatile.Read(ref scrubbing) == 1;
                long scrubTick = Interlocked.Read(ref scrubLastTick);
                double previousTarget = Volatile.Read(ref lastProducedTime);

                // Scrub latch expired with no new submit: scrubbing ends here and is promoted to a
                // full seek at the current target.
                if (isScrubbing && scrubTick > 0 && (Environment.TickCount64 - scrubTick >= ScrubLatchMilliseconds))
                {
                    Interlocked.Exchange(ref scrubbing, 0);
                    isScrubbing = false;
                    isSeekOrScrub = true;
                }

                // 大跳：超出 ±0.8s 或向后的目标必须真跳到新位置，
                // 不能把池子泡在旧位置的边沿。
                bool isLargeJump = previousTarget >= 0
                    && (currentTarget < previousTarget - 0.02
                        || currentTarget - previousTarget > FrameCatchUpLimitSeconds);

                // Requested seek: the compositor moves to the target, buffered frames are dropped,
                // and the cursor and failure count reset.
                if (isSeekOrScrub)
                {
                    // 跳转/拖动/确认：彻底清空生产端全部中间态（游标、池、锚点）。
                    try
                    {
                        lock (sync) { stack.Seek(currentTarget); }
                    }
                    catch { }
                    buffer.Clear();
                    previousTarget = -1;
                    Volatile.Write(ref lastProducedTime, -1);
                    fillIndexValid = false;
                    consecutiveFailures = 0;
                    lastProgressUtc = DateTime.UtcNow;
                }
                else if (isScrubbing && isLargeJump)
                {
                    try
                    {
                        lock (sync) { stack.Seek(currentTarget); }
                    }
                    catch { }
                    buffer.Clear();
                    previousTarget = -1;
                    Volatile.Write(ref lastProducedTime, -1);
                    fillIndexValid = false;
                    consecutiveFailures = 0;
                    lastProgressUtc = DateTime.UtcNow;
                }
                else if (isVisualRefresh)
                {
                    // 属性刷新：池内旧属性的帧作废，从播放游标重新合成。
                    buffer.Clear();
                    buffer.ResetLastServed();
                    fillIndexValid = false;
                    lastProgressUtc = DateTime.UtcNow;
                }

                // Stall recovery: the target is more than 2.5 s past the last produced frame and
                // nothing has been produced for 2000 ms, so the producer re-seeks instead of
                // catching up frame by frame.
                if (previousTarget >= 0)
                {
                    double delta = currentTarget - previousTarget;
                    if (delta > 2.5)
                    {
                        if ((DateTime.UtcNow - lastProgressUtc).TotalMilliseconds > StallReseekMilliseconds)
                        {
                            try
                            {
                                lock (sync) { stack.Seek(currentTarget); }
                            }
                            catch { }
                            buffer.Clear();
                            previousTarget = -1;
                            Volatile.Write(ref lastProducedTime, -1);
                            fillIndexValid = false;
                            consecutiveFailures = 0;
                            lastProgressUtc = DateTime.UtcNow;
                        }
                    }
                }

                int producedCount = 0;
                try
                {
                    // While playing, decode up to AheadSeconds past the target; otherwise stop at the target.
                    double lookAheadLimit = isPlaying ? currentTarget + AheadSeconds : currentTarget;
                    // Filling stops when the pipe reaches capacity; consumers free slots by
                    // pulling and releasing frames.
                    while (buffer.Count < buffer.Capacity && !token.IsCancellationRequested)
                    {
                        // The target is re-read every step, so moves made during a long fill are
                        // followed without waiting for another wake.
                        double latestTarget = Volatile.Read(ref playheadTarget);
                        if (latestTarget < 0) break;

                        if (Math.Abs(latestTarget - currentTarget) > 0.0001)
                        {
                            currentTarget = latestTarget;
                            lookAheadLimit = isPlaying ? currentTarget + AheadSeconds : currentTarget;

                            // Paused and not scrubbing: any target move is treated as a hard seek
                            // with a cleared pipe.
                            if (!isPlaying && !isScrubbing)
                            {
                                fillIndex = grid.IndexAt(currentTarget);
                                fillIndexValid = true;
                                try
                                {
                                    lock (sync) { stack.Seek(currentTarget); }
                                }
                                catch { }
                                buffer.Clear();
                            }
                            else if (isScrubbing && previousTarget >= 0
                                && (currentTarget < previousTarget - 0.02 || currentTarget - previousTarget > 0.5))
                            {
                                fillIndex = grid.IndexAt(currentTarget);
                                fillIndexValid = true;
                                try
                                {
                                    lock (sync) { stack.Seek(currentTarget); }
                                }
                                catch { }
                                buffer.Clear();
                            }
                            else if (isScrubbing)
                            {
                                fillIndex = grid.IndexAt(currentTarget);
                                fillIndexValid = true;
                            }
                        }

                        if (!fillIndexValid)
                        {
                            fillIndex = grid.IndexAt(currentTarget);
                            fillIndexValid = true;
                        }

                        // Candidate ceiling: the current grid step.
                        double candidateTime = grid.TimeAtIndex(fillIndex);

                        // During a paused refresh, a grid point past the target is replaced by the
                        // exact target time, so the frame on screen is recomposed.
                        if (!isPlaying && isVisualRefresh && candidateTime > lookAheadLimit)
                        {
                            candidateTime = currentTarget;
                        }

                        // Past the look-ahead limit (with 0.0001 s slack), the pass ends and waits
                        // for the target to advance.
                        if (candidateTime > lookAheadLimit + 0.0001)
                        {
                            break;
                        }

                        // Grid points the compositor reports as within 0.16 s of a segment
                        // boundary are exempt from the stale skip below.
                        bool isCrossingBoundary = stack.IsNearSegmentBoundary(candidateTime, 0.16);

                        // Example: latest target 5.00 s; a candidate at 4.88 s (under 4.92) is
                        // skipped, while 4.96 s is composed. Scrubs, seek passes and boundary
                        // points are never skipped.
                        if (candidateTime < latestTarget - StaleFrameSkipSeconds &&
                            !isScrubbing &&
                            !isSeekOrScrub &&
                            !isCrossingBoundary)
                        {
                            // Skip stale grid points behind the target
                            fillIndex++;
                            continue;
                        }

                        LayerCompositeResult? compositeResult = null;
                        var stopwatch = Stopwatch.StartNew();

                        try
                        {
                            try
                            {
                                // A paused refresh first asks for the frame without calling
                                // Process, and falls back to Process then GetFrame when that
                                // yields nothing.
                                if (!isPlaying && isVisualRefresh)
                                {
                                    compositeResult = stack.GetFrame(candidateTime);
                                }

                                if (compositeResult is null)
                                {
                                    stack.Process(candidateTime);
                                    compositeResult = stack.GetFrame(candidateTime);
                                }
                            }
                            catch
                            {
                                // Any compositor exception is turned into a null result and
                                // handled as a failed composite below.
                                compositeResult?.Dispose();
                                compositeResult = null;
                            }
                        }
                        finally
                        {
                            stopwatch.Stop();
                            // Latency is recorded for failed attempts as well as successful ones.
                            Stats.SetLastDecodeLatency(stopwatch.Elapsed.TotalMilliseconds);
                        }

                        // A result with no layers or no primary frame counts as a failure, and the
                        // cursor is rebuilt from the target on the next step.
                        if (compositeResult is null || compositeResult.Stack is null || compositeResult.Stack.Count == 0 || compositeResult.Primary?.Frame is null)
                        {
                            compositeResult?.Dispose();
                            fillIndexValid = false;

                            // Within 0.25 s of the latest segment end, the pass stops without
                            // counting a failure, so the last buffered frame stays available.
                            if (currentTarget >= maxEnd - 0.25)
                            {
                                // Decoder has run off the last frame; keep showing the last
                                // buffered frame instead of writing black frames.
                                break;
                            }

                            // The counter persists across passes and resets on any success, so
                            // only uninterrupted failures reach the limit.
                            consecutiveFailures++;
                            if (consecutiveFailures >= MaxConsecutiveFailures)
                            {
                                // Repeated failures: re-seek the compositor at the target
                                // and retry on the next wake.
                                consecutiveFailures = 0;
                                try
                                {
                                    lock (sync) { stack.Seek(currentTarget); }
                                }
                                catch { }
                                // The produced-time marker is reset only when nothing is buffered,
                                // so buffered frames remain servable.
                                if (buffer.Count == 0)
                                {
                                    buffer.Clear();
                                    Volatile.Write(ref lastProducedTime, -1);
                                }
                                fillIndexValid = false;
                                // Schedules another pass to retry after the re-seek.
                                Wakeup();
                                break;
                            }
                            // A single failure ends this pass; the next wake retries with the
                            // cursor rebuilt from the target.
                            break;
                        }

                        consecutiveFailures = 0;
                        DecodedFrame primaryFrame = compositeResult.Primary.Frame;

                        try
                        {
                            // 先分配可写 surface，再在其上合成。
                            try
                            {
                                int surfaceWidth;
                                int surfaceHeight;
                                lock (sync)
                                {
                                    // Size precedence is render size, then canvas size, then the
                                    // primary frame's own size. The value is then rounded down to
                                    // even, with a minimum of 2: for example 1921x1081 becomes
                                    // 1920x1080.
                                    surfaceWidth = targetRenderWidth > 0 ? targetRenderWidth : canvasPixelWidth > 0 ? canvasPixelWidth : primaryFrame.Width;
                                    surfaceHeight = targetRenderHeight > 0 ? targetRenderHeight : canvasPixelHeight > 0 ? canvasPixelHeight : primaryFrame.Height;
                                    surfaceWidth = Math.Max(2, surfaceWidth & ~1);
                                    surfaceHeight = Math.Max(2, surfaceHeight & ~1);
                                    FrameWidth = surfaceWidth;
                                    FrameHeight = surfaceHeight;
                                }

                                // On a compose failure the surface is returned to the pool before
                                // rethrowing, so a failed frame does not hold a pool slot.
                                FrameSurface surface = framePool.Acquire(surfaceWidth, surfaceHeight);
                                try
                                {
                                    ComposeFrameStack(compositeResult.Stack, surface, surfaceWidth, surfaceHeight);
                                }
                                catch
                                {
                                    framePool.Return(surface);
                                    throw;
                                }
                                // The surface is stamped with its grid time, not the requested
                                // target, which is what TryPullFrame matches against.
                                surface.TimelinePositionSeconds = candidateTime;
                                surface.RenderId = Interlocked.Increment(ref renderIdCounter);
                                buffer.TryProduce(surface);
                                Stats.RecordProduced();

                                producedCount++;
                                // Advance the cursor to the next grid step
                                fillIndex++;

                                previousTarget = candidateTime;
                                Volatile.Write(ref lastProducedTime, candidateTime);
                                lastProgressUtc = DateTime.UtcNow;
                                // Raised on this producer thread after the surface is handed to
                                // the pipe; subscribers must marshal to their own thread.
                                frameProduced?.Invoke();
                            }
                            catch (Exception ex)
                            {
                                AppLogger.LogError($"[NativePipeline] Pull loop produced error: {ex.Message}", nameof(NativePipeline), ex);
                                // A frame that fails during composition is logged and its grid
                                // point is skipped, so one bad frame cannot stall the cursor.
                                fillIndex++; // Skip corrupted/failed frame and continue
                            }
                        }
                        finally
                        {
                            // The composite result is disposed whether or not a surface was
                            // produced, because its frames are no longer needed once composed.
                            compositeResult.Dispose();
                        }
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (ObjectDisposedException) { break; }
                catch (Exception ex) { AppLogger.LogError($"[NativePipeline] Fatal native pull exception: {ex.Message}", nameof(NativePipeline), ex); }

                // 播放节奏 pacer：播放中缓冲为空且本轮未产出时，限频自我唤醒以恢复生产。
                if (isPlaying && producedCount == 0 && buffer.Count == 0 && !token.IsCancellationRequested && currentTarget < maxEnd)
                {
                    if ((DateTime.UtcNow - lastPacerWakeUtc).TotalMilliseconds >= PacerIntervalMilliseconds)
                    {
                        lastPacerWakeUtc = DateTime.UtcNow;
                        Wakeup();
                    }
                }
            }
        }

        /// <summary>
        /// Composition starts from the topmost fully opaque, unflipped layer, converted straight
        /// into dest. The layers above it go to the GPU compositor, with a per-layer CPU blend as
        /// fallback. An empty stack yields a black frame.
        /// </summary>
        private unsafe void ComposeFrameStack(IReadOnlyList<LayerVideoEntry> stack, FrameSurface dest, int width, int height)
        {
            if (stack.Count == 0)
            {
                StackBlender.FillBlack((byte*)dest.Pointer, width, height);
                return;
            }

            // Find base index: highest index that is simple, fully opaque and not flipped.
            // This allows starting composition from a higher layer when bottom layers are entirely occluded.
            int baseIdx = -1;
            // The scan runs from the top of the stack down; the first match hides every layer
            // below it, so those are never converted.
            for (int i = stack.Count - 1; i >= 0; i--)
            {
                var layer = stack[i];
                if (layer.Frame is not null
                    && StackBlender.IsSimpleFullOpaque(layer, width, height)
                    && !layer.FlipH
                    && !layer.FlipV)
                {
                    baseIdx = i;
                    break;
                }
            }

            int startIndex = 0;
            bool baseApplied = false;

            if (baseIdx >= 0)
            {
                var baseFrame = stack[baseIdx].Frame;

                FrameConverter baseConverter;
                lock (sync)
                {
                    // The converter is fetched under sync because the cache is shared, while the
                    // conversion itself runs outside the lock.
                    baseConverter = GetOrCreateConverter(baseFrame!.Width, baseFrame.Height, baseFrame.PixelFormat, width, height);
                }
                baseConverter.ConvertToBgra(baseFrame, dest.Pointer, width, height);
                baseApplied = true;
                startIndex = baseIdx + 1;
            }
            else
            {
                startIndex = 0;
            }

            // GPU stack compositor for the remaining layers.
            if (startIndex < stack.Count
                && gpuCompositor.TryComposite(
                    stack,
                    startIndex,
                    (baseIdx < 0),
                    dest,
                    width,
                    height,
                    scratchPool,
                    GetOrCreateConverterLocked))
            {
                return;
            }

            // CPU fallback: fill black, composite the base, then loop upper layers (existing path).
            if (!baseApplied)
            {
                StackBlender.FillBlack((byte*)dest.Pointer, width, height);
                baseApplied = true;
            }

            // Positions and centre points are in canvas pixels; the surface may be smaller (render size).
            double posScale = canvasPixelWidth > 0 ? (double)width / canvasPixelWidth : 1.0;

            // And perform transformed layering over it
            for (int i = startIndex; i < stack.Count; i++)
            {
                var layer = stack[i];
                if (layer.Frame is null) continue;

                var frame = layer.Frame;
                // The layer's scale is its fitted box over the canvas (BuildNativeSegments), while
                // DrawTransformed fits the source itself: the clip's own scale goes on, so the fit
                // counts once.
                var (fitW, fitH) = StackBlender.ComputeFittedSize(frame.Width, frame.Height, width, height);
                // Example: if ComputeFittedSize returns 1920x800 for a 1920x1080 surface, a layer
                // scale of 0.5 gives scaleX 0.5*1920/1920 = 0.5 and scaleY 0.5*1080/800 = 0.675.
                double scaleX = layer.ScaleX * width / fitW, scaleY = layer.ScaleY * height / fitH;
                var dims = StackBlender.ComputeConversionSize(
                    frame.Width,
                    frame.Height,
                    width,
                    height,
                    scaleX,
                    scaleY);
                int convWidth = dims.Item1;
                int convHeight = dims.Item2;

                FrameConverter converter;
                lock (sync)
                {
                    // The converter is keyed by the conversion size, so each distinct layer scale
                    // and source format gets its own cached context.
                    converter = GetOrCreateConverter(frame.Width, frame.Height, frame.PixelFormat, convWidth, convHeight);
                }

                // The scratch surface comes from scratchPool and is returned in the finally block
                // even if conversion or drawing throws.
                var temp = scratchPool.Acquire(convWidth, convHeight);
                try
                {
                    converter.ConvertToBgra(frame, temp.Pointer, convWidth, convHeight);

                    StackBlender.DrawTransformed(
                        (byte*)temp.Pointer,
                        convWidth,
                        convHeight,
                        (byte*)dest.Pointer,
                        width,
                        height,
                        layer.PositionX * posScale,
                        layer.PositionY * posScale,
                        scaleX,
                        scaleY,
                        layer.RotationDegrees,
                        layer.Src,
                        layer.Opacity,
                        layer.BlendMode,
                        layer.HasAlpha,
                        layer.FlipH,
                        layer.FlipV,
                        layer.Brightness,
                        layer.Contrast,
                        layer.Saturation,
                        layer.Temperature,
                        layer.Tint,
                        layer.InvertColors,
                        layer.TransitionKind,
                        layer.TransitionProgress,
                        layer.IsTransitionOutgoing,
                        layer.CenterPointX * posScale,
                        layer.CenterPointY * posScale);
                }
                finally
                {
                    scratchPool.Return(temp);
                }
            }

            if (!baseApplied)
            {
                StackBlender.FillBlack((byte*)dest.Pointer, width, height);
            }
        }

        /// <summary>
        /// Callers must hold sync. A converter is created once per source size, format and target
        /// size, and kept until Stop clears the cache.
        /// </summary>
        private FrameConverter GetOrCreateConverter(int srcWidth, int srcHeight, int srcFormat, int dstWidth, int dstHeight)
        {
            var key = new FrameConverterKey(srcWidth, srcHeight, srcFormat, dstWidth, dstHeight);
            if (converters.TryGetValue(key, out var converter))
            {
                return converter;
            }

            var newConverter = new FrameConverter(srcWidth, srcHeight, (AVPixelFormat)srcFormat, dstWidth, dstHeight);
            converters[key] = newConverter;
            return newConverter;
        }

        /// <summary>
        /// Takes the lock itself, for use as the GPU compositor's converter callback, which runs
        /// outside any lock.
        /// </summary>
        private FrameConverter GetOrCreateConverterLocked(int srcWidth, int srcHeight, int srcFormat, int dstWidth, int dstHeight)
        {
            lock (sync)
            {
                return GetOrCreateConverter(srcWidth, srcHeight, srcFormat, dstWidth, dstHeight);
            }
        }

        /// <summary>
        /// Value-equality key over all five integers, so converters are reused only when the source
        /// and target sizes and the format all match.
        /// </summary>
        private readonly struct FrameConverterKey : IEquatable<FrameConverterKey>
        {
            public readonly int SourceWidth;
            public readonly int SourceHeight;
            public readonly int SourceFormat;
            public readonly int TargetWidth;
            public readonly int TargetHeight;

            public FrameConverterKey(int sourceWidth, int sourceHeight, int sourceFormat, int targetWidth, int targetHeight)
            {
                SourceWidth = sourceWidth;
                SourceHeight = sourceHeight;
                SourceFormat = sourceFormat;
                TargetWidth = targetWidth;
                TargetHeight = targetHeight;
            }

            public bool Equals(FrameConverterKey other)
            {
                return SourceWidth == other.SourceWidth &&
                       SourceHeight == other.SourceHeight &&
                       SourceFormat == other.SourceFormat &&
                       TargetWidth == other.TargetWidth &&
                       TargetHeight == other.TargetHeight;
            }

            public override bool Equals(object? obj)
            {
                return obj is FrameConverterKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(SourceWidth, SourceHeight, SourceFormat, TargetWidth, TargetHeight);
            }
        }
    }
}
