/*
 * Plain data classes for a parsed timeline: frame rates, source files, effects with parameters and
 * keyframes, and a base type for track items. Effects and parameters each hold a nested Effects
 * list, so effect data can form a tree. The computed members only read the stored values and
 * derive rates, easing names, animation flags and fallback values.
 */
using System.ComponentModel;

namespace WelvoVan.Models;

public sealed class XmemlRate
{
    public double Timebase { get; set; }
    public bool Ntsc { get; set; }

    /// <summary>
    /// Non-positive timebases give 0. NTSC rates use the 1000/1001 pulldown, so Timebase 30 gives
    /// about 29.97 fps.
    /// </summary>
    public double Fps =>
        Timebase <= 0
            ? 0
            : Ntsc
                ? Timebase * 1000.0 / 1001.0
                : Timebase;
}

public sealed class XmemlKeyframe
{
    public double When { get; set; }
    public double? Value { get; set; }
    public double? Horiz { get; set; }
    public double? Vert { get; set; }
    public string Interpolation { get; set; } = XmlConstants.LinearInterpolation;

    /// <summary>
    /// Interpolation text is trimmed and lowercased before matching, and any unrecognised value
    /// falls back to EaseInOut rather than Linear.
    /// </summary>
    public string Easing => Interpolation.Trim().ToLowerInvariant() switch
    {
        XmlConstants.LinearInterpolation => EasingFunctions.Linear,
        XmlConstants.BezierInterpolation => EasingFunctions.EaseInOut,
        XmlConstants.EaseInInterpolation => EasingFunctions.EaseIn,
        XmlConstants.EaseOutInterpolation => EasingFunctions.EaseOut,
        XmlConstants.Constant => EasingFunctions.Hold,
        _ => EasingFunctions.EaseInOut,
    };

    /// <summary>
    /// Compares ignoring case and surrounding spaces, so " CONSTANT " with padding still counts as
    /// a hold.
    /// </summary>
    public bool IsHold => Interpolation.Trim().Equals(XmlConstants.Constant, StringComparison.OrdinalIgnoreCase);
}

public sealed class XmemlParameter
{
    public string Name { get; set; } = string.Empty;
    public string ParameterId { get; set; } = string.Empty;
    public double ValueMin { get; set; }
    public double ValueMax { get; set; }
    public double? Value { get; set; }
    public double? Horiz { get; set; }
    public double? Vert { get; set; }
    public List<XmemlKeyframe> Keyframes { get; } = new();
    public List<XmemlEffect> Effects { get; } = new();
    /// <summary>
    /// A single keyframe does not count as animation, because at least two keyframes are needed.
    /// </summary>
    public bool IsAnimated => Keyframes.Count > 1;

    /// <summary>
    /// Takes the first non-null of Value, Horiz and Vert, and 0 when all three are null.
    /// </summary>
    public double Scalar =>
        Value ??
        Horiz ??
        Vert ??
        0;
}

public sealed class XmemlEffect
{
    public string Name { get; set; } = string.Empty;
    public string EffectId { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string EffectType { get; set; } = string.Empty;
    public string MediaType { get; set; } = string.Empty;
    public int WipeCode { get; set; }
    public double StartRatio { get; set; }
    public double EndRatio { get; set; }
    public bool Reverse { get; set; }
    public bool Invert { get; set; }
    public List<XmemlParameter> Parameters { get; } = new();
    public List<XmemlEffect> Effects { get; } = new();
    public bool IsAnimated => Parameters.Any(parameter => parameter.IsAnimated);

    /// <summary>
    /// Tries the names in argument order, so an earlier name wins even if a later one matches an
    /// earlier parameter. Each name is compared case-insensitively against both Name and
    /// ParameterId. Returns null when nothing matches.
    /// </summary>
    public XmemlParameter? FindParameter(params string[] names)
    {
        foreach (var name in names)
        {
            var found = Parameters.FirstOrDefault(parameter =>
                string.Equals(parameter.Name, name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(parameter.ParameterId, name, StringComparison.OrdinalIgnoreCase));
            if (found is not null)
                return found;
        }

        return null;
    }

    /// <summary>
    /// Returns the first parameter in list order whose Name or ParameterId starts with the prefix,
    /// ignoring case.
    /// </summary>
    public XmemlParameter? FindParameterStartingWith(string prefix) =>
        Parameters.FirstOrDefault(parameter =>
            parameter.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
            parameter.ParameterId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
}

public sealed class XmemlFile
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string PathUrl { get; set; } = string.Empty;
    public string ResolvedPath { get; set; } = string.Empty;
    public double DurationFrames { get; set; }
    public XmemlRate? Rate { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool HasVideo { get; set; }
    public bool HasAudio { get; set; }
    public int AudioChannelCount { get; set; }
    public int AudioSampleRate { get; set; }
    /// <summary>
    /// Zero or negative durations mark the file as a still image.
    /// </summary>
    public bool IsStill => DurationFrames <= 0;
}

public abstract class XmemlTrackItem
{
    public int DocumentOrder { get; set; }
}
