/*
 * Holds one motion keyframe: a time, an easing name defaulting to the smooth easing, and transform
 * values for 2D position, uniform and per-axis scale, 2D and 3D rotation, depth and a center
 * point. Fields marked with the ObservableProperty attribute get generated properties, and the
 * rest are written by hand to raise Changing and Changed only when the value differs.
 */
using System;
using System.Collections.Generic;

using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.ViewModels;
using Q = WelvoVan.Localization.Strings;
namespace WelvoVan.Models;
public partial class MotionKeyframe : ObservableObject
{
    [ObservableProperty] private double _time;
    [ObservableProperty] private double _positionX;
    [ObservableProperty] private double _positionY;
    /// <summary>
    /// Uniform scale starts at 1 and backs ScaleX and ScaleY whenever their own values are zero or
    /// negative.
    /// </summary>
    [ObservableProperty] private double _scale = 1;
    [ObservableProperty] private double _rotation;
    /// <summary>
    /// Optional per-axis scale. When unset, the uniform <see cref="Scale"/> is used.
    /// </summary>
    private double _scaleX = 1;
    private double _scaleY = 1;
    /// <summary>X scale in composite mode; falls back to uniform <see cref="Scale"/> (or 1) when unset.</summary>
    public double ScaleX
    {
        // A stored value above zero wins, else a positive Scale, else 1. As _scaleX starts at 1,
        // the fallback applies only after it is set to zero or less: with ScaleX set to 0 and
        // Scale 2 this returns 2, with Scale -1 it returns 1.
        get => _scaleX > 0 ? _scaleX : (Scale > 0 ? Scale : 1);
        // The comparison uses double.Equals, so assigning NaN over NaN raises no notification.
        set { if (!EqualityComparer<double>.Default.Equals(_scaleX, value)) { OnPropertyChanging(nameof(ScaleX)); _scaleX = value; OnPropertyChanged(nameof(ScaleX)); } }
    }

    /// <summary>Y scale in composite mode; falls back to uniform <see cref="Scale"/> (or 1) when unset.</summary>
    public double ScaleY
    {
        get => _scaleY > 0 ? _scaleY : (Scale > 0 ? Scale : 1);
        set { if (!EqualityComparer<double>.Default.Equals(_scaleY, value)) { OnPropertyChanging(nameof(ScaleY)); _scaleY = value; OnPropertyChanged(nameof(ScaleY)); } }
    }
    [ObservableProperty] private string _easing = Q.EasingSmooth;

    // 3D rotation composite mode fields — stored per-keyframe for proper time-based motion control.
    private double _rotationX;
    private double _rotationY;
    private double _rotationZ;
    public double RotationX
    {
        get => _rotationX;
        set { if (!EqualityComparer<double>.Default.Equals(_rotationX, value)) { OnPropertyChanging(nameof(RotationX)); _rotationX = value; OnPropertyChanged(nameof(RotationX)); } }
    }
    public double RotationY
    {
        get => _rotationY;
        set { if (!EqualityComparer<double>.Default.Equals(_rotationY, value)) { OnPropertyChanging(nameof(RotationY)); _rotationY = value; OnPropertyChanged(nameof(RotationY)); } }
    }
    public double RotationZ
    {
        get => _rotationZ;
        set { if (!EqualityComparer<double>.Default.Equals(_rotationZ, value)) { OnPropertyChanging(nameof(RotationZ)); _rotationZ = value; OnPropertyChanged(nameof(RotationZ)); } }
    }

    // Z depth fields — same pattern as RotationX/Y/Z above.
    private double _scaleZ = 1;
    /// <summary>
    /// Unlike ScaleX and ScaleY, the depth, Z scale and center point getters return the stored
    /// value as is, zero or negative included.
    /// </summary>
    private double _positionZ;
    private double _centerPointX;
    private double _centerPointY;
    public double ScaleZ
    {
        get => _scaleZ;
        set { if (!EqualityComparer<double>.Default.Equals(_scaleZ, value)) { OnPropertyChanging(nameof(ScaleZ)); _scaleZ = value; OnPropertyChanged(nameof(ScaleZ)); } }
    }
    public double PositionZ
    {
        get => _positionZ;
        set { if (!EqualityComparer<double>.Default.Equals(_positionZ, value)) { OnPropertyChanging(nameof(PositionZ)); _positionZ = value; OnPropertyChanged(nameof(PositionZ)); } }
    }

    // Center point distortion fields
    public double CenterPointX
    {
        get => _centerPointX;
        set { if (!EqualityComparer<double>.Default.Equals(_centerPointX, value)) { OnPropertyChanging(nameof(CenterPointX)); _centerPointX = value; OnPropertyChanged(nameof(CenterPointX)); } }
    }
    public double CenterPointY
    {
        get => _centerPointY;
        set { if (!EqualityComparer<double>.Default.Equals(_centerPointY, value)) { OnPropertyChanging(nameof(CenterPointY)); _centerPointY = value; OnPropertyChanged(nameof(CenterPointY)); } }
    }

    /// <summary>
    /// Copies through the public getters, so ScaleX and ScaleY take their resolved values: a source
    /// with ScaleX set to 0 and Scale 2 gives a clone storing ScaleX as 2, which no longer follows
    /// later changes to Scale.
    /// </summary>
    public MotionKeyframe Clone()
    {
        return new MotionKeyframe
        {
            Time = Time,
            PositionX = PositionX,
            PositionY = PositionY,
            Scale = Scale,
            ScaleX = ScaleX,
            ScaleY = ScaleY,
            Rotation = Rotation,
            RotationX = RotationX,
            RotationY = RotationY,
            RotationZ = RotationZ,
            ScaleZ = ScaleZ,
            PositionZ = PositionZ,
            CenterPointX = CenterPointX,
            CenterPointY = CenterPointY,
            Easing = Easing
        };
    }
}
