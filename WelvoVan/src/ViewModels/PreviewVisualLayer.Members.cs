using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Models;
using WelvoVan.Services.RenderPipeline;

namespace WelvoVan.ViewModels;

/// <summary>
/// Caches, transition and transform values, mask and crop readouts of the layer that the other
/// pieces read and re-announce.
/// </summary>
public partial class PreviewVisualLayer
{
    public const double DefaultCropRotation = 0.0;

    /// <summary>The blend mode that needs no blend effect; Reset puts layers back on it.</summary>
    public const string NormalBlendMode = "normal";

    // Crop mask caches: the after-transform brush and its key, and the pre-transform brush and
    // its key.
    private Brush? _afterTransformCropBrush;
    private string? _afterTransformCropKey;
    private Brush? _preTransformCropBrush;
    private string? _preTransformCropKey;

    // Shared film grain frames: the grain size they were built for, the mono and the colour
    // frames, and the animation frame counter.
    private static double _grainFrameSize;
    private static ImageBrush[]? _monoGrainFrames;
    private static ImageBrush[]? _colorGrainFrames;
    private static int _grainFrameIndex;

    [ObservableProperty]
    private bool _isForegroundGraphic;

    [ObservableProperty]
    private string? _reverseEngineMode;

    [ObservableProperty]
    private ImageSource? _keyFillImage;

    /// <summary>Channel offsets of a colour wheel pick (hue in degrees, amount in percent), as the export uses them.</summary>
    private static (double Red, double Green, double Blue) HueSatToRgb(double hue, double amount) =>
        (RenderPipelineOrchestrator.WheelRedOffset(hue, amount),
         RenderPipelineOrchestrator.WheelGreenOffset(hue, amount),
         RenderPipelineOrchestrator.WheelBlueOffset(hue, amount));

    private static Matrix Inverse(Matrix m)
    {
        if (!m.HasInverse) return Matrix.Identity;
        m.Invert();
        return m;
    }

    private static Visibility VisibleIf(bool value) => value ? Visibility.Visible : Visibility.Collapsed;

    // ── Source identity ───────────────────────────────────────────────────
    public TimelineClip? TimelineClip => BoundClip;
    public string? ClipId => BoundClip?.Id.ToString();
    public string? SourceClipId => BoundClip?.Id.ToString();
    public TimeSpan? SourceTimelineClipStart => BoundClip is null ? null : ClipStartTime;
    public double PlaybackRate => Speed;
    public bool IsReversePlayback => BoundClip?.IsReversed == true;

    partial void OnBoundClipChanged(TimelineClip? value)
    {
        OnPropertyChanged(nameof(SourceClipId));
        OnPropertyChanged(nameof(IsReversePlayback));
        OnPropertyChanged(nameof(SourceTimelineClipStart));
    }

    partial void OnClipStartTimeChanged(TimeSpan value) => OnPropertyChanged(nameof(SourceTimelineClipStart));

    partial void OnSpeedChanged(double value) => OnPropertyChanged(nameof(PlaybackRate));

