/*
 * Builds the right-click menu for timeline clips and runs its commands. Both the mouse-up and
 * ContextMenuOpening handlers first select the clicked clip and its track. They then call
 * ConfigureClipContextMenu, which works out flags from the clip, the timeline selection and the
 * playhead. It uses those flags to show, hide, check or relabel items, found by Name or by header
 * text, and then tidies the separators. The click handlers get their clip through
 * GetContextMenuClip and pass it to TimelineViewModel methods, except blend mode, which writes the
 * clip directly and records undo actions itself.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.ViewModels;

namespace WelvoVan.Views;
public partial class TimelineView : UserControl
{
    /// <summary>
    /// All flags are computed once before the loop. Each top-level item goes to the first branch
    /// whose Name or header test matches, so branch order matters. Items that match no branch keep
    /// whatever visibility they had from the previous opening.
    /// </summary>
    private static void ConfigureClipContextMenu(ContextMenu menu, TimelineClip clip, TimelineViewModel vm)
    {
        menu.DataContext = clip;
        // True when the clicked clip or any selected clip is a VA clip, but never for an
        // adjustment clip, even if other selected clips are VA clips.
        bool showVaGrid = !clip.IsAdjustmentClip &&
            (vm.Tracks.SelectMany(t => t.Clips).Any(c => c.IsSelected && c.IsVAClip) || clip.IsVAClip);
        bool supportsSpace3D = clip.HasVisualPresence;
        bool supportsAudioMuting = clip.HasAudioPresence;
        bool canChangeSpeed = clip.CanControlSpeed && !clip.IsAdjustmentClip;
        var selectedClips = vm.Tracks.SelectMany(t => t.Clips).Where(c => c.IsSelected).ToList();
        // The count is taken before the clicked clip is added as a fallback. So with nothing
        // selected, selectedCount stays 0 while selectedClips holds one clip. Proxy and media
        // checks therefore see the clicked clip, but count-based items such as Speed/Duration and
        // Link see zero.
        int selectedCount = selectedClips.Count;
        if (selectedCount == 0 && clip != null)
        {
            selectedClips.Add(clip);
        }

        var proxyTargets = GetProxyTargets(selectedClips);
        bool anyProxyActive = proxyTargets.Any(m => m.IsProxyActive);
        // Enable is offered when some target is neither suppressed nor active and either already
        // has a proxy file path or is reported by ProxyService.NeedsProxy.
        bool canEnableProxy = proxyTargets.Any(m => !m.ProxySuppressed && !m.IsProxyActive
            && (!string.IsNullOrEmpty(m.ProxyFilePath) || ProxyService.NeedsProxy(m)));
        // Disable is offered when some target is neither active nor generating and is suppressed,
        // needs a proxy, or has a proxy path. The same target can make both enable and disable
        // visible.
        bool canDisableProxy = proxyTargets.Any(m => !m.IsProxyActive && !m.IsProxyGenerating
            && (m.ProxySuppressed || ProxyService.NeedsProxy(m) || !string.IsNullOrEmpty(m.ProxyFilePath)));
        // This flag also drives the Detach Audio item, not only proxy items.
        bool hasMediaForProxy = selectedClips.Any(c => !c.IsAdjustmentClip
            && !string.IsNullOrWhiteSpace(c.MediaItem?.FilePath));
        bool hasOriginalFile = !string.IsNullOrWhiteSpace(clip.MediaItem?.FilePath);
        bool canAddFades = clip.CanHaveTransitions;
        // The comparisons are strict, so a playhead exactly on an edge counts as outside. For a
        // clip from 2 to 5, a playhead at 2 or 5 hides Split, Move to Playhead and Ripple to
        // Playhead.
        bool playheadInsideClip = vm.PlayheadPosition > clip.StartTime && vm.PlayheadPosition < clip.EndTime;

        foreach (var item in menu.Items.OfType<MenuItem>())
        {
            // An empty-string fallback lets the header Contains tests run safely on items with no
            // header.
            string header = item.Header?.ToString() ?? "";

            if (item.Name == "MenuCxOpenEditor" || header.Contains("Open in Editor"))
                item.Visibility = showVaGrid ? Visibility.Visible : Visibility.Collapsed;
            else if (item.Name == "MenuCxOpenNest")
                item.Visibility = clip.MediaItem?.IsNest == true ? Visibility.Visible : Visibility.Collapsed;
            else if (item.Name == "MenuCxSaveShapeAsset")
                item.Visibility = clip.IsShapeGraphic ? Visibility.Visible : Visibility.Collapsed;
            else if (item.Name == "MenuCxResetToDefaultShape")
                item.Visibility = clip.IsShapeGraphic ? Visibility.Visible : Visibility.Collapsed;
            else if (item.Name == "MenuCxDetachAudio")
                item.Visibility = hasMediaForProxy ? Visibility.Visible : Visibility.Collapsed;
            else if (item.Name == "MenuCxOriginalFile")
                item.Visibility = hasOriginalFile ? Visibility.Visible : Visibility.Collapsed;
            else if (item.Name == "MenuCxDisableProxies")
                item.Visibility = canDisableProxy ? Visibility.Visible : Visibility.Collapsed;
            else if (item.Name == "MenuCxApplyProxy")
                item.Visibility = anyProxyActive ? Visibility.Visible : Visibility.Collapsed;
            else if (item.Name == "MenuCxEnableProxies")
                item.Visibility = canEnableProxy ? Visibility.Visible : Visibility.Collapsed;
            else if (item.Name == "MenuCxConformClips")
            {
                bool showConform = !clip.IsAdjustmentClip;
                item.Visibility = showConform ? Visibility.Visible : Visibility.Collapsed;
                if (showConform)
                {
                    // Reads the media pool selection from the main window's view model. If any
                    // step is null, selMedia is null and the submenu entry is disabled.
                    var selMedia = (System.Windows.Application.Current?.MainWindow?.DataContext as WelvoVan.ViewModels.MainViewModel)?.MediaPool?.SelectedMediaItem;
                    // After the first opening, the header is rewritten to "Resolution (...)" and
                    // no longer contains "Project Resolution". Later lookups therefore depend on
                    // the item's Name.
                    var sendProj = item.Items.OfType<MenuItem>().FirstOrDefault(m => m.Name == "MenuCxConformToProjectRes" || (m.Header?.ToString() ?? "").Contains("Project Resolution"));
                    if (sendProj != null)
                    {
                        if (selMedia != null)
                        {
                            sendProj.Header = $"Resolution ({selMedia.FileName})";
                            sendProj.IsEnabled = true;
                        }
                        else
                        {
                            sendProj.Header = "Resolution (No Clip Selected)";
                            sendProj.IsEnabled = false;
                        }
                    }
                }
            }
            else if (item.Name == "MenuCxRemoveTransition")
                item.Visibility = canAddFades && vm.HasGapAtPlayhead ? Visibility.Visible : Visibility.Collapsed;
            else if (item.Name == "MenuCxSplitGapTransition")
                item.Visibility = canAddFades && selectedCount >= 2 ? Visibility.Visible : Visibility.Collapsed;
            else if (item.Name == "MenuCxToggleColorAdjust")
            {
                item.Visibility = clip.HasColorAdjust ? Visibility.Visible : Visibility.Collapsed;
                item.IsChecked = clip.IsColorAdjustBypassed;
            }
            else if (item.Name == "MenuCxToggleEffects")
            {
                // realEffects is null when the clip has no Effects collection. Only effects that
                // pass TimelineClip.IsRealEffect are counted.
                var realEffects = clip.Effects?.Where(TimelineClip.IsRealEffect).ToList();
                bool hasEffects = realEffects != null && realEffects.Count > 0;
                item.Visibility = hasEffects ? Visibility.Visible : Visibility.Collapsed;
                // The check mark means every real effect is disabled. With three effects and one
                // still enabled, the item shows unchecked.
                item.IsChecked = hasEffects && realEffects!.All(e => !e.IsEnabled);
            }
            else if (item.Name == "MenuCxSplitClip" ||
                     item.Name == "MenuCxMoveClipToPlayhead" ||
                     item.Name == "MenuCxRippleToPlayhead")
                item.Visibility = playheadInsideClip ? Visibility.Visible : Visibility.Collapsed;
            else if (item.Name == "MenuCxToggleAudioMute")
            {
                item.Visibility = supportsAudioMuting ? Visibility.Visible : Visibility.Collapsed;
                item.IsChecked = clip.IsAudioMuted;
            }
            else if (item.Name == "MenuCxFreezeMotionKeyframes")
            {
                item.Visibility = clip.ShowsMotionFreezeButton ? Visibility.Visible : Visibility.Collapsed;
                item.IsChecked = clip.IsMotionKeysFrozen;
            }
            else if (item.Name == "MenuCxToggleVideoMute")
                item.Visibility = supportsSpace3D ? Visibility.Visible : Visibility.Collapsed;
            else if (item.Name == "MenuCxSpeedDuration" || header.Contains("Speed/Duration"))
            {
                // Shown only for exactly one selected, non-graphic, non-adjustment video clip.
                // Because selectedCount excludes the fallback clip, an empty selection hides it.
                item.Visibility = selectedCount == 1 && clip.MediaItem?.Type == MediaType.Video
                    && !clip.IsGraphic && !clip.IsAdjustmentClip ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (item.Name == "MenuCxLinkSelectedClips")
                item.Visibility = selectedCount >= 2 && !clip.IsGrouped ? Visibility.Visible : Visibility.Collapsed;
            else if (header.Contains("Nudge"))
                item.Visibility = canChangeSpeed ? Visibility.Visible : Visibility.Collapsed;
            else if (item.Name == "MenuCxBlendMode" || header.Contains("Blend Mode"))
            {
                item.Visibility = (supportsSpace3D || clip.IsAdjustmentClip) ? Visibility.Visible : Visibility.Collapsed;
                if (item.Visibility == Visibility.Visible)
                {
                    // An empty blend mode counts as "Normal". Each sub-item is compared by its
                    // Tag, falling back to its Header, ignoring case, so only the sub-item that
                    // matches gets checked.
                    string current = string.IsNullOrEmpty(clip.BlendMode) ? "Normal" : clip.BlendMode;
                    foreach (var sub in item.Items.OfType<MenuItem>())
                    {
                        string val = sub.Tag?.ToString() ?? sub.Header?.ToString() ?? "";
                        sub.IsCheckable = true;
                        sub.IsChecked = string.Equals(val, current, StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            else if (header.Contains("Audio Channels"))
                item.Visibility = supportsAudioMuting ? Visibility.Visible : Visibility.Collapsed;
            else if (item.Name == "MenuCxToggleSpace3D")
            {
                // When the clicked clip is part of a multi-selection, only selected clips with
                // visual presence or adjustment clips count. The item is checked only when all of
                // them are Space3D. If none qualify, the item is hidden.
                if (clip.IsSelected && selectedCount > 1)
                {
                    var spaceClips = selectedClips.Where(c => c.HasVisualPresence || c.IsAdjustmentClip).ToList();
                    if (spaceClips.Count > 0)
                    {
                        item.Header = "Batch Edit Space3D";
                        item.Visibility = Visibility.Visible;
                        item.IsChecked = spaceClips.All(c => c.IsSpace3D);
                    }
                    else
                    {
                        item.Visibility = Visibility.Collapsed;
                    }
                }
                else if (clip.IsAdjustmentClip)
                {
                    item.Header = "Batch Edit Space3D";
                    item.Visibility = Visibility.Visible;
                    item.IsChecked = clip.IsSpace3D;
                }
                else if (supportsSpace3D)
                {
                    item.Header = "Batch Edit Space3D";
                    item.Visibility = Visibility.Visible;
                    item.IsChecked = clip.IsSpace3D;
                }
                else
                {
                    item.Visibility = Visibility.Collapsed;
                }
            }
        }

        // Second pass over the whole menu. A separator is hidden when no visible MenuItem has
        // appeared since the start or since the last shown separator, and also when no visible
        // MenuItem follows it. For example, [Sep, B, Sep, Sep, C] shows only the middle separator:
        // the first has nothing before it, and the last comes right after one that was shown. Only
        // MenuItem entries count as visible content.
        bool isFirstVisible = true;
        for (int i = 0; i < menu.Items.Count; i++)
        {
            if (menu.Items[i] is Separator sep)
            {
                if (isFirstVisible) sep.Visibility = Visibility.Collapsed;
                else
                {
                    bool hasVisNext = false;
                    for (int j = i + 1; j < menu.Items.Count; j++)
                    {
                        if (menu.Items[j] is MenuItem mi && mi.Visibility == Visibility.Visible) { hasVisNext = true; break; }
                    }
                    sep.Visibility = hasVisNext ? Visibility.Visible : Visibility.Collapsed;
                    if (hasVisNext) isFirstVisible = true;
                }
            }
            else if (menu.Items[i] is MenuItem mi && mi.Visibility == Visibility.Visible)
            {
                isFirstVisible = false;
            }
        }
    }
    /// <summary>
    /// Opens the menu by hand on right-button release so it can be configured first and placed at
    /// the mouse pointer.
    /// </summary>
    private void OnClipMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is TimelineClip clip)
        {
            if (DataContext is not TimelineViewModel vm)
            {
                return;
            }

            // An already-selected clip is not reselected, so right-clicking inside a
            // multi-selection keeps the whole selection.
            if (!clip.IsSelected)
            {
                vm.SelectClip(clip);
            }

            // The index is range-checked because TrackIndex can be negative or beyond the current
            // track list.
            if (clip.TrackIndex >= 0 && clip.TrackIndex < vm.Tracks.Count)
            {
                vm.SelectTrack(vm.Tracks[clip.TrackIndex], false, false);
            }

            if (fe.ContextMenu is not null)
            {
                ConfigureClipContextMenu(fe.ContextMenu, clip, vm);
                fe.ContextMenu.PlacementTarget = fe;
                fe.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
                fe.ContextMenu.IsOpen = true;
                // Marking the event handled stops it from bubbling further once this handler has
                // opened the menu.
                e.Handled = true;
            }
        }
    }


    /// <summary>
    /// Same selection and configuration steps as the mouse-up path, but WPF opens the menu itself.
    /// This keeps the item state right when the menu opens by some other route.
    /// </summary>
    private void OnClipContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is TimelineClip clip)
        {
            if (DataContext is not TimelineViewModel vm)
            {
                return;
            }

            if (!clip.IsSelected)
            {
                vm.SelectClip(clip);
            }

            if (clip.TrackIndex >= 0 && clip.TrackIndex < vm.Tracks.Count)
            {
                vm.SelectTrack(vm.Tracks[clip.TrackIndex], false, false);
            }

            if (fe.ContextMenu is not null)
            {
                ConfigureClipContextMenu(fe.ContextMenu, clip, vm);
            }
        }
    }

    /// <summary>
    /// The event is marked handled only when OpenNest reports success.
    /// </summary>
    private void OnOpenNestMenuItemClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is TimelineViewModel vm)
        {
            var clip = GetContextMenuClip(sender);
            if (vm.OpenNest(clip))
            {
                e.Handled = true;
            }
        }
    }

    private void OnDetachAudioMenuItemClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is TimelineViewModel vm)
        {
            vm.DetachAudio(GetContextMenuClip(sender));
        }
    }

    private void OnDuplicateClipMenuItemClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is TimelineViewModel vm)
        {
            vm.DuplicateClip(GetContextMenuClip(sender));
        }
    }

    private void OnCopyAttributesMenuItemClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is TimelineViewModel vm)
        {
            var clip = GetContextMenuClip(sender);
            // Without a resolved clip, nothing is copied.
            if (clip != null) vm.CopyAttributes(clip);
        }
    }

    private void OnPasteAttributesMenuItemClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is TimelineViewModel vm)
        {
            var clip = GetContextMenuClip(sender);
            // PasteAttributes takes no clip, so the clicked clip is selected first when it isn't
            // already.
            if (clip != null && !clip.IsSelected) vm.SelectClip(clip);
            vm.PasteAttributes();
        }
    }

    private void OnSpeedDurationMenuItemClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is TimelineViewModel vm)
        {
            vm.OpenSpeedControlDialog(GetContextMenuClip(sender));
        }
    }

    private void OnResetTransformMenuItemClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is TimelineViewModel vm)
        {
            vm.ResetSelectedTransform(GetContextMenuClip(sender));
        }
    }

    private void OnBlendModeMenuItemClick(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem mi && DataContext is TimelineViewModel vm)
        {
            // The blend value comes from the item's Tag, then its Header, then "Normal". This
            // matches how ConfigureClipContextMenu decides which sub-item to check.
            string blend = mi.Tag?.ToString() ?? mi.Header?.ToString() ?? "Normal";
            var clip = GetContextMenuClip(sender);
            var selectedClips = vm.Tracks.SelectMany(t => t.Clips).Where(c => c.IsSelected).ToList();
            // The whole selection is changed when the clicked clip is part of it or no clip
            // resolved. Otherwise only the clicked clip is changed. For example, with A and B
            // selected and C unselected, clicking on C changes only C. If there is no selection
            // and no clip, the list is empty and the method returns.
            var targets = (selectedClips.Count > 0 && (clip == null || selectedClips.Contains(clip)))
                ? selectedClips
                : (clip == null ? new System.Collections.Generic.List<TimelineClip>() : new System.Collections.Generic.List<TimelineClip> { clip });
            if (targets.Count == 0) return;

            if (targets.Count == 1)
            {
                var c = targets[0];
                // Snapshots taken before and after the change give the undo action both states.
                // NotifyClipModified is passed in so undo and redo refresh the timeline.
                var old = ClipSnapshot.Capture(c);
                c.BlendMode = blend;
                var @new = ClipSnapshot.Capture(c);
                vm.UndoRedoService?.Record(new ModifyClipFullStateAction(c, old, @new, () => vm.NotifyClipModified(), "Blend Mode: " + blend));
            }
            else
            {
                // All old snapshots are taken before any clip is changed. The new snapshots are
                // taken when the Select below is enumerated by ToList, after the loop, so they
                // include the new blend mode.
                var olds = targets.Select(c => (c, ClipSnapshot.Capture(c))).ToList();
                foreach (var c in targets) c.BlendMode = blend;
                var actions = olds.Select(s => new ModifyClipFullStateAction(s.Item1, s.Item2, ClipSnapshot.Capture(s.Item1), () => vm.NotifyClipModified())).Cast<IUndoableAction>().ToList();
                // One compound action makes the whole batch a single undo step.
                vm.UndoRedoService?.Record(new CompoundAction(actions, "Blend Mode: " + blend));
            }
            // Refreshes the timeline and the inspector's selection state so they show the new
            // blend mode.
            vm.NotifyClipModified();
            (System.Windows.Application.Current.MainWindow?.DataContext as MainViewModel)?.Inspector.UpdateSelectionState();
        }
    }
    private void OnRemoveFadeInMenuItemClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is TimelineViewModel vm)
        {
            var clip = GetContextMenuClip(sender);
            // Works as a toggle: a clip with a fade-in loses it. In every other case AddFadeIn is
            // called with whatever GetContextMenuClip returned, including null.
            if (clip != null && clip.HasFadeIn) vm.RemoveFadeIn(clip);
            else vm.AddFadeIn(clip);
        }
    }

    private void OnRemoveFadeOutMenuItemClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is TimelineViewModel vm)
        {
            var clip = GetContextMenuClip(sender);
            // The same toggle as the fade-in handler, applied to the clip's end.
            if (clip != null && clip.HasFadeOut) vm.RemoveFadeOut(clip);
            else vm.AddFadeOut(clip);
        }
    }

    /// <summary>
    /// The mute decision is left to ToggleVideoMute, which is passed the resolved clip unchecked,
    /// even if it is null.
    /// </summary>
    private void OnToggleVideoMuteMenuItemClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is TimelineViewModel vm)
        {
            vm.ToggleVideoMute(GetContextMenuClip(sender));
        }
    }

    /// <summary>
    /// Passes the resolved clip to ToggleAudioMute as it is. The menu check mark was set from
    /// IsAudioMuted when the menu was configured.
    /// </summary>
    private void OnToggleAudioMuteMenuItemClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is TimelineViewModel vm)
        {
            vm.ToggleAudioMute(GetContextMenuClip(sender));
        }
    }
}
