// Readable string table LocalizationManager: the project video settings texts that its callers use.
namespace WelvoVan;

/// <summary>
/// The constructor is private, so the texts are reached through the one shared Instance; each
/// property returns the same literal on every call.
/// </summary>
public sealed class LocalizationManager
{
    public static LocalizationManager Instance { get; } = new();

    private LocalizationManager() { }

    public string ProjectVideoSettings_Title => "Project video settings";
    // The project name is appended.
    public string ProjectVideoSettings_TitleFormat => "Project video settings - ";
    public string Project_Untitled => "Untitled";
    public string ProjectVideoSettings_Aspect16x9 => "16:9";
    public string ProjectVideoSettings_Aspect4x3 => "4:3";
    public string ProjectVideoSettings_Aspect1x1 => "1:1";
    public string ProjectVideoSettings_Aspect9x16 => "9:16";
    public string ProjectVideoSettings_Aspect4x5 => "4:5";
    public string ProjectVideoSettings_AspectCinemaScope => "2.35:1 (CinemaScope)";
    /// <summary>
    /// Prints a single number with up to two decimals and no trailing zeros, so 1.7777 gives
    /// "1.78:1" and 2 gives "2:1"; the current culture supplies the decimal separator.
    /// </summary>
    public string ProjectVideoSettings_AspectFormat => "{0:0.##}:1";
    public string ProjectVideoSettings_OrientationLandscape => "Landscape";
    public string ProjectVideoSettings_OrientationPortrait => "Portrait";
    public string ProjectVideoSettings_OrientationSquare => "Square";
    public string ProjectVideoSettings_AlignmentOk => "Width and height are even.";
    public string ProjectVideoSettings_AlignmentAdjust => "Odd sizes are rounded down to even values on save.";
    public string ProjectVideoSettings_InvalidDimensions => "Enter a valid width and height.";
    /// <summary>
    /// The limits 128–7680 and 128–4320 live only in this message text, so if the accepted range
    /// changes, these messages have to change to match.
    /// </summary>
    public string ProjectVideoSettings_InvalidWidth => "The width must be between 128 and 7680.";
    public string ProjectVideoSettings_InvalidHeight => "The height must be between 128 and 4320.";
    public string Setting_InvalidValue => "Invalid value";
}
