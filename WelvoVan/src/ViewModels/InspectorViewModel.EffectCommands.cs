/*
 * Provides the inspector's commands for a clip's effects: opening the add and settings dialogs,
 * removing an effect and resetting the clip state that depends on it, toggling enabled and
 * expanded flags, starting and reverting stabilisation, and keyframe selection queries. The
 * methods share TargetClip, the timeline's tracks and the _isLoadingFromModel flag, which is
 * raised while inspector fields are written back from the model. Undo is recorded in three ways.
 * OpenEffectSettings compares clip snapshots taken around the modal dialog. RemoveEffect wraps its
 * edits between RecordSnapshotBeforeEdit and CommitSnapshotAfterEdit. RevertStabilizedClip records
 * a compound of a media swap and a full-state change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.UI;
using WelvoVan.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace WelvoVan.ViewModels;

/// <summary>
/// Inspector — view model
/// </summary>
public partial class InspectorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Ouvre la fenêtre "Effects" (Ajouter un effet) depuis le bouton "Effects +" de l'inspector.
    /// </summary>
    [RelayCommand]
    public void OpenAddEffectDialog(object? parameter = null)
    {
        // The Effects tab is selected before the dialog is built, so it stays selected even if
        // creating or showing the dialog fails.
        SelectedTab = InspectorTab.Effects;
        try
        {
            // Each effect name the dialog reports through the callback is passed to
            // AddEffectByName on this view model.
            var dlg = new AddEffectDialog(this, (effectName) => AddEffectByName(effectName))
            {
                Owner = Application.Current?.MainWindow
            };
            // ShowDialog blocks until the window closes. Any exception from building or showing
            // the dialog is only logged, so the command never throws to its caller.
            dlg.ShowDialog();
        }
        catch (Exception ex)
        {
            AppLogger.LogError($"OpenAddEffectDialog: {ex.Message}", "InspectorViewModel", ex);
        }
    }

    /// <summary>
    /// Show the settings dialog for the given effect.
    /// Before opening the dialog, capture a snapshot of the targeted clip.
    /// After the dialog closes, compare the snapshots and record an undo action
    /// when the clip changed.
    /// </summary>
    [RelayCommand]
    public void OpenEffectSettings(ClipEffect? effect)
    {
        // A null effect is a no-op, with no dialog and no undo entry.
        if (effect is null) return;

        try
        {
            // The dialog calls this callback to request a preview refresh, so effect changes can
            // appear while the dialog is still open.
            var dlg = new EffectSettingsDialog(effect, () =>
            {
                _requestPreviewUpdate();
            });

            dlg.Owner = Application.Current.MainWindow;

            // The before-snapshot is taken after the dialog is built but before it is shown. When
            // there is no target clip, no snapshot is taken and no undo entry is recorded.
            var existingSnapshot = TargetClip != null ? ClipSnapshot.Capture(TargetClip) : null;
            dlg.ShowDialog();

            // TargetClip is read again after the dialog closes. If it is null by then, the change
            // is not recorded.
            if (existingSnapshot != null && TargetClip != null)
            {
                var newSnapshot = ClipSnapshot.Capture(TargetClip);
                // Equal snapshots mean the dialog changed nothing, so closing without edits adds
                // no undo entry.
                if (!existingSnapshot.Equals(newSnapshot))
                {
                    // If UndoRedoService is null, nothing is recorded. The null argument means no
                    // callback is attached to the action.
                    UndoRedoService?.Record(new ModifyClipFullStateAction(TargetClip, existingSnapshot, newSnapshot, null, "Effect settings changed"));
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogError($"OpenEffectSettings: {ex.Message}", "InspectorViewModel", ex);
        }
    }

    /// <summary>
    /// Supprime un effet des clips sélectionnés (ou du clip ciblé)
    /// </summary>
    [RelayCommand]
    public void RemoveEffect(ClipEffect? effect)
    {
        // A null effect returns before any snapshot is taken.
        if (effect is null) return;

        // The snapshot must be taken before any clip is changed, so that the commit at the end can
        // build one undo entry from it.
        RecordSnapshotBeforeEdit();

        // The removal applies to every selected clip on every track, not only to the inspected
        // clip.
        var selectedClips = _timelineViewModel.Tracks
            .SelectMany(t => t.Clips)
            .Where(c => c.IsSelected)
            .ToList();

        // The target clip is used only when no clip is selected.
        if (selectedClips.Count == 0 && TargetClip != null)
            selectedClips.Add(TargetClip);
        // This collects a SwapMediaAction for each clip whose stabilised media is switched back,
        // and passes them to the commit at the end.
        var swaps = new List<IUndoableAction>();

        foreach (var clip in selectedClips)
        {
            // A clip without an effects collection is skipped entirely and gets no
            // NotifyEffectsChanged.
            if (clip.Effects == null) continue;

            var effectsToRemove = new List<ClipEffect>();

            // Effects are matched by name, not by instance, ignoring case, and only the first
            // match is taken. For example, a clip holding "Blur" and "blur" loses only the first
            // one on each call.
            var layerEffect = clip.Effects.FirstOrDefault(e => string.Equals(e.Name, effect.Name, StringComparison.OrdinalIgnoreCase));
            // Fallback match: when no effect name matches, the effect's display name (EffectName)
            // is also compared, case-insensitively.
            if (layerEffect == null)
            {
                layerEffect = clip.Effects.FirstOrDefault(e =>
                    string.Equals(e.Name, effect.Name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(e.EffectName, effect.Name, StringComparison.OrdinalIgnoreCase));
            }

            // At most one effect per clip ends up in effectsToRemove.
            if (layerEffect != null)
                effectsToRemove.Add(layerEffect);

            foreach (var eff in effectsToRemove)
            {
                // After the effect is removed from the clip, its parameters are reset and its
                // keyframe track is dropped on that same instance.
                clip.Effects.Remove(eff);

                foreach (var p in eff.Parameters)
                    p.Reset();

                if (eff.KeyframeTrack != null)
                    eff.KeyframeTrack = null;

                // An effect counts as a transformation if either flag is set or if its name
                // matches the localised "Transform" or "Video Transform" string, ignoring case.
                if (TimelineClip.IsTransformationEffect(eff) || eff.IsTransformation
                    || string.Equals(eff.Name, WelvoVan.UI.WpfStringHelper.LoadString("Transform", "Transformation"), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(eff.Name, WelvoVan.UI.WpfStringHelper.LoadString("Video Transform", "Transformation vidéo"), StringComparison.OrdinalIgnoreCase))
                {
                    // The check runs after the removal. For example, if a clip had two
                    // transformation effects and loses one, it keeps its transforms; losing the
                    // last one resets them.
                    var transformationEffects = clip.Effects?.Where(e => e.IsTransformation || TimelineClip.IsTransformationEffect(e)).ToList() ?? new List<ClipEffect>();
                    bool hasTransformation = transformationEffects.Count > 0;

                    if (!hasTransformation)
                    {
                        // Values are reset and the transformation state is cleared before the
                        // motion track is dropped, and both notifications are raised last.
                        clip.ResetTransforms();
                        clip.ClearTransformationState();
                        clip.MotionTrack = null;
                        clip.NotifyMotionTrackChanged();
                        clip.NotifyTransformChanged();
                    }

                    // Inspector fields are updated only when the changed clip is the one being
                    // inspected.
                    if (clip == TargetClip)
                    {
                        if (hasTransformation)
                        {
                            // Another transformation effect remains, so the inspector reloads from
                            // it instead of showing default values.
                            SyncFromActiveTransformation();
                        }
                        else
                        {
                            // While _isLoadingFromModel is set, the inspector property setters below run with that
                            // flag raised, and it is always cleared in the finally block even if a
                            // setter throws.
                            _isLoadingFromModel = true;
                            try
                            {
                                // Defaults are 0 for positions, rotations and the centre point,
                                // and 1.0 for every scale.
                                PositionX = 0; PositionY = 0; Scale = 1.0; ScaleX = 1.0; ScaleY = 1.0; Rotation = 0;
                                RotationX = 0; RotationY = 0; RotationZ = 0; PositionZ = 0; ScaleZ = 1.0;
                                CenterPointX = 0; CenterPointY = 0;
                                IsUniformScale = true;
                                IsFlippedHorizontally = false;
                                IsFlippedVertically = false;
                                IsBasicAnimateChecked = false;
                            }
                            finally
                            {
                                _isLoadingFromModel = false;
                            }

                            // The panel's keyframe selection is cleared because the motion track
                            // it referred to is gone.
                            Transformation?.SelectedTimes.Clear();
                            Transformation?.Refresh();
                        }
                    }

                    // This runs only after this clip has been processed, so the shared effect
                    // instance has already been removed from it.
                    if (_timelineViewModel != null)
                    {
                        // Any other clip that still holds this same effect instance has its transforms,
                        // motion track and transformation state reset here. ToList takes a copy of the
                        // clip list before the loop.
                        foreach (var c in _timelineViewModel.Tracks.SelectMany(t => t.Clips).Where(c => c != clip && c.Effects != null && c.Effects.Contains(eff)).ToList())
                        {
                            c.ResetTransforms();
                            c.MotionTrack = null;
                            c.ClearTransformationState();
                            c.NotifyMotionTrackChanged();
                            c.NotifyTransformChanged();
                        }
                    }
                }

                // A crop effect is identified by its flag or by a name matching the localised crop
                // strings, including the obsolete crop name.
                if (eff.IsCropEffect || string.Equals(eff.Name, WelvoVan.UI.WpfStringHelper.LoadString("Crop & Vignette", "Recadrage"), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(eff.Name, WelvoVan.UI.WpfStringHelper.LoadString("cropTransformObsolete", "Recadrage vidéo (Obsolète)"), StringComparison.OrdinalIgnoreCase))
                {
                    // Crop edges, corner radius and rotation go to 0 and the crop keyframe track
                    // is dropped, whether or not the clip still has other crop effects.
                    clip.CropLeft = 0;
                    clip.CropTop = 0;
                    clip.CropRight = 0;
                    clip.CropBottom = 0;
                    clip.CropCornerRadius = 0;
                    clip.CropRotation = 0;
                    clip.CropTrack = null;
                    clip.NotifyCropTrackChanged();
                    clip.NotifyTransformChanged();

                    if (clip == TargetClip)
                    {
                        _isLoadingFromModel = true;
                        try
                        {
                            // These reset the inspector's crop fields to match the clip values
                            // cleared above, with _isLoadingFromModel raised during the assignments.
                            CropLeft = 0; CropTop = 0; CropRight = 0; CropBottom = 0; CropCornerRadius = 0; CropRotation = 0;
                            IsCropAnimated = false;
                            IsBasicAnimateChecked = false;
                            Is3DAnimateChecked = false;
                            IsAnimateChecked = false;
                        }
                        finally
                        {
                            _isLoadingFromModel = false;
                        }
                        // Crop keys are cleared only after the flag is lowered, so this call runs
                        // outside the model-loading state.
                        ClearCropKeys();
                    }
                }

                // A 3D transform is identified by its flag or by a name matching the localised 3D
                // strings, including the obsolete name.
                if (eff.Is3DTransform || string.Equals(eff.Name, WelvoVan.UI.WpfStringHelper.LoadString("Transformation 3D", "Transformation 3D"), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(eff.Name, WelvoVan.UI.WpfStringHelper.LoadString("3DTransformObsolete", "Transformation 3D (Obsolète)"), StringComparison.OrdinalIgnoreCase))
                {
                    // The clip's scales are reset to 1.0 here, while the inspector fields below
                    // are set to 100 for the same reset.
                    clip.PositionZ = 0;
                    clip.ScaleZ = 1.0;
                    clip.RotationX = 0;
                    clip.RotationY = 0;
                    clip.RotationZ = 0;
                    clip.Space3DTrack = null;
                    clip.Space3DPosX = 0;
                    clip.Space3DPosY = 0;
                    clip.Space3DPosZ = 0;
                    clip.Space3DScale = 1.0;
                    clip.Space3DRotationX = 0;
                    clip.Space3DRotationY = 0;
                    clip.Space3DRotationZ = 0;
                    clip.NotifySpace3DTrackChanged();
                    clip.NotifyTransformChanged();

                    if (clip == TargetClip)
                    {
                        // Reset3D on the transformation panel runs before the loading flag is
                        // raised.
                        Transformation?.Reset3D();
                        _isLoadingFromModel = true;
                        try
                        {
                            RotationX = 0; RotationY = 0; RotationZ = 0;
                            PositionZ = 0; ScaleZ = 100;
                            Space3DPosX = 0; Space3DPosY = 0; Space3DPosZ = 0;
                            Space3DScale = 100;
                            Space3DRotationX = 0; Space3DRotationY = 0; Space3DRotationZ = 0;
                        }
                        finally
                        {
                            _isLoadingFromModel = false;
                        }
                    }
                }

                // For a deform effect, only the deform keyframe track is dropped; no other clip
                // values are changed.
                if (eff.IsDeformEffect || string.Equals(eff.Name, WelvoVan.UI.WpfStringHelper.LoadString("Deform", "Déformation"), StringComparison.OrdinalIgnoreCase))
                {
                    clip.DeformTrack = null;
                    clip.NotifyDeformTrackChanged();

                    if (clip == TargetClip)
                    {
                        ClearDeformKeys();
                    }
                }

                // Media is switched back only for a stabiliser that has been applied and that
                // still knows the path of its original file.
                if (eff.IsStabilizer && eff.IsStabilized && !string.IsNullOrEmpty(eff.OriginalMediaFilePath))
                {
                    // The original item is looked up in the main window's media pool by file path,
                    // ignoring case. If it is not found, the clip keeps the stabilised media.
                    var pool = (System.Windows.Application.Current?.MainWindow?.DataContext as MainViewModel)?.MediaPool;
                    var originalItem = pool?.MediaItems.FirstOrDefault(m =>
                        string.Equals(m.FilePath, eff.OriginalMediaFilePath, StringComparison.OrdinalIgnoreCase));
                    if (originalItem != null)
                    {
                        // The swap is recorded before the assignment, so the current media item is
                        // captured as the old value. Both sides keep the same SourceStartTime.
                        swaps.Add(new SwapMediaAction(_timelineViewModel, clip, clip.MediaItem, clip.SourceStartTime, originalItem, clip.SourceStartTime));
                        clip.MediaItem = originalItem;
                        (System.Windows.Application.Current?.MainWindow?.DataContext as MainViewModel)?.InvalidateEffectiveVideoSource(clip.Id);
                    }
                }

                // If the clip's Filter named the removed effect, it becomes "none".
                if (string.Equals(clip.Filter, eff.Name, StringComparison.OrdinalIgnoreCase))
                    clip.Filter = "none";

                // The clip's name is refreshed after each removal. The argument passed is true.
                clip.RefreshMotionClipName(true);
            }

            // When no effects remain, Filter is set to "none" whatever it held before.
            if (clip.Effects != null && clip.Effects.Count == 0)
                clip.Filter = "none";

            // Every processed clip is notified, even if no effect matched.
            clip.NotifyEffectsChanged();
        }

        // Effect order indices are updated once, after all clips have been processed.
        UpdateEffectOrderIndices();

        // The inspector's effect lists and bindings are rebuilt from the target clip.
        if (TargetClip is not null)
        {
            RebuildEffectsLists(TargetClip);
            TargetClip.NotifyTransformChanged();
            TargetClip.NotifyCropTrackChanged();
            OnPropertyChanged(nameof(ActiveVideoEffects));
        }

        // The preview refresh is requested before the main view model flushes any pending
        // transform refresh.
        _requestPreviewUpdate();
        (System.Windows.Application.Current?.MainWindow?.DataContext as WelvoVan.ViewModels.MainViewModel)?.FlushPendingTransformRefresh();
        // The snapshot taken by RecordSnapshotBeforeEdit at the start is committed here, as one
        // undo entry covering every clip touched, with the media swaps back to an original.
        CommitSnapshotAfterEdit("Remove effect " + effect.Name, captureSnapshotAfter: false, withActions: swaps);
    }


    /// <summary>
    /// Active ou désactive un effet de transformation (IsEnabled)
    /// </summary>
    [RelayCommand]
    public void ToggleEffectActive(ClipEffect? effect)
    {
        if (effect is null) return;

        // The clip state is captured before the filter or the enabled flag changes.
        RecordSnapshotBeforeEdit();

        // The filter is cleared whether this toggle enables or disables the effect.
        if (TargetClip != null && string.Equals(TargetClip.Filter, effect.Name, StringComparison.OrdinalIgnoreCase))
        {
            TargetClip.Filter = "none";
            TargetClip.NotifyEffectsChanged();
        }

        // Notifier le changement avant de basculer
        OnPropertyChanged(nameof(HasActiveItems));

        // The flag is flipped after HasActiveItems is raised, so that notification fires before
        // the change.
        effect.IsEnabled = !effect.IsEnabled;

        // Synchroniser IsTransformBypassed sur le clip pour que le preview
        // applique ou ignore les transformations.
        if (TimelineClip.IsTransformationEffect(effect) || effect.IsTransformation
            || string.Equals(effect.Name, WelvoVan.UI.WpfStringHelper.LoadString("Transform", "Transformation"), StringComparison.OrdinalIgnoreCase)
            || string.Equals(effect.Name, WelvoVan.UI.WpfStringHelper.LoadString("Video Transform", "Transformation vidéo"), StringComparison.OrdinalIgnoreCase))
        {
            if (TargetClip != null)
            {
                // Bypass is the inverse of the enabled flag. For example, disabling a
                // transformation effect sets IsTransformBypassed to true. Only the target clip is
                // updated.
                TargetClip.IsTransformBypassed = !effect.IsEnabled;
                TargetClip.NotifyTransformChanged();
            }
        }
    }

    /// <summary>
    /// Développe / réduit un effet
    /// </summary>
    [RelayCommand]
    public void ToggleEffectExpanded(ClipEffect? effect)
    {
        if (effect is null) return;
        // Only the expanded state of the effect is flipped; no undo entry and no preview refresh
        // follow.
        effect.IsExpanded = !effect.IsExpanded;
    }

    /// <summary>
    /// Lance la stabilisation vidéo pour un effet de stabilisation.
    /// Le Process tourne en arrière-plan, le résultat crée un clip fils.
    /// </summary>
    [RelayCommand]
    public Task StabilizeVideoClipAsync(ClipEffect? effect)
        => effect is { IsStabilizer: false } ? Task.CompletedTask : StabilizeClipAsync(effect);

    /// <summary>
    /// Annule la stabilisation et revient au fichier original.
    /// </summary>
    [RelayCommand]
    public void RevertStabilizedClip(ClipEffect? effect)
    {
        // With no argument, the first stabiliser effect on the target clip is used.
        effect ??= TargetClip?.Effects?.FirstOrDefault(e => e.IsStabilizer);
        if (effect is null || TargetClip is null) return;
        // Without an original path there is nothing to revert to, so the method returns.
        if (string.IsNullOrEmpty(effect.OriginalMediaFilePath)) return;

        var pool = (Application.Current?.MainWindow?.DataContext as MainViewModel)?.MediaPool;
        var originalItem = pool?.MediaItems.FirstOrDefault(m =>
            string.Equals(m.FilePath, effect.OriginalMediaFilePath, StringComparison.OrdinalIgnoreCase));
        // If the original file is not in the media pool, nothing changes and no undo entry is
        // recorded.
        if (originalItem is not null)
        {
            // The old item and the snapshot are captured before any change. The second snapshot is
            // taken after the effect fields are reset, so undo brings back the stabilised state
            // together with the media.
            var oldItem = TargetClip.MediaItem;
            var before = ClipSnapshot.Capture(TargetClip);
            TargetClip.MediaItem = originalItem;
            effect.IsStabilized = false;
            // The status is reset to the localised "not done" text.
            effect.StabilizeStatus = WpfStringHelper.LoadString("stabilizeNotDone", "Pas encore fait");
            effect.OriginalMediaFilePath = null;
            (Application.Current?.MainWindow?.DataContext as MainViewModel)?.InvalidateEffectiveVideoSource(TargetClip.Id);

            // Record the action for undo; the effect's stabilised state comes back with the media
            _timelineViewModel?.RecordCompound(new List<IUndoableAction>
            {
                new SwapMediaAction(
                    _timelineViewModel!,
                    TargetClip,
                    oldItem,
                    TargetClip.SourceStartTime,
                    originalItem,
                    TargetClip.SourceStartTime),
                new ModifyClipFullStateAction(TargetClip, before, ClipSnapshot.Capture(TargetClip), _timelineViewModel!.NotifyClipModified)
            }, "Revert Stabilize");

            // The clip is reported as modified once more, after the undo entry has been recorded.
            _timelineViewModel?.NotifyClipModified();
        }
    }

    // ═════════════════════════════════════════════════
    // Keyframe selection
    // ═════════════════════════════════════════════════

    public event Action? KeyframeSelectionChanged
    {
        // The event's accessors forward to the _keyframeSelectionChanged delegate, which
        // NotifyKeyframeSelectionChanged invokes.
        add { _keyframeSelectionChanged += value; }
        remove { _keyframeSelectionChanged -= value; }
    }
    /// <summary>
    /// With no subscribers, this call does nothing.
    /// </summary>
    public void NotifyKeyframeSelectionChanged() => _keyframeSelectionChanged?.Invoke();

    /// <summary>
    /// Check if any keyframe panel has selected keyframes
    /// </summary>
    public bool HasAnySelectedKeyframes()
    {
        // Returns true at the first panel that has a selection. The order is transformation,
        // camera, 3D space, crop, deform, active video effects, target clip effects, then the
        // selected video effect.
        if (Transformation?.SelectedTimes.Count > 0) return true;
        if (CameraSelectedTimes.Count > 0) return true;
        if (Space3DSelectedTimes.Count > 0) return true;
        if (CropSelectedTimes.Count > 0) return true;
        if (DeformSelectedTimes.Count > 0) return true;
        // The comparison with true turns a null list or a null count into false.
        if (ActiveVideoEffects?.Any(e => e.SelectedTimes?.Count > 0) == true) return true;
        if (TargetClip?.Effects?.Any(e => e.SelectedTimes?.Count > 0) == true) return true;
        if (SelectedVideoEffect?.SelectedTimes?.Count > 0) return true;
        return false;
    }

    /// <summary>
    /// Select all keyframes in the active keyframe panel
    /// </summary>
    public void SelectAllKeyframes()
    {
        // Try each panel in priority order
        if (Transformation?.SelectedTimes.Count > 0 && TargetClip?.MotionTrack?.Keyframes.Count > 0)
        {
            // The first panel that already has a selection is widened to every keyframe time of
            // its track. For example, one selected time on a motion track with keys at 0, 1 and 2
            // becomes all three.
            Transformation.SetSelectedTimes(TargetClip.MotionTrack.Keyframes.Select(k => k.Time).ToList());
            NotifyKeyframeSelectionChanged();
            return;
        }
        if (CameraSelectedTimes.Count > 0 && TargetClip?.CameraTrack?.Keyframes.Count > 0)
        {
            SetCameraSelectedTimes(TargetClip.CameraTrack.Keyframes.Select(k => k.Time).ToList());
            NotifyKeyframeSelectionChanged();
            return;
        }
        if (CropSelectedTimes.Count > 0 && TargetClip?.CropTrack?.Keyframes.Count > 0)
        {
            SetCropSelectedTimes(TargetClip.CropTrack.Keyframes.Select(k => k.Time).ToList());
            NotifyKeyframeSelectionChanged();
            return;
        }
        if (DeformSelectedTimes.Count > 0 && TargetClip?.DeformTrack?.Keyframes.Count > 0)
        {
            SetDeformSelectedTimes(TargetClip.DeformTrack.Keyframes.Select(k => k.Time).ToList());
            NotifyKeyframeSelectionChanged();
            return;
        }
        if (ActiveVideoEffects != null)
        {
            // Only the first active video effect with a selection is considered. If its track has
            // no keyframes, the method falls through to the checks below.
            var effect = ActiveVideoEffects.FirstOrDefault(e => e.SelectedTimes?.Count > 0);
            if (effect?.KeyframeTrack?.Keyframes.Count > 0)
            {
                SetEffectSelectedTimes(effect, effect.KeyframeTrack.Keyframes.Select(k => k.Time).ToList());
                NotifyKeyframeSelectionChanged();
                return;
            }
        }
        // Fallback: try each panel
        if (SelectedTab == InspectorTab.Space3D
            && TargetClip?.CameraTrack?.Keyframes.Count > 0)
        {
            SetCameraSelectedTimes(TargetClip.CameraTrack.Keyframes.Select(k => k.Time).ToList());
            NotifyKeyframeSelectionChanged();
            return;
        }
        // Crop keys are selected only when the crop selection is empty and the crop track has
        // keyframes.
        if (CropSelectedTimes.Count == 0 && TargetClip?.CropTrack?.Keyframes.Count > 0)
        {
            SetCropSelectedTimes(TargetClip.CropTrack.Keyframes.Select(k => k.Time).ToList());
            NotifyKeyframeSelectionChanged();
            return;
        }
        // The motion track is the last resort. If it has no keyframes either, nothing is selected
        // and no notification is raised.
        if (TargetClip?.MotionTrack?.Keyframes.Count > 0)
        {
            Transformation?.SetSelectedTimes(TargetClip.MotionTrack.Keyframes.Select(k => k.Time).ToList());
            NotifyKeyframeSelectionChanged();
        }
    }
}