    // ── Filter ────────────────────────────────────────────────────────────
    public bool HasFilter => !string.IsNullOrEmpty(Filter)
        && !string.Equals(Filter, "default", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(Filter, TransitionKind.None, StringComparison.OrdinalIgnoreCase);

    public string FilterDescription => HasFilter ? Filter! : string.Empty;

    // ── Transition ────────────────────────────────────────────────────────
    public bool IsTransitionActive => !string.IsNullOrEmpty(ActiveTransitionKind) && TransitionProgress < 0.999;
    public bool IsSlideLeftTransition => ActiveTransitionKind is TransitionKind.SlideLeft or "3D Slide Left";
    public bool IsSlideRightTransition => ActiveTransitionKind is TransitionKind.SlideRight or "3D Slide Right";

    public bool IsCrossfadeTransition => ActiveTransitionKind is { } kind
        && (kind == TransitionKind.Fade
            || kind.StartsWith("Cross", StringComparison.OrdinalIgnoreCase)
            || kind.StartsWith("Dissolve", StringComparison.OrdinalIgnoreCase)
            || kind.StartsWith("Mix", StringComparison.OrdinalIgnoreCase));

    /// <summary>A transition through a colour (fade to black or white).</summary>
    public bool IsTtuTransition => ActiveTransitionKind is { } kind && TransitionKind.IsDipToColour(kind);

    /// <summary>
    /// Crossfades blend the two layers by progress; a dip fades the outgoing layer out over the first
    /// half and the incoming one in over the second.
    /// </summary>
    public double TransitionOpacity
    {
        get
        {
            if (!IsTransitionActive) return 1.0;
            double p = Math.Clamp(TransitionProgress, 0.0, 1.0);
            if (IsCrossfadeTransition) return IsTransitionOutgoing ? 1.0 - p : p;
            if (IsTtuTransition) return IsTransitionOutgoing ? Math.Clamp(1.0 - 2.0 * p, 0.0, 1.0) : Math.Clamp(2.0 * p - 1.0, 0.0, 1.0);
            return 1.0;
        }
    }

    public double EffectiveOpacity => Opacity * TransitionOpacity;

    /// <summary>The part of the effective position that the transition adds.</summary>
    public double TransitionOffsetX => EffectiveTranslateX - ((IsTransformBypassed ? 0 : TranslateX) + MotionTranslateX);
    public double TransitionOffsetY => EffectiveTranslateY - ((IsTransformBypassed ? 0 : TranslateY) + MotionTranslateY);

    public double TransitionScaleX => TransitionScale;
    public double TransitionScaleY => TransitionScale;

    /// <summary>The incoming layer draws above the outgoing one while a transition runs.</summary>
    public int EffectiveZIndex => ZIndex + (IsTransitionActive && !IsTransitionOutgoing ? 1 : 0);

    // ── Transform ─────────────────────────────────────────────────────────
    /// <summary>Layer transform on the canvas: flip/scale and rotation about the canvas centre, then the offset.</summary>
    public Matrix TransformMatrix
    {
        get
        {
            var m = Matrix.Identity;
            m.ScaleAt(EffectiveScaleX, EffectiveScaleY, CanvasCenterX, CanvasCenterY);
            m.RotateAt(EffectiveRotation, CanvasCenterX, CanvasCenterY);
            m.Translate(EffectiveTranslateX, EffectiveTranslateY);
            return m;
        }
    }

    public Matrix TransformMatrixInverse => Inverse(TransformMatrix);

    public bool HasActiveTransform => !TransformMatrix.IsIdentity;

    public bool HasTransform => !IsTransformBypassed
        && (HasActiveTransform || !EffectiveTransformMatrix.IsIdentity
            || !EffectivePreMaskTransformMatrix.IsIdentity || !EffectivePostMaskTransformMatrix.IsIdentity);

    public bool HasMotionBlur => MotionBlurRadius > 0.05;

    private bool Has3DTransform => !IsTransformBypassed
        && (Math.Abs(RotationX) >= 0.001 || Math.Abs(RotationY) >= 0.001 || Math.Abs(RotationZ) >= 0.001
            || (ScaleZ > 0 && Math.Abs(ScaleZ - 1.0) >= 0.001) || Math.Abs(PositionZ) >= 0.001);

    public bool Has3DTransformBeforeMask => Has3DTransform && Is3DTransformBeforeMask;
    public bool Has3DTransformAfterMask => Has3DTransform && !Is3DTransformBeforeMask;

    /// <summary>The layer matrix composed with the transform the host sets, used to map pointer input.</summary>
    public Matrix AffineComposedInteractionMatrix => Matrix.Multiply(TransformMatrix, EffectiveTransformMatrix);

    public Matrix AffineComposedInteractionMatrixForShapeChromeDelayed => AffineComposedInteractionMatrix;

    public Matrix CameraClipInverseInteractionMatrix => Inverse(AffineComposedInteractionMatrix);

    /// <summary>The mask moves with the content unless the transform runs before it.</summary>
    public Matrix MaskTransformMatrix => IsTransformBeforeMask ? Matrix.Identity : TransformMatrix;

    // ── Motion keyframes (sampled at the clip-relative playhead) ───────────
    private MotionTransformSample MotionSample => BoundClip is { HasMotionKeyframes: true, MotionTrack: { } track }
        ? track.Sample(LayerPlayheadSeconds)
        : MotionTransformSample.Identity;

    public double MotionPositionXRelative => MotionSample.PositionX;
    public double MotionPositionYRelative => MotionSample.PositionY;
    public double MotionScaleXRelative => MotionSample.Scale * MotionSample.ScaleX;
    public double MotionScaleYRelative => MotionSample.Scale * MotionSample.ScaleY;
    public double MotionRotationZRelative => MotionSample.Rotation + MotionSample.RotationZ;
    public double MotionOpacityRelative => EffectiveOpacity;

    public double ActiveKeyframeAnchorTipX => CanvasCenterX + MotionSample.CenterPointX;

    /// <summary>Circle of the anchor gizmo around the sampled anchor point.</summary>
    public Geometry ActiveKeyframeAnchorInfluenceGeometry =>
        new EllipseGeometry(new Point(ActiveKeyframeAnchorTipX, CanvasCenterY + MotionSample.CenterPointY), 24, 24);

    // ── 3D space ──────────────────────────────────────────────────────────
    public double Space3DXScaleRelative => BoundClip?.Space3DScale ?? 1.0;
    public double Space3DYScaleRelative => BoundClip?.Space3DScale ?? 1.0;
    public double Space3DWScaleRelative => BoundClip?.Space3DScale ?? 1.0;

    /// <summary>Half the canvas in 3D units, where half the height is one unit.</summary>
    public double Space3DEffectiveAtlasForegroundHalfWidthUnits => CanvasHeight > 0 ? (double)CanvasWidth / CanvasHeight : 16.0 / 9.0;
    public double Space3DEffectiveAtlasForegroundHalfHeightUnits => 1.0;

    public bool ClipVisibleTo3DCameraHit => IsActive && RenderedOpacity > 0.001;
    public bool Space3DXScaleSoloFilterAllowsLayer => IsActive && BoundClip is not null;

    // ── Opacity and atlas ─────────────────────────────────────────────────
    public double RenderedOpacity => IsActive ? EffectiveOpacity : 0.0;
    public bool PreviewAtlasLayerSlotActive => IsActive && RenderedOpacity > 0.001;
    public double AtlasEffectiveOpacity => PreviewAtlasLayerSlotActive ? RenderedOpacity : 0.0;
    public bool IsAtlasCompositedCropLayer => PreviewAtlasLayerSlotActive && HasActiveCropRegion;

    // ── Crop region ───────────────────────────────────────────────────────
    public bool HasActiveCropRegion
    {
        get
        {
            Rect full = IsTransformBypassed ? new Rect(0, 0, CanvasWidth, CanvasHeight) : MediaContentRect;
            return CropRect != full || Math.Abs(CropRotation) > 0.001;
        }
    }

    /// <summary>Maps the unit square onto the crop region (turned by CropRotation) and on through the layer transform.</summary>
    public Matrix CropRegionTransformMatrix
    {
        get
        {
            Rect r = CropRect;
            var m = new Matrix(r.Width, 0, 0, r.Height, r.X, r.Y);
            m.RotateAt(CropRotation, r.X + r.Width / 2.0, r.Y + r.Height / 2.0);
            return Matrix.Multiply(m, TransformMatrix);
        }
    }

    public Matrix CropRegionTransformMatrixInverse => Inverse(CropRegionTransformMatrix);

    public Geometry CropRegionOverlayLineGeometry
    {
        get
        {
            var g = new RectangleGeometry(new Rect(0, 0, 1, 1)) { Transform = new MatrixTransform(CropRegionTransformMatrix) };
            g.Freeze();
            return g;
        }
    }

    public Visibility CropRegionOverlayVisibility => VisibleIf(HasActiveCropRegion);
    public Visibility CropTransformVisibility => VisibleIf(IsCropEditMode);

    // ── Masks ─────────────────────────────────────────────────────────────
    private IEnumerable<MaskItem> ActiveMasks => ActiveEffects.Where(e => e.IsEnabled && e.IsMask).SelectMany(e => e.Masks);
    private MaskItem? FirstMask => ActiveMasks.FirstOrDefault();

    public double MaskRadius => FirstMask?.CornerRadius ?? 0.0;
    public double MaskRotation => FirstMask?.Rotation ?? 0.0;
    public bool MaskInvert => FirstMask?.IsInverted ?? false;
    public MaskShapeType? MaskType => FirstMask?.ShapeType;
    public string MaskRotationDisplaySuffix => $"{MaskRotation:0.#}°";

    public Visibility MaskAdjustmentsVisibility => VisibleIf(HasActiveMask);

    /// <summary>The mask's coloured fill opacities (percent) as 0..1, zero without a mask.</summary>
    public double RenderedMaskOpacity => HasActiveMask ? Math.Clamp(MaskOpacity / 100.0, 0.0, 1.0) : 0.0;
    public double RenderedMaskOutsideOpacity => HasActiveMask ? Math.Clamp(MaskOutsideOpacity / 100.0, 0.0, 1.0) : 0.0;

    public double MaskEdgeFeatherDepth => Math.Max(0.0, FirstMask?.Feather ?? 0.0);
    public double MaskOutsideFeatherDepth => MaskEdgeFeatherDepth;

    /// <summary>A feathered edge ramps to half the fill at the mask line.</summary>
    public double MaskEdgeFeatherOpacityValue => MaskEdgeFeatherDepth > 0.001 ? RenderedMaskOpacity / 2.0 : RenderedMaskOpacity;
    public double MaskOutsideFeatherOpacityValue => MaskOutsideFeatherDepth > 0.001 ? RenderedMaskOutsideOpacity / 2.0 : RenderedMaskOutsideOpacity;

    public Geometry? MaskRenderGeometry => MaskEffectHelper.BuildCombinedGeometry(ActiveMasks, CanvasWidth, CanvasHeight);

    public Geometry? MaskOutsideRenderGeometry => MaskRenderGeometry is { } inside
        ? new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(new Rect(0, 0, CanvasWidth, CanvasHeight)), inside)
        : null;

