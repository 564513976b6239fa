/*
 * Provides the inspector commands that change the transform, flip, rotation, palette colours,
 * graphic properties and effect presets of timeline clips. Most commands follow the same order:
 * bracket the change with RecordSnapshotBeforeEdit and CommitSnapshotAfterEdit so it becomes one
 * undo step, and set the timeline's IsBatchModifying flag around the per-clip loop, clearing it in
 * a finally block. After the loop they mirror the result into the panel's own properties with
 * _isLoadingFromModel raised so nothing is written back, then notify the timeline and request a
 * preview refresh. Several commands take one of two routes: a "secondary" route edits the
 * parameters of a transformation effect, and a primary route edits the clip's own transform
 * properties.
 */
using CommunityToolkit.Mvvm.ComponentModel; using CommunityToolkit.Mvvm.Input; using WelvoVan.Models; using WelvoVan.Services; using System; using System.Collections.Generic; using System.Collections.ObjectModel; using System.IO; using System.Linq; using System.Text.Json; using System.Windows; using System.Windows.Input; using static WelvoVan.Strings; using System.Windows.Media; namespace WelvoVan.ViewModels;

public partial class InspectorViewModel : ObservableObject, IDisposable {

/// <summary>
/// Resets in priority order and stops at the first case that applies: a multi-clip selection resets
/// everything; a selected broken component of the target graphic goes back to zero position, unit
/// scale and zero rotation; an active text transform resets the text values; an active secondary
/// transformation effect resets its parameters. Otherwise it falls back to ResetAllTransforms.
/// </summary>
[RelayCommand] public void ResetTransform() { var clipsToEdit = GetClipsToEdit(); if (clipsToEdit.Count > 1) { ResetAllTransforms(); return; } var comp = SelectedBrokenComponent; if (comp != null && TargetClip?.GraphicData is { } gfx) { RecordSnapshotBeforeEdit(); comp.PositionX = 0; comp.PositionY = 0; comp.Scale = 1.0; comp.Rotation = 0; gfx.NotifyBrokenComponentsChanged(); _requestPreviewUpdate?.Invoke(); NotifyBrokenComponentSelectionChanged(); CommitSnapshotAfterEdit(LocalizedStrings.UndoEditTransform); return; }

    // This route takes no snapshot of its own here and only assigns the four text properties.
    if (IsSelectedTextTransformActive)
    {
        SelectedTextScale = 1.0;
        SelectedTextOffsetX = 0;
        SelectedTextOffsetY = 0;
        SelectedTextRotation = 0;
        return;
    }

    var activeEffect = ActiveTransformationEffect;
    if (IsActiveTransformationSecondary && activeEffect != null)
    {
        RecordSnapshotBeforeEdit();
        activeEffect.SetParamValue("offsetX", 0);
        activeEffect.SetParamValue("offsetY", 0);
        activeEffect.SetParamValue("scalePercent", 100);
        activeEffect.SetParamValue("scaleX", 100);
        activeEffect.SetParamValue("scaleY", 100);
        activeEffect.SetParamValue("rotation", 0);
        activeEffect.SetParamValue("rotationOrigin", 1);
        // Dropping the keyframe track and clearing IsAnimated leave the static values just written
        // as the effect's only state, and RefreshKeyframeTimes runs after the track is gone.
        activeEffect.KeyframeTrack = null;
        activeEffect.IsAnimated = false;
        activeEffect.RefreshKeyframeTimes();
        TargetClip?.NotifyEffectsChanged();
        SyncFromActiveTransformation();
        _timelineViewModel?.NotifyClipModified();
        _requestPreviewUpdate.Invoke();
        (Application.Current?.MainWindow?.DataContext as MainViewModel)?.FlushPendingTransformRefresh();
        CommitSnapshotAfterEdit(LocalizedStrings.UndoEditTransform);
        return;
    }

    ResetAllTransforms();
}

[RelayCommand]
public void ToggleFitToProject()
{
    // Targets every selected clip across all tracks; TargetClip is used only when nothing is
    // selected.
    var clipsToEdit = _timelineViewModel.Tracks.SelectMany(t => t.Clips).Where(c => c.IsSelected).ToList();
    if (clipsToEdit.Count == 0 && TargetClip != null) clipsToEdit.Add(TargetClip);
    if (clipsToEdit.Count == 0) return;
    RecordSnapshotBeforeEdit();

    // A single on/off decision is made from the reference clip and then applied to every clip, so
    // a mixed selection ends up in one consistent state.
    var referenceClip = TargetClip ?? clipsToEdit.First();
    var (horizontalScale, verticalScale) = GetClipFitScales(referenceClip);
    // The fit scales count as uniform when horizontal and vertical differ by less than 0.01; in
    // that case the horizontal scale is used, and otherwise the vertical one.
    var isUniformReference = Math.Abs(verticalScale - horizontalScale) < 0.01;
    var activeEff = ActiveTransformationEffect;
    var isSecondaryActive = IsActiveTransformationSecondary;
    // On the secondary route, fit is switched on unless the effect's scale already matches the fit
    // scale. Example: scalePercent 100 and fit scale 1.5 give |1.0 - 1.5| = 0.5 > 0.01, so fit
    // turns on. With scalePercent 150 the difference is 0, so fit turns off and the target scale
    // is 1.0. The primary route simply inverts IsFittedToProject.
    var turningFitOn = isSecondaryActive && activeEff != null
        ? Math.Abs((activeEff.GetParamValue("scalePercent", 100) / 100.0) - (isUniformReference ? horizontalScale : verticalScale)) > 0.01
        : !referenceClip.IsFittedToProject;

    _timelineViewModel.IsBatchModifying = true;
    try
    {
        foreach (var clip in clipsToEdit)
        {
            if (clip.IsAudioClip) continue;
            var (clipHorizontalScale, clipVerticalScale) = GetClipFitScales(clip);
            var isUniformClip = Math.Abs(clipVerticalScale - clipHorizontalScale) < 0.01;
            var targetScale = turningFitOn
                ? (isUniformClip ? clipHorizontalScale : clipVerticalScale)
                : 1.0;
            // The reference clip uses the active effect; other clips use their first
            // transformation effect. On the secondary route, a clip with no such effect falls
            // through to the primary route below.
            ClipEffect? eff = clip == referenceClip && isSecondaryActive
                ? activeEff
                : clip.Effects?.FirstOrDefault(e => e.IsTransformation || TimelineClip.IsTransformationEffect(e));
            if (isSecondaryActive && eff != null)
            {
                eff.IsEnabled = true;
                eff.SetParamValue("scalePercent", targetScale * 100.0);
                eff.SetParamValue("scaleX", targetScale * 100.0);
                eff.SetParamValue("scaleY", targetScale * 100.0);
                eff.SetParamValue("offsetX", 0);
                eff.SetParamValue("offsetY", 0);
                eff.SetParamValue("rotationOrigin", 1);

                if (eff.IsAnimated || IsBasicAnimateChecked)
                {
                    // The keyframe time is the playhead's offset into the clip, clamped to the
                    // effect's track duration, when playhead sync is on; otherwise it is the
                    // effect's edit time.
                    var effTargetTime = IsTransformSyncPlayhead && _timelineViewModel != null
                        ? Math.Clamp((_timelineViewModel.PlayheadPosition - clip.StartTime).TotalSeconds, 0, eff.TrackDuration)
                        : eff.EditTime;
                    var effParameters = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["offsetX"] = 0,
                        ["offsetY"] = 0,
                        ["scalePercent"] = targetScale * 100.0,
                        ["scaleX"] = targetScale * 100.0,
                        ["scaleY"] = targetScale * 100.0,
                        ["rotation"] = eff.GetParamValue("rotation", 0),
                        ["rotationOrigin"] = 1
                    };
                    eff.KeyframeTrack ??= new EffectKeyframeTrack();
                    eff.KeyframeTrack.Enabled = true;
                    eff.IsAnimated = true;
                    eff.KeyframeTrack.AddOrUpdate(effTargetTime, effParameters,
                        new Dictionary<string, string>(),
                        WelvoVan.Strings.LocalizedStrings.EasingEaseInOut);
                    eff.RefreshKeyframeTimes();
                }
                clip.NotifyEffectsChanged();
                // The continue skips the primary-route writes, so the clip's own transform
                // properties are left untouched for effect-driven clips.
                continue;
            }

            clip.IsFittedToProject = turningFitOn;
            clip.PositionX = 0;
            clip.CenterPointX = 0;
            clip.CenterPointY = 0;
            // The scale range limit is raised to the next multiple of 5. Example: a target scale
            // of 7.2 gives ceil(1.44) * 5 = 10. The panel's own limit is raised only for the
            // reference clip.
            if (targetScale > clip.ScaleRangeLimit)
                clip.ScaleRangeLimit = Math.Ceiling(targetScale / 5.0) * 5.0;
            if (clip == referenceClip && targetScale > ScaleRangeLimit)
                ScaleRangeLimit = Math.Ceiling(targetScale / 5.0) * 5.0;
            clip.PositionY = 0;
            clip.Scale = targetScale;
            clip.ScaleX = targetScale;
            clip.ScaleY = targetScale;
            clip.IsUniformScale = true;
            clip.IsTransformBypassed = false;
            AutoEnableTransformationEffect(clip);
            ClipEffect? transformationEffect = clip.Effects?.FirstOrDefault(e => e.IsTransformation || TimelineClip.IsTransformationEffect(e));
            if (transformationEffect != null)
            {
                transformationEffect.IsEnabled = true;
                transformationEffect.SetParamValue("scalePercent", targetScale * 100);
                transformationEffect.SetParamValue("scaleX", targetScale * 100);
                transformationEffect.SetParamValue("scaleY", targetScale * 100);
                transformationEffect.SetParamValue("offsetX", 0);
                transformationEffect.SetParamValue("offsetY", 0);
                transformationEffect.SetParamValue("rotationOrigin", 1);
            }
            if (clip.HasMotionKeyframes || IsBasicAnimateChecked)
            {
                var track = _timelineViewModel.EnsureMotionTrack(clip);
                track.Enabled = true;
                // Both branches clamp into [0, clip duration]. Math.Max(0.0001, …) keeps the upper
                // bound strictly above zero even for a zero-length clip.
                var motionTargetTime = !IsTransformSyncPlayhead && Transformation != null
                    ? Math.Clamp(Transformation.EditTime, 0, Math.Max(0.0001, clip.Duration.TotalSeconds))
                    : Math.Clamp((_timelineViewModel.PlayheadPosition - clip.StartTime).TotalSeconds, 0, Math.Max(0.0001, clip.Duration.TotalSeconds));
                // A non-positive ScaleZ is recorded as 1.0 in the motion keyframe.
                track.AddOrUpdate(motionTargetTime, 0, 0, targetScale, clip.Rotation, clip.RotationX, clip.RotationY, clip.RotationZ, clip.ScaleZ <= 0 ? 1.0 : clip.ScaleZ, clip.PositionZ, LocalizedStrings.EasingEaseInOut);
                clip.NotifyMotionTrackChanged();
            }
            clip.NotifyTransformChanged();
            clip.NotifyEffectsChanged();
        }
    }
    finally
    {
        _timelineViewModel.IsBatchModifying = false;
    }
    // After the batch flag is cleared, the panel is refreshed from the target clip, then the
    // timeline and preview are notified, and only then is the undo step committed.
    if (TargetClip != null) SyncFromActiveTransformation();
    _timelineViewModel.NotifyClipModified();
    _requestPreviewUpdate.Invoke();
    (Application.Current?.MainWindow?.DataContext as MainViewModel)?.FlushPendingTransformRefresh();
    CommitSnapshotAfterEdit(LocalizedStrings.UndoEditTransform);
}

