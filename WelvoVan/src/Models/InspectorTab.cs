/*
 * Numbers inspector tabs; Transforms aliases Transform, and Presets jumps to 9, skipping 8.
 */
namespace WelvoVan.Models;

public enum InspectorTab
{
    Transform,
    Motion,
    Transforms = Transform,
    Effects = 2,
    MotionEffects,
    Audio,
    Color,
    Text,
    Shape,
    Presets = 9,
    MotionPresets = 9,
    Space3D
}
