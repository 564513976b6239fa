/*
 * Edits the animated position, scale, rotation and 3D transform of whichever clip the accessors
 * return, by writing keyframes into that clip's motion track at a clip-local edit time. The nine
 * transform setters all go through SetAnimatedValue. It snapshots the clip once into
 * pendingBefore, writes a key holding all nine current values, and restarts a 500 ms
 * DispatcherTimer whose tick records one undo entry for every change since that snapshot. Discrete
 * operations such as adding, deleting, pasting, resetting, changing easing and applying presets
 * first flush any pending undo, then take their own snapshot and record an entry at once. Refresh
 * and SeekEditTime reload the backing fields from ResolveTransform while isRefreshing is set, so
 * the notifications they raise are not taken back as edits. Presets store key times as fractions
 * of clip duration, so one preset stretches to clips of any length.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Controls;
using WelvoVan.Models;
using WelvoVan.Services;

namespace WelvoVan.ViewModels;

/// <summary>
/// Bindable surface of the transformation editor.
/// Exposes the selected clip's animated transform as per-component, animatable
/// controls: changing a parameter writes a motion keyframe at the edit time,
/// and consecutive changes are grouped into one undo step after a short pause.
/// </summary>
public partial class TransformationEditorViewModel : ObservableObject
{
    /// <summary>
    /// Invoked on every use through the Timeline property, so the editor always works on whatever
    /// timeline the delegate currently returns.
    /// </summary>
    private readonly Func<TimelineViewModel?> timelineAccessor;
    private readonly Func<TimelineClip?> clipAccessor;
    private readonly Action refreshPreview;
    private readonly ITransformationPresetService presets;
    /// <summary>
    /// Receives a suggested name and a flag that is false when saving and true when renaming; a
    /// null or blank result cancels, and with no delegate both save and rename stop early.
    /// </summary>
    private readonly Func<string, bool, string?>? askForPresetName;
    /// <summary>
    /// Clip state before the first of a run of grouped edits; non-null means an undo entry is still
    /// owed, and CommitPendingUndo records and clears it.
    /// </summary>
    private ClipSnapshot? pendingBefore;
    /// <summary>
    /// True while Refresh or SeekEditTime write backing fields and raise notifications; the
    /// setters, SeekEditTime and preview refresh return early while it is set.
    /// </summary>
    private bool isRefreshing;
    /// <summary>
    /// Created on first use and restarted by every grouped edit, so the undo entry is recorded only
    /// after a pause of BeforeTimerSafetyMs.
    /// </summary>
    private DispatcherTimer? commitTimer;
    /// <summary>
    /// Description for the grouped undo entry; the last edit in a run overwrites it, so the entry
    /// is named after the last channel changed.
    /// </summary>
    private string activeUndoName = WelvoVan.Strings.TransformationKeyframeName;
    private readonly Func<(double Width, double Height)> projectSizeAccessor;
    /// <summary>
    /// When this returns true, Refresh takes the edit time from the timeline playhead; when it is
    /// null or returns false, the editor keeps its own edit time.
    /// </summary>
    private readonly Func<bool>? isSyncTimelinePlayheadAccessor;

    public TransformationEditorViewModel(
        Func<TimelineViewModel?> timelineAccessor,
        Func<TimelineClip?> clipAccessor,
        Func<(double Width, double Height)> projectSizeAccessor,
        Action onPreviewRefresh,
        ITransformationPresetService? presets = null,
        Func<string, bool, string?>? askForPresetName = null,
        Func<bool>? isSyncTimelinePlayheadAccessor = null)
    {
        this.timelineAccessor = timelineAccessor;
        this.clipAccessor = clipAccessor;
        this.projectSizeAccessor = projectSizeAccessor;
        this.refreshPreview = onPreviewRefresh;
        this.presets = presets ?? new TransformationPresetService();
        this.askForPresetName = askForPresetName;
        this.isSyncTimelinePlayheadAccessor = isSyncTimelinePlayheadAccessor;
    }

    private TimelineViewModel? Timeline => timelineAccessor();
    private TimelineClip? Clip => clipAccessor();
    /// <summary>
    /// Floored at 0.0001 so every Math.Clamp(x, 0, TrackDuration) gets a valid range even for a
    /// zero-length clip; 5 seconds is used when no clip is set.
    /// </summary>
    public double TrackDuration => Math.Max(0.0001, Clip?.Duration.TotalSeconds ?? 5);

    /// <summary>
    /// Sorted, distinct times of both motion and crop keys, rebuilt by RefreshKeyframeTimes.
    /// </summary>
    public ObservableCollection<double> KeyframeTimes { get; } = [];
    public ObservableCollection<KeyEasingInfo> KeyEasings { get; } = [];

    private double editTime;
    /// <summary>Clip-local time being edited; setting it resolves the transform at that time.</summary>
    public double EditTime
    {
        get => editTime;
        // Assigning the edit time never writes a key; SeekEditTime clamps it and reloads every
        // transform value at the new time.
        set => SeekEditTime(value);
    }

    private double posX;
    public double PositionX
    {
        get => posX;
        // Each transform setter routes to SetAnimatedValue, which writes a keyframe at EditTime
        // instead of only storing the field; the string is the undo description for that channel.
        set => SetAnimatedValue(value, ref posX, nameof(PositionX), WelvoVan.Strings.TransformationPositionName);
    }

    private double posY;
    public double PositionY
    {
        get => posY;
        set => SetAnimatedValue(value, ref posY, nameof(PositionY), WelvoVan.Strings.TransformationPositionName);
    }

    private double scale = 1;
    public double Scale
    {
        get => scale;
        set => SetAnimatedValue(value, ref scale, nameof(Scale), WelvoVan.Strings.TransformationScaleName);
    }

    private double rotation;
    public double Rotation
    {
        get => rotation;
        set => SetAnimatedValue(value, ref rotation, nameof(Rotation), WelvoVan.Strings.TransformationRotationName);
    }

    private double rotX;
    public double RotationX
    {
        get => rotX;
        set => SetAnimatedValue(value, ref rotX, nameof(RotationX), WelvoVan.Strings.TransformationRotateXName);
    }

    private double rotY;
    public double RotationY
    {
        get => rotY;
        set => SetAnimatedValue(value, ref rotY, nameof(RotationY), WelvoVan.Strings.TransformationRotateYName);
    }

    private double rotZ;
    public double RotationZ
    {
        get => rotZ;
        set => SetAnimatedValue(value, ref rotZ, nameof(RotationZ), WelvoVan.Strings.TransformationRotateZName);
    }

    private double scaleZ = 1;
    public double ScaleZ
    {
        get => scaleZ;
        set => SetAnimatedValue(value, ref scaleZ, nameof(ScaleZ), WelvoVan.Strings.TransformationScaleZName);
    }

    private double posZ;
    public double PositionZ
    {
        get => posZ;
        set => SetAnimatedValue(value, ref posZ, nameof(PositionZ), WelvoVan.Strings.TransformationPositionZName);
    }

    private (double Width, double Height) ProjectSize
    {
        get
        {
            // Falls back to 1920×1080 when the accessor throws, so the slider bounds below stay
            // usable.
            try { return projectSizeAccessor(); }
            catch { return (1920, 1080); }
        }
    }

    /// <summary>
    /// Bounds are centred on zero, extending half the project size each way; a 1920-wide project
    /// gives -960 to 960.
    /// </summary>
    public double MinX => -ProjectSize.Width / 2;
    public double MaxX => ProjectSize.Width / 2;
    public double MinY => -ProjectSize.Height / 2;
    public double MaxY => ProjectSize.Height / 2;
    public double MinScale => 0.1;
    public double MaxScale => 10;
    public double MinRotation => -180;
    public double MaxRotation => 180;

    /// <summary>
    /// Resets go through the property setters, so each one writes a keyframe at EditTime and joins
    /// the grouped undo rather than changing static clip values.
    /// </summary>
    [RelayCommand]
    public void ResetPositionX() => PositionX = 0;
    [RelayCommand]
    public void ResetPositionY() => PositionY = 0;
    [RelayCommand]
    public void ResetScale() => Scale = 1;
    [RelayCommand]
    public void ResetRotation() => Rotation = 0;
    [RelayCommand]
    public void ResetRotationX() => RotationX = 0;
    [RelayCommand]
    public void ResetRotationY() => RotationY = 0;
    [RelayCommand]
    public void ResetRotationZ() => RotationZ = 0;
    [RelayCommand]
    public void ResetScaleZ() => ScaleZ = 1;
    [RelayCommand]
    public void ResetPositionZ() => PositionZ = 0;

    /// <summary>Resets all 3D transform channels to their neutral values.</summary>
    [RelayCommand]
    public void Reset3D()
    {
        // Each assignment is a separate SetAnimatedValue call sharing one pendingBefore, so the
        // whole reset lands in a single grouped undo entry, named after the last channel that
        // actually changed.
        PositionX = 0;
        PositionY = 0;
        RotationX = 0;
        RotationY = 0;
        RotationZ = 0;
        ScaleZ = 1;
        PositionZ = 0;
    }

    private void SetAnimatedValue(double value, ref double field, string propertyName, string undoName)
    {
        // Skips notifications raised during Refresh or SeekEditTime, when bound controls may write
        // values back that are not user edits.
        if (isRefreshing) return;
        // A change smaller than 0.0001 counts as no change, so re-entering the same value writes
        // no key.
        if (Math.Abs(field - value) < 0.0001) return;

        var clip = Clip;
        var tl = Timeline;
        if (clip is null || tl is null) return;

        // Only the first edit of a run takes a snapshot; later edits reuse it, so undo returns to
        // the state before the whole run.
        pendingBefore ??= ClipSnapshot.Capture(clip);

        // The field must hold the new value before AddOrUpdate, because that call reads all nine
        // properties, which return the backing fields.
        field = value;
        var track = tl.EnsureMotionTrack(clip);
        if (track is null) return;
        // Writes the whole current transform at EditTime, not only the changed channel, so the key
        // fully describes the pose at that time.
        track.AddOrUpdate(EditTime, PositionX, PositionY, Scale, Rotation,
            RotationX, RotationY, RotationZ, ScaleZ, PositionZ, Easing);

        clip.NotifyMotionTrackChanged();
        activeUndoName = undoName;

        // Each edit pushes the undo commit another 500 ms out; a drag with no pause longer than
        // that becomes one undo step.
        EnsureCommitTimer();
        // The edit may have created a new key, so the time and easing lists are rebuilt.
        RefreshKeyframeTimes();
        // Raised by hand because the value was written through the ref parameter rather than
        // through SetProperty.
        OnPropertyChanged(propertyName);
        RequestPreviewRefresh();
    }

    private void EnsureCommitTimer()
    {
        // The tick handler stops the timer before committing, so it fires once per run and is
        // restarted by the next edit.
        if (commitTimer is null)
        {
            commitTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(BeforeTimerSafetyMs) };
            commitTimer.Tick += (_, _) =>
            {
                commitTimer.Stop();
                CommitPendingUndo();
            };
        }

        // Stop followed by Start restarts the countdown from the full interval.
        commitTimer.Stop();
        commitTimer.Start();
    }

    /// <summary>
    /// Records one entry from pendingBefore to the clip's current state and clears the snapshot.
    /// Discrete operations call this first, so an unfinished slider run is not merged into their
    /// own entry.
    /// </summary>
    public void CommitPendingUndo()
    {
        commitTimer?.Stop();
        var clip = Clip;
        if (clip is not null && pendingBefore is not null)
        {
            RecordUndo(clip, pendingBefore, activeUndoName);
            pendingBefore = null;
        }
    }

    private void RequestPreviewRefresh()
    {
        // Skipped during refresh; SeekEditTime asks again once its flag is cleared.
        if (isRefreshing) return;
        try
        {
            // Exceptions from the preview callback are swallowed, so a preview failure does not
            // abort an edit that is already applied to the track.
            refreshPreview();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Two times within 0.02 s count as the same key; selecting 1.01 finds a key at 1.00.
    /// </summary>
    private const double SameKeyframeToleranceSeconds = 0.02;
    private const double NumericEpsilon = 0.0001;
    /// <summary>
    /// A move shorter than 0.5 ms is skipped, so a click without a real drag changes nothing.
    /// </summary>
    private const double MoveTimeEpsilon = 0.0005;
    private const int BeforeTimerSafetyMs = 500;

    private string easing = WelvoVan.Models.TransitionRegistry.DefaultId;
    public string[] EasingOptions { get; } = WelvoVan.Models.TransitionKind.Easings;

    public string Easing
    {
        get => easing;
        set
        {
            // Refresh and SeekEditTime write the backing field directly, so only user changes
            // reach ApplyEasingToKey.
            if (easing == value) return;
            easing = value;
            OnPropertyChanged();
            ApplyEasingToKey();
        }
    }

    /// <summary>
    /// Changes only a key within 0.02 s of EditTime. With no key there, the chosen easing is just
    /// remembered and is used by the next key written at this time. A change records its own undo
    /// entry.
    /// </summary>
    private void ApplyEasingToKey()
    {
        CommitPendingUndo();
        var clip = Clip;
        if (clip?.MotionTrack is null) return;
        var key = clip.MotionTrack.KeyframeNear(EditTime, SameKeyframeToleranceSeconds);
        // An unchanged easing records no undo entry.
        if (key is null || key.Easing == Easing) return;

        var before = ClipSnapshot.Capture(clip);
        key.Easing = Easing;
        clip.NotifyMotionTrackChanged();
        RecordUndo(clip, before, WelvoVan.Strings.TransformationPresetCreateName);
        RequestPreviewRefresh();
    }

    /// <summary>Inserts a key at <see cref="EditTime"/> from the current transform.</summary>
    [RelayCommand]
    public void AddKeyAtEditTime()
    {
        // Flushes any slider run first, so the new key gets its own undo entry.
        CommitPendingUndo();
        var clip = Clip;
        var tl = Timeline;
        if (clip is null || tl is null) return;

        var before = ClipSnapshot.Capture(clip);
        var track = tl.EnsureMotionTrack(clip);
        if (track is null) return;
        // The key takes the interpolated transform resolved at EditTime, which freezes the current
        // animated pose into a key.
        var sample = clip.ResolveTransform(EditTime);
        track.AddOrUpdate(EditTime, sample.PositionX, sample.PositionY,
            sample.Scale, sample.Rotation,
            sample.RotationX, sample.RotationY, sample.RotationZ,
            sample.ScaleZ, sample.PositionZ, Easing);

        clip.NotifyMotionTrackChanged();
        RecordUndo(clip, before, WelvoVan.Strings.TransformationKeyframeName);

        // Reloads fields and keyframe times so the new key shows in the editor.
        Refresh();
        RequestPreviewRefresh();
    }

    public ObservableCollection<string> PresetNames { get; } = [];

    private string? selectedPreset;
    public string? SelectedPreset
    {
        get => selectedPreset;
        set
        {
            // Selecting a non-blank name applies the preset at once. Paths that only need to show
            // a name write the backing field directly to avoid that.
            if (selectedPreset == value) return;
            selectedPreset = value;
            OnPropertyChanged();
            if (!string.IsNullOrWhiteSpace(value))
                ApplyPreset(value);
        }
    }

    /// <summary>
    /// Reads names from the preset service; the bound list is left untouched when names and order
    /// are unchanged.
    /// </summary>
    private void LoadPresetNames()
    {
        var names = presets.Presets.Select(p => p.Name).ToList();
        if (names.SequenceEqual(PresetNames)) return;

        var previous = selectedPreset;
        PresetNames.Clear();
        foreach (var n in names) PresetNames.Add(n);

        // Keeps the old selection only if that name still exists. The backing field is written, so
        // no preset is applied here.
        if (previous != null && PresetNames.Contains(previous))
            selectedPreset = previous;
        else
            selectedPreset = null;

        OnPropertyChanged(nameof(SelectedPreset));
    }

    [RelayCommand]
    public void SavePreset()
    {
        var clip = Clip;
        if (clip is null) return;
        var track = clip.MotionTrack;
        // A clip with no keys first gets one key at time 0 from its static values, so the preset
        // has something to store; scale values of zero or less become 1.
        if (track is null || !track.HasKeyframes)
        {
            track = Timeline?.EnsureMotionTrack(clip);
            track?.AddOrUpdate(0, clip.PositionX, clip.PositionY,
                clip.Scale <= 0 ? 1 : clip.Scale, clip.Rotation,
                clip.RotationX, clip.RotationY, clip.RotationZ,
                clip.ScaleZ <= 0 ? 1 : clip.ScaleZ, clip.PositionZ,
                WelvoVan.Models.TransitionRegistry.DefaultId);
        }
        if (track is null || !track.HasKeyframes) return;

        // The prompt is pre-filled with the first free default name; a blank or cancelled answer
        // stops without saving.
        var name = askForPresetName?.Invoke(NextPresetName(), false);
        if (string.IsNullOrWhiteSpace(name)) return;
        var duration = Math.Max(0.0001, clip.Duration.TotalSeconds);

        var preset = new TransformationPreset
        {
            Name = name.Trim(),
            CreatedUtc = DateTime.UtcNow
        };

        // Key times are stored as fractions of clip duration clamped to 0–1. A key at 2.5 s in a
        // 10 s clip becomes 0.25, and lands at 1 s when applied to a 4 s clip.
        foreach (var keyframe in track.Keyframes.OrderBy(k => k.Time))
        {
            var presetKey = new TransformationPresetKey
            {
                TimeFraction = Math.Clamp(keyframe.Time / duration, 0, 1),
                PositionX = keyframe.PositionX,
                PositionY = keyframe.PositionY,
                Scale = keyframe.Scale,
                Rotation = keyframe.Rotation,
                RotationX = keyframe.RotationX,
                RotationY = keyframe.RotationY,
                RotationZ = keyframe.RotationZ,
                ScaleZ = keyframe.ScaleZ,
                PositionZ = keyframe.PositionZ,
                Easing = keyframe.Easing
            };

            var cropTrack = clip.CropTrack;
            if (cropTrack is not null && cropTrack.HasKeyframes)
            {
                // A crop key within 0.02 s of the motion key is saved with it; crop keys with no
                // motion key nearby are not saved.
                var cropKey = cropTrack.KeyframeNear(keyframe.Time, SameKeyframeToleranceSeconds);
                if (cropKey is not null)
                {
                    presetKey.HasCrop = true;
                    presetKey.CropLeft = cropKey.Left;
                    presetKey.CropTop = cropKey.Top;
                    presetKey.CropRight = cropKey.Right;
                    presetKey.CropBottom = cropKey.Bottom;
                    presetKey.CropCornerRadius = cropKey.CornerRadius;
                    presetKey.CropRotation = cropKey.Rotation;
                    presetKey.CropFeather = cropKey.Feather;
                }
            }

            preset.Keys.Add(presetKey);
        }

        presets.Save(preset);
        LoadPresetNames();
        // Assigning through the setter applies the saved preset when its name differs from the
        // current selection.
        SelectedPreset = preset.Name;
    }

    [RelayCommand]
    public void RenamePreset(TransformationPreset preset)
    {
        if (preset is null) return;
        var oldName = preset.Name;
        // Compared case-insensitively, matching how ApplyPreset looks presets up.
        var wasSelected = string.Equals(SelectedPreset, oldName, StringComparison.OrdinalIgnoreCase);

        var prompted = askForPresetName?.Invoke(oldName, true);
        if (string.IsNullOrWhiteSpace(prompted)) return;
        var newName = prompted.Trim();
        // Only an identical name stops here; a change of case alone still goes to the service.
        if (string.Equals(newName, oldName, StringComparison.Ordinal)) return;
        if (!presets.Rename(oldName, newName)) return;

        LoadPresetNames();
        // Reselects through the setter, which applies the renamed preset again to the clip.
        if (wasSelected) SelectedPreset = newName;
    }

    /// <summary>
    /// Case-insensitive. exceptName is left out of the check, so a preset being renamed does not
    /// clash with its own name.
    /// </summary>
    public bool IsPresetNameTaken(string candidate, string? exceptName = null)
        => presets.Presets.Any(p =>
            !string.Equals(p.Name, exceptName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(p.Name, candidate, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Tries the preset label with 1, 2, 3 and so on, returning the first free one. If all up to
    /// 9999 are taken, it falls back to a timestamp suffix.
    /// </summary>
    private string NextPresetName()
    {
        for (var i = 1; i < 10000; i++)
        {
            var candidate = $"{WelvoVan.Strings.TransformationPresetLabel} {i}";
            if (!IsPresetNameTaken(candidate)) return candidate;
        }
        return $"{WelvoVan.Strings.TransformationPresetLabel} {DateTime.Now:yyyyMMdd-HHmmss}";
    }

    public void ApplyPreset(string name, bool suppressApply = false, bool fillSelection = true)
    {
        // Only records the name as selected: no notification, no commit and no change to any clip.
        if (suppressApply)
        {
            selectedPreset = name;
            return;
        }

        CommitPendingUndo();

        var clip = Clip;
        var tl = Timeline;
        if (clip is null || tl is null) return;

        // Lookup is case-insensitive; a missing preset or one without keys stops after the pending
        // undo is flushed.
        var preset = presets.Presets.FirstOrDefault(p =>
            string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        if (preset is null || preset.Keys.Count == 0) return;

        EnsureEffectEnabled(clip, tl);

        // The backing field is written so the selection shows without re-entering ApplyPreset
        // through the setter.
        if (!string.Equals(selectedPreset, name, StringComparison.Ordinal))
        {
            selectedPreset = name;
            OnPropertyChanged(nameof(SelectedPreset));
        }

        var targets = tl.Tracks
            .SelectMany(t => t.Clips)
            .Where(c => c.IsSelected)
            .ToList();
        // The preset goes to every selected clip only when the edited clip is among them;
        // otherwise, or when the caller does not ask to fill the selection, it goes to the edited
        // clip alone.
        if (!fillSelection || targets.Count == 0 || !targets.Contains(clip))
            targets = [clip];

        foreach (var target in targets)
        {
            EnsureEffectEnabled(target, tl);
            var before = ClipSnapshot.Capture(target);
            var track = tl.EnsureMotionTrack(target);
            if (track is not null)
            {
                // Each target uses its own duration, so the same preset stretches to every clip's
                // length.
                var durationSeconds = Math.Max(0.0001, target.Duration.TotalSeconds);

                // Existing motion keys are cleared, so a preset replaces the animation instead of
                // merging with it.
                track.Keyframes.Clear();
                foreach (var key in preset.Keys.OrderBy(k => k.TimeFraction))
                {
                    // A fraction of 0.25 on an 8 s clip gives a key at 2 s; scale values of zero
                    // or less become 1, and a blank easing becomes the default.
                    var time = Math.Clamp(key.TimeFraction, 0, 1) * durationSeconds;
                    track.AddOrUpdate(time,
                        key.PositionX, key.PositionY, key.Scale <= 0 ? 1 : key.Scale, key.Rotation,
                        key.RotationX, key.RotationY, key.RotationZ,
                        key.ScaleZ <= 0 ? 1 : key.ScaleZ, key.PositionZ,
                        string.IsNullOrWhiteSpace(key.Easing) ? WelvoVan.Models.TransitionRegistry.DefaultId : key.Easing);
                }
                target.NotifyMotionTrackChanged();

                // The crop track is touched only when some preset key carries crop; it is then
                // enabled and fully replaced. Otherwise the clip's crop keys stay as they were.
                if (preset.Keys.Any(k => k.HasCrop))
                {
                    var cropTrack = tl.EnsureCropTrack(target);
                    cropTrack.Enabled = true;
                    cropTrack.Keyframes.Clear();
                    foreach (var key in preset.Keys.Where(k => k.HasCrop).OrderBy(k => k.TimeFraction))
                    {
                        var time = Math.Clamp(key.TimeFraction, 0, 1) * durationSeconds;
                        cropTrack.AddOrUpdate(time,
                            key.CropLeft, key.CropTop, key.CropRight, key.CropBottom,
                            key.CropCornerRadius, key.CropRotation, key.CropFeather,
                            string.IsNullOrWhiteSpace(key.Easing) ? WelvoVan.Models.TransitionRegistry.DefaultId : key.Easing);
                    }
                    target.NotifyCropTrackChanged();
                }

                // Stores the preset name on the clip and updates its motion clip name from it.
                target.SetMotionPresetName(preset.Name);
                target.RefreshMotionClipName(false);

                target.NotifyTransformChanged();
                // Every target clip gets its own undo entry.
                RecordUndo(target, before, WelvoVan.Strings.TransformationPresetApplyName);
            }
        }

        // Clears the key selection and moves the edit time to the start. Refresh then reloads
        // values, or takes the playhead time when synced.
        SetSelectedTimes([]);
        editTime = 0;
        OnPropertyChanged(nameof(EditTime));

        Refresh();
        RequestPreviewRefresh();
    }

    /// <summary>
    /// Creates the motion track if the clip has none, then enables it; if no track can be created,
    /// nothing changes.
    /// </summary>
    private void EnsureEffectEnabled(TimelineClip clip, TimelineViewModel vm)
    {
        var track = clip.MotionTrack;
        if (track is null)
        {
            track = vm.EnsureMotionTrack(clip);
            if (track is null) return;
        }

        track.Enabled = true;
        clip.NotifyEffectsChanged();
    }

    /// <summary>Clip-local times (seconds) of the currently selected keys.</summary>
    public ObservableCollection<double> SelectedTimes { get; } = [];

    /// <summary>Fires whenever <see cref="SelectedTimes"/> changes.</summary>
    public event Action? KeyframeSelectionChanged;

    /// <summary>
    /// This public overload always moves the playhead to the first given time.
    /// </summary>
    public void SetSelectedTimes(IEnumerable<double> times) => SetSelectedTimes(times, seekToFirst: true);

    private void SetSelectedTimes(IEnumerable<double> times, bool seekToFirst)
    {
        var list = times as IReadOnlyList<double> ?? times.ToList();
        SelectedTimes.Clear();
        foreach (var t in list) SelectedTimes.Add(t);
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged("HasMultipleSelection");
        KeyframeSelectionChanged?.Invoke();

        // Seeks to the first time in the caller's order, which need not be the earliest.
        if (seekToFirst && list.Count > 0)
            SeekPlayheadTo(list[0]);
    }

    /// <summary>
    /// Converts clip-local seconds to timeline time by adding the clip start and keeps the result
    /// inside the clip. Local 2.5 s on a clip starting at 10 s seeks to 12.5 s. A difference under
    /// 0.5 ms is skipped, so the playhead is not renotified for the same place.
    /// </summary>
    private void SeekPlayheadTo(double clipLocalSeconds)
    {
        var clip = Clip;
        var tl = Timeline;
        if (clip is null || tl is null) return;

        var local = Math.Clamp(clipLocalSeconds, 0, TrackDuration);
        var seekTo = clip.ClampInsideClip(clip.StartTime + TimeSpan.FromSeconds(local));
        if (Math.Abs((tl.PlayheadPosition - seekTo).TotalMilliseconds) < 0.5) return;
        tl.SetPlayhead(seekTo, notify: true);
    }

    public bool HasSelection => SelectedTimes.Count > 0;

    /// <summary>Adds a key at <paramref name="seconds"/> from the transform resolved at that time.</summary>
    public void AddKeyAt(double seconds)
    {
        CommitPendingUndo();
        var clip = Clip;
        var tl = Timeline;
        if (clip is null || tl is null) return;

        // Clamped to the clip so a request past either end adds a key at the boundary.
        var target = Math.Clamp(seconds, 0, TrackDuration);
        var before = ClipSnapshot.Capture(clip);
        var track = tl.EnsureMotionTrack(clip);
        if (track is null) return;
        var sample = clip.ResolveTransform(target);
        var added = track.AddOrUpdate(target, sample.PositionX, sample.PositionY,
            sample.Scale, sample.Rotation,
            sample.RotationX, sample.RotationY, sample.RotationZ,
            sample.ScaleZ, sample.PositionZ, Easing);

        clip.NotifyMotionTrackChanged();
        RecordUndo(clip, before, WelvoVan.Strings.TransformationKeyframeName);

        // Selects the key by the time of the key that AddOrUpdate returned, and moves the playhead
        // there.
        SetSelectedTimes([added.Time]);

        Refresh();
        RequestPreviewRefresh();
    }

    /// <summary>
    /// Moves keys from <c>move.From</c> to <c>move.To</c> (or copies when
    /// <paramref name="isCopy"/>).
    /// </summary>
    public void MoveKeys(IReadOnlyList<KeyframeMove> moves, bool isCopy = false)
    {
        // Each move finds a key within 0.02 s of From, clamps To to the clip and skips keys that
        // would barely move. If no grouped run is pending, a new snapshot is taken before any key
        // changes.
        var clip = Clip;
        if (clip?.MotionTrack is null || moves.Count == 0) return;

        pendingBefore ??= ClipSnapshot.Capture(clip);
        var track = clip.MotionTrack;
        var moved = false;
        // Re-adds are deferred until all removals are done, so a key moved onto another's old
        // time is not overwritten and then relocated by a later move in the same batch.
        var pending = new List<Action>();

        foreach (var move in moves)
        {
            var key = track.KeyframeNear(move.From, SameKeyframeToleranceSeconds);
            if (key is null) continue;
            var targetTime = Math.Clamp(move.To, 0, TrackDuration);
            if (Math.Abs(key.Time - targetTime) < MoveTimeEpsilon) continue;

            // Values are copied out before the key is removed; the deferred add below uses these
            // copies.
            var (px, py, s, r, rx, ry, rz, zs, pz, e) =
                (key.PositionX, key.PositionY, key.Scale, key.Rotation,
                 key.RotationX, key.RotationY, key.RotationZ,
                 key.ScaleZ, key.PositionZ, key.Easing);

            // For a copy the original key stays and only the re-add happens.
            if (!isCopy)
                track.Keyframes.Remove(key);

            pending.Add(() => track.AddOrUpdate(targetTime, px, py, s, r,
                rx, ry, rz, zs, pz, e));
            moved = true;
        }
        foreach (var add in pending) add();

        // With nothing moved, no notification or undo timer is started.
        if (!moved) return;

        clip.NotifyMotionTrackChanged();
        activeUndoName = isCopy
            ? WelvoVan.Strings.TransformationKeyCopyName
            : WelvoVan.Strings.TransformationKeyMoveName;
        EnsureCommitTimer();

        // The selection takes the clamped times, so keys dragged past either end are selected
        // where they now sit.
        var targetTimes = moves.Select(m => Math.Clamp(m.To, 0, TrackDuration)).ToList();
        // The selection follows the moved keys without moving the playhead.
        SetSelectedTimes(targetTimes, seekToFirst: false);
        Refresh();
        RequestPreviewRefresh();
    }

    /// <summary>Deletes every key currently selected.</summary>
    public void DeleteSelectedKeys()
    {
        // Each selected time removes the keys within 0.02 s of it; all removals share one undo
        // entry.
        CommitPendingUndo();
        var clip = Clip;
        if (clip?.MotionTrack is null || SelectedTimes.Count == 0) return;

        var before = ClipSnapshot.Capture(clip);
        var removedAny = false;
        foreach (var t in SelectedTimes.ToList())
        {
            if (clip.MotionTrack.RemoveNear(t, SameKeyframeToleranceSeconds)) removedAny = true;
        }
        if (!removedAny) return;

        clip.NotifyMotionTrackChanged();
        RecordUndo(clip, before, WelvoVan.Strings.TransformationKeyDeleteName);
        SetSelectedTimes([]);

        // The edit time returns to 0 because the keys that were selected no longer exist.
        editTime = 0;
        OnPropertyChanged(nameof(EditTime));
        Refresh();
        RequestPreviewRefresh();
    }

    /// <summary>
    /// Returns false when no key matches the selection, so CutSelectedKeys deletes only after a
    /// successful copy.
    /// </summary>
    public bool CopySelectedKeys()
    {
        var clip = Clip;
        if (clip?.MotionTrack is null || SelectedTimes.Count == 0) return false;
        var selected = clip.MotionTrack.Keyframes
            .Where(k => SelectedTimes.Any(t => Math.Abs(t - k.Time) <= SameKeyframeToleranceSeconds))
            .ToList();
        if (selected.Count == 0) return false;
        KeyframeClipboardService.CopyTransformation(selected);
        return true;
    }

    public void CutSelectedKeys()
    {
        if (CopySelectedKeys())
            DeleteSelectedKeys();
    }

    public bool CanPasteKeys()
        => KeyframeClipboardService.CanPaste(KeyframeType.Transformation);

    public void PasteKeysAt(double targetTime)
    {
        CommitPendingUndo();
        var clip = Clip;
        var vm = Timeline;
        if (clip is null || vm is null || KeyframeClipboardService.CopiedTransformationKeys == null || KeyframeClipboardService.CopiedTransformationKeys.Count == 0) return;

        var before = ClipSnapshot.Capture(clip);
        var track = vm.EnsureMotionTrack(clip);
        if (track is null) return;
        // Pasting enables the motion track even if it was switched off.
        track.Enabled = true;

        var keys = KeyframeClipboardService.CopiedTransformationKeys;
        // Pasted keys keep their spacing relative to the first copied key. Keys copied at 1.0 and
        // 1.5 and pasted at 4 land at 4.0 and 4.5, each clamped to the clip.
        var firstTime = keys[0].Time;
        var addedTimes = new List<double>();

        foreach (var k in keys)
        {
            var offset = k.Time - firstTime;
            var newTime = Math.Clamp(targetTime + offset, 0, TrackDuration);
            track.AddOrUpdate(newTime,
                k.PositionX, k.PositionY, k.Scale, k.Rotation,
                k.RotationX, k.RotationY, k.RotationZ, k.ScaleZ, k.PositionZ, k.Easing);
            addedTimes.Add(newTime);
        }

        clip.NotifyMotionTrackChanged();
        RecordUndo(clip, before, "Paste Transformation Keys");
        SetSelectedTimes(addedTimes);

        Refresh();
        RequestPreviewRefresh();
    }

    /// <summary>Sets the easing of every currently-selected key (no-op without selection).</summary>
    public void SetEasingForSelected(string easing)
    {
        CommitPendingUndo();
        var clip = Clip;
        if (clip?.MotionTrack is null || SelectedTimes.Count == 0)
            return;
        // A blank easing is ignored rather than written onto keys.
        if (string.IsNullOrWhiteSpace(easing)) return;

        var before = ClipSnapshot.Capture(clip);
        var changed = false;
        // Only keys whose easing actually differs count; if none change, no undo entry is
        // recorded.
        foreach (var t in SelectedTimes)
        {
            var key = clip.MotionTrack.KeyframeNear(t, SameKeyframeToleranceSeconds);
            if (key is null || key.Easing == easing) continue;
            key.Easing = easing;
            changed = true;
        }
        if (!changed) return;

        clip.NotifyMotionTrackChanged();
        RecordUndo(clip, before, WelvoVan.Strings.TransformationPresetCreateName);
        Refresh();
        RequestPreviewRefresh();
    }

    /// <summary>Resets the selected key back to neutral transform values (no-op if already neutral).</summary>
    public void ResetKey(double seconds)
    {
        // Resets values only; the key's time and easing are kept.
        CommitPendingUndo();
        var clip = Clip;
        if (clip?.MotionTrack is null) return;
        var key = clip.MotionTrack.KeyframeNear(seconds, SameKeyframeToleranceSeconds);
        if (key is null) return;
        // All 2D and 3D values are checked; a key that is already neutral is left as it is.
        if (key.PositionX == 0 && key.PositionY == 0 && Math.Abs(key.Scale - 1) < NumericEpsilon && key.Rotation == 0
            && key.RotationX == 0 && key.RotationY == 0 && key.RotationZ == 0
            && Math.Abs(key.ScaleZ - 1) < NumericEpsilon && key.PositionZ == 0)
            return;

        var before = ClipSnapshot.Capture(clip);
        key.PositionX = 0;
        key.PositionY = 0;
        key.Scale = 1;
        key.Rotation = 0;
        key.RotationX = 0;
        key.RotationY = 0;
        key.RotationZ = 0;
        key.ScaleZ = 1;
        key.PositionZ = 0;

        clip.NotifyMotionTrackChanged();
        RecordUndo(clip, before, WelvoVan.Strings.TransformationKeyResetName);
        Refresh();
        RequestPreviewRefresh();
    }

    /// <summary>
    /// Clears every animated/static transform of the clip back to neutral:
    /// position, scale, rotation, the motion track and any flip.
    /// </summary>
    [RelayCommand]
    public void ResetAll()
    {
        // Clears the clip's static transform and flip flags and drops the whole motion track.
        CommitPendingUndo();
        var clip = Clip;
        if (clip is null) return;

        var before = ClipSnapshot.Capture(clip);
        clip.PositionX = 0;
        clip.PositionY = 0;
        clip.Scale = 1;
        clip.Rotation = 0;
        clip.RotationX = 0;
        clip.RotationY = 0;
        clip.RotationZ = 0;
        clip.ScaleZ = 1;
        clip.PositionZ = 0;
        clip.IsFlippedHorizontally = false;
        clip.IsFlippedVertically = false;
        // The filter is cleared only when it is a flip filter, so any other filter survives the
        // reset.
        if (IsFlipFilter(clip.Filter))
            clip.Filter = WelvoVan.Strings.None;
        // Removing the track drops all motion keys; the next edit creates a fresh track through
        // EnsureMotionTrack.
        clip.MotionTrack = null;

        clip.NotifyMotionTrackChanged();
        RecordUndo(clip, before, WelvoVan.Strings.EditClipTransformTitle);

        SetSelectedTimes([]);
        editTime = 0;
        OnPropertyChanged(nameof(EditTime));

        Refresh();
        RequestPreviewRefresh();
    }

    private static bool IsFlipFilter(string? filter)
        => string.Equals(filter, WelvoVan.Models.ClipFilters.FlipHorizontal, StringComparison.OrdinalIgnoreCase)
        || string.Equals(filter, WelvoVan.Models.ClipFilters.FlipVertical, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only re-reads values; with playhead sync off, the edit time stays where it was.
    /// </summary>
    public void OnPlayheadPositionChanged() => Refresh();

    /// <summary>
    /// Clamps the time and loads all nine values from the resolved transform, mapping scale values
    /// of zero or less to 1. Easing comes from a key within 0.02 s, or the default when there is
    /// none.
    /// </summary>
    public void SeekEditTime(double seconds)
    {
        if (isRefreshing) return;
        var clip = Clip;
        if (clip is null) return;

        isRefreshing = true;
        try
        {
            editTime = Math.Clamp(seconds, 0, TrackDuration);
            var sample = clip.ResolveTransform(editTime);
            posX = sample.PositionX;
            posY = sample.PositionY;
            scale = sample.Scale <= 0 ? 1 : sample.Scale;
            rotation = sample.Rotation;
            rotX = sample.RotationX;
            rotY = sample.RotationY;
            rotZ = sample.RotationZ;
            scaleZ = sample.ScaleZ <= 0 ? 1 : sample.ScaleZ;
            posZ = sample.PositionZ;
            easing = clip.MotionTrack?.KeyframeNear(editTime, SameKeyframeToleranceSeconds)?.Easing
                ?? WelvoVan.Models.TransitionRegistry.DefaultId;
            // Flushes any pending run so one grouped undo entry never spans two edit times.
            CommitPendingUndo();
            pendingBefore = null;
            // Notifications are raised while isRefreshing is set, so values written back by bound
            // controls are ignored.
            OnPropertyChanged(nameof(EditTime));
            OnPropertyChanged(nameof(PositionX));
            OnPropertyChanged(nameof(PositionY));
            OnPropertyChanged(nameof(Scale));
            OnPropertyChanged(nameof(Rotation));
            OnPropertyChanged(nameof(RotationX));
            OnPropertyChanged(nameof(RotationY));
            OnPropertyChanged(nameof(RotationZ));
            OnPropertyChanged(nameof(ScaleZ));
            OnPropertyChanged(nameof(PositionZ));
            OnPropertyChanged(nameof(Easing));
        }
        finally
        {
            isRefreshing = false;
        }
        // Requested after the flag is cleared, because RequestPreviewRefresh returns early during
        // refresh.
        RequestPreviewRefresh();
    }

    /// <summary>
    /// Recomputes <see cref="EditTime"/> (from the timeline playhead when synced)
    /// and refreshes every bound value.
    /// </summary>
    public void Refresh()
    {
        // With no clip, every value returns to neutral and the edit time to 0.
        if (isRefreshing) return;
        var clip = Clip;
        isRefreshing = true;
        try
        {
            if (clip is null)
            {
                posX = 0;
                posY = 0;
                scale = 1;
                rotation = 0;
                rotX = 0;
                rotY = 0;
                rotZ = 0;
                scaleZ = 1;
                posZ = 0;
                easing = WelvoVan.Models.TransitionRegistry.DefaultId;
                editTime = 0;
            }
            else
            {
                // When synced, the edit time is the playhead minus the clip start, clamped: a
                // playhead at 12 s on a clip starting at 10 s gives 2 s.
                if (isSyncTimelinePlayheadAccessor?.Invoke() == true)
                {
                    var playhead = Timeline?.PlayheadPosition ?? TimeSpan.Zero;
                    editTime = Math.Clamp((playhead - clip.StartTime).TotalSeconds, 0, TrackDuration);
                }
                else
                {
                    editTime = Math.Clamp(editTime, 0, TrackDuration);
                }
                var sample = clip.ResolveTransform(editTime);
                posX = sample.PositionX;
                posY = sample.PositionY;
                scale = sample.Scale <= 0 ? 1 : sample.Scale;
                rotation = sample.Rotation;
                rotX = sample.RotationX;
                rotY = sample.RotationY;
                rotZ = sample.RotationZ;
                scaleZ = sample.ScaleZ <= 0 ? 1 : sample.ScaleZ;
                posZ = sample.PositionZ;
                easing = clip.MotionTrack?.KeyframeNear(editTime, SameKeyframeToleranceSeconds)?.Easing
                    ?? WelvoVan.Models.TransitionRegistry.DefaultId;
            }

            // A refresh ends any grouped run, recording its undo entry immediately.
            CommitPendingUndo();
            pendingBefore = null;

            OnPropertyChanged(nameof(TrackDuration));
            OnPropertyChanged(nameof(PositionX));
            OnPropertyChanged(nameof(PositionY));
            OnPropertyChanged(nameof(Scale));
            OnPropertyChanged(nameof(Rotation));
            OnPropertyChanged(nameof(RotationX));
            OnPropertyChanged(nameof(RotationY));
            OnPropertyChanged(nameof(RotationZ));
            OnPropertyChanged(nameof(ScaleZ));
            OnPropertyChanged(nameof(PositionZ));
            OnPropertyChanged(nameof(Easing));
            OnPropertyChanged(nameof(EditTime));

            // Also rebuilds keyframe times and preset names; unlike SeekEditTime, no preview
            // refresh is requested here.
            RefreshKeyframeTimes();
            LoadPresetNames();
        }
        finally
        {
            isRefreshing = false;
        }
    }

    /// <summary>
    /// Merges motion and crop key times into one sorted list. When both tracks have a key at
    /// exactly the same time, the motion key's easing is used.
    /// </summary>
    private void RefreshKeyframeTimes()
    {
        KeyframeTimes.Clear();
        KeyEasings.Clear();

        var times = new HashSet<double>();
        var easingByTime = new Dictionary<double, string>();

        var track = Clip?.MotionTrack;
        if (track is not null && track.HasKeyframes)
        {
            foreach (var k in track.Keyframes)
            {
                times.Add(k.Time);
                easingByTime[k.Time] = k.Easing ?? WelvoVan.Models.TransitionRegistry.DefaultId;
            }
        }

        var cropTrack = Clip?.CropTrack;
        if (cropTrack is not null && cropTrack.HasKeyframes)
        {
            foreach (var k in cropTrack.Keyframes)
            {
                times.Add(k.Time);
                // Times are merged only when exactly equal, so a crop key 0.01 s from a motion key
                // shows as a separate entry.
                if (!easingByTime.ContainsKey(k.Time))
                    easingByTime[k.Time] = k.Easing ?? WelvoVan.Models.TransitionRegistry.DefaultId;
            }
        }

        foreach (var t in times.OrderBy(x => x))
        {
            KeyframeTimes.Add(t);
            KeyEasings.Add(new KeyEasingInfo(t, easingByTime.GetValueOrDefault(t, WelvoVan.Models.TransitionRegistry.DefaultId)));
        }
    }

    /// <summary>
    /// Stores full before and after snapshots of the clip, plus a callback that notifies the
    /// timeline; nothing is recorded when there is no timeline or undo service.
    /// </summary>
    private void RecordUndo(TimelineClip clip, ClipSnapshot before, string description)
    {
        Timeline?.UndoRedoService?.Record(new ModifyClipFullStateAction(
            clip,
            before,
            ClipSnapshot.Capture(clip),
            () => Timeline!.NotifyClipModified(),
            description));
    }
}
