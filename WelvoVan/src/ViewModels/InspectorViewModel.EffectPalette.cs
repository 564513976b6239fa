/*
 * Supplies the inspector's slider ranges, persists the inspector tab order and pinned effects to
 * settings, and mirrors preset service lists into observable collections. It also builds and
 * filters the effect palette and works out which transformation effect the motion controls should
 * edit, then loads its values into the inspector properties. Commands here add, duplicate, select
 * and reorder the target clip's video effects. Clip-changing commands run between
 * RecordSnapshotBeforeEdit and CommitSnapshotAfterEdit, and they share TargetClip,
 * SelectedVideoEffect and SelectedTab with the rest of the class.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;

namespace WelvoVan.ViewModels;

/// <summary>Inspector / properties panel ViewModel.</summary>
public partial class InspectorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Each bound takes the absolute value of its range limit, so a negative limit still widens the
    /// range, and floors it at 100 for positions. Each Min is the negated Max, which keeps the
    /// sliders symmetric about zero: a limit of -250 gives -250..250, while 40 gives -100..100.
    /// </summary>
    public double CameraPosXMax => Math.Max(100, Math.Abs(CameraPosXRangeLimit));
    public double CameraPosYMin => -Math.Max(100, Math.Abs(CameraPosYRangeLimit));
    public double CameraPosYMax => Math.Max(100, Math.Abs(CameraPosYRangeLimit));
    public double CameraPosZMin => -Math.Max(100, Math.Abs(CameraPosZRangeLimit));
    public double CameraPosZMax => Math.Max(100, Math.Abs(CameraPosZRangeLimit));
    /// <summary>
    /// Angle bounds use the same pattern with a floor of 10: a pitch limit of 5 gives -10..10, and
    /// 45 gives -45..45.
    /// </summary>
    public double CameraPitchMin => -Math.Max(10, Math.Abs(CameraPitchRangeLimit));
    public double CameraPitchMax => Math.Max(10, Math.Abs(CameraPitchRangeLimit));
    public double CameraYawMin => -Math.Max(10, Math.Abs(CameraYawRangeLimit));
    public double CameraYawMax => Math.Max(10, Math.Abs(CameraYawRangeLimit));
    public double CameraRollMin => -Math.Max(10, Math.Abs(CameraRollRangeLimit));
    public double CameraRollMax => Math.Max(10, Math.Abs(CameraRollRangeLimit));
    public double ScenePitchMin => -Math.Max(10, Math.Abs(ScenePitchRangeLimit));
    public double ScenePitchMax => Math.Max(10, Math.Abs(ScenePitchRangeLimit));
    public double SceneYawMin => -Math.Max(10, Math.Abs(SceneYawRangeLimit));
    public double SceneYawMax => Math.Max(10, Math.Abs(SceneYawRangeLimit));
    public double SceneRollMin => -Math.Max(10, Math.Abs(SceneRollRangeLimit));
    public double SceneRollMax => Math.Max(10, Math.Abs(SceneRollRangeLimit));

    /// <summary>
    /// Audio effects apply only to VA or audio clips, and muting the clip turns this off even when
    /// it has audio.
    /// </summary>
    public bool IsAudioEffectApplicable => TargetClip is not null && (TargetClip.IsVAClip || TargetClip.IsAudioClip) && !TargetClip.IsAudioMuted;

    public ObservableCollection<ClipEffect> ActiveEffects { get; } = [];
    public ObservableCollection<ClipEffect> ActiveColorEffects { get; } = [];
    public ObservableCollection<ClipEffect> ActiveVideoEffects { get; } = [];
    public ObservableCollection<ClipEffect> ActiveMotionEffects { get; } = [];
    public ObservableCollection<ClipEffect> ActiveAudioEffects { get; } = [];

    public List<string> AvailableFilters { get; } = new()
    {
        "None", "Auto", "Indigo", "Orange", "Dream", "Cinema", "Dramatic", "Vivid", "Dusk", "Fall", "Peach", "Forest", "Ocean", "Sunset"
    };

    /// <summary>
    /// Adjustment clips qualify even without visual presence of their own.
    /// </summary>
    public bool IsColorAdjustEnabled => TargetClip is not null && (TargetClip.HasVisualPresence || TargetClip.IsAdjustmentClip);

    /// <summary>
    /// Restores the saved tab order and appends any default tab the saved list lacks. For a saved
    /// list of Color then Effects, the result is Color, Effects, Audio, Space3D, Presets, Text,
    /// Shape.
    /// </summary>
    private void LoadTabOrder()
    {
        List<InspectorTab> defaultOrder = new()
        {
            InspectorTab.Effects, InspectorTab.Audio, InspectorTab.Color, InspectorTab.Space3D,
            InspectorTab.Presets, InspectorTab.Text, InspectorTab.Shape
        };

        // Clearing first lets the method rebuild from scratch. The save handler is attached only
        // at the end, so neither this clear nor the adds below trigger a save.
        TabOrder.Clear();
        List<int>? saved = _settingsService?.CurrentSettings?.InspectorTabOrder;
        if (saved != null)
        {
            foreach (int id in saved)
            {
                // Casting an unknown integer to the enum does not throw, so the IsDefined check on
                // the next line is what drops stale IDs. Space3D and Motion are skipped as well,
                // along with duplicates. Space3D therefore re-enters through the default loop,
                // after all the saved tabs, and Motion is never added.
                InspectorTab tab = (InspectorTab)id;
                if (Enum.IsDefined(typeof(InspectorTab), id) && tab != InspectorTab.Space3D && tab != InspectorTab.Motion && !TabOrder.Contains(tab))
                {
                    TabOrder.Add(tab);
                }
            }
        }

        // Ensure any new tabs that weren't in the saved list get appended
        foreach (InspectorTab tab in defaultOrder)
        {
            if (!TabOrder.Contains(tab))
            {
                TabOrder.Add(tab);
            }
        }

        // Save whenever the order changes
        TabOrder.CollectionChanged += (_, __) => SaveTabOrder();
    }

    /// <summary>
    /// Stores tabs as their integer values and does nothing when there is no settings object to
    /// write to.
    /// </summary>
    private void SaveTabOrder()
    {
        AppSettings? settings = _settingsService?.CurrentSettings;
        if (settings is null)
        {
            return;
        }

        settings.InspectorTabOrder = TabOrder.Select(t => (int)t).ToList();
        _settingsService?.Save();
    }

    /// <summary>Raise PropertyChanged for TabOrder.</summary>
    public void NotifyTabOrderChanged()
    {
        // Lets the view re-read TabOrder as a whole, which collection-change events alone do not
        // trigger for bindings to the property itself.
        OnPropertyChanged(nameof(TabOrder));
    }

    // ── Transformation / motion presets ──

    public TransformationEditorViewModel Transformation => _transformationEditor;

    public ObservableCollection<TransformationPreset> MotionPresets { get; } = new();

    /// <summary>
    /// Rebuilds the list from the presets service each time. HasMotionPresets is computed, so it is
    /// raised explicitly here.
    /// </summary>
    public void RefreshMotionPresets()
    {
        MotionPresets.Clear();
        foreach (TransformationPreset p in _presetsService.Presets)
        {
            MotionPresets.Add(p);
        }

        OnPropertyChanged(nameof(HasMotionPresets));
    }

    public bool HasMotionPresets => MotionPresets.Count > 0;

    public ObservableCollection<EffectPreset> EffectPresets { get; } = new();

    public void RefreshEffectPresets()
    {
        EffectPresets.Clear();
        foreach (EffectPreset p in _presetsService.EffectPresets)
        {
            // Presets for the transformation effect, under either its current or legacy name and
            // matched case-insensitively, are kept out of the effect preset list.
            if (!string.Equals(p.EffectName, ClipEffectCatalog.TransformationEffectName, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(p.EffectName, ClipEffectCatalog.LegacyTransformationEffectName, StringComparison.OrdinalIgnoreCase))
            {
                EffectPresets.Add(p);
            }
        }

        OnPropertyChanged(nameof(HasEffectPresets));
        // Deform preset names are refreshed as part of every effect preset refresh.
        RefreshDeformPresetNames();
    }

    private void RefreshDeformPresetNames()
    {
        ApplyDeformPresetNames(DeformPresetNames, "Mirror Flip", new[] { "Rotation", "Perspective Warp", "Wave Warp", "4-Point Warp" }, v => SelectedDeformPreset = v);
    }

    public bool HasEffectPresets => EffectPresets.Count > 0;

    public ObservableCollection<EffectsPackage> EffectsPackages { get; } = new();

    public void RefreshEffectsPackages()
    {
        EffectsPackages.Clear();
        foreach (EffectsPackage pkg in _presetsService.Packages)
        {
            EffectsPackages.Add(pkg);
        }

        OnPropertyChanged(nameof(HasEffectsPackages));
    }

    public bool HasEffectsPackages => EffectsPackages.Count > 0;

    /// <summary>
    /// Constant, so the Presets tab is shown for every clip.
    /// </summary>
    public bool IsPresetsTabVisible => true;

    /// <summary>
    /// Refreshes only the motion presets and the transformation editor. Effect presets and packages
    /// are left as they are.
    /// </summary>
    private void OnPresetsChanged()
    {
        RefreshMotionPresets();
        Transformation.Refresh();
    }

    public void RefreshMotionKeyframeItems()
    {
        Transformation.Refresh();
    }
    // ── Color adjust: active selective-color channel swatch ──

    public Brush ActiveSelectiveColorBrush =>
        new SolidColorBrush(Controls.HueSpectrumBar.ColorFromHue(ActiveSelectiveCenterHue));

    /// <summary>
    /// Formats the hue with no decimals followed by a colour name, so 119.6 shows as "120°" plus
    /// its name.
    /// </summary>
    public string ActiveSelectiveColorLabel =>
        $"{ActiveSelectiveCenterHue:F0}° — {Controls.HueSpectrumBar.GetColorName(ActiveSelectiveCenterHue)}";

    /// <summary>
    /// Shows only the file name of the LUT path, or "(none)" when no path is set.
    /// </summary>
    public string LutFileName => string.IsNullOrEmpty(LutPath) ? "(none)" : Path.GetFileName(LutPath);

    public bool HasLut => !string.IsNullOrEmpty(LutPath);

    // ── Video Effects tab properties ──

    /// <summary>All non-pseudo video effects not yet applied to the clip.</summary>
    public ObservableCollection<string> AvailableVideoEffectNames { get; } = [];

    /// <summary>Motion tab Effects row: transformation effects only (Transform, Crop, 3D).</summary>
    public ObservableCollection<string> AvailableMotionVideoEffectNames { get; } = [];

    /// <summary>Keep Inspector picker names aligned with <see cref="ClipEffectCatalog"/> so the chain never throws on instantiation.</summary>
    private static List<AvailableEffectItem> BuildEffectPalette()
    {
        // If the catalog throws, the error is logged and an empty list is returned, so the picker
        // is empty instead of failing.
        List<AvailableEffectItem> names = new();
        List<ClipEffect> effects;
        try
        {
            effects = ClipEffectCatalog.GetAllAvailableEffects();
        }
        catch (Exception ex)
        {
            AppLogger.LogError("BuildEffectPalette: " + ex.Message, "Inspector", ex);
            return names;
        }

        foreach (ClipEffect e in effects)
        {
            // Drops null entries, unnamed effects and names in the exclusion set. Masking-category
            // effects are skipped just below, since masks have their own add command.
            if (e == null || string.IsNullOrWhiteSpace(e.Name) || ExcludedPaletteEffectNames.Contains(e.Name))
            {
                continue;
            }

            if (string.Equals(e.Category, ClipEffect.MaskingCategory, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Effects in the transformation category are flagged as motion effects, so they can be
            // told apart from ordinary video effects.
            names.Add(new AvailableEffectItem { Name = e.Name, IsMotionEffect = string.Equals(e.Category, ClipEffect.TransformationCategory, StringComparison.OrdinalIgnoreCase) });
        }

        // Case-insensitive alphabetical order, so "blur" and "Blur" sort together.
        names.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return names;
    }

    public ObservableCollection<AvailableEffectItem> AvailableEffectItems { get; } = [];

    public bool HasEffectsSearchText => !string.IsNullOrWhiteSpace(EffectsSearchText);

    [RelayCommand]
    private void ClearEffectsSearch()
    {
        EffectsSearchText = string.Empty;
    }

    /// <summary>Filter Available Effects by search text plus a pinned-first section above the full alphabetized list.</summary>
    private void FilterAvailableEffects()
    {
        // The query is trimmed, so " glow " matches "Soft Glow" by case-insensitive substring, and
        // an empty query shows the whole master list.
        AvailableEffectItems.Clear();
        string query = (EffectsSearchText ?? string.Empty).Trim();

        IEnumerable<AvailableEffectItem> source = string.IsNullOrEmpty(query)
            ? AllAvailableEffectsMaster
            : AllAvailableEffectsMaster.Where(e => e.Name.Contains(query, StringComparison.OrdinalIgnoreCase));

        // Pinned items come first and are ordered by their pin display rank. Unpinned items all
        // share rank 99, so they fall through to the name ordering. Ties at any level are broken
        // alphabetically by name, ignoring case.
        IEnumerable<AvailableEffectItem> sorted = source
            .OrderByDescending(e => e.IsPinned)
            .ThenBy(e => e.IsPinned ? EffectPinDisplayRank(e.Name) : 99)
            .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase);

        foreach (AvailableEffectItem item in sorted)
        {
            AvailableEffectItems.Add(item);
        }
    }

    /// <summary>
    /// Flips the pin flag and mirrors it into the settings list, matching names case-insensitively.
    /// Pinning never adds a duplicate, and unpinning removes every matching entry.
    /// </summary>
    [RelayCommand]
    public void TogglePinEffect(AvailableEffectItem? item)
    {
        if (item is null)
        {
            return;
        }

        item.IsPinned = !item.IsPinned;

        AppSettings? settings = _settingsService?.CurrentSettings;
        // Without a settings object, the pin change lives only on the item and is not saved.
        if (settings is not null)
        {
            settings.PinnedEffectNames ??= new List<string>();
            if (item.IsPinned)
            {
                if (!settings.PinnedEffectNames.Any(n => string.Equals(n, item.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    settings.PinnedEffectNames.Add(item.Name);
                }
            }
            else
            {
                settings.PinnedEffectNames.RemoveAll(n => string.Equals(n, item.Name, StringComparison.OrdinalIgnoreCase));
            }

            _settingsService?.Save();
        }

        // Re-filtering moves the item into or out of the pinned section straight away.
        FilterAvailableEffects();
    }

    // ── Blend mode ──

    public ObservableCollection<string> AvailableBlendModes { get; } = [];

    // ── Selected effect / transformation ──

    public bool IsCurrentEffectTransformation =>
        SelectedVideoEffect != null && (SelectedVideoEffect.IsTransformation || string.Equals(SelectedVideoEffect.Name, "Transformation", StringComparison.OrdinalIgnoreCase) || string.Equals(SelectedVideoEffect.Name, ClipEffectCatalog.LegacyTransformationEffectName, StringComparison.OrdinalIgnoreCase));
    public bool IsCurrentEffectOther => SelectedVideoEffect != null && !IsCurrentEffectTransformation;

    /// <summary>
    /// Transformation controls are active on the Motion tab, for text clips on the Text tab, or on
    /// the Effects tab when the selected effect is an enabled transformation.
    /// </summary>
    public bool IsTransformationEffectActive =>
        (SelectedTab == InspectorTab.Effects && IsCurrentEffectTransformation && SelectedVideoEffect?.IsEnabled == true)
        || SelectedTab == InspectorTab.Motion
        || (SelectedTab == InspectorTab.Text && IsTextClipSelected);

    public bool IsMaskEffectActive =>
        SelectedTab == InspectorTab.Effects && SelectedVideoEffect?.IsMask == true && SelectedVideoEffect.IsEnabled;

    /// <summary>
    /// Unlike IsMaskEffectActive, this still returns a disabled mask, so its settings stay
    /// editable.
    /// </summary>
    public ClipEffect? ActiveMaskEffect =>
        SelectedTab == InspectorTab.Effects && SelectedVideoEffect?.IsMask == true
            ? SelectedVideoEffect
            : null;

    /// <summary>Motion tab always edits the clip's transformation; Effects tab follows chip selection.</summary>
    public ClipEffect? ActiveTransformationEffect
    {
        // On the Effects tab, a selected transformation effect wins. Otherwise this returns the
        // clip's first transformation effect in chain order, or null when the clip or its effect
        // list is missing.
        get
        {
            if (SelectedTab == InspectorTab.Effects && SelectedVideoEffect != null
                && (SelectedVideoEffect.IsTransformation || TimelineClip.IsTransformationEffect(SelectedVideoEffect)))
            {
                return SelectedVideoEffect;
            }

            TimelineClip? clip = TargetClip;
            if (clip?.Effects == null)
            {
                return null;
            }

            return clip.Effects.FirstOrDefault(e => e.IsTransformation || TimelineClip.IsTransformationEffect(e));
        }
    }

    /// <summary>
    /// Motion tab edits always count as primary.
    /// </summary>
    public bool IsActiveTransformationSecondary
    {
        get
        {
            if (SelectedTab == InspectorTab.Motion)
            {
                return false;
            }

            ClipEffect? active = ActiveTransformationEffect;
            if (active == null || TargetClip?.Effects == null)
            {
                return false;
            }

            // Secondary means the active effect is not the first transformation in the chain. For
            // Blur, Transform A, Transform B, selecting B gives index 1 (secondary) and A gives 0.
            // An effect not in the list gives -1, which is false.
            List<ClipEffect> transformEffects = TargetClip.Effects.Where(e => e.IsTransformation || TimelineClip.IsTransformationEffect(e)).ToList();
            return transformEffects.IndexOf(active) > 0;
        }
    }

    /// <summary>
    /// Loads the inspector's motion properties either from a secondary transformation effect's
    /// parameters or from the clip's own primary motion fields.
    /// </summary>
    public void SyncFromActiveTransformation()
    {
        if (TargetClip == null)
        {
            return;
        }

        ClipEffect? active = ActiveTransformationEffect;
        bool secondary = IsActiveTransformationSecondary;
        // The flag stays set while the properties are assigned and is cleared in the finally
        // block, even if a read throws.
        _isRefreshingTransformation = true;
        try
        {
            if (secondary && active != null)
            {
                // With playhead sync, the time is the playhead relative to the clip start, clamped
                // to the track length. A playhead at 12s on a clip starting at 10s with a 1.5s
                // track gives 1.5s. Without sync, the effect's edit time is used.
                double displayTime = IsTransformSyncPlayhead && _mainViewModel != null
                    ? Math.Clamp((_mainViewModel.PlayheadPosition - TargetClip.StartTime).TotalSeconds, 0, active.TrackDuration)
                    : active.EditTime;

                EffectKeyframeTrack? track = active.KeyframeTrack;
                // Values are sampled only from an enabled track with at least two keyframes. A
                // single keyframe falls back to the static parameter values.
                bool sampled = track is { Enabled: true, Keyframes.Count: > 1 };

                IsBasicAnimateChecked = (active.IsAnimated && active.KeyframeTrack?.Enabled == true) || sampled;
                PositionX = sampled ? active.SampleParamValue("PositionX", displayTime) : active.GetParamValue("PositionX");
                PositionY = sampled ? active.SampleParamValue("PositionY", displayTime) : active.GetParamValue("PositionY");
                // Uniform scale is stored as a number, and 0.5 or more reads as on. The default of
                // 1.0 means uniform.
                IsUniformScale = active.GetParamValue("UniformScale", 1.0) >= 0.5;
                // Effect scales are stored as percentages, so 150 becomes 1.5. A non-positive
                // result falls back to 1.0.
                double sc = sampled ? active.SampleParamValue("Scale", displayTime, 100.0) / 100.0 : active.GetParamValue("Scale", 100.0) / 100.0;
                Scale = sc <= 0 ? 1.0 : sc;
                ScaleX = sampled ? active.SampleParamValue("ScaleX", displayTime, 100.0) / 100.0 : active.GetParamValue("ScaleX", 100.0) / 100.0;
                ScaleY = sampled ? active.SampleParamValue("ScaleY", displayTime, 100.0) / 100.0 : active.GetParamValue("ScaleY", 100.0) / 100.0;
                Rotation = sampled ? active.SampleParamValue("Rotation", displayTime) : active.GetParamValue("Rotation");
                CenterPointX = sampled ? active.SampleParamValue("CenterPointX", displayTime) : active.GetParamValue("CenterPointX");
                CenterPointY = sampled ? active.SampleParamValue("CenterPointY", displayTime) : active.GetParamValue("CenterPointY");
            }
            else
            {
                // Legacy primary motion
                PositionX = TargetClip.PositionX;
                PositionY = TargetClip.PositionY;
                Scale = TargetClip.Scale;
                // A non-positive per-axis scale falls back to the uniform Scale.
                ScaleX = TargetClip.ScaleX > 0 ? TargetClip.ScaleX : TargetClip.Scale;
                ScaleY = TargetClip.ScaleY > 0 ? TargetClip.ScaleY : TargetClip.Scale;
                IsUniformScale = TargetClip.IsUniformScale;
                Rotation = TargetClip.Rotation;
                CenterPointX = TargetClip.CenterPointX;
                CenterPointY = TargetClip.CenterPointY;
                MotionKeyframeTrack? motionTrack = TargetClip.MotionTrack;
                // Animate is checked only for an enabled track with more than one keyframe where
                // at least one keyframe moves more than 0.01 from identity (position 0, scale 1,
                // rotation 0). Two identity keyframes leave it unchecked.
                IsBasicAnimateChecked = motionTrack is { Enabled: true, Keyframes.Count: > 1 }
                    && motionTrack.Keyframes.Any(k => Math.Abs(k.PositionX) > 0.01 || Math.Abs(k.PositionY) > 0.01 || Math.Abs(k.Scale - 1.0) > 0.01 || Math.Abs(k.Rotation) > 0.01);
            }

            RefreshFitToProjectState(TargetClip);
        }
        finally
        {
            _isRefreshingTransformation = false;
        }
    }

    // ── Animation keyframing ──

    private void RecordEffectAnimatedProperty(ClipEffect eff, string paramName, double val, double editTime)
    {
        // Creates the track when missing and marks it enabled and the effect animated before
        // writing.
        eff.KeyframeTrack ??= new EffectKeyframeTrack();
        eff.KeyframeTrack.Enabled = true;
        eff.IsAnimated = true;

        // A keyframe within 0.02s of the edit time counts as the same one, so an edit at 2.01s
        // updates the keyframe at 2.00s and changes only that parameter.
        EffectKeyframe? existing = eff.KeyframeTrack.KeyframeNear(editTime, 0.02);
        if (existing != null)
        {
            existing.Values[paramName] = val;
        }
        else
        {
            // A new keyframe captures a full transform snapshot: the edited parameter's new value,
            // plus current values for the rest, with 100 as the default for scales and 1.0 for
            // UniformScale. Keys are matched case-insensitively.
            Dictionary<string, double> values = new(StringComparer.OrdinalIgnoreCase)
            {
                ["PositionX"] = paramName == "PositionX" ? val : eff.GetParamValue("PositionX"),
                ["PositionY"] = paramName == "PositionY" ? val : eff.GetParamValue("PositionY"),
                ["Scale"] = paramName == "Scale" ? val : eff.GetParamValue("Scale", 100.0),
                ["ScaleX"] = paramName == "ScaleX" ? val : eff.GetParamValue("ScaleX", 100.0),
                ["ScaleY"] = paramName == "ScaleY" ? val : eff.GetParamValue("ScaleY", 100.0),
                ["Rotation"] = paramName == "Rotation" ? val : eff.GetParamValue("Rotation"),
                ["UniformScale"] = eff.GetParamValue("UniformScale", 1.0)
            };
            eff.KeyframeTrack.AddOrUpdate(editTime, values, new Dictionary<string, string>(), "linear");
        }

        // Keyframe times are refreshed after every edit, whether it updated a keyframe or added
        // one.
        eff.RefreshKeyframeTimes();
    }

    // ── Video Effects tab commands ──

    public bool CanRemoveCurrentEffect => SelectedVideoEffect != null;

    [RelayCommand]
    public void RemoveCurrentEffect()
    {
        // Does nothing when no effect is selected.
        if (SelectedVideoEffect != null)
        {
            RemoveEffect(SelectedVideoEffect);
        }
    }

    public bool CanDuplicateCurrentEffect => SelectedVideoEffect != null;

    /// <summary>
    /// Places a copy directly after the selected effect. The copy is enabled, collapsed, has its
    /// own new Id, and has " (Copy)" appended to its custom name or, failing that, its effect name.
    /// </summary>
    [RelayCommand]
    public void DuplicateCurrentEffect()
    {
        if (SelectedVideoEffect == null || TargetClip == null)
        {
            return;
        }

        RecordSnapshotBeforeEdit();

        ClipEffect clone = SelectedVideoEffect.Clone();
        clone.Id = Guid.NewGuid().ToString();
        clone.CustomName = string.IsNullOrEmpty(SelectedVideoEffect.CustomName)
            ? SelectedVideoEffect.Name + " (Copy)"
            : SelectedVideoEffect.CustomName + " (Copy)";
        clone.IsEnabled = true;
        clone.IsExpanded = false;

        TargetClip.Effects ??= new ObservableCollection<ClipEffect>();

        // If the source is not in the clip's list, the copy is appended at the end.
        int idx = TargetClip.Effects.IndexOf(SelectedVideoEffect);
        if (idx >= 0)
        {
            TargetClip.Effects.Insert(idx + 1, clone);
        }
        else
        {
            TargetClip.Effects.Add(clone);
        }

        // Renumbers Order to match list position. A, B, C with B duplicated becomes A, B, B
        // (Copy), C with orders 0 to 3.
        for (int i = 0; i < TargetClip.Effects.Count; i++)
        {
            TargetClip.Effects[i].Order = i;
        }

        UpdateEffectOrderIndices();
        TargetClip.NotifyEffectsChanged();
        RebuildEffectsLists(TargetClip);
        // Selecting the clone after the lists are rebuilt makes the copy the effect being edited.
        SelectedVideoEffect = clone;
        CommitSnapshotAfterEdit("Duplicate Effect");
        NotifyImageDepthUiChanged();
    }

    // ── Video effect commands ──

    [RelayCommand]
    public void AddMaskEffect()
    {
        // Falls back to the main view's selected clip when the inspector has no target. The
        // snapshot is committed whether or not the mask was created.
        TimelineClip? target = TargetClip ?? _mainViewModel?.SelectedClip;
        if (target == null)
        {
            return;
        }

        RecordSnapshotBeforeEdit();
        ClipEffect? mask = ClipEffectCatalog.CreateEffect("Mask");
        if (mask != null)
        {
            mask.IsExpanded = true;
            AddEffectToClip(target, mask);
            SelectedVideoEffect = mask;
            SelectedTab = InspectorTab.Effects;
            AppLogger.LogInfo("Added 'Mask' effect to clip '" + target.Name + "'", "Inspector");
        }

        CommitSnapshotAfterEdit("Add Mask");
        NotifyImageDepthUiChanged();
    }

    [RelayCommand]
    public void AddCroppingEffect()
    {
        // Same flow as adding a mask, but with a Crop effect opened on the Effects tab.
        TimelineClip? target = TargetClip ?? _mainViewModel?.SelectedClip;
        if (target == null)
        {
            return;
        }

        RecordSnapshotBeforeEdit();
        ClipEffect? crop = ClipEffectCatalog.CreateEffect("Crop");
        if (crop != null)
        {
            crop.IsExpanded = true;
            AddEffectToClip(target, crop);
            SelectedVideoEffect = crop;
            SelectedTab = InspectorTab.Effects;
            AppLogger.LogInfo("Added 'Crop' effect to clip '" + target.Name + "'", "Inspector");
        }

        CommitSnapshotAfterEdit("Add Crop");
        NotifyImageDepthUiChanged();
    }

    [RelayCommand]
    public void Add3DTransformEffect()
    {
        // Same flow again, with the catalog's "3D" effect.
        TimelineClip? target = TargetClip ?? _mainViewModel?.SelectedClip;
        if (target == null)
        {
            return;
        }

        RecordSnapshotBeforeEdit();
        ClipEffect? t3d = ClipEffectCatalog.CreateEffect("3D");
        if (t3d != null)
        {
            t3d.IsExpanded = true;
            AddEffectToClip(target, t3d);
            SelectedVideoEffect = t3d;
            SelectedTab = InspectorTab.Effects;
            AppLogger.LogInfo("Added '3D' effect to clip '" + target.Name + "'", "Inspector");
        }

        CommitSnapshotAfterEdit("Add 3D Transform");
        NotifyImageDepthUiChanged();
    }

    [RelayCommand]
    public void SelectVideoEffect(ClipEffect? eff)
    {
        // A null argument leaves the current selection unchanged.
        if (eff != null)
        {
            // When multi-clips are selected, don't allow selecting/editing the Stabilizer effect in the Inspector.
            if (_mainViewModel is not null && _mainViewModel.Tracks.SelectMany(t => t.Clips).Count(c => c.IsSelected) > 1 && eff.IsStabilizer)
            {
                // The selected-clip count is taken across all tracks for every call that gets this
                // far.
                return;
            }

            SelectedVideoEffect = eff;
        }
    }

    /// <summary>
    /// Left and right in the horizontal effect chips map to moving up and down in the effect chain.
    /// </summary>
    [RelayCommand]
    public void MoveEffectLeft(ClipEffect? eff)
    {
        MoveEffectUp(eff);
    }

    [RelayCommand]
    public void MoveEffectRight(ClipEffect? eff)
    {
        MoveEffectDown(eff);
    }

    /// <summary>
    /// Flips whether the In animation is selected.
    /// </summary>
    [RelayCommand]
    public void ToggleInAnimation() => IsInAnimationSelected = !IsInAnimationSelected;
}
