/*
 * Opens a media file with FFmpeg, picks its best video stream, and decodes frames from it on
 * demand, either one after another or after seeking to a time or frame index. Open builds the
 * format and codec contexts plus a reused packet and frame, and records the stream's metadata.
 * GetNextFrame and the seek methods pull frames through DecodeNextFrame, which calls
 * FeedNextPacket whenever the codec asks for more input. Images and files without a positive
 * duration are decoded once at open, and every later seek returns a clone of that still frame.
 * Open, SeekToTime, GetNextFrame and Dispose serialize on a shared lock, and ReleaseResources
 * frees the native objects so the instance can be reopened or disposed.
 */
using FFmpeg.AutoGen;

namespace WelvoVan.Media;

public sealed unsafe class VideoClipDecoder : IDisposable
{
    /// <summary>
    /// Return code from avcodec_receive_frame meaning the codec needs another packet before it can
    /// produce output; DecodeNextFrame feeds input when it sees it.
    /// </summary>
    internal const int AverrorTryAgain = -11;
    /// <summary>
    /// Bit tested against a hardware config's methods mask to require support for a hardware frames
    /// context.
    /// </summary>
    private const int HwConfigMethodHwFramesContext = 0x02;
    private AVFormatContext* formatContext;
    private AVCodecContext* codecContext;
    private AVPacket* packet;
    private AVFrame* frame;
    /// <summary>
    /// CPU-side destination for TransferFrameToCpu; it and hwFrameReference are used only when both
    /// are non-null and hardware decoding is flagged.
    /// </summary>
    private AVFrame* transferFrame;
    private AVBufferRef* hwDeviceContext;
    private AVFrame* hwFrameReference;

    private readonly object syncRoot = new();

    /// <summary>
    /// Set once the null flush packet has been sent at end of input, so FeedNextPacket stops
    /// reading; cleared by seeks and by ReleaseResources.
    /// </summary>
    private bool endOfStreamSent;
    private bool disposed;
    /// <summary>
    /// When present, SeekToTime returns clones of this frame instead of seeking.
    /// </summary>
    private DecodedFrame? stillFrame;
    /// <summary>
    /// Seconds per stream timestamp tick, used to convert between seconds and PTS.
    /// </summary>
    private double timeBaseSeconds;
    private int videoStreamIndex = -1;

    public int Width { get; private set; }

    public int Height { get; private set; }

    public int PixelFormat { get; private set; }

    public double FramesPerSecond { get; private set; }

    public TimeSpan Duration { get; private set; }

    public string? SourcePath { get; private set; }

    public bool IsOpen => formatContext is not null;

    public bool IsDisposed => disposed;

    public double TimeBaseSeconds => timeBaseSeconds;

    public bool IsHardwareDecoding { get; private set; }

