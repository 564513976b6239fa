/*
 * Returns clip settings in the inspector to their default values, and maps audio effect names to
 * dedicated effect properties. Nearly every reset brackets its work between
 * RecordSnapshotBeforeEdit and CommitSnapshotAfterEdit, so one labelled snapshot covers the whole
 * change. The view model's own properties are assigned first while _updating is raised. The
 * matching TargetClip properties are then written directly. Finally _notifyAllChanged re-announces
 * the panel. The transform reset reaches further: it edits every clip from GetClipsToEdit inside a
 * timeline batch, strips motion from the other timeline clips, and flushes the preview before
 * committing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using WelvoVan.Services;

namespace WelvoVan.ViewModels;

public partial class InspectorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Stores effect in the dedicated property that matches effectName, so passing null empties
    /// that slot. The match is an exact, case-sensitive string comparison, and a name with no case
    /// leaves every property untouched.
    /// </summary>
    private void SetDedicatedAudioEffect(string effectName, ClipEffect? effect)
    {
        switch (effectName)
        {
            case "Reverb": ReverbEffect = effect; break;
            case "Enhance Audio": EnhanceAudioEffect = effect; break;
            case "Noise Reduction": NoiseReductionEffect = effect; break;
            case "Delay": DelayEffect = effect; break;
            case "Pitch Shifter": PitchShifterEffect = effect; break;
            case "Equalizer": EqualizerEffect = effect; break;
            case "Volume Enhancer": VolumeEnhancerEffect = effect; break;
        }
    }

    // ── Reset Commands ──
    // Most ResetX() methods follow the same pattern:
    //   RecordSnapshotBeforeEdit → set _updating=true → zero out UI properties
    //   → _updating=false → zero out model properties → notify all properties
    //   → CommitSnapshotAfterEdit
    [RelayCommand] public void ResetFilter()
    {
        // The snapshot is recorded even when no clip is targeted, but it is only committed inside
        // the TargetClip branch below.
        RecordSnapshotBeforeEdit();
        _updating = true;
        SelectedFilter = "None";
        _updating = false;
        if (TargetClip != null)
        {
            // Filter is reset to the literal "None" rather than null, matching the value given to
            // SelectedFilter.
            TargetClip.Filter = "None";
            _notifyAllChanged();
            CommitSnapshotAfterEdit("Reset Filter");
        }
    }

    /// <summary>
    /// Resets one named slider on both the view model and the clip. Unlike the grouped resets, it
    /// assigns the view-model property without raising _updating. An unrecognised paramName matches
    /// no case, so nothing is changed, yet the notify and commit below still run with the label
    /// "Reset " plus that name.
    /// </summary>
    [RelayCommand] public void ResetColorParam(string paramName)
    {
        RecordSnapshotBeforeEdit();
        switch (paramName)
        {
            case "Exposure": Exposure = 0; if (TargetClip != null) TargetClip.Exposure = 0; break;
            case "Brightness": Brightness = 0; if (TargetClip != null) TargetClip.Brightness = 0; break;
            case "Contrast": Contrast = 0; if (TargetClip != null) TargetClip.Contrast = 0; break;
            case "Gamma": Gamma = 0; if (TargetClip != null) TargetClip.Gamma = 0; break;
            case "Highlights": Highlights = 0; if (TargetClip != null) TargetClip.Highlights = 0; break;
            case "Midtones": Midtones = 0; if (TargetClip != null) TargetClip.Midtones = 0; break;
            case "Shadows": Shadows = 0; if (TargetClip != null) TargetClip.Shadows = 0; break;
            case "Temperature": Temperature = 0; if (TargetClip != null) TargetClip.Temperature = 0; break;
            case "Tint": Tint = 0; if (TargetClip != null) TargetClip.Tint = 0; break;
            case "Hue": Hue = 0; if (TargetClip != null) TargetClip.Hue = 0; break;
            case "Whites": Whites = 0; if (TargetClip != null) TargetClip.Whites = 0; break;
            case "Blacks": Blacks = 0; if (TargetClip != null) TargetClip.Blacks = 0; break;
            case "Vibrance": Vibrance = 0; if (TargetClip != null) TargetClip.Vibrance = 0; break;
            case "Saturation": Saturation = 0; if (TargetClip != null) TargetClip.Saturation = 0; break;
        }
        // Runs whether or not TargetClip is null, so the panel is re-announced even when only the
        // view model changed.
        _notifyAllChanged();
        CommitSnapshotAfterEdit("Reset " + paramName);
    }

    /// <summary>
    /// Resets the nine basic sliders to 0. It leaves the five tonal-region values alone; those
    /// belong to ResetTonalRegions.
    /// </summary>
    [RelayCommand] public void ResetBasicColors()
    {
        RecordSnapshotBeforeEdit();
        _updating = true;
        Exposure = 0; Brightness = 0; Contrast = 0; Gamma = 0;
        Saturation = 0; Temperature = 0; Tint = 0; Hue = 0; Vibrance = 0;
        _updating = false;
        // With no target clip only the view-model side is reset, but the notify and commit still
        // run.
        if (TargetClip != null)
        {
            TargetClip.Exposure = 0; TargetClip.Brightness = 0;
            TargetClip.Contrast = 0; TargetClip.Gamma = 0;
            TargetClip.Saturation = 0; TargetClip.Temperature = 0;
            TargetClip.Tint = 0; TargetClip.Hue = 0;
            TargetClip.Vibrance = 0;
        }
        _notifyAllChanged();
        CommitSnapshotAfterEdit("Reset Basic Color");
    }

    /// <summary>
    /// Tonal regions are highlights, midtones, shadows, whites and blacks, each reset to 0 in the
    /// view model and then on the clip.
    /// </summary>
    [RelayCommand] public void ResetTonalRegions()
    {
        RecordSnapshotBeforeEdit();
        _updating = true;
        Highlights = 0; Midtones = 0; Shadows = 0; Whites = 0; Blacks = 0;
        _updating = false;
        if (TargetClip != null)
        {
            TargetClip.Highlights = 0; TargetClip.Midtones = 0; TargetClip.Shadows = 0;
            TargetClip.Whites = 0; TargetClip.Blacks = 0;
        }
        _notifyAllChanged();
        CommitSnapshotAfterEdit("Reset Tonal Regions");
    }

    /// <summary>
    /// The view model uses the short names Sat and Lum, while the clip uses Saturation and
    /// Luminance. All twelve hue, saturation and luminance values of the four wheels go back to 0.
    /// </summary>
    [RelayCommand] public void ResetColorWheels()
    {
        RecordSnapshotBeforeEdit();
        _updating = true;
        LiftHue = 0; LiftSat = 0; LiftLum = 0;
        GammaHue = 0; GammaSat = 0; GammaLum = 0;
        GainHue = 0; GainSat = 0; GainLum = 0;
        OffsetHue = 0; OffsetSat = 0; OffsetLum = 0;
        _updating = false;
        if (TargetClip != null)
        {
            // Each line here mirrors one line of the view-model block above, in the same lift,
            // gamma, gain and offset order.
            TargetClip.LiftHue = 0; TargetClip.LiftSaturation = 0; TargetClip.LiftLuminance = 0;
            TargetClip.GammaHue = 0; TargetClip.GammaSaturation = 0; TargetClip.GammaLuminance = 0;
            TargetClip.GainHue = 0; TargetClip.GainSaturation = 0; TargetClip.GainLuminance = 0;
            TargetClip.OffsetHue = 0; TargetClip.OffsetSaturation = 0; TargetClip.OffsetLuminance = 0;
        }
        _notifyAllChanged();
        CommitSnapshotAfterEdit("Reset Color Wheels");
    }

    /// <summary>
    /// The single-wheel resets below follow the same sequence as ResetColorWheels, limited to one
    /// wheel's three values.
    /// </summary>
    [RelayCommand] public void ResetLiftWheel()
    {
        RecordSnapshotBeforeEdit();
        _updating = true;
        LiftHue = 0; LiftSat = 0; LiftLum = 0;
        _updating = false;
        if (TargetClip != null) { TargetClip.LiftHue = 0; TargetClip.LiftSaturation = 0; TargetClip.LiftLuminance = 0; }
        _notifyAllChanged();
        CommitSnapshotAfterEdit("Reset Lift Wheel");
    }

    [RelayCommand] public void ResetGammaWheel()
    {
        RecordSnapshotBeforeEdit();
        _updating = true;
        GammaHue = 0; GammaSat = 0; GammaLum = 0;
        _updating = false;
        if (TargetClip != null) { TargetClip.GammaHue = 0; TargetClip.GammaSaturation = 0; TargetClip.GammaLuminance = 0; }
        _notifyAllChanged();
        CommitSnapshotAfterEdit("Reset Gamma Wheel");
    }

    [RelayCommand] public void ResetGainWheel()
    {
        RecordSnapshotBeforeEdit();
        _updating = true;
        GainHue = 0; GainSat = 0; GainLum = 0;
        _updating = false;
        if (TargetClip != null) { TargetClip.GainHue = 0; TargetClip.GainSaturation = 0; TargetClip.GainLuminance = 0; }
        _notifyAllChanged();
        CommitSnapshotAfterEdit("Reset Gain Wheel");
    }

    [RelayCommand] public void ResetOffsetWheel()
    {
        RecordSnapshotBeforeEdit();
        _updating = true;
        OffsetHue = 0; OffsetSat = 0; OffsetLum = 0;
        _updating = false;
        if (TargetClip != null) { TargetClip.OffsetHue = 0; TargetClip.OffsetSaturation = 0; TargetClip.OffsetLuminance = 0; }
        _notifyAllChanged();
        CommitSnapshotAfterEdit("Reset Offset Wheel");
    }

    /// <summary>
    /// Levels do not reset to all zeros. The black point and output black go to 0, the midpoint to
    /// 1, and the white point and output white to 255.
    /// </summary>
    [RelayCommand] public void ResetLevels()
    {
        RecordSnapshotBeforeEdit();
        _updating = true;
        LevelsBlackPoint = 0; LevelsMidpoint = 1; LevelsWhitePoint = 255;
        LevelsOutputBlack = 0; LevelsOutputWhite = 255;
        _updating = false;
        // The clip receives exactly the five values just given to the view model, so the two sides
        // agree after the reset.
        if (TargetClip != null)
        {
            TargetClip.LevelsBlackPoint = 0; TargetClip.LevelsMidpoint = 1;
            TargetClip.LevelsWhitePoint = 255; TargetClip.LevelsOutputBlack = 0;
            TargetClip.LevelsOutputWhite = 255;
        }
        _notifyAllChanged();
        CommitSnapshotAfterEdit("Reset Levels");
    }

    /// <summary>
    /// The red, green and blue balance offsets all return to 0.
    /// </summary>
    [RelayCommand] public void ResetColorBalance()
    {
        RecordSnapshotBeforeEdit();
        _updating = true;
        ColorBalanceRed = 0; ColorBalanceGreen = 0; ColorBalanceBlue = 0;
        _updating = false;
        if (TargetClip != null)
        {
            TargetClip.ColorBalanceRed = 0; TargetClip.ColorBalanceGreen = 0;
            TargetClip.ColorBalanceBlue = 0;
        }
        _notifyAllChanged();
        CommitSnapshotAfterEdit("Reset Color Balance");
    }

    /// <summary>
    /// The curve defaults are 25, 50 and 75 rather than 0. Any change to them must be made both
    /// here and in ResetColors.
    /// </summary>
    [RelayCommand] public void ResetCurves()
    {
        RecordSnapshotBeforeEdit();
        _updating = true;
        CurvesShadows = 25; CurvesMidtones = 50; CurvesHighlights = 75;
        _updating = false;
        if (TargetClip != null)
        {
            TargetClip.CurvesShadows = 25; TargetClip.CurvesMidtones = 50;
            TargetClip.CurvesHighlights = 75;
        }
        _notifyAllChanged();
        CommitSnapshotAfterEdit("Reset Curves");
    }

    /// <summary>
    /// Resets only the colour currently selected in the selective-colour panel. Its centre hue is
    /// restored from the selected index.
    /// </summary>
    [RelayCommand] public void ResetActiveSelectiveColor()
    {
        RecordSnapshotBeforeEdit();
        _updating = true;
        // The index picks a fixed centre hue in degrees. For example, index 3 gives 120.0 and
        // index 6 gives 280.0. Index 7, any larger index, or a negative index falls to the default
        // arm and gives 320.0.
        var centerHue = SelectedSelectiveColorIndex switch
        {
            0 => 0.0,   1 => 30.0,  2 => 60.0,  3 => 120.0,
            4 => 180.0, 5 => 240.0, 6 => 280.0, _ => 320.0
        };
        ActiveSelectiveCenterHue = centerHue;
        ActiveSelectiveHue = 0; ActiveSelectiveSat = 0; ActiveSelectiveLum = 0;
        ActiveSelectiveRange = 50; ActiveSelectiveShade = 100; ActiveSelectiveSmooth = 50;
        _updating = false;
        // The model is changed through ApplyTransform rather than TargetClip. The arguments follow
        // the view-model order above: centre hue, then hue, saturation and luminance at 0, range
        // 50, shade 100 and smooth 50.
        ApplyTransform(c => { c.SetSelectiveColorAdjust(centerHue, 0, 0, 0, 50, 100, 50); });
        _notifyAllChanged();
        CommitSnapshotAfterEdit("Reset Selective Color");
    }

    /// <summary>
    /// Clears every selective colour on the model through ResetSelectiveColors. On the view-model
    /// side only the active entry's sliders are reset, and ActiveSelectiveCenterHue is left as it
    /// was.
    /// </summary>
    [RelayCommand] public void ResetAllSelectiveColors()
    {
        RecordSnapshotBeforeEdit();
        _updating = true;
        ActiveSelectiveHue = 0; ActiveSelectiveSat = 0; ActiveSelectiveLum = 0;
        ActiveSelectiveRange = 50; ActiveSelectiveShade = 100; ActiveSelectiveSmooth = 50;
        _updating = false;
        ApplyTransform(c => { c.ResetSelectiveColors(); });
        _notifyAllChanged();
        CommitSnapshotAfterEdit("Reset All Selective Colors");
    }

    /// <summary>
    /// Covers four of the nine values that ResetBasicColors handles: saturation, temperature, tint
    /// and hue.
    /// </summary>
    [RelayCommand] public void ResetColorGrading()
    {
        RecordSnapshotBeforeEdit();
        _updating = true;
        Saturation = 0; Temperature = 0; Tint = 0; Hue = 0;
        _updating = false;
        if (TargetClip != null)
        {
            TargetClip.Saturation = 0; TargetClip.Temperature = 0; TargetClip.Tint = 0; TargetClip.Hue = 0;
        }
        _notifyAllChanged();
        CommitSnapshotAfterEdit("Reset Color Grading");
    }

    /// <summary>
    /// Colorize returns to hue 180, saturation 50 and amount 0. The creative look returns to "None"
    /// at intensity 100, and the LUT path is cleared to null. The snapshot label is "Reset
    /// Stylization".
    /// </summary>
    [RelayCommand] public void ResetCreativeColors()
    {
        RecordSnapshotBeforeEdit();
        _updating = true;
        Grayscale = 0; Sepia = 0;
        ColorizeHue = 180; ColorizeSaturation = 50; ColorizeAmount = 0;
        CreativeLook = "None"; CreativeLookIntensity = 100;
        LutPath = null; InvertColors = false;
        _updating = false;
        if (TargetClip != null)
        {
            TargetClip.Grayscale = 0; TargetClip.Sepia = 0;
            TargetClip.ColorizeHue = 180; TargetClip.ColorizeSaturation = 50; TargetClip.ColorizeAmount = 0;
            TargetClip.CreativeLook = "None"; TargetClip.CreativeLookIntensity = 100;
            TargetClip.LutPath = null; TargetClip.InvertColors = false;
        }
        _notifyAllChanged();
        CommitSnapshotAfterEdit("Reset Stylization");
    }

    /// <summary>
    /// Resets every colour group above in one step. It does not touch SelectedFilter, and of the
    /// selective-colour fields only the active hue, saturation and luminance are reset, not range,
    /// shade, smooth or centre hue.
    /// </summary>
    [RelayCommand] public void ResetColors()
    {
        RecordSnapshotBeforeEdit();
        _updating = true;
        Exposure = 0; Brightness = 0; Contrast = 0; Saturation = 0; Gamma = 0;
        Highlights = 0; Midtones = 0; Shadows = 0;
        Temperature = 0; Tint = 0; Hue = 0;
        Whites = 0; Blacks = 0; Vibrance = 0;
        LiftHue = 0; LiftSat = 0; LiftLum = 0;
        GammaHue = 0; GammaSat = 0; GammaLum = 0;
        GainHue = 0; GainSat = 0; GainLum = 0;
        OffsetHue = 0; OffsetSat = 0; OffsetLum = 0;
        LevelsBlackPoint = 0; LevelsMidpoint = 1; LevelsWhitePoint = 255;
        LevelsOutputBlack = 0; LevelsOutputWhite = 255;
        ColorBalanceRed = 0; ColorBalanceGreen = 0; ColorBalanceBlue = 0;
        CurvesShadows = 25; CurvesMidtones = 50; CurvesHighlights = 75;
        ActiveSelectiveHue = 0; ActiveSelectiveSat = 0; ActiveSelectiveLum = 0;
        Grayscale = 0; Sepia = 0;
        ColorizeHue = 180; ColorizeSaturation = 50; ColorizeAmount = 0;
        CreativeLook = "None"; CreativeLookIntensity = 100;
        LutPath = null; InvertColors = false;
        _updating = false;
        // The model side is not reset value by value here. ResetColorAdjust covers it in one call,
        // and colour-correction entries are then removed from the effects list.
        if (TargetClip != null)
        {
            // Reset shader-based color adjustments
            TargetClip.ResetColorAdjust();
            // Remove any color correction effects from the Effects collection
            if (TargetClip.Effects != null)
            {
                // The category match ignores case. The matches are copied to a list first, so
                // removing them does not change the collection while it is being enumerated.
                var toRemove = TargetClip.Effects
                    .Where(e => string.Equals(e.Category, "Color Correction", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                foreach (var effect in toRemove)
                    TargetClip.Effects.Remove(effect);
            }
            // Runs even when Effects is null, so listeners still hear of the change.
            TargetClip.NotifyEffectsChanged();
            // Rebuild VisibleEffects so the panel collapses
            RebuildEffectsLists(TargetClip);
            // The snapshot is only committed when a clip is targeted, as in ResetFilter.
            _notifyAllChanged();
            CommitSnapshotAfterEdit("Reset Colors");
        }
    }

    // ── Reset All Transforms ──
    [RelayCommand]
    public void ResetAllTransforms()
    {
        // Resets position, scale, rotation, opacity, blend mode, flips, crop and 3D values, and
        // clears all animation on every clip being edited. It then removes motion from every other
        // clip on the timeline.
        RecordSnapshotBeforeEdit();
        _updating = true;

        // Reset all transform properties to defaults
        PositionX = PositionY = 0; Scale = 1; ScaleX = 1; ScaleY = 1;
        // IsUniformScale goes back to true, so X and Y scale are linked again after the reset.
        IsUniformScale = true; IsCropBeforeTransform = false;
        Rotation = RotationX = RotationY = RotationZ = 0;
        ScaleZ = 1; PositionZ = 0; Opacity = 1;
        // The blend mode default is the string "Normal Mode", not "Normal".
        SelectedBlendMode = "Normal Mode";
        IsFlippedHorizontally = IsFlippedVertically = false;
        CropLeft = CropTop = CropRight = CropBottom = CropCornerRadius = 0;
        CropRotation = 0;

        // Clear animation state
        IsCropAnimated = false; IsBasicAnimateChecked = false;
        // All four animate checkboxes are cleared here, and the same states are assigned again in
        // the sync block further down.
        Is3DAnimateChecked = false; IsAnimateChecked = false;

        _updating = false;

        // Clear model-side state
        var clipsToReset = GetClipsToEdit();

        // Suppress per-clip timeline updates while the clips are reset.
        _timeline.IsBatchModifying = true;
        try
        {
            // For each clip, ResetTransforms runs first and the legacy crop fields are zeroed
            // directly. The crop, motion and 3D tracks are then dropped, transforms are
            // un-bypassed, and the transformation effect is auto-enabled before the effects loop
            // zeroes its parameters.
            foreach (var transformClip in clipsToReset)
            {
                transformClip.ResetTransforms();
            // Reset legacy CropLeft/Top/Right/Bottom
            transformClip.CropLeft = 0;
            transformClip.CropTop = 0;
            transformClip.CropRight = 0;
            transformClip.CropBottom = 0;
            transformClip.CropCornerRadius = 0;
            transformClip.CropRotation = 0;
            transformClip.CropTrack = null;
            // The crop-track notification fires every time. The motion and 3D notifications below
            // fire only when a track was actually removed.
            transformClip.NotifyCropTrackChanged();
            if (transformClip.MotionTrack != null)
            {
                transformClip.MotionTrack = null;
                transformClip.NotifyMotionTrackChanged();
            }
            if (transformClip.Space3DTrack != null)
            {
                transformClip.Space3DTrack = null;
                transformClip.NotifySpace3DTrackChanged();
            }
            transformClip.IsTransformBypassed = false;
            // This runs before the loop, so an effect it enables is also reset by the loop when it
            // is in the Effects list.
            AutoEnableTransformationEffect(transformClip);
            // Reset all transformation/crop/3D effects so Effects Panel reflects defaults
            // and animation reverts to static (IsAnimated = false)
            if (transformClip.Effects != null)
            {
                foreach (var effect in transformClip.Effects)
                {
                    // An effect counts as a transformation when its flag is set, when
                    // TimelineClip.IsTransformationEffect accepts it, or when its name is
                    // "Transform" or "Position/Scale" in any case. Because the branches are
                    // chained with else, an effect matching this test never gets the crop or 3D
                    // reset.
                    if (effect.IsTransformation || TimelineClip.IsTransformationEffect(effect)
                        || string.Equals(effect.Name, "Transform", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(effect.Name, "Position/Scale", StringComparison.OrdinalIgnoreCase))
                    {
                        effect.IsEnabled = true;
                        effect.SetParamValue("Position X", 0.0);
                        effect.SetParamValue("Position Y", 0.0);
                        // "Scale" is a factor where 1.0 means unchanged, while the per-axis "Scale
                        // X %", "Scale Y %" and "Scale Z %" parameters are percentages where 100.0
                        // means unchanged.
                        effect.SetParamValue("Scale", 1.0);
                        effect.SetParamValue("Scale X %", 100.0);
                        effect.SetParamValue("Scale Y %", 100.0);
                        effect.SetParamValue("Scale Z %", 100.0);
                        effect.SetParamValue("Rotation", 0.0);
                        // Dropping the keyframe track and clearing IsAnimated together make the
                        // effect static again, so the zeroed parameters are the values that apply.
                        effect.KeyframeTrack = null;
                        effect.IsAnimated = false;
                        effect.UpdateTransformationVisibility();
                    }
                    else if (effect.IsCropEffect)
                    {
                        effect.SetParamValue("Left %", 0);
                        effect.SetParamValue("Top %", 0);
                        effect.SetParamValue("Right %", 0);
                        effect.SetParamValue("Bottom %", 0);
                        effect.SetParamValue("Corner Radius", 0);
                        effect.SetParamValue("Rotation", 0);
                        effect.KeyframeTrack = null;
                        effect.IsAnimated = false;
                    }
                    else if (effect.Is3DTransform)
                    {
                        effect.SetParamValue("Tilt X", 0);
                        effect.SetParamValue("Tilt Y", 0);
                        effect.SetParamValue("Rotate 3D", 0);
                        effect.SetParamValue("Position X", 0);
                        effect.SetParamValue("Position Y", 0);
                        effect.SetParamValue("Position Z", 0);
                        effect.SetParamValue("Depth", 0);
                        // In the 3D effect, "Scale" is reset to 100, not to the 1.0 used by the
                        // transformation effect.
                        effect.SetParamValue("Scale", 100);
                        effect.SetParamValue("Perspective", 0);
                        effect.KeyframeTrack = null;
                        effect.IsAnimated = false;
                    }
                }
            }
            // Both notifications are raised for every clip, even one without an Effects list.
            transformClip.NotifyTransformChanged();
            transformClip.NotifyEffectsChanged();
        }
        }
        finally
        {
            // The finally block lowers the batch flag even if resetting a clip throws, so the
            // timeline does not stay in batch mode.
            _timeline.IsBatchModifying = false;
        }

        // Crop keyframes are cleared only after the batch has ended.
        ClearCropKeys();

        // Remove ALL movement effects (MotionTrack) from every other clip on the timeline,
        // not just the selected ones. This ensures nothing remains after "Reset All".
        if (TargetClip != null && _timeline != null)
        {
            // The clips are copied to a list before the loop. Every clip except TargetClip is
            // affected, including other clips that GetClipsToEdit already reset above.
            var allClips = _timeline.Tracks.SelectMany(t => t.Clips).ToList();
            foreach (var c in allClips.Where(other => other != TargetClip))
            {
                c.MotionTrack = null;
                c.ClearTransformationState();
                c.NotifyMotionTrackChanged();
                if (c.Effects != null)
                {
                    // Only transformation effects are removed from these clips, while crop and 3D
                    // effects stay. The clip's motion name is then refreshed.
                    var toRemove = c.Effects.Where(e => TimelineClip.IsTransformationEffect(e)).ToList();
                    foreach (var e in toRemove)
                        c.Effects.Remove(e);
                    c.RefreshMotionClipName(true);
                    c.NotifyEffectsChanged();
                }
            }
            // The timeline duration is recomputed because motion was removed from many clips at
            // once.
            _timeline.UpdateTimelineDuration();
            _timeline.NotifyClipModified();
        }

        // Also clear movement on TargetClip
        if (TargetClip != null && TargetClip.MotionTrack != null)
        {
            // TargetClip was left out of the loop above, so its motion track is cleared here on
            // its own.
            TargetClip.MotionTrack = null;
            TargetClip.NotifyMotionTrackChanged();
        }

        // Sync UI properties with the reset state
        _updating = true;
        try
        {
            // The UI values are assigned again after the model changes so the panel matches the
            // reset clips. The try/finally lowers _updating even if a setter throws.
            PositionX = 0;
            PositionY = 0;
            Scale = 1;
            ScaleX = 1;
            ScaleY = 1;
            IsUniformScale = true;
            Rotation = 0;
            RotationX = 0;
            RotationY = 0;
            RotationZ = 0;
            PositionZ = 0;
            ScaleZ = 1;
            CropLeft = 0;
            CropTop = 0;
            CropRight = 0;
            CropBottom = 0;
            CropCornerRadius = 0;
            CropRotation = 0;
            IsFlippedHorizontally = false;
            IsFlippedVertically = false;
            
            // Reset animate checkbox states
            IsAnimateChecked = false;
            IsBasicAnimateChecked = false;
            Is3DAnimateChecked = false;
            
            // Reset crop enable states
            IsCropAnimated = false;
            // These three states are assigned a second time within this block. Only IsCropAnimated
            // here is new.
            IsBasicAnimateChecked = false;
            Is3DAnimateChecked = false;
            IsAnimateChecked = false;
        }
        finally
        {
            _updating = false;
        }

        // Notify basic transform properties
        OnPropertyChanged(nameof(PositionX));
        OnPropertyChanged(nameof(PositionY));
        OnPropertyChanged(nameof(Scale));
        OnPropertyChanged(nameof(ScaleX));
        OnPropertyChanged(nameof(ScaleY));
        OnPropertyChanged(nameof(Rotation));
        OnPropertyChanged(nameof(IsUniformScale));
        // Notify 2D transformation properties
        OnPropertyChanged(nameof(RotationX));
        OnPropertyChanged(nameof(RotationY));
        OnPropertyChanged(nameof(RotationZ));
        OnPropertyChanged(nameof(PositionZ));
        OnPropertyChanged(nameof(ScaleZ));
        // Notify 3D transform properties
        OnPropertyChanged(nameof(Tilt3DX));
        OnPropertyChanged(nameof(Tilt3DY));
        OnPropertyChanged(nameof(Rotation3D));
        OnPropertyChanged(nameof(Perspective3D));
        OnPropertyChanged(nameof(Position3DX));
        OnPropertyChanged(nameof(Position3DY));
        OnPropertyChanged(nameof(Position3DZ));
        OnPropertyChanged(nameof(Opacity));
        // Notify crop properties
        OnPropertyChanged(nameof(CropLeft));
        OnPropertyChanged(nameof(CropTop));
        OnPropertyChanged(nameof(CropRight));
        OnPropertyChanged(nameof(CropBottom));
        OnPropertyChanged(nameof(CropCornerRadius));
        OnPropertyChanged(nameof(CropRotation));
        // Notify flip properties
        OnPropertyChanged(nameof(IsFlippedHorizontally));
        OnPropertyChanged(nameof(IsFlippedVertically));

        // Flush keyframe panels to clear orange dot markers from keyframed tracks
        Transformation?.ResetAll();
        Transformation?.SetSelectedTimes(Array.Empty<double>());
        Transformation?.Refresh();

        // Sync "Fit to Project" checkbox with the reset clip
        var firstClip = TargetClip ?? clipsToReset.FirstOrDefault();
        RefreshFitToProjectState(firstClip);

        _timeline?.NotifyClipModified();
        _notifyAllChanged();

        // Force a refresh so the preview reflects the reset immediately.
        var mainViewModel = System.Windows.Application.Current?.MainWindow?.DataContext as MainViewModel;
        mainViewModel?.FlushPendingTransformRefresh(); // processes queued undo + render in one pass
        // The commit comes last, after the flush, so the snapshot is taken once all the model,
        // timeline and UI changes are in place.
        CommitSnapshotAfterEdit("Reset All Transforms");
    }
}
