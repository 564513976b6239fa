/*
 * Holds the editable state of one preview layer as observable properties that WPF bindings can
 * follow. Each [ObservableProperty] field becomes a generated public property whose setter
 * compares the new value with the stored one and raises PropertyChanged only if they differ. The
 * NotifyPropertyChangedFor attributes then raise PropertyChanged for each listed derived name as
 * well, so a binding on a computed value such as EffectiveTranslateX re-reads it when any of its
 * inputs changes. The effect, perspective and brush fields without the attribute are plain storage
 * and raise nothing when assigned. The class is partial so the toolkit's source generator can add
 * the properties beside these fields.
 */
using System.Windows.Media;
using System.Windows.Media.Effects;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Effects;
using WelvoVan.Models;

namespace WelvoVan.ViewModels;

public partial class PreviewVisualLayer : ObservableObject
{
    /// <summary>
    /// These nullable effect fields start null and carry no [ObservableProperty] attribute, so
    /// assigning one raises no change notification by itself; a binding only sees a new effect
    /// through a name that some observable property lists in its NotifyPropertyChangedFor
    /// attributes.
    /// </summary>
    private InvertEffect? _invertEffect;
    private GradientMapEffect? _gradientMapEffect;
    private ChromakeyEffect? _chromakeyEffect;
    private LensDistortionEffect? _lensDistortionEffect;
    private PixelateEffect? _wpfPixelate;
    private WaveEffect? _wpfWave;
    private SharpenEffect? _wpfSharpen;
    private DeformEffect? _wpfDeform;
    private BlurEffect? _wpfBlur;
    private ColorAdjustEffect? _colorAdjustEffect;
    private ColorWheelsEffect? _colorWheelsEffect;
    private SelectiveColorEffect? _selectiveColorEffect;

    /// <summary>
    /// Starts at 1 rather than 0. It lists no dependent names, so a change raises PropertyChanged
    /// for TrackNumber alone.
    /// </summary>
    [ObservableProperty]
    private int trackNumber = 1;

    /// <summary>
    /// Declared non-nullable but has no initializer in this declaration. As a plain field it raises
    /// no notification when it is set.
    /// </summary>
    private PreviewViewModel _parentPreview;

    [ObservableProperty]
    private bool isVisible;

    /// <summary>
    /// Changing ZIndex also raises DipPlateZIndex, so anything bound to that derived value
    /// refreshes whenever the layer's stacking order changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DipPlateZIndex))]
    private int zIndex;

    [ObservableProperty]
    private bool isHovered;

    [ObservableProperty]
    private bool isSelected;

    [ObservableProperty]
    private string layerName = "";

    [ObservableProperty]
    private string mediaType = "Video";

    [ObservableProperty]
    private string? mediaPath;

