using WelvoVan.Video;

namespace WelvoVan.Media;

/// <summary>
/// Per-clip video data plus host composite state. <see cref="Opacity"/> is mutable so the
/// overlay pass can attenuate full-canvas highest-track coverage when non-opaque content sits
/// below (premultiplied alpha compositing approximation).
/// </summary>
public sealed class LayerVideoEntry
{
    public required DecodedFrame Frame { get; init; }
    /// <summary>
    /// Mutable unlike the other members, so the overlay pass can lower coverage after the entry is
    /// built; defaults to fully opaque.
    /// </summary>
    public float Opacity { get; set; } = 1f;
    /// <summary>
    /// Defaults to the normal blend mode, so entries that never set a mode composite plainly.
    /// </summary>
    public string BlendMode { get; init; } = LayerBlendModes.Normal;
    public bool HasAlpha { get; init; }
    public bool IsOccluder { get; init; }

    /// <summary>Destination rect on the timeline canvas.</summary>
    public RectF Dest { get; init; }

    /// <summary>Source UV sampling window. Flip metadata lives in <see cref="FlipH"/> / <see cref="FlipV"/>.</summary>
    public RectF Src { get; init; }

    /// <summary>
    /// Flips are kept apart from Src, so the sampling window stays unflipped and the flip is
    /// applied when sampling.
    /// </summary>
    public bool FlipH { get; init; }
    public bool FlipV { get; init; }

    public int TrackIndex { get; init; }

    /// <summary>Stable scene segment id used for scene-change diagnostics separate from effect chains.</summary>
    public long SegmentId { get; init; }

    /// <summary>Gaussian blur radius in pixels mapped to the blur shader.</summary>
    public float BlurRadius { get; init; }

    #region Transform
    /// <summary>Additional Z rotation applied after pipeline crop/flip resolve.</summary>
    public double RotationDegrees { get; init; }

    /// <summary>Center anchor horizontal position (maps directly onto <see cref="Dest"/> offsets).</summary>
    public double PositionX { get; init; }

    /// <summary>Center anchor vertical position (maps directly onto <see cref="Dest"/> offsets).</summary>
    public double PositionY { get; init; }

    /// <summary>
    /// Defaults of 1.0 leave the layer at its natural size; a zero scale collapses it to nothing.
    /// </summary>
    public double ScaleX { get; init; } = 1.0;
    public double ScaleY { get; init; } = 1.0;

    /// <summary>0–100 center anchor horizontal fraction when deriving source-crop overrides.</summary>
    public double CenterPointX { get; init; }

    /// <summary>0–100 center anchor vertical fraction when deriving source-crop overrides.</summary>
    public double CenterPointY { get; init; }

    /// <summary>Percent crop 0–100 applied on the corresponding source edge before display-oriented flips.</summary>
    public double CropLeft { get; init; }
    /// <summary>
    /// Each edge is a percent of the source, so left 10 with right 10 keeps the middle 80 percent
    /// of the width.
    /// </summary>
    public double CropTop { get; init; }
    public double CropRight { get; init; }
    public double CropBottom { get; init; }
    #endregion

    #region Filter grading (forwarded only when the adjustment stack is enabled — enforced upstream).
    public float Brightness { get; init; }

    /// <summary>Contrast change, neutral at 0 (1 is +100%).</summary>
    public float Contrast { get; init; }

    /// <summary>Saturation change, neutral at 0 (1 is +100%).</summary>
    public float Saturation { get; init; }

    public float Temperature { get; init; }
    public float Tint { get; init; }

    /// <summary>EV-like exposure delta in stops.</summary>
    public float Exposure { get; init; }

    /// <summary>Gamma curve multiplier centered on neutral 1.</summary>
    public float Gamma { get; init; } = 1f;

    public float Hue { get; init; }

    /// <summary>Grayscale amount 0..1.</summary>
    public float Grayscale { get; init; }

    /// <summary>Sepia blend amount 0..1.</summary>
    public float Sepia { get; init; }
    public bool InvertColors { get; init; }
    #endregion

    #region Effects stack forwarding
    public float CropCornerRadius { get; init; }
    public float CropFeather { get; init; }
    public float SharpenAmount { get; init; }

    /// <summary>Pixelation tile size in pixels.</summary>
    public float PixelateSize { get; init; }

    public float FilmGrainAmount { get; init; }
    /// <summary>
    /// Grain size and the vignette midpoint and feather default to nonzero values, so switching on
    /// an amount alone already gives a usable look.
    /// </summary>
    public float FilmGrainSize { get; init; } = 1f;
    public bool FilmGrainColor { get; init; }
    public float FilmGrainSeed { get; init; }
    public float VignetteAmount { get; init; }
    public float VignetteMidpoint { get; init; } = 50f;
    public float VignetteRoundness { get; init; }
    public float VignetteFeather { get; init; } = 50f;
    #endregion

    #region Chroma key forwarding
    public bool ChromakeyEnabled { get; init; }
    public float ChromakeyR { get; init; }
    public float ChromakeyG { get; init; }
    public float ChromakeyB { get; init; }
    public float ChromakeySimilarity { get; init; }
    public float ChromakeySmoothness { get; init; }
    #endregion

    #region Transition window forwarding
    /// <summary>
    /// Left null unless a transition is active.
    /// </summary>
    public string TransitionKind { get; init; }
    /// <summary>
    /// Defaults to 1, so an entry outside any transition reads as a finished transition rather than
    /// one at its start.
    /// </summary>
    public float TransitionProgress { get; init; } = 1f;

    /// <summary>True when this entry corresponds to the outgoing clip during a transition overlap.</summary>
    public bool IsTransitionOutgoing { get; init; }
    #endregion
}