[RelayCommand]
public void FlipHorizontal()
{
    // Audio clips are filtered out before the empty check, so a selection of only audio clips does
    // nothing and records no snapshot.
    var clipsToEdit = GetClipsToEdit().Where(c => !c.IsAudioClip).ToList();
    if (clipsToEdit.Count == 0) return;
    RecordSnapshotBeforeEdit();
    // Flipping is all-or-nothing. If every clip is already flipped, all are unflipped; any mix
    // becomes all flipped.
    var allFlipped = clipsToEdit.All(c => c.IsFlipH);
    _timelineViewModel.IsBatchModifying = true;
    try
    {
        foreach (var clip in clipsToEdit)
        {
            clip.IsFlippedHorizontally = !allFlipped;
            // A clip whose filter is the horizontal-flip filter has it set to none, so the flip is
            // carried by the flag alone afterwards.
            if (string.Equals(clip.Filter, LocalizedStrings.MediaFilterFlippedHorizontal, StringComparison.OrdinalIgnoreCase))
                clip.Filter = LocalizedStrings.MediaFilterNone;
            clip.NotifyTransformChanged();
        }
    }
    finally
    {
        _timelineViewModel.IsBatchModifying = false;
    }
    // _isLoadingFromModel suppresses the setter's write-back while the panel toggle is updated to match the clips.
    _isLoadingFromModel = true;
    IsFlippedHorizontally = !allFlipped;
    _isLoadingFromModel = false;
    _requestPreviewUpdate.Invoke();
    _timelineViewModel?.NotifyClipModified();
    CommitSnapshotAfterEdit(LocalizedStrings.UndoEditTransform);
}

