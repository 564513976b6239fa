using System;
using System.Collections.Generic;
using System.Threading;
using WelvoVan.Models;
using WelvoVan.Services;

namespace WelvoVan.ViewModels;

/// <summary>
/// Short field names that the pool's pieces use, joined to the readable fields and events of
/// MediaPoolViewModel.cs, .3 and .4 where those hold the same thing.
/// </summary>
public partial class MediaPoolViewModel
{
    private IFFmpegService idd { get => _ff; init => _ff = value; }
    private IDialogService ide { get => _dialog; init => _dialog = value; }
    private IDialogService _dialogService => _dialog;
    private IFFmpegService _mediaInfoService => _ff;
    private CancellationTokenSource? ido { get => _cancellationSource; set => _cancellationSource = value; }
    private CancellationTokenSource? _enrichmentCts { get => _cancellationSource; set => _cancellationSource = value; }
    private int idh { get => _projectWidth; set => _projectWidth = value; }
    private int idi { get => _projectHeight; set => _projectHeight = value; }
    private double idj { get => _projectFrameRate; set => _projectFrameRate = value; }
    private System.Collections.ObjectModel.ObservableCollection<MediaItem> idq => _allMediaItems;
    private System.Collections.ObjectModel.ObservableCollection<MediaItem> idr => _visibleItems;
    private System.Collections.ObjectModel.ObservableCollection<MediaBin> ids => _bins;
    private System.Collections.ObjectModel.ObservableCollection<TimelineClip> iec => _timelineClips;
    private Action<MediaPoolViewMode>? idz { get => _viewModeChangeRequested; set => _viewModeChangeRequested = value; }
    private TimelineClip? ied;
    private Action<MediaItem>? iee => MediaDoubleClicked;
    private Action<IReadOnlyList<MediaItem>>? ief => MediaSelectionAddRequested;
    private Action<IReadOnlyList<MediaItem>>? ieh => MediaItemsRemovalRequested;
    private Action? iei => PoolSelectionChanged;
    private Action? iej => _poolCountsChanged;
    private Action? OnTimelineGraphChanged => _refreshRequested;

    // Filter flags: text, shape and nest filters, and the old single-type flags.
    private bool idw, idy, ieb;
    private bool _showAudiosOnly, _showImagesOnly, _showGraphicsOnly;
    private bool _isBinMenuOpen, _isBinContextMenuOpen;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isBinPanelOpen;
}
