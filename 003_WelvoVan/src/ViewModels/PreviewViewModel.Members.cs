using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Linq;
using WelvoVan.Models;

namespace WelvoVan.ViewModels
{
    /// <summary>
    /// Source and audio names the preview view listens for, and the proxy hand-over.
    /// </summary>
    public partial class PreviewViewModel
    {
        [ObservableProperty] private bool _isMuted;
        [ObservableProperty] private string _space3DCameraMaskText = string.Empty;

        public string? SourcePath => VideoSourceUri;
        public string? AudioSourcePath => AudioSourceUri;
        public TimeSpan AudioCurrentTime => AudioSeekOffset;
        public double Volume => AudioVolume;

        partial void OnVideoSourceUriChanged(string? value) => OnPropertyChanged(nameof(SourcePath));
        partial void OnAudioSourceUriChanged(string? value) => OnPropertyChanged(nameof(AudioSourcePath));
        partial void OnAudioSeekOffsetChanged(TimeSpan value) => OnPropertyChanged(nameof(AudioCurrentTime));
        partial void OnAudioVolumeChanged(double value) => OnPropertyChanged(nameof(Volume));

        /// <summary>
        /// A finished proxy replaces the source of every layer showing that media, so the layers are
        /// re-announced and the view rebinds their sources.
        /// </summary>
        public void HandleProxyCompleted(MediaItem item)
        {
            if (_layers.Any(l => ReferenceEquals(l.BoundClip?.MediaItem, item)))
                OnPropertyChanged(nameof(VisualLayers));
        }
    }
}
