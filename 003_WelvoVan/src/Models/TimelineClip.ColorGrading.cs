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
        /// Filter uses plain SetProperty, so a change raises only its own notification and not
        /// AffectsRendering.
        /// </summary>
        public string Filter
        {
            get => sgd;
            set => SetProperty(ref sgd, value);
        }

        /// <summary>
        /// Every grading property below goes through SetRenderingValue, so any real change also
        /// notifies AffectsRendering.
        /// </summary>
        public double Exposure { get => sge; set => SetRenderingValue(ref sge, value); }

        public double Brightness { get => sgf; set => SetRenderingValue(ref sgf, value); }

        public double Contrast { get => sgg; set => SetRenderingValue(ref sgg, value); }

        public double Saturation { get => sgh; set => SetRenderingValue(ref sgh, value); }

        public double Gamma { get => sgi; set => SetRenderingValue(ref sgi, value); }

        public double Highlights { get => sgj; set => SetRenderingValue(ref sgj, value); }

        public double Midtones { get => sgk; set => SetRenderingValue(ref sgk, value); }

        public double Shadows { get => sgl; set => SetRenderingValue(ref sgl, value); }

        public double Temperature { get => sgm; set => SetRenderingValue(ref sgm, value); }

        public double Tint { get => sgn; set => SetRenderingValue(ref sgn, value); }

        public double Hue { get => sgo; set => SetRenderingValue(ref sgo, value); }

        public double Vibrance { get => sgp; set => SetRenderingValue(ref sgp, value); }

        public bool InvertColors { get => sgq; set => SetRenderingValue(ref sgq, value); }

        public bool IsColorAdjustBypassed { get => sgr; set => SetRenderingValue(ref sgr, value); }


        public double Whites { get => sgs; set => SetRenderingValue(ref sgs, value); }

        public double Blacks { get => sgt; set => SetRenderingValue(ref sgt, value); }

        public double LiftHue { get => sgu; set => SetRenderingValue(ref sgu, value); }

        public double LiftSaturation { get => sgv; set => SetRenderingValue(ref sgv, value); }

        public double LiftLuminance { get => sgw; set => SetRenderingValue(ref sgw, value); }

        public double GammaHue { get => sgx; set => SetRenderingValue(ref sgx, value); }

        public double GammaSaturation { get => sgy; set => SetRenderingValue(ref sgy, value); }

        public double GammaLuminance { get => sgz; set => SetRenderingValue(ref sgz, value); }

        public double GainHue { get => sha; set => SetRenderingValue(ref sha, value); }

        public double GainSaturation { get => shb; set => SetRenderingValue(ref shb, value); }

        public double GainLuminance { get => shc; set => SetRenderingValue(ref shc, value); }

        public double OffsetHue { get => shd; set => SetRenderingValue(ref shd, value); }

        public double OffsetSaturation { get => she; set => SetRenderingValue(ref she, value); }

        public double OffsetLuminance { get => shf; set => SetRenderingValue(ref shf, value); }

        public double LevelsBlackPoint { get => shg; set => SetRenderingValue(ref shg, value); }

        public double LevelsMidpoint { get => shh; set => SetRenderingValue(ref shh, value); }

        public double LevelsWhitePoint { get => shi; set => SetRenderingValue(ref shi, value); }

        public double LevelsOutputBlack { get => shj; set => SetRenderingValue(ref shj, value); }

        public double LevelsOutputWhite { get => shk; set => SetRenderingValue(ref shk, value); }

        public double ColorBalanceRed { get => shl; set => SetRenderingValue(ref shl, value); }

        public double ColorBalanceGreen { get => shm; set => SetRenderingValue(ref shm, value); }

        public double ColorBalanceBlue { get => shn; set => SetRenderingValue(ref shn, value); }

        public double CurvesShadows { get => sho; set => SetRenderingValue(ref sho, value); }

        public double CurvesMidtones { get => shp; set => SetRenderingValue(ref shp, value); }

        public double CurvesHighlights { get => shq; set => SetRenderingValue(ref shq, value); }

        public double ColorizeHue { get => shr; set => SetRenderingValue(ref shr, value); }

        public double ColorizeSaturation { get => shs; set => SetRenderingValue(ref shs, value); }

        public double ColorizeAmount { get => sht; set => SetRenderingValue(ref sht, value); }

        public double Grayscale { get => shu; set => SetRenderingValue(ref shu, value); }

        public double Sepia { get => shv; set => SetRenderingValue(ref shv, value); }

        public string CreativeLook { get => shw; set => SetRenderingValue(ref shw, value); }

        public double CreativeLookIntensity { get => shx; set => SetRenderingValue(ref shx, value); }

        /// <summary>
        /// Shared setter for every grading property. An equal value returns before any event, so no
        /// redraw is asked for. Otherwise both the property and AffectsRendering get
        /// PropertyChanging before the write and PropertyChanged after it, so listeners see the old
        /// value first and the new value second.
        /// </summary>
        private void SetRenderingValue<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            OnPropertyChanging(propertyName);
            OnPropertyChanging(nameof(AffectsRendering));
            field = value;
            OnPropertyChanged(propertyName);
            OnPropertyChanged(nameof(AffectsRendering));
        }

        /// <summary>
        /// An index outside 0..7 reads as 0 and does not throw.
        /// </summary>
        public double GetSelectiveHue(int index) => (index >= 0 && index < 8) ? shz[index] : 0;

        /// <summary>
        /// Written out by hand with the same changing/write/changed order as SetRenderingValue. The
        /// != check is an ordinal string comparison, so a path that differs only in letter case
        /// counts as a change.
        /// </summary>
        public string LutPath
        {
            get => sjj;
            set
            {
                if (sjj != value)
                {
                    OnPropertyChanging();
                    OnPropertyChanging(nameof(AffectsRendering));
                    sjj = value;
                    OnPropertyChanged();

                    // 🔥 ĐẢM BẢO NOTIFY AFFECT ON RENDERING
                    OnPropertyChanged(nameof(AffectsRendering));
                }
            }
        }

        /// <summary>
        /// Setters for the eight bands ignore an index outside 0..7 and raise no event. A change of
        /// 0.001 or less is dropped, so going from 10.0 to 10.0005 leaves the stored value and
        /// raises nothing. Events name the whole array property, not the single band, so bindings
        /// re-read the array.
        /// </summary>
        public void SetSelectiveHue(int index, double value) { if (index >= 0 && index < 8) { if (Math.Abs(shz[index] - value) > 0.001) { OnPropertyChanging(nameof(AffectsRendering)); OnPropertyChanging(nameof(SelectiveHues)); shz[index] = value; OnPropertyChanged(nameof(SelectiveHues)); OnPropertyChanged(nameof(AffectsRendering)); } } }
        public double GetSelectiveSat(int index) => (index >= 0 && index < 8) ? sia[index] : 0;
        public void SetSelectiveSat(int index, double value) { if (index >= 0 && index < 8) { if (Math.Abs(sia[index] - value) > 0.001) { OnPropertyChanging(nameof(AffectsRendering)); OnPropertyChanging(nameof(SelectiveSats)); sia[index] = value; OnPropertyChanged(nameof(SelectiveSats)); OnPropertyChanged(nameof(AffectsRendering)); } } }
        public double GetSelectiveLum(int index) => (index >= 0 && index < 8) ? sib[index] : 0;
        public void SetSelectiveLum(int index, double value) { if (index >= 0 && index < 8) { if (Math.Abs(sib[index] - value) > 0.001) { OnPropertyChanging(nameof(AffectsRendering)); OnPropertyChanging(nameof(SelectiveLums)); sib[index] = value; OnPropertyChanged(nameof(SelectiveLums)); OnPropertyChanged(nameof(AffectsRendering)); } } }

        /// <summary>
        /// An index in 0..7 returns the stored centre hue. Only an out-of-range index reaches the
        /// switch.
        /// </summary>
        public double GetSelectiveCenterHue(int index)
        {
            if (index >= 0 && index < 8) return shy[index];
            return index switch { 0 => 0, 1 => 30, 2 => 60, 3 => 120, 4 => 180, 5 => 240, 6 => 280, _ => 320 };
        }
        public void SetSelectiveCenterHue(int index, double value) { if (index >= 0 && index < 8) { if (Math.Abs(shy[index] - value) > 0.001) { OnPropertyChanging(nameof(AffectsRendering)); OnPropertyChanging(nameof(SelectiveCenterHues)); shy[index] = value; OnPropertyChanged(nameof(SelectiveCenterHues)); OnPropertyChanged(nameof(AffectsRendering)); } } }

        /// <summary>
        /// These return the live backing arrays. Writing an element through them raises no change
        /// event and does not flag a redraw; only the Set methods do.
        /// </summary>
        public double[] SelectiveCenterHues => shy;
        public double[] SelectiveHues => shz;
        public double[] SelectiveSats => sia;
        public double[] SelectiveLums => sib;
        public double[] SelectiveRanges => sic;
        public double[] SelectiveShades => sid;
        public double[] SelectiveSmooths => sie;

        /// <summary>
        /// A stored range at or below 0.001, including the 0 of an array that was never set, reads
        /// as 50. For example, 0 reads as 50, 0.0005 reads as 50 and 12 reads as 12. An
        /// out-of-range index also gives 50.
        /// </summary>
        public double GetSelectiveRange(int index) => (index >= 0 && index < 8) ? (sic[index] > 0.001 ? sic[index] : 50.0) : 50.0;
        public void SetSelectiveRange(int index, double value) { if (index >= 0 && index < 8) { if (Math.Abs(sic[index] - value) > 0.001) { OnPropertyChanging(nameof(AffectsRendering)); OnPropertyChanging(nameof(SelectiveRanges)); sic[index] = value; OnPropertyChanged(nameof(SelectiveRanges)); OnPropertyChanged(nameof(AffectsRendering)); } } }

        /// <summary>
        /// Same rule as the range getter, but the fallback is 100. An unset or near-zero shade
        /// reads as 100.
        /// </summary>
        public double GetSelectiveShade(int index) => (index >= 0 && index < 8) ? (sid[index] > 0.001 ? sid[index] : 100.0) : 100.0;
        public void SetSelectiveShade(int index, double value) { if (index >= 0 && index < 8) { if (Math.Abs(sid[index] - value) > 0.001) { OnPropertyChanging(nameof(AffectsRendering)); OnPropertyChanging(nameof(SelectiveShades)); sid[index] = value; OnPropertyChanged(nameof(SelectiveShades)); OnPropertyChanged(nameof(AffectsRendering)); } } }

        /// <summary>
        /// Same rule as the range getter: an unset or near-zero smooth reads as 50.
        /// </summary>
        public double GetSelectiveSmooth(int index) => (index >= 0 && index < 8) ? (sie[index] > 0.001 ? sie[index] : 50.0) : 50.0;
        public void SetSelectiveSmooth(int index, double value) { if (index >= 0 && index < 8) { if (Math.Abs(sie[index] - value) > 0.001) { OnPropertyChanging(nameof(AffectsRendering)); OnPropertyChanging(nameof(SelectiveSmooths)); sie[index] = value; OnPropertyChanged(nameof(SelectiveSmooths)); OnPropertyChanged(nameof(AffectsRendering)); } } }
    }
}