    public void Open(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        lock (syncRoot)
        {
            ThrowIfDisposed();
            // Releasing first lets Open be called again on the same instance, and a failure below
            // leaves the decoder closed rather than still holding the previous file.
            ReleaseResources();

            AVFormatContext* format;
            int result;

            format = null;
            result = ffmpeg.avformat_open_input(&format, filePath, null, null);
            if (result < 0)
            {
                throw new FFmpegException($"Failed to open media file: {filePath}", result);
            }

            result = ffmpeg.avformat_find_stream_info(format, null);
            if (result < 0)
            {
                // Each failure path frees exactly what has been allocated so far, because no field
                // is assigned until every step has succeeded.
                ffmpeg.avformat_close_input(&format);
                throw new FFmpegException("Failed to read stream information.", result);
            }

            AVCodec* codec;
            int streamIndex;

            codec = null;
            // Besides the stream index, av_find_best_stream returns that stream's decoder through
            // codec, which is then used to allocate and open the context.
            streamIndex = ffmpeg.av_find_best_stream(
                format,
                AVMediaType.AVMEDIA_TYPE_VIDEO,
                -1,
                -1,
                &codec,
                0);

            if (streamIndex < 0)
            {
                ffmpeg.avformat_close_input(&format);
                throw new InvalidOperationException("No video stream found.");
            }

            AVStream* stream;
            AVCodecContext* context;

            stream = format->streams[streamIndex];
            context = ffmpeg.avcodec_alloc_context3(codec);

            result = ffmpeg.avcodec_parameters_to_context(context, stream->codecpar);
            if (result < 0)
            {
                ffmpeg.avcodec_free_context(&context);
                ffmpeg.avformat_close_input(&format);
                throw new FFmpegException("Failed to copy codec parameters.", result);
            }

            int threadCount;

            // With 1 core this gives 2 threads, with 8 cores 8, and with 32 cores the cap of 16;
            // both frame and slice threading are allowed.
            threadCount = Math.Clamp(Environment.ProcessorCount, 2, 16);
            context->thread_count = threadCount;
            context->thread_type = ffmpeg.FF_THREAD_FRAME | ffmpeg.FF_THREAD_SLICE;

            result = ffmpeg.avcodec_open2(context, codec, null);
            if (result < 0)
            {
                ffmpeg.avcodec_free_context(&context);
                ffmpeg.avformat_close_input(&format);
                throw new FFmpegException("Failed to open video codec.", result);
            }

            formatContext = format;
            codecContext = context;
            // This packet and frame are reused by every later decode call.
            packet = ffmpeg.av_packet_alloc();
            frame = ffmpeg.av_frame_alloc();
            videoStreamIndex = streamIndex;

            timeBaseSeconds = ffmpeg.av_q2d(stream->time_base);
            Width = stream->codecpar->width;
            Height = stream->codecpar->height;
            PixelFormat = stream->codecpar->format;
            IsHardwareDecoding = false;

            double averageFrameRate;

            averageFrameRate = ffmpeg.av_q2d(stream->avg_frame_rate);
            // Falls back from the average frame rate to the reciprocal of the time base, so a 1/25
            // time base gives 25 fps, and to 0 when neither is known, which SeekToFrameIndex
            // rejects.
            FramesPerSecond = averageFrameRate > 0.0 ? averageFrameRate : timeBaseSeconds > 0.0 ? 1.0 / timeBaseSeconds : 0.0;

            // format->duration is in AV_TIME_BASE units of microseconds, so 90,000,000 becomes 90
            // seconds.
            Duration = format->duration > 0
                ? TimeSpan.FromSeconds(format->duration / (double)ffmpeg.AV_TIME_BASE)
                : TimeSpan.Zero;

            SourcePath = filePath;

            string extension;
            bool isImage;

            extension = Path.GetExtension(filePath).ToLowerInvariant();
            if (extension == ".jpeg" || extension == ".jpg" || extension == ".png" || extension == ".bmp" || extension == ".webp" || extension == ".tiff")
            {
                isImage = true;
            }
            else
            {
                isImage = false;
            }

            // A frame decoded here is kept for SeekToTime; a decode failure is swallowed so the
            // file still opens with stillFrame left null.
            if (isImage || Duration <= TimeSpan.Zero)
            {
                try
                {
                    stillFrame = this.DecodeNextFrame();
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Copies a hardware surface into the decoder-owned transferFrame as NV12 and returns it, or
    /// returns null when hardware decoding is off, its frames are missing, or any step fails. It
    /// does not take syncRoot.
    /// </summary>
    public AVFrame* TransferFrameToCpu(AVFrame* hwFrame)
    {
        if (!IsHardwareDecoding || transferFrame is null || hwFrameReference is null)
        {
            return null;
        }

        // hwFrameReference holds its own reference to the source only for the copy and is released
        // right after, whether or not the transfer succeeds.
        ffmpeg.av_frame_unref(hwFrameReference);

        if (ffmpeg.av_frame_ref(hwFrameReference, hwFrame) < 0)
        {
            return null;
        }

        // The size is copied from the source so av_frame_get_buffer can allocate NV12 planes of
        // matching dimensions.
        transferFrame->format = (int)AVPixelFormat.AV_PIX_FMT_NV12;
        transferFrame->width = hwFrame->width;
        transferFrame->height = hwFrame->height;

        if (ffmpeg.av_frame_get_buffer(transferFrame, 0) < 0)
        {
            ffmpeg.av_frame_unref(hwFrameReference);
            return null;
        }

        int result;

        result = ffmpeg.av_hwframe_transfer_data(transferFrame, hwFrameReference, 0);
        ffmpeg.av_frame_unref(hwFrameReference);

        if (result < 0)
        {
            ffmpeg.av_frame_unref(transferFrame);
            return null;
        }

        return transferFrame;
    }

    /// <summary>
    /// Seeks to a point at or before target, then decodes forward and returns the first frame whose
    /// PTS reaches the target PTS; the caller owns the returned frame.
    /// </summary>
    public DecodedFrame SeekToTime(TimeSpan target)
    {
        lock (syncRoot)
        {
            EnsureOpen();

            if (stillFrame is not null)
            {
                DecodedFrame copy;

                copy = stillFrame.Clone();
                // The clone reports the requested time rather than the still frame's own position.
                copy.TimelinePositionSeconds = target.TotalSeconds;
                return copy;
            }

            double maxSeconds;
            long targetPts;
            int result;

            // With no known duration there is no upper clamp.
            maxSeconds = Duration.TotalSeconds > 0.0
                ? Duration.TotalSeconds
                : double.MaxValue;

            // For 2.5 seconds and a 1/90000 time base this gives 225000; negative targets clamp to
            // 0.
            targetPts = (long)Math.Round(Math.Clamp(target.TotalSeconds, 0.0, maxSeconds) / timeBaseSeconds);
            // AVSEEK_FLAG_BACKWARD lands at or before the target so forward decoding can reach it.
            result = ffmpeg.av_seek_frame(formatContext, videoStreamIndex, targetPts, ffmpeg.AVSEEK_FLAG_BACKWARD);

            if (result < 0)
            {
                throw new FFmpegException("Seek operation failed.", result);
            }

            // Flushing drops frames buffered from before the seek, and clearing the flag lets
            // FeedNextPacket read again after an earlier end of stream.
            ffmpeg.avcodec_flush_buffers(codecContext);
            endOfStreamSent = false;

            DecodedFrame? current;
            DecodedFrame? previous;
            int decodedCount;
            int maxFrames;

            previous = null;
            decodedCount = 0;
            // Allows 15 seconds of frames with a floor of 600: 30 fps gives 450, raised to 600,
            // and 60 fps gives 900; an unknown rate gives 375, also raised to 600.
            maxFrames = Math.Max(600, (int)(FramesPerSecond > 0.0 ? FramesPerSecond * 15.0 : 375.0));

            while ((current = this.DecodeNextFrame()) != null)
            {
                // Frames without a valid timestamp never end the search.
                if (current.HasValidTimestamp && current.Pts >= targetPts)
                {
                    // Only the latest earlier frame is kept alive, so at most two decoded frames
                    // exist at once.
                    previous?.Dispose();
                    return current;
                }

                previous?.Dispose();
                previous = current;

                // On hitting the cap or the end of stream, the last decoded frame is returned,
                // which is null if nothing was decoded.
                if (++decodedCount > maxFrames)
                {
                    break;
                }
            }

            return previous!;
        }
    }

    /// <summary>
    /// Frame 120 at 24 fps becomes 5 seconds; the rate is read before SeekToTime takes the lock.
    /// </summary>
    public DecodedFrame SeekToFrameIndex(long index)
    {
        if (FramesPerSecond <= 0.0)
        {
            throw new InvalidOperationException("Frame rate information is unavailable.");
        }

        return SeekToTime(TimeSpan.FromSeconds(index / FramesPerSecond));
    }

    /// <summary>
    /// Returns null once the codec has been drained at end of stream.
    /// </summary>
    public DecodedFrame? GetNextFrame()
    {
        lock (syncRoot)
        {
            EnsureOpen();
            return this.DecodeNextFrame();
        }
    }

    /// <summary>
    /// A received frame is wrapped with the time base, a try-again code feeds one more packet and
    /// retries, end of file yields null, and any other code throws. The same frame object is passed
    /// on every call.
    /// </summary>
    private DecodedFrame? DecodeNextFrame()
    {
        while (true)
        {
            int r = ffmpeg.avcodec_receive_frame(codecContext, frame);
            if (r == 0)
            {
                return DecodedFrame.Wrap(frame, timeBaseSeconds);
            }
            if (r == AverrorTryAgain)
            {
                // After the flush packet has been sent, FeedNextPacket returns at once and the
                // draining codec eventually reports end of file, which ends this loop.
                FeedNextPacket();
                continue;
            }
            if (r == ffmpeg.AVERROR_EOF)
            {
                return null;
            }
            throw new FFmpegException("Failed to receive decoded frame.", r);
        }
    }

    /// <summary>
    /// Reads packets until one belongs to the video stream and sends it to the codec; at end of
    /// file it sends a null packet instead, putting the codec into drain mode.
    /// </summary>
    private unsafe void FeedNextPacket()
    {
        if (endOfStreamSent)
        {
            return;
        }

        while (true)
        {
            int result;

            result = ffmpeg.av_read_frame(formatContext, packet);
            if (result < 0)
            {
                if (result == ffmpeg.AVERROR_EOF)
                {
                    ffmpeg.avcodec_send_packet(codecContext, null);
                    endOfStreamSent = true;
                    return;
                }
                throw new FFmpegException("Failed to read next media packet.", result);
            }

            // Packets from every other stream are discarded.
            if (packet->stream_index == videoStreamIndex)
            {
                ffmpeg.avcodec_send_packet(codecContext, packet);
                ffmpeg.av_packet_unref(packet);
                return;
            }

            ffmpeg.av_packet_unref(packet);
        }
    }

    /// <summary>
    /// Scans the codec's hardware configs in index order until avcodec_get_hw_config returns null,
    /// and creates a D3D11VA device only if some config offers that device type with hardware
    /// frames context support. It returns true only when creation succeeded and wrote a non-null
    /// context.
    /// </summary>
    private static unsafe bool TryCreateD3D11Device(AVCodec* codec, AVBufferRef** deviceContext)
    {
        bool supported = false;
        AVCodecHWConfig* config = null;
        int configIndex = 0;

        while ((config = ffmpeg.avcodec_get_hw_config(codec, configIndex)) is not null)
        {
            if (config->methods != 0 &&
                (config->methods & HwConfigMethodHwFramesContext) != 0 &&
                config->device_type == AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA)
            {
                supported = true;
                break;
            }
            configIndex++;
        }

        if (!supported)
        {
            return false;
        }

        return ffmpeg.av_hwdevice_ctx_create(
            deviceContext,
            AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA,
            null,
            null,
            0) >= 0 && *deviceContext != null;
    }

    /// <summary>
    /// The disposed check comes first, so a disposed decoder reports that rather than being
    /// unopened.
    /// </summary>
    private void EnsureOpen()
    {
        ObjectDisposedException.ThrowIf(disposed, this);

        if (formatContext is null)
        {
            throw new InvalidOperationException("A media file has not been opened.");
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
    }

    /// <summary>
    /// Frees hardware frames and the device first, then the frame, packet and codec context, and
    /// the format context last, then resets every field and property so IsOpen becomes false. Each
    /// pointer is copied to a local because the free functions take its address.
    /// </summary>
    private void ReleaseResources()
    {
        if (hwFrameReference is not null)
        {
            AVFrame* pointer;

            pointer = hwFrameReference;
            ffmpeg.av_frame_free(&pointer);
            hwFrameReference = null;
        }

        if (transferFrame is not null)
        {
            AVFrame* pointer;

            pointer = transferFrame;
            ffmpeg.av_frame_free(&pointer);
            transferFrame = null;
        }

        if (hwDeviceContext is not null)
        {
            AVBufferRef* pointer;

            pointer = hwDeviceContext;
            ffmpeg.av_buffer_unref(&pointer);
            hwDeviceContext = null;
        }

        if (frame is not null)
        {
            AVFrame* pointer;

            pointer = frame;
            ffmpeg.av_frame_free(&pointer);
            frame = null;
        }

        if (packet is not null)
        {
            AVPacket* pointer;

            pointer = packet;
            ffmpeg.av_packet_free(&pointer);
            packet = null;
        }

        if (codecContext is not null)
        {
            AVCodecContext* pointer;

            pointer = codecContext;
            ffmpeg.avcodec_free_context(&pointer);
            codecContext = null;
        }

        if (formatContext is not null)
        {
            AVFormatContext* pointer;

            pointer = formatContext;
            ffmpeg.avformat_close_input(&pointer);
            formatContext = null;
        }

        videoStreamIndex = -1;
        endOfStreamSent = false;
        timeBaseSeconds = 0.0;

        if (stillFrame is not null)
        {
            stillFrame.Dispose();
            stillFrame = null;
        }
        Width = 0;
        Height = 0;
        PixelFormat = 0;
        IsHardwareDecoding = false;
        FramesPerSecond = 0.0;
        Duration = TimeSpan.Zero;
        SourcePath = null;
    }

    /// <summary>
    /// Repeated calls return without effect, and the lock keeps disposal from running during a
    /// decode or open.
    /// </summary>
    public void Dispose()
    {
        lock (syncRoot)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            ReleaseResources();
        }
    }
}
