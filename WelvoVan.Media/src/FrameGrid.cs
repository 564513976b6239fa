using static WelvoVan.Media.Localization.Strings;
using System.Globalization;

namespace WelvoVan.Media;

/// <summary>
/// Описывает дискретную сетку кадров проекта: частота задаётся дробью
/// numerator / denominator, по ней переводятся время и номера кадров.
/// Значения 0 и меньше считаются 25 fps.
/// </summary>
public readonly struct FrameGrid : IEquatable<FrameGrid>
{
    private FrameGrid(int number, int denominator, double nominal)
    {
        Numerator = number;
        Denominator = denominator;
        NominalFps = nominal;
    }

    /// <summary>Числитель FPS, например 30000 для 29.97.</summary>
    public int Numerator { get; }

    /// <summary>Знаменатель FPS, например 1001 для 29.97.</summary>
    public int Denominator { get; }

    /// <summary>Номинальное значение FPS, каким его видит пользователь (29.97 и т.п.).</summary>
    public double NominalFps { get; }

    /// <summary>Точный FPS: numerator / denominator (29.97 -> 29.9700...).</summary>
    public double ExactFps => Numerator / (double)Denominator;

    /// <summary>Длительность одного кадра в секундах.</summary>
    public double FrameDuration => Denominator / (double)Numerator;

    /// <summary>Строка frame rate для ffmpeg: "num/den", либо "num" при den == 1.</summary>
    public string FfmpegRate => Denominator == 1
        ? Numerator.ToString(CultureInfo.InvariantCulture)
        : Numerator.ToString(CultureInfo.InvariantCulture) + T("FrameGrid.RatioSeparator") +
          Denominator.ToString(CultureInfo.InvariantCulture);

    /// <summary>Время (секунды) начала кадра с номером index.</summary>
    public double TimeAtIndex(long index) => index * (double)Denominator / Numerator;

    /// <summary>Номер кадра, в котором находится момент времени time.</summary>
    public long IndexAt(double time)
    {
        // Zero and negative times clamp to frame 0.
        if (time <= 0) return 0;
        // Малое смещение компенсирует ошибку накопления с плавающей запятой при
        // секундах * на дробный FPS.
        return (long)Math.Floor(time * Numerator / Denominator + 1e-7);
    }

    /// <summary>Число кадров в длительности (округление к ближайшему).</summary>
    public long FrameCountForDuration(double seconds)
    {
        if (seconds <= 0) return 0;
        // Example: 1.02 s at 25/1 gives 25.5, which rounds to 26 frames.
        return (long)Math.Round(seconds * Numerator / Denominator, MidpointRounding.AwayFromZero);
    }

    public double DurationForFrameCount(long frameCount) =>
        frameCount * (double)Denominator / Numerator;

    /// <summary>
    /// Создает сетку проекта из частоты FPS.
    /// Стандартные NTSC-частоты: 23.976, 29.97, 47.952, 59.94, 119.88 (x/1001).
    /// Целые значения дают n/1; другие значения представляются дробью со
    /// знаменателем 1000 и сокращаются.
    /// Значения 0 и меньше, а также NaN/Infinity используют 25 fps.
    /// </summary>
    public static FrameGrid FromFps(double fps)
    {
        // This matches Default, so invalid input and the default grid compare equal.
        if (double.IsNaN(fps) || double.IsInfinity(fps) || fps <= 0) return new FrameGrid(25, 1, 25.0);
        // NTSC rates are matched within ±0.005, so 29.97 and 29.9700 both map to 30000/1001. The
        // nominal value keeps what the caller passed.
        if (Close(fps, 23.976)) return new FrameGrid(24000, 1001, fps);
        if (Close(fps, 29.97)) return new FrameGrid(30000, 1001, fps);
        if (Close(fps, 47.952)) return new FrameGrid(48000, 1001, fps);
        if (Close(fps, 59.94)) return new FrameGrid(60000, 1001, fps);
        if (Close(fps, 119.88)) return new FrameGrid(120000, 1001, fps);
        // Целые значения сохраняются как есть.
        var rounded = (int)Math.Round(fps);
        // Example: 24.001 becomes 24/1, but 24.01 falls through to 24010/1000, which reduces to
        // 2401/100.
        if (rounded >= 1 && Math.Abs(fps - rounded) < 0.005) return new FrameGrid(rounded, 1, fps);
        // The rate is kept to thousandths. For example, 12.5 gives 12500/1000, which reduces to
        // 25/2.
        var number = (int)Math.Round(fps * 1000);
        // Very small rates such as 0.0004 would round to 0; the floor of 1 keeps the numerator
        // positive so that no division by zero occurs.
        if (number < 1) number = 1;
        return Reduce(number, 1000, fps);
    }

    public static FrameGrid Default => new FrameGrid(25, 1, 25.0);

    private static bool Close(double a, double b) => Math.Abs(a - b) < 0.005;

    private static FrameGrid Reduce(int number, int den, double nominal)
    {
        var a = number;
        var b = den;
        // Euclid's GCD; for 12500 and 1000 the result is 500.
        while (b != 0) { var t = a % b; a = b; b = t; }
        var divisor = a == 0 ? 1 : a;
        return new FrameGrid(number / divisor, den / divisor, nominal);
    }

    /// <summary>
    /// NominalFps is ignored, so 29.97 and 29.970 give equal grids.
    /// </summary>
    public bool Equals(FrameGrid other) =>
        Numerator == other.Numerator && Denominator == other.Denominator;
    public override bool Equals(object? obj) => obj is FrameGrid other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Numerator, Denominator);
    public override string ToString() => FfmpegRate;
}
