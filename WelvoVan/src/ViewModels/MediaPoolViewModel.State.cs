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
    private IDialogService _dialogService => _dialog;
    private IFFmpegService _mediaInfoService => _ff;
    private CancellationTokenSource? _enrichmentCts { get => _cancellationSource; set => _cancellationSource = value; }
    private TimelineClip? _selectedTimelineGraphicItem;
    private Action? OnTimelineGraphChanged => _refreshRequested;

    // Filter flags: text, shape and nest filters, and the old single-type flags.
    private bool _isTextFilterActive, _isShapeFilterActive, _isNestFilterActive;
    private bool _showAudiosOnly, _showImagesOnly, _showGraphicsOnly;
    private bool _isBinMenuOpen, _isBinContextMenuOpen;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isBinPanelOpen;
}