[RelayCommand]
public void FlipVertical()
{
    var clipsToEdit = GetClipsToEdit().Where(c => !c.IsAudioClip).ToList();
    if (clipsToEdit.Count == 0) return;
    RecordSnapshotBeforeEdit();
    // Same all-or-nothing rule as FlipHorizontal, applied to the vertical flag and the
    // vertical-flip filter.
    var allFlipped = clipsToEdit.All(c => c.IsFlipV);
    _timelineViewModel.IsBatchModifying = true;
    try
    {
        foreach (var clip in clipsToEdit)
        {
            clip.IsFlippedVertically = !allFlipped;
            if (string.Equals(clip.Filter, LocalizedStrings.MediaFilterFlippedVertical, StringComparison.OrdinalIgnoreCase))
                clip.Filter = LocalizedStrings.MediaFilterNone;
            clip.NotifyTransformChanged();
        }
    }
    finally
    {
        _timelineViewModel.IsBatchModifying = false;
    }
    _isLoadingFromModel = true;
    IsFlippedVertically = !allFlipped;
    _isLoadingFromModel = false;
    _requestPreviewUpdate.Invoke();
    _timelineViewModel?.NotifyClipModified();
    CommitSnapshotAfterEdit(LocalizedStrings.UndoEditTransform);
}

