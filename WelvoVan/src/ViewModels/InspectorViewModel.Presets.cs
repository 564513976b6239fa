/*
 * Crop, deform and general effect presets for the inspector, plus commands that reset crop values
 * or rewrite crop keyframes. Crop and deform presets are applied to the inspector's target clip,
 * and the resulting values are then copied to every other selected clip on the timeline. General
 * effect presets are applied clip by clip, and missing effects are created from the catalog. Saved
 * effect presets go through the preset service. Crop preset names only go into the local name
 * list. Edits to the target clip are wrapped in undo snapshots, either with a capture/record pair
 * or with a before/commit pair, and preview refreshes are requested after the change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.Media;
using WelvoVan.Views;
using Microsoft.Win32;

namespace WelvoVan.ViewModels;

public partial class InspectorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Sets the easing of every selected crop keyframe. A selected time with no keyframe within
    /// 0.02 seconds is skipped. With no crop track or an empty selection, it returns before any
    /// snapshot is taken, so no undo entry is created.
    /// </summary>
    public void SetCropEasingForSelected(string easing)
    {
        TimelineClip targetClip = TargetClip;
        if (targetClip?.CropTrack == null || CropSelectedTimes.Count == 0)
        {
            return;
        }
        // Snapshot BEFORE the edit so Undo steps the easing back.
        ClipSnapshot beforeSnap = ClipSnapshot.Capture(targetClip);
        foreach (double item in CropSelectedTimes)
        {
            CropKeyframe cropKeyframe = targetClip.CropTrack.KeyframeNear(item, 0.02);
            if (cropKeyframe != null)
            {
                cropKeyframe.Easing = easing;
            }
        }
        // Notify first so listeners see the new easing. Then the undo entry is recorded, and the
        // keyframe times and preview are refreshed from the edited track.
        targetClip.NotifyCropTrackChanged();
        RecordSnapshotForClip(targetClip, beforeSnap, Strings.Inspector_SnapshotEditCropEasing);
        RefreshCropKeyframeTimes();
        _requestPreviewUpdate();
    }

    [RelayCommand]
    public void ClearCropKeys()
    {
        // Wipe the ENTIRE crop animation and collapse everything back to a
        // single static crop shape, like a fresh apply.
        TimelineClip targetClip = TargetClip;
        if (targetClip == null)
        {
            return;
        }
        ClipSnapshot beforeSnap = ClipSnapshot.Capture(targetClip);
        // The keyframes are cleared and the track is disabled before the clip's reference is
        // dropped. Any other holder of the same track object then sees an empty, disabled track.
        if (targetClip.CropTrack != null)
        {
            targetClip.CropTrack.Keyframes.Clear();
            targetClip.CropTrack.Enabled = false;
        }
        targetClip.CropTrack = null;
        // All animate toggles are switched off together, because the clip no longer has a crop
        // track for them to describe.
        IsCropAnimated = false;
        IsBasicAnimateChecked = false;
        Is3DAnimateChecked = false;
        IsAnimateChecked = false;
        targetClip.NotifyCropTrackChanged();
        RecordSnapshotForClip(targetClip, beforeSnap, Strings.Inspector_SnapshotClearCropKeys);
        // The selection is cleared before the times are rebuilt, so no selected time points at a
        // removed keyframe.
        CropSelectedTimes.Clear();
        RefreshCropKeyframeTimes();
        CropEditTime = 0.0;
        // Force a re-apply at time 0.
        OnCropPlayheadPositionChanged(false);
        _requestPreviewUpdate();
    }

    /// <summary>
    /// Each single reset only sets its property. None of these commands takes an undo snapshot or
    /// copies the value to other selected clips.
    /// </summary>
    [RelayCommand]
    public void ResetCropLeft()
    {
        CropLeft = 0.0;
    }

    [RelayCommand]
    public void ResetCropTop()
    {
        CropTop = 0.0;
    }

    [RelayCommand]
    public void ResetCropRight()
    {
        CropRight = 0.0;
    }

    [RelayCommand]
    public void ResetCropBottom()
    {
        CropBottom = 0.0;
    }

    [RelayCommand]
    public void ResetCropCornerRadius()
    {
        CropCornerRadius = 0.0;
    }

    [RelayCommand]
    public void ResetCropRotation()
    {
        CropRotation = 0.0;
    }

    /// <summary>
    /// Zeroes the same six values as the fallback branch of ApplyCropPreset, but without snapshot
    /// or propagation.
    /// </summary>
    [RelayCommand]
    public void ResetAllCrop()
    {
        CropLeft = 0.0;
        CropTop = 0.0;
        CropRight = 0.0;
        CropBottom = 0.0;
        CropCornerRadius = 0.0;
        CropRotation = 0.0;
    }

    public ObservableCollection<string> CropPresetNames
    {
        get
        {
            return _cropPresetNames;
        }
    }

    /// <summary>
    /// Sets the crop edges for a named preset. Any unrecognised name zeroes all six crop values.
    /// The named presets change only the four edges and leave corner radius and rotation as they
    /// are. For example, "Pillarbox 4:3" gives 15 on the left and right and 0 on the top and
    /// bottom.
    /// </summary>
    private void ApplyCropPreset(string name)
    {
		RecordSnapshotBeforeEdit();

        // The flag is set around the property assignments and restored in finally, so it cannot
        // stay set if a setter throws. OnCropParamChanged then runs once, after all values are in
        // place.
        _isLoadingFromModel = true;
        try
        {
            if (name == "Letterbox 2.39:1")
            {
                CropLeft = 12.5;
                CropRight = 12.5;
                CropTop = 0.0;
                CropBottom = 0.0;
            }
            else if (name == "Letterbox 1.85:1")
            {
                CropTop = 10.0;
                CropBottom = 10.0;
                CropLeft = 0.0;
                CropRight = 0.0;
            }
            else if (name == "Pillarbox 4:3")
            {
                CropLeft = 15.0;
                CropRight = 15.0;
                CropTop = 0.0;
                CropBottom = 0.0;
            }
            else if (name == "Vignette")
            {
                CropTop = 13.5;
                CropBottom = 13.5;
                CropLeft = 0.0;
                CropRight = 0.0;
            }
            else if (name == "Cinemascope")
            {
                CropLeft = 28.0;
                CropRight = 28.0;
                CropTop = 0.0;
                CropBottom = 0.0;
            }
            else
            {
                CropLeft = 0.0;
                CropTop = 0.0;
                CropRight = 0.0;
                CropBottom = 0.0;
                CropCornerRadius = 0.0;
                CropRotation = 0.0;
            }
        }
        finally
        {
            _isLoadingFromModel = false;
        }

        OnCropParamChanged();

        // Every other selected clip receives all six current values, including corner radius and
        // rotation. This happens even for presets that did not change those two values. The target
        // clip is skipped because the properties above already hold its values.
        List<TimelineClip> list = this._timelineViewModel?.Tracks.SelectMany((TimelineLayer t) => t.Clips).Where((TimelineClip c) => c.IsSelected).ToList();
        if (list != null)
        {
            foreach (TimelineClip item in list)
            {
                if (item != TargetClip)
                {
                    item.CropLeft = CropLeft;
                    item.CropRight = CropRight;
                    item.CropTop = CropTop;
                    item.CropBottom = CropBottom;
                    item.CropCornerRadius = CropCornerRadius;
                    item.CropRotation = CropRotation;
                    item.NotifyCropTrackChanged();
                }
            }
        }
		// The preset name is appended to the undo label, so each application is listed by name.
		CommitSnapshotAfterEdit(Strings.Inspector_SnapshotApplyCropPreset + name, false);
    }

    [RelayCommand]
    public void SaveCropPreset()
    {
        // The suggested name is the prompt followed by the list count minus 5. For example, seven
        // names give a suffix of 2. Only the trimmed name is added to the list, once, and
        // selected. No crop values are stored by this method.
        string obj = AskForPresetName(string.Concat(Strings.Inspector_SaveCropPresetPrompt, this.CropPresetNames.Count - 5), false);
        if (string.IsNullOrWhiteSpace(obj))
        {
            return;
        }
        string text = obj.Trim();
        if (!this.CropPresetNames.Contains(text))
        {
            this.CropPresetNames.Add(text);
        }
        this.SelectedCropPreset = text;
    }

    public ObservableCollection<string> DeformPresetNames
    {
        get
        {
            return _deformPresetNames;
        }
    }

    /// <summary>
    /// It does nothing without a Deform effect on the target clip; the effect is matched by name,
    /// ignoring case. The four parameters are looked up before any values change, so that their
    /// final values can be copied to other selected clips later.
    /// </summary>
    private void ApplyDeformPreset(string name)
    {
        TimelineClip targetClip = TargetClip;
        ClipEffect clipEffect = ((targetClip != null) ? targetClip.Effects?.FirstOrDefault((ClipEffect e) => string.Equals(e.Name, Strings.Effect_Deform, StringComparison.OrdinalIgnoreCase)) : null);
        if (clipEffect == null)
        {
            return;
        }

    	RecordSnapshotBeforeEdit();
        EffectParameter effectParameter = clipEffect.Parameters.FirstOrDefault((EffectParameter p) => p.Name == Strings.Param_Offset);
        EffectParameter effectParameter2 = clipEffect.Parameters.FirstOrDefault((EffectParameter p) => p.Name == Strings.Param_Amplitude);
        EffectParameter effectParameter3 = clipEffect.Parameters.FirstOrDefault((EffectParameter p) => p.Name == Strings.Param_Wave);
        EffectParameter effectParameter4 = clipEffect.Parameters.FirstOrDefault((EffectParameter p) => p.Name == Strings.Param_Twist);
        // A user preset with the same name takes priority over the built-in names. That path
        // notifies, refreshes and commits, then returns before the copy to other selected clips
        // below.
        if (TryApplyUserDeformPreset(name, clipEffect))
        {
            TargetClip?.NotifyEffectsChanged();
            _requestPreviewUpdate();
        	CommitSnapshotAfterEdit(Strings.Inspector_SnapshotApplyDeformPreset + name, false);
            return;
        }

        if (name == Strings.Inspector_CropPreset_Wave)
        {
            if (effectParameter != null)
            {
                effectParameter.Value = -25.0;
            }

            if (effectParameter2 != null)
            {
                effectParameter2.Value = 50.0;
            }

            if (effectParameter3 != null)
            {
                effectParameter3.Value = 0.0;
            }

            if (effectParameter4 != null)
            {
                effectParameter4.Value = 0.0;
            }
        }
        else if (name == Strings.Inspector_CropPreset_Strong)
        {
            if (effectParameter != null)
            {
                effectParameter.Value = 35.0;
            }

            if (effectParameter2 != null)
            {
                effectParameter2.Value = 60.0;
            }

            if (effectParameter3 != null)
            {
                effectParameter3.Value = 0.0;
            }

            if (effectParameter4 != null)
            {
                effectParameter4.Value = 0.0;
            }
        }
        else if (name == Strings.Inspector_CropPreset_Subtle)
        {
            if (effectParameter != null)
            {
                effectParameter.Value = 0.0;
            }

            if (effectParameter3 != null)
            {
                effectParameter3.Value = 15.0;
            }

            if (effectParameter4 != null)
            {
                effectParameter4.Value = 10.0;
            }
        }
        else
        {
            // For any unknown name, every Deform parameter is reset, not just the four named ones.
            // Only those four are copied to other clips below.
            foreach (EffectParameter kf in clipEffect.Parameters)
            {
                kf.Reset();
            }
        }

        TargetClip?.NotifyEffectsChanged();
        _requestPreviewUpdate();
        // For each other selected clip that also has a Deform effect, each of the four values is
        // copied only when both the source and the destination parameter exist. Clips without a
        // Deform effect are skipped and are not notified.
        List<TimelineClip> list = _timelineViewModel?.Tracks.SelectMany((TimelineLayer t) => t.Clips).Where((TimelineClip c) => c.IsSelected).ToList();
        if (list != null)
        {
            foreach (TimelineClip item in list)
            {
                if (item != TargetClip)
                {
                    ClipEffect clipEffect2 = item.Effects?.FirstOrDefault((ClipEffect e) => string.Equals(e.Name, Strings.Effect_Deform, StringComparison.OrdinalIgnoreCase));
                    if (clipEffect2 != null)
                    {
                        EffectParameter effectParameter5 = clipEffect2.Parameters.FirstOrDefault((EffectParameter p) => p.Name == Strings.Param_Offset);
                        EffectParameter effectParameter6 = clipEffect2.Parameters.FirstOrDefault((EffectParameter p) => p.Name == Strings.Param_Amplitude);
                        EffectParameter effectParameter7 = clipEffect2.Parameters.FirstOrDefault((EffectParameter p) => p.Name == Strings.Param_Wave);
                        EffectParameter effectParameter8 = clipEffect2.Parameters.FirstOrDefault((EffectParameter p) => p.Name == Strings.Param_Twist);
                        if (effectParameter != null && effectParameter5 != null)
                        {
                            effectParameter5.Value = effectParameter.Value;
                        }

                        if (effectParameter2 != null && effectParameter6 != null)
                        {
                            effectParameter6.Value = effectParameter2.Value;
                        }

                        if (effectParameter3 != null && effectParameter7 != null)
                        {
                            effectParameter7.Value = effectParameter3.Value;
                        }

                        if (effectParameter4 != null && effectParameter8 != null)
                        {
                            effectParameter8.Value = effectParameter4.Value;
                        }

                        item.NotifyEffectsChanged();
                    }
                }
            }
        }
        CommitSnapshotAfterEdit(Strings.Inspector_SnapshotApplyDeformPreset + name, false);
    }

    /// <summary>
    /// The first preset in the service's list whose name matches exactly is used, whatever its
    /// EffectName. A missing preset, or one with no stored values, returns false so that the caller
    /// falls back to the built-in names. A match returns true even if none of its keys name a
    /// Deform parameter.
    /// </summary>
    private bool TryApplyUserDeformPreset(string name, ClipEffect deformEffect)
    {
        EffectPreset presetByName = _presetService.EffectPresets.FirstOrDefault((EffectPreset p) => p.Name == name);
        if (presetByName?.ParameterValues == null || presetByName.ParameterValues.Count == 0)
        {
            return false;
        }

        foreach (var kp in presetByName.ParameterValues)
        {
            EffectParameter effectParameter = deformEffect.Parameters.FirstOrDefault(p => p.Name == kp.Key);
            if (effectParameter is not null)
            {
                effectParameter.Value = kp.Value;
            }
        }

        return true;
    }

    [RelayCommand]
    public void SaveDeformPreset()
    {
        // The suggested name uses the list count minus 3 as a suffix. With no target clip or no
        // Deform effect, the preset is saved with empty values. TryApplyUserDeformPreset then
        // treats that name as not being a user preset.
        string text = AskForPresetName(Strings.Inspector_SaveDeformPresetPrompt + (this.DeformPresetNames.Count - 3), false);
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        string text2 = text.Trim();
        EffectPreset effectPreset = new EffectPreset
        {
            Name = text2,
            EffectName = Strings.Effect_Deform,
            CreatedUtc = DateTime.UtcNow,
            IsAnimated = false
        };

        TimelineClip? targetClip = TargetClip;
        ClipEffect? clipEffect = targetClip?.Effects?.FirstOrDefault((ClipEffect e) =>
            string.Equals(e.Name, Strings.Effect_Deform, StringComparison.OrdinalIgnoreCase));

        if (clipEffect?.Parameters != null)
        {
            foreach (EffectParameter parameter in clipEffect.Parameters)
            {
                // The dictionary is keyed by parameter name, so for duplicate names the last
                // parameter's value wins.
                effectPreset.ParameterValues[parameter.Name] = parameter.Value;
            }
        }

        _presetService.SaveEffectPreset(effectPreset);
        // The effect presets are refreshed after saving, and the name is then added to the deform
        // list if it is missing and selected.
        RefreshEffectPresets();
        if (!DeformPresetNames.Contains(text2))
        {
            DeformPresetNames.Add(text2);
        }

        SelectedDeformPreset = text2;
    }

    [RelayCommand]
    public void SaveEffectPreset(ClipEffect eff)
    {
        if (eff == null)
        {
            return;
        }
        // The default name is the effect name, an underscore, and one more than the number of
        // saved presets for that effect. For example, two existing presets for "Glow" suggest
        // "Glow_3".
        string obj = AskForPresetName($"{eff.Name}_" + (EffectPresets.Count((EffectPreset p) => p.EffectName == eff.Name) + 1), false);
        if (string.IsNullOrWhiteSpace(obj))
        {
            return;
        }
        string text = obj.Trim();
        EffectPreset effectPreset = new EffectPreset
        {
            Name = text,
            EffectName = eff.Name,
            CreatedUtc = DateTime.UtcNow,
            IsAnimated = eff.IsAnimated
        };
        if (eff.Parameters != null)
        {
            foreach (EffectParameter parameter in eff.Parameters)
            {
                // Persist ALL parameter values.
                effectPreset.ParameterValues[parameter.Name] = parameter.Value;

                // Color parameters also keep their hex value separately.
                if (parameter.IsColorParameter && !string.IsNullOrEmpty(parameter.ColorHex))
                {
                    effectPreset.ColorParameterValues[parameter.Name] = parameter.ColorHex;
                }
            }
        }

        // Save Chromakey KeyColor if this is a Chromakey effect.
        if (eff.IsChromakey && !string.IsNullOrEmpty(eff.KeyColorHex))
        {
            effectPreset.KeyColorHex = eff.KeyColorHex;
        }

        // Save current keyframes if any.
        if (eff.KeyframeTrack != null)
        {
            // The clone is stored rather than the live track, so the preset is kept apart from the
            // effect's own keyframe object.
            effectPreset.KeyframeTrack = eff.KeyframeTrack.Clone();
        }

        _presetService.SaveEffectPreset(effectPreset);
        if (!eff.EffectPresetNames.Contains(text))
        {
            eff.EffectPresetNames.Add(text);
        }

        eff.SelectedEffectPreset = text;
    }

    [RelayCommand]
    public void SaveEffectAsPreset(ClipEffect? eff)
    {
        if (eff == null)
        {
            return;
        }

        // Transformation effects are recognised by their flag, by the literal name or by the
        // localized section title. They are saved through the transformation's own preset path
        // instead of as an effect preset.
        if (eff.IsTransformation || string.Equals(eff.Name, "Transformation", StringComparison.OrdinalIgnoreCase) || string.Equals(eff.Name, Strings.Inspector_SectionTransformation, StringComparison.OrdinalIgnoreCase))
        {
            Transformation.SavePreset();
            return;
        }

        SaveEffectPreset(eff);
    }

    /// <summary>
    /// The preset is applied to every selected timeline clip. Without a selection it falls back to
    /// the target clip, and with neither it shows an information dialog. Only the target clip gets
    /// an undo entry; the other selected clips are changed without one.
    /// </summary>
    [RelayCommand]
    public void ApplyEffectPreset(EffectPreset? preset)
    {
        if (preset == null)
        {
            return;
        }

        List<TimelineClip>? list = _timelineViewModel?.Tracks.SelectMany((TimelineLayer t) => t.Clips).Where((TimelineClip c) => c.IsSelected).ToList();
        if (list == null || list.Count == 0)
        {
            if (TargetClip != null)
            {
                list = new List<TimelineClip> { TargetClip };
            }
            else
            {
                AppDialog.Show(Strings.Inspector_Dialog_NoClipSelectedTitle,Strings.Inspector_Dialog_NoClipSelectedMessage, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
        }
        foreach (TimelineClip targetClip in list)
        {
            ClipSnapshot clipSnapshot = ClipSnapshot.Capture(targetClip);
            // A null Effects collection is created on the clip. If the effect is missing it is
            // built from the catalog and appended, with Order equal to the current count. If the
            // catalog cannot create it, this clip is skipped.
            ClipEffect clipEffect = (targetClip.Effects ?? (targetClip.Effects = new ObservableCollection<ClipEffect>())).FirstOrDefault((ClipEffect e) => string.Equals(e.Name, preset.EffectName, StringComparison.OrdinalIgnoreCase));
            if (clipEffect == null)
            {
                ClipEffect clipEffect2 = ClipEffectCatalog.CreateEffect(preset.EffectName);
                if (clipEffect2 == null)
                {
                    continue;
                }

                clipEffect = clipEffect2;
                clipEffect.Order = targetClip.Effects.Count;
                targetClip.Effects.Add(clipEffect);
            }

            clipEffect.IsEnabled = true;
            clipEffect.IsExpanded = true;
            // Values are matched by exact parameter name. Stored names that the effect does not
            // have are ignored, and parameters the preset does not mention keep their current
            // values.
            if (clipEffect.Parameters != null && preset.ParameterValues != null)
            {
                foreach (KeyValuePair<string, double> kvp in preset.ParameterValues)
                {
                    EffectParameter effectParameter = clipEffect.Parameters.FirstOrDefault((EffectParameter p) => p.Name == kvp.Key);
                    if (effectParameter != null)
                    {
                        effectParameter.Value = kvp.Value;
                    }
                }
            }

            // Apply single-value color parameters from the preset.
            if (clipEffect.Parameters != null && preset.ColorParameterValues != null)
            {
                foreach (KeyValuePair<string, string> colorKvp in preset.ColorParameterValues)
                {
                    EffectParameter colorParam = clipEffect.Parameters.FirstOrDefault((EffectParameter p) => p.Name == colorKvp.Key);
                    if (colorParam != null && !string.IsNullOrEmpty(colorKvp.Value))
                    {
                        colorParam.ColorHex = colorKvp.Value;
                    }
                }
            }

            // Apply the key color if the preset has one.
            if (!string.IsNullOrEmpty(preset.KeyColorHex))
            {
                clipEffect.KeyColorHex = preset.KeyColorHex;
            }

            // Apply preset keyframes if available.
            if (preset.KeyframeTrack != null)
            {
                // Keyframe times are rescaled from the preset's span to the clip's length. For
                // example, with a last keyframe at 4 s, a key at 1 s normalizes to 0.25 and lands
                // at 2.5 s on a 10 s clip. If the preset span is at most 0.0001 s, every key is
                // placed at 0. The clip duration is floored at 0.0001 s.
                double presetDuration = preset.KeyframeTrack.LastKeyframeTime;
                double targetClipDuration = Math.Max(0.0001, targetClip.Duration.TotalSeconds);
                EffectKeyframeTrack newTrack = new EffectKeyframeTrack { Enabled = preset.KeyframeTrack.Enabled };
                foreach (EffectKeyframe kf in preset.KeyframeTrack.Keyframes.OrderBy(k => k.Time))
                {
                    double normalized = presetDuration > 0.0001 ? Math.Clamp(kf.Time / presetDuration, 0.0, 1.0) : 0.0;
                    double targetTime = normalized * targetClipDuration;
                    newTrack.AddOrUpdate(targetTime, kf.Values, kf.ColorValues, kf.Easing);
                }
                clipEffect.KeyframeTrack = newTrack;
                // IsAnimated is taken from the preset only when the preset carries keyframes.
                // Otherwise the effect keeps its current state.
                clipEffect.IsAnimated = preset.IsAnimated;
                // Refresh the keyframe diamonds after swapping the track.
                clipEffect.RefreshKeyframeTimes();
            }

            if (!clipEffect.EffectPresetNames.Contains(preset.Name))
            {
                clipEffect.EffectPresetNames.Add(preset.Name);
            }

            clipEffect.SelectedEffectPreset = preset.Name;
            targetClip.NotifyEffectsChanged();
            // The snapshot was captured before this clip was changed. It is recorded only for the
            // inspector's target clip.
            if (targetClip == TargetClip)
            {
                RecordSnapshotForClip(targetClip, clipSnapshot, Strings.Inspector_SnapshotApplyEffectPreset + preset.Name + Strings.Inspector_SnapshotApplyEffectPresetSuffix);
            }
        }

        if (TargetClip != null)
        {
            // The effect lists are rebuilt from the target clip. The matching effect is then
            // enabled and expanded in the rebuilt list, and the Effects tab is selected so that
            // the applied effect is shown.
            RebuildEffectsLists(TargetClip);
            ClipEffect clipEffect3 = ActiveVideoEffects.FirstOrDefault((ClipEffect e) => string.Equals(e.Name, preset.EffectName, StringComparison.OrdinalIgnoreCase));
            if (clipEffect3 != null)
            {
                clipEffect3.IsEnabled = true;
                clipEffect3.IsExpanded = true;
            }

            SelectedTab = InspectorTab.Effects;
        }

	    _requestPreviewUpdate();
    }

    [RelayCommand]
    public void RenameEffectPreset(EffectPreset? preset)
    {
        if (preset == null)
        {
            return;
        }

        // The current name is passed in with the true flag. A blank answer leaves the preset
        // unchanged, and otherwise the trimmed name is passed on to the preset service.
        string text = AskForPresetName(preset.Name, true);
        if (!string.IsNullOrWhiteSpace(text))
        {
            _presetService.RenameEffectPreset(preset.Name, text.Trim());
        }
    }

    [RelayCommand]
    public void DeleteEffectPreset(EffectPreset? preset)
    {
        // Deletion is done by name through the preset service. A null preset does nothing, and no
        // name lists here are updated.
        if (preset != null)
        {
            _presetService.DeleteEffectPreset(preset.Name);
        }
    }
}
