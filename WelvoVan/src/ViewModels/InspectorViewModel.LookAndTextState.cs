using System.Diagnostics.CodeAnalysis;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Media;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Views;

namespace WelvoVan.ViewModels;

/// <summary>
/// Inspector view model.
/// </summary>
public partial class InspectorViewModel : ObservableObject, IDisposable {

    /// <summary>
    /// Gets or sets the selective shade amount.
    /// </summary>
    [ObservableProperty]
    public partial double ActiveSelectiveShade { get; set; } = 0;


    /// <summary>
    /// Gets or sets the selective smooth amount.
    /// </summary>
    [ObservableProperty]
    public partial double ActiveSelectiveSmooth { get; set; } = 0;


    /// <summary>
    /// Gets or sets the grayscale amount.
    /// </summary>
    [ObservableProperty]
    public partial double Grayscale { get; set; } = 0;


    /// <summary>
    /// Gets or sets the sepia amount.
    /// </summary>
    [ObservableProperty]
    public partial double Sepia { get; set; } = 0;


    /// <summary>
    /// Gets or sets the colorize hue.
    /// </summary>
    [ObservableProperty]
    public partial double ColorizeHue { get; set; } = 0;


    /// <summary>
    /// Gets or sets the colorize saturation.
    /// </summary>
    [ObservableProperty]
    public partial double ColorizeSaturation { get; set; } = 0;


    /// <summary>
    /// Gets or sets the colorize amount.
    /// </summary>
    [ObservableProperty]
    public partial double ColorizeAmount { get; set; } = 0;


    /// <summary>
    /// Gets or sets the creative look.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    public partial string? CreativeLook { get; set; } = "rec709Standard";


    /// <summary>
    /// Gets or sets the creative look intensity.
    /// </summary>
    [ObservableProperty]
    public partial double CreativeLookIntensity { get; set; } = 0;


    /// <summary>
    /// Gets or sets the LUT path.
    /// </summary>
    [ObservableProperty]
    public partial string? LutPath { get; set; }


    /// <summary>
    /// Gets or sets invert colors.
    /// </summary>
    [ObservableProperty]
    public partial bool InvertColors { get; set; } = false;


    /// <summary>
    /// Gets or sets the effects search text.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    public partial string? EffectsSearchText { get; set; } = "";


    /// <summary>
    /// Gets or sets the selected blend mode.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    public partial string? SelectedBlendMode { get; set; } = "Normal";


    /// <summary>
    /// Gets or sets whether eyedropper is active.
    /// </summary>
    [ObservableProperty]
    public partial bool IsEyedropperActive { get; set; } = false;


    /// <summary>
    /// Gets or sets the active eyedropper effect.
    /// </summary>
    [ObservableProperty]
    public partial ClipEffect? ActiveEyedropperEffect { get; set; }


    /// <summary>
    /// Gets or sets whether generic eyedropper is active.
    /// </summary>
    [ObservableProperty]
    public partial bool IsGenericEyedropperActive { get; set; } = false;


    /// <summary>
    /// Gets or sets the generic eyedropper target property.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    public partial string? GenericEyedropperTarget { get; set; } = "";


    /// <summary>
    /// Gets or sets the selected effect name to add.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    public partial string? SelectedEffectNameToAdd { get; set; }


    /// <summary>
    /// Gets or sets the selected video effect.
    /// </summary>
    [ObservableProperty]
    public partial ClipEffect? SelectedVideoEffect { get; set; }


    /// <summary>
    /// Gets or sets the text content.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    public partial string? TextContent { get; set; } = string.Empty;


    /// <summary>
    /// Gets or sets the selected font family.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    public partial string? SelectedFontFamily { get; set; } = "Arial";


    /// <summary>
    /// Gets or sets the font size.
    /// </summary>
    [ObservableProperty]
    public partial double FontSize { get; set; } = 64;


    /// <summary>
    /// Gets or sets the font color hex.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    public partial string? FontColorHex { get; set; } = "#FFFFFFFF";


