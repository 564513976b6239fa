/*
 * Holds one effect's state as observable properties, with parameter lookup that tolerates case,
 * units and alias spellings, plus keyframe sampling and recording through its KeyframeTrack.
 * Gradient stops and masks are edited as live collections but persisted as text in the ColorHex of
 * two named parameters. Edits go out through SyncGradientDataToParameter and SaveMasksData, and
 * the InitOrLoad methods rebuild the collections from that text. Each loaded mask is subscribed so
 * that any edit re-saves the JSON and raises MasksChanged. Clone relies on this order: flush the
 * live collections into the parameters, copy the parameters, then rebuild the collections on the
 * copy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelvoVan.Models;

/// <summary>
/// One effect on a clip: its catalog identity, parameters, keyframes, and the masks or gradient
/// stops of the effects that have them. ProjectClipEffect is its saved form; ClipEffectCatalog
/// builds new ones.
/// </summary>
public partial class ClipEffect : ObservableObject
{
    public const string BuiltInColorAdjustName = "Color Adjust";
    public const string BuiltInLoveIsLoveName = "Love Is Love";
    public const string MaskingCategory = "Masking";
    public const string TransformationCategory = "Transformation";
    /// <summary>
    /// IsTransition compares Category with this value, ignoring case.
    /// </summary>
    public const string TransitionCategory = "Transition";

    /// <summary>
    /// Names of the parameters that carry the gradient stops and the masks as text, so both
    /// travel with the parameters when a project is saved and loaded.
    /// </summary>
    public const string GradientStopsParam = "GradientStops";
    /// <summary>
    /// Each payload lives in the ColorHex of a parameter with this name, which is created the first
    /// time it is saved.
    /// </summary>
    public const string MasksDataParam = "MasksData";

    /// <summary>
    /// Each new instance gets a fresh GUID, but Clone copies it, so a clone shares its source's Id.
    /// </summary>
    [ObservableProperty] private string _id = Guid.NewGuid().ToString();
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _category = string.Empty;
    [ObservableProperty] private string _subCategory = string.Empty;
    [ObservableProperty] private string _description = string.Empty;
    [ObservableProperty] private string _iconGeometry = string.Empty;
    [ObservableProperty] private bool _isEnabled = true;
    [ObservableProperty] private bool _isExpanded = true;
    [ObservableProperty] private int _order;
    [ObservableProperty] private string _customName = string.Empty;
    [ObservableProperty] private string _keyColorHex = string.Empty;
    [ObservableProperty] private string _effectId = string.Empty;
    [ObservableProperty] private string _effectType = string.Empty;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isBeingDragged;
    [ObservableProperty] private bool _isInteracting;
    [ObservableProperty] private bool _isAutoKeyEnabled;
    /// <summary>
    /// Re-entrancy flag for SyncParametersFromSelectedMask; it is set only for the duration of that
    /// method.
    /// </summary>
    [ObservableProperty] private bool _isSyncingMaskParams;

    /// <summary>The keyframe times selected in the effect's keyframe lane.</summary>
    public ObservableCollection<double> SelectedTimes { get; } = new();

    // Keyframes.
    [ObservableProperty] private EffectKeyframeTrack? _keyframeTrack;
    /// <summary>
    /// Mirrors KeyframeTrack.IsAnimated; it is refreshed when the track is replaced and in
    /// RefreshKeyframeTimes.
    /// </summary>
    [ObservableProperty] private bool _isAnimated;
    [ObservableProperty] private double _editTime;
    [ObservableProperty] private double _trackDuration;

    // Stabilizer.
    [ObservableProperty] private bool _isStabilized;
    [ObservableProperty] private bool _isStabilizing;
    [ObservableProperty] private double _stabilizeProgress;
    [ObservableProperty] private string _stabilizeStatus = string.Empty;
    [ObservableProperty] private string? _originalMediaFilePath;

    // Masks.
    [ObservableProperty] private MaskItem? _selectedMaskItem;
    [ObservableProperty] private MaskShapeType _selectedShapeType;
    [ObservableProperty] private bool _isMaskInverted;
    [ObservableProperty] private string? _rasterizedMaskPath;
    [ObservableProperty] private int? _maskInputIndex;

    // Gradient map.
    [ObservableProperty] private GradientMapStop? _selectedGradientStop;

    // Presets.
    [ObservableProperty] private string? _selectedEffectPreset;

    public ObservableCollection<EffectParameter> Parameters { get; } = new();
    public ObservableCollection<MaskItem> Masks { get; } = new();
    public ObservableCollection<GradientMapStop> GradientStops { get; } = new();
    public ObservableCollection<string> EffectPresetNames { get; } = new();

    public event EventHandler? IsEnabledChanged;
    /// <summary>
    /// Raised by SelectMask and NotifyMasksChanged, so it fires on selection changes as well as on
    /// mask edits.
    /// </summary>
    public event Action? MasksChanged;
    public event Action<ClipEffect, string>? SavedPresetSelected;

    partial void OnIsEnabledChanged(bool value) => IsEnabledChanged?.Invoke(this, EventArgs.Empty);

    partial void OnSelectedEffectPresetChanged(string? value)
    {
        // An empty or null selection never raises SavedPresetSelected, so clearing the preset box
        // applies nothing.
        if (!string.IsNullOrEmpty(value)) SavedPresetSelected?.Invoke(this, value);
    }

    /// <summary>
    /// Only fires when the track reference changes; edits inside the same track are picked up
    /// through RefreshKeyframeTimes. A null track means not animated.
    /// </summary>
    partial void OnKeyframeTrackChanged(EffectKeyframeTrack? value) => IsAnimated = value?.IsAnimated ?? false;

    #region Kind

    /// <summary>
    /// Case-insensitive comparison used by every kind check below.
    /// </summary>
    private bool NameIs(string name) => string.Equals(Name, name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Kind checks are recomputed from Name and Category on each read, so renaming Name changes
    /// what the effect is treated as.
    /// </summary>
    public bool IsMask => NameIs(HistoryEffectNames.Mask()) || NameIs(HistoryEffectNames.MaskLegacyName());
    public bool IsTransformation => ClipEffectCatalog.IsTransformationEffect(Name);
    public bool IsCropEffect => NameIs(HistoryEffectNames.Crop());
    public bool Is3DTransform => NameIs(HistoryEffectNames.Transform3D()) || NameIs(HistoryEffectNames.Rotate3D()) || NameIs(HistoryEffectNames.Perspective3D());
    public bool IsDeformEffect => NameIs(TimelineClip.DeformEffectName);
    public bool IsGradientMap => NameIs(HistoryEffectNames.Gradient());
    public bool IsChromakey => NameIs(HistoryEffectNames.ChromaKey());
    public bool IsStabilizer => NameIs(TimelineClip.HeroStabilizeEffectName);
    public bool IsMotionEffect => string.Equals(Category, HistoryEffectNames.Motion(), StringComparison.OrdinalIgnoreCase);
    public bool IsTransition => string.Equals(Category, TransitionCategory, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Masks and gradient maps can expand even with no parameters, because their editors work on
    /// Masks and GradientStops.
    /// </summary>
    public bool CanExpand => Parameters.Count > 0 || IsMask || IsGradientMap;
    /// <summary>
    /// CustomName wins unless it is null, empty or whitespace.
    /// </summary>
    public string EffectName => string.IsNullOrWhiteSpace(CustomName) ? Name : CustomName;

    #endregion

    #region Parameters

    /// <summary>
    /// Tries an exact case-insensitive match first, then compares normalised keys on both sides.
    /// For example, "pos_x" fails the exact match, its key "posx" maps to "positionx", and a
    /// parameter named "Position X (px)" also keys to "positionx", so it matches. When several
    /// parameters match, the first in collection order wins.
    /// </summary>
    public EffectParameter? GetParam(string name) =>
        Parameters.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
        ?? Parameters.FirstOrDefault(p => ParamKey(p.Name) == ParamKey(name));

    /// <summary>
    /// A parameter name without case, units and separators, with the short forms the callers
    /// spell ("pos_x", "posY", "offsetX", "centerX", "s_x", "is_uniform_scale", "Amount") on the catalog's name.
    /// </summary>
    internal static string ParamKey(string name)
    {
        // Removes each parenthesised span non-greedily, then keeps lowercase letters and digits.
        // For example, "Scale (%)" becomes "scale", and "Blur (px) Radius" becomes "blurradius".
        var k = new string(System.Text.RegularExpressions.Regex.Replace(name, @"\(.*?\)", "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        // The aliases apply to both the requested name and each parameter's own name. So a request
        // for "Intensity" finds a parameter named "Amount", because both reduce to "strength".
        return k switch
        {
            "posx" or "offsetx" => "positionx",
            "posy" or "offsety" => "positiony",
            "sx" => "scalex",
            "sy" => "scaley",
            "scalepercent" => "scale",
            "centerx" or "centerpointx" or "rotationzcenterx" => "anchorx",
            "centery" or "centerpointy" or "rotationzcentery" => "anchory",
            "uniformscale" or "isuniformscale" => "lockaspectratio",
            "amount" or "intensity" or "vignetteamount" => "strength",
            "vignettesize" => "size",
            _ => k,
        };
    }

    public bool HasParam(string name) => GetParam(name) != null;

    /// <summary>
    /// The fallback is used only when no parameter matches; an existing parameter whose value is 0
    /// returns 0.
    /// </summary>
    public double GetParamValue(string name, double fallback = 0) => GetParam(name)?.Value ?? fallback;

    public void SetParamValue(string name, double value)
    {
        var p = GetParam(name);
        // Unknown names are ignored without error.
        if (p != null) p.Value = value;
    }

    /// <summary>
    /// Falls back both when the parameter is missing and when its ColorHex is null or empty.
    /// </summary>
    public string GetParamColorHex(string name, string fallback) =>
        GetParam(name) is { } p && !string.IsNullOrEmpty(p.ColorHex) ? p.ColorHex : fallback;

    // The stabilizer's analysis settings.
    [ObservableProperty] private int _shakeTolerance = 5;
    [ObservableProperty] private int _smoothLevel = 30;
    [ObservableProperty] private int _stabilizeSpeed = 15;
    [ObservableProperty] private bool _crop = true;
    [ObservableProperty] private double _zoom = 5;
    [ObservableProperty] private double _cheerDepth;
    [ObservableProperty] private double _thinningConcentration;

    /// <summary>
    /// Keyframes are cleared but the track object is kept. IsAnimated is forced to false without
    /// asking the track.
    /// </summary>
    public void ResetToDefaults()
    {
        foreach (var p in Parameters) p.Reset();
        KeyframeTrack?.Keyframes.Clear();
        IsAnimated = false;
    }

    /// <summary>
    /// The animated value of a parameter at a clip-local time; its static value when the track
    /// has no keyframes.
    /// </summary>
    public double SampleParamValue(string name, double time, double fallback = 0)
    {
        double value = GetParamValue(name, fallback);
        // The track is used only when it is both enabled and has keyframes; otherwise, including
        // for a disabled track, the static value is returned. The static value is passed to Sample
        // as its default.
        return KeyframeTrack is { Enabled: true, HasKeyframes: true } t ? t.Sample(time, name, value) : value;
    }

    public bool HasAnyAnimatedParam() => KeyframeTrack is { Enabled: true, HasKeyframes: true };

    /// <summary>
    /// Writes the keyframed values at the given clip-local time into the parameters.
    /// </summary>
    public void ApplyKeyframeAtTime(double time)
    {
        // Does nothing without an enabled track that has keyframes. Each parameter's current value
        // or colour is passed to the track as the default for that name.
        if (!HasAnyAnimatedParam()) return;
        foreach (var p in Parameters)
        {
            if (p.IsColorParameter)
                p.ColorHex = KeyframeTrack!.SampleColor(time, p.Name, p.ColorHex);
            else
                p.Value = KeyframeTrack!.Sample(time, p.Name, p.Value);
        }
    }

    /// <summary>
    /// Stores the current parameter values as a keyframe at the given time.
    /// </summary>
    public void RecordKeyframeForAnimatedParameters(double time)
    {
        // Creates the track on first recording. Numeric and colour parameters go into separate
        // case-insensitive dictionaries, so two parameters whose names differ only in case make
        // ToDictionary throw.
        KeyframeTrack ??= new EffectKeyframeTrack();
        var values = Parameters.Where(p => !p.IsColorParameter).ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase);
        var colors = Parameters.Where(p => p.IsColorParameter).ToDictionary(p => p.Name, p => p.ColorHex, StringComparer.OrdinalIgnoreCase);
        KeyframeTrack.AddOrUpdate(time, values, colors);
        // AddOrUpdate mutates the existing track, so the property-change notification is raised by
        // hand for bindings to re-read it.
        RefreshKeyframeTimes();
    }

    public void RefreshKeyframeTimes()
    {
        IsAnimated = KeyframeTrack?.IsAnimated ?? false;
        // Raised even though the reference is unchanged, so bindings re-query the track's
        // keyframes.
        OnPropertyChanged(nameof(KeyframeTrack));
    }

    /// <summary>
    /// Shows only the parameters of the transformation effect that apply; all of them are kept.
    /// </summary>
    public void UpdateTransformationVisibility() => OnPropertyChanged(nameof(Parameters));

    public void RefreshEffectPresetNames(IEnumerable<string> names)
    {
        // The collection's contents are replaced in the given order.
        EffectPresetNames.Clear();
        foreach (var n in names) EffectPresetNames.Add(n);
    }

    #endregion

    #region Gradient map

    /// <summary>
    /// Reads the raw "position:#hex;..." text; it is empty when the parameter is missing.
    /// </summary>
    public string GradientData => GetParam(GradientStopsParam)?.ColorHex ?? string.Empty;
    public double GradientMapStrength => GetParamValue(HistoryEffectNames.Strength(), 1.0);
    /// <summary>
    /// The blend mode is a numeric parameter value, with 0 when the GradientType parameter is
    /// absent.
    /// </summary>
    public double GradientMapBlendMode => GetParamValue(HistoryEffectNames.GradientType(), 0.0);

    /// <summary>
    /// Loads the stops from the GradientStops parameter ("position:#AARRGGBB;..."), or starts a
    /// black-to-white gradient when there is none.
    /// </summary>
    public void InitOrLoadGradientStops()
    {
        GradientStops.Clear();
        // For example, "0.5:#FF336699" parses to position 0.5 and ARGB 0xFF336699, which gives A
        // 255, R 51, G 102 and B 153.
        foreach (var part in GradientData.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = part.Split(':');
            // Entries with the wrong shape or an unparsable position are skipped silently.
            // Positions are not clamped when loaded.
            if (kv.Length != 2 || !double.TryParse(kv[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var pos)) continue;
            var hex = kv[1].TrimStart('#');
            // Only eight-digit hex strings are accepted; six-digit RGB entries are skipped.
            if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb)) continue;
            GradientStops.Add(new GradientMapStop { Position = pos, A = (byte)(argb >> 24), R = (byte)(argb >> 16), G = (byte)(argb >> 8), B = (byte)argb });
        }
        // Fewer than two valid stops discards even the one that parsed and starts a black-to-white
        // gradient instead.
        if (GradientStops.Count < 2)
        {
            GradientStops.Clear();
            GradientStops.Add(new GradientMapStop { Position = 0, R = 0, G = 0, B = 0 });
            GradientStops.Add(new GradientMapStop { Position = 1, R = 255, G = 255, B = 255 });
        }
        SortGradientStops();
    }

    public void SyncGradientDataToParameter()
    {
        var p = GetParam(GradientStopsParam);
        if (p == null)
        {
            // A text-carrying parameter with MaxValue and Step of 0, created on the first sync.
            p = new EffectParameter { Name = GradientStopsParam, DisplayName = GradientStopsParam, MaxValue = 0, Step = 0 };
            Parameters.Add(p);
        }
        // The "R" round-trip format and the invariant culture keep positions exact on reload. The
        // ';' and ':' separators match what InitOrLoadGradientStops splits on.
        p.ColorHex = string.Join(";", GradientStops.Select(s => s.Position.ToString("R", CultureInfo.InvariantCulture) + ":" + s.Hex));
        // Raised by hand because the text changed on the parameter, not through a GradientData
        // setter.
        OnPropertyChanged(nameof(GradientData));
    }

    public void SortGradientStops()
    {
        // OrderBy is stable, so stops at equal positions keep their relative order.
        var sorted = GradientStops.OrderBy(s => s.Position).ToList();
        for (int i = 0; i < sorted.Count; i++)
        {
            sorted[i].Number = i + 1;
            int at = GradientStops.IndexOf(sorted[i]);
            // After step i, slots 0..i hold the sorted prefix. For example, positions [0.8, 0.2,
            // 0.5] become [0.2, 0.8, 0.5] and then [0.2, 0.5, 0.8], numbered 1, 2 and 3.
            if (at != i) GradientStops.Move(at, i);
        }
    }

    /// <summary>
    /// Adds a stop at the position (or halfway into the widest gap when negative), with the
    /// given colour or the colour already shown there.
    /// </summary>
    public void AddGradientStop(double position, GradientMapStop? template)
    {
        if (position < 0)
        {
            var s = GradientStops.OrderBy(x => x.Position).ToList();
            // Picks the first widest gap, since OrderByDescending is stable. For example, stops at
            // 0, 0.2 and 1 give gaps 0.2 and 0.8, so gap is 1 and the position is 0.6. With fewer
            // than two stops the range is empty and 0.5 is used.
            int gap = Enumerable.Range(0, Math.Max(0, s.Count - 1)).OrderByDescending(i => s[i + 1].Position - s[i].Position).FirstOrDefault();
            position = s.Count >= 2 ? (s[gap].Position + s[gap + 1].Position) / 2 : 0.5;
        }
        // The nearest stop is found before clamping. With no template and no stops, the new stop
        // is opaque mid-grey (128).
        var near = template ?? GradientStops.OrderBy(x => Math.Abs(x.Position - position)).FirstOrDefault();
        var stop = new GradientMapStop { Position = Math.Clamp(position, 0, 1), A = near?.A ?? 255, R = near?.R ?? 128, G = near?.G ?? 128, B = near?.B ?? 128 };
        GradientStops.Add(stop);
        SortGradientStops();
        // Selects the new stop before syncing, so the saved text already includes it.
        SelectGradientStop(stop);
        SyncGradientDataToParameter();
    }

    /// <summary>
    /// Removes the given stop, or the selected one; a gradient keeps at least two stops.
    /// </summary>
    public void RemoveGradientStop(GradientMapStop? stop)
    {
        stop ??= SelectedGradientStop;
        // Keeps at least two stops. Removing a stop that is not in the collection still resets the
        // selection and re-syncs.
        if (stop == null || GradientStops.Count <= 2) return;
        GradientStops.Remove(stop);
        SortGradientStops();
        SelectGradientStop(GradientStops.FirstOrDefault());
        SyncGradientDataToParameter();
    }

    public void ReverseGradientStops()
    {
        // Mirrors each position, so 0.2 becomes 0.8. Re-sorting then fixes the order and the
        // numbering.
        foreach (var s in GradientStops) s.Position = 1 - s.Position;
        SortGradientStops();
        SyncGradientDataToParameter();
    }

    public void DistributeGradientStops()
    {
        int n = GradientStops.Count;
        // Uses the current collection order without re-sorting, so four stops land at 0, 1/3, 2/3
        // and 1.
        for (int i = 0; i < n; i++) GradientStops[i].Position = n > 1 ? (double)i / (n - 1) : 0;
        SyncGradientDataToParameter();
    }

    public void SelectGradientStop(GradientMapStop? stop)
    {
        // If the stop is not in the collection, no stop is flagged, yet SelectedGradientStop is
        // still set to it.
        foreach (var s in GradientStops) s.IsSelected = ReferenceEquals(s, stop);
        SelectedGradientStop = stop;
    }

    public void SelectNextGradientStop() => StepGradientStop(1);
    public void SelectPreviousGradientStop() => StepGradientStop(-1);

    private void StepGradientStop(int step)
    {
        if (GradientStops.Count == 0) return;
        int i = SelectedGradientStop == null ? -1 : GradientStops.IndexOf(SelectedGradientStop);
        // The double modulo handles C#'s negative remainders. With three stops and none selected,
        // step +1 picks index 0 and step -1 gives ((-2 % 3) + 3) % 3 = 1.
        SelectGradientStop(GradientStops[((i + step) % GradientStops.Count + GradientStops.Count) % GradientStops.Count]);
    }

    #endregion

    #region Masks

    /// <summary>
    /// Loads the masks from the MasksData parameter; masks already loaded are kept unless
    /// forceReload. Without saved data a new mask effect gets one rectangle; a forced reload
    /// (a loaded project, a clone) keeps what the data holds.
    /// </summary>
    public void InitOrLoadMasks(bool forceReload = false)
    {
        // Masks already in memory win over the saved text unless a reload is forced.
        if (!forceReload && Masks.Count > 0) return;
        // Unsubscribes before clearing, so discarded masks can no longer trigger saves.
        foreach (var m in Masks) m.PropertyChanged -= OnMaskItemPropertyChanged;
        Masks.Clear();
        var json = GetParam(MasksDataParam)?.ColorHex;
        List<MaskItem>? loaded = null;
        if (!string.IsNullOrWhiteSpace(json))
        {
            // Malformed JSON leaves loaded null; only JsonException is caught. The text "null"
            // also yields null.
            try { loaded = JsonSerializer.Deserialize<List<MaskItem>>(json); } catch (JsonException) { }
        }
        // Without forcing, missing or bad data gives one rectangle, which is not saved until a
        // later NotifyMasksChanged. A forced load of bad data leaves no masks.
        if (loaded == null && !forceReload) loaded = new List<MaskItem> { new MaskItem { ShapeType = MaskShapeType.Rectangle } };
        foreach (var m in loaded ?? new List<MaskItem>())
        {
            m.PropertyChanged += OnMaskItemPropertyChanged;
            Masks.Add(m);
        }
        // Selects the first mask, or null when there are none; either way MasksChanged fires.
        SelectMask(Masks.FirstOrDefault());
    }

    public void SaveMasksData()
    {
        var p = GetParam(MasksDataParam);
        if (p == null)
        {
            p = new EffectParameter { Name = MasksDataParam, DisplayName = MasksDataParam, MaxValue = 0, Step = 0 };
            Parameters.Add(p);
        }
        // The whole list is re-serialised with default JsonSerializer options on each call.
        p.ColorHex = JsonSerializer.Serialize(Masks.ToList());
    }

    public void OnMaskItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only edits to the selected mask update the invert state, but every edit re-saves and
        // notifies.
        if (ReferenceEquals(sender, SelectedMaskItem)) SyncParametersFromSelectedMask();
        NotifyMasksChanged();
    }

    public void NotifyMasksChanged()
    {
        SaveMasksData();
        MasksChanged?.Invoke();
    }

    public void SelectMask(MaskItem? mask)
    {
        foreach (var m in Masks) m.IsSelected = ReferenceEquals(m, mask);
        // Set before syncing, because the sync reads SelectedMaskItem.
        SelectedMaskItem = mask;
        SyncParametersFromSelectedMask();
        MasksChanged?.Invoke();
    }

    public void CycleSelectedMask(int step)
    {
        if (Masks.Count == 0) return;
        int i = SelectedMaskItem == null ? -1 : Masks.IndexOf(SelectedMaskItem);
        // Wraps in both directions with the same arithmetic as StepGradientStop.
        SelectMask(Masks[((i + step) % Masks.Count + Masks.Count) % Masks.Count]);
    }

    public void DeleteSelectedMask()
    {
        if (SelectedMaskItem == null) return;
        SelectedMaskItem.PropertyChanged -= OnMaskItemPropertyChanged;
        Masks.Remove(SelectedMaskItem);
        // After removal, the last remaining mask is selected; the save in NotifyMasksChanged then
        // persists the deletion.
        SelectMask(Masks.LastOrDefault());
        NotifyMasksChanged();
    }

    /// <summary>
    /// Mirrors the selected mask's invert flag into the effect and its Invert parameter.
    /// </summary>
    public void SyncParametersFromSelectedMask()
    {
        // The flag stops a nested call if setting these values leads back here.
        if (SelectedMaskItem == null || IsSyncingMaskParams) return;
        IsSyncingMaskParams = true;
        try
        {
            IsMaskInverted = SelectedMaskItem.IsInverted;
            SelectedShapeType = SelectedMaskItem.ShapeType;
            // Stored as 1.0 or 0.0; SetParamValue ignores the write when the effect has no Invert
            // parameter.
            SetParamValue(HistoryEffectNames.Invert(), SelectedMaskItem.IsInverted ? 1.0 : 0.0);
        }
        finally { IsSyncingMaskParams = false; }
    }

    /// <summary>
    /// Turns a rectangle or ellipse mask into a freeform path with the same outline, so its points
    /// can be edited one by one. Ellipses get four bezier-curved sides.
    /// </summary>
    public static void ConvertMaskToFreeformPoints(MaskItem mask)
    {
        // For example, X=10, Y=20, Width=100 and Height=50 give l=10, t=20, r=110, b=70, cx=60 and
        // cy=45.
        double l = mask.X, t = mask.Y, r = mask.X + mask.Width, b = mask.Y + mask.Height;
        double cx = (l + r) / 2, cy = (t + b) / 2;
        // A circle becomes the four side midpoints, clockwise from the top, each with its control
        // point at the next box corner. In the example above, top (60,20) has control (110,20).
        // Any other shape, even one already freeform, becomes the four bounding corners.
        var points = mask.ShapeType == MaskShapeType.Circle
            ? new List<MaskPoint>
            {
                new() { X = cx, Y = t, HasControlPoint = true, ControlX = r, ControlY = t },
                new() { X = r, Y = cy, HasControlPoint = true, ControlX = r, ControlY = b },
                new() { X = cx, Y = b, HasControlPoint = true, ControlX = l, ControlY = b },
                new() { X = l, Y = cy, HasControlPoint = true, ControlX = l, ControlY = t },
            }
            : new List<MaskPoint> { new() { X = l, Y = t }, new() { X = r, Y = t }, new() { X = r, Y = b }, new() { X = l, Y = b } };
        mask.Points = points;
        mask.ShapeType = MaskShapeType.Freeform;
        // Points are assigned and the type switched before the bounds are recomputed from the new
        // points.
        mask.UpdateBoundsFromPoints();
    }

    #endregion

    /// <summary>
    /// A deep copy with the same Id; parameters, keyframes, masks and gradient stops are copied.
    /// </summary>
    public ClipEffect Clone()
    {
        // Copies identity, settings and a cloned track; selection, drag, interaction and
        // stabilizing-progress state are not copied.
        var c = new ClipEffect
        {
            Id = Id, Name = Name, Category = Category, SubCategory = SubCategory, Description = Description,
            IconGeometry = IconGeometry, IsEnabled = IsEnabled, IsExpanded = IsExpanded, Order = Order,
            CustomName = CustomName, KeyColorHex = KeyColorHex, EffectId = EffectId, EffectType = EffectType,
            IsStabilized = IsStabilized, ShakeTolerance = ShakeTolerance, SmoothLevel = SmoothLevel,
            StabilizeSpeed = StabilizeSpeed, Crop = Crop, Zoom = Zoom, CheerDepth = CheerDepth,
            ThinningConcentration = ThinningConcentration, OriginalMediaFilePath = OriginalMediaFilePath,
            RasterizedMaskPath = RasterizedMaskPath, MaskInputIndex = MaskInputIndex, EditTime = EditTime,
            TrackDuration = TrackDuration, KeyframeTrack = KeyframeTrack?.Clone(),
        };
        // Flushes the source's live masks into its own parameters first, which adds the MasksData
        // parameter to the source if it is missing.
        if (IsMask) SaveMasksData();
        // Syncs only when stops are loaded, so unloaded stops cannot overwrite the saved text with
        // nothing.
        if (IsGradientMap && GradientStops.Count > 0) SyncGradientDataToParameter();
        foreach (var p in Parameters) c.Parameters.Add(p.Clone());
        foreach (var n in EffectPresetNames) c.EffectPresetNames.Add(n);
        // A forced reload gives the copy exactly the saved masks, without a default rectangle.
        if (IsMask) c.InitOrLoadMasks(true);
        // Rebuilds the copy's stops from the copied text; without valid text, the copy starts
        // black-to-white.
        if (IsGradientMap) c.InitOrLoadGradientStops();
        return c;
    }
}
