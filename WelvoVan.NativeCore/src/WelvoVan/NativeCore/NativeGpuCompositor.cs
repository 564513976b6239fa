/*
 * Wraps an opaque native GPU compositor handle: TryCreate obtains it, EnsureSize resizes it, and
 * each frame runs through BeginFrame, one DrawLayer call per layer, then EndFrameReadback into a
 * caller buffer. Every native call reports success as a zero return, which the wrapper turns into
 * a bool. The wrapper tracks only the handle and a disposed flag. It does not record whether a
 * frame is open, so the order of calls within a frame is not checked here. Dispose or the
 * finalizer releases the handle at most once, after which every frame and resize method returns
 * false.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using WelvoVan.StringTable;

namespace WelvoVan.NativeCore;

/// <summary>
/// NativeGpuCompositor — native GPU compositor with transition shader passes.
/// Per-layer draw from packed BGRA buffers, then GPU -> readback into a
/// caller-provided BGRA buffer. Per-layer control metadata crosses the
/// interface as the flat NC_GpuLayerParams struct.
/// </summary>
public sealed class NativeGpuCompositor : IDisposable
{
    /// <summary>
    /// Opaque native pointer. Zero means no compositor, and the frame and resize methods test it
    /// before any native call.
    /// </summary>
    private nint _handle;
    private bool _disposed;

    /// <summary>
    /// Width and Height are always stored rounded down to an even value with a floor of 2. For
    /// example, 1921×1081 is kept as 1920×1080.
    /// </summary>
    public int Width { get; private set; }
    public int Height { get; private set; }

    public bool IsReady => !_disposed && _handle != 0;

    private NativeGpuCompositor(nint handle, int width, int height)
    {
        _handle = handle;
        Width = width;
        Height = height;
    }

    /// <summary>
    /// Returns null when the native compositor is unavailable.
    /// </summary>
    public static NativeGpuCompositor? TryCreate(int width, int height)
    {
        // Non-positive sizes return null without touching the native library.
        if (width <= 0 || height <= 0) return null;
        try
        {
            // Success needs both a zero status and a non-zero handle, so a call that reports
            // success without a handle is treated as unavailable.
            if (nc_gpu_create(width, height, out nint h) == 0 && h != 0)
                return new NativeGpuCompositor(h, Math.Max(2, width & ~1), Math.Max(2, height & ~1));
        }
        catch
        {
            // DllNotFoundException / EntryPointNotFoundException (older DLL) — not available
        }
        // Reached when native creation fails or when the library or entry point could not be
        // loaded.
        return null;
    }

    public bool EnsureSize(int width, int height)
    {
        if (_disposed || _handle == 0) return false;
        // Clearing the lowest bit makes the size even, and Math.Max raises it to at least 2. Width
        // 801 becomes 800, and width 1 becomes 0 and then 2.
        int w = Math.Max(2, width & ~1);
        int h = Math.Max(2, height & ~1);
        // If the rounded size is unchanged, the native resize is skipped entirely.
        if (w == Width && h == Height) return true;
        // On a non-zero status, Width and Height keep their previous values.
        if (nc_gpu_resize(_handle, w, h) == 0)
        {
            Width = w;
            Height = h;
            return true;
        }
        return false;
    }

    public bool BeginFrame()
    {
        if (_disposed || _handle == 0) return false;
        return nc_gpu_begin_frame(_handle) == 0;
    }

    public unsafe bool DrawLayer(byte* bgraPixels, int srcWidth, int srcHeight,
        int srcStride, ref NC_GpuLayerParams layerParams)
    {
        // A null source pointer is rejected before the native call.
        if (_disposed || _handle == 0 || bgraPixels == null) return false;
        return nc_gpu_draw_layer(_handle, bgraPixels, srcWidth, srcHeight, srcStride, ref layerParams) == 0;
    }

    /// <summary>
    /// Kind label -> native transition id (0 for empty or unknown kinds).
    /// </summary>
    public static int MapTransitionKind(string? kind)
    {
        // Null, empty or whitespace-only labels map to 0 without touching the string table.
        if (string.IsNullOrWhiteSpace(kind)) return 0;
        // Trimming and lower-casing make the match ignore case and surrounding spaces. A table
        // entry that contains upper-case letters could therefore never match.
        string key = kind.Trim().ToLowerInvariant();
        // Each group of table entries maps to one transition id from 1 to 7. Groups are tested in
        // order, and the first equal entry wins. Each entry is decoded and cached by StringDecoder
        // on first use.
        if (key == StringDecoder.GetStringSlot3() || key == StringDecoder.GetStringSlot4()
            || key == StringDecoder.GetStringSlot8() || key == StringDecoder.GetStringSlot9()
            || key == StringDecoder.GetStringSlot11() || key == StringDecoder.GetStringSlot12()) return 1;
        if (key == StringDecoder.GetStringSlot5() || key == StringDecoder.GetStringSlot13()
            || key == StringDecoder.GetStringSlot15()) return 2;
        if (key == StringDecoder.GetStringSlot6() || key == StringDecoder.GetStringSlot16()
            || key == StringDecoder.GetStringSlot19()) return 3;
        if (key == StringDecoder.GetStringSlot17() || key == StringDecoder.GetStringSlot20()
            || key == StringDecoder.GetStringSlot21()) return 4;
        if (key == StringDecoder.GetStringSlot7() || key == StringDecoder.GetStringSlot14()
            || key == StringDecoder.GetStringSlot18()) return 5;
        if (key == StringDecoder.GetStringSlot10() || key == StringDecoder.GetStringSlot22()
            || key == StringDecoder.GetStringSlot24()) return 6;
        if (key == StringDecoder.GetStringSlot23() || key == StringDecoder.GetStringSlot25()) return 7;
        // A label matching none of the entries falls back to 0, the same result as an empty label.
        return 0;
    }

    /// <summary>
    /// GPU -> readback into the caller's packed BGRA row-laid buffer.
    /// </summary>
    public unsafe bool EndFrameReadback(byte* outBgra, int outStride)
    {
        // Only the output pointer is checked here, and outStride is passed through to the native
        // call unchanged.
        if (_disposed || _handle == 0 || outBgra == null) return false;
        return nc_gpu_end_frame_readback(_handle, outBgra, outStride) == 0;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before the native destroy, so a repeated call or a throwing destroy
        // cannot release the handle twice.
        _disposed = true;
        if (_handle != 0)
        {
            // Any exception from the native destroy, including a library load failure, is
            // swallowed so that disposal always completes and the handle is cleared.
            try { nc_gpu_destroy(_handle); }
            catch { }
            _handle = 0;
        }
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// If a caller never disposes, the finalizer runs the same path and releases the handle on the
    /// finalizer thread.
    /// </summary>
    ~NativeGpuCompositor() => Dispose();

    // ---- P/Invoke -------------------------------------------------------------

    private const string Lib = "NativeCore.dll";

    /// <summary>
    /// DllImport binds each export on its first call, which is why TryCreate catches load and
    /// entry-point failures instead of the constructor.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int nc_gpu_create(int width, int height, out nint gpu);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int nc_gpu_destroy(nint gpu);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int nc_gpu_resize(nint gpu, int width, int height);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int nc_gpu_begin_frame(nint gpu);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int nc_gpu_draw_layer(nint gpu, byte* srcBgra,
        int srcWidth, int srcHeight, int srcStride, ref NC_GpuLayerParams layerParams);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int nc_gpu_end_frame_readback(nint gpu, byte* outBgra, int outStride);
}
