/*
 * A camera keyframe: a Time plus position, rotation, lens, depth-of-field and scene-rotation
 * channels. Every property raises change notification through SetProperty. The setters for focus
 * distance, aperture and easing replace invalid input with defaults, and the FocalLength getter
 * replaces non-positive values with 50. Clone copies every property into a new instance.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Resources;

namespace WelvoVan.Models;

/// <summary>
/// Single camera keyframe (Time seconds + all pose fields).
/// </summary>
public class CameraKeyframe : ObservableObject
{
    /// <summary>
    /// These are the aperture bounds enforced by SanitizeAperture. DefaultAperture is both the
    /// initial BlurAmount and the fallback for NaN or infinite input.
    /// </summary>
    public const double MinAperture = 1.0;
    public const double MaxAperture = 22.0;
    public const double DefaultAperture = 2.8;
    public const double DefaultFocusDistance = 800.0;

    double _time;
    double _posX;
    /// <summary>
    /// PosY 800 and Fov 68 match CameraSample.Default and the AddOrUpdate parameter defaults, so a
    /// fresh keyframe samples like the default camera.
    /// </summary>
    double _posY = 800;
    double _posZ;
    double _pitch;
    double _yaw;
    double _roll;
    double _fov = 68;
    double _anchorPoint;
    bool _autoCenter;
    bool _dofEnabled;
    double _focusDistance = DefaultFocusDistance;
    double _blurAmount = DefaultAperture;
    double _focalLength = 50;
    bool _changeBlur = true;
    bool _changeLight = true;
    double _scenePitch;
    double _sceneYaw;
    double _sceneRoll;
    string _easing = Lang.Default.Easing_Liner;

    public double Time { get => _time; set => SetProperty(ref _time, value); }
    public double PosX { get => _posX; set => SetProperty(ref _posX, value); }
    public double PosY { get => _posY; set => SetProperty(ref _posY, value); }
    public double PosZ { get => _posZ; set => SetProperty(ref _posZ, value); }
    public double Pitch { get => _pitch; set => SetProperty(ref _pitch, value); }
    public double Yaw { get => _yaw; set => SetProperty(ref _yaw, value); }
    public double Roll { get => _roll; set => SetProperty(ref _roll, value); }
    public double ScenePitch { get => _scenePitch; set => SetProperty(ref _scenePitch, value); }
    public double SceneYaw { get => _sceneYaw; set => SetProperty(ref _sceneYaw, value); }
    public double SceneRoll { get => _sceneRoll; set => SetProperty(ref _sceneRoll, value); }
    public double Fov { get => _fov; set => SetProperty(ref _fov, value); }
    /// <summary>
    /// The stored value is kept as set and only reads substitute 50. Setting 0 or -10 reads back as
    /// 50, and Clone, which copies through this getter, stores 50 in the copy.
    /// </summary>
    public double FocalLength { get => _focalLength > 0 ? _focalLength : 50; set => SetProperty(ref _focalLength, value); }
    public double AnchorPoint { get => _anchorPoint; set => SetProperty(ref _anchorPoint, value); }
    public bool AutoCenter { get => _autoCenter; set => SetProperty(ref _autoCenter, value); }
    public bool DofEnabled { get => _dofEnabled; set => SetProperty(ref _dofEnabled, value); }
    /// <summary>
    /// Invalid input is replaced rather than rejected: 0, -5, NaN or infinity all store 800.
    /// SetProperty raises a change only if the sanitized value differs from the current one.
    /// </summary>
    public double FocusDistance { get => _focusDistance; set => SetProperty(ref _focusDistance, SanitizeFocusDistance(value)); }

    /// <summary>DOF aperture.</summary>
    public double BlurAmount { get => _blurAmount; set => SetProperty(ref _blurAmount, SanitizeAperture(value)); }
    public bool ChangeBlur { get => _changeBlur; set => SetProperty(ref _changeBlur, value); }
    public bool ChangeLight { get => _changeLight; set => SetProperty(ref _changeLight, value); }
    /// <summary>
    /// Null, empty or whitespace input becomes Easing_Liner, so Easing is never blank after
    /// assignment.
    /// </summary>
    public string Easing { get => _easing; set => SetProperty(ref _easing, string.IsNullOrWhiteSpace(value) ? Lang.Default.Easing_Liner : value); }

    /// <summary>
    /// Values pass through the setters again, so the sanitizers rerun on the copy.
    /// </summary>
    public CameraKeyframe Clone() => new()
    {
        Time = Time, PosX = PosX, PosY = PosY, PosZ = PosZ, Pitch = Pitch, Yaw = Yaw, Roll = Roll,
        ScenePitch = ScenePitch, SceneYaw = SceneYaw, SceneRoll = SceneRoll,
        Fov = Fov, FocalLength = FocalLength, AnchorPoint = AnchorPoint, AutoCenter = AutoCenter, DofEnabled = DofEnabled,
        FocusDistance = FocusDistance, BlurAmount = BlurAmount, ChangeBlur = ChangeBlur,
        ChangeLight = ChangeLight, Easing = Easing
    };

    public static double SanitizeAperture(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return DefaultAperture;
        // Finite values are clamped, for example 0.5 becomes 1.0 and 30 becomes 22.
        return Math.Clamp(value, MinAperture, MaxAperture);
    }

    public static double SanitizeFocusDistance(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
            return DefaultFocusDistance;
        return value;
    }
}