[RelayCommand]
public void RotateClockwise() =>
    RotateBy(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -90 : 90);

private void RotateBy(double degrees)
{
    var clipsToEdit = GetClipsToEdit().Where(c => !c.IsAudioClip).ToList();
    if (clipsToEdit.Count == 0) return;
    RecordSnapshotBeforeEdit();
    _timelineViewModel.IsBatchModifying = true;
    try
    {
        foreach (var clip in clipsToEdit)
        {
            // The result is snapped to a multiple of 90 and then wrapped into (-180, 180].
            // Example: 35 + 90 = 125, round(1.389) = 1, giving 90. Likewise 170 + 90 = 260, which
            // snaps to 270 and wraps to -90.
            var newRotation = Math.Round((clip.Rotation + degrees) / 90.0) * 90.0;
            while (newRotation > 180) newRotation -= 360;
            while (newRotation <= -180) newRotation += 360;
            if (Math.Abs(newRotation - (-180)) < 0.001 && degrees > 0) newRotation = 180;

            clip.Rotation = newRotation;
            // Rotation also refits the clip: scale is reset to the horizontal fit scale from
            // GetClipFitScales and position to zero, for all three scale properties.
            var (scale, _) = GetClipFitScales(clip);
            clip.Scale = scale;
            clip.ScaleX = scale;
            clip.ScaleY = scale;
            clip.IsUniformScale = true;
            clip.PositionX = 0;
            clip.PositionY = 0;
            clip.IsTransformBypassed = false;
            AutoEnableTransformationEffect(clip);
            // When the clip has a transformation effect, it is given the same rotation, scale and
            // zeroed offsets, so it agrees with the clip properties.
            var eff = clip.Effects?.FirstOrDefault(e => e.IsTransformation || Models.TimelineClip.IsTransformationEffect(e));
            if (eff != null)
            {
                eff.IsEnabled = true;
                eff.SetParamValue("rotation", newRotation);
                eff.SetParamValue("scalePercent", scale * 100);
                eff.SetParamValue("scaleX", scale * 100);
                eff.SetParamValue("scaleY", scale * 100);
                eff.SetParamValue("offsetX", 0);
                eff.SetParamValue("offsetY", 0);
                eff.SetParamValue("rotationOrigin", 1);
            }
            clip.NotifyTransformChanged();
            clip.NotifyEffectsChanged();
        }
    }
    finally
    {
        _timelineViewModel.IsBatchModifying = false;
    }
    // The panel shows the target clip unless it is missing or is audio; in that case it shows the
    // first edited clip.
    var displayClip = TargetClip != null && !TargetClip.IsAudioClip ? TargetClip : clipsToEdit[0];
    // While _isLoadingFromModel is set, the property setters below only mirror the clip's values into the panel
    // and write nothing back to the clips; the explicit notifications after the block then refresh
    // the bindings.
    _isLoadingFromModel = true;
    try
    {
        Rotation = displayClip.Rotation;
        CenterPointX = displayClip.CenterPointX;
        CenterPointY = displayClip.CenterPointY;
        Scale = displayClip.Scale;
        ScaleX = displayClip.Scale;
        ScaleY = displayClip.Scale;
        IsUniformScale = true;
        PositionX = 0;
        PositionY = 0;
    }
    finally
    {
        _isLoadingFromModel = false;
    }
    // Notifications are raised explicitly because the assignments above ran while
    // _isLoadingFromModel was set.
    OnPropertyChanged(nameof(Rotation));
    OnPropertyChanged(nameof(ScaleX));
    OnPropertyChanged(nameof(ScaleY));
    OnPropertyChanged(nameof(IsUniformScale));
    OnPropertyChanged(nameof(PositionX));
    OnPropertyChanged(nameof(PositionY));
    OnPropertyChanged(nameof(Scale));
    OnPropertyChanged(nameof(CenterPointX));
    OnPropertyChanged(nameof(CenterPointY));
    if ((IsBasicAnimateChecked || IsAutoKeyEnabled) && TargetClip != null)
    {
        // Keyframes are synced for the target clip only, so this is skipped when none is set.
        SyncKeyframeOnPropertyEdited(nameof(Rotation), TargetClip!.Rotation);
        SyncKeyframeOnPropertyEdited(nameof(Scale), TargetClip!.Scale);
    }
    // The fit-to-project state is re-evaluated because the rotation changed the scale to a fit
    // scale.
    RefreshFitToProjectState(TargetClip);
    _timelineViewModel.NotifyClipModified();
    _requestPreviewUpdate.Invoke();
    (Application.Current?.MainWindow?.DataContext as MainViewModel)?.FlushPendingTransformRefresh();
    CommitSnapshotAfterEdit(degrees > 0 ? LocalizedStrings.UndoRotateClockwise : LocalizedStrings.UndoRotateCounterClockwise);
}

