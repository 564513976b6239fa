/*
 * Gathers one layer's composite settings as a single sequential struct: transform, source crop,
 * opacity and blending, colour adjustments, chromakey, transition, blur, film grain and vignette.
 * It has 47 four-byte float and int fields, 188 bytes in all.
 */
using System.Runtime.InteropServices;

namespace WelvoVan.NativeCore;

/// <summary>
/// Sequential layout keeps the declared order, so moving or inserting a field shifts every later
/// offset. Flags are int rather than bool so each field stays four bytes and the struct stays
/// blittable.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct NC_GpuLayerParams
{
    public float PosX; public float PosY;
    public float ScaleX; public float ScaleY;
    public float RotationDeg;
    public int FlipH; public int FlipV;
    public float SrcX0; public float SrcY0;
    public float SrcX1; public float SrcY1;
    public float CropCornerRadius; public float CropFeather;
    public float Opacity;
    public int BlendMode; public int HasAlpha;
    public float Brightness; public float Contrast;
    public float Saturation; public float Temperature;
    public float Tint; public float Exposure;
    public float Gamma; public float Hue;
    public float Grayscale; public float Sepia;
    public int InvertColors;
    public float SharpenAmount; public float PixelateSize;
    public int ChromakeyEnabled;
    public float ChromakeyR; public float ChromakeyG; public float ChromakeyB;
    public float ChromakeySimilarity; public float ChromakeySmoothness;
    public int TransitionKind; public float TransitionProgress; public int IsTransitionOutgoing;
    public float BlurRadius;
    public float FilmGrainAmount; public float FilmGrainSize; public int FilmGrainColor; public float FilmGrainSeed;
    public float VignetteAmount; public float VignetteMidpoint; public float VignetteRoundness; public float VignetteFeather;

    /// <summary>
    /// Zero-filled except for these values: unit scale, a 0..1 source rectangle, full opacity,
    /// gamma 1, grain size 1 and the two vignette values at 50. All flags and other effect amounts
    /// therefore start at zero.
    /// </summary>
    public static NC_GpuLayerParams Default => new()
    {
        ScaleX = 1, ScaleY = 1,
        SrcX1 = 1, SrcY1 = 1,
        Opacity = 1,
        Gamma = 1,
        FilmGrainSize = 1,
        VignetteMidpoint = 50,
        VignetteFeather = 50,
    };
}
