/*
 * Inspector commands that add effects to timeline clips, reset an effect and the clip state behind
 * it, pick an adjustment clip's child layers, apply crossfades and edge fades, and switch
 * inspector tabs. Targets come from the clips selected across all timeline tracks, or from
 * TargetClip when none are selected. Effect edits are bracketed by RecordSnapshotBeforeEdit and
 * CommitSnapshotAfterEdit for undo, while child-layer and fade edits record explicit undo actions.
 * AddEffectToClip is the shared append step and keeps each clip's effect Order values contiguous.
 * The crossfade duration lives in a snapped property that the crossfade, dialog and fade commands
 * all read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;
using Microsoft.Win32;

namespace WelvoVan.ViewModels;

public partial class InspectorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Empty or whitespace names are ignored. A motion effect goes only to the first target clip
    /// and returns early. Any other effect goes to every target, which either reactivates a
    /// same-named effect (case-insensitive) or receives a new catalog instance.
    /// </summary>
    [RelayCommand]
    public void AddEffectByName(string effectName)
    {
        if (string.IsNullOrWhiteSpace(effectName))
            return;

        // Timeline selection list (may be multi-select)
        var selectedClips = Timeline?.Tracks?
            .SelectMany(t => t.Clips)
            .Where(c => c.IsSelected)
            .ToList() ?? new List<TimelineClip>();
        // With nothing selected on the timeline, the inspector's current clip becomes the single
        // target.
        if (selectedClips.Count == 0 && TargetClip != null)
            selectedClips.Add(TargetClip);

        // This instance is used to classify the effect. On the motion path it is also the template
        // that gets cloned, while the general path creates a fresh instance per clip.
        var movementEffect = ClipEffectCatalog.CreateEffect(effectName);
        // The flag is true only when the effect is a transition; a null from the catalog counts
        // as not a transition. So non-transition effects get the "reactivate existing by name" path, and
        // transitions always add a new instance.
        bool isTransition = movementEffect != null && movementEffect.IsTransition;
        // If there is no target clip, FirstOrDefault yields null and control falls through to the
        // general path, which then returns because the list is empty.
        if (movementEffect != null && movementEffect.IsMotionEffect)
        {
            var existingMovement = selectedClips.FirstOrDefault();
            if (existingMovement != null)
            {
                // The snapshot is taken before any mutation so the commit further down captures
                // the whole change as one undo step.
                RecordSnapshotBeforeEdit();
                var existing = !isTransition
                    ? existingMovement.Effects?.FirstOrDefault(e =>
                        string.Equals(e.Name, effectName, StringComparison.OrdinalIgnoreCase))
                    : null;
                // A same-named effect is re-enabled and selected instead of being duplicated.
                // Transitions never reach this branch because `existing` is forced to null for
                // them.
                if (existing != null)
                {
                    existing.IsEnabled = true;
                    existing.IsExpanded = false;
                    SelectedMotionEffect = existing;
                }
                else
                {
                    var newE = movementEffect.Clone();
                    newE.IsEnabled = true;
                    newE.IsExpanded = false;
                    AddEffectToClip(existingMovement, newE);
                    existingMovement.RefreshMotionClipName(true);
                }
                // The clip becomes the inspector target and the Effects tab opens before its lists
                // are rebuilt, so the rebuilt lists belong to the clip just edited.
                TargetClip = existingMovement;
                SelectedTab = InspectorTab.Effects;
                RebuildEffectsLists(existingMovement);
                EnsurePlayheadAtMotionFrame(existingMovement);

                // Flip effects act through the clip's motion track, so transform bypass is
                // cleared, the track returned by EnsureMotionTrack is enabled, and the motion
                // keyframe rows are refreshed.
                if (string.Equals(effectName, MotionEffectCatalog.FlipHorizontal, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(effectName, MotionEffectCatalog.FlipVertical, StringComparison.OrdinalIgnoreCase))
                {
                    existingMovement.IsTransformBypassed = false;
                    var mFlip = Timeline?.EnsureMotionTrack(existingMovement);
                    if (mFlip != null)
                        mFlip.Enabled = true;
                    existingMovement.NotifyMotionTrackChanged();
                    RefreshMotionKeyframeItems();
                }

                MotionLayout();
                CommitSnapshotAfterEdit($"{ChatLocalizationService.StudioText.ChipAdded}: {effectName}");
                return;
            }
        }

        // General path: from here the effect is applied to every target clip, and motion effects
        // only arrive here when there was no target.
        if (selectedClips.Count == 0)
            return;

        RecordSnapshotBeforeEdit();

        ClipEffect? lastAdded = null;
        foreach (var clip in selectedClips)
        {
            var existing = !isTransition
                ? clip.Effects?.FirstOrDefault(e =>
                    string.Equals(e.Name, effectName, StringComparison.OrdinalIgnoreCase))
                : null;
            if (existing != null)
            {
                existing.IsEnabled = true;
                existing.IsExpanded = false;
                // The reactivated effect moves to the end of the list and Order is renumbered to
                // match its position. For example, reactivating A in [A, B, C] gives [B, C, A]
                // with Orders 0, 1, 2.
                if (clip.Effects != null && clip.Effects.IndexOf(existing) >= 0)
                {
                    clip.Effects.Remove(existing);
                    clip.Effects.Add(existing);
                    for (int i = 0; i < clip.Effects.Count; i++)
                        clip.Effects[i].Order = i;
                    clip.NotifyEffectsChanged();
                }
                // Only the first clip's effect is remembered, and it alone decides what the
                // inspector selects afterwards.
                lastAdded ??= existing;
                AppLogger.LogInfo($"Reactivated existing effect '{existing.Name}' on clip '{clip.Name}'", "InspectorViewModel");
                continue;
            }

            // CreateEffect is called once per clip rather than reusing one object across clips. A
            // null result skips that clip without stopping the loop.
            var newEffect = ClipEffectCatalog.CreateEffect(effectName);
            if (newEffect == null)
                continue;

            newEffect.IsExpanded = false;
            AddEffectToClip(clip, newEffect);
            lastAdded ??= newEffect;
            AppLogger.LogInfo($"Added '{newEffect.Name}' to clip '{clip.Name}'", "InspectorViewModel");
        }

        // Motion effects are selected in the motion list, and the tab switches only when the
        // Effects tab is visible. Every other effect becomes the selected video effect.
        if (lastAdded != null)
        {
            if (lastAdded.IsMotionEffect)
            {
                SelectedMotionEffect = lastAdded;
                if (IsEffectsTabVisible)
                    SelectedTab = InspectorTab.Effects;
            }
            else
                SelectedVideoEffect = lastAdded;
        }

        // DeformPiranha needs an enabled deform track on each target clip before its keyframes can
        // show, so each track is ensured and enabled, and the deform keyframe rows are refreshed
        // once at the end.
        if (string.Equals(effectName, DeformEffectCatalog.DeformPiranha, StringComparison.OrdinalIgnoreCase))
        {
            foreach (var clip in selectedClips)
            {
                var dt = Timeline?.EnsureDeformTrack(clip);
                if (dt != null)
                    dt.Enabled = true;
                clip.NotifyDeformTrackChanged();
            }
            RefreshDeformKeyframeItems();
        }

        // TargetClip may be the fallback target or a clip that was not edited at all, and its
        // lists are rebuilt in either case.
        if (TargetClip != null)
            RebuildEffectsLists(TargetClip);

        MotionLayout();
        CommitSnapshotAfterEdit($"Added effect: {effectName}");
    }

    /// <summary>
    /// Exactly one branch runs, chosen by effect kind in this order: 3D, transformation or flip,
    /// crop, deform, mask. After that, parameters and the keyframe track are reset for every
    /// effect, including one that matches no branch.
    /// </summary>
    [RelayCommand]
    public void ResetEffectParameters(ClipEffect? effect)
    {
        if (effect == null)
            return;

        RecordSnapshotBeforeEdit();

        // 3D reset: the model's depth, rotation and Space3D values return to neutral and the
        // Space3D track is dropped, then the inspector's own 3D properties are reset.
        if (effect.Is3DTransform || string.Equals(effect.Name, MotionEffectCatalog.Reset3D, StringComparison.OrdinalIgnoreCase)
                                  || string.Equals(effect.Name, MotionEffectCatalog.Move3D, StringComparison.OrdinalIgnoreCase))
        {
            Transformation?.Reset3D();
            if (TargetClip != null)
            {
                TargetClip.PositionZ = 0;
                TargetClip.ScaleZ = 1;
                TargetClip.RotationX = 0;
                TargetClip.RotationY = 0;
                TargetClip.RotationZ = 0;
                TargetClip.Space3DTrack = null;
                TargetClip.Space3DPosX = 0;
                TargetClip.Space3DPosY = 0;
                TargetClip.Space3DPosZ = 0;
                TargetClip.Space3DScale = 1;
                TargetClip.Space3DRotationX = 0;
                TargetClip.Space3DRotationY = 0;
                TargetClip.Space3DRotationZ = 0;
                TargetClip.NotifySpace3DTrackChanged();
                TargetClip.NotifyTransformChanged();
            }
            // Forwarding is turned off while the inspector's 3D properties are set. The finally
            // block turns it back on even if a setter throws, so later edits are not silently left
            // unforwarded.
            _suppressTransform3DForwarding = true;
            try
            {
                RotationX = 0;
                RotationY = 0;
                RotationZ = 0;
                PositionZ = 0;
                ScaleZ = 100;
                Space3DPosX = 0;
                Space3DPosY = 0;
                Space3DPosZ = 0;
                Space3DScale = 100;
                Space3DRotationX = 0;
                Space3DRotationY = 0;
                Space3DRotationZ = 0;
            }
            finally
            {
                _suppressTransform3DForwarding = false;
            }
        }
        else if (TimelineClip.IsTransformationEffect(effect) || effect.IsTransformation
                 || string.Equals(effect.Name, MotionEffectCatalog.FlipHorizontal, StringComparison.OrdinalIgnoreCase)
                 || string.Equals(effect.Name, MotionEffectCatalog.FlipVertical, StringComparison.OrdinalIgnoreCase))
        {
            // Check whether this is an additional transformation effect (not the clip's first one)
            var allMap = TargetClip?.Effects
                ?.Where(e => e.IsTransformation || TimelineClip.IsTransformationEffect(e))
                .ToList() ?? new List<ClipEffect>();
            // For example, with effects [T1, Blur, T2] where T1 and T2 are transformations, allMap
            // is [T1, T2]. Resetting T2 gives index 1, so only the inspector values are reset.
            // Resetting T1 gives 0, and an effect missing from the list gives -1; both clear the
            // clip model too.
            bool isAutoSeeded = allMap.IndexOf(effect) > 0;

            // Only clear the clip's model state when resetting its first transformation effect
            if (!isAutoSeeded && TargetClip != null)
            {
                TargetClip.ResetTransforms();
                TargetClip.ClearTransformationState();
                TargetClip.MotionTrack = null;
                TargetClip.NotifyMotionTrackChanged();
                TargetClip.NotifyTransformChanged();
            }

            // Suppress forwarding during reset so we only update UI properties without syncing to model
            _suppressTransform3DForwarding = true;
            try
            {
                PositionX = 0;
                PositionY = 0;
                Scale = 1;
                ScaleX = 1;
                ScaleY = 1;
                Rotation = 0;
                RotationX = 0;
                RotationY = 0;
                RotationZ = 0;
                PositionZ = 0;
                ScaleZ = 1;
                CenterPointX = 0;
                CenterPointY = 0;
                IsUniformScale = true;
                IsFlippedHorizontally = false;
                IsFlippedVertically = false;
                IsBasicAnimateChecked = false;
            }
            finally
            {
                _suppressTransform3DForwarding = false;
            }

            // Transformation times are cleared only for the clip's first transformation effect,
            // matching the model-clearing rule above.
            if (!isAutoSeeded)
            {
                Transformation?.SelectedTimes.Clear();
                Transformation?.Refresh();
            }

            MotionLayout();
        }
        else if (effect.IsCropEffect || string.Equals(effect.Name, MotionEffectCatalog.CropPhased, StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(effect.Name, MotionEffectCatalog.Crop3D, StringComparison.OrdinalIgnoreCase))
        {
            // Crop reset zeroes every crop edge, the corner radius and the rotation, and drops the
            // crop track. The inspector's animate toggles are also turned off, so the crop panel
            // shows a static, uncropped state.
            if (TargetClip != null)
            {
                TargetClip.CropLeft = 0;
                TargetClip.CropTop = 0;
                TargetClip.CropRight = 0;
                TargetClip.CropBottom = 0;
                TargetClip.CropCornerRadius = 0;
                TargetClip.CropRotation = 0;
                TargetClip.CropTrack = null;
                TargetClip.NotifyCropTrackChanged();
                TargetClip.NotifyTransformChanged();
            }
            _suppressTransform3DForwarding = true;
            try
            {
                CropLeft = 0;
                CropTop = 0;
                CropRight = 0;
                CropBottom = 0;
                CropCornerRadius = 0;
                CropRotation = 0;
                IsCropAnimated = false;
                IsBasicAnimateChecked = false;
                Is3DAnimateChecked = false;
                IsAnimateChecked = false;
            }
            finally
            {
                _suppressTransform3DForwarding = false;
            }
            // Crop keyframe rows are cleared after both model and inspector values are zeroed.
            ClearCropKeys();
        }
        else if (effect.IsDeformEffect || string.Equals(effect.Name, DeformEffectCatalog.DeformPiranha, StringComparison.OrdinalIgnoreCase))
        {
            // Deform reset removes only the clip's deform track, and then the deform keyframe rows
            // are cleared.
            if (TargetClip != null)
            {
                TargetClip.DeformTrack = null;
                TargetClip.NotifyDeformTrackChanged();
            }
            ClearDeformKeys();
        }
        else if (effect.IsMask)
        {
            // Masks reset their own defaults. The preview masks are refreshed only when the main
            // window's DataContext is a MainViewModel.
            effect.ResetToDefaults();
            TargetClip?.NotifyEffectsChanged();
            (Application.Current?.MainWindow?.DataContext as MainViewModel)?.Preview?.RefreshMasks();
        }

        // Reset all non-keyframe parameters back to their defaults
        foreach (var param in effect.Parameters)
        {
            // This runs for every effect kind, after any branch-specific reset.
            param.Reset();
        }

        // Clear the keyframe track so the next parameter edit creates a fresh static value
        // instead of adding a keyframe at the current playhead time.
        if (effect.KeyframeTrack != null)
        {
            effect.KeyframeTrack.Keyframes.Clear();
            effect.KeyframeTrack.Enabled = false;
        }

        // Effects, transform and crop listeners are all notified whichever branch ran, so every
        // view bound to the clip re-reads it.
        if (TargetClip != null)
        {
            EnsurePlayheadAtMotionFrame(TargetClip);
            TargetClip.NotifyEffectsChanged();
            TargetClip.NotifyTransformChanged();
            TargetClip.NotifyCropTrackChanged();
            OnPropertyChanged(nameof(FxMotionVisibleProperty));
        }

        MotionLayout();

        (Application.Current?.MainWindow?.DataContext as MainViewModel)?.FlushPendingTransformRefresh();
        // The commit is paired with the snapshot taken at the start of this method.
        CommitSnapshotAfterEdit($"Reset effect: {effect.Name}");
    }

    [RelayCommand]
    public void AddSelectedEffect()
    {
        if (string.IsNullOrWhiteSpace(SelectedEffectNameToAdd))
            return;

        // This is a guarded shortcut into AddEffectByName using the name chosen in the inspector.
        AddEffectByName(SelectedEffectNameToAdd);
    }

    /// <summary>
    /// Appends an effect to a clip and refreshes the effects display.
    /// Effects with the same Name are allowed.
    /// </summary>
    public void AddEffectToClip(TimelineClip clip, ClipEffect effect)
    {
        // A clip with no effect list gets an empty one. This method takes no undo snapshot, so the
        // callers in this class wrap it themselves.
        clip.Effects ??= [];

        effect.IsEnabled = true;
        effect.IsExpanded = false;
        clip.Effects.Add(effect);

        // Order is rewritten from list position so every effect on the clip carries 0..n-1 with no
        // gaps.
        for (int i = 0; i < clip.Effects.Count; i++)
        {
            clip.Effects[i].Order = i;
        }

        UpdateEffectOrderIndices();
        clip.NotifyEffectsChanged();
        RebuildEffectsLists(clip);
        // The new effect becomes the selected video effect here, and AddEffectByName may then
        // override this by selecting it as a motion effect.
        SelectedVideoEffect = effect;
        MotionLayout();
    }

    /// <summary>
    /// This works only for an adjustment clip. The candidates are every non-adjustment track except
    /// the clip's own track, ordered by TrackIndex.
    /// </summary>
    [RelayCommand]
    public void ChooseChildLayers()
    {
        if (TargetClip == null || !TargetClip.IsAdjustmentClip) return;
        var timeline = Timeline;
        if (timeline?.Tracks == null) return;

        var candidates = timeline.Tracks
            .Where(t => !t.IsAdjustmentLayer && t.Id != TargetClip.OwnerTrackId)
            .OrderBy(t => t.TrackIndex)
            .Select(t => (t.Id, t.Name))
            .ToList();

        var dialog = new WelvoVan.Views.ChooseChildLayersDialog(candidates, TargetClip.ChildLayerIds)
        {
            Owner = Application.Current?.MainWindow,
        };

        // Hovering a dialog row highlights its track live. The highlights saved here are restored
        // when the dialog closes, whether it was confirmed or cancelled, and only tracks whose
        // highlight changed are reset.
        var savedHighlight = timeline.Tracks.ToDictionary(t => t.Id, t => t.IsHighlighted);
        void OnRowHoverChanged(Guid trackId, bool isHovered)
        {
            TimelineViewModel? t = timeline;
            if (t == null) return;
            t.SetTrackHighlight(trackId, isHovered);
        }
        dialog.LayerHoverChanged += OnRowHoverChanged;
        dialog.Closed += (_, __) =>
        {
            TimelineViewModel? t = timeline;
            if (t == null) return;
            foreach (var tr in t.Tracks.ToList())
                if (savedHighlight.TryGetValue(tr.Id, out var was) && tr.IsHighlighted != was)
                    t.SetTrackHighlight(tr.Id, was);
        };

        if (dialog.ShowDialog() != true)
            return;

        // Child IDs that the dialog could not offer are kept. For example, existing {A, X} with
        // candidates {A, B} and a choice of {B} gives {B, X}.
        var candidateIds = candidates.Select(c => c.Id).ToHashSet();
        var nonCandidateExisting = TargetClip.ChildLayerIds.Where(id => !candidateIds.Contains(id)).ToList();
        var selected = dialog.SelectedIds.Concat(nonCandidateExisting).Distinct().ToList();

        // Avoid recording a no-op edit when the selection is unchanged.
        if (selected.Count == TargetClip.ChildLayerIds.Count && selected.All(id => TargetClip.ChildLayerIds.Contains(id)))
            return;

        // The undo action is recorded before the list is mutated and receives a copy of the old
        // IDs. It falls back to the timeline's undo service when the inspector has none.
        var undo = UndoRedoService ?? timeline.UndoRedoService;
        undo?.Record(new ModifyClipChildLayersAction(TargetClip, [.. TargetClip.ChildLayerIds], selected, OnAdjustmentBindingsChanged));

        // The existing collection is refilled in place instead of being replaced.
        TargetClip.ChildLayerIds.Clear();
        foreach (var id in selected)
            TargetClip.ChildLayerIds.Add(id);

        TargetClip.NotifyChildLayersChanged();
        timeline.NotifyClipModified();
        MotionLayout();
    }

    /// <summary>
    /// The template supplies only a name, and a fresh catalog instance is added to TargetClip. The
    /// timeline selection is ignored here.
    /// </summary>
    public void AddEffectFromPalette(ClipEffect effectTemplate)
    {
        if (effectTemplate == null || TargetClip == null)
            return;

        RecordSnapshotBeforeEdit();

        // Create a new instance of the effect
        var newEffect = ClipEffectCatalog.CreateEffect(effectTemplate.Name);
        if (newEffect == null)
            return;

        AddEffectToClip(TargetClip, newEffect);
        CommitSnapshotAfterEdit($"Added effect: {effectTemplate.Name}");
    }

    #region Crossfade Properties

    /// <summary>
    /// Crossfade duration in seconds, snapped to half-second steps between 0.5 and 10.
    /// </summary>
    public double CrossfadeDurationSeconds
    {
        get => _crossfadeDurationSeconds;
        set
        {
            // The value is clamped to [0.5, 10] and then rounded to the nearest half. For example,
            // 2.74 becomes 2.5, 0.2 becomes 0.5 and 12 becomes 10. Math.Round rounds ties to even,
            // so 1.25 becomes 1.0. The second rounding strips floating-point noise, and the
            // tolerance check skips notifications when nothing changed.
            var snapped = Math.Round(Math.Clamp(value, 0.5, 10.0) / 0.5) * 0.5;
            snapped = Math.Round(snapped, 3);
            if (Math.Abs(_crossfadeDurationSeconds - snapped) < 0.0001)
                return;
            _crossfadeDurationSeconds = snapped;
            OnPropertyChanged(nameof(CrossfadeDurationSeconds));
            OnPropertyChanged(nameof(CrossfadeDurationDisplay));
        }
    }

    /// <summary>
    /// Display text for the crossfade duration textbox.
    /// </summary>
    public string CrossfadeDurationDisplay => $"{_crossfadeDurationSeconds:F1} {ChatLocalizationService.Strings.UnitSeconds}";

    [RelayCommand]
    public void IncrementCrossfadeDuration()
    {
        // Stepping goes through the setter, so at 10 a further increment is clamped back to 10 and
        // raises no notification.
        CrossfadeDurationSeconds = _crossfadeDurationSeconds + 0.5;
    }

    [RelayCommand]
    public void DecrementCrossfadeDuration()
    {
        CrossfadeDurationSeconds = _crossfadeDurationSeconds - 0.5;
    }

    [RelayCommand]
    public void ResetCrossfadeDuration()
    {
        CrossfadeDurationSeconds = 0.5;
    }

    [RelayCommand]
    public void AddCrossfade()
    {
        // The crossfade uses the current snapped duration with the timeline's default transition
        // kind and easing.
        Timeline.CrossfadeSelectedClips(CrossfadeDurationSeconds);
    }

    [RelayCommand]
    public void OpenAddCrossfadeDialog()
    {
        var selected = Timeline.Tracks
            .SelectMany(t => t.Clips)
            .Where(c => c.IsSelected)
            .Count();
        // A crossfade needs at least two selected clips, otherwise an information dialog is shown
        // and nothing changes.
        if (selected < 2)
        {
            WelvoVan.Views.AppDialog.Show(Application.Current.MainWindow,
                "Add Crossfade",
                "Select two or more clips on the timeline first.",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dlg = new WelvoVan.Views.CrossfadeDialog(CrossfadeDurationSeconds)
        {
            Owner = Application.Current.MainWindow,
        };
        if (dlg.ShowDialog() != true)
            return;
        // The chosen duration is stored through the snapping setter so the inspector keeps it for
        // the next use.
        CrossfadeDurationSeconds = dlg.DurationSeconds;
        Timeline.CrossfadeSelectedClips(dlg.DurationSeconds);
    }

    /// <summary>Transition type choices.</summary>
    public ObservableCollection<string> TransitionKindOptions => _transitionKindOptions;
    /// <summary>Transition easing choices.</summary>
    public ObservableCollection<string> TransitionEasingOptions => _transitionEasingOptions;

    [RelayCommand]
    public void AddTransitionCrossfade()
    {
        // This is like AddCrossfade but also passes the kind and easing selected in the inspector.
        Timeline.CrossfadeSelectedClips(CrossfadeDurationSeconds, SelectedTransitionKind, SelectedTransitionEasing);
    }

    [RelayCommand]
    public void AddTransitionFadeIn()
    {
        ApplyEdgeTransition(fadeIn: true);
    }

    [RelayCommand]
    public void AddTransitionFadeOut()
    {
        ApplyEdgeTransition(fadeIn: false);
    }

    /// <summary>
    /// Edge fades apply to each selected clip. The duration is clamped between MinScaleValue and 10
    /// seconds. SmartReframe always uses its own easing, CameraMove uses the selected easing, and
    /// any other kind uses the default camera easing.
    /// </summary>
    private void ApplyEdgeTransition(bool fadeIn)
    {
        var selection = Timeline.Tracks
            .SelectMany(t => t.Clips)
            .Where(c => c.IsSelected)
            .ToList();
        if (selection.Count == 0)
            return;

        var duration = Math.Clamp(CrossfadeDurationSeconds, MinScaleValue, 10.0);
        var transitionKind = SelectedTransitionKind;
        var stillMode = string.Equals(transitionKind, StillCatalog.CameraMoveKind, StringComparison.OrdinalIgnoreCase)
                     || string.Equals(transitionKind, StillCatalog.SmartReframeKind, StringComparison.OrdinalIgnoreCase);
        var easing = string.Equals(transitionKind, StillCatalog.SmartReframeKind, StringComparison.OrdinalIgnoreCase)
            ? StillCatalog.SmartReframeEasing
            : stillMode ? SelectedTransitionEasing : StillCatalog.DefaultCameraEasing;

        // Each clip is snapshotted before it changes. Before/after pairs become full-state actions
        // grouped in one compound action, so a single undo reverts the fade on all clips.
        var before = selection
            .Select(c => (Clip: c, Snapshot: ClipSnapshot.Capture(c)))
            .ToList();
        foreach (var pair in before)
        {
            var clip = pair.Clip;
            if (fadeIn)
            {
                clip.FadeInDuration = TimeSpan.FromSeconds(duration);
                clip.FadeInTransition = transitionKind;
                clip.FadeInEasing = easing;
            }
            else
            {
                clip.FadeOutDuration = TimeSpan.FromSeconds(duration);
                clip.FadeOutTransition = transitionKind;
                clip.FadeOutEasing = easing;
            }
        }
        var actions = before
            .Select(pair => (IUndoableAction)new ModifyClipFullStateAction(pair.Clip, pair.Snapshot, ClipSnapshot.Capture(pair.Clip)))
            .ToList();
        Timeline.UndoRedoService?.Record(new CompoundAction(actions,
            fadeIn ? ChatLocalizationService.StudioText.AddFadeInCommand : ChatLocalizationService.StudioText.AddFadeOutCommand));
        Timeline.NotifyClipModified();
    }

    /// <summary>
    /// Copies the transition defaults from the settings and re-syncs the crossfade duration.
    /// </summary>
    public void ApplyPreferenceSettings(AppSettings? s)
    {
        // A null settings object leaves everything unchanged.
        if (s == null)
            return;

        DefaultCrossfadeDuration = s.DefaultCrossfadeDuration;
        DefaultFadeInDuration = s.DefaultFadeInDuration;
        DefaultFadeOutDuration = s.DefaultFadeOutDuration;
        DefaultCrossfadeTransition = s.DefaultCrossfadeTransition;
        DefaultFadeInTransition = s.DefaultFadeInTransition;
        DefaultFadeOutTransition = s.DefaultFadeOutTransition;
        DefaultTransitionEasing = s.DefaultTransitionEasing;
        // The duration is reassigned only when it differs from the setting, and it still passes
        // through snapping. For example, a default of 1.3 is stored as 1.5.
        if (Math.Abs(_crossfadeDurationSeconds - s.DefaultCrossfadeDuration) > 0.0001)
            CrossfadeDurationSeconds = s.DefaultCrossfadeDuration;
    }

    #endregion

    #region Switch Tab Methods

    [RelayCommand]
    public void AddTextGraphic()
    {
        // A text clip is added through the timeline, then the Text tab opens.
        Timeline.AddTextClip();
        SelectedTab = InspectorTab.Text;
    }

    [RelayCommand]
    public void AddShapeGraphic()
    {
        Timeline.AddShapeClip();
        SelectedTab = InspectorTab.Shape;
    }

    public void SwitchToEffectsTab()
    {
        SelectedTab = InspectorTab.Effects;
    }

    /// <summary>
    /// This opens the same Effects tab as SwitchToEffectsTab.
    /// </summary>
    public void SwitchToMotionEffectsTab()
    {
        SelectedTab = InspectorTab.Effects;
    }

    public void SwitchToAudioTab()
    {
        SelectedTab = InspectorTab.Audio;
    }

    public void SwitchToColorTab()
    {
        SelectedTab = InspectorTab.Color;
    }

    /// <summary>
    /// Focus the graphics tab that matches the selected clip type (Shape clips → Shape,
    /// all others → Text).
    /// </summary>
    public void SwitchToGraphicsTab()
    {
        // With no target clip the null check yields false, so the Text tab is chosen.
        if (TargetClip?.IsShapeGraphic ?? false)
            SwitchToShapeTab();
        else
            SwitchToTextTab();
    }

    public void SwitchToTextTab()
    {
        SelectedTab = InspectorTab.Text;
    }

    public void SwitchToShapeTab()
    {
        SelectedTab = InspectorTab.Shape;
    }

    #endregion
}
