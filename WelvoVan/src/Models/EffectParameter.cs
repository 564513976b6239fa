/*
 * Holds one effect parameter as observable state for data binding: a numeric Value with its range,
 * step, unit and default, plus an optional choice list, a colour hex and display flags. IsChoice,
 * IsColorParameter, IsNumeric, DisplayValue and SelectedOption are computed from Value, Options
 * and the flags, so the change hooks and setters raise notifications for them by hand. Reset
 * restores the defaults and Clone builds a separate copy.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelvoVan.Models;

/// <summary>
/// A single controllable parameter of a DAW effect or plugin.
/// </summary>
public partial class EffectParameter : ObservableObject
{
    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _displayName = string.Empty;

    /// <summary>
    /// Any Value of 0.5 or more reads as true, and setting this stores exactly 1.0 or 0.0.
    /// </summary>
    public bool IsBoolValue
    {
        get => Value >= 0.5;
        set
        {
            Value = value ? 1.0 : 0.0;
            OnPropertyChanged(nameof(Value));
            OnPropertyChanged(nameof(DisplayValue));
        }
    }

    [ObservableProperty]
    private double _value;

    [ObservableProperty]
    private double _minValue;

    [ObservableProperty]
    private double _maxValue = 100;

    [ObservableProperty]
    private double _defaultValue;

    [ObservableProperty]
    private double _step = 1;

    [ObservableProperty]
    private string _unit = string.Empty;

    [ObservableProperty]
    private string[]? _options;

    public double Min => MinValue;
    public double Max => MaxValue;

    /// <summary>
    /// A non-empty Options array puts the parameter in choice mode, which also wins over IsColor in
    /// IsColorParameter below.
    /// </summary>
    public bool IsChoice => Options is { Length: > 0 };

    [ObservableProperty]
    private bool _isColor;

    [ObservableProperty]
    private string _colorHex = "#4DEC9110";

    [ObservableProperty]
    private string _defaultColorHex = "#4DEC9110";

    public bool IsColorParameter => IsColor && !IsChoice;
    public bool IsNumeric => !IsChoice && !IsColorParameter && !IsBool;
    public bool IsScrubbable => !IsColorParameter && !IsBool;

    /// <summary>
    /// The derived properties read IsColor, but the generated setter raises only IsColor itself, so
    /// its dependents are raised here.
    /// </summary>
    partial void OnIsColorChanged(bool value)
    {
        OnPropertyChanged(nameof(IsColorParameter));
        OnPropertyChanged(nameof(IsNumeric));
        OnPropertyChanged(nameof(DisplayValue));
    }

    [ObservableProperty]
    private bool _isVisible = true;

    [ObservableProperty]
    private bool _isBool;

    [ObservableProperty]
    private bool _isAnimated;

    partial void OnValueChanged(double value)
    {
        OnPropertyChanged(nameof(DisplayValue));
        OnPropertyChanged(nameof(Value));
        OnPropertyChanged(nameof(SelectedOption));
    }

    partial void OnColorHexChanged(string value) => OnPropertyChanged(nameof(DisplayValue));

    /// <summary>
    /// Rounds Value and clamps it to a valid index: Value 2.6 with three options rounds to 3 and
    /// clamps to 2. With Options null the upper bound is 0.
    /// </summary>
    public int SelectedOptionIndex
    {
        get => (int)System.Math.Clamp(System.Math.Round(Value), 0, System.Math.Max(0, (Options?.Length ?? 1) - 1));
        set
        {
            Value = value;
            OnPropertyChanged(nameof(Value));
            OnPropertyChanged(nameof(DisplayValue));
            OnPropertyChanged(nameof(SelectedOption));
        }
    }

    public string SelectedOption
    {
        get
        {
            if (IsChoice && Options != null && Options.Length > 0)
            {
                int idx = SelectedOptionIndex;
                if (idx >= 0 && idx < Options.Length) return Options[idx];
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// Picks the text in the order colour, choice, number: a numeric 12.34 with unit "dB" shows as
    /// "12.3 dB", formatted in the current culture.
    /// </summary>
    public string DisplayValue
    {
        get
        {
            if (IsColorParameter) return ColorHex;
            if (IsChoice && Options != null)
            {
                int idx = (int)System.Math.Clamp(System.Math.Round(Value), 0, Options.Length - 1);
                return Options[idx];
            }
            return Unit.Length > 0 ? $"{Value:F1} {Unit}" : $"{Value:F1}";
        }
    }

    /// <summary>
    /// Value is reset in every case, but the colour only for colour parameters whose default hex is
    /// not blank.
    /// </summary>
    public void Reset()
    {
        Value = DefaultValue;
        if (IsColorParameter && !string.IsNullOrWhiteSpace(DefaultColorHex))
        {
            ColorHex = DefaultColorHex;
        }
    }

    /// <summary>
    /// The Options array is copied so that edits to the clone's array do not reach this instance;
    /// the strings inside are shared.
    /// </summary>
    public EffectParameter Clone() => new()
    {
        Name = Name,
        DisplayName = DisplayName,
        Value = Value,
        MinValue = MinValue,
        MaxValue = MaxValue,
        DefaultValue = DefaultValue,
        Step = Step,
        Unit = Unit,
        Options = Options != null ? (string[])Options.Clone() : null,
        IsColor = IsColor,
        ColorHex = ColorHex,
        DefaultColorHex = DefaultColorHex,
        IsVisible = IsVisible,
        IsBool = IsBool,
        IsAnimated = IsAnimated
    };
}
