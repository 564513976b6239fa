/*
 * Copies FrameSurface pixels into a WPF WriteableBitmap of the same size. The bitmap is recreated
 * whenever the frame size changes and is then pushed to the bound Image and to
 * PresentBitmapChanged subscribers. A cache of the last frame's render id, pointer, timeline
 * position and size lets PresentFrame skip identical repeats; InvalidateCache and Clear reset that
 * cache. WriteableBitmap belongs to the thread that created it, so any call that touches the
 * bitmap must come from that thread.
 */
using WelvoVan.Media.Wpf;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WelvoVan;
public sealed class NativeFramePresenter : IDisposable
{
    /// <summary>
    /// NaN means nothing has been presented yet, and HasPresentedFrame depends on that.
    /// </summary>
    private double _timelineForCache = double.NaN;
    private nint _pointerForCache = nint.Zero;
    private long _renderIdForCache = -1;

    private WriteableBitmap? _bitmap;
    private Image? _boundImage;

    private int _width;
    private int _height;

    private bool _disposed;

    public bool IsAvailable => !_disposed;

    public event Action<WriteableBitmap>? PresentBitmapChanged;
    public WriteableBitmap? PresentBitmap => _bitmap;
    public bool HasPresentedFrame => !double.IsNaN(_timelineForCache);
    public WriteableBitmap? CpuReadbackBitmap => _bitmap;

    public bool TryInitialize()
    {
        if (_disposed)
            return false;
        return true;
    }

    public void BindImage(Image image)
    {
        _boundImage = image;
        if (_bitmap is not null)
            _boundImage.Source = _bitmap;
    }

    public unsafe void PresentFrame(FrameSurface surface)
    {
        if (_disposed || surface is null || surface.Pointer == 0 || surface.Width <= 0 || surface.Height <= 0)
            return;

        // The pointer alone cannot identify a frame, because pooled surfaces reuse buffers, so
        // render id, timeline position (within 1e-6 s) and size must all match before the copy is
        // skipped.
        if (_renderIdForCache == surface.RenderId && _pointerForCache == surface.Pointer &&
            !double.IsNaN(_timelineForCache) && Math.Abs(_timelineForCache - surface.TimelinePositionSeconds) < 1e-6 &&
            surface.Width == _width && surface.Height == _height)
        {
            return;
        }

        bool locked = false;

        try
        {
            EnsureSwapBitmapsMatch(surface.Width, surface.Height);

            if (_bitmap is null)
                return;

            int srcStride = surface.Stride > 0 ? surface.Stride : surface.Width * 4;
            int byteCount = srcStride * surface.Height;

            _bitmap.Lock();
            locked = true;

            int dstStride = _bitmap.BackBufferStride;
            // Equal strides allow one block copy. Otherwise each row is copied separately with the
            // smaller stride, so a 4,000-byte source row going into a wider back buffer copies
            // 4,000 bytes per row.
            if (dstStride == srcStride)
            {
                Buffer.MemoryCopy(
                    (void*)surface.Pointer, (void*)_bitmap.BackBuffer,
                    dstStride * surface.Height, byteCount);
            }
            else
            {
                byte* src = (byte*)surface.Pointer;
                byte* dst = (byte*)_bitmap.BackBuffer;
                int copyBytes = Math.Min(srcStride, dstStride);
                for (int y = 0; y < surface.Height; y++)
                {
                    Buffer.MemoryCopy(
                        src + (y * srcStride), dst + (y * dstStride),
                        copyBytes, copyBytes);
                }
            }

            _bitmap.AddDirtyRect(new Int32Rect(0, 0, surface.Width, surface.Height));

            // The cache is updated only after a successful copy, so a failed present is tried
            // again when the same surface comes back.
            _timelineForCache = surface.TimelinePositionSeconds;
            _pointerForCache = surface.Pointer;
            _renderIdForCache = surface.RenderId;
        }
        catch (Exception)
        {
        }
        finally
        {
            // Unlock runs only if Lock succeeded, which keeps lock and unlock calls paired.
            if (locked && _bitmap is not null)
            {
                try
                {
                    _bitmap.Unlock();
                }
                catch (Exception)
                {
                }
            }
        }
    }

    private unsafe void EnsureSwapBitmapsMatch(int width, int height)
    {
        if (width <= 0 || height <= 0)
            return;

        // An existing bitmap of the right size is reused as it is.
        if (width == _width && height == _height && _bitmap is not null)
            return;

        _width = width;
        _height = height;

        // At 96 DPI, one pixel equals one device-independent unit. The new back buffer is then
        // zeroed, which in Bgra32 is transparent black.
        _bitmap = new WriteableBitmap(width, height, 96.0, 96.0, PixelFormats.Bgra32, null);

        try
        {
            _bitmap.Lock();
            new Span<byte>((void*)_bitmap.BackBuffer, _bitmap.BackBufferStride * height).Clear();
            _bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
            _bitmap.Unlock();
        }
        catch { }

        // The Image is rebound first so it shows the new bitmap, and subscribers are told
        // afterwards.
        if (_boundImage is not null)
            _boundImage.Source = _bitmap;

        try
        {
            PresentBitmapChanged?.Invoke(_bitmap);
        }
        catch { }
    }

    public void InvalidateCache()
    {
        _timelineForCache = double.NaN;
        _pointerForCache = nint.Zero;
        _renderIdForCache = -1;
    }

    /// <summary>
    /// Resets the cache so the next frame is always copied, then blanks the existing bitmap without
    /// changing its size.
    /// </summary>
    public unsafe void Clear()
    {
        _timelineForCache = double.NaN;
        _pointerForCache = nint.Zero;
        _renderIdForCache = -1;

        if (_disposed || _bitmap is null || _width <= 0 || _height <= 0)
            return;

        bool locked = false;
        try
        {
            _bitmap.Lock();
            locked = true;
            new Span<byte>((void*)_bitmap.BackBuffer, _bitmap.BackBufferStride * _height).Clear();
            _bitmap.AddDirtyRect(new Int32Rect(0, 0, _width, _height));
        }
        catch
        {
        }
        finally
        {
            if (locked && _bitmap is not null)
            {
                try
                {
                    _bitmap.Unlock();
                }
                catch
                {
                }
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // Once disposed, PresentFrame and Clear return early, and the event loses all subscribers.
        _disposed = true;

        PresentBitmapChanged = null;
    }
}
