namespace WelvoVan.Services.BackgroundRemoval;

/// <summary>
/// Result of a background-removal matting pass: the matte, the dimensions, and a copy of the
/// source pixels the matte was computed against.
/// </summary>
public sealed class MatteResult
{
  /// <summary>Width of the source frame in pixels.</summary>
  public int Width;
  /// <summary>Height of the source frame in pixels.</summary>
  public int Height;

  /// <summary>Source pixels, 3 bytes per pixel, row-major, length = Width * Height * 3.</summary>
  public byte[] Rgb = System.Array.Empty<byte>();
  /// <summary>Per-pixel foreground probability, 0..255 (0 = background, 255 = foreground), length = Width * Height.</summary>
  public byte[] Alpha = System.Array.Empty<byte>();
}
