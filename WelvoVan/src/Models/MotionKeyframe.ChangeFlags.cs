using CommunityToolkit.Mvvm.ComponentModel;

namespace WelvoVan.Models;

public partial class MotionKeyframe
{
    // Set when this keyframe animates the value even where it equals its neighbours' value, so the
    // export keeps the channel animated.
    [ObservableProperty] private bool _positionXChange;
    [ObservableProperty] private bool _positionYChange;
    [ObservableProperty] private bool _scaleChange;
    [ObservableProperty] private bool _rotationChange;
    [ObservableProperty] private bool _rotationXChange;
    [ObservableProperty] private bool _rotationYChange;
}
