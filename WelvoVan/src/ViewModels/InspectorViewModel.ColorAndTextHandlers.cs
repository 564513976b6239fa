/*
 * Holds the inspector's change hooks, in the CommunityToolkit partial On...Changed pattern, which
 * carry each edited inspector value into the selected clip or graphic. Continuous color sliders
 * share one shape: return early while `_isUpdating` is set or no `TargetClip` exists, call
 * `OnSliderDragStart`, write the value, then call `_updateClipAndRefresh`. Discrete choices such
 * as creative look, LUT, invert and blend mode instead bracket the write between
 * `RecordSnapshotBeforeEdit` and `CommitSnapshotAfterEdit` with a readable label. Text, animation
 * and shape properties all funnel into `UpdateSelectedGraphicIfAny`. Effect selection keeps
 * `IsSelected` flags, mask parameters and dependent bindings in step.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelvoVan.Models;
using static WelvoVan.Constants;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using WelvoVan.Localization;

namespace WelvoVan.ViewModels
{
    public partial class InspectorViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// The `_isUpdating` guard lets the view model fill these properties from a clip, as the
        /// selective color hook below does, without each assignment writing back into the clip and
        /// starting an edit. The guard also covers the moment when no clip is targeted. Each
        /// single-line slider hook through the curves highlights uses this same guard, drag-start,
        /// write, refresh sequence.
        /// </summary>
        partial void OnBlacksChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.Blacks = value; _updateClipAndRefresh(); }
        partial void OnSaturationChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.Saturation = value; _updateClipAndRefresh(); }
        partial void OnVibranceChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.Vibrance = value; _updateClipAndRefresh(); }
        partial void OnHueChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.Hue = value; _updateClipAndRefresh(); }
        partial void OnTemperatureChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.Temperature = value; _updateClipAndRefresh(); }
        partial void OnTintChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.Tint = value; _updateClipAndRefresh(); }
        partial void OnLiftHueChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.LiftHue = value; _updateClipAndRefresh(); }
        partial void OnLiftSatChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.LiftSaturation = value; _updateClipAndRefresh(); }
        partial void OnLiftLumChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.LiftLuminance = value; _updateClipAndRefresh(); }
        partial void OnGammaHueChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.GammaHue = value; _updateClipAndRefresh(); }
        partial void OnGammaSatChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.GammaSaturation = value; _updateClipAndRefresh(); }
        partial void OnGammaLumChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.GammaLuminance = value; _updateClipAndRefresh(); }
        partial void OnGainHueChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.GainHue = value; _updateClipAndRefresh(); }
        partial void OnGainSatChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.GainSaturation = value; _updateClipAndRefresh(); }
        partial void OnGainLumChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.GainLuminance = value; _updateClipAndRefresh(); }
        partial void OnOffsetHueChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.OffsetHue = value; _updateClipAndRefresh(); }
        partial void OnOffsetSatChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.OffsetSaturation = value; _updateClipAndRefresh(); }
        partial void OnOffsetLumChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.OffsetLuminance = value; _updateClipAndRefresh(); }
        partial void OnLevelsBlackPointChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.LevelsBlackPoint = value; _updateClipAndRefresh(); }
        partial void OnLevelsMidpointChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.LevelsMidpoint = value; _updateClipAndRefresh(); }
        partial void OnLevelsWhitePointChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.LevelsWhitePoint = value; _updateClipAndRefresh(); }
        partial void OnLevelsOutputBlackChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.LevelsOutputBlack = value; _updateClipAndRefresh(); }
        partial void OnLevelsOutputWhiteChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.LevelsOutputWhite = value; _updateClipAndRefresh(); }
        partial void OnColorBalanceRedChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.ColorBalanceRed = value; _updateClipAndRefresh(); }
        partial void OnColorBalanceGreenChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.ColorBalanceGreen = value; _updateClipAndRefresh(); }
        partial void OnColorBalanceBlueChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.ColorBalanceBlue = value; _updateClipAndRefresh(); }
        partial void OnCurvesShadowsChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.CurvesShadows = value; _updateClipAndRefresh(); }
        partial void OnCurvesMidtonesChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.CurvesMidtones = value; _updateClipAndRefresh(); }
        partial void OnCurvesHighlightsChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.CurvesHighlights = value; _updateClipAndRefresh(); }
        /// <summary>
        /// Loads all seven selective color values for the newly chosen entry into the Active
        /// properties so the sliders show that entry. For example, switching from entry 0 to entry
        /// 2 fills the sliders with entry 2's stored values and leaves both entries unchanged.
        /// </summary>
        partial void OnSelectedSelectiveColorIndexChanged(int value)
        {
            if (TargetClip == null) return;
            // Raised before the assignments so that each Active hook below returns at its guard
            // instead of writing the just-read value back into the clip.
            _isUpdating = true;
            ActiveSelectiveCenterHue = TargetClip.GetSelectiveCenterHue(value);
            ActiveSelectiveHue = TargetClip.GetSelectiveHue(value);
            ActiveSelectiveSat = TargetClip.GetSelectiveSat(value);
            ActiveSelectiveLum = TargetClip.GetSelectiveLum(value);
            ActiveSelectiveRange = TargetClip.GetSelectiveRange(value);
            ActiveSelectiveShade = TargetClip.GetSelectiveShade(value);
            ActiveSelectiveSmooth = TargetClip.GetSelectiveSmooth(value);
            // Cleared afterwards, so later user drags on these sliders reach the clip again.
            _isUpdating = false;
        }
        /// <summary>
        /// Each Active hook writes to the entry at `SelectedSelectiveColorIndex`. This is why the
        /// index hook above must reload the sliders on every switch, so a drag never applies one
        /// entry's displayed value to another.
        /// </summary>
        partial void OnActiveSelectiveCenterHueChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.SetSelectiveCenterHue(SelectedSelectiveColorIndex, value); _updateClipAndRefresh(); }
        partial void OnActiveSelectiveHueChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.SetSelectiveHue(SelectedSelectiveColorIndex, value); _updateClipAndRefresh(); }
        partial void OnActiveSelectiveSatChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.SetSelectiveSat(SelectedSelectiveColorIndex, value); _updateClipAndRefresh(); }
        partial void OnActiveSelectiveLumChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.SetSelectiveLum(SelectedSelectiveColorIndex, value); _updateClipAndRefresh(); }
        partial void OnActiveSelectiveRangeChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.SetSelectiveRange(SelectedSelectiveColorIndex, value); _updateClipAndRefresh(); }
        partial void OnActiveSelectiveShadeChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.SetSelectiveShade(SelectedSelectiveColorIndex, value); _updateClipAndRefresh(); }
        partial void OnActiveSelectiveSmoothChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.SetSelectiveSmooth(SelectedSelectiveColorIndex, value); _updateClipAndRefresh(); }
        partial void OnGrayscaleChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.Grayscale = value; _updateClipAndRefresh(); }
        partial void OnSepiaChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.Sepia = value; _updateClipAndRefresh(); }
        partial void OnColorizeHueChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.ColorizeHue = value; _updateClipAndRefresh(); }
        partial void OnColorizeSaturationChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.ColorizeSaturation = value; _updateClipAndRefresh(); }
        partial void OnColorizeAmountChanged(double value) { if (_isUpdating || TargetClip == null) return; OnSliderDragStart(); TargetClip.ColorizeAmount = value; _updateClipAndRefresh(); }
        /// <summary>
        /// A look is a single discrete choice, not a drag, so it takes a snapshot pair rather than
        /// `OnSliderDragStart`.
        /// </summary>
        partial void OnCreativeLookChanged(string value)
        {
            if (_isUpdating || TargetClip == null)
            {
                return;
            }

            // Taken before the clip is mutated so the snapshot holds the old look; committing
            // after the refresh labels the edit with the new one.
            RecordSnapshotBeforeEdit();
            TargetClip.CreativeLook = value;
            _updateClipAndRefresh();
            CommitSnapshotAfterEdit($"Creative look {value}");
        }
        /// <summary>
        /// Intensity is continuous, so it follows the slider pattern.
        /// </summary>
        partial void OnCreativeLookIntensityChanged(double value)
        {
            if (_isUpdating || TargetClip == null)
            {
                return;
            }

            OnSliderDragStart();
            TargetClip.CreativeLookIntensity = value;
            _updateClipAndRefresh();
        }
        /// <summary>
        /// The display and tooltip notifications come before the guard, so they update even while
        /// values are being loaded or when no clip is targeted.
        /// </summary>
        partial void OnLutPathChanged(string value)
        {
            OnPropertyChanged(nameof(LutPathDisplay));
            OnPropertyChanged(nameof(LutPathTooltip));
            if (_isUpdating || TargetClip == null)
            {
                return;
            }

            RecordSnapshotBeforeEdit();
            TargetClip.LutPath = value;
            _updateClipAndRefresh();
            // The label depends on the path: a null or empty value gives "Clear LUT", and
            // "looks/film.cube" gives "LUT film.cube".
            CommitSnapshotAfterEdit(string.IsNullOrEmpty(value)
                ? "Clear LUT"
                : $"LUT {Path.GetFileName(value)}");
        }
        /// <summary>
        /// Follows the same snapshot-bracketed pattern as the creative look, with an on or off
        /// label.
        /// </summary>
        partial void OnInvertColorsChanged(bool value)
        {
            if (_isUpdating || TargetClip == null)
            {
                return;
            }

            RecordSnapshotBeforeEdit();
            TargetClip.InvertColors = value;
            _updateClipAndRefresh();
            CommitSnapshotAfterEdit(value ? "Invert colors on" : "Invert colors off");
        }

        /// <summary>
        /// Only the effects list filter and its active flag depend on the search text, so no clip
        /// guard or refresh is involved.
        /// </summary>
        partial void OnEffectsSearchTextChanged(string value)
        {
            OnPropertyChanged(nameof(IsEffectsSearchActive));
            FilterAvailableEffects();
        }
        /// <summary>
        /// Unlike the slider hooks, this applies to every clip from `GetClipsToEdit`, not only
        /// `TargetClip`, and all of them share one snapshot pair.
        /// </summary>
        partial void OnSelectedBlendModeChanged(string value)
        {
            if (_isUpdating || TargetClip == null) return;
            RecordSnapshotBeforeEdit();
            // A null or empty selection falls back to the normal blend mode, so no clip is ever
            // given an empty mode.
            string val = string.IsNullOrEmpty(value) ? Constants.BlendModes.Normal : value;
            // The loop body is only the assignment. `_updateClipAndRefresh` runs once after every
            // clip has been updated.
            foreach (var c in GetClipsToEdit()) c.BlendMode = val; _updateClipAndRefresh();
            CommitSnapshotAfterEdit($"Blend {value}");
        }
        /// <summary>
        /// Receives both the old and new selection so the `IsSelected` flag can move from one
        /// effect to the other. Either value may be null, for example on the first selection or
        /// when the selection is cleared.
        /// </summary>
        partial void OnSelectedVideoEffectChanged(ClipEffect? oldValue, ClipEffect? newValue)
        {
            if (oldValue != null)
            {
                oldValue.IsSelected = false;
            }

            if (newValue != null)
            {
                newValue.IsSelected = true;
                // Only a non-null selection updates the remembered name, so clearing the selection
                // keeps the previous name.
                _lastSelectedEffectName = newValue.Name;
            }

            // Editable mask parameters are kept only on mask effects, the clipping mask effect and
            // the hero stabilize effect. Names are compared ignoring case. Every other effect has
            // such parameters removed when it is selected.
            if (newValue != null && !newValue.IsMask && !string.Equals(newValue.Name, ClippingMaskEffectName, StringComparison.OrdinalIgnoreCase) && !string.Equals(newValue.Name, TimelineClip.HeroStabilizeEffectName, StringComparison.OrdinalIgnoreCase))
            {
                // `ToList` copies the matches first, so removing from `Parameters` does not alter
                // the sequence being enumerated.
                foreach (var p in newValue.Parameters.Where(p => p.IsEditableMaskProperty).ToList()) newValue.Parameters.Remove(p);
            }

            // A transformation is recognized either by its own flag or by `TimelineClip`'s check.
            // Either case resyncs the transform controls from the active transformation.
            if (newValue != null && (newValue.IsTransformation || TimelineClip.IsTransformationEffect(newValue)))
            {
                SyncFromActiveTransformation();
            }

            // Mask effects get their masks set up or loaded as soon as they are selected.
            if (newValue != null && newValue.IsMask)
            {
                newValue.InitOrLoadMasks(false);
            }
            // These derived properties depend on which effect is selected, so each is re-raised.
            // The refresh at the end runs even when the selection was cleared.
            OnPropertyChanged(nameof(IsNotClippingMaskEffectSelected));
            OnPropertyChanged(nameof(IsNotHeroStabilizeEffectSelected));
            OnPropertyChanged(nameof(IsMaskEffectSelected));
            OnPropertyChanged(nameof(CanMoveSelectedEffectUp));
            OnPropertyChanged(nameof(CanMoveSelectedEffectDown));
            OnPropertyChanged(nameof(SelectedEffectMoveGlyph));
            _updateClipAndRefresh();
        }

        /// <summary>
        /// The text style hooks through line spacing all forward to `UpdateSelectedGraphicIfAny`.
        /// They do not check `_isUpdating` themselves.
        /// </summary>
        partial void OnTextContentChanged(string value) => UpdateSelectedGraphicIfAny();
        partial void OnSelectedFontFamilyChanged(string value) => UpdateSelectedGraphicIfAny();
        partial void OnFontSizeChanged(double value) => UpdateSelectedGraphicIfAny();
        partial void OnFontColorHexChanged(string value) => UpdateSelectedGraphicIfAny();
        partial void OnIsBoldChanged(bool value) => UpdateSelectedGraphicIfAny();
        partial void OnIsItalicChanged(bool value) => UpdateSelectedGraphicIfAny();
        partial void OnUseRichTextChanged(bool value) => UpdateSelectedGraphicIfAny();
        partial void OnTextAlignmentChanged(string value) => UpdateSelectedGraphicIfAny();
        partial void OnHasOutlineChanged(bool value) => UpdateSelectedGraphicIfAny();
        partial void OnOutlineColorHexChanged(string value) => UpdateSelectedGraphicIfAny();
        partial void OnOutlineThicknessChanged(double value) => UpdateSelectedGraphicIfAny();
        partial void OnHasTextOutlineChanged(bool value) => UpdateSelectedGraphicIfAny();
        partial void OnTextOutlineColorHexChanged(string value) => UpdateSelectedGraphicIfAny();
        partial void OnTextOutlineThicknessChanged(double value) => UpdateSelectedGraphicIfAny();
        partial void OnTrackingChanged(double value) => UpdateSelectedGraphicIfAny();
        partial void OnLineSpacingChanged(double value) => UpdateSelectedGraphicIfAny();
        /// <summary>
        /// The duration hint depends on the entrance animation type, so it is re-raised before the
        /// graphic is updated.
        /// </summary>
        partial void OnAnimationTypeChanged(string value)
        {
            OnPropertyChanged(nameof(AnimationDurationHint));
            UpdateSelectedGraphicIfAny();
        }

        partial void OnAnimationExitTypeChanged(string value)
        {
            // Fade-out is derived from the exit type. It is false for a null or whitespace value,
            // or for the none type in any letter case, and true otherwise. Assigning
            // `AnimationFadeOut` can also run its own hook below, which calls
            // `UpdateSelectedGraphicIfAny` as well.
            AnimationFadeOut = !string.IsNullOrWhiteSpace(value) && !value.Equals(AnimationExitTypes.None, StringComparison.OrdinalIgnoreCase);
            UpdateSelectedGraphicIfAny();
        }

        partial void OnAnimationEndPercentChanged(double value) => UpdateSelectedGraphicIfAny();
        partial void OnAnimationExitStartPercentChanged(double value) => UpdateSelectedGraphicIfAny();
        /// <summary>
        /// A category change only refilters the animation list and does not touch the graphic.
        /// </summary>
        partial void OnSelectedTextAnimationCategoryChanged(string value) => OnPropertyChanged(nameof(FilteredTextAnimations));

        // Typing mode cascades
        partial void OnTypingModeChanged(string value)
        {
            // The three typing flags are derived from the mode string, so all of them are
            // re-raised whenever the mode changes.
            OnPropertyChanged(nameof(IsTypingOn));
            OnPropertyChanged(nameof(IsTypingByChar));
            OnPropertyChanged(nameof(IsTypingByWord));
            UpdateSelectedGraphicIfAny();
        }

        partial void OnAnimationFadeInOutChanged(bool value) => UpdateSelectedGraphicIfAny();
        partial void OnAnimationFadeOutChanged(bool value) => UpdateSelectedGraphicIfAny();
        partial void OnHasBackgroundChanged(bool value) => UpdateSelectedGraphicIfAny();
        partial void OnBackgroundColorHexChanged(string value) => UpdateSelectedGraphicIfAny();
        partial void OnBackgroundOpacityChanged(double value) => UpdateSelectedGraphicIfAny();
        partial void OnCornerRadiusChanged(double value) => UpdateSelectedGraphicIfAny();
        partial void OnPaddingChanged(double value) => UpdateSelectedGraphicIfAny();

        /// <summary>
        /// Changing the shape type resets the shape's size to the project resolution. For a 1920 by
        /// 1080 project, a circle becomes 1080 by 1080 (the shorter side), and any other type
        /// becomes 1920 by 1080. The backing fields are written directly, bypassing the
        /// `ShapeWidth` and `ShapeHeight` setters, so this hook raises their notifications itself
        /// and updates the graphic once at the end.
        /// </summary>
        partial void OnShapeTypeChanged(GraphicShapeType value)
        {
            // Unlike the other graphic hooks, this one honors `_isUpdating`, so loading a
            // graphic's shape type does not overwrite its stored size.
            if (_isUpdating) return;
            var (resW, resH) = GetProjectResolution();
            if (value == GraphicShapeType.Circle)
            {
                double circleSize = Math.Min(resW, resH);
                _shapeWidth = circleSize;
                _shapeHeight = circleSize;
                OnPropertyChanged(nameof(ShapeWidth));
                OnPropertyChanged(nameof(ShapeHeight));
            }
            else
            {
                _shapeWidth = resW;
                _shapeHeight = resH;
                OnPropertyChanged(nameof(ShapeWidth));
                OnPropertyChanged(nameof(ShapeHeight));
            }
            UpdateSelectedGraphicIfAny();
        }

        /// <summary>
        /// A width change pushes an update; the height and the other shape fields do it in the Members piece.
        /// </summary>
        partial void OnShapeWidthChanged(double value) => UpdateSelectedGraphicIfAny();
    }
}
