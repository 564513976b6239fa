/*
 * Handles two pointer interactions on timeline clips: dragging a clip's horizontal opacity line up
 * or down, and right-clicking fade or crossfade bands to open a menu of transition kinds and
 * easings. The opacity drag reads start state that other handlers place in shared fields (the
 * dragging flag, the clip, the start point and opacity, a snapshot and the source handle). It
 * updates the clip live on each move and records one undo step when the drag ends, either on
 * mouse-up or on lost capture. The menu path stores the clicked clip, the mode and the edge in
 * fields that ApplyTransition and the easing handler read later, after a menu item is clicked.
 * ApplyTransition snapshots each clip before editing and records all before/after pairs as a
 * single undo entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.ViewModels;

namespace WelvoVan.Views;

public partial class TimelineView
{
    // ── Opacity handle left-drag ──────────────────────────────────────────
    // ДЕЙСТВИЕ: тянем горизонтальную линию opacity вверх/вниз по плашке клипа.
    // Вверх (дельта Y < 0) — больше непрозрачность; вниз — меньше. Значение
    // зажимаем в [0..1].

    private void OnClipOpacityHandleMouseMove(object sender, MouseEventArgs e)
    {
        // The drag fields are filled when a drag starts; if no drag is active the move is ignored.
        if (!_isOpacityHandleDragging || _opacityEditingClip is null) return;
        if (DataContext is not TimelineViewModel vm) return;
        // If the button is no longer down, nothing changes, even when no mouse-up reached this
        // handler.
        if (e.LeftButton != MouseButtonState.Pressed) return;

        var point = e.GetPosition(ClipsCanvas);
        var deltaY = point.Y - _opacityDragStartPoint.Y; // вверх отрицательное
        // A clip whose track index falls outside the track list uses the default layer height.
        var trackHeight = _opacityEditingClip.TrackIndex >= 0 && _opacityEditingClip.TrackIndex < vm.Tracks.Count
            ? vm.Tracks[_opacityEditingClip.TrackIndex].Height
            : TimelineLayer.DefaultHeight;
        // Math.Max keeps the divisor at 1 or more, so tracks 6 px tall or shorter never divide by
        // zero or by a negative height.
        var usableHeight = Math.Max(1.0, trackHeight - 5.0);
        // The offset is measured from the drag start, not from the last move. Example: track
        // height 45 gives usableHeight 40; with start opacity 0.5, moving up 10 px gives 0.5 +
        // 10/40 = 0.75, and moving down 30 px gives -0.25, which is clamped to 0.
        var norm = Math.Clamp(_opacityDragStartOpacity - deltaY / usableHeight, 0.0, 1.0);
        var snapped = Math.Round(norm, 3);

        // Changes of 0.001 or less are skipped, so tiny pointer jitter raises no notification.
        if (Math.Abs(_opacityEditingClip.Opacity - snapped) > 0.001)
        {
            _opacityEditingClip.Opacity = snapped;
            // This is a live preview only; the undo entry is recorded when the drag ends.
            vm.NotifyClipOpacityChanged(_opacityEditingClip);
        }

        e.Handled = true;
    }

    private void OnClipOpacityHandleMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isOpacityHandleDragging || _opacityEditingClip is null) return;
        if (DataContext is not TimelineViewModel vm) return;

        // The flag is cleared before capture is released. ReleaseMouseCapture raises
        // LostMouseCapture, and that handler returns early on a false flag, so the undo step is
        // recorded only once.
        _isOpacityHandleDragging = false;
        vm.IsClipDragInProgress = false;
        vm.SetActiveEditClip(null);

        if (_opacityDragSourceHandle is { IsMouseCaptured: true }) _opacityDragSourceHandle.ReleaseMouseCapture();

        // A drag ending within 0.005 of the start opacity records no undo entry, though the clip
        // keeps the dragged value.
        var changed = Math.Abs(_opacityEditingClip.Opacity - _opacityDragStartOpacity) > 0.005;
        if (changed && _opacityDragSnapshot is not null)
        {
            var after = ClipSnapshot.Capture(_opacityEditingClip);
            // When UndoRedoService is null, nothing is recorded and the new opacity stays.
            // Otherwise the pre-drag snapshot is paired with the current state, and
            // NotifyClipModified is passed in as the refresh callback.
            vm.UndoRedoService?.Record(new ModifyClipFullStateAction(
                _opacityEditingClip, _opacityDragSnapshot, after, vm.NotifyClipModified,
                MainWindow.L.OpacityDrag));
            vm.NotifyClipModified();
        }

        // The fields are cleared so the next drag starts without leftover state.
        _opacityEditingClip = null;
        _opacityDragSnapshot = null;
        _opacityDragSourceHandle = null;
        e.Handled = true;
    }

    /// <summary>
    /// Covers capture lost without a mouse-up. It uses the same change test and undo recording, but
    /// it does not clear the active edit clip, and it calls NotifyClipModified whether or not the
    /// opacity changed.
    /// </summary>
    private void OnClipOpacityHandleLostMouseCapture(object sender, MouseEventArgs e)
    {
        if (!_isOpacityHandleDragging) return;
        _isOpacityHandleDragging = false;

        if (DataContext is TimelineViewModel vm)
        {
            if (_opacityEditingClip is not null && _opacityDragSnapshot is not null
                && Math.Abs(_opacityEditingClip.Opacity - _opacityDragStartOpacity) > 0.005)
            {
                var after = ClipSnapshot.Capture(_opacityEditingClip);
                vm.UndoRedoService?.Record(new ModifyClipFullStateAction(
                    _opacityEditingClip, _opacityDragSnapshot, after, vm.NotifyClipModified,
                    MainWindow.L.OpacityDrag));
            }
            vm.IsClipDragInProgress = false;
            vm.NotifyClipModified();
        }

        _opacityEditingClip = null;
        _opacityDragSnapshot = null;
        _opacityDragSourceHandle = null;
    }

    /// <summary>
    /// The stored edge is compared ordinally with the head label; any other value, including null,
    /// counts as the tail.
    /// </summary>
    private bool _transitionMenuIsHeadEdge =>
        string.Equals(_transitionMenuEdge, MainWindow.L.EdgeHead, StringComparison.Ordinal);

    /// <summary>
    /// Resolution order: a Tag equal to the head label or its alias, then the tail label or its
    /// alias, both case-insensitive; otherwise Left alignment means head and anything else means
    /// tail. A sender that is not a FrameworkElement gives tail.
    /// </summary>
    private static string ResolveCrossfadeEdge(object sender)
    {
        if (sender is not FrameworkElement element) return MainWindow.L.EdgeTail;

        var tag = element.Tag as string;
        if (string.Equals(tag, MainWindow.L.EdgeHead, StringComparison.OrdinalIgnoreCase)
            || string.Equals(tag, MainWindow.L.EdgeHeadAlias, StringComparison.OrdinalIgnoreCase))
            return MainWindow.L.EdgeHead;
        if (string.Equals(tag, MainWindow.L.EdgeTail, StringComparison.OrdinalIgnoreCase)
            || string.Equals(tag, MainWindow.L.EdgeTailAlias, StringComparison.OrdinalIgnoreCase))
            return MainWindow.L.EdgeTail;

        return element.HorizontalAlignment == HorizontalAlignment.Left
            ? MainWindow.L.EdgeHead
            : MainWindow.L.EdgeTail;
    }

    /// <summary>
    /// Fade bands leave _transitionMenuEdge unchanged; the edge is only read in crossfade mode.
    /// </summary>
    private void OnFadeInBandMouseRightUp(object sender, MouseButtonEventArgs e)
    {
        OpenTransitionBandMenu(sender, MainWindow.L.ModeFadeIn, e);
    }

    private void OnFadeOutBandMouseRightUp(object sender, MouseButtonEventArgs e)
    {
        OpenTransitionBandMenu(sender, MainWindow.L.ModeFadeOut, e);
    }

    private void OnCrossfadeMouseRightUp(object sender, MouseButtonEventArgs e)
    {
        _transitionMenuEdge = ResolveCrossfadeEdge(sender);
        OpenTransitionBandMenu(sender, MainWindow.L.ModeCrossfade, e);
    }

    /// <summary>
    /// A tag that starts with the crossfade label means crossfade. Any other tag is used whole as
    /// the mode, and a missing tag gives an empty mode, which the later branches treat as fade-in.
    /// </summary>
    private void OnTransitionPlateMouseRightUp(object sender, MouseButtonEventArgs e)
    {
        var tag = (sender as FrameworkElement)?.Tag as string ?? string.Empty;
        var mode = tag.StartsWith(MainWindow.L.ModeCrossfade, StringComparison.OrdinalIgnoreCase)
            ? MainWindow.L.ModeCrossfade
            : tag;
        if (mode == MainWindow.L.ModeCrossfade)
            _transitionMenuEdge = ResolveCrossfadeEdge(sender);
        OpenTransitionBandMenu(sender, mode, e);
    }

    private void OpenTransitionBandMenu(object sender, string mode, MouseButtonEventArgs e, bool requireShift = false)
    {
        // Every caller in this file uses the default, so Shift is not checked here.
        if (requireShift && (Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.Shift) return;
        if (sender is not FrameworkElement element) return;
        if (element.DataContext is not TimelineClip clip) return;
        // Adjustment clips and clips with no visual presence get no menu, and the event is left
        // unhandled so it keeps routing.
        if (clip.IsAdjustmentClip || !clip.HasVisualPresence) return;

        e.Handled = true;
        // These fields outlive this method; ApplyTransition reads them when an item is clicked.
        _transitionMenuTargetClip = clip;
        _transitionMenuMode = mode;
        var isHead = _transitionMenuIsHeadEdge;

        // The current transition and easing are passed to the builders so the matching entries can
        // be marked.
        var currentTransition = mode == MainWindow.L.ModeFadeOut
            ? clip.FadeOutTransition
            : mode == MainWindow.L.ModeCrossfade
                ? clip.CrossfadeTransitionForEdge(isHead)
                : clip.FadeInTransition;
        var currentEasing = mode == MainWindow.L.ModeFadeOut
            ? clip.FadeOutEasing
            : mode == MainWindow.L.ModeCrossfade
                ? clip.CrossfadeEasingForEdge(isHead)
                : clip.FadeInEasing;

        var transitionMenu = new ContextMenu
        {
            Background = new SolidColorBrush(Color.FromRgb(24, 32, 46)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(45, 59, 82)),
            Foreground = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
            FontSize = 11.5,
            MaxHeight = 480.0,
            HasDropShadow = false,
        };
        // Popup animation is turned off through the resource key that the menu's popup looks up.
        transitionMenu.Resources[SystemParameters.MenuPopupAnimationKey] = PopupAnimation.None;
        ScrollViewer.SetVerticalScrollBarVisibility(transitionMenu, ScrollBarVisibility.Auto);
        // A style keyed by type applies to every Separator inside this menu.
        transitionMenu.Resources[typeof(Separator)] = BuildMenuSeparatorStyle();

        AddTransitionMenuItem(transitionMenu, MainWindow.L.TransitionNone, currentTransition);

        var fadeGroup = new[] { MainWindow.L.TransitionFade, MainWindow.L.TransitionFadeAlternate1, MainWindow.L.TransitionFadeAlternate2 };
        transitionMenu.Items.Add(BuildTransitionGroupMenu(transitionMenu, MainWindow.L.TransitionFade, fadeGroup, 3, currentTransition));
        transitionMenu.Items.Add(BuildTransitionGroupMenu(transitionMenu, MainWindow.L.TransitionGroupWipe, TransitionKind.WipeGroup, 3, currentTransition));
        transitionMenu.Items.Add(BuildTransitionGroupMenu(transitionMenu, MainWindow.L.TransitionGroupSlide, TransitionKind.SlideGroup, 2, currentTransition));
        transitionMenu.Items.Add(BuildTransitionGroupMenu(transitionMenu, MainWindow.L.TransitionGroupPush, TransitionKind.PushGroup, 2, currentTransition));
        var extraGroup = new[] { MainWindow.L.TransitionExtraFirst, MainWindow.L.TransitionExtraSecond };
        transitionMenu.Items.Add(BuildTransitionGroupMenu(transitionMenu, MainWindow.L.TransitionGroupExtra, extraGroup, 2, currentTransition));
        transitionMenu.Items.Add(BuildTransitionGroupMenu(transitionMenu, MainWindow.L.TransitionGroupDiagonal, TransitionKind.DiagonalGroup, 3, currentTransition));
        transitionMenu.Items.Add(BuildTransitionGroupMenu(transitionMenu, MainWindow.L.TransitionGroupShape, TransitionKind.ShapeGroup, 3, currentTransition));
        transitionMenu.Items.Add(new Separator());
        transitionMenu.Items.Add(BuildEasingMenu(currentEasing));

        // The menu opens directly below the element that was right-clicked.
        transitionMenu.PlacementTarget = element;
        transitionMenu.Placement = PlacementMode.Bottom;
        transitionMenu.IsOpen = true;
    }

    private static Style BuildMenuSeparatorStyle()
    {
        var style = new Style(typeof(Separator));
        style.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(255, 255, 255))));
        style.Setters.Add(new Setter(UIElement.OpacityProperty, 0.55));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(6, 4, 6, 4)));
        style.Setters.Add(new Setter(FrameworkElement.HeightProperty, 1.0));
        style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 1.0));
        style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Separator))));
        return style;
    }

    private MenuItem BuildEasingMenu(string currentEasing)
    {
        var easingMenu = new MenuItem
        {
            Header = MainWindow.L.EasingMenuHeader,
            FontSize = 11.5,
            Foreground = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
        };
        easingMenu.Resources[SystemParameters.MenuPopupAnimationKey] = PopupAnimation.None;

        foreach (var preset in s_easingPresets)
        {
            // Each click handler captures its own preset value.
            var presetCopy = preset;
            var item = new MenuItem
            {
                Header = preset,
                IsCheckable = true,
                IsChecked = string.Equals(preset, currentEasing, StringComparison.OrdinalIgnoreCase),
                FontSize = 11.5,
                Foreground = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
            };
            item.Click += (_, _) => ApplyTransitionEasing(presetCopy);
            easingMenu.Items.Add(item);
        }
        return easingMenu;
    }

    /// <summary>
    /// Rule: if the clicked clip is part of a selection of two or more, every editable selected
    /// clip is returned. Example: three selected clips, one of them an adjustment clip, gives two
    /// targets. If none of them is editable, or the clicked clip is not selected, only the clicked
    /// clip is returned, or an empty list if it is not editable.
    /// </summary>
    private List<TimelineClip> ResolveTransitionTargets(TimelineClip clicked)
    {
        static bool Editable(TimelineClip c) => !c.IsAdjustmentClip && c.HasVisualPresence;

        // Without a view model, the clicked clip is returned without the Editable check.
        if (DataContext is not TimelineViewModel vm)
            return new List<TimelineClip> { clicked };

        var selected = vm.Tracks.SelectMany(t => t.Clips).Where(c => c.IsSelected).ToList();
        var clickedIsSelected = selected.Any(c => c == clicked);
        if (selected.Count > 1 & clickedIsSelected)
        {
            var editable = selected.Where(Editable).ToList();
            if (editable.Count > 0) return editable;
        }

        return Editable(clicked)
            ? new List<TimelineClip> { clicked }
            : new List<TimelineClip>();
    }

    // ДЕЙСТВИЕ: применяет выбранный вид переключения к клипу или к выделенной группе.
    private void ApplyTransition(string kind)
    {
        var clicked = _transitionMenuTargetClip;
        if (clicked is null) return;
        if (DataContext is not TimelineViewModel vm) return;

        var isNone = string.Equals(kind, MainWindow.L.TransitionNone, StringComparison.OrdinalIgnoreCase);
        // Any kind other than Fade, the crossfade label or None replaces the existing easing with
        // the default one.
        var resetEasing = !string.Equals(kind, MainWindow.L.TransitionFade, StringComparison.OrdinalIgnoreCase)
                          && !string.Equals(kind, MainWindow.L.ModeCrossfade, StringComparison.OrdinalIgnoreCase)
                          && !isNone;
        // Crossfade edits only the clicked clip and its neighbours; the other modes can spread to
        // the whole selection.
        var targets = _transitionMenuMode == MainWindow.L.ModeCrossfade
            ? new List<TimelineClip> { clicked }
            : ResolveTransitionTargets(clicked);
        if (targets.Count == 0)
        {
            _transitionMenuTargetClip = null;
            return;
        }

        // Snapshots are taken before any edit, so each before state is the state from before the
        // menu action.
        var snapshots = new Dictionary<TimelineClip, ClipSnapshot>();
        foreach (var target in targets)
            CaptureTransitionSnapshot(target, snapshots);

        if (_transitionMenuMode == MainWindow.L.ModeFadeOut)
        {
            foreach (var clip in targets)
            {
                // A clip whose tail is in a crossfade with a positive overlap keeps its fade-out
                // unchanged, though it has already been snapshotted.
                if ((clip.CrossfadeEdge & OverlapEdge.End) == 0 || !(clip.TailOverlapSpan > TimeSpan.Zero))
                {
                    if (isNone)
                    {
                        clip.FadeOutDuration = TimeSpan.Zero;
                        clip.FadeOutTransition = MainWindow.L.TransitionNone;
                        clip.FadeOutEasing = MainWindow.L.EasingNone;
                    }
                    else
                    {
                        // The duration is set only when none exists: half the clip length, clamped
                        // to 0.1–1 s. For example, a 4 s clip gets 1 s, a 0.5 s clip gets 0.25 s,
                        // and a 0.1 s clip gets 0.1 s (0.05 raised to the minimum).
                        if (clip.FadeOutDuration == TimeSpan.Zero)
                            clip.FadeOutDuration = TimeSpan.FromSeconds(Math.Min(1.0, Math.Max(0.1, clip.Duration.TotalSeconds / 2.0)));
                        clip.FadeOutTransition = kind;
                        // The easing is also replaced when it is None, so a new transition never
                        // runs without easing.
                        if (resetEasing || string.Equals(clip.FadeOutEasing, MainWindow.L.EasingNone, StringComparison.OrdinalIgnoreCase))
                            clip.FadeOutEasing = MainWindow.L.EasingDefault;
                    }
                }
            }
        }
        else if (_transitionMenuMode == MainWindow.L.ModeCrossfade)
        {
            var isHead = _transitionMenuIsHeadEdge;
            var crossfadeTransition = isNone ? MainWindow.L.TransitionNone : kind;
            foreach (var clip in targets)
            {
                // A clip not found on any track is skipped.
                var track = vm.Tracks.FirstOrDefault(t => IsClipOnTrack(t, clip));
                if (track is null) continue;

                if (isHead)
                {
                    var easing = isNone
                        ? MainWindow.L.EasingNone
                        : resetEasing ? MainWindow.L.EasingDefault : clip.CrossfadeEasingForEdge(true);
                    ApplyCrossfadeEdge(clip, true, crossfadeTransition, easing);
                    // ToList fixes the neighbour set before the loop changes StartTime, which
                    // could change the predicate's result.
                    foreach (var neighbor in track.Clips.Where(c => IsHeadCrossfadeNeighbor(clip, c)).ToList())
                    {
                        CaptureNeighborSnapshot(neighbor, snapshots);
                        ApplyCrossfadeEdge(neighbor, false, crossfadeTransition, easing);
                        if (isNone)
                        {
                            // With None on the head edge, the clicked clip moves to start where
                            // the neighbour ends, which removes the overlap; both edges then get
                            // no easing.
                            clip.StartTime = neighbor.EndTime;
                            ApplyCrossfadeEdge(clip, true, crossfadeTransition, MainWindow.L.EasingNone);
                            ApplyCrossfadeEdge(neighbor, false, crossfadeTransition, MainWindow.L.EasingNone);
                        }
                    }
                }

                if (!isHead)
                {
                    var easing = isNone
                        ? MainWindow.L.EasingNone
                        : resetEasing ? MainWindow.L.EasingDefault : clip.CrossfadeEasingForEdge(false);
                    ApplyCrossfadeEdge(clip, false, crossfadeTransition, easing);
                    foreach (var neighbor in track.Clips.Where(c => IsTailCrossfadeNeighbor(clip, c)).ToList())
                    {
                        CaptureNeighborSnapshot(neighbor, snapshots);
                        ApplyCrossfadeEdge(clip, false, crossfadeTransition, easing);
                        ApplyCrossfadeEdge(neighbor, true, crossfadeTransition, easing);
                        if (isNone)
                        {
                            // With None on the tail edge, the neighbour moves instead, to start at
                            // the clicked clip's end; the clicked clip stays in place.
                            neighbor.StartTime = clip.EndTime;
                            ApplyCrossfadeEdge(clip, false, crossfadeTransition, MainWindow.L.EasingNone);
                            ApplyCrossfadeEdge(neighbor, true, crossfadeTransition, MainWindow.L.EasingNone);
                        }
                    }
                }
            }
            // Overlaps are recalculated because start times may have changed.
            vm.UpdateOverlaps();
        }
        else
        {
            foreach (var clip in targets)
            {
                // This mirrors the fade-out branch using the head edge; a live head crossfade
                // blocks the fade-in edit.
                if ((clip.CrossfadeEdge & OverlapEdge.Start) == 0 || !(clip.HeadOverlapSpan > TimeSpan.Zero))
                {
                    if (isNone)
                    {
                        clip.FadeInDuration = TimeSpan.Zero;
                        clip.FadeInTransition = MainWindow.L.TransitionNone;
                        clip.FadeInEasing = MainWindow.L.EasingNone;
                    }
                    else
                    {
                        if (clip.FadeInDuration == TimeSpan.Zero)
                            clip.FadeInDuration = TimeSpan.FromSeconds(Math.Min(1.0, Math.Max(0.1, clip.Duration.TotalSeconds / 2.0)));
                        clip.FadeInTransition = kind;
                        if (resetEasing || string.Equals(clip.FadeInEasing, MainWindow.L.EasingNone, StringComparison.OrdinalIgnoreCase))
                            clip.FadeInEasing = MainWindow.L.EasingDefault;
                    }
                }
            }
        }

        var edgeLabel = _transitionMenuMode == MainWindow.L.ModeCrossfade
            ? _transitionMenuIsHeadEdge ? MainWindow.L.TransitionEdgeCrossfadeHead : MainWindow.L.TransitionEdgeCrossfadeTail
            : _transitionMenuMode == MainWindow.L.ModeFadeOut
                ? MainWindow.L.TransitionEdgeFadeOut
                : MainWindow.L.TransitionEdgeFadeIn;
        // The count part is added only when more than one clip was targeted.
        var description = targets.Count <= 1
            ? MainWindow.L.TransitionUndoPrefix + edgeLabel + MainWindow.L.TransitionUndoSeparator + kind
            : $"{MainWindow.L.TransitionUndoPrefix}{edgeLabel}{MainWindow.L.TransitionUndoSeparator}{kind}{MainWindow.L.TransitionUndoCountPrefix}{targets.Count}{MainWindow.L.TransitionUndoCountSuffix}";

        var actions = new List<IUndoableAction>();
        // Every snapshot, including neighbours, is paired with the clip's current state.
        foreach (var (clip, before) in snapshots)
            actions.Add(new ModifyClipFullStateAction(clip, before, ClipSnapshot.Capture(clip), vm.NotifyClipModified, description));

        if (actions.Count > 0)
        {
            // A single change is recorded as it is; more than one are wrapped in a compound action
            // so one undo reverts them all.
            vm.UndoRedoService?.Record(actions.Count == 1
                ? actions[0]
                : new CompoundAction(actions, description));
        }

        // Selection changes only for a single target, so a multi-selection stays intact.
        if (targets.Count == 1)
            vm.SelectClip(clicked);
        vm.NotifyClipModified();
        // The target is cleared so a later stray click does nothing until the menu is opened
        // again.
        _transitionMenuTargetClip = null;
    }
}
