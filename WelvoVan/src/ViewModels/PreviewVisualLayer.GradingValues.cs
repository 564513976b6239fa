/*
 * Holds a preview layer's colour-grading settings as observable properties, so bound views or
 * other code can read them, set them and be told of each change. Every setter calls SetProperty,
 * which stores the value and raises PropertyChanging and PropertyChanged only when the new value
 * differs from the old one under the default equality comparer. Numeric settings start at zero,
 * text settings at an empty string, and the bypass flags at false.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelvoVan.ViewModels;

public partial class PreviewVisualLayer : ObservableObject
{
    /// <summary>
    /// Assigning the value already held raises no notification, because SetProperty compares first.
    /// For example, setting 0.0 on a fresh layer leaves listeners untouched.
    /// </summary>
    private double _offsetSat;
    public double OffsetSat { get => _offsetSat; set => SetProperty(ref _offsetSat, value); }

    private double _offsetLum;
    public double OffsetLum { get => _offsetLum; set => SetProperty(ref _offsetLum, value); }

    private double _levelsBlackPoint;
    public double LevelsBlackPoint { get => _levelsBlackPoint; set => SetProperty(ref _levelsBlackPoint, value); }

    private double _levelsMidpoint;
    public double LevelsMidpoint { get => _levelsMidpoint; set => SetProperty(ref _levelsMidpoint, value); }

    private double _levelsWhitePoint;
    public double LevelsWhitePoint { get => _levelsWhitePoint; set => SetProperty(ref _levelsWhitePoint, value); }

    private double _levelsOutputBlack;
    public double LevelsOutputBlack { get => _levelsOutputBlack; set => SetProperty(ref _levelsOutputBlack, value); }

    private double _levelsOutputWhite;
    public double LevelsOutputWhite { get => _levelsOutputWhite; set => SetProperty(ref _levelsOutputWhite, value); }

    private double _colorBalanceRed;
    public double ColorBalanceRed { get => _colorBalanceRed; set => SetProperty(ref _colorBalanceRed, value); }

    private double _colorBalanceGreen;
    public double ColorBalanceGreen { get => _colorBalanceGreen; set => SetProperty(ref _colorBalanceGreen, value); }

    private double _colorBalanceBlue;
    public double ColorBalanceBlue { get => _colorBalanceBlue; set => SetProperty(ref _colorBalanceBlue, value); }

    /// <summary>
    /// The explicit zero is the same as the default for a double field, so it changes nothing at
    /// startup.
    /// </summary>
    private double _curvesShadows = 0;
    public double CurvesShadows { get => _curvesShadows; set => SetProperty(ref _curvesShadows, value); }

    private double _curvesMidtones = 0;
    public double CurvesMidtones { get => _curvesMidtones; set => SetProperty(ref _curvesMidtones, value); }

    private double _curvesHighlights = 0;
    public double CurvesHighlights { get => _curvesHighlights; set => SetProperty(ref _curvesHighlights, value); }

    private double _colorizeSat;
    public double ColorizeSat { get => _colorizeSat; set => SetProperty(ref _colorizeSat, value); }

    private double _grayscale = 0;
    public double Grayscale { get => _grayscale; set => SetProperty(ref _grayscale, value); }

    private double _sepia = 0;
    public double Sepia { get => _sepia; set => SetProperty(ref _sepia, value); }

    /// <summary>
    /// Starts as an empty string rather than null, so readers can use string members on it without
    /// a null check until something assigns null.
    /// </summary>
    private string _creativeLook = string.Empty;
    public string CreativeLook { get => _creativeLook; set => SetProperty(ref _creativeLook, value); }

    private double _creativeLookIntensity;
    public double CreativeLookIntensity { get => _creativeLookIntensity; set => SetProperty(ref _creativeLookIntensity, value); }

    /// <summary>
    /// Starts empty for the same reason as CreativeLook.
    /// </summary>
    private string _lutPath = string.Empty;
    public string LutPath { get => _lutPath; set => SetProperty(ref _lutPath, value); }

    /// <summary>
    /// SetProperty compares arrays by reference. Writing one element in place changes the stored
    /// array but raises no notification. Assigning a new array always raises one, even when its
    /// contents are equal.
    /// </summary>
    private double[] _selectiveCenterHues = [0, 0, 0, 0, 0, 0, 0, 0];
    public double[] SelectiveCenterHues { get => _selectiveCenterHues; set => SetProperty(ref _selectiveCenterHues, value); }

    private double[] _selectiveSats = [0, 0, 0, 0, 0, 0, 0, 0];
    public double[] SelectiveSats { get => _selectiveSats; set => SetProperty(ref _selectiveSats, value); }

    private double[] _selectiveLums = [0, 0, 0, 0, 0, 0, 0, 0];
    public double[] SelectiveLums { get => _selectiveLums; set => SetProperty(ref _selectiveLums, value); }

    /// <summary>
    /// Every selective array starts with eight entries. Code that replaces one should keep that
    /// length so the same index stays valid across all seven arrays.
    /// Unlike the hue, saturation and lightness arrays, which start at zero, ranges start at 0.2,
    /// shades at 0.1 and smooths at 0.05.
    /// </summary>
    private double[] _selectiveShades = [0.1, 0.1, 0.1, 0.1, 0.1, 0.1, 0.1, 0.1];
    /// <summary>
    /// The setter keeps the caller's array itself, not a copy. Later writes the caller makes to
    /// that array show up here silently.
    /// </summary>
    public double[] SelectiveShades { get => _selectiveShades; set => SetProperty(ref _selectiveShades, value); }

    private double[] _selectiveSmooths = [0.05, 0.05, 0.05, 0.05, 0.05, 0.05, 0.05, 0.05];
    public double[] SelectiveSmooths { get => _selectiveSmooths; set => SetProperty(ref _selectiveSmooths, value); }

    /// <summary>
    /// Each bypass flag is set on its own, and changing one never touches the other.
    /// </summary>
    private bool _isTransformBypassed;
    public bool IsTransformBypassed { get => _isTransformBypassed; set => SetProperty(ref _isTransformBypassed, value); }

    private bool _isColorAdjustBypassed;
    public bool IsColorAdjustBypassed { get => _isColorAdjustBypassed; set => SetProperty(ref _isColorAdjustBypassed, value); }
}
