using static WelvoVan.Media.Localization.Strings;
using FFmpeg.AutoGen;

namespace WelvoVan.Media;

/// <summary>
/// Декодированный кадр. Dispose высвобождает AVFrame.
/// </summary>
public sealed unsafe class DecodedFrame : IDisposable
{
    /// <summary>
    /// Owned AVFrame; it is null only after Dispose, and GetData and GetLinesize assume it is still
    /// allocated.
    /// </summary>
    private AVFrame* _frame;
    private readonly double _timeBase;
    private bool _disposed;

    internal DecodedFrame(double timeBase, long pts, int width, int height, int pixelFormat)
    {
        // The frame starts empty. Wrap fills it through av_frame_ref, so metadata set here comes
        // from the caller, not from the buffers.
        _frame = ffmpeg.av_frame_alloc();
        if (_frame == null) throw new OutOfMemoryException(T("FFmpeg.AllocatingFrame"));
        _timeBase = timeBase;
        Pts = pts;
        Width = width;
        Height = height;
        PixelFormat = pixelFormat;
    }

    /// <summary>Presentation timestamp в единицах потока.</summary>
    public long Pts { get; }

    /// <summary>Timestamp в секундах (pts * timebase).</summary>
    public double TimestampSeconds => Pts * _timeBase;

    /// <summary>
    /// Позиция таймлайна, для которой кадр декодирован (секунды).
    /// </summary>
    public double TimelinePositionSeconds { get; internal set; }

    /// <summary>Ширина кадра в пикселях.</summary>
    public int Width { get; }

    /// <summary>Высота кадра в пикселях.</summary>
    public int Height { get; }

    /// <summary>Пиксельный формат кадра (значение из AVPixelFormat в виде int).</summary>
    public int PixelFormat { get; }

    /// <summary>Есть ли у кадра валидный presentation timestamp.</summary>
    public bool HasValidTimestamp => Pts != ffmpeg.AV_NOPTS_VALUE;

    /// <summary>
    /// Создаёт кадр, ссылающийся на буферы source через av_frame_ref.
    /// </summary>
    internal static DecodedFrame Wrap(AVFrame* source, double timeBase)
    {
        var pts = source->pts;
        // Size and format are read from source before the ref, so they are fixed even if source is
        // reused or unreferenced later.
        var result = new DecodedFrame(timeBase, pts, source->width, source->height, source->format);

        // Копируем ссылки на буферы в кадр, выделенный конструктором.
        var err = ffmpeg.av_frame_ref(result._frame, source);
        if (err < 0)
        {
            // The frame allocated by the constructor would leak if the exception were thrown
            // without disposing it first.
            result.Dispose();
            throw new FFmpegException(T("FFmpeg.CopyFrame"), err);
        }
        return result;
    }

    /// <summary>
    /// Создаёт независимый кадр с общими ссылками на те же буферы. Вызывающий код
    /// управляет временем жизни возвращённого кадра.
    /// </summary>
    public DecodedFrame Clone()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The clone takes a new reference to the same buffers. Pixel data is shared and not
        // copied, and each instance must be disposed on its own.
        var clone = Wrap(_frame, _timeBase);
        // Wrap does not carry the timeline position, so it has to be copied by hand.
        clone.TimelinePositionSeconds = TimelinePositionSeconds;
        return clone;
    }

    internal byte* GetData(int plane)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _frame->data[(uint)plane];
    }

    internal int GetLinesize(int plane)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _frame->linesize[(uint)plane];
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before freeing, so a second Dispose call or the finalizer running after
        // Dispose does nothing.
        _disposed = true;
        if (_frame != null)
        {
            fixed (AVFrame** frame = &_frame)
            {
                // av_frame_free takes the address of the pointer so it can unreference the buffers
                // and null the field in one step.
                ffmpeg.av_frame_free(frame);
            }
            _frame = null;
        }
        GC.SuppressFinalize(this);
    }

    ~DecodedFrame() => Dispose();
}
