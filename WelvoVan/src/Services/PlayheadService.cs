using System.Windows;
using WelvoVan.ViewModels;

namespace WelvoVan.Services;

/// <summary>The main timeline's playhead, for callers outside the view-model tree.</summary>
public static class PlayheadService
{
    public static TimeSpan Time =>
        (Application.Current?.MainWindow?.DataContext as MainViewModel)?.Timeline?.PlayheadPosition ?? TimeSpan.Zero;
}