    /// <summary>
    /// TranslateX and OffsetX both feed the EffectiveTranslateX notification, so changing either
    /// raises it. The TranslateY and OffsetY pair does the same for EffectiveTranslateY. For
    /// example, moving OffsetX from 0 to 12 raises OffsetX and then EffectiveTranslateX; setting 12
    /// again raises neither.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveTranslateX))]
    private double translateX;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveTranslateY))]
    private double translateY;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveTranslateX))]
    private double offsetX;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveTranslateY))]
    private double offsetY;

    /// <summary>
    /// Rotation raises EffectiveRotation, NoiseGrainBrush and HasTransform. RotationOffset below
    /// raises only EffectiveRotation, so a binding on HasTransform or NoiseGrainBrush is not told
    /// to re-read when only the offset moves.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveRotation))]
    [NotifyPropertyChangedFor(nameof(NoiseGrainBrush))]
    [NotifyPropertyChangedFor(nameof(HasTransform))]
    private double rotation;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveRotation))]
    private double rotationOffset;

    /// <summary>
    /// Raises only EffectiveBlurEffect. EffectivePostMaskBlurEffect is not listed here, so a radius
    /// change alone does not signal it; that name is raised by LocalTime.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveBlurEffect))]
    private double blurRadius;

    /// <summary>
    /// The perspective flag and the three perspective parameters below each raise both
    /// EffectivePerspectiveEffect and EffectivePreMaskPerspectiveEffect, so the two perspective
    /// outputs are always signalled together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectivePerspectiveEffect))]
    [NotifyPropertyChangedFor(nameof(EffectivePreMaskPerspectiveEffect))]
    private bool isPerspectiveEnabled;

    /// <summary>
    /// IsMaskInverted and IsCropAfterTransform raise the same three names: the mask brush and both
    /// crop brushes. A new value derived from either flag needs its name added to both fields, or
    /// its binding will go stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveMaskBrush))]
    [NotifyPropertyChangedFor(nameof(EffectiveAfterTransformCropBrush))]
    [NotifyPropertyChangedFor(nameof(EffectivePreMaskCropBrush))]
    private bool isMaskInverted;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveMaskBrush))]
    [NotifyPropertyChangedFor(nameof(EffectiveAfterTransformCropBrush))]
    [NotifyPropertyChangedFor(nameof(EffectivePreMaskCropBrush))]
    private bool isCropAfterTransform;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectivePerspectiveEffect))]
    [NotifyPropertyChangedFor(nameof(EffectivePreMaskPerspectiveEffect))]
    private double perspectiveRotationX;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectivePerspectiveEffect))]
    [NotifyPropertyChangedFor(nameof(EffectivePreMaskPerspectiveEffect))]
    private double perspectiveRotationY;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectivePerspectiveEffect))]
    [NotifyPropertyChangedFor(nameof(EffectivePreMaskPerspectiveEffect))]
    private double perspectiveDepth;

    /// <summary>
    /// Starts at 1.0. Scale raises eight derived names: both perspective outputs, the combined and
    /// per-axis scales, the translate pair and HasTransform. Any new value computed from Scale must
    /// be added to this list, or bindings on it will show stale results after a scale change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectivePerspectiveEffect))]
    [NotifyPropertyChangedFor(nameof(EffectivePreMaskPerspectiveEffect))]
    [NotifyPropertyChangedFor(nameof(EffectiveScale))]
    [NotifyPropertyChangedFor(nameof(EffectiveTranslateX))]
    [NotifyPropertyChangedFor(nameof(EffectiveTranslateY))]
    [NotifyPropertyChangedFor(nameof(EffectiveScaleX))]
    [NotifyPropertyChangedFor(nameof(EffectiveScaleY))]
    [NotifyPropertyChangedFor(nameof(HasTransform))]
    private double scale = 1.0;

    /// <summary>
    /// Also starts at 1.0. Unlike Scale, it raises EffectiveRotation but not the translate pair,
    /// the perspective names or HasTransform.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveRotation))]
    [NotifyPropertyChangedFor(nameof(EffectiveScale))]
    [NotifyPropertyChangedFor(nameof(EffectiveScaleX))]
    [NotifyPropertyChangedFor(nameof(EffectiveScaleY))]
    private double transitionScale = 1.0;

    /// <summary>
    /// Changing the clip raises EffectiveMaskBrush. TimelineClip is compared with the default
    /// equality comparer, so swapping in a different clip instance raises notifications, while
    /// setting the same instance again raises nothing.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveMaskBrush))]
    private TimelineClip? clip;

    /// <summary>
    /// Lists no dependent names, so assigning a linked clip notifies only LinkedClip.
    /// </summary>
    [ObservableProperty]
    private TimelineClip? linkedClip;

    /// <summary>
    /// Typed as the base WPF Effect, so any Effect subclass can be stored here. A change notifies
    /// only CustomEffect.
    /// </summary>
    [ObservableProperty]
    private Effect? customEffect;

    /// <summary>
    /// Changing the transition name raises the dip-plate, clip geometry, mask, translate, per-axis
    /// scale and pixelate names. Strings compare by value, so assigning an equal name again, or
    /// null over null, raises none of them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DipPlateOpacity))]
    [NotifyPropertyChangedFor(nameof(DipPlateBrush))]
    [NotifyPropertyChangedFor(nameof(EffectiveClipGeometry))]
    [NotifyPropertyChangedFor(nameof(EffectiveMaskBrush))]
    [NotifyPropertyChangedFor(nameof(EffectiveForEffectsMaskBrush))]
    [NotifyPropertyChangedFor(nameof(HasForEffectsMask))]
    [NotifyPropertyChangedFor(nameof(EffectiveTranslateX))]
    [NotifyPropertyChangedFor(nameof(EffectiveTranslateY))]
    [NotifyPropertyChangedFor(nameof(EffectiveScaleX))]
    [NotifyPropertyChangedFor(nameof(EffectiveScaleY))]
    [NotifyPropertyChangedFor(nameof(PixelateOpacity))]
    [NotifyPropertyChangedFor(nameof(PixelateBrush))]
    [NotifyPropertyChangedFor(nameof(DipPlateOpacity))]
    private string? transitionType;

    /// <summary>
    /// Entering or leaving a transition raises EffectiveScale but not EffectiveScaleX or
    /// EffectiveScaleY. TransitionType does the opposite, raising the per-axis names but not
    /// EffectiveScale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveClipGeometry))]
    [NotifyPropertyChangedFor(nameof(EffectiveMaskBrush))]
    [NotifyPropertyChangedFor(nameof(EffectiveForEffectsMaskBrush))]
    [NotifyPropertyChangedFor(nameof(HasForEffectsMask))]
    [NotifyPropertyChangedFor(nameof(EffectiveTranslateX))]
    [NotifyPropertyChangedFor(nameof(EffectiveTranslateY))]
    [NotifyPropertyChangedFor(nameof(EffectiveScale))]
    [NotifyPropertyChangedFor(nameof(DipPlateOpacity))]
    private bool isInTransition;

    /// <summary>
    /// Starts fully opaque at 1.0 and lists no derived names, so only bindings on Opacity itself
    /// update.
    /// </summary>
    [ObservableProperty]
    private double opacity = 1.0;

    /// <summary>
    /// Each flip flag raises only the scale name for its own axis: horizontal raises
    /// EffectiveScaleX, and vertical raises EffectiveScaleY.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveScaleX))]
    private bool flipHorizontal;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveScaleY))]
    private bool flipVertical;

    /// <summary>
    /// Hue raises ActiveVisualEffect, EffectiveColorEffect and HasColorGrading, the three names
    /// that most color-grading fields below share.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActiveVisualEffect))]
    [NotifyPropertyChangedFor(nameof(EffectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double hue;

    /// <summary>
    /// Brightness and Saturation default to 0, as Contrast does. A reset should restore these same
    /// values.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveBrightness))]
    [NotifyPropertyChangedFor(nameof(BrightnessOverlayBrush))]
    [NotifyPropertyChangedFor(nameof(BrightnessOverlayOpacity))]
    [NotifyPropertyChangedFor(nameof(ActiveVisualEffect))]
    [NotifyPropertyChangedFor(nameof(EffectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double brightness;

    /// <summary>
    /// Raises EffectiveContrast and its overlay brush and opacity, plus the three shared grading
    /// names. ContrastBias below lists exactly the same set, so either input refreshes the same
    /// outputs.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveContrast))]
    [NotifyPropertyChangedFor(nameof(ContrastOverlayBrush))]
    [NotifyPropertyChangedFor(nameof(ContrastOverlayOpacity))]
    [NotifyPropertyChangedFor(nameof(ActiveVisualEffect))]
    [NotifyPropertyChangedFor(nameof(EffectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double contrast;

    /// <summary>
    /// Besides its own names, Saturation also raises EffectiveContrast and the color tint brush and
    /// opacity, so a contrast binding re-reads when saturation changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveSaturation))]
    [NotifyPropertyChangedFor(nameof(EffectiveContrast))]
    [NotifyPropertyChangedFor(nameof(ColorTintBrush))]
    [NotifyPropertyChangedFor(nameof(ColorTintOpacity))]
    [NotifyPropertyChangedFor(nameof(ActiveVisualEffect))]
    [NotifyPropertyChangedFor(nameof(EffectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double saturation;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveContrast))]
    [NotifyPropertyChangedFor(nameof(ContrastOverlayBrush))]
    [NotifyPropertyChangedFor(nameof(ContrastOverlayOpacity))]
    [NotifyPropertyChangedFor(nameof(ActiveVisualEffect))]
    [NotifyPropertyChangedFor(nameof(EffectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double contrastBias;

    /// <summary>
    /// The three tone fields raise only the shared grading names and no overlay brush or opacity,
    /// so overlay bindings are not told to refresh on a tone change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActiveVisualEffect))]
    [NotifyPropertyChangedFor(nameof(EffectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double highlightsTone;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActiveVisualEffect))]
    [NotifyPropertyChangedFor(nameof(EffectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double midtonesTone;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActiveVisualEffect))]
    [NotifyPropertyChangedFor(nameof(EffectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double shadowsTone;

    /// <summary>
    /// Each tint channel raises the color tint brush and opacity together with the shared grading
    /// names.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ColorTintBrush))]
    [NotifyPropertyChangedFor(nameof(ColorTintOpacity))]
    [NotifyPropertyChangedFor(nameof(ActiveVisualEffect))]
    [NotifyPropertyChangedFor(nameof(EffectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double tintRed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ColorTintBrush))]
    [NotifyPropertyChangedFor(nameof(ColorTintOpacity))]
    [NotifyPropertyChangedFor(nameof(ActiveVisualEffect))]
    [NotifyPropertyChangedFor(nameof(EffectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double tintGreen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ColorTintBrush))]
    [NotifyPropertyChangedFor(nameof(ColorTintOpacity))]
    [NotifyPropertyChangedFor(nameof(ActiveVisualEffect))]
    [NotifyPropertyChangedFor(nameof(EffectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double tintBlue;

    /// <summary>
    /// Starts at 1.0. It raises the saturation, contrast and tint names but not ActiveVisualEffect,
    /// EffectiveColorEffect or HasColorGrading, so a strength change alone does not signal those
    /// three.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveSaturation))]
    [NotifyPropertyChangedFor(nameof(EffectiveContrast))]
    [NotifyPropertyChangedFor(nameof(ColorTintBrush))]
    [NotifyPropertyChangedFor(nameof(ColorTintOpacity))]
    private double tintStrength = 1.0;

    /// <summary>
    /// Inverting raises EffectiveInvertEffect and the color tint brush and opacity, but none of the
    /// shared grading names.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ColorTintBrush))]
    [NotifyPropertyChangedFor(nameof(ColorTintOpacity))]
    [NotifyPropertyChangedFor(nameof(EffectiveInvertEffect))]
    private bool isInverted;

    /// <summary>
    /// Raises EffectiveBrightness and HasColorGrading but not the brightness overlay brush or
    /// opacity that Brightness raises, so overlay bindings are not signalled by this field alone.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveBrightness))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double adjustmentBrightness;

    /// <summary>
    /// Mirrors AdjustmentBrightness for contrast: EffectiveContrast and HasColorGrading only,
    /// without the contrast overlay names.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveContrast))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double adjustmentContrast;

    /// <summary>
    /// Each of the eight wheel coordinates raises EffectiveColorWheelsEffect, HasColorWheels and
    /// HasColorGrading. The master values Shadows, Gamma, Highlights and Exposure raise their own
    /// Effective names and EffectiveColorEffect instead, not the wheel names.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveColorWheelsEffect))]
    [NotifyPropertyChangedFor(nameof(HasColorWheels))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double shadowsWheelX;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveColorWheelsEffect))]
    [NotifyPropertyChangedFor(nameof(HasColorWheels))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double shadowsWheelY;

    /// <summary>
    /// Raises EffectiveShadows and EffectiveColorEffect, not EffectiveColorWheelsEffect, even
    /// though it sits among the wheel fields.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveShadows))]
    [NotifyPropertyChangedFor(nameof(EffectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double shadows;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveColorWheelsEffect))]
    [NotifyPropertyChangedFor(nameof(HasColorWheels))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double midtonesWheelX;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveColorWheelsEffect))]
    [NotifyPropertyChangedFor(nameof(HasColorWheels))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double midtonesWheelY;

    /// <summary>
    /// Raises EffectiveGamma and EffectiveColorEffect alongside HasColorGrading.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveGamma))]
    [NotifyPropertyChangedFor(nameof(EffectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double gamma;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveColorWheelsEffect))]
    [NotifyPropertyChangedFor(nameof(HasColorWheels))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double highlightsWheelX;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveColorWheelsEffect))]
    [NotifyPropertyChangedFor(nameof(HasColorWheels))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double highlightsWheelY;

    /// <summary>
    /// Same pattern as Shadows and Gamma, raising EffectiveHighlights.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveHighlights))]
    [NotifyPropertyChangedFor(nameof(EffectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double highlights;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveColorWheelsEffect))]
    [NotifyPropertyChangedFor(nameof(HasColorWheels))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double offsetWheelX;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveColorWheelsEffect))]
    [NotifyPropertyChangedFor(nameof(HasColorWheels))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double offsetWheelY;

    /// <summary>
    /// Raises EffectiveExposure, EffectiveColorEffect and HasColorGrading.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveExposure))]
    [NotifyPropertyChangedFor(nameof(EffectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double exposure;

    /// <summary>
    /// Curve contrast and curve brightness raise only their combined Effective name and
    /// HasColorGrading, with no overlay or color-effect names.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveContrast))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double curveContrast;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveBrightness))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double curveBrightness;

    /// <summary>
    /// Temperature and WhiteBalance both raise EffectiveTemperature. Warmth raises it too, but
    /// without EffectiveColorEffect.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveTemperature))]
    [NotifyPropertyChangedFor(nameof(EffectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double temperature;

    /// <summary>
    /// Raises EffectiveTint, which is separate from the ColorTintBrush driven by the tint channels
    /// above.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveTint))]
    [NotifyPropertyChangedFor(nameof(EffectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double tint;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveTemperature))]
    [NotifyPropertyChangedFor(nameof(EffectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double whiteBalance;

    /// <summary>
    /// The three colorize fields each raise the color tint brush and opacity, EffectiveSaturation,
    /// EffectiveColorEffect and HasColorGrading.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ColorTintBrush))]
    [NotifyPropertyChangedFor(nameof(ColorTintOpacity))]
    [NotifyPropertyChangedFor(nameof(EffectiveSaturation))]
    [NotifyPropertyChangedFor(nameof(EffectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double colorizeHue;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ColorTintBrush))]
    [NotifyPropertyChangedFor(nameof(ColorTintOpacity))]
    [NotifyPropertyChangedFor(nameof(EffectiveSaturation))]
    [NotifyPropertyChangedFor(nameof(EffectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double colorizeSaturation;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ColorTintBrush))]
    [NotifyPropertyChangedFor(nameof(ColorTintOpacity))]
    [NotifyPropertyChangedFor(nameof(EffectiveSaturation))]
    [NotifyPropertyChangedFor(nameof(EffectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double colorizeAmount;

    /// <summary>
    /// Raises only EffectiveSaturation and HasColorGrading.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveSaturation))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double vibrance;

    /// <summary>
    /// Raises EffectiveTemperature and EffectiveSaturation, so one warmth change signals both
    /// derived values.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveTemperature))]
    [NotifyPropertyChangedFor(nameof(EffectiveSaturation))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double warmth;

    /// <summary>
    /// Starts as "Linear". As a string it compares by value, so assigning an equal mode raises
    /// nothing.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private string toneCurveMode = "Linear";

    /// <summary>
    /// The selective-color arrays are index-aligned, so entry i in every array describes the same
    /// band. Arrays are compared by reference, so writing one element in
    /// place raises nothing. A new array must be assigned for the change to reach the view.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveSelectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(HasSelectiveColor))]
    private double[] selectiveHues = [0, 0, 0, 0, 0, 0, 0, 0];

    /// <summary>
    /// Starts as six zeros. Unlike SelectiveHues and SelectiveRanges, this array also raises
    /// EffectiveColorEffect and HasColorGrading.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(EffectiveSelectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(HasSelectiveColor))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double[] selectiveHueShifts = [0, 0, 0, 0, 0, 0];

    /// <summary>
    /// Starts as six entries of 1, unlike the zero-filled hue-shift and luminance arrays.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(EffectiveSelectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(HasSelectiveColor))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double[] selectiveSaturations = [1, 1, 1, 1, 1, 1];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(EffectiveSelectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(HasSelectiveColor))]
    [NotifyPropertyChangedFor(nameof(HasColorGrading))]
    private double[] selectiveLuminances = [0, 0, 0, 0, 0, 0];

    /// <summary>
    /// Starts as eight entries of 0.2 and raises only the two selective-color names.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveSelectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(HasSelectiveColor))]
    private double[] selectiveRanges = [0.2, 0.2, 0.2, 0.2, 0.2, 0.2, 0.2, 0.2];

    /// <summary>
    /// Six zeros. It raises only EffectiveSelectiveColorEffect and HasSelectiveColor.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveSelectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(HasSelectiveColor))]
    private double[] selectiveSoftness = [0, 0, 0, 0, 0, 0];

    /// <summary>
    /// Six zeros. Like the softness array, it raises only the two selective-color names.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveSelectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(HasSelectiveColor))]
    private double[] selectiveTargets = [0, 0, 0, 0, 0, 0];

    /// <summary>
    /// Toggling crop edit mode raises the translate, scale, per-axis scale and rotation names plus
    /// CropRect and EffectiveClipGeometry, so the transform and crop bindings all re-read on the
    /// switch.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveTranslateX))]
    [NotifyPropertyChangedFor(nameof(EffectiveTranslateY))]
    [NotifyPropertyChangedFor(nameof(EffectiveScale))]
    [NotifyPropertyChangedFor(nameof(EffectiveScaleX))]
    [NotifyPropertyChangedFor(nameof(EffectiveScaleY))]
    [NotifyPropertyChangedFor(nameof(EffectiveRotation))]
    [NotifyPropertyChangedFor(nameof(CropRect))]
    [NotifyPropertyChangedFor(nameof(EffectiveClipGeometry))]
    private bool isCropEditMode;

    /// <summary>
    /// Switching shader use raises the brightness, contrast and tint overlay names, the invert
    /// effect and the color effect, so each overlay binding and effect binding re-reads on the
    /// switch.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BrightnessOverlayBrush))]
    [NotifyPropertyChangedFor(nameof(BrightnessOverlayOpacity))]
    [NotifyPropertyChangedFor(nameof(ContrastOverlayBrush))]
    [NotifyPropertyChangedFor(nameof(ContrastOverlayOpacity))]
    [NotifyPropertyChangedFor(nameof(ColorTintBrush))]
    [NotifyPropertyChangedFor(nameof(ColorTintOpacity))]
    [NotifyPropertyChangedFor(nameof(EffectiveInvertEffect))]
    [NotifyPropertyChangedFor(nameof(EffectiveColorEffect))]
    private bool useShaderEffects;

    /// <summary>
    /// Assigning a different track instance raises the mask and for-effects mask names. Setting the
    /// same instance again raises nothing.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveMaskBrush))]
    [NotifyPropertyChangedFor(nameof(EffectiveForEffectsMaskBrush))]
    [NotifyPropertyChangedFor(nameof(HasForEffectsMask))]
    private CropKeyframeTrack? cropTrack;

    /// <summary>
    /// Each crop edge raises seven names: both mask brushes, HasForEffectsMask, both crop brushes,
    /// CropRect and EffectiveClipGeometry. The other edges, CropFeather and CropCornerRadius list
    /// the identical set.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveMaskBrush))]
    [NotifyPropertyChangedFor(nameof(EffectiveForEffectsMaskBrush))]
    [NotifyPropertyChangedFor(nameof(HasForEffectsMask))]
    [NotifyPropertyChangedFor(nameof(EffectiveAfterTransformCropBrush))]
    [NotifyPropertyChangedFor(nameof(EffectivePreMaskCropBrush))]
    [NotifyPropertyChangedFor(nameof(CropRect))]
    [NotifyPropertyChangedFor(nameof(EffectiveClipGeometry))]
    private double cropLeft;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveMaskBrush))]
    [NotifyPropertyChangedFor(nameof(EffectiveForEffectsMaskBrush))]
    [NotifyPropertyChangedFor(nameof(HasForEffectsMask))]
    [NotifyPropertyChangedFor(nameof(EffectiveAfterTransformCropBrush))]
    [NotifyPropertyChangedFor(nameof(EffectivePreMaskCropBrush))]
    [NotifyPropertyChangedFor(nameof(CropRect))]
    [NotifyPropertyChangedFor(nameof(EffectiveClipGeometry))]
    private double cropTop;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveMaskBrush))]
    [NotifyPropertyChangedFor(nameof(EffectiveForEffectsMaskBrush))]
    [NotifyPropertyChangedFor(nameof(HasForEffectsMask))]
    [NotifyPropertyChangedFor(nameof(EffectiveAfterTransformCropBrush))]
    [NotifyPropertyChangedFor(nameof(EffectivePreMaskCropBrush))]
    [NotifyPropertyChangedFor(nameof(CropRect))]
    [NotifyPropertyChangedFor(nameof(EffectiveClipGeometry))]
    private double cropRight;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveMaskBrush))]
    [NotifyPropertyChangedFor(nameof(EffectiveForEffectsMaskBrush))]
    [NotifyPropertyChangedFor(nameof(HasForEffectsMask))]
    [NotifyPropertyChangedFor(nameof(EffectiveAfterTransformCropBrush))]
    [NotifyPropertyChangedFor(nameof(EffectivePreMaskCropBrush))]
    [NotifyPropertyChangedFor(nameof(CropRect))]
    [NotifyPropertyChangedFor(nameof(EffectiveClipGeometry))]
    private double cropBottom;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveMaskBrush))]
    [NotifyPropertyChangedFor(nameof(EffectiveForEffectsMaskBrush))]
    [NotifyPropertyChangedFor(nameof(HasForEffectsMask))]
    [NotifyPropertyChangedFor(nameof(EffectiveAfterTransformCropBrush))]
    [NotifyPropertyChangedFor(nameof(EffectivePreMaskCropBrush))]
    [NotifyPropertyChangedFor(nameof(CropRect))]
    [NotifyPropertyChangedFor(nameof(EffectiveClipGeometry))]
    private double cropFeather;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveMaskBrush))]
    [NotifyPropertyChangedFor(nameof(EffectiveForEffectsMaskBrush))]
    [NotifyPropertyChangedFor(nameof(HasForEffectsMask))]
    [NotifyPropertyChangedFor(nameof(EffectiveAfterTransformCropBrush))]
    [NotifyPropertyChangedFor(nameof(EffectivePreMaskCropBrush))]
    [NotifyPropertyChangedFor(nameof(CropRect))]
    [NotifyPropertyChangedFor(nameof(EffectiveClipGeometry))]
    private double cropCornerRadius;

    /// <summary>
    /// Lists the crop names except CropRect, so a mask feather change does not signal the crop
    /// rectangle.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveMaskBrush))]
    [NotifyPropertyChangedFor(nameof(EffectiveForEffectsMaskBrush))]
    [NotifyPropertyChangedFor(nameof(HasForEffectsMask))]
    [NotifyPropertyChangedFor(nameof(EffectiveAfterTransformCropBrush))]
    [NotifyPropertyChangedFor(nameof(EffectivePreMaskCropBrush))]
    [NotifyPropertyChangedFor(nameof(EffectiveClipGeometry))]
    private double maskFeather;

    /// <summary>
    /// Raises only EffectiveMaskBrush, the narrowest of the mask inputs.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveMaskBrush))]
    private double maskExpansion;

    /// <summary>
    /// LocalTime raises the longest list in the class, covering the effect, overlay, mask,
    /// crop-brush and perspective names. A change from 1.0 to 1.04 raises LocalTime and then every
    /// listed name in turn. Assigning 1.04 again raises nothing, because the setter returns early
    /// on an equal value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveWaveEffect))]
    [NotifyPropertyChangedFor(nameof(EffectivePostMaskWaveEffect))]
    [NotifyPropertyChangedFor(nameof(EffectiveDeformEffect))]
    [NotifyPropertyChangedFor(nameof(EffectivePostMaskDeformEffect))]
    [NotifyPropertyChangedFor(nameof(EffectiveBlurEffect))]
    [NotifyPropertyChangedFor(nameof(EffectivePostMaskBlurEffect))]
    [NotifyPropertyChangedFor(nameof(EffectiveSharpenEffect))]
    [NotifyPropertyChangedFor(nameof(EffectiveChromakeyEffect))]
    [NotifyPropertyChangedFor(nameof(EffectiveLensDistortionEffect))]
    [NotifyPropertyChangedFor(nameof(EffectivePixelateEffect))]
    [NotifyPropertyChangedFor(nameof(EffectiveColorEffect))]
    [NotifyPropertyChangedFor(nameof(EffectiveBrightness))]
    [NotifyPropertyChangedFor(nameof(BrightnessOverlayBrush))]
    [NotifyPropertyChangedFor(nameof(BrightnessOverlayOpacity))]
    [NotifyPropertyChangedFor(nameof(EffectiveContrast))]
    [NotifyPropertyChangedFor(nameof(ContrastOverlayBrush))]
    [NotifyPropertyChangedFor(nameof(ContrastOverlayOpacity))]
    [NotifyPropertyChangedFor(nameof(EffectiveSaturation))]
    [NotifyPropertyChangedFor(nameof(ColorTintBrush))]
    [NotifyPropertyChangedFor(nameof(ColorTintOpacity))]
    [NotifyPropertyChangedFor(nameof(VignetteBrush))]
    [NotifyPropertyChangedFor(nameof(VignetteOpacity))]
    [NotifyPropertyChangedFor(nameof(NoiseGrainBrush))]
    [NotifyPropertyChangedFor(nameof(NoiseGrainOpacity))]
    [NotifyPropertyChangedFor(nameof(ActiveVisualEffect))]
    [NotifyPropertyChangedFor(nameof(StrobeFlashOpacity))]
    [NotifyPropertyChangedFor(nameof(StrobeFlashBrush))]
    [NotifyPropertyChangedFor(nameof(EffectiveStylizeEffect))]
    [NotifyPropertyChangedFor(nameof(EffectiveInvertEffect))]
    [NotifyPropertyChangedFor(nameof(EffectiveMaskBrush))]
    [NotifyPropertyChangedFor(nameof(EffectiveForEffectsMaskBrush))]
    [NotifyPropertyChangedFor(nameof(HasForEffectsMask))]
    [NotifyPropertyChangedFor(nameof(EffectiveAfterTransformCropBrush))]
    [NotifyPropertyChangedFor(nameof(EffectivePreMaskCropBrush))]
    [NotifyPropertyChangedFor(nameof(EffectivePerspectiveEffect))]
    [NotifyPropertyChangedFor(nameof(EffectivePreMaskPerspectiveEffect))]
    private double localTime;

    /// <summary>
    /// Two perspective effect slots sit beside each other. They carry no attribute, so assigning
    /// them notifies no binding.
    /// </summary>
    private Perspective3DEffect? _afterTransformPerspective;
    private Perspective3DEffect? _preTransformPerspective;
    /// <summary>
    /// Each cached brush sits beside a string key field. All four are plain fields and raise no
    /// notification when set.
    /// </summary>
    private Brush? cachedMaskBrush;
    private string? cachedMaskBrushKey;
    private Brush? cachedForEffectsMaskBrush;
    private string? cachedForEffectsMaskBrushKey;

    /// <summary>
    /// Starts at 1 rather than 0. A width change raises CropRect, EffectiveClipGeometry,
    /// MediaContentRect and MediaContentMargin.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CropRect))]
    [NotifyPropertyChangedFor(nameof(EffectiveClipGeometry))]
    [NotifyPropertyChangedFor(nameof(MediaContentRect))]
    [NotifyPropertyChangedFor(nameof(MediaContentMargin))]
    private double mediaWidth = 1;

    /// <summary>
    /// Mirrors MediaWidth: starts at 1 and raises the same four names on change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CropRect))]
    [NotifyPropertyChangedFor(nameof(EffectiveClipGeometry))]
    [NotifyPropertyChangedFor(nameof(MediaContentRect))]
    [NotifyPropertyChangedFor(nameof(MediaContentMargin))]
    private double mediaHeight = 1;

    /// <summary>
    /// Nullable and unset at first. As a plain field it raises no notification.
    /// </summary>
    private SolidColorBrush? cachedDipBrush;
}
