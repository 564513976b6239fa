/*
 * Owns one unmanaged BGRA pixel buffer of width × height × 4 bytes, tagged with a timeline
 * position, a render id and a source frame index. The buffer is allocated with NativeMemory in the
 * constructor and again by Resize. FreeBuffer releases it, and both Dispose and the finalizer call
 * FreeBuffer. FreeBuffer zeroes the pointer, so later calls do nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace WelvoVan.Media.Wpf;
public unsafe sealed class FrameSurface : IDisposable
{
    private nint _pointerPosition; // BGRA
    private int _width;
    private int _height;
    private double _timelinePositionSeconds;
    private long _renderId;

    private readonly long _sourceFrameIndex;

    public FrameSurface(int width, int height, double timelinePositionSeconds = 0, long sourceFrameIndex = -1)
    {
        Width = width;
        Height = height;
        TimelinePositionSeconds = timelinePositionSeconds;
        _sourceFrameIndex = sourceFrameIndex;
        // A 1920×1080 surface gets 8,294,400 bytes here, and NativeMemory.Alloc leaves that memory
        // uncleared.
        _pointerPosition = (nint)NativeMemory.Alloc((nuint)(width * height * 4));
    }

    public nint Pointer => _pointerPosition;
    public int Width
    {
        get => _width;
        private set => _width = value;
    }

    public int Height
    {
        get => _height;
        private set => _height = value;
    }

    public double TimelinePositionSeconds
    {
        get => _timelinePositionSeconds;
        set => _timelinePositionSeconds = value;
    }

    public long RenderId
    {
        get => _renderId;
        set => _renderId = value;
    }

    /// <summary>
    /// Rows are packed with no padding, so a 1920-pixel row is 7,680 bytes.
    /// </summary>
    public int Stride => Width * 4;

    public long SourceFrameIndex => _sourceFrameIndex;

    public void Resize(int width, int height)
    {
        // The same size keeps the buffer and its old pixels; any other size throws the contents
        // away with the old buffer.
        if (width == Width && height == Height)
            return;

        FreeBuffer();
        Width = width;
        Height = height;
        _pointerPosition = (nint)NativeMemory.Alloc((nuint)(width * height * 4));
    }

    public void FreeBuffer()
    {
        if (_pointerPosition != nint.Zero)
        {
            NativeMemory.Free((void*)_pointerPosition);
            _pointerPosition = nint.Zero;
        }
    }

    public void Dispose()
    {
        FreeBuffer();
        GC.SuppressFinalize(this);
    }

    ~FrameSurface()
    {
        FreeBuffer();
    }

    public static FrameSurface FromByteArray(byte[] bgra, int width, int height, double timelinePositionSeconds = 0, long sourceFrameIndex = -1)
    {
        var surface = new FrameSurface(width, height, timelinePositionSeconds, sourceFrameIndex);
        // At most the buffer size is copied; a shorter array leaves the rest of the buffer
        // uninitialized.
        int bytesToCopy = Math.Min(bgra.Length, width * height * 4);
        Marshal.Copy(bgra, 0, surface._pointerPosition, bytesToCopy);
        return surface;
    }
}
