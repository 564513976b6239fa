/*
 * Holds the inspector's selection and color-grading state as private backing fields. The
 * CommunityToolkit source generator turns each field into a public property, for example
 * Brightness from _brightness, that raises PropertyChanged when its value changes. The fields
 * cover sub-tab indexes, basic adjustments, color wheels, levels, balance, curves and selective
 * color. Only the selective center hue declares extra notifications; every other field notifies
 * just its own property.
 */
using System;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Models;
using MediaColors = System.Windows.Media.Colors;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;

namespace WelvoVan.ViewModels;

public partial class InspectorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Nullable, so the generated property can hold no effect at all.
    /// </summary>
    [ObservableProperty]
    private ClipEffect? _selectedMotionEffect;

    [ObservableProperty]
    private double _selectedClipDurationSeconds = 0;

    /// <summary>
    /// Starts as the literal string "None" rather than null.
    /// </summary>
    [ObservableProperty]
    private string _selectedFilter = "None";

    [ObservableProperty]
    private int _selectedEffectsSubTabIndex = 0;

    [ObservableProperty]
    private int _selectedTransformSubTabIndex = 0;

    /// <summary>
    /// Generates IsColorAdjustBypassed; the field only records the flag and applies nothing itself.
    /// </summary>
    [ObservableProperty]
    private bool _isColorAdjustBypassed = false;

    [ObservableProperty]
    private double _brightness = 0.0;

    [ObservableProperty]
    private double _contrast = 0.0;

    [ObservableProperty]
    private double _exposure = 0;

    /// <summary>
    /// Gamma starts at 1.0, while the other basic adjustments start at zero, so a reset that writes
    /// zero to every field would not match its initial value.
    /// </summary>
    [ObservableProperty]
    private double _gamma = 1.0;

    [ObservableProperty]
    private double _highlights = 0.0;

    [ObservableProperty]
    private double _midtones = 0.0;

    [ObservableProperty]
    private double _shadows = 0.0;

    [ObservableProperty]
    private double _whites = 0.0;

    [ObservableProperty]
    private double _blacks = 0.0;

    [ObservableProperty]
    private double _saturation = 0.0;

    [ObservableProperty]
    private double _vibrance = 0.0;

    [ObservableProperty]
    private double _hue = 0.0;

    [ObservableProperty]
    private double _temperature = 0.0;

    [ObservableProperty]
    private double _tint = 0.0;

    [ObservableProperty]
    private int _selectedColorSubTabIndex = 0;

    [ObservableProperty]
    private int _selectedWheelsViewMode = 0;

    /// <summary>
    /// Each wheel keeps hue, saturation and luminance as three independent doubles starting at
    /// zero; no range or coupling between them is enforced here.
    /// </summary>
    [ObservableProperty]
    private double _liftHue = 0.0;

    [ObservableProperty]
    private double _liftSat = 0.0;

    [ObservableProperty]
    private double _liftLum = 0.0;

    [ObservableProperty]
    private double _gammaHue = 0.0;

    [ObservableProperty]
    private double _gammaSat = 0.0;

    [ObservableProperty]
    private double _gammaLum = 0.0;

    [ObservableProperty]
    private double _gainHue = 0.0;

    [ObservableProperty]
    private double _gainSat = 0.0;

    [ObservableProperty]
    private double _gainLum = 0.0;

    [ObservableProperty]
    private double _offsetHue = 0.0;

    [ObservableProperty]
    private double _offsetSat = 0.0;

    [ObservableProperty]
    private double _offsetLum = 0.0;

    [ObservableProperty]
    private double _levelsBlackPoint = 0.0;

    [ObservableProperty]
    private double _levelsMidpoint = 0.0;

    [ObservableProperty]
    private double _levelsWhitePoint = 0.0;

    [ObservableProperty]
    private double _levelsOutputBlack = 0.0;

    [ObservableProperty]
    private double _colorBalanceRed = 0.0;

    [ObservableProperty]
    private double _colorBalanceGreen = 0.0;

    [ObservableProperty]
    private double _colorBalanceBlue = 0.0;

    [ObservableProperty]
    private double _curvesShadows = 0.0;

    [ObservableProperty]
    private double _curvesMidtones = 0.0;

    [ObservableProperty]
    private double _curvesHighlights = 0.0;

    /// <summary>
    /// An integer index, so which color it picks depends on the list it is bound against.
    /// </summary>
    [ObservableProperty]
    private int _selectedSelectiveColorIndex = 0;

    /// <summary>
    /// A change here also raises PropertyChanged for ActiveSelectiveCenterColor and
    /// ActiveSelectiveCenterBrush, so bindings re-read both; without these attributes those views
    /// would stay stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActiveSelectiveCenterColor))]
    [NotifyPropertyChangedFor(nameof(ActiveSelectiveCenterBrush))]
    private double _activeSelectiveCenterHue = 0.0;

    [ObservableProperty]
    private double _activeSelectiveHue = 0.0;

    [ObservableProperty]
    private double _activeSelectiveSat = 0.0;

    [ObservableProperty]
    private double _activeSelectiveLum = 0.0;

    /// <summary>
    /// Unlike the other selective values, the range starts at 30.0 rather than zero.
    /// </summary>
    [ObservableProperty]
    private double _activeSelectiveRange = 30.0;

}