    /// <summary>
    /// Gets or sets bold.
    /// </summary>
    [ObservableProperty]
    public partial bool IsBold { get; set; } = false;


    /// <summary>
    /// Gets or sets italic.
    /// </summary>
    [ObservableProperty]
    public partial bool IsItalic { get; set; } = false;


    /// <summary>
    /// Gets or sets rich text.
    /// </summary>
    [ObservableProperty]
    public partial bool UseRichText { get; set; } = false;


    /// <summary>
    /// Gets or sets the text alignment.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    public partial string? TextAlignment { get; set; } = "Center";


    /// <summary>
    /// Gets or sets has outline.
    /// </summary>
    [ObservableProperty]
    public partial bool HasOutline { get; set; } = false;


    /// <summary>
    /// Gets or sets the outline color hex.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    public partial string? OutlineColorHex { get; set; } = "#FF000000";


    /// <summary>
    /// Gets or sets the outline thickness.
    /// </summary>
    [ObservableProperty]
    public partial double OutlineThickness { get; set; } = 2;


    /// <summary>
    /// Gets or sets has text outline.
    /// </summary>
    [ObservableProperty]
    public partial bool HasTextOutline { get; set; } = false;


    /// <summary>
    /// Gets or sets the text outline color hex.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    public partial string? TextOutlineColorHex { get; set; } = "#FF3D3D3D";


    /// <summary>
    /// Gets or sets the text outline thickness.
    /// </summary>
    [ObservableProperty]
    public partial double TextOutlineThickness { get; set; } = 1.0;


    /// <summary>
    /// Gets or sets the character tracking.
    /// </summary>
    [ObservableProperty]
    public partial double Tracking { get; set; } = 0;


    /// <summary>
    /// Gets or sets the line spacing.
    /// </summary>
    [ObservableProperty]
    public partial double LineSpacing { get; set; } = 24;


    /// <summary>
    /// Gets or sets the animation type.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    public partial string? AnimationType { get; set; } = "None";


    /// <summary>
    /// Gets or sets the animation exit type.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    public partial string? AnimationExitType { get; set; } = "None";


    /// <summary>
    /// Gets or sets the animation end percent.
    /// </summary>
    [ObservableProperty]
    public partial double AnimationEndPercent { get; set; } = 25;


    /// <summary>
    /// Gets or sets the animation exit start percent.
    /// </summary>
    [ObservableProperty]
    public partial double AnimationExitStartPercent { get; set; } = 75;


    /// <summary>
    /// Gets or sets whether the in-animation panel is shown.
    /// </summary>
    [ObservableProperty]
    public partial bool IsInAnimationSelected { get; set; } = false;


    /// <summary>
    /// Gets or sets whether the out-animation panel is shown.
    /// </summary>
    [ObservableProperty]
    public partial bool IsOutAnimationSelected { get; set; } = false;


    /// <summary>
    /// Gets or sets the selected text animation category.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    public partial string? SelectedTextAnimationCategory { get; set; } = "String";


    /// <summary>
    /// Gets or sets the typing mode.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    public partial string? TypingMode { get; set; } = "Words";


    /// <summary>
    /// Gets or sets animation fade in out.
    /// </summary>
    [ObservableProperty]
    public partial bool AnimationFadeInOut { get; set; } = true;


    /// <summary>
    /// Gets or sets animation fade out.
    /// </summary>
    [ObservableProperty]
    public partial bool AnimationFadeOut { get; set; } = false;


    /// <summary>
    /// Gets or sets has background.
    /// </summary>
    [ObservableProperty]
    public partial bool HasBackground { get; set; } = false;


    /// <summary>
    /// Gets or sets the background color hex.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    public partial string? BackgroundColorHex { get; set; } = "#FF000000";


    /// <summary>
    /// Gets or sets the background opacity.
    /// </summary>
    [ObservableProperty]
    public partial double BackgroundOpacity { get; set; } = 0.75;


    /// <summary>
    /// Gets or sets the corner radius.
    /// </summary>
    [ObservableProperty]
    public partial double CornerRadius { get; set; } = 12;
}