    public Brush MaskRenderBrush => new SolidColorBrush(Color.FromScRgb((float)RenderedMaskOpacity, 0f, 0f, 0f));
    public Brush MaskOutsideRenderBrush => new SolidColorBrush(Color.FromScRgb((float)RenderedMaskOutsideOpacity, 0f, 0f, 0f));

    // ── Effect readouts ───────────────────────────────────────────────────
    private ClipEffect? EnabledEffect(string name) =>
        ActiveEffects.FirstOrDefault(e => e.IsEnabled && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));

    private ClipEffect? ChromaKeyEffect => ActiveEffects.FirstOrDefault(e => e.IsEnabled && e.IsChromakey);

    private double ChromaParam(string name, double fallback) =>
        ChromaKeyEffect?.SampleParamValue(name, LayerPlayheadSeconds, fallback) ?? 0.0;

    public double Vignette => EnabledEffect(nameof(Vignette))?.SampleParamValue(EffectKeys.VignetteAmount, LayerPlayheadSeconds, 50.0) ?? 0.0;
    public double VignetteRadius => EnabledEffect(nameof(Vignette))?.SampleParamValue(EffectKeys.VignetteSize, LayerPlayheadSeconds, 50.0) ?? 0.0;
    public double VignetteFeather => EnabledEffect(nameof(Vignette))?.SampleParamValue("Feather", LayerPlayheadSeconds, 50.0) ?? 0.0;

    public bool ChromaEnabled => ChromaKeyEffect is not null;
    public double ChromaTolerance => ChromaParam(HistoryEffectNames.KeyTolerance(), 25.0);
    public double ChromaSoftness => ChromaParam(HistoryEffectNames.KeySoftness(), 10.0);
    public double ChromaSpill => ChromaParam(HistoryEffectNames.SpillSuppression(), 0.0);
    public double ChromaFringe => ChromaParam("Fringe", 0.0);
    public double ChromaFringeSize => ChromaParam("Fringe Size", 0.0);
    public double ChromaRimLight => ChromaParam("Rim Light", 0.0);
    public bool HasChromaKeyedEffect => EffectiveChromakeyEffect is not null;

    // Stylize effects: true while an enabled effect of that name is on the layer.
    public bool Pixelate => EnabledEffect(nameof(Pixelate)) is not null;
    public bool Chromatic => EnabledEffect(nameof(Chromatic)) is not null;
    public bool RGBSeparation => EnabledEffect(nameof(RGBSeparation)) is not null;
    public bool Noise => EnabledEffect(nameof(Noise)) is not null;
    public bool Film => EnabledEffect(nameof(Film)) is not null;
    public bool Scanlines => EnabledEffect(nameof(Scanlines)) is not null;
    public bool Sharpen => EnabledEffect(nameof(Sharpen)) is not null;
    public bool Unsharp => EnabledEffect(nameof(Unsharp)) is not null;
    public bool FilmGate => EnabledEffect(nameof(FilmGate)) is not null;
    public bool VintageScratches => EnabledEffect(nameof(VintageScratches)) is not null;
    public bool CRTPhosphor => EnabledEffect(nameof(CRTPhosphor)) is not null;
    public bool VHSGradment => EnabledEffect(nameof(VHSGradment)) is not null;
    public bool Equalize => EnabledEffect(nameof(Equalize)) is not null;
    public bool AutoColor => EnabledEffect("Auto Color") is not null;
}
