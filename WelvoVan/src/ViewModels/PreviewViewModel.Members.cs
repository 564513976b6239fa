using CommunityToolkit.Mvvm.ComponentModel;
using System;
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
        /// A finished proxy replaces the source of every clip showing that media, so each clip's
        /// decode source is resolved again and the frame at the playhead redrawn.
        /// </summary>
        public void HandleProxyCompleted(MediaItem item) => MainViewModel?.NotifyPreviewSourcePolicyChanged();
    }
}