/// <summary>
/// Wraps value into [min, max) and rounds to one decimal place. A non-positive range returns min.
/// Example with -180 to 180: 190 gives (370 % 360) = 10, so -170; -200 gives -20 + 360 = 340, so
/// 160. Rounding can still yield max, as 179.96 becomes 180.0.
/// </summary>
private static double WrapRotation(double value, double min, double max)
{
    var range = max - min;
    if (range <= 0) return min;
    var wrapped = (value - min) % range;
    if (wrapped < 0) wrapped += range;
    return Math.Round(min + wrapped, 1);
}

[RelayCommand]
public void SelectPaletteColor(string param)
{
    // The parameter has the form "Type:hex", such as "Font:" followed by a hex value. Anything
    // that does not split into exactly two parts is ignored.
    var parts = param.Split(':');
    if (parts.Length == 2)
    {
        var type = parts[0];
        var hex = parts[1];
        switch (type)
        {
            case "Font": FontColorHex = hex; break;
            case "GlyphOutline": OutlineColorHex = hex; break;
            case "TextOutline": TextOutlineColorHex = hex; break;
            case "Background": BackgroundColorHex = hex; break;
            case "ShapeFill": ShapeFillColorHex = hex; break;
            case "ShapeStroke": ShapeStrokeColorHex = hex; break;
        }
        // This runs even for an unrecognised type, pushing the current panel values to the
        // selected graphics unchanged.
        UpdateSelectedGraphicIfAny();
    }
}

