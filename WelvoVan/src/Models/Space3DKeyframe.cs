using CommunityToolkit.Mvvm.ComponentModel;

namespace WelvoVan.Models;

/// <summary>
/// - One 3D-transform keyframe inside a clip's <see cref="Space3DKeyframeTrack"/>.
///    Each value behaves like a (PosX, PosY, PosZ, Scale, RotX, RotY, RotZ) target
///    that the runtime mesh transform tweens into when playback reaches `Time`
///    seconds into the parent clip.
///
/// - Position is expressed in project-specified 3D space units; rotation is
///    expressed in degrees about each axis. Easing decides how the runtime
///    interpolates between this keyframe and the next one.
///
/// - The first/last keyframes double as the implicit "hold" values: sampling
///    before <see cref="Time" /> of the first keyframe or at/after the last
///    keyframe's <see cref="Time" /> returns those keyframes' transforms
///    verbatim.
/// </summary>
public partial class Space3DKeyframe : ObservableObject
{
    /// <summary>
    /// Seconds from the start of the parent clip; editing it re-sorts the track only when the
    /// collection itself changes.
    /// </summary>
    [ObservableProperty]
    public partial double Time { get; set; }

    [ObservableProperty]
    public partial double PosX { get; set; }

    [ObservableProperty]
    public partial double PosY { get; set; }

    [ObservableProperty]
    public partial double PosZ { get; set; }

    /// <summary>
    /// Defaults to 1 so a bare keyframe leaves the clip at its natural size.
    /// </summary>
    [ObservableProperty]
    public partial double Scale { get; set; } = 1;

    [ObservableProperty]
    public partial double RotX { get; set; }

    [ObservableProperty]
    public partial double RotY { get; set; }

    [ObservableProperty]
    public partial double RotZ { get; set; }

    /// <summary>
    /// Applies to the segment leading out of this keyframe toward the next one, not the segment
    /// arriving here.
    /// </summary>
    [ObservableProperty]
    public partial string Easing { get; set; } = "linear";

    /// <summary>
    /// Copies every value so the clone can be edited without touching the source keyframe.
    /// </summary>
    public Space3DKeyframe Clone() => new()
    {
        Time = Time,
        PosX = PosX,
        PosY = PosY,
        PosZ = PosZ,
        Scale = Scale,
        RotX = RotX,
        RotY = RotY,
        RotZ = RotZ,
        Easing = Easing,
    };
}
