using CommunityToolkit.Mvvm.ComponentModel;

namespace WelvoVan.Models;

public partial class MaskItem
{
    /// <summary>A switched-off mask stays in the list and is left out of the render.</summary>
    [ObservableProperty]
    private bool _isEnabled = true;
}
