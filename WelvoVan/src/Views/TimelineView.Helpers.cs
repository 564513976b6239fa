using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.ViewModels;

namespace WelvoVan.Views;

// Helpers the code-behind calls: view-model lookup, zoom and scroll, middle-button panning,
// trim thumbnails and the crossfade edges of the transition menus.
public partial class TimelineView
{
    private TimelineViewModel? ViewModel => DataContext as TimelineViewModel;

    private IEnumerable<TimelineLayer> Tracks => ViewModel?.Tracks ?? Enumerable.Empty<TimelineLayer>();

    /// <summary>Looks up the visual tree for the first data context that is (or owns) the timeline.</summary>
    private TimelineViewModel? GetViewModelFromTree()
    {
        for (DependencyObject? current = this; current != null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is FrameworkElement { DataContext: TimelineViewModel tvm }) return tvm;
            if (current is FrameworkElement { DataContext: MainViewModel mvm }) return mvm.Timeline;
        }
        return null;
    }

    private void FitToWindow() => ViewModel?.FitToContent();

    /// <summary>Hooks the view-model requests that only the view can carry out (zoom to fit, centre on the playhead).</summary>
    private void OnViewModelChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is TimelineViewModel old) { old.FitToContentRequested -= FitContentToViewport; old.RequestCenterOnPlayhead -= CenterOnPlayhead; }
        if (e.NewValue is TimelineViewModel vm) { vm.FitToContentRequested += FitContentToViewport; vm.RequestCenterOnPlayhead += CenterOnPlayhead; }
    }

    /// <summary>Zooms so that everything up to the last clip's end fills the viewport, scrolled to the start.</summary>
    private void FitContentToViewport()
    {
        if (ViewModel is not { } vm || TracksScrollViewer.ViewportWidth <= 0 || vm.MaxClipEndTime <= TimeSpan.Zero) return;
        vm.PixelsPerSecond = Math.Clamp(TracksScrollViewer.ViewportWidth / vm.MaxClipEndTime.TotalSeconds, TimelineViewModel.MinPixelsPerSecond, TimelineViewModel.MaxPixelsPerSecond);
        TracksScrollViewer.ScrollToHorizontalOffset(0);
    }

    /// <summary>Scrolls so the playhead stands in the middle of the viewport.</summary>
    private void CenterOnPlayhead()
    {
        if (ViewModel is not { } vm) return;
        TracksScrollViewer.UpdateLayout();
        TracksScrollViewer.ScrollToHorizontalOffset(Math.Max(0, vm.PlayheadPosition.TotalSeconds * vm.PixelsPerSecond - TracksScrollViewer.ViewportWidth / 2));
    }

    /// <summary>Zooms while keeping the playhead at the same place in the viewport.</summary>
    private void ApplyZoomAnchoredOnPlayhead(double newZoom)
    {
        if (ViewModel is not { } vm) return;
        double playheadSeconds = vm.PlayheadPosition.TotalSeconds;
        double screenX = playheadSeconds * vm.PixelsPerSecond - TracksScrollViewer.HorizontalOffset;
        vm.PixelsPerSecond = newZoom;
        TracksScrollViewer.UpdateLayout();
        TracksScrollViewer.ScrollToHorizontalOffset(Math.Max(0, playheadSeconds * newZoom - screenX));
    }

    /// <summary>Scrolls only when the playhead is outside the viewport, then centres it.</summary>
    public void ScrollToPlayhead()
    {
        if (ViewModel is not { } vm) return;
        double x = vm.PlayheadPosition.TotalSeconds * vm.PixelsPerSecond;
        double offset = TracksScrollViewer.HorizontalOffset;
        double width = TracksScrollViewer.ViewportWidth;
        if (x < offset || x > offset + width)
            TracksScrollViewer.ScrollToHorizontalOffset(Math.Max(0, x - width / 2));
    }

    /// <summary>Re-stamps every clip visual from the current view-model state (TimelineViewModel.RequestTimelineVisualRefresh).</summary>
    public void RefreshClipVisuals()
    {
        if (ViewModel is { } vm) CollectionViewSource.GetDefaultView(vm.Tracks)?.Refresh();
    }

    // Middle-button drag pans the tracks; OnTracksPreviewMouseUp ends it.
    private void OnTracksPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Middle) return;
        _isPanning = true;
        _panStartPoint = e.GetPosition(TracksScrollViewer);
        _panStartHorizontalOffset = TracksScrollViewer.HorizontalOffset;
        _panStartVerticalOffset = TracksScrollViewer.VerticalOffset;
        Mouse.OverrideCursor = Cursors.ScrollAll;
        TracksScrollViewer.CaptureMouse();
        e.Handled = true;
    }

    private void OnTracksPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isPanning) return;
        var delta = e.GetPosition(TracksScrollViewer) - _panStartPoint;
        TracksScrollViewer.ScrollToHorizontalOffset(Math.Max(0, _panStartHorizontalOffset - delta.X));
        TracksScrollViewer.ScrollToVerticalOffset(Math.Max(0, _panStartVerticalOffset - delta.Y));
        e.Handled = true;
    }

    private void OpenGraphicPropertiesDialog(TimelineClip clip) => ViewModel?.RequestGraphicPropertiesDialog(clip);

    /// <summary>Grouped clips move, trim and slip together: a clip's peers are itself and its group.</summary>
    private static bool HasSelectedTrackPeerIdentity(TimelineClip clip, TimelineClip other) =>
        ReferenceEquals(clip, other) || (clip.GroupId != null && other.GroupId == clip.GroupId);

    /// <summary>Rebuilds the mid and tail frames of the clips whose end was trimmed during the drag.</summary>
    private void FlushTrimThumbnails()
    {
        foreach (var clip in _endTrimmedClips)
        {
            clip.MidFrameThumbnailPath = null;
            clip.TailFrameThumbnailPath = null;
            _ = clip.EnsureMidAndTailThumbnailsAsync();
        }
        _endTrimmedClips.Clear();
    }

    // ── Transition menus ──

    /// <summary>A plain transition entry (used for "None").</summary>
    private void AddTransitionMenuItem(ContextMenu menu, string kind, string currentTransition) =>
        AddEasingModeMenuItem(menu, currentTransition, kind);

    private MenuItem BuildTransitionGroupMenu(ContextMenu menu, string title, IEnumerable<string> kinds, int columns, string currentTransition) =>
        AddTransitionMenuItem(menu, currentTransition, title, kinds, columns);

    private static bool IsClipOnTrack(TimelineLayer track, TimelineClip clip) => track.Clips.Contains(clip);

    /// <summary>A clip that overlaps the head of <paramref name="clip"/>: starts before it and ends inside it.</summary>
    private static bool IsHeadCrossfadeNeighbor(TimelineClip clip, TimelineClip other) =>
        !ReferenceEquals(clip, other) && other.StartTime < clip.StartTime && other.EndTime > clip.StartTime;

    /// <summary>A clip that overlaps the tail of <paramref name="clip"/>: starts inside it and ends after it.</summary>
    private static bool IsTailCrossfadeNeighbor(TimelineClip clip, TimelineClip other) =>
        !ReferenceEquals(clip, other) && other.StartTime > clip.StartTime && other.StartTime < clip.EndTime && other.EndTime > clip.EndTime;

    private static void ApplyCrossfadeEdge(TimelineClip clip, bool isHead, string transition, string easing)
    {
        var edge = isHead ? OverlapEdge.Start : OverlapEdge.End;
        clip.SetCrossfadeTransition(edge, transition);
        clip.SetCrossfadeEasing(edge, easing);
    }

    /// <summary>The state before the first change is kept; later captures of the same clip are ignored.</summary>
    private static void CaptureTransitionSnapshot(TimelineClip clip, Dictionary<TimelineClip, ClipSnapshot> snapshots)
    {
        if (!snapshots.ContainsKey(clip)) snapshots[clip] = ClipSnapshot.Capture(clip);
    }

    private static void CaptureNeighborSnapshot(TimelineClip clip, Dictionary<TimelineClip, ClipSnapshot> snapshots) =>
        CaptureTransitionSnapshot(clip, snapshots);


    /// <summary>
    /// Writes the chosen easing to one crossfade edge of a clip, if the clip has a crossfade
    /// there; the transition on that edge stays.
    /// </summary>
    private void ApplyEasingToCrossfadeEdge(TimelineClip clip, bool isHead, Dictionary<TimelineClip, ClipSnapshot> snapshots)
    {
        var edge = isHead ? OverlapEdge.Start : OverlapEdge.End;
        if ((clip.CrossfadeEdge & edge) == 0 || _transEase is null) return;
        CaptureTransitionSnapshot(clip, snapshots);
        clip.SetCrossfadeEasing(edge, _transEase);
    }
}
