/*
 * Models one timeline track: its display state, its layer type and the clips it holds. A
 * CollectionChanged handler keeps each clip's ParentTrack pointing back at this layer and has the
 * affected clips refresh their track-dependent state. A snapshot list lets it handle Reset, which
 * reports no old items. Mute and lock changes raise LayerStateChanged and notify every clip, while
 * solo only raises the event. The Track-named members are aliases that forward to the Layer-named
 * ones.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.InteropServices;
namespace WelvoVan.Models;

/// <summary>
/// Represents a timeline track
/// </summary>
public partial class TimelineLayer : ObservableObject
{


    #region Constants
    public const double MinHeight = 30;
    public const double DefaultHeight = 80;
    #endregion

    #region Fields
    private double _height = DefaultHeight;
    private readonly ObservableCollection<TimelineClip> _clips = new();
    /// <summary>
    /// Copy of Clips as of the last collection change, used to find the clips that a Reset dropped.
    /// </summary>
    private readonly List<TimelineClip> _attachedClips = new();

    /// <summary>
    /// The six derived type flags all read LayerType, so a change to it raises a notification for
    /// each of them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMotionLayer))]
    [NotifyPropertyChangedFor(nameof(IsAdjustmentLayer))]
    [NotifyPropertyChangedFor(nameof(IsRegularLayer))]
    [NotifyPropertyChangedFor(nameof(IsMotionTrack))]
    [NotifyPropertyChangedFor(nameof(IsAdjustmentTrack))]
    [NotifyPropertyChangedFor(nameof(IsRegularTrack))]
    private TimelineLayerType _layerType;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string? _colorHex;

    [ObservableProperty]
    private bool _hasSelectedClip;

    [ObservableProperty]
    private bool _isEditingName;

    [ObservableProperty]
    private int _layerIndex;

    [ObservableProperty]
    private bool _isHeightCustomised;

    [ObservableProperty]
    private bool _isMuted;

    [ObservableProperty]
    private bool _isLocked;

    [ObservableProperty]
    private bool _isSolo;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isHighlighted;

    [ObservableProperty]
    private bool _isDragTarget;

    [ObservableProperty]
    private bool _isDragging;
    #endregion

    #region Constructors
    public TimelineLayer()
    {
        Clips.CollectionChanged += OnClipsCollectionChanged;
    }
    #endregion

    #region Events
    public event Action? LayerStateChanged;

    /// <summary>
    /// Alias event whose handlers are stored on LayerStateChanged, so subscribers under either name
    /// receive the same invocations.
    /// </summary>
    public event Action TrackStateChanged
    {
        add => LayerStateChanged += value;
        remove => LayerStateChanged -= value;
    }
    #endregion

    #region Partial Event Handlers
    partial void OnIsEditingNameChanged(bool value)
    {
        // Records the name as each edit session starts so CancelRename can restore it.
        if (value)
        {
            OriginalNameBeforeEdit = Name;
        }
    }

    partial void OnIsMutedChanged(bool value)
    {
        LayerStateChanged?.Invoke();
        foreach (var clip in Clips)
        {
            clip.NotifyTrackStateChanged();
        }
    }

    partial void OnIsLockedChanged(bool value)
    {
        LayerStateChanged?.Invoke();
        foreach (var clip in Clips)
        {
            clip.NotifyTrackStateChanged();
        }
    }

    /// <summary>
    /// Unlike mute and lock, a solo change does not notify the clips.
    /// </summary>
    partial void OnIsSoloChanged(bool value)
    {
        LayerStateChanged?.Invoke();
    }
    #endregion

    #region Properties
    public Guid Id { get; set; } = Guid.NewGuid();

    public TimelineLayerType TrackType
    {
        get => LayerType;
        set => LayerType = value;
    }

    public bool IsMotionLayer => false;

    /// <summary>
    /// Also true for a layer of another type that holds any adjustment clip, so adding or removing
    /// such a clip changes the value without a notification from LayerType.
    /// </summary>
    public bool IsAdjustmentLayer =>
        LayerType == TimelineLayerType.Adjustment || Clips.Any(c => c.IsAdjustmentClip);

    public bool IsRegularLayer => !IsAdjustmentLayer;

    public bool IsMotionTrack => IsMotionLayer;

    public bool IsAdjustmentTrack => IsAdjustmentLayer;

    public bool IsRegularTrack => IsRegularLayer;

    public string? OriginalNameBeforeEdit { get; set; }

    public int TrackIndex
    {
        get => LayerIndex;
        set => LayerIndex = value;
    }

    public double Height
    {
        get => _height;
        set
        {
            // The value is clamped before comparing, so assigning 10 stores 30, and assigning 20
            // when already at 30 counts as no change.
            if (SetProperty(ref _height, Math.Max(MinHeight, value)))
            {
                OnPropertyChanged(nameof(Height));
            }
        }
    }

    public ObservableCollection<TimelineClip> Clips => _clips;
    #endregion

    #region Methods
    /// <summary>
    /// Raises notifications for the derived type flags on demand, which covers changes in Clips
    /// that the LayerType attributes don't.
    /// </summary>
    public void NotifyLayerTypeChanged()
    {
        OnPropertyChanged(nameof(IsMotionLayer));
        OnPropertyChanged(nameof(IsAdjustmentLayer));
        OnPropertyChanged(nameof(IsRegularLayer));
        OnPropertyChanged(nameof(IsMotionTrack));
        OnPropertyChanged(nameof(IsAdjustmentTrack));
        OnPropertyChanged(nameof(IsRegularTrack));
    }

    public void NotifyTrackTypeChanged()
    {
        NotifyLayerTypeChanged();
    }

    public bool CanAcceptClip(TimelineClip clip)
    {
        return true;
    }

    /// <summary>
    /// Restores the name captured when editing began, if any, and clears that capture so a later
    /// cancel without a new edit session keeps the current name.
    /// </summary>
    public void CancelRename()
    {
        if (OriginalNameBeforeEdit != null)
        {
            Name = OriginalNameBeforeEdit;
            OriginalNameBeforeEdit = null;
        }
        IsEditingName = false;
    }

    /// <summary>
    /// Added clips are bound to this layer. A removed clip is unbound only while it still points
    /// here, so a clip already added to another layer keeps its new parent.
    /// </summary>
    private void OnClipsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems != null)
        {
            foreach (TimelineClip clip in e.NewItems)
            {
                clip.ParentTrack = this;
                clip.NotifyTrackStateChanged();
            }
        }

        if (e.OldItems != null)
        {
            foreach (TimelineClip clip in e.OldItems)
            {
                if (clip.ParentTrack == this)
                {
                    clip.ParentTrack = null;
                }
                clip.NotifyTrackStateChanged();
            }
        }

        // Reset carries no OldItems, so dropped clips are found by checking the previous snapshot
        // against the current contents.
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            foreach (var clip in _attachedClips)
            {
                if (!Clips.Contains(clip))
                {
                    if (clip.ParentTrack == this)
                    {
                        clip.ParentTrack = null;
                    }
                    clip.NotifyTrackStateChanged();
                }
            }
        }

        // The snapshot is refreshed after every change so the next Reset compares against
        // up-to-date contents.
        _attachedClips.Clear();
        _attachedClips.AddRange(Clips);
    }

    /// <summary>
    /// Among the clips covering the time, the highest ZIndex wins and ties go to the clip later in
    /// Clips; returns null when no clip covers it.
    /// </summary>
    public TimelineClip? GetClipAt(TimeSpan time)
    {
        return Clips
            .Where(c => c.ContainsTime(time))
            .OrderByDescending(c => c.ZIndex)
            .ThenByDescending(c => Clips.IndexOf(c))
            .FirstOrDefault();
    }

    /// <summary>
    /// Pairs each other clip that has the same TrackIndex and intersects the given clip with the
    /// bounds of the intersection; e.g. 2–6 s against 4–10 s gives (other, 4 s, 6 s). Touching ends
    /// produce an empty span and are skipped by the strict test.
    /// </summary>
    public List<(TimelineClip, TimeSpan, TimeSpan)> GetOverlapsWith(TimelineClip clip)
    {
        var overlaps = new List<(TimelineClip, TimeSpan, TimeSpan)>();
        foreach (var other in Clips)
        {
            if (other != clip && other.TrackIndex == clip.TrackIndex)
            {
                var overlapStart = clip.StartTime > other.StartTime ? clip.StartTime : other.StartTime;
                var overlapEnd = clip.EndTime < other.EndTime ? clip.EndTime : other.EndTime;
                if (overlapStart < overlapEnd)
                {
                    overlaps.Add((other, overlapStart, overlapEnd));
                }
            }
        }
        return overlaps;
    }
    #endregion
}
