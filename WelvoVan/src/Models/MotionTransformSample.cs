/*
 * Immutable value for one motion-transform instant; only position, scale and rotation are
 * required, the other channels default to zero or one.
 */
namespace WelvoVan.Models;

public readonly record struct MotionTransformSample(
    double PositionX,
    double PositionY,
    double Scale,
    double Rotation,
    double RotationX = 0,
    double RotationY = 0,
    double RotationZ = 0,
    double ScaleZ = 1,
    double PositionZ = 0,
    double CenterPointX = 0,
    double CenterPointY = 0,
    double ScaleX = 1,
    double ScaleY = 1)
{
    /// <summary>
    /// Four arguments give zero position and rotation with unit scale; the other channels keep
    /// their declared defaults.
    /// </summary>
    public static MotionTransformSample Identity { get; } = new(0, 0, 1, 0);
}