public void NotifyGraphicChanged()
{
    // Only requests a preview refresh; the null-conditional makes it a no-op when no callback is
    // set.
    _requestPreviewUpdate?.Invoke();
}

private void UpdateSelectedGraphicIfAny()
{
    // Returns early while the panel is being filled from a clip, so loading values never writes
    // them back.
    if (_isLoadingFromModel) return;
    OnSliderDragStart();
    // Applies to every selected clip that has graphic data, or to the target graphic when none is
    // selected.
    var selected = _timelineViewModel.Tracks.SelectMany(t => t.Clips).Where(c => c.IsSelected && c.GraphicData != null).ToList();
    if (selected.Count == 0 && TargetClip?.GraphicData != null) selected.Add(TargetClip);
    bool hasChanges = false;

    foreach (var clip in selected)
    {
        if (clip.GraphicData != null)
        {
            var gfx = clip.GraphicData;
            if (gfx.Kind == GraphicKind.Text)
            {
                // Content, font, size, colour, bold and italic are copied only for plain text or
                // rich text without runs, so existing runs keep their own formatting.
                if (!gfx.UseRichText || gfx.TextRuns.Count == 0)
                {
                    gfx.TextContent = TextContent;
                    gfx.FontFamily = SelectedFontFamily;
                    gfx.FontSize = FontSize;
                    gfx.FontColorHex = FontColorHex;
                    gfx.IsBold = IsBold;
                    gfx.IsItalic = IsItalic;
                }
                gfx.TextAlignment = TextAlignment;
                gfx.HasOutline = HasOutline;
                gfx.OutlineColorHex = OutlineColorHex;
                gfx.OutlineThickness = OutlineThickness;
                gfx.HasTextOutline = HasTextOutline;
                gfx.TextOutlineColorHex = TextOutlineColorHex;
                gfx.TextOutlineThickness = TextOutlineThickness;
                gfx.Tracking = Tracking;
                gfx.LineSpacing = LineSpacing;
                gfx.AnimationType = AnimationType;
                gfx.AnimationExitType = AnimationExitType;
                gfx.AnimationEndPercent = AnimationEndPercent;
                gfx.AnimationExitStartPercent = AnimationExitStartPercent;
                gfx.TypingMode = TypingMode;
                gfx.AnimationFadeInOut = AnimationFadeInOut;
                gfx.AnimationFadeOut = AnimationFadeOut;
                gfx.HasBackground = HasBackground;
                gfx.BackgroundColorHex = BackgroundColorHex;
                gfx.BackgroundOpacity = BackgroundOpacity;
                gfx.CornerRadius = CornerRadius;
                gfx.Padding = Padding;
                // UseRichText is set on every edited text graphic. On later edits, the block above
                // is skipped whenever runs exist.
                gfx.UseRichText = true;
                var displayText = gfx.GetDisplayText();
                // The clip name follows the displayed text, but a blank text leaves the old name
                // in place.
                if (!string.IsNullOrWhiteSpace(displayText))
                    clip.Name = displayText;
                hasChanges = true;
            }
            else if (gfx.Kind == GraphicKind.Shape)
            {
                gfx.ShapeType = ShapeType;
                gfx.ShapeWidth = ShapeWidth;
                gfx.ShapeHeight = ShapeHeight;
                gfx.FillColorHex = ShapeFillColorHex;
                // The fill colour is also copied to the clip's ColorHex, so the clip carries the
                // same colour as the shape.
                clip.ColorHex = ShapeFillColorHex;
                gfx.StrokeColorHex = ShapeStrokeColorHex;
                gfx.StrokeThickness = ShapeStrokeThickness;
                gfx.ShapeCornerRadius = ShapeCornerRadius;
                hasChanges = true;
            }
        }
    }

    // The preview is refreshed only if at least one text or shape graphic was updated.
    if (hasChanges)
    {
        _requestPreviewUpdate.Invoke();
    }
}

