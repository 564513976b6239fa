/*
 * Recycles FrameSurface buffers through a lock-free stack capped at _maxPooled entries.
 * _sizeInPool counts them and is adjusted with Interlocked around each push and pop. After
 * Shutdown, Acquire only allocates new surfaces and Return frees buffers instead of storing them.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace WelvoVan.Media.Wpf;
public sealed class FrameSurfacePool
{
    private readonly ConcurrentStack<FrameSurface> _pool = new();
    private readonly int _maxPooled;
    private int _sizeInPool;
    private volatile bool _isShuttingDown;

    public int SizeInPool => Volatile.Read(ref _sizeInPool);

    public FrameSurfacePool(int maxPooled = 8)
    {
        _maxPooled = Math.Max(1, maxPooled);
    }

    public FrameSurface Acquire(int width, int height)
    {
        if (_isShuttingDown)
        {
            return new FrameSurface(width, height);
        }

        if (_pool.TryPop(out FrameSurface? surface))
        {
            Interlocked.Decrement(ref _sizeInPool);

            if (surface.Width == width && surface.Height == height)
            {
                // A reused surface keeps its previous timeline position, render id and pixels.
                return surface;
            }

            // A popped surface of another size is resized, which reallocates its buffer.
            surface.Resize(width, height);
            return surface;
        }

        return new FrameSurface(width, height);
    }

    public void Return(FrameSurface surface)
    {
        if (surface == null)
        {
            return;
        }

        if (_isShuttingDown)
        {
            surface.FreeBuffer();
            return;
        }

        // The increment reserves a slot first. If that goes past the cap, the reservation is
        // undone and the buffer freed, so concurrent returns cannot push the count above
        // _maxPooled.
        if (Interlocked.Increment(ref _sizeInPool) <= _maxPooled)
        {
            _pool.Push(surface);
        }
        else
        {
            Interlocked.Decrement(ref _sizeInPool);
            surface.FreeBuffer();
        }
    }

    public void Shutdown()
    {
        _isShuttingDown = true;

        while (_pool.TryPop(out FrameSurface? surface))
        {
            surface.FreeBuffer();
        }

        Interlocked.Exchange(ref _sizeInPool, 0);
    }
}
