/*
 * Derives the preview layer's display state. This covers flags for whether any color adjustment is
 * active, and transform values that combine the clip's own transform, motion values and slide or
 * zoom transition offsets. It also covers a camera perspective shader and crop masks built as WPF
 * geometry and brushes. The Effective getters are computed on every read, so
 * NotifyAllActiveEffectsChanged raises change notifications for them when effects change.
 * BuildPerspectiveEffectFromEffects keeps one shader instance per pass (pre-transform and
 * post-transform) in fields and updates its parameters in place. Crop masks go from
 * CreateCropBrush through CreateCropGeometry into CreateBrushFromGeometry, where the feather
 * amount selects a hard-edged or a blurred brush.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Models;

namespace WelvoVan.ViewModels
{
    public partial class PreviewVisualLayer : ObservableObject
    {
        /// <summary>
        /// Assigning this only stores the reference and raises no PropertyChanged, so bindings on
        /// ParentPreview do not see a new value.
        /// </summary>
        public PreviewViewModel? ParentPreview
        {
            get => _parentPreview;
            set
            {
                _parentPreview = value;
            }
        }

        /// <summary>
        /// Raises a notification only for EffectiveMaskBrush, so bindings re-read the mask without
        /// refreshing the other computed properties.
        /// </summary>
        public void RefreshMaskBrush()
        {
            OnPropertyChanged(nameof(EffectiveMaskBrush));
        }

        // ── State flag properties ─────────────────────────────────────────────
        /// <summary>True when clip carries non-bypassed color wheel values.</summary>
        public bool HasColorWheels =>
            !IsColorAdjustBypassed &&
            (LiftSat > 0.001 || GammaSat > 0.001 || GainSat > 0.001 || OffsetSat > 0.001);

        /// <summary>True when clip carries non-bypassed Selective Color values.</summary>
        public bool HasSelectiveColor =>
            !IsColorAdjustBypassed &&
            ((SelectiveHues?.Any(v => Math.Abs(v) > 0.001) ?? false) ||
             (SelectiveSats?.Any(v => Math.Abs(v) > 0.001) ?? false) ||
             (SelectiveLums?.Any(v => Math.Abs(v) > 0.001) ?? false) ||
             (!string.IsNullOrEmpty(CreativeLook) &&
              (string.Equals(CreativeLook, "FLEX Selective Color", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(CreativeLook, "FLEX Selective", StringComparison.OrdinalIgnoreCase))));

        /// <summary>True when clip carries any non-bypassed color adjustment.</summary>
        public bool HasColorGrading
        {
            // Checks run in order and return on the first active adjustment. A 0.001 tolerance
            // treats near-zero values as neutral, and Math.Abs lets both negative and positive
            // offsets count.
            get
            {
                if (Math.Abs(EffectiveExposure) > 0.001) return true;
                if (Math.Abs(EffectiveBrightness) > 0.001) return true;
                if (Math.Abs(EffectiveContrast) > 0.001) return true;
                if (Math.Abs(EffectiveSaturation) > 0.001) return true;
                if (Math.Abs(EffectiveGamma) > 0.001) return true;
                if (Math.Abs(EffectiveHighlights) > 0.001) return true;
                if (Math.Abs(EffectiveMidtones) > 0.001) return true;
                if (Math.Abs(EffectiveShadows) > 0.001) return true;
                if (Math.Abs(EffectiveTemperature) > 0.001) return true;
                if (Math.Abs(EffectiveTint) > 0.001) return true;
                if (Math.Abs(EffectiveHue) > 0.001) return true;

                // Wheel saturations are only tested for being above the tolerance, while wheel
                // luminances, whites and blacks count in either direction.
                if (Math.Abs(Whites) > 0.001) return true;
                if (Math.Abs(Blacks) > 0.001) return true;
                if (LiftSat > 0.001) return true;
                if (Math.Abs(LiftLum) > 0.001) return true;
                if (GammaSat > 0.001) return true;
                if (Math.Abs(GammaLum) > 0.001) return true;
                if (GainSat > 0.001) return true;
                if (Math.Abs(GainLum) > 0.001) return true;
                if (OffsetSat > 0.001) return true;
                if (Math.Abs(OffsetLum) > 0.001) return true;

                // Levels count as active when they differ from the neutral mapping of black 0,
                // midpoint 1.0, white 255 and output 0 to 255.
                if (LevelsBlackPoint > 0.001) return true;
                if (Math.Abs(LevelsMidpoint - 1.0) > 0.001) return true;
                if (Math.Abs(LevelsWhitePoint - 255.0) > 0.001) return true;
                if (LevelsOutputBlack > 0.001) return true;
                if (Math.Abs(LevelsOutputWhite - 255.0) > 0.001) return true;

                if (Math.Abs(ColorBalanceRed) > 0.001) return true;
                if (Math.Abs(ColorBalanceGreen) > 0.001) return true;
                if (Math.Abs(ColorBalanceBlue) > 0.001) return true;

                // The curve points are neutral at 25, 50 and 75. For example, moving
                // CurvesMidtones to 55 makes the layer graded.
                if (Math.Abs(CurvesShadows - 25.0) > 0.001) return true;
                if (Math.Abs(CurvesMidtones - 50.0) > 0.001) return true;
                if (Math.Abs(CurvesHighlights - 75.0) > 0.001) return true;

                if (ColorizeAmount > 0.001) return true;
                if (Grayscale > 0.001) return true;
                if (Sepia > 0.001) return true;
                // Any non-empty LUT path counts as grading, with no intensity check.
                if (!string.IsNullOrEmpty(LutPath)) return true;

                if (SelectiveHues?.Any(v => Math.Abs(v) > 0.001) ?? false) return true;
                if (SelectiveSats?.Any(v => Math.Abs(v) > 0.001) ?? false) return true;
                if (SelectiveLums?.Any(v => Math.Abs(v) > 0.001) ?? false) return true;

                // A creative look counts only when its name is set, is not "None", and its
                // intensity is above the tolerance.
                if (!string.IsNullOrEmpty(CreativeLook) && CreativeLook != "None" && CreativeLookIntensity > 0.001)
                    return true;
                // The legacy Filter string counts only when the bound clip has no effect named
                // Grayscale or Sepia. When BoundClip or its Effects is null, the ?? false makes
                // the negation true, so the Filter value alone is enough.
                if ((Filter == "Grayscale" || Filter == "Sepia") &&
                    !(BoundClip?.Effects?.Any(e =>
                        string.Equals(e.Name, "Grayscale", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(e.Name, "Sepia", StringComparison.OrdinalIgnoreCase)) ?? false))
                    return true;

                // Generic walker for Auto Color, Histogram Match, Brightness Match etc.
                return ActiveEffects.Any(e => e.IsEnabled && (
                    string.Equals(e.Name, "Grayscale", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(e.Name, "Sepia", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(e.Name, "Auto Color", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(e.Name, "Normalize", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(e.Name, "Auto Levels", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(e.Name, "Auto White Balance", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(e.Name, "Histogram Match", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(e.Name, "Brightness Match", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(e.Name, "Auto Contrast", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(e.Name, "Auto Gamma", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(e.Name, "Clamp", StringComparison.OrdinalIgnoreCase)));
            }
        }

        /// <summary>
        /// Clears both crop keys before raising any notification, so handlers that run in response
        /// already see them reset. Every computed property a view binds to must be listed here, or
        /// its binding keeps a stale value after effects change.
        /// </summary>
        public void NotifyAllActiveEffectsChanged()
        {
            _afterTransformCropKey = null;
            _preTransformCropKey = null;
            OnPropertyChanged(nameof(HasColorGrading));
            OnPropertyChanged(nameof(HasColorWheels));
            OnPropertyChanged(nameof(HasSelectiveColor));
            OnPropertyChanged(nameof(EffectiveTranslateX));
            OnPropertyChanged(nameof(EffectiveTranslateY));
            OnPropertyChanged(nameof(EffectiveScale));
            OnPropertyChanged(nameof(EffectiveRotation));
            OnPropertyChanged(nameof(EffectiveScaleX));
            OnPropertyChanged(nameof(EffectiveScaleY));
            OnPropertyChanged(nameof(MaskFeather));
            OnPropertyChanged(nameof(MaskRadius));
            OnPropertyChanged(nameof(MaskRotation));
            OnPropertyChanged(nameof(MaskInvert));
            OnPropertyChanged(nameof(MaskType));
            OnPropertyChanged(nameof(HasActiveMask));
            OnPropertyChanged(nameof(Vignette));
            OnPropertyChanged(nameof(VignetteRadius));
            OnPropertyChanged(nameof(VignetteFeather));
            OnPropertyChanged(nameof(ChromaEnabled));
            OnPropertyChanged(nameof(ChromaTolerance));
            OnPropertyChanged(nameof(ChromaSoftness));
            OnPropertyChanged(nameof(ChromaSpill));
            OnPropertyChanged(nameof(ChromaFringe));
            OnPropertyChanged(nameof(ChromaFringeSize));
            OnPropertyChanged(nameof(ChromaRimLight));
            OnPropertyChanged(nameof(HasChromaKeyedEffect));
            OnPropertyChanged(nameof(EffectivePerspectiveEffect));
            OnPropertyChanged(nameof(EffectivePreMaskPerspectiveEffect));
            OnPropertyChanged(nameof(EffectiveMaskBrush));
            OnPropertyChanged(nameof(Pixelate));
            OnPropertyChanged(nameof(Chromatic));
            OnPropertyChanged(nameof(RGBSeparation));
            OnPropertyChanged(nameof(Noise));
            OnPropertyChanged(nameof(Film));
            OnPropertyChanged(nameof(Scanlines));
            OnPropertyChanged(nameof(Sharpen));
            OnPropertyChanged(nameof(Unsharp));
            OnPropertyChanged(nameof(FilmGate));
            OnPropertyChanged(nameof(VintageScratches));
            OnPropertyChanged(nameof(CRTPhosphor));
            OnPropertyChanged(nameof(VHSGradment));
            OnPropertyChanged(nameof(Equalize));
            OnPropertyChanged(nameof(AutoColor));
        }

        // ── Effective transform properties (layer + effect baked) ─────────────
        public double EffectiveTranslateX
        {
            get
            {
                // Bypass drops the manual translation but keeps the motion offset.
                double tx = (IsTransformBypassed ? 0 : TranslateX) + MotionTranslateX;
                // Transition offsets apply only while progress is below 0.999, so a finished
                // transition leaves the plain position. Progress is clamped so that values outside
                // 0 to 1 cannot overshoot.
                if (!string.IsNullOrEmpty(ActiveTransitionKind) && TransitionProgress < 0.999)
                {
                    double prog = Math.Clamp(TransitionProgress, 0.0, 1.0);
                    // A zero or negative canvas width falls back to 1920 pixels.
                    double width = CanvasWidth > 0 ? CanvasWidth : 1920.0;
                    // The outgoing clip slides off by width times progress. With Slide Left, width
                    // 1920 and progress 0.25, it moves 480 pixels left.
                    if (IsTransitionOutgoing)
                    {
                        // Each branch also compares the full name, so only the four exact slide
                        // names move the clip. Any other name starting with "3D " leaves it
                        // unchanged.
                        bool is3D = ActiveTransitionKind.StartsWith("3D ", StringComparison.OrdinalIgnoreCase);
                        if (is3D && ActiveTransitionKind == "3D Slide Left") tx -= width * prog;
                        else if (is3D && ActiveTransitionKind == "3D Slide Right") tx += width * prog;
                        else if (!is3D && ActiveTransitionKind == "Slide Left") tx -= width * prog;
                        else if (!is3D && ActiveTransitionKind == "Slide Right") tx += width * prog;
                    }
                    else
                    {
                        // The incoming clip starts one full width away on the opposite side and
                        // reaches zero at the end. With Slide Left at progress 0.25, it sits 1440
                        // pixels to the right.
                        if (ActiveTransitionKind == "3D Slide Left" || ActiveTransitionKind == "Slide Left") tx += width * (1.0 - prog);
                        else if (ActiveTransitionKind == "3D Slide Right" || ActiveTransitionKind == "Slide Right") tx -= width * (1.0 - prog);
                    }
                }
                return tx;
            }
        }
        public double EffectiveTranslateY
        {
            get
            {
                // Vertical slides follow the same scheme as horizontal ones. With height 1080 and
                // progress 0.5, an outgoing Slide Up moves 540 pixels up and the incoming clip
                // sits 540 pixels below.
                double ty = (IsTransformBypassed ? 0 : TranslateY) + MotionTranslateY;
                if (!string.IsNullOrEmpty(ActiveTransitionKind) && TransitionProgress < 0.999)
                {
                    double prog = Math.Clamp(TransitionProgress, 0.0, 1.0);
                    double height = CanvasHeight > 0 ? CanvasHeight : 1080.0;
                    if (IsTransitionOutgoing)
                    {
                        bool is3D = ActiveTransitionKind.StartsWith("3D ", StringComparison.OrdinalIgnoreCase);
                        if (is3D && ActiveTransitionKind == "3D Slide Up") ty -= height * prog;
                        else if (is3D && ActiveTransitionKind == "3D Slide Down") ty += height * prog;
                        else if (!is3D && ActiveTransitionKind == "Slide Up") ty -= height * prog;
                        else if (!is3D && ActiveTransitionKind == "Slide Down") ty += height * prog;
                    }
                    else
                    {
                        if (ActiveTransitionKind == "3D Slide Up" || ActiveTransitionKind == "Slide Up") ty += height * (1.0 - prog);
                        else if (ActiveTransitionKind == "3D Slide Down" || ActiveTransitionKind == "Slide Down") ty -= height * (1.0 - prog);
                    }
                }
                return ty;
            }
        }
        public double EffectiveScale
        {
            get
            {
                // A zero or negative Scale is treated as 1. Bypass forces the manual scale to 1,
                // but MotionScaleMultiplier still applies.
                double baseScale = (IsTransformBypassed ? 1 : (Scale > 0 ? Scale : 1)) * MotionScaleMultiplier;
                if (!string.IsNullOrEmpty(ActiveTransitionKind) && TransitionProgress < 0.999)
                {
                    double prog = Math.Clamp(TransitionProgress, 0.0, 1.0);
                    if (IsTransitionOutgoing)
                    {
                        // An outgoing Zoom In grows to 2.5 times at full progress. Zoom Out
                        // shrinks toward a 0.001 floor so the scale never reaches zero.
                        if (ActiveTransitionKind == "Zoom In") baseScale *= (1.0 + (prog * 1.5));
                        else if (ActiveTransitionKind == "Zoom Out") baseScale *= Math.Clamp(1.0 - prog, 0.001, 1.0);
                    }
                    else
                    {
                        // An incoming Zoom In grows from 0.01 up to 1. An incoming Zoom Out leaves
                        // the scale unchanged.
                        if (ActiveTransitionKind == "Zoom In") baseScale *= Math.Clamp(prog, 0.01, 1.0);
                    }
                }

                // Auto-white-bars normalization fit so clips and transitions always respect canvas aspect.
                if (MediaWidth > 0 && MediaHeight > 0 && CanvasWidth > 0 && CanvasHeight > 0)
                {
                    // The fit applies only when all four dimensions are positive, which also keeps
                    // the divisions away from zero.
                    double mediaAspect = MediaWidth / MediaHeight;
                    double canvasAspect = (double)CanvasWidth / CanvasHeight;
                    double diff = Math.Abs(mediaAspect - canvasAspect) / canvasAspect;
                    // Only small aspect mismatches, between 0.01% and 2.5%, are absorbed. For
                    // media aspect 1.76 on a 1.7778 canvas, diff is about 0.010 and fitScale is
                    // about 1.0101. Larger mismatches are left unscaled.
                    if (diff > 0.0001 && diff < 0.025)
                    {
                        // Taking the larger ratio always gives a factor of at least 1, so the
                        // layer is enlarged to cover the canvas rather than shrunk.
                        double fitScale = Math.Max(canvasAspect / mediaAspect, mediaAspect / canvasAspect);
                        baseScale *= fitScale;
                    }
                }
                return baseScale;
            }
        }
        /// <summary>
        /// Unlike translation and scale, bypass here also discards the motion and source rotation.
        /// </summary>
        public double EffectiveRotation =>
            (IsTransformBypassed ? 0 : (Rotation + SourceRotation + MotionRotation));
        public double EffectiveScaleX
        {
            get
            {
                // A zero or negative ScaleX is treated as 1. Multiplying by EffectiveScale carries
                // the aspect fit and any transition zoom into this axis.
                double baseScale = EffectiveScale * (ScaleX > 0 ? ScaleX : 1);
                // Returning here under bypass skips every mirror and flip source.
                if (IsTransformBypassed) return baseScale;
                // An enabled effect whose name contains "Mirror" flips this axis when its "Flip
                // Horizontal" parameter exceeds 0.5, so the parameter acts as a boolean.
                bool isFlipEffect = ActiveEffects.Any(e => e.IsEnabled && 
                    e.Name.Contains("Mirror", StringComparison.OrdinalIgnoreCase) &&
                    e.Parameters.Any(p => p.Name == "Flip Horizontal" && p.Value > 0.5));

                // Using -Math.Abs gives a negative scale for any flip source, even if baseScale
                // was already negative, so two flip sources never cancel each other.
                return IsFlippedHorizontally || Filter == "Mirror" || isFlipEffect
                    ? -Math.Abs(baseScale) 
                    : baseScale;
            }
        }
        public double EffectiveScaleY
        {
            get
            {
                // Mirrors EffectiveScaleX for the vertical axis, using the "Flip" filter and the
                // "Flip Vertical" parameter.
                double baseScale = EffectiveScale * (ScaleY > 0 ? ScaleY : 1);
                if (IsTransformBypassed) return baseScale;
                bool isFlipEffect = ActiveEffects.Any(e => e.IsEnabled && 
                    e.Name.Contains("Mirror", StringComparison.OrdinalIgnoreCase) &&
                    e.Parameters.Any(p => p.Name == "Flip Vertical" && p.Value > 0.5));

                return IsFlippedVertically || Filter == "Flip" || isFlipEffect
                    ? -Math.Abs(baseScale) 
                    : baseScale;
            }
        }

        /// <summary>
        /// Builds the camera perspective effect from the clip's enabled Perspective 3D effect and the manual 3D transforms;
        /// null when there is no rotation or depth change.
        /// </summary>
        private System.Windows.Media.Effects.Effect? BuildPerspectiveEffectFromEffects(bool preTransform)
        {
            // Bypass removes the perspective shader from both passes.
            if (IsTransformBypassed) return null;
            
            // Only the first enabled effect whose name contains "Perspective" is read. Any later
            // ones are ignored.
            ClipEffect? perspectiveEffect = ActiveEffects
                .Where(e => e.IsEnabled && e.Name.Contains("Perspective", StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault();

            double pitch = 0.0;
            double yaw = 0.0;
            double roll = 0.0;
            double dz = 0.0;
            // The default camera distance of 50 maps to the default focal distance of 2.2 below.
            double camDist = 50.0;

            if (perspectiveEffect != null)
            {
                // Parameters are sampled at LayerPlayheadSeconds, so keyframed values animate with
                // the playhead.
                pitch = perspectiveEffect.SampleParamValue("Camera Pitch (X Angle)", LayerPlayheadSeconds, 0.0);
                yaw = perspectiveEffect.SampleParamValue("Camera Yaw (Y Angle)", LayerPlayheadSeconds, 0.0);
                roll = perspectiveEffect.SampleParamValue("Camera Roll (Z Angle)", LayerPlayheadSeconds, 0.0);
                dz = perspectiveEffect.SampleParamValue("Distance (Z Depth)", LayerPlayheadSeconds, 0.0);
                camDist = perspectiveEffect.SampleParamValue("Camera Distance", LayerPlayheadSeconds, 50.0);
            }

            // Apply manual 3D transforms on the post-transform pass (if applicable)
            if (!preTransform)
            {
                pitch += RotationX;
                yaw += RotationY;
                roll += RotationZ;
                dz += PositionZ;
            }

            // Depth maps to a factor that stays positive. For example, dz 500 gives 1.5 and dz
            // -500 gives 1/1.5, about 0.667. A zero or negative ScaleZ is treated as 1, and it
            // applies in both passes.
            double depthScale = (ScaleZ > 0 ? ScaleZ : 1.0) * (dz >= 0 ? 1.0 + (dz / 1000.0) : 1.0 / (1.0 - (dz / 1000.0)));

            bool hasRotations = Math.Abs(pitch) >= 0.001 || Math.Abs(yaw) >= 0.001 || Math.Abs(roll) >= 0.001;
            bool hasZScale = Math.Abs(depthScale - 1.0) >= 0.001;

            // Returning null when there is no rotation and no depth change means no shader runs
            // for flat layers.
            if (!hasRotations && !hasZScale)
            {
                return null;
            }

            WelvoVan.Effects.Perspective3DEffect eff;
            if (!preTransform)
            {
                // Each pass lazily creates its own shader and reuses it afterwards, so the two
                // passes never share parameters. The post-transform pass uses
                // _afterTransformPerspective and the pre-transform pass uses
                // _preTransformPerspective.
                eff = _afterTransformPerspective ??= new WelvoVan.Effects.Perspective3DEffect();
            }
            else
            {
                eff = _preTransformPerspective ??= new WelvoVan.Effects.Perspective3DEffect();
            }

            // Falls back to a 16:9 aspect when the canvas size is unknown.
            double aspect = CanvasWidth > 0 && CanvasHeight > 0 ? (double)CanvasWidth / CanvasHeight : (16.0 / 9.0);
            
            // Angles are entered in degrees and converted to radians for the shader.
            eff.Pitch = pitch * (Math.PI / 180.0);
            eff.Yaw = yaw * (Math.PI / 180.0);
            eff.Roll = roll * (Math.PI / 180.0);
            eff.DepthScale = depthScale;
            eff.AspectRatio = aspect;
            // The focal distance scales linearly with the camera distance, so 100 gives 4.4. It
            // has a floor of 0.1, and it is 2.2 when no perspective effect is present.
            eff.FocalDist = perspectiveEffect != null ? Math.Max(0.1, camDist / 50.0 * 2.2) : 2.2;

            return eff;
        }

        /// <summary>
        /// Each read updates and returns the shared post-transform shader instance, or null.
        /// </summary>
        public System.Windows.Media.Effects.Effect? EffectivePerspectiveEffect
        {
            get
            {
                return BuildPerspectiveEffectFromEffects(false);
            }
        }

        /// <summary>
        /// Each read updates and returns the shared pre-transform shader instance, or null.
        /// </summary>
        public System.Windows.Media.Effects.Effect? EffectivePreMaskPerspectiveEffect
        {
            get
            {
                return BuildPerspectiveEffectFromEffects(true);
            }
        }

        /// <summary>
        /// Decides whether a crop effect runs before the transforms. The answer is true for a null
        /// crop, a crop not in ActiveEffects, or a list with no enabled transform-like effect.
        /// Otherwise the crop's index is compared with the index of the first enabled
        /// transform-like effect. For example, [Crop, Transform] gives true and [Transform, Crop]
        /// gives false.
        /// </summary>
        private bool IsCropPreTransform(ClipEffect? eff)
        {
            if (eff == null) return true;
            var transforms = ActiveEffects.Where(e => e.IsEnabled && (e.IsTransformation || string.Equals(e.Name, "Perspective 3D", StringComparison.OrdinalIgnoreCase) || string.Equals(e.Name, "Camera Perspective", StringComparison.OrdinalIgnoreCase))).ToList();
            int index = ActiveEffects.FindIndex(e => ReferenceEquals(e, eff));
            if (transforms.Any() && index >= 0)
            {
                int firstTransformIndex = ActiveEffects.FindIndex(e => e.IsEnabled && (e.IsTransformation || string.Equals(e.Name, "Perspective 3D", StringComparison.OrdinalIgnoreCase) || string.Equals(e.Name, "Camera Perspective", StringComparison.OrdinalIgnoreCase)));
                if (firstTransformIndex >= 0) return index < firstTransformIndex;
            }
            return true;
        }

        /// <summary>
        /// The crop edges are percentages from 0 to 100 of the bounds, cRot is in degrees, and
        /// cRadius is a corner radius in the same units as bounds.
        /// </summary>
        private System.Windows.Media.Geometry? CreateCropGeometry(System.Windows.Rect bounds, double cLeft, double cRight, double cTop, double cBottom, double cRot, double cRadius = 0.0)
        {
            // Zero-size bounds return null, which the brush builders turn into a transparent
            // brush.
            if (bounds.Width <= 0 || bounds.Height <= 0) return null;
            // With no insets and no radius, the full bounds are returned and any rotation is
            // ignored.
            if (cLeft <= 0.001 && cRight <= 0.001 && cTop <= 0.001 && cBottom <= 0.001 && cRadius <= 0.001) return new System.Windows.Media.RectangleGeometry(bounds);
            
            double totalWidth = bounds.Width;
            double totalHeight = bounds.Height;
            double centerX = bounds.X + totalWidth / 2.0;
            double centerY = bounds.Y + totalHeight / 2.0;

            // With bounds of 0, 0, 1920 by 1080 and 10% crops on left and right, the insets are
            // 192 and 1728, which leaves a width of 1536.
            double insetLeft = bounds.X + (Math.Clamp(cLeft, 0.0, 100.0) / 100.0 * totalWidth);
            double insetTop = bounds.Y + (Math.Clamp(cTop, 0.0, 100.0) / 100.0 * totalHeight);
            double insetRight = bounds.X + totalWidth - (Math.Clamp(cRight, 0.0, 100.0) / 100.0 * totalWidth);
            double insetBottom = bounds.Y + totalHeight - (Math.Clamp(cBottom, 0.0, 100.0) / 100.0 * totalHeight);

            // Crops that meet or cross, for example left plus right at 100% or more, yield
            // Geometry.Empty instead of a negative rectangle.
            if (insetLeft >= insetRight || insetTop >= insetBottom) return System.Windows.Media.Geometry.Empty;

            double width = insetRight - insetLeft;
            double height = insetBottom - insetTop;
            // The radius is limited to half the shorter side. For a 1536 by 864 crop, the limit is
            // 432.
            double maxRadius = Math.Min(width, height) / 2.0;
            double clampedRadius = Math.Clamp(cRadius, 0.0, maxRadius);

            if (Math.Abs(cRot) <= 0.001)
            {
                return new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(insetLeft, insetTop, width, height), clampedRadius, clampedRadius);
            }

            var innerRect = new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(insetLeft, insetTop, width, height), clampedRadius, clampedRadius);
            // The rotation pivots on the center of the full bounds, not the center of the inset
            // rectangle, so uneven crops swing around the layer center.
            innerRect.Transform = new System.Windows.Media.RotateTransform(cRot, centerX, centerY);
            
            var outerRect = new System.Windows.Media.RectangleGeometry(bounds);
            // Intersecting with the bounds trims rotated corners so the mask never extends past
            // the layer.
            return new System.Windows.Media.CombinedGeometry(System.Windows.Media.GeometryCombineMode.Intersect, outerRect, innerRect);
        }

        /// <summary>
        /// Paints opaque black inside the geometry over a canvas-sized area in absolute units, so
        /// the geometry must already be in canvas coordinates.
        /// </summary>
        private System.Windows.Media.Brush? CreateBrushFromGeometry(System.Windows.Media.Geometry? geom, double feather)
        {
            // A missing or empty geometry gives a fully transparent brush.
            if (geom == null || geom.IsEmpty()) return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent);
            // The canvas size falls back to 1920 by 1080 when it is not positive.
            double w = CanvasWidth > 0 ? CanvasWidth : 1920;
            double h = CanvasHeight > 0 ? CanvasHeight : 1080;

            // A feather at or below 0.01 uses a hard-edged DrawingBrush. Freezing it makes it
            // immutable and usable from other threads.
            if (feather <= 0.01)
            {
                var drawingBrush = new System.Windows.Media.DrawingBrush(new System.Windows.Media.GeometryDrawing(System.Windows.Media.Brushes.Black, null, geom));
                drawingBrush.Stretch = System.Windows.Media.Stretch.None;
                drawingBrush.Viewbox = new System.Windows.Rect(0, 0, w, h);
                drawingBrush.ViewboxUnits = System.Windows.Media.BrushMappingMode.Absolute;
                drawingBrush.Viewport = new System.Windows.Rect(0, 0, w, h);
                drawingBrush.ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute;
                drawingBrush.Freeze();
                return drawingBrush;
            }

            // A feathered mask renders a blurred Path on a Canvas that lives outside any window.
            // ClipToBounds keeps the blur spill inside the canvas area.
            var canvasElement = new System.Windows.Controls.Canvas { Width = w, Height = h };
            canvasElement.Background = System.Windows.Media.Brushes.Transparent;
            canvasElement.ClipToBounds = true;

            // The blur radius is limited to the range 0 to 150.
            var pathElement = new System.Windows.Shapes.Path
            {
                Fill = System.Windows.Media.Brushes.Black,
                Data = geom,
                Effect = new System.Windows.Media.Effects.BlurEffect
                {
                    Radius = Math.Clamp(feather, 0.0, 150.0),
                    RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance
                }
            };

            canvasElement.Children.Add(pathElement);

            // The canvas is not in a visual tree, so it is measured and arranged manually here to
            // give it a size before the VisualBrush renders it.
            canvasElement.Measure(new System.Windows.Size(w, h));
            canvasElement.Arrange(new System.Windows.Rect(0, 0, w, h));
            canvasElement.UpdateLayout();

            // Unlike the DrawingBrush, this brush is not frozen.
            var visualBrush = new System.Windows.Media.VisualBrush(canvasElement);
            visualBrush.Stretch = System.Windows.Media.Stretch.None;
            visualBrush.Viewbox = new System.Windows.Rect(0, 0, w, h);
            visualBrush.ViewboxUnits = System.Windows.Media.BrushMappingMode.Absolute;
            visualBrush.Viewport = new System.Windows.Rect(0, 0, w, h);
            visualBrush.ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute;
            // Turning off AutoLayoutContent stops the brush from laying the canvas out again, so
            // the layout set above is used.
            visualBrush.AutoLayoutContent = false;
            return visualBrush;
        }

        /// <summary>
        /// Combines the two steps. Null geometry from zero-size bounds and Empty geometry from
        /// meeting crops both give a transparent brush. Otherwise cFeather selects the hard or
        /// blurred brush.
        /// </summary>
        private System.Windows.Media.Brush? CreateCropBrush(System.Windows.Rect bounds, double cLeft, double cRight, double cTop, double cBottom, double cRot, double cFeather, double cRadius = 0.0)
        {
            var geom = CreateCropGeometry(bounds, cLeft, cRight, cTop, cBottom, cRot, cRadius);
            if (geom == null || geom.IsEmpty()) return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent);
            return CreateBrushFromGeometry(geom, cFeather);
        }
    }
}
