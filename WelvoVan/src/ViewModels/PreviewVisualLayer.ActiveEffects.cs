/*
 * Holds the per-layer preview state that drives how a clip's effects are drawn: the active effect
 * list, crop rotation, mask opacities, the layer playhead and the canvas size. Each one is a
 * CommunityToolkit observable property. Its generated setter raises PropertyChanged for itself and
 * for each computed property named in its attributes, so bindings re-read the matrices,
 * geometries, brushes and opacities that depend on it. Replacing the effect list, or moving the
 * playhead while something can animate, also calls NotifyAllActiveEffectsChanged. A change to the
 * post-mask matrix is passed on to the parent preview.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Core;
using WelvoVan.Media;
using WelvoVan.Models;

namespace WelvoVan.ViewModels;

public partial class PreviewVisualLayer : ObservableObject
{
    /// <summary>
    /// Notifications fire only when a different value is assigned, and for a List that is a
    /// reference comparison. Adding or removing items in place raises nothing, so callers must
    /// assign a new list to refresh the preview. The default is an empty list, which makes Count
    /// checks work before any assignment.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActiveKeyframeAnchorTipX))]
    [NotifyPropertyChangedFor(nameof(ActiveKeyframeAnchorInfluenceGeometry))]
    [NotifyPropertyChangedFor(nameof(CropRegionTransformMatrix))]
    [NotifyPropertyChangedFor(nameof(CropRegionTransformMatrixInverse))]
    [NotifyPropertyChangedFor(nameof(CropRegionOverlayLineGeometry))]
    [NotifyPropertyChangedFor(nameof(MaskAdjustmentsVisibility))]
    [NotifyPropertyChangedFor(nameof(CropTransformVisibility))]
    [NotifyPropertyChangedFor(nameof(TransformMatrix))]
    [NotifyPropertyChangedFor(nameof(TransformMatrixInverse))]
    [NotifyPropertyChangedFor(nameof(HasActiveTransform))]
    [NotifyPropertyChangedFor(nameof(HasActiveMask))]
    [NotifyPropertyChangedFor(nameof(RenderedMaskOpacity))]
    [NotifyPropertyChangedFor(nameof(RenderedMaskOutsideOpacity))]
    [NotifyPropertyChangedFor(nameof(MaskEdgeFeatherOpacityValue))]
    [NotifyPropertyChangedFor(nameof(MaskOutsideFeatherOpacityValue))]
    [NotifyPropertyChangedFor(nameof(MaskEdgeFeatherDepth))]
    [NotifyPropertyChangedFor(nameof(MaskOutsideFeatherDepth))]
    [NotifyPropertyChangedFor(nameof(MaskRotationDisplaySuffix))]
    [NotifyPropertyChangedFor(nameof(MaskRenderGeometry))]
    [NotifyPropertyChangedFor(nameof(MaskOutsideRenderGeometry))]
    [NotifyPropertyChangedFor(nameof(MaskRenderBrush))]
    [NotifyPropertyChangedFor(nameof(MaskOutsideRenderBrush))]
    [NotifyPropertyChangedFor(nameof(IsAtlasCompositedCropLayer))]
    [NotifyPropertyChangedFor(nameof(RenderedOpacity))]
    [NotifyPropertyChangedFor(nameof(AtlasEffectiveOpacity))]
    [NotifyPropertyChangedFor(nameof(PreviewAtlasLayerSlotActive))]
    [NotifyPropertyChangedFor(nameof(CameraClipInverseInteractionMatrix))]
    [NotifyPropertyChangedFor(nameof(ClipVisibleTo3DCameraHit))]
    [NotifyPropertyChangedFor(nameof(Space3DXScaleSoloFilterAllowsLayer))]
    [NotifyPropertyChangedFor(nameof(MotionPositionXRelative))]
    [NotifyPropertyChangedFor(nameof(MotionPositionYRelative))]
    [NotifyPropertyChangedFor(nameof(MotionScaleXRelative))]
    [NotifyPropertyChangedFor(nameof(MotionScaleYRelative))]
    [NotifyPropertyChangedFor(nameof(MotionRotationZRelative))]
    [NotifyPropertyChangedFor(nameof(MotionOpacityRelative))]
    [NotifyPropertyChangedFor(nameof(Space3DXScaleRelative))]
    [NotifyPropertyChangedFor(nameof(Space3DYScaleRelative))]
    [NotifyPropertyChangedFor(nameof(Space3DWScaleRelative))]
    [NotifyPropertyChangedFor(nameof(AffineComposedInteractionMatrix))]
    [NotifyPropertyChangedFor(nameof(AffineComposedInteractionMatrixForShapeChromeDelayed))]
    public partial List<ClipEffect> ActiveEffects { get; set; } = [];

    /// <summary>
    /// Rotation also notifies the crop overlay's visibility and HasActiveCropRegion, so the overlay
    /// can show or hide from rotation alone, not only from the crop bounds.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CropRegionTransformMatrix))]
    [NotifyPropertyChangedFor(nameof(CropRegionTransformMatrixInverse))]
    [NotifyPropertyChangedFor(nameof(CropRegionOverlayLineGeometry))]
    [NotifyPropertyChangedFor(nameof(CropTransformVisibility))]
    [NotifyPropertyChangedFor(nameof(IsAtlasCompositedCropLayer))]
    [NotifyPropertyChangedFor(nameof(CropRegionOverlayVisibility))]
    [NotifyPropertyChangedFor(nameof(HasActiveCropRegion))]
    public partial double CropRotation { get; set; } = DefaultCropRotation;

    /// <summary>
    /// The default string is parsed with the invariant culture so that '.' is read as the decimal
    /// separator on any system locale. If parsing fails, 61.2 is used instead, and both paths pass
    /// through ClampColoredFillOpacityPercent.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CropRegionTransformMatrix))]
    [NotifyPropertyChangedFor(nameof(CropRegionTransformMatrixInverse))]
    [NotifyPropertyChangedFor(nameof(CropRegionOverlayLineGeometry))]
    public partial double MaskOpacity { get; set; } = EffectParameterModels.ClampColoredFillOpacityPercent(
        double.TryParse(EffectDefaultValues.DefaultColoredFillOpacity, System.Globalization.CultureInfo.InvariantCulture, out double _cfOp) ? _cfOp : 61.2);

    /// <summary>
    /// Here a parsed default is clamped, but a failed parse falls back to 0.0 directly without the
    /// clamp. Unlike MaskOpacity, the only dependent notified is CropRegionTransformMatrix.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CropRegionTransformMatrix))]
    public partial double MaskOutsideOpacity { get; set; } = double.TryParse(
            EffectDefaultValues.DefaultColoredFillOutsideOpacity,
            System.Globalization.CultureInfo.InvariantCulture,
            out double _cfOutsideDef)
        ? EffectParameterModels.ClampColoredFillOpacityPercent(_cfOutsideDef)
        : 0.0;

    // ── Per-frame playhead for active keyframe simulation ────────────────
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MotionPositionXRelative))]
    [NotifyPropertyChangedFor(nameof(MotionPositionYRelative))]
    [NotifyPropertyChangedFor(nameof(MotionScaleXRelative))]
    [NotifyPropertyChangedFor(nameof(MotionScaleYRelative))]
    [NotifyPropertyChangedFor(nameof(MotionRotationZRelative))]
    [NotifyPropertyChangedFor(nameof(MotionOpacityRelative))]
    [NotifyPropertyChangedFor(nameof(Space3DXScaleRelative))]
    [NotifyPropertyChangedFor(nameof(Space3DYScaleRelative))]
    [NotifyPropertyChangedFor(nameof(Space3DWScaleRelative))]
    [NotifyPropertyChangedFor(nameof(AffineComposedInteractionMatrix))]
    [NotifyPropertyChangedFor(nameof(AffineComposedInteractionMatrixForShapeChromeDelayed))]
    [NotifyPropertyChangedFor(nameof(TransformMatrix))]
    [NotifyPropertyChangedFor(nameof(TransformMatrixInverse))]
    [NotifyPropertyChangedFor(nameof(HasActiveTransform))]
    [NotifyPropertyChangedFor(nameof(RenderedMaskOpacity))]
    [NotifyPropertyChangedFor(nameof(RenderedMaskOutsideOpacity))]
    [NotifyPropertyChangedFor(nameof(MaskEdgeFeatherOpacityValue))]
    [NotifyPropertyChangedFor(nameof(MaskOutsideFeatherOpacityValue))]
    [NotifyPropertyChangedFor(nameof(MaskEdgeFeatherDepth))]
    [NotifyPropertyChangedFor(nameof(MaskOutsideFeatherDepth))]
    [NotifyPropertyChangedFor(nameof(MaskRotationDisplaySuffix))]
    [NotifyPropertyChangedFor(nameof(MaskRenderGeometry))]
    [NotifyPropertyChangedFor(nameof(MaskOutsideRenderGeometry))]
    [NotifyPropertyChangedFor(nameof(MaskRenderBrush))]
    [NotifyPropertyChangedFor(nameof(MaskOutsideRenderBrush))]
    [NotifyPropertyChangedFor(nameof(RenderedOpacity))]
    [NotifyPropertyChangedFor(nameof(AtlasEffectiveOpacity))]
    [NotifyPropertyChangedFor(nameof(PreviewAtlasLayerSlotActive))]
    [NotifyPropertyChangedFor(nameof(CropRegionTransformMatrix))]
    [NotifyPropertyChangedFor(nameof(CropRegionTransformMatrixInverse))]
    [NotifyPropertyChangedFor(nameof(CropRegionOverlayLineGeometry))]
    [NotifyPropertyChangedFor(nameof(CropTransformVisibility))]
    [NotifyPropertyChangedFor(nameof(IsAtlasCompositedCropLayer))]
    [NotifyPropertyChangedFor(nameof(CameraClipInverseInteractionMatrix))]
    [NotifyPropertyChangedFor(nameof(ClipVisibleTo3DCameraHit))]
    [NotifyPropertyChangedFor(nameof(Space3DXScaleSoloFilterAllowsLayer))]
    public partial double LayerPlayheadSeconds { get; set; }

    // ── Canvas size (pixel dimensions of the drawing surface) ───────────
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Space3DEffectiveAtlasForegroundHalfWidthUnits))]
    [NotifyPropertyChangedFor(nameof(CropRegionTransformMatrix))]
    [NotifyPropertyChangedFor(nameof(CropRegionTransformMatrixInverse))]
    [NotifyPropertyChangedFor(nameof(CropRegionOverlayLineGeometry))]
    [NotifyPropertyChangedFor(nameof(CropRegionOverlayVisibility))]
    [NotifyPropertyChangedFor(nameof(HasActiveCropRegion))]
    [NotifyPropertyChangedFor(nameof(MaskTransformMatrix))]
    [NotifyPropertyChangedFor(nameof(EffectivePostMaskTransformMatrix))]
    [NotifyPropertyChangedFor(nameof(MediaContentMargin))]
    public partial int CanvasWidth { get; set; } = 1920;

    /// <summary>
    /// Mirrors CanvasWidth, and the pair defaults to 1920×1080. Each axis notifies only its own
    /// atlas half-extent: height drives the half-height units and width drives the half-width
    /// units.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Space3DEffectiveAtlasForegroundHalfHeightUnits))]
    [NotifyPropertyChangedFor(nameof(CropRegionTransformMatrix))]
    [NotifyPropertyChangedFor(nameof(CropRegionTransformMatrixInverse))]
    [NotifyPropertyChangedFor(nameof(CropRegionOverlayLineGeometry))]
    [NotifyPropertyChangedFor(nameof(CropRegionOverlayVisibility))]
    [NotifyPropertyChangedFor(nameof(HasActiveCropRegion))]
    [NotifyPropertyChangedFor(nameof(MaskTransformMatrix))]
    [NotifyPropertyChangedFor(nameof(EffectivePostMaskTransformMatrix))]
    [NotifyPropertyChangedFor(nameof(MediaContentMargin))]
    public partial int CanvasHeight { get; set; } = 1080;

    /// <summary>
    /// The generated setter calls this hook only after the stored matrix has actually changed.
    /// </summary>
    partial void OnEffectivePostMaskTransformMatrixChanged(Matrix value)
    {
        // With no parent preview attached, the change is dropped. The value argument is unused
        // because the parent reads the matrix itself.
        ParentPreview?.RefreshMaskTransform();
    }

    /// <summary>
    /// Runs after the new list reference has been stored and PropertyChanged has been raised for
    /// ActiveEffects and its attribute-listed dependents.
    /// </summary>
    partial void OnActiveEffectsChanged(List<ClipEffect> value)
    {
        // Assigning null skips the effect-output refresh below. The attribute-listed dependents
        // have already been notified by that point.
        if (value == null)
            return;

        // The shared refresh runs first, and then this handler adds the outputs that a playhead
        // change reaches only through LocalTime.
        NotifyAllActiveEffectsChanged();
        // The shader effects and the vignette, grain and strobe overlays read the list too; the
        // playhead refreshes them through LocalTime, but a paused refresh leaves LocalTime as it is.
        OnPropertyChanged(nameof(EffectiveColorEffect));
        OnPropertyChanged(nameof(EffectiveInvertEffect));
        OnPropertyChanged(nameof(EffectiveGradientMapEffect));
        OnPropertyChanged(nameof(EffectiveChromakeyEffect));
        OnPropertyChanged(nameof(EffectiveLensDistortionEffect));
        OnPropertyChanged(nameof(EffectivePixelateEffect));
        OnPropertyChanged(nameof(EffectiveSharpenEffect));
        OnPropertyChanged(nameof(EffectiveWaveEffect));
        // Wave, blur and deform each have a pre-mask and a post-mask output, and both are raised
        // so that the layers on either side of the mask pick up the new list.
        OnPropertyChanged(nameof(EffectivePostMaskWaveEffect));
        OnPropertyChanged(nameof(EffectiveBlurEffect));
        OnPropertyChanged(nameof(EffectivePostMaskBlurEffect));
        OnPropertyChanged(nameof(EffectiveDeformEffect));
        OnPropertyChanged(nameof(EffectivePostMaskDeformEffect));
        OnPropertyChanged(nameof(ActiveVisualEffect));
        // The vignette, strobe and grain overlays each raise their brush and their opacity
        // together, so a binding never pairs a new brush with a stale opacity.
        OnPropertyChanged(nameof(VignetteBrush));
        OnPropertyChanged(nameof(VignetteOpacity));
        OnPropertyChanged(nameof(StrobeFlashBrush));
        OnPropertyChanged(nameof(StrobeFlashOpacity));
        OnPropertyChanged(nameof(NoiseGrainBrush));
        OnPropertyChanged(nameof(NoiseGrainOpacity));
    }

    /// <summary>
    /// The generated setter calls this only when the value differs, so seeking to the same time
    /// does nothing.
    /// </summary>
    partial void OnLayerPlayheadSecondsChanged(double value)
    {
        // LocalTime carries the clip-relative time to the animated outputs it lists.
        LocalTime = value;
        // The per-frame refresh is gated on something that can animate: active effects, effects on
        // the bound clip, or motion or 3D keyframes. With BoundClip null, each ?. test is false
        // and only ActiveEffects.Count decides. For example, scrubbing from 1.0 to 2.0 on a clip
        // with no effects and no keyframes updates only LocalTime.
        if (ActiveEffects.Count > 0
            || BoundClip?.Effects is { Count: > 0 }
            || BoundClip?.HasMotionKeyframes == true
            || BoundClip?.HasSpace3DKeyframes == true)
        {
            // This runs once for every playhead change that passes the gate, so during playback
            // its cost is paid on each frame.
            NotifyAllActiveEffectsChanged();
        }
    }
}
