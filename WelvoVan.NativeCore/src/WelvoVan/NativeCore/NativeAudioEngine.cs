/*
 * Wraps the native audio mixer as a disposable object. The constructor creates the mixer,
 * AddSource returns ids, and reads, seeks and queries pass the handle and those ids straight to
 * the native calls. After Dispose clears the handle, the raw-pointer reads return 0 samples while
 * most other members throw ObjectDisposedException.
 */
using System;
using NativeInterop;

namespace WelvoVan.NativeCore;

/// <summary>
/// Owns one native mixer handle. Source management, seeking, queries, the pointer Read and the array
/// ReadSource all take _lock. The other Read and ReadSource overloads never take it and go to the
/// native side directly.
/// </summary>
public sealed class NativeAudioEngine : IDisposable
{
    /// <summary>
    /// Holds zero until the mixer is created and again after Dispose, and IsAvailable reads it.
    /// </summary>
    private IntPtr _handle;
    private bool _disposed;
    private readonly object _lock = new();

    public bool IsAvailable => _handle != IntPtr.Zero && !_disposed;

    public NativeAudioEngine(int sampleRate = 44100, int channels = 2)
    {
        // The handle is written through out. A non-zero status throws, so the caller never
        // receives an engine from a failed create.
        var rc = NativeMethods.AudioMixerCreate(sampleRate, channels, out _handle);
        if (rc != 0)
            throw new InvalidOperationException($"nc_audio_mixer_create failed: {rc}");
    }

    // ---- Source management ----

    public int AddSource(string filePath, double sourceOffsetSeconds, double volume, double pan, float speed, bool isReversed)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_lock)
        {
            // The bool becomes the native 1/0 flag and the id comes back through out. That id is
            // the key for RemoveSource, UpdateSource, SeekSource and the per-source reads and
            // queries.
            var rc = NativeMethods.AudioMixerAddSource(
                _handle, filePath, sourceOffsetSeconds, volume, pan, speed,
                isReversed ? 1 : 0, out var sourceId);
            if (rc != 0)
                throw new InvalidOperationException($"nc_audio_mixer_add_source failed: {rc}");
            return sourceId;
        }
    }

    public void RemoveSource(int sourceId)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_lock)
        {
            // The native status is discarded, so nothing here reports a failed removal.
            NativeMethods.AudioMixerRemoveSource(_handle, sourceId);
        }
    }

    // ---- Read ----

    public unsafe int Read(float* destBuffer, int maxSamples)
    {
        lock (_lock)
        {
            // Checked inside the lock, so Dispose cannot destroy the handle between this test and
            // the read. A disposed engine yields 0 samples rather than throwing.
            if (_disposed || _handle == IntPtr.Zero) return 0;
            return NativeMethods.AudioMixerRead(_handle, (IntPtr)destBuffer, maxSamples);
        }
    }

    public unsafe int Read(float[] destBuffer, int maxSamples)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // fixed pins the array only while the native call runs, and this overload takes no lock.
        fixed (float* ptr = destBuffer)
            return NativeMethods.AudioMixerRead(_handle, (IntPtr)ptr, maxSamples);
    }

    // ---- Seek ----

    public void Seek(double timelineSeconds)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_lock)
        {
            // The timeline position moves the whole mixer, and the status is discarded. SeekSource
            // below moves one source in its own time.
            NativeMethods.AudioMixerSeek(_handle, timelineSeconds);
        }
    }

    public void SeekSource(int sourceId, double sourceSeconds)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_lock)
        {
            NativeMethods.AudioSourceSeek(_handle, sourceId, sourceSeconds);
        }
    }

    // ---- Source properties ----

    public void UpdateSource(int sourceId, double volume, double pan, double sourceOffsetSeconds)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_lock)
        {
            NativeMethods.AudioMixerUpdateSource(_handle, sourceId, volume, pan, sourceOffsetSeconds);
        }
    }

    // ---- Properties ----

    public int SourceCount
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            lock (_lock)
            {
                return NativeMethods.AudioMixerSourceCount(_handle);
            }
        }
    }

    public unsafe int ReadSource(int sourceId, float* destBuffer, int maxSamples)
    {
        // Returns 0 samples once disposed instead of throwing, and takes no lock.
        if (_disposed || _handle == IntPtr.Zero) return 0;
        return NativeMethods.AudioSourceRead(_handle, sourceId, (IntPtr)destBuffer, maxSamples);
    }

    public unsafe int ReadSource(int sourceId, float[] destBuffer, int maxSamples)
    {
        lock (_lock)
        {
            // Here the disposed check sits inside the lock, unlike the members that check before
            // locking.
            ObjectDisposedException.ThrowIf(_disposed, this);
            fixed (float* ptr = destBuffer)
                return NativeMethods.AudioSourceRead(_handle, sourceId, (IntPtr)ptr, maxSamples);
        }
    }

    public bool IsSourceEof(int sourceId)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_lock)
        {
            // Any non-zero native flag counts as true.
            return NativeMethods.AudioSourceIsEof(_handle, sourceId) != 0;
        }
    }

    public bool IsSourceRunning(int sourceId)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_lock)
        {
            return NativeMethods.AudioSourceIsRunning(_handle, sourceId) != 0;
        }
    }

    // ---- Dispose ----

    public void Dispose()
    {
        // Repeated calls return here. Because the flag is set before the lock is taken, members
        // that check it throw or return 0 from this point.
        if (_disposed) return;
        _disposed = true;

        lock (_lock)
        {
            // Zeroing the handle after destroy makes IsAvailable false and stops the locked
            // pointer Read from passing a freed handle.
            if (_handle != IntPtr.Zero)
            {
                NativeMethods.AudioMixerDestroy(_handle);
                _handle = IntPtr.Zero;
            }
        }
    }
}
