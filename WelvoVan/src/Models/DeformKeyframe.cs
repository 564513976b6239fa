/*
 * Holds one deform keyframe as observable fields: a Time, an easing preset name, and doubles for
 * skew, pinch with its radius, width and height scale, four edge values, four edge curves and four
 * corner radii. Each setter raises change notification only when the value differs, so bindings
 * update per field. Clone copies every field into a new instance, so a keyframe can be duplicated
 * without sharing state.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelvoVan.Models
{
    // ===================================================================
    // KEYFRAME ANIMATION: DEFORM
    // Mirrors CropKeyframe — one row per keyframe.
    // The Easing field on EVERY keyframe governs motion AWAY from
    // that keyframe toward the next.
    // ===================================================================
    public class DeformKeyframe : ObservableObject
    {
        private double _time;

        /// <summary>
        /// Stored as given, with no clamping or ordering applied here.
        /// </summary>
        public double Time
        {
            get => _time;
            set => SetProperty(ref _time, value);
        }

        /// <summary>
        /// The setter replaces null or whitespace with the linear preset, and the field starts at
        /// that same preset, so Easing is never null or blank.
        /// </summary>
        private string _easing = Constants.EASING_PRESET_LINEAR;
        public string Easing
        {
            get => _easing;
            set => SetProperty(ref _easing, string.IsNullOrWhiteSpace(value)
                ? Constants.EASING_PRESET_LINEAR
                : value);
        }

        private double _skewX;
        public double SkewX { get => _skewX; set => SetProperty(ref _skewX, value); }

        private double _skewY;
        public double SkewY { get => _skewY; set => SetProperty(ref _skewY, value); }

        private double _pinch;
        public double Pinch { get => _pinch; set => SetProperty(ref _pinch, value); }

        /// <summary>
        /// Pinch radius starts at 50, and the scale and edge values below start at 100, while skew,
        /// pinch, curves and corner radii start at 0, so a new DeformKeyframe carries these values
        /// rather than zeros for those fields.
        /// </summary>
        private double _pinchRadius = 50.0;
        public double PinchRadius { get => _pinchRadius; set => SetProperty(ref _pinchRadius, value); }

        private double _scaleWidth = 100.0;
        public double ScaleWidth { get => _scaleWidth; set => SetProperty(ref _scaleWidth, value); }

        private double _scaleHeight = 100.0;
        public double ScaleHeight { get => _scaleHeight; set => SetProperty(ref _scaleHeight, value); }

        private double _edgeLeft = 100.0;
        public double EdgeLeft { get => _edgeLeft; set => SetProperty(ref _edgeLeft, value); }

        private double _edgeRight = 100.0;
        public double EdgeRight { get => _edgeRight; set => SetProperty(ref _edgeRight, value); }

        private double _edgeTop = 100.0;
        public double EdgeTop { get => _edgeTop; set => SetProperty(ref _edgeTop, value); }

        private double _edgeBottom = 100.0;
        public double EdgeBottom { get => _edgeBottom; set => SetProperty(ref _edgeBottom, value); }

        private double _curveTop;
        public double CurveTop { get => _curveTop; set => SetProperty(ref _curveTop, value); }

        private double _curveBottom;
        public double CurveBottom { get => _curveBottom; set => SetProperty(ref _curveBottom, value); }

        private double _curveLeft;
        public double CurveLeft { get => _curveLeft; set => SetProperty(ref _curveLeft, value); }

        private double _curveRight;
        public double CurveRight { get => _curveRight; set => SetProperty(ref _curveRight, value); }

        /// <summary>
        /// Four separate corner radii, each animating independently, unlike the single CornerRadius
        /// of a crop keyframe.
        /// </summary>
        private double _radiusTopLeft;
        public double RadiusTopLeft { get => _radiusTopLeft; set => SetProperty(ref _radiusTopLeft, value); }

        private double _radiusTopRight;
        public double RadiusTopRight { get => _radiusTopRight; set => SetProperty(ref _radiusTopRight, value); }

        private double _radiusBottomRight;
        public double RadiusBottomRight { get => _radiusBottomRight; set => SetProperty(ref _radiusBottomRight, value); }

        private double _radiusBottomLeft;
        public double RadiusBottomLeft { get => _radiusBottomLeft; set => SetProperty(ref _radiusBottomLeft, value); }

        /// <summary>
        /// Copies Time, Easing and all eighteen value fields, so a field added to this class but
        /// left out here would be lost on copy; Easing is normalized again by its setter.
        /// </summary>
        public DeformKeyframe Clone() => new()
        {
            Time = Time,
            Easing = Easing,
            SkewX = SkewX,
            SkewY = SkewY,
            Pinch = Pinch,
            PinchRadius = PinchRadius,
            ScaleWidth = ScaleWidth,
            ScaleHeight = ScaleHeight,
            EdgeLeft = EdgeLeft,
            EdgeRight = EdgeRight,
            EdgeTop = EdgeTop,
            EdgeBottom = EdgeBottom,
            CurveTop = CurveTop,
            CurveBottom = CurveBottom,
            CurveLeft = CurveLeft,
            CurveRight = CurveRight,
            RadiusTopLeft = RadiusTopLeft,
            RadiusTopRight = RadiusTopRight,
            RadiusBottomRight = RadiusBottomRight,
            RadiusBottomLeft = RadiusBottomLeft,
        };
    }
}
