using static WelvoVan.Media.Localization.Strings;
using FFmpeg.AutoGen;

namespace WelvoVan.Media;

/// <summary>
/// Конвертер пиксельного формата кадра в packed BGR24/BGRA. Контекст sws_scale
/// фиксирован на размерах исходного и целевого кадров; при их изменении
/// конвертер нужно создать заново.
/// </summary>
public sealed unsafe class FrameConverter : IDisposable
{
    // SWS_BILINEAR | SWS_ACCURATE_RND
    private const int ScaleFlags = 262146;

    /// <summary>
    /// There is one context per output format, both fixed to the same source and target sizes, and
    /// both are freed in Dispose.
    /// </summary>
    private SwsContext* _swsContext;
    private SwsContext* _swsContextBgra;
    private readonly int _width, _height;
    private readonly int _ow, _oh;
    private readonly AVPixelFormat _sourceFormat;
    private bool _disposed;

    public FrameConverter(int width, int height, AVPixelFormat sourceFormat, int targetWidth = 0, int targetHeight = 0)
    {
        _width = width;
        _height = height;
        // A target size of 0 or less means no scaling: the output keeps the source size.
        _ow = targetWidth > 0 ? targetWidth : width;
        _oh = targetHeight > 0 ? targetHeight : height;
        _sourceFormat = sourceFormat;
        _swsContext = Create(AVPixelFormat.AV_PIX_FMT_BGR24);
        _swsContextBgra = Create(AVPixelFormat.AV_PIX_FMT_BGRA);
    }

    private SwsContext* Create(AVPixelFormat target)
    {
        var ctx = ffmpeg.sws_getContext(_width, _height, _sourceFormat,
            _ow, _oh, target, ScaleFlags, null, null, null);
        if (ctx == null)
            throw new InvalidOperationException(
                T("FFmpeg.CreateConversionContext", _width, _height, (int)_sourceFormat, _ow, _oh, target));
        // Матрица YUV->RGB по размеру источника: 709 для 720+ строк или 1280+ столбцов, иначе 601.
        var coefs = *(int_array4*)ffmpeg.sws_getCoefficients(_height >= 720 || _width >= 1280
            ? ffmpeg.SWS_CS_ITU709 : ffmpeg.SWS_CS_ITU601);
        var identity = *(int_array4*)ffmpeg.sws_getCoefficients(ffmpeg.SWS_CS_DEFAULT);
        // Limited-range input and full-range output; brightness 0, contrast 1<<16 and saturation
        // 1<<16 are the neutral 16.16 values.
        ffmpeg.sws_setColorspaceDetails(ctx, ref coefs, 0, ref identity, 1, 0, 1 << 16, 1 << 16);
        return ctx;
    }

    /// <summary>Ширина выходного изображения (после масштабирования).</summary>
    public int OutputWidth => _ow;

    /// <summary>Высота выходного изображения (после масштабирования).</summary>
    public int OutputHeight => _oh;

    /// <summary>
    /// These arrays are reused across calls to avoid allocating per frame, so one converter must
    /// not be used from several threads at once.
    /// </summary>
    private readonly byte*[] _srcData = new byte*[4];
    private readonly int[] _srcLineSize = new int[4];
    private readonly byte*[] _dstData = new byte*[4];
    private readonly int[] _dstLineSize = new int[4];

    /// <summary>
    /// Конвертирует кадр в packed BGR24 (3 байта/пиксель). Параметр scratch можно
    /// предоставить, чтобы переиспользовать буфер вывода на каждом кадре. Плоскости
    /// источника берутся из полей AVFrame.data и linesize.
    /// </summary>
    public byte[] Convert(DecodedFrame frame, byte[]? scratch = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ValidateFrame(frame);

        // Rows are packed with no padding, so stride equals width times 3. For example, 1920 wide
        // gives 5760 bytes per row and 1080 rows give 6,220,800 bytes.
        var linesize = _ow * 3;
        // A scratch buffer that is too small is replaced, not resized. Callers must keep the
        // returned array to benefit from reuse, and a larger buffer keeps extra bytes past the
        // image.
        if (scratch == null || scratch.Length < _oh * linesize)
            scratch = new byte[_oh * linesize];

        Scale(frame, _swsContext, 3, scratch);
        return scratch;
    }

