/*
 * Declares the transition, audio, flip, filter and color-grading inputs of a preview layer as
 * source-generated observable properties. Each setter raises PropertyChanged for itself and,
 * through NotifyPropertyChangedFor, for every computed property named beside it, so bound views
 * re-read derived opacity, transforms, clipping and effects. A new computed property that reads
 * one of these inputs must have its name added to that input's list, or the view keeps showing a
 * stale value.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelvoVan.ViewModels;

/// <summary>
/// Represents a source visual layer rendered in the preview monitor.
/// </summary>
public partial class PreviewVisualLayer : ObservableObject
{
    /// <summary>
    /// One assignment fires all twelve listed notifications, so opacity, offsets, scale, clip and
    /// dip plate stay in step during a transition. The generated setter skips notifications when
    /// the new value equals the old one.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TransitionOpacity), nameof(EffectiveOpacity), nameof(TransitionOffsetX), nameof(TransitionOffsetY), nameof(EffectiveTranslateX), nameof(EffectiveTranslateY), nameof(EffectiveScaleX), nameof(EffectiveScaleY), nameof(TransitionScaleX), nameof(TransitionScaleY), nameof(EffectiveClipGeometry), nameof(DipPlateOpacity))]
    public partial double TransitionProgress { get; set; }

    /// <summary>
    /// Unlike progress, flipping the outgoing role also notifies EffectiveZIndex, so incoming and
    /// outgoing layers can swap stacking order. The scale properties are not notified here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TransitionOpacity), nameof(EffectiveOpacity), nameof(TransitionOffsetX), nameof(TransitionOffsetY), nameof(EffectiveTranslateX), nameof(EffectiveTranslateY), nameof(EffectiveZIndex), nameof(EffectiveClipGeometry), nameof(DipPlateOpacity))]
    public partial bool IsTransitionOutgoing { get; set; }

    /// <summary>
    /// Volume and Pan list no dependents, so changing them raises only their own notification.
    /// </summary>
    [ObservableProperty]
    public partial double Volume { get; set; }

    [ObservableProperty]
    public partial double Pan { get; set; }

    /// <summary>
    /// A filter change refreshes scale, color, blur, sharpen and invert effects plus the
    /// description together. Null is a permitted value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveScaleX), nameof(EffectiveScaleY), nameof(EffectiveColorEffect), nameof(HasColorGrading), nameof(EffectiveBlurEffect), nameof(EffectiveSharpenEffect), nameof(HasFilter), nameof(EffectiveInvertEffect), nameof(FilterDescription))]
    public partial string? Filter
    {
        get;
        [MemberNotNull("_filter")]
        set;
    }

    /// <summary>
    /// Each flip flag notifies only the scale on its own axis.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveScaleX))]
    public partial bool IsFlippedHorizontally { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveScaleY))]
    public partial bool IsFlippedVertically { get; set; }

    /// <summary>
    /// Midtones and Blacks reach the view only through EffectiveColorEffect and HasColorGrading.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveColorEffect), nameof(HasColorGrading))]
    public partial double Midtones { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveColorEffect), nameof(HasColorGrading), nameof(EffectiveInvertEffect))]
    public partial bool InvertColors { get; set; }

    /// <summary>
    /// Whites notifies EffectiveHighlights and HasColorGrading but not EffectiveColorEffect
    /// directly.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveHighlights), nameof(HasColorGrading))]
    public partial double Whites { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveColorEffect), nameof(HasColorGrading))]
    public partial double Blacks { get; set; }

    /// <summary>
    /// Every hue and saturation control feeds EffectiveColorWheelsEffect and HasColorWheels.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveColorWheelsEffect), nameof(HasColorWheels), nameof(HasColorGrading))]
    public partial double LiftHue { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveColorWheelsEffect), nameof(HasColorWheels), nameof(HasColorGrading))]
    public partial double LiftSat { get; set; }

    /// <summary>
    /// Each luminance control instead feeds one tonal value (shadows, gamma or highlights) and the
    /// combined color effect.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveShadows), nameof(EffectiveColorEffect), nameof(HasColorGrading))]
    public partial double LiftLum { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveColorWheelsEffect), nameof(HasColorWheels), nameof(HasColorGrading))]
    public partial double GammaHue { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveColorWheelsEffect), nameof(HasColorWheels), nameof(HasColorGrading))]
    public partial double GammaSat { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveGamma), nameof(EffectiveColorEffect), nameof(HasColorGrading))]
    public partial double GammaLum { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveColorWheelsEffect), nameof(HasColorWheels), nameof(HasColorGrading))]
    public partial double GainHue { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveColorWheelsEffect), nameof(HasColorWheels), nameof(HasColorGrading))]
    public partial double GainSat { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveHighlights), nameof(EffectiveColorEffect), nameof(HasColorGrading))]
    public partial double GainLum { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveColorWheelsEffect), nameof(HasColorWheels), nameof(HasColorGrading))]
    public partial double OffsetHue { get; set; }
}
