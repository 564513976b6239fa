/*
 * Defines an immutable value bundling a segment's position, scale, rotation and crop values.
 */
namespace WelvoVan.Media;

public readonly record struct SegmentMotionSample(
    double PosX,
    double PosY,
    double ScaleX,
    double ScaleY,
    double RotationDegrees,
    double CropLeft,
    double CropTop,
    double CropRight,
    double CropBottom);
