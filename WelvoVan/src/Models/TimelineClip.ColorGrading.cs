/*
 * Holds a clip's color-grading settings and raises change notifications when any of them moves.
 * Most scalar settings go through SetRenderingValue, which announces both the property itself and
 * AffectsRendering, so a listener watching only AffectsRendering hears of every such edit. The
 * selective color bands are kept in arrays, read and written by index through paired Get and Set
 * methods that ignore indices outside 0 to 7 and announce the array property plus
 * AffectsRendering. LutPath follows the same two-name notification written out by hand, while
 * Filter raises a change under its own name alone.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;

namespace WelvoVan.Models
{
    public partial class TimelineClip : ObservableObject, IDisposable
    {
        /// <summary>
        /// Uses the toolkit's SetProperty, so a change raises notifications under the name Filter
        /// only, not under AffectsRendering.
        /// </summary>
        public string Filter
        {
            get => _filter;
            set => SetProperty(ref _filter, value);
        }

        /// <summary>
        /// Each setter from here on routes through SetRenderingValue, so assigning Exposure raises
        /// changing and changed events for both Exposure and AffectsRendering; assigning the value
        /// already held raises nothing.
        /// </summary>
        public double Exposure { get => _exposure; set => SetRenderingValue(ref _exposure, value); }

        public double Brightness { get => _brightness; set => SetRenderingValue(ref _brightness, value); }

        public double Contrast { get => _contrast; set => SetRenderingValue(ref _contrast, value); }

        public double Saturation { get => _saturation; set => SetRenderingValue(ref _saturation, value); }

        public double Gamma { get => _gamma; set => SetRenderingValue(ref _gamma, value); }

        public double Highlights { get => _highlights; set => SetRenderingValue(ref _highlights, value); }

        public double Midtones { get => _midtones; set => SetRenderingValue(ref _midtones, value); }

        public double Shadows { get => _shadows; set => SetRenderingValue(ref _shadows, value); }

        public double Temperature { get => _temperature; set => SetRenderingValue(ref _temperature, value); }

        public double Tint { get => _tint; set => SetRenderingValue(ref _tint, value); }

        public double Hue { get => _hue; set => SetRenderingValue(ref _hue, value); }

        public double Vibrance { get => _vibrance; set => SetRenderingValue(ref _vibrance, value); }

        /// <summary>
        /// Boolean switches take the same path; setting true twice in a row notifies only on the
        /// first assignment.
        /// </summary>
        public bool InvertColors { get => _invertColors; set => SetRenderingValue(ref _invertColors, value); }

        public bool IsColorAdjustBypassed { get => _isColorAdjustBypassed; set => SetRenderingValue(ref _isColorAdjustBypassed, value); }


        public double Whites { get => _whites; set => SetRenderingValue(ref _whites, value); }

        public double Blacks { get => _blacks; set => SetRenderingValue(ref _blacks, value); }

        public double LiftHue { get => _liftHue; set => SetRenderingValue(ref _liftHue, value); }

        public double LiftSaturation { get => _liftSaturation; set => SetRenderingValue(ref _liftSaturation, value); }

        public double LiftLuminance { get => _liftLuminance; set => SetRenderingValue(ref _liftLuminance, value); }

        public double GammaHue { get => _gammaHue; set => SetRenderingValue(ref _gammaHue, value); }

        public double GammaSaturation { get => _gammaSaturation; set => SetRenderingValue(ref _gammaSaturation, value); }

        public double GammaLuminance { get => _gammaLuminance; set => SetRenderingValue(ref _gammaLuminance, value); }

        public double GainHue { get => _gainHue; set => SetRenderingValue(ref _gainHue, value); }

        public double GainSaturation { get => _gainSaturation; set => SetRenderingValue(ref _gainSaturation, value); }

        public double GainLuminance { get => _gainLuminance; set => SetRenderingValue(ref _gainLuminance, value); }

        public double OffsetHue { get => _offsetHue; set => SetRenderingValue(ref _offsetHue, value); }

        public double OffsetSaturation { get => _offsetSaturation; set => SetRenderingValue(ref _offsetSaturation, value); }

        public double OffsetLuminance { get => _offsetLuminance; set => SetRenderingValue(ref _offsetLuminance, value); }

        public double LevelsBlackPoint { get => _levelsBlackPoint; set => SetRenderingValue(ref _levelsBlackPoint, value); }

        public double LevelsMidpoint { get => _levelsMidpoint; set => SetRenderingValue(ref _levelsMidpoint, value); }

        public double LevelsWhitePoint { get => _levelsWhitePoint; set => SetRenderingValue(ref _levelsWhitePoint, value); }

        public double LevelsOutputBlack { get => _levelsOutputBlack; set => SetRenderingValue(ref _levelsOutputBlack, value); }

        public double LevelsOutputWhite { get => _levelsOutputWhite; set => SetRenderingValue(ref _levelsOutputWhite, value); }

        public double ColorBalanceRed { get => _colorBalanceRed; set => SetRenderingValue(ref _colorBalanceRed, value); }

        public double ColorBalanceGreen { get => _colorBalanceGreen; set => SetRenderingValue(ref _colorBalanceGreen, value); }

        public double ColorBalanceBlue { get => _colorBalanceBlue; set => SetRenderingValue(ref _colorBalanceBlue, value); }

        public double CurvesShadows { get => _curvesShadows; set => SetRenderingValue(ref _curvesShadows, value); }

        public double CurvesMidtones { get => _curvesMidtones; set => SetRenderingValue(ref _curvesMidtones, value); }

        public double CurvesHighlights { get => _curvesHighlights; set => SetRenderingValue(ref _curvesHighlights, value); }

        public double ColorizeHue { get => _colorizeHue; set => SetRenderingValue(ref _colorizeHue, value); }

        public double ColorizeSaturation { get => _colorizeSaturation; set => SetRenderingValue(ref _colorizeSaturation, value); }

        public double ColorizeAmount { get => _colorizeAmount; set => SetRenderingValue(ref _colorizeAmount, value); }

        public double Grayscale { get => _grayscale; set => SetRenderingValue(ref _grayscale, value); }

        public double Sepia { get => _sepia; set => SetRenderingValue(ref _sepia, value); }

        /// <summary>
        /// For this string the default comparer is ordinal and case-sensitive, so changing a look
        /// from "Warm" to "warm" counts as a change, while null to null does not.
        /// </summary>
        public string CreativeLook { get => _creativeLook; set => SetRenderingValue(ref _creativeLook, value); }

        public double CreativeLookIntensity { get => _creativeLookIntensity; set => SetRenderingValue(ref _creativeLookIntensity, value); }

        /// <summary>
        /// Shared setter for rendering inputs. The CallerMemberName default fills propertyName with
        /// the calling property, for example "Contrast". Both Changing events fire before the field
        /// is written and both Changed events after, so handlers see the old value during the first
        /// pair and the new one during the second.
        /// </summary>
        private void SetRenderingValue<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Exact equality for doubles: 1.0 to 1.0000001 still notifies, unlike the 0.001
            // tolerance the selective setters use; Equals also treats NaN as equal to NaN, so
            // assigning NaN again is silent.
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            OnPropertyChanging(propertyName);
            OnPropertyChanging(nameof(AffectsRendering));
            field = value;
            OnPropertyChanged(propertyName);
            OnPropertyChanged(nameof(AffectsRendering));
        }

        /// <summary>
        /// Indices 0 to 7 read the stored hue shift; any other index, such as -1 or 8, yields 0
        /// instead of throwing.
        /// </summary>
        public double GetSelectiveHue(int index) => (index >= 0 && index < 8) ? _selectiveHues[index] : 0;

        public string LutPath
        {
            get => _lutPath;
            set
            {
                // String != is an ordinal comparison, so null and an empty string count as
                // different paths and switching between them notifies.
                if (_lutPath != value)
                {
                    OnPropertyChanging();
                    OnPropertyChanging(nameof(AffectsRendering));
                    _lutPath = value;
                    OnPropertyChanged();

                    // 🔥 ĐẢM BẢO NOTIFY AFFECT ON RENDERING
                    OnPropertyChanged(nameof(AffectsRendering));
                }
            }
        }

        /// <summary>
        /// Changes of 0.001 or less are dropped: going from 10 to 10.0005 raises nothing and leaves
        /// the slot as it was. Because the element is written in place, the notification names the
        /// whole SelectiveHues array rather than one element. Out-of-range indices are ignored
        /// without any error.
        /// </summary>
        public void SetSelectiveHue(int index, double value) { if (index >= 0 && index < 8) { if (Math.Abs(_selectiveHues[index] - value) > 0.001) { OnPropertyChanging(nameof(AffectsRendering)); OnPropertyChanging(nameof(SelectiveHues)); _selectiveHues[index] = value; OnPropertyChanged(nameof(SelectiveHues)); OnPropertyChanged(nameof(AffectsRendering)); } } }
        public double GetSelectiveSat(int index) => (index >= 0 && index < 8) ? _selectiveSats[index] : 0;
        public void SetSelectiveSat(int index, double value) { if (index >= 0 && index < 8) { if (Math.Abs(_selectiveSats[index] - value) > 0.001) { OnPropertyChanging(nameof(AffectsRendering)); OnPropertyChanging(nameof(SelectiveSats)); _selectiveSats[index] = value; OnPropertyChanged(nameof(SelectiveSats)); OnPropertyChanged(nameof(AffectsRendering)); } } }
        public double GetSelectiveLum(int index) => (index >= 0 && index < 8) ? _selectiveLums[index] : 0;
        public void SetSelectiveLum(int index, double value) { if (index >= 0 && index < 8) { if (Math.Abs(_selectiveLums[index] - value) > 0.001) { OnPropertyChanging(nameof(AffectsRendering)); OnPropertyChanging(nameof(SelectiveLums)); _selectiveLums[index] = value; OnPropertyChanged(nameof(SelectiveLums)); OnPropertyChanged(nameof(AffectsRendering)); } } }

        /// <summary>
        /// An index in 0 to 7 returns the stored center hue for that band as is, with no fallback
        /// applied to a zero value.
        /// </summary>
        public double GetSelectiveCenterHue(int index)
        {
            if (index >= 0 && index < 8) return _selectiveCenterHues[index];
            return index switch { 0 => 0, 1 => 30, 2 => 60, 3 => 120, 4 => 180, 5 => 240, 6 => 280, _ => 320 };
        }
        public void SetSelectiveCenterHue(int index, double value) { if (index >= 0 && index < 8) { if (Math.Abs(_selectiveCenterHues[index] - value) > 0.001) { OnPropertyChanging(nameof(AffectsRendering)); OnPropertyChanging(nameof(SelectiveCenterHues)); _selectiveCenterHues[index] = value; OnPropertyChanged(nameof(SelectiveCenterHues)); OnPropertyChanged(nameof(AffectsRendering)); } } }

        /// <summary>
        /// These return the backing arrays themselves, so writing an element through them skips the
        /// Set methods and raises no notification; edits that listeners must hear about go through
        /// the setters.
        /// </summary>
        public double[] SelectiveCenterHues => _selectiveCenterHues;
        public double[] SelectiveHues => _selectiveHues;
        public double[] SelectiveSats => _selectiveSats;
        public double[] SelectiveLums => _selectiveLums;
        public double[] SelectiveRanges => _selectiveRanges;
        public double[] SelectiveShades => _selectiveShades;
        public double[] SelectiveSmooths => _selectiveSmooths;

        /// <summary>
        /// A stored value at or below 0.001, including an untouched 0 or any negative, reads back
        /// as 50: storing 0 makes this getter report 50, storing 30 reports 30. Invalid indices
        /// also give 50.
        /// </summary>
        public double GetSelectiveRange(int index) => (index >= 0 && index < 8) ? (_selectiveRanges[index] > 0.001 ? _selectiveRanges[index] : 50.0) : 50.0;
        /// <summary>
        /// Stores the raw value without the 50 fallback, so the array seen through SelectiveRanges
        /// can differ from what GetSelectiveRange returns.
        /// </summary>
        public void SetSelectiveRange(int index, double value) { if (index >= 0 && index < 8) { if (Math.Abs(_selectiveRanges[index] - value) > 0.001) { OnPropertyChanging(nameof(AffectsRendering)); OnPropertyChanging(nameof(SelectiveRanges)); _selectiveRanges[index] = value; OnPropertyChanged(nameof(SelectiveRanges)); OnPropertyChanged(nameof(AffectsRendering)); } } }

        /// <summary>
        /// Same fallback scheme with a default of 100: a stored 0 reads as 100, a stored 40 as 40,
        /// and an invalid index as 100.
        /// </summary>
        public double GetSelectiveShade(int index) => (index >= 0 && index < 8) ? (_selectiveShades[index] > 0.001 ? _selectiveShades[index] : 100.0) : 100.0;
        public void SetSelectiveShade(int index, double value) { if (index >= 0 && index < 8) { if (Math.Abs(_selectiveShades[index] - value) > 0.001) { OnPropertyChanging(nameof(AffectsRendering)); OnPropertyChanging(nameof(SelectiveShades)); _selectiveShades[index] = value; OnPropertyChanged(nameof(SelectiveShades)); OnPropertyChanged(nameof(AffectsRendering)); } } }

        /// <summary>
        /// Fallback default here is 50, as for range.
        /// </summary>
        public double GetSelectiveSmooth(int index) => (index >= 0 && index < 8) ? (_selectiveSmooths[index] > 0.001 ? _selectiveSmooths[index] : 50.0) : 50.0;
        /// <summary>
        /// Like the other selective setters, fires Changing for AffectsRendering before the array
        /// name and Changed in the reverse order, so the AffectsRendering pair encloses the array
        /// pair.
        /// </summary>
        public void SetSelectiveSmooth(int index, double value) { if (index >= 0 && index < 8) { if (Math.Abs(_selectiveSmooths[index] - value) > 0.001) { OnPropertyChanging(nameof(AffectsRendering)); OnPropertyChanging(nameof(SelectiveSmooths)); _selectiveSmooths[index] = value; OnPropertyChanged(nameof(SelectiveSmooths)); OnPropertyChanged(nameof(AffectsRendering)); } } }
    }
}