private void OnEffectSavedPresetSelected(ClipEffect eff, string presetName)
{
    // The preset is found by exact, case-sensitive name; the first match wins. A missing preset or
    // target clip returns before any snapshot is recorded.
    var preset = _presetService.EffectPresets.FirstOrDefault(p => p.Name == presetName);
    if (preset == null) return;
    var clip = TargetClip;
    if (clip == null) return;
    RecordSnapshotBeforeEdit();

    if (preset.ParameterValues != null)
    {
        foreach (var k in preset.ParameterValues)
        {
            // Preset values are matched to effect parameters by name, ignoring case. Keys with no
            // matching parameter are skipped.
            var param = eff.Parameters.FirstOrDefault(p => string.Equals(p.Name, k.Key, StringComparison.OrdinalIgnoreCase));
            if (param != null) param.Value = k.Value;
        }
    }
    if (preset.ColorParameterValues != null)
    {
        foreach (var k in preset.ColorParameterValues)
        {
            var param = eff.Parameters.FirstOrDefault(p => string.Equals(p.Name, k.Key, StringComparison.OrdinalIgnoreCase));
            // Empty colour strings are skipped, so a preset cannot blank a colour parameter.
            if (param != null && !string.IsNullOrEmpty(k.Value)) param.ColorHex = k.Value;
        }
    }
    if (preset.KeyframeTrack != null)
    {
        // The track is cloned so the effect and the stored preset do not share one track object. A
        // preset without a track leaves the effect's existing animation unchanged.
        eff.KeyframeTrack = preset.KeyframeTrack.Clone();
        eff.IsAnimated = preset.IsAnimated;
        eff.RefreshKeyframeTimes();
    }

    clip.NotifyEffectsChanged();
    _requestPreviewUpdate.Invoke();
    // The undo label includes the preset's name via UndoApplyNamed.
    CommitSnapshotAfterEdit(string.Format(WelvoVan.Strings.LocalizedStrings.UndoApplyNamed, preset.Name));
}

}