    /// <summary>
    /// Converts a frame to BGRA (4 bytes/pixel).
    /// If scratch is provided, it is reused between frames.
    /// </summary>
    public byte[] ConvertToBgra(DecodedFrame frame, byte[]? scratch = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ValidateFrame(frame);

        var linesize = _ow * 4;
        if (scratch == null || scratch.Length < _oh * linesize)
            scratch = new byte[_oh * linesize];

        Scale(frame, _swsContextBgra, 4, scratch);
        return scratch;
    }

    /// <summary>
    /// Converts a frame directly into an unmanaged BGRA destination, avoiding an
    /// intermediate frame buffer. The destination rows are width * 4 bytes apart.
    /// </summary>
    public void ConvertToBgra(DecodedFrame frame, nint destPtr,
        int width, int height)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ValidateFrame(frame);
        // The destination stride is computed from the width argument and not from OutputWidth, so
        // the caller's buffer must match the output size the context was built with.
        int linesize = width * 4;
        _srcData[0] = frame.GetData(0);
        _srcData[1] = frame.GetData(1);
        _srcData[2] = frame.GetData(2);
        _srcData[3] = frame.GetData(3);
        _srcLineSize[0] = frame.GetLinesize(0);
        _srcLineSize[1] = frame.GetLinesize(1);
        _srcLineSize[2] = frame.GetLinesize(2);
        _srcLineSize[3] = frame.GetLinesize(3);
        _dstData[0] = (byte*)destPtr;
        _dstData[1] = null;
        _dstData[2] = null;
        _dstData[3] = null;
        _dstLineSize[0] = linesize;
        _dstLineSize[1] = 0;
        _dstLineSize[2] = 0;
        _dstLineSize[3] = 0;
        // The source slice covers all _height rows; sws_scale writes OutputHeight rows into
        // destPtr.
        ffmpeg.sws_scale(_swsContextBgra, _srcData, _srcLineSize, 0, _height,
            _dstData, _dstLineSize);
    }

    private void Scale(DecodedFrame frame, SwsContext* context, int bytesPerPixel, byte[] scratch)
    {
        // The managed array is pinned only for the duration of sws_scale. The native side never
        // keeps the pointer.
        fixed (byte* dst = scratch)
        {
            var linesize = _ow * bytesPerPixel;
            // All four planes are passed. Unused planes of packed formats are null in AVFrame and
            // are ignored by sws_scale.
            _srcData[0] = frame.GetData(0); _srcData[1] = frame.GetData(1); _srcData[2] = frame.GetData(2); _srcData[3] = frame.GetData(3);
            _srcLineSize[0] = frame.GetLinesize(0); _srcLineSize[1] = frame.GetLinesize(1); _srcLineSize[2] = frame.GetLinesize(2); _srcLineSize[3] = frame.GetLinesize(3);
            _dstData[0] = dst; _dstData[1] = null; _dstData[2] = null; _dstData[3] = null;
            _dstLineSize[0] = linesize; _dstLineSize[1] = 0; _dstLineSize[2] = 0; _dstLineSize[3] = 0;
            ffmpeg.sws_scale(context, _srcData, _srcLineSize, 0, _height,
                _dstData, _dstLineSize);
        }
    }

    private void ValidateFrame(DecodedFrame frame)
    {
        // Only the size is checked. A frame with the same size but another pixel format is not
        // rejected here.
        if (frame.Width != _width || frame.Height != _height)
            throw new ArgumentException(T("FFmpeg.FrameSizeMismatch"),
                nameof(frame));
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Each context is nulled after freeing, so repeated Dispose calls are harmless.
        if (_swsContext != null) { ffmpeg.sws_freeContext(_swsContext); _swsContext = null; }
        if (_swsContextBgra != null) { ffmpeg.sws_freeContext(_swsContextBgra); _swsContextBgra = null; }
    }
}
