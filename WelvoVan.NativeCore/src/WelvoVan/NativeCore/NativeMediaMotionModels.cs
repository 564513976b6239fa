/*
 * Defines the structs exchanged with the native decoder and probe. Field order and field types
 * make up the binary layout, so reordering or retyping a field changes what the native side reads
 * and writes.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelvoVan.NativeCore;

/// <summary>
/// Decoded frame descriptor returned by the native decoder.
/// </summary>
public struct NativeFrameInfo
{
    public int Width;
    public int Height;
    public int PixelFormat;
    public double PtsSeconds;
    public double TimelineSeconds;
    public long FrameIndex;
    public nint DataPointer;
    public int Stride;
    public int DataSize;
}

/// <summary>
/// Probe info (NC_MediaInfo mirror) — fixed char buffers = lossless ANSI strings.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct NativeMediaInfo
{
    public double DurationSeconds;
    public int Width;
    public int Height;
    public double Fps;
    public int HasVideo;
    public int HasAudio;
    public int Orientation;

    /// <summary>
    /// Each ByValTStr string is an inline ANSI character array of SizeConst bytes inside the
    /// struct. These sizes take part in the layout, so they must stay equal to the native field
    /// sizes.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
    public string VideoCodec;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
    public string AudioCodec;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)]
    public string ContainerName;

    public int BitsPerRawSample;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
    public string PixelFormat;
}
