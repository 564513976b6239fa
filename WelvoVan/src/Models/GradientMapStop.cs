using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelvoVan.Models;

/// <summary>
/// Represents one stop in the gradient map effect's color progression.
/// Color is derived from R/G/B/A bytes.
/// </summary>
public partial class GradientMapStop : ObservableObject
{
    [ObservableProperty] private int _number = 1;

    /// <summary>
    /// Position of this stop in the gradient.
    /// </summary>
    [ObservableProperty] private double _position;

    /// <summary>
    /// Each channel change raises change notifications for Color, ColorBrush and Hex, since those
    /// are computed on read and never stored.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Color), nameof(ColorBrush), nameof(Hex))]
    private byte _r;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Color), nameof(ColorBrush), nameof(Hex))]
    private byte _g;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Color), nameof(ColorBrush), nameof(Hex))]
    private byte _b;

    /// <summary>
    /// Alpha defaults to 255 so a new stop is opaque.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Color), nameof(ColorBrush), nameof(Hex))]
    private byte _a = 255;

    [ObservableProperty] private bool _isSelected;

    public Color Color => Color.FromArgb(A, R, G, B);
    /// <summary>
    /// A new brush is built on every read, so a bound UI gets a fresh instance after each
    /// notification.
    /// </summary>
    public SolidColorBrush ColorBrush => new SolidColorBrush(Color);
    /// <summary>
    /// Alpha comes first, so opaque red gives "#FFFF0000", matching the ARGB order of Color.
    /// </summary>
    public string Hex => $"#{A:X2}{R:X2}{G:X2}{B:X2}";

    /// <summary>
    /// The copy is a new observable object, so later edits to it do not notify bindings on the
    /// original.
    /// </summary>
    public GradientMapStop Clone() => new GradientMapStop
    {
        Number     = Number,
        Position   = Position,
        R          = R,
        G          = G,
        B          = B,
        A          = A,
        IsSelected = IsSelected
    };
}
