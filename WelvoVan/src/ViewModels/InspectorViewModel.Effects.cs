/*
 * Manages a timeline clip's effect stack from the inspector: saving and applying named effect
 * packages, reordering, resetting and clearing effects, and running color-sampling sessions. Many
 * mutating commands bracket their change with RecordSnapshotBeforeEdit and
 * CommitSnapshotAfterEdit, then call NotifyEffectsChanged and _requestPreviewUpdate so the undo
 * history and preview follow. HookEffectEvents subscribes the handlers that copy edited effect
 * parameters onto the clip's own transform, crop and 3D properties and the matching inspector
 * properties, guarded by _isLoadingFromModel. Each effect's Order is renumbered to its position in
 * TargetClip.Effects after each reorder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Views;

namespace WelvoVan.ViewModels
{
    public partial class InspectorViewModel
    {
        /// <summary>
        /// Saves the non-transformation effects of the target clip as a named package through
        /// _presetService.
        /// </summary>
        [RelayCommand]
        public void SaveEffectsPackage()
        {
            // Without a target clip there is nothing to save, so an information dialog is shown
            // and the method stops.
            if (TargetClip == null)
            {
                Views.AppDialog.Show(q.ahb.wiy(), q.ahb.wiz(), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Transformation effects are left out, so a package holds only the other effects; if
            // that leaves none, the user is told and nothing is saved.
            var effects = ActiveVideoEffects
                .Where(e => !e.IsTransformation)
                .ToList();
            if (effects.Count == 0)
            {
                Views.AppDialog.Show(q.ahb.wja(), q.ahb.wiz(), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The suggested name is a fixed prefix followed by one more than the current package
            // count, so with two packages saved the suggestion ends in 3.
            var defaultName = $"{q.ahb.wjb()}{EffectsPackages.Count + 1}";
            var name = AskForPresetName(defaultName);
            // A blank or cancelled name (null or whitespace) aborts the save.
            if (string.IsNullOrWhiteSpace(name)) return;

            var trimmedName = name.Trim();
            // The package stores the result of Clone() for each effect rather than the clip's live
            // effect objects, and is stamped with the current UTC time.
            var package = new EffectsPackage
            {
                Name = trimmedName,
                CreatedUtc = DateTime.UtcNow,
                Effects = effects.Select(e => e.Clone()).ToList()
            };

            // After saving, SelectedEffectsSubTabIndex is switched to 1 so the inspector moves to
            // that sub-tab.
            _presetService.SavePackage(package);
            SelectedEffectsSubTabIndex = 1;
        }

        /// <summary>
        /// Appends a package's effects to the target clip as one undoable step; a null or empty
        /// package is ignored without a message, while a missing clip shows a dialog.
        /// </summary>
        [RelayCommand]
        public void ApplyEffectsPackage(EffectsPackage? package)
        {
            if (package == null || package.Effects.Count == 0) return;

            var clip = TargetClip;
            if (clip == null)
            {
                Views.AppDialog.Show(q.ahb.wjc(), q.ahb.wjd(), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The before-state is captured ahead of any change; RecordSnapshotForClip captures the
            // after-state itself once the effects are added.
            var before = ClipSnapshot.Capture(clip);
            // A clip with no effect collection gets an empty one so the appended effects have
            // somewhere to go.
            clip.Effects ??= new System.Collections.ObjectModel.ObservableCollection<ClipEffect>();
            foreach (var preset in package.Effects)
            {
                // The clip receives the result of Clone() rather than the package's own effect
                // objects. Order is set to the current count, so on a clip holding three effects
                // the first appended one gets Order 3 and the next 4, placing them after the
                // existing stack.
                var effect = preset.Clone();
                effect.Order = clip.Effects.Count;
                clip.Effects.Add(effect);
            }

            clip.NotifyEffectsChanged();
            // The undo description joins two fixed strings around the package name.
            RecordSnapshotForClip(clip, before, q.ahb.wje() + package.Name + q.ahb.vwo());
            _requestPreviewUpdate();
        }

        /// <summary>
        /// Renames a package by looking it up under its current name and passing the trimmed new
        /// name; a blank or cancelled entry leaves it unchanged.
        /// </summary>
        [RelayCommand]
        public void RenameEffectsPackage(EffectsPackage? package)
        {
            if (package == null) return;
            var name = AskForPresetName(package.Name, isRename: true);
            if (string.IsNullOrWhiteSpace(name)) return;

            _presetService.RenamePackage(package.Name, name.Trim());
        }

        [RelayCommand]
        public void DeleteEffectsPackage(EffectsPackage? package)
        {
            if (package == null) return;
            // Packages are removed by name, so the service is given package.Name rather than the
            // object.
            _presetService.DeletePackage(package.Name);
        }

        /// <summary>
        /// Records one undo action holding the given before-snapshot and a snapshot taken now, plus
        /// a callback that calls NotifyClipModified on the timeline view model. With no timeline
        /// view model or undo service nothing is recorded.
        /// </summary>
        private void RecordSnapshotForClip(TimelineClip clip, ClipSnapshot before, string description)
        {
            _timelineViewModel?.UndoRedoService?.Record(new ModifyClipFullStateAction(
                clip,
                before,
                ClipSnapshot.Capture(clip),
                () => _timelineViewModel.NotifyClipModified(),
                description));
        }

        /// <summary>
        /// Subscribes the two change handlers to every effect on the clip and to each effect's
        /// parameters. Removing before adding keeps a handler from being attached twice when the
        /// same clip is hooked again, so each edit is handled once.
        /// </summary>
        private void HookEffectEvents(TimelineClip clip)
        {
            if (clip.Effects == null) return;
            foreach (var effect in clip.Effects)
            {
                effect.PropertyChanged -= OnClipEffectPropertyChanged;
                effect.PropertyChanged += OnClipEffectPropertyChanged;

                foreach (var param in effect.Parameters)
                {
                    param.PropertyChanged -= OnEffectParameterPropertyChanged;
                    param.PropertyChanged += OnEffectParameterPropertyChanged;
                }
            }
        }

        /// <summary>
        /// Detaches what HookEffectEvents attached; a null clip or a clip without an effect list is
        /// ignored.
        /// </summary>
        private void UnhookEffectEvents(TimelineClip clip)
        {
            if (clip?.Effects == null) return;
            foreach (var effect in clip.Effects)
            {
                effect.PropertyChanged -= OnClipEffectPropertyChanged;
                foreach (var param in effect.Parameters)
                {
                    param.PropertyChanged -= OnEffectParameterPropertyChanged;
                }
            }
        }

        /// <summary>
        /// Reacts to three effect-level property names. The first and third are bracketed by undo
        /// snapshots, so changing them becomes an undo step; the second only refreshes the clip and
        /// preview and records no undo entry.
        /// </summary>
        private void OnClipEffectPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == q.ahb.teq())
            {
                RecordSnapshotBeforeEdit();

                TargetClip?.NotifyEffectsChanged();
                _requestPreviewUpdate();
                
                CommitSnapshotAfterEdit(q.ahb.wjf());
                return;
            }
            if (e.PropertyName == q.ahb.wjg())
            {
                TargetClip?.NotifyEffectsChanged();
                _requestPreviewUpdate();
                return;
            }
            // Besides the undo bracket, this property also refreshes the preview's masks through
            // the main window's MainViewModel; the refresh is skipped if any link of that chain is
            // null.
            if (e.PropertyName == q.ahb.tfm())
            {
                RecordSnapshotBeforeEdit();
                TargetClip?.NotifyEffectsChanged();
                _requestPreviewUpdate();
                (System.Windows.Application.Current?.MainWindow?.DataContext as MainViewModel)?.Preview?.RefreshMasks();
                CommitSnapshotAfterEdit(q.ahb.wjh());
            }
        }

        /// <summary>
        /// Moves the playhead to the frame where the clip's enabled motion effect is edited:
        /// the end of its timing, or the clip start (or shortly after it) for certain motion styles.
        /// </summary>
        public void EnsurePlayheadAtMotionFrame(TimelineClip clip, string? parameterName = null)
        {
            // Needs both a clip and the timeline view model, and acts only on the first effect
            // that is both enabled and a motion effect.
            if (clip == null || _timelineViewModel == null) return;

            var effect = clip.Effects?.FirstOrDefault(e => e.IsEnabled && e.IsMotionEffect);
            if (effect == null) return;

            // The parameter read here, defaulting to 100, is a percentage of the clip's duration
            // clamped to 1%–100%. On a 4 s clip a value of 50 gives 2 s of motion, so endTime is
            // StartTime + 2 s; 0 is raised to 1% (0.04 s) and 150 is capped at 100%.
            var timePercent = Math.Clamp(effect.GetParamValue(q.ahb.wji(), 100.0) / 100.0, 0.01, 1.0);
            var motionDurationSeconds = clip.Duration.TotalSeconds * timePercent;
            // When the motion fills the whole clip, endTime is pulled back from EndTime by
            // settleInset: 0.015 s, or a quarter of the duration for clips under 0.06 s, so a 0.04
            // s clip steps back 0.01 s.
            var settleInset = Math.Min(0.015, clip.Duration.TotalSeconds * 0.25);
            var endTime = motionDurationSeconds >= clip.Duration.TotalSeconds
                ? clip.EndTime - TimeSpan.FromSeconds(settleInset)
                : clip.StartTime + TimeSpan.FromSeconds(motionDurationSeconds);

            TimeSpan targetTime;
            // Editing that percentage parameter itself always targets endTime; otherwise the
            // effect's name picks the frame.
            if (string.Equals(parameterName, q.ahb.wji(), StringComparison.OrdinalIgnoreCase))
            {
                targetTime = endTime;
            }
            else if (string.Equals(effect.Name, q.ahb.uhr(), StringComparison.OrdinalIgnoreCase))
            {
                // One named style is edited at the clip's first frame.
                targetTime = clip.StartTime;
            }
            else if (string.Equals(effect.Name, q.ahb.vyp(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(effect.Name, q.ahb.vxq(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(effect.Name, q.ahb.vyq(), StringComparison.OrdinalIgnoreCase))
            {
                // Three other named styles target a moment just after the start: 0.2 s in, or a
                // quarter of the duration when the clip is shorter than 0.8 s, so a 0.4 s clip
                // targets StartTime + 0.1 s.
                targetTime = clip.StartTime + TimeSpan.FromSeconds(Math.Min(0.2, clip.Duration.TotalSeconds * 0.25));
            }
            else
            {
                targetTime = endTime;
            }

            // The target is clamped inside the clip, and the playhead is only moved when it is
            // more than 2 ms away, so repeated calls for the same frame do not seek again.
            targetTime = clip.ClampInsideClip(targetTime);
            if (Math.Abs((_timelineViewModel.PlayheadPosition - targetTime).TotalMilliseconds) > 2)
            {
                _timelineViewModel.SetPlayhead(targetTime, true);
            }
        }

        private void OnEffectParameterPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // _isLoadingFromModel is set while this handler writes back to the clip and inspector. Returning here
            // stops those writes from re-entering the handler and looping.
            if (_isLoadingFromModel) return;

            // Runs for three parameter property names; any other property change is ignored.
            // OnSliderDragStart is called first on every such change.
            if (e.PropertyName == q.ahb.tdy() || e.PropertyName == q.ahb.teg() || e.PropertyName == q.ahb.wjj())
            {
                OnSliderDragStart();
                var paramChanged = sender as EffectParameter;
                // Changing the duration-percentage parameter moves the playhead to the frame where
                // its result shows, via EnsurePlayheadAtMotionFrame.
                if (TargetClip != null && string.Equals(paramChanged?.Name, q.ahb.wji(), StringComparison.OrdinalIgnoreCase))
                {
                    EnsurePlayheadAtMotionFrame(TargetClip, paramChanged?.Name);
                }
                if (TargetClip != null && paramChanged != null)
                {
                    // The owning effect is found by searching the target clip's effects for one
                    // whose parameter list contains this parameter; if none does, only the final
                    // notify and preview update run.
                    var effect = TargetClip.Effects?.FirstOrDefault(en => en.Parameters.Contains(paramChanged));

                    // Editing a parameter of a disabled effect turns the effect on. For a
                    // transformation effect the clip's transform bypass is also cleared and a
                    // property change is raised on the clip.
                    if (effect != null && !effect.IsEnabled)
                    {
                        effect.IsEnabled = true;
                        if (TimelineClip.IsTransformationEffect(effect))
                        {
                            TargetClip.IsTransformBypassed = false;
                            TargetClip.RaisePropertyChanged(q.ahb.vzw());
                        }
                    }

                    if (effect != null)
                    {
                        if (effect.IsTransformation || TimelineClip.IsTransformationEffect(effect))
                        {
                            // Only the first transformation effect in stack order drives the
                            // clip's own transform properties; later ones (index above 0) are
                            // cascaded. A cascaded effect updates the inspector fields only while
                            // it is the selected effect and never writes to the clip: with two
                            // transform effects, editing the selected second one changes the
                            // inspector's fields but not the clip's.
                            var transformEffects = TargetClip.Effects?
                                .Where(ef => ef.IsTransformation || TimelineClip.IsTransformationEffect(ef))
                                .ToList() ?? new List<ClipEffect>();
                            var isCascadedTransform = transformEffects.IndexOf(effect) > 0;
                            // The flag is held for the writes below so the inspector setters and
                            // clip updates don't run this handler again; finally clears it even if
                            // a setter throws.
                            _isLoadingFromModel = true;
                            try
                            {
                                // Each branch matches the parameter name case-insensitively. Scale
                                // values are stored as percentages and divided by 100 (150 becomes
                                // 1.5), and the uniform-scale flag is true for values of 0.5 or
                                // more.
                                if (string.Equals(paramChanged!.Name, q.ahb.vwc(), StringComparison.OrdinalIgnoreCase)) { if (!isCascadedTransform) TargetClip.PositionX = paramChanged!.Value; if (SelectedVideoEffect == effect || !isCascadedTransform) PositionX = paramChanged!.Value; }
                                else if (string.Equals(paramChanged!.Name, q.ahb.vwd(), StringComparison.OrdinalIgnoreCase)) { if (!isCascadedTransform) TargetClip.PositionY = paramChanged!.Value; if (SelectedVideoEffect == effect || !isCascadedTransform) PositionY = paramChanged!.Value; }
                                else if (string.Equals(paramChanged!.Name, q.ahb.tgr(), StringComparison.OrdinalIgnoreCase)) { var s = paramChanged!.Value / 100.0; if (!isCascadedTransform) TargetClip.Scale = s; if (SelectedVideoEffect == effect || !isCascadedTransform) Scale = s; }
                                else if (string.Equals(paramChanged!.Name, q.ahb.vwf(), StringComparison.OrdinalIgnoreCase)) { var s = paramChanged!.Value / 100.0; if (!isCascadedTransform) TargetClip.ScaleX = s; if (SelectedVideoEffect == effect || !isCascadedTransform) ScaleX = s; }
                                else if (string.Equals(paramChanged!.Name, q.ahb.vwg(), StringComparison.OrdinalIgnoreCase)) { var s = paramChanged!.Value / 100.0; if (!isCascadedTransform) TargetClip.ScaleY = s; if (SelectedVideoEffect == effect || !isCascadedTransform) ScaleY = s; }
                                else if (string.Equals(paramChanged!.Name, q.ahb.vwe(), StringComparison.OrdinalIgnoreCase)) { var u = paramChanged!.Value >= 0.5; if (!isCascadedTransform) TargetClip.IsUniformScale = u; if (SelectedVideoEffect == effect || !isCascadedTransform) IsUniformScale = u; }
                                else if (string.Equals(paramChanged!.Name, q.ahb.tgf(), StringComparison.OrdinalIgnoreCase)) { if (!isCascadedTransform) TargetClip.Rotation = paramChanged!.Value; if (SelectedVideoEffect == effect || !isCascadedTransform) Rotation = paramChanged!.Value; }
                                else if (string.Equals(paramChanged!.Name, q.ahb.vwh(), StringComparison.OrdinalIgnoreCase)) { if (!isCascadedTransform) TargetClip.CenterPointX = paramChanged!.Value; if (SelectedVideoEffect == effect || !isCascadedTransform) CenterPointX = paramChanged!.Value; }
                                else if (string.Equals(paramChanged!.Name, q.ahb.vwi(), StringComparison.OrdinalIgnoreCase)) { if (!isCascadedTransform) TargetClip.CenterPointY = paramChanged!.Value; if (SelectedVideoEffect == effect || !isCascadedTransform) CenterPointY = paramChanged!.Value; }
                            }
                            finally
                            {
                                _isLoadingFromModel = false;
                            }
                            // Cascaded transforms leave the clip's transform untouched, so only
                            // the first one raises NotifyTransformChanged; every transform edit
                            // still notifies the effect list.
                            if (!isCascadedTransform) TargetClip.NotifyTransformChanged();
                            TargetClip.NotifyEffectsChanged();
                        }
                        else if (effect.IsCropEffect
                                 || string.Equals(effect.Name, q.ahb.vwr(), StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(effect.Name, q.ahb.vzv(), StringComparison.OrdinalIgnoreCase))
                        {
                            // Crop-type effects, plus two further effects recognised by name, copy
                            // the edited value onto the clip and the inspector with no cascade
                            // check. The top and bottom sides each accept two parameter names.
                            _isLoadingFromModel = true;
                            try
                            {
                                // Only the changed crop value is written, to both the clip and the
                                // inspector property; the clip's other crop values stay.
                                if (string.Equals(paramChanged!.Name, q.ahb.wgd(), StringComparison.OrdinalIgnoreCase)) { TargetClip.CropLeft = paramChanged!.Value; CropLeft = paramChanged!.Value; }
                                else if (string.Equals(paramChanged!.Name, q.ahb.wge(), StringComparison.OrdinalIgnoreCase)) { TargetClip.CropRight = paramChanged!.Value; CropRight = paramChanged!.Value; }
                                else if (string.Equals(paramChanged!.Name, q.ahb.wgf(), StringComparison.OrdinalIgnoreCase)
                                         || string.Equals(paramChanged!.Name, q.ahb.wjk(), StringComparison.OrdinalIgnoreCase)) { TargetClip.CropTop = paramChanged!.Value; CropTop = paramChanged!.Value; }
                                else if (string.Equals(paramChanged!.Name, q.ahb.wgg(), StringComparison.OrdinalIgnoreCase)
                                         || string.Equals(paramChanged!.Name, q.ahb.wjl(), StringComparison.OrdinalIgnoreCase)) { TargetClip.CropBottom = paramChanged!.Value; CropBottom = paramChanged!.Value; }
                                else if (string.Equals(paramChanged!.Name, q.ahb.wgh(), StringComparison.OrdinalIgnoreCase)) { TargetClip.CropCornerRadius = paramChanged!.Value; CropCornerRadius = paramChanged!.Value; }
                                else if (string.Equals(paramChanged!.Name, q.ahb.tgf(), StringComparison.OrdinalIgnoreCase)) { TargetClip.CropRotation = paramChanged!.Value; CropRotation = paramChanged!.Value; }
                                else if (string.Equals(paramChanged!.Name, q.ahb.tgg(), StringComparison.OrdinalIgnoreCase)) { TargetClip.CropFeather = paramChanged!.Value; CropFeather = paramChanged!.Value; }
                            }
                            finally
                            {
                                _isLoadingFromModel = false;
                            }
                            // Crop edits are announced as crop-track, transform and effect-list
                            // changes before a preview update is requested.
                            TargetClip.NotifyCropTrackChanged();
                            TargetClip.NotifyTransformChanged();
                            TargetClip.NotifyEffectsChanged();
                            _requestPreviewUpdate();
                        }
                        else if (effect.Is3DTransform
                                 || string.Equals(effect.Name, q.ahb.vzu(), StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(effect.Name, q.ahb.vwu(), StringComparison.OrdinalIgnoreCase))
                        {
                            // 3D transform effects, or two further effects matched by name, write
                            // rotation on each axis and Z position onto both the clip and the
                            // inspector; unmatched parameter names write nothing.
                            _isLoadingFromModel = true;
                            try
                            {
                                if (string.Equals(paramChanged!.Name, q.ahb.wgj(), StringComparison.OrdinalIgnoreCase))
                                {
                                    TargetClip.RotationY = paramChanged!.Value;
                                    RotationY = paramChanged!.Value;
                                }
                                else if (string.Equals(paramChanged!.Name, q.ahb.wgk(), StringComparison.OrdinalIgnoreCase))
                                {
                                    TargetClip.RotationX = paramChanged!.Value;
                                    RotationX = paramChanged!.Value;
                                }
                                else if (string.Equals(paramChanged!.Name, q.ahb.wgl(), StringComparison.OrdinalIgnoreCase))
                                {
                                    TargetClip.RotationZ = paramChanged!.Value;
                                    RotationZ = paramChanged!.Value;
                                }
                                else if (string.Equals(paramChanged!.Name, q.ahb.wgi(), StringComparison.OrdinalIgnoreCase))
                                {
                                    TargetClip.PositionZ = paramChanged!.Value;
                                    PositionZ = paramChanged!.Value;
                                }
                            }
                            finally
                            {
                                _isLoadingFromModel = false;
                            }
                            // Only the 3D track and transform notifications are raised here; the
                            // effect-list notify and preview update follow after the branches.
                            TargetClip.NotifySpace3DTrackChanged();
                            TargetClip.NotifyTransformChanged();
                        }
                    }

                    // One named effect records a deform keyframe when either auto-key flag is on
                    // or the clip's deform track is enabled and already has keyframes.
                    if (effect != null && string.Equals(effect.Name, q.ahb.vvs(), StringComparison.OrdinalIgnoreCase))
                    {
                        var hasDeformKeys = TargetClip.DeformTrack is { HasKeyframes: true, Enabled: true };
                        if (IsAutoKeyEnabled || IsDeformAutoKeyEnabled || hasDeformKeys)
                        {
                            RecordDeformKeyframeFromEdit();
                        }
                    }
                    else if (effect != null)
                    {
                        // Other effects keyframe only when animated or auto-keying. Mask effects
                        // record keys only for parameters that are already animated, at the
                        // effect's EditTime; any other effect is marked animated first and then
                        // records a keyframe through RecordEffectKeyframeFromEdit.
                        if (effect.IsAnimated || effect.IsAutoKeyEnabled || IsAutoKeyEnabled)
                        {
                            if (effect.IsMask)
                            {
                                if (effect.HasAnyAnimatedParam())
                                {
                                    effect.RecordKeyframeForAnimatedParameters(effect.EditTime);
                                }
                            }
                            else
                            {
                                if (!effect.IsAnimated) effect.IsAnimated = true;
                                RecordEffectKeyframeFromEdit(effect);
                            }
                        }
                    }
                }
                
                // These run for every matching property change, including when no clip or owning
                // effect was found.
                TargetClip?.NotifyEffectsChanged();
                _requestPreviewUpdate();
            }
        }

        /// <summary>
        /// Moves an effect one place earlier in the clip's stack as one undo step. An effect at
        /// index 0 or not in the list (index -1) is left alone, and no snapshot is taken.
        /// </summary>
        [RelayCommand]
        public void MoveEffectUp(ClipEffect? effect)
        {
            if (effect == null || TargetClip?.Effects == null) return;
            int index = TargetClip.Effects.IndexOf(effect);
            if (index > 0)
            {
                RecordSnapshotBeforeEdit();
                TargetClip.Effects.Move(index, index - 1);
                // Order values are renumbered to match the new positions, then the inspector's
                // effect lists are rebuilt from the clip.
                UpdateEffectOrderIndices();
                RebuildEffectsLists(TargetClip);
                TargetClip.NotifyEffectsChanged();
                
                _requestPreviewUpdate();
                CommitSnapshotAfterEdit(q.ahb.vgi() + effect.Name + q.ahb.wjm());
            }
        }

        /// <summary>
        /// Mirror of MoveEffectUp: the last effect, or one not in the list, stays where it is.
        /// </summary>
        [RelayCommand]
        public void MoveEffectDown(ClipEffect? effect)
        {
            if (effect == null || TargetClip?.Effects == null) return;
            int index = TargetClip.Effects.IndexOf(effect);
            if (index >= 0 && index < TargetClip.Effects.Count - 1)
            {
                RecordSnapshotBeforeEdit();
                TargetClip.Effects.Move(index, index + 1);
                UpdateEffectOrderIndices();
                RebuildEffectsLists(TargetClip);
                TargetClip.NotifyEffectsChanged();
                
                _requestPreviewUpdate();
                CommitSnapshotAfterEdit(q.ahb.vgi() + effect.Name + q.ahb.wjn());
            }
        }

        /// <summary>
        /// Moves source to target's position without recording an undo step. The clip's stack moves
        /// only when both effects are in it at different positions; ActiveVideoEffects and
        /// ActiveMotionEffects are each moved on their own, and only when both effects are present
        /// in that list.
        /// </summary>
        public void LiveReorderEffect(ClipEffect? source, ClipEffect? target)
        {
            if (TargetClip?.Effects == null || source == target) return;
            int oldIndex = TargetClip.Effects.IndexOf(source);
            int newIndex = TargetClip.Effects.IndexOf(target);

            if (oldIndex >= 0 && newIndex >= 0 && oldIndex != newIndex)
            {
                TargetClip.Effects.Move(oldIndex, newIndex);
                UpdateEffectOrderIndices();
                TargetClip.NotifyEffectsChanged();

                _requestPreviewUpdate();
            }

            int vOld = ActiveVideoEffects.IndexOf(source);
            int vNew = ActiveVideoEffects.IndexOf(target);
            if (vOld >= 0 && vNew >= 0 && vOld != vNew)
            {
                ActiveVideoEffects.Move(vOld, vNew);
            }

            int mOld = ActiveMotionEffects.IndexOf(source);
            int mNew = ActiveMotionEffects.IndexOf(target);
            if (mOld >= 0 && mNew >= 0 && mOld != mNew)
            {
                ActiveMotionEffects.Move(mOld, mNew);
            }
        }

        /// <summary>
        /// Moves source to target's index in the clip stack. A snapshot is taken only when a move
        /// happens, while renumbering, notification and the commit run whenever the clip has an
        /// effect list; a null source uses a fixed fallback name in the undo description.
        /// </summary>
        public void ReorderEffect(ClipEffect? source, ClipEffect? target)
        {
            if (TargetClip?.Effects == null) return;
            int oldIndex = TargetClip.Effects.IndexOf(source);
            int newIndex = TargetClip.Effects.IndexOf(target);

            if (oldIndex >= 0 && newIndex >= 0 && oldIndex != newIndex)
            {
                RecordSnapshotBeforeEdit();
                TargetClip.Effects.Move(oldIndex, newIndex);
            }

            UpdateEffectOrderIndices();
            TargetClip.NotifyEffectsChanged();
            
            _requestPreviewUpdate();
            CommitSnapshotAfterEdit(q.ahb.unk() + (source?.Name ?? q.ahb.wjo()));
        }

        /// <summary>
        /// Starts a color pick for an effect's key color over the generic sampling session; the
        /// chosen effect stays in ActiveEyedropperEffect until the pick or cancel callback runs.
        /// </summary>
        [RelayCommand]
        public void StartEyedropper(ClipEffect? effect)
        {
            if (effect == null) return;
            ActiveEyedropperEffect = effect;
            StartGenericEyedropper(
                q.ahb.wjp(),
                hex =>
                {
                    // The picked hex is written to the effect captured by this lambda, bracketed
                    // by snapshots so it is one undo step.
                    RecordSnapshotBeforeEdit();
                    effect.KeyColorHex = hex;

                    TargetClip?.NotifyEffectsChanged();
                    _requestPreviewUpdate();
                    CommitSnapshotAfterEdit(q.ahb.unw() + hex);
                },
                () =>
                {
                    ActiveEyedropperEffect = null;
                });
        }

        /// <summary>
        /// Writes a sampled color to ActiveEyedropperEffect as one undo step if an effect is
        /// waiting; in every case the eyedropper state is cleared afterwards.
        /// </summary>
        public void ApplySampledColor(string? hex)
        {
            if (ActiveEyedropperEffect != null)
            {
                RecordSnapshotBeforeEdit();
                ActiveEyedropperEffect.KeyColorHex = hex;

                TargetClip?.NotifyEffectsChanged();
                _requestPreviewUpdate();
                CommitSnapshotAfterEdit(q.ahb.unw() + hex);
            }
            IsEyedropperActive = false;
            ActiveEyedropperEffect = null;
        }

        public void CancelEyedropper()
        {
            IsEyedropperActive = false;
            ActiveEyedropperEffect = null;
        }

        /// <summary>
        /// Starts a viewer-sampling session owned by caller-supplied callbacks.
        /// </summary>
        public void StartGenericEyedropper(string? target, Action<string?>? onPicked = null, Action? onCancelled = null)
        {
            // Only one session is kept: starting another while one is active calls the previous
            // session's cancel callback before its callbacks are replaced.
            if (IsGenericEyedropperActive)
            {
                _genericEyedropperCancelled?.Invoke();
            }
            GenericEyedropperTarget = target;
            _genericEyedropperPicked = onPicked;
            _genericEyedropperCancelled = onCancelled;
            IsGenericEyedropperActive = true;
        }

        /// <summary>
        /// Ends the session before doing anything else, reading the callback and target first, so a
        /// callback that starts a new session is not wiped by this cleanup. A supplied pick
        /// callback takes the color and the target name is not used.
        /// </summary>
        public void ApplyGenericSampledColor(string? hex, Action<string?>? richTextApply = null)
        {
            var callback = _genericEyedropperPicked;
            var targetName = GenericEyedropperTarget;
            _genericEyedropperPicked = null;
            _genericEyedropperCancelled = null;
            IsGenericEyedropperActive = false;
            GenericEyedropperTarget = string.Empty;

            if (callback != null)
            {
                callback(hex);
                return;
            }

            // Without a callback, the target name selects which inspector color property receives
            // the hex; two names route to richTextApply, which does nothing when null, and an
            // unknown name changes nothing.
            if (targetName == q.ahb.unm() || targetName == q.ahb.unl())
            {
                richTextApply?.Invoke(hex);
            }
            else if (targetName == q.ahb.unn())
            {
                OutlineColorHex = hex;
            }
            else if (targetName == q.ahb.uno())
            {
                TextOutlineColorHex = hex;
            }
            else if (targetName == q.ahb.unq() || targetName == q.ahb.unr())
            {
                BackgroundColorHex = hex;
            }
            else if (targetName == q.ahb.uns())
            {
                ShapeFillColorHex = hex;
            }
            else if (targetName == q.ahb.unp())
            {
                ShapeStrokeColorHex = hex;
            }
        }

        public void CancelGenericEyedropper()
        {
            // The cancel callback is read and the session cleared before it is invoked, as in
            // ApplyGenericSampledColor.
            var callback = _genericEyedropperCancelled;
            _genericEyedropperPicked = null;
            _genericEyedropperCancelled = null;
            IsGenericEyedropperActive = false;
            GenericEyedropperTarget = string.Empty;

            callback?.Invoke();
        }


        /// <summary>
        /// Sets each effect's Order to its position in the stack (0, 1, 2 and so on) over a list
        /// copy, then lets the clip recompute its pipeline flags and copies the resulting
        /// crop-before-transform flag to the inspector.
        /// </summary>
        private void UpdateEffectOrderIndices()
        {
            if (TargetClip?.Effects == null) return;
            var effects = TargetClip.Effects.ToList();
            for (int i = 0; i < effects.Count; i++)
            {
                effects[i].Order = i;
            }
            TargetClip.UpdatePipelineFlags();
            IsCropBeforeTransform = TargetClip.IsCropBeforeTransform;
        }

        /// <summary>
        /// Resets this effect to its defaults as a single undoable edit.
        /// </summary>
        [RelayCommand]
        public void ResetEffect(ClipEffect? effect)
        {
            // A null effect is ignored; the clip notify and preview update still run when there is
            // no target clip.
            if (effect == null) return;
            RecordSnapshotBeforeEdit();
            effect.ResetToDefaults();
            TargetClip?.NotifyEffectsChanged();
            _requestPreviewUpdate();
            CommitSnapshotAfterEdit(q.ahb.wew() + effect.Name);
        }

        /// <summary>Reset just one parameter.</summary>
        [RelayCommand]
        public void ResetParameter(EffectParameter? parameter)
        {
            if (parameter == null) return;
            RecordSnapshotBeforeEdit();
            parameter.Reset();
            TargetClip?.NotifyEffectsChanged();
            _requestPreviewUpdate();
            // The undo description uses the parameter's DisplayName rather than its Name.
            CommitSnapshotAfterEdit(q.ahb.wew() + parameter.DisplayName);
        }

        /// <summary>
        /// Factory-default every effect on the target clip in one transaction.
        /// </summary>
        [RelayCommand]
        public void ResetAllEffects()
        {
            // An absent or empty stack is a no-op with no undo entry; otherwise one snapshot pair
            // spans every reset.
            if (TargetClip?.Effects == null || TargetClip.Effects.Count == 0) return;
            RecordSnapshotBeforeEdit();
            foreach (var fx in TargetClip.Effects)
            {
                fx.ResetToDefaults();
            }
            TargetClip.NotifyEffectsChanged();
            _requestPreviewUpdate();
            CommitSnapshotAfterEdit(q.ahb.wjq());
        }

        /// <summary>
        /// Remove every attached effect from the target clip and reset its filter and
        /// transformation state. The whole removal is one undo transaction.
        /// </summary>
        [RelayCommand]
        public void ClearAllEffects()
        {
            if (TargetClip?.Effects == null || TargetClip.Effects.Count == 0) return;

            // The snapshot is taken before the list is cleared. Besides removing the effects, the
            // clip's Filter is set to a fixed value, its transformation state and motion preset
            // label are cleared, and the inspector lists are rebuilt.
            RecordSnapshotBeforeEdit();
            TargetClip.Effects.Clear();
            TargetClip.Filter = q.ahb.vex();
            TargetClip.ClearTransformationState();
            TargetClip.RefreshMotionClipName(clearPresetLabel: true);
            TargetClip.NotifyEffectsChanged();
            RebuildEffectsLists(TargetClip);
            _requestPreviewUpdate();
            CommitSnapshotAfterEdit(q.ahb.wjr());
        }
    }
}
