/*
 * Holds the inspector's static catalogs and small helper types: property names kept from
 * animation, text animation categories and presets, palette colours and the effect palette. Each
 * catalog entry comes from LocalizationHelper.Get by key, and each catalog is built once, during
 * type initialization. SyncTextAnimationList merges a fixed built-in name list with saved presets
 * from the preset service into a bound collection, rebuilding only when the contents differ.
 * GetTransformCategory sorts effect names into numeric groups, and ResetTransformToDefaults writes
 * neutral transform values back onto a clip.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Numerics;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using WelvoVan.Services;
using WelvoVan.Models;
using DrawPoint = System.Windows.Point;
using WelvoVan.Controls;
using NumVec3 = System.Numerics.Vector3;

namespace WelvoVan.ViewModels
{
    public partial class InspectorViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Source of EffectPresets, the saved presets that SyncTextAnimationList filters by effect
        /// name and appends after the built-in names.
        /// </summary>
        private readonly ITransformationPresetService _transformationPresetService;
        /// <summary>
        /// The toolkit generates a public property for each of these fields (PositionX, PositionY
        /// and so on) that raises change notification when its value changes.
        /// </summary>
        [ObservableProperty] private double _positionX;
        [ObservableProperty] private double _positionY;
        [ObservableProperty] private double _scale;
        [ObservableProperty] private double _rotationX;
        [ObservableProperty] private double _rotationY;
        [ObservableProperty] private double _rotationZ;
        [ObservableProperty] private double _scaleZ;
        [ObservableProperty] private double _positionZ;

        // Add any other interesting property names you want to expose.
        private static readonly List<string> _oftoSpecificProperties = new() { WelvoVan.Localization.LocalizationHelper.Get("Text") };

        // Suppress specific properties you never want to animate, e.g. raw file paths.
        private static readonly HashSet<string> _suppressedProperties
            = new(StringComparer.OrdinalIgnoreCase)
            {
                WelvoVan.Localization.LocalizationHelper.Get("BitmapPath"),
                WelvoVan.Localization.LocalizationHelper.Get("Points"),
                WelvoVan.Localization.LocalizationHelper.Get("EffectType"),
                WelvoVan.Localization.LocalizationHelper.Get("LoadFramesFromPath"),
                WelvoVan.Localization.LocalizationHelper.Get("IsPinned"),
                WelvoVan.Localization.LocalizationHelper.Get("IsLocked"),
                WelvoVan.Localization.LocalizationHelper.Get("Visibility"),
                WelvoVan.Localization.LocalizationHelper.Get("Stroke"),
                WelvoVan.Localization.LocalizationHelper.Get("Fill"),
                WelvoVan.Localization.LocalizationHelper.Get("IsPlaying"),
                WelvoVan.Localization.LocalizationHelper.Get("IsHighlighted"),
                WelvoVan.Localization.LocalizationHelper.Get("IsSelected"),
                WelvoVan.Localization.LocalizationHelper.Get("Transform"),
                WelvoVan.Localization.LocalizationHelper.Get("StrokeOpacity"),
                WelvoVan.Localization.LocalizationHelper.Get("FillOpacity"),
                WelvoVan.Localization.LocalizationHelper.Get("Opacity"),
                WelvoVan.Localization.LocalizationHelper.Get("AbsoluteRotation"),
                WelvoVan.Localization.LocalizationHelper.Get("AbsolutePosition"),
                WelvoVan.Localization.LocalizationHelper.Get("AbsoluteScale"),
                WelvoVan.Localization.LocalizationHelper.Get("Rotation"),
                WelvoVan.Localization.LocalizationHelper.Get("Scale"),
                WelvoVan.Localization.LocalizationHelper.Get("SlideMotionBlur"),
                WelvoVan.Localization.LocalizationHelper.Get("GpuSlideMotionBlur"),
                WelvoVan.Localization.LocalizationHelper.Get("GlitchDistortion"),
                WelvoVan.Localization.LocalizationHelper.Get("GpuGlitchDistortion"),
                WelvoVan.Localization.LocalizationHelper.Get("Position"),
                WelvoVan.Localization.LocalizationHelper.Get("BlendMode"),
                WelvoVan.Localization.LocalizationHelper.Get("CenterOffset"),
                WelvoVan.Localization.LocalizationHelper.Get("FadeOut"),
                WelvoVan.Localization.LocalizationHelper.Get("CenterRotation"),
                WelvoVan.Localization.LocalizationHelper.Get("Center"),
                WelvoVan.Localization.LocalizationHelper.Get("NormalX"),
                WelvoVan.Localization.LocalizationHelper.Get("CollapseShrink"),
            };

        /// <summary>
        /// Static initializers in one file run in the order they are written, so this set is
        /// already assigned when BuildEffectPalette runs on the next line. Lookups ignore case.
        /// </summary>
        private static readonly HashSet<string> ExcludedPaletteEffectNames = new(StringComparer.OrdinalIgnoreCase) { ClippingMaskEffectName };
        /// <summary>
        /// Built once per process and shared by every inspector instance, so changes to it are seen
        /// by all of them.
        /// </summary>
        public static readonly List<AvailableEffectItem> AllAvailableEffectsMaster = BuildEffectPalette();
        /// <summary>
        /// Category labels are resolved through localization when the type initializes, so a later
        /// language change does not alter this array.
        /// </summary>
        public static readonly string[] TextAnimationCategories =
            { WelvoVan.Localization.LocalizationHelper.Get("AnimationIn"), WelvoVan.Localization.LocalizationHelper.Get("AnimationOut"), WelvoVan.Localization.LocalizationHelper.Get("Typing"), WelvoVan.Localization.LocalizationHelper.Get("Extra"), WelvoVan.Localization.LocalizationHelper.Get("Custom") };

        /// <summary>
        /// The comments inside group the entries into "in" names followed by "out" names. Order is
        /// kept as written, so any list built from this array shows the "in" names first.
        /// </summary>
        public static readonly string[] AllTextAnimationPresets =
        {
    // Animation In
    WelvoVan.Localization.LocalizationHelper.Get("Text"), WelvoVan.Localization.LocalizationHelper.Get("SlideInFromLeft"), WelvoVan.Localization.LocalizationHelper.Get("SlideInFromRight"),
    WelvoVan.Localization.LocalizationHelper.Get("ZoomIn"), WelvoVan.Localization.LocalizationHelper.Get("BounceIn"), WelvoVan.Localization.LocalizationHelper.Get("LetterByLetter"),
    WelvoVan.Localization.LocalizationHelper.Get("SlideUp"), WelvoVan.Localization.LocalizationHelper.Get("SlideDown"), WelvoVan.Localization.LocalizationHelper.Get("Typewriter"),
    WelvoVan.Localization.LocalizationHelper.Get("Focus"), WelvoVan.Localization.LocalizationHelper.Get("Blur"), WelvoVan.Localization.LocalizationHelper.Get("ElasticIn"),
    WelvoVan.Localization.LocalizationHelper.Get("Rotate"), WelvoVan.Localization.LocalizationHelper.Get("FlipUp"), WelvoVan.Localization.LocalizationHelper.Get("FlipDown"),
    WelvoVan.Localization.LocalizationHelper.Get("TwistIn"), WelvoVan.Localization.LocalizationHelper.Get("ExpandGrow"), WelvoVan.Localization.LocalizationHelper.Get("ElasticOvershoot"),
    WelvoVan.Localization.LocalizationHelper.Get("GlowIn"), WelvoVan.Localization.LocalizationHelper.Get("BounceFall"), WelvoVan.Localization.LocalizationHelper.Get("RotateAndBounce"),
    WelvoVan.Localization.LocalizationHelper.Get("SpinAndGrow"), WelvoVan.Localization.LocalizationHelper.Get("TinyToHuge"), WelvoVan.Localization.LocalizationHelper.Get("FlipWithLetters"),
    WelvoVan.Localization.LocalizationHelper.Get("TypingEnd"),

    // Animation Out
    WelvoVan.Localization.LocalizationHelper.Get("FadeOut"), WelvoVan.Localization.LocalizationHelper.Get("Shrink"), WelvoVan.Localization.LocalizationHelper.Get("ShrinkOut"),
    WelvoVan.Localization.LocalizationHelper.Get("SlideUpOut"), WelvoVan.Localization.LocalizationHelper.Get("SlideDownOut"), WelvoVan.Localization.LocalizationHelper.Get("TwistOut"),
    WelvoVan.Localization.LocalizationHelper.Get("CollapseShrink"), WelvoVan.Localization.LocalizationHelper.Get("GlowOut"), WelvoVan.Localization.LocalizationHelper.Get("RotateOut"),
    WelvoVan.Localization.LocalizationHelper.Get("FlipDownOut"), WelvoVan.Localization.LocalizationHelper.Get("FlipUpOut")
};
        // ── Palette colours (static, reused) ────────────────────────────────────
        public static readonly List<string> StandardColors = new()
{
    WelvoVan.Localization.LocalizationHelper.Get("ColorFF22FF22"), WelvoVan.Localization.LocalizationHelper.Get("ColorFFFF2222"),
    WelvoVan.Localization.LocalizationHelper.Get("ColorFFFFFFFF"), WelvoVan.Localization.LocalizationHelper.Get("ColorFFC0C0C0"),
    WelvoVan.Localization.LocalizationHelper.Get("ColorFF808080"), WelvoVan.Localization.LocalizationHelper.Get("ColorFF000000"),
    WelvoVan.Localization.LocalizationHelper.Get("ColorFF00FFFF"), WelvoVan.Localization.LocalizationHelper.Get("ColorFF008080"),
    WelvoVan.Localization.LocalizationHelper.Get("ColorFFFFFF00"), WelvoVan.Localization.LocalizationHelper.Get("ColorFF808000"),
    WelvoVan.Localization.LocalizationHelper.Get("ColorFFFF00FF"), WelvoVan.Localization.LocalizationHelper.Get("ColorFF800080"),
    WelvoVan.Localization.LocalizationHelper.Get("ColorFF0000FF"), WelvoVan.Localization.LocalizationHelper.Get("ColorFF000080"),
    WelvoVan.Localization.LocalizationHelper.Get("ColorRgba255255255000")
};

        /// <summary>
        /// Rebuilds one preset name list from the built-in names followed by the user's saved
        /// presets whose EffectName matches effectName, ignoring case. Built-ins always come first,
        /// so a user preset never reorders them. After a rebuild, restoreSelection is called only
        /// when the selected name passed in is still in the new list.
        /// </summary>
        private void SyncTextAnimationList(
            ObservableCollection<string> names,
            string effectName,
            string[] builtIns,
            string? selected,
            Action<string> restoreSelection)
        {
            // Build the freshly-expected list from built-ins + user presets
            var userNames = _transformationPresetService.EffectPresets
                .Where(p => string.Equals(p.EffectName, effectName, StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Name)
                .ToList();

            // Distinct keeps the first occurrence, so a saved preset whose name matches a built-in
            // when case is ignored is dropped and the built-in spelling stays. For example,
            // built-ins {"Zoom"} with saved {"zoom", "Wave"} give {"Zoom", "Wave"}.
            var desired = builtIns.Concat(userNames)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // If nothing changed, skip the clear/rebuild entirely
            if (names.SequenceEqual(desired, StringComparer.OrdinalIgnoreCase))
                return;

            // The caller's selection, taken before Clear drops it; null restores nothing.
            var current = selected;

            // Clearing and re-adding raises one reset notification and then one add per entry,
            // which drops any bound selection. That is why the caller's selection is captured
            // first and restored afterward.
            names.Clear();
            foreach (var n in desired)
                names.Add(n);

            // Contains uses the collection's default comparer, which is case-sensitive. A
            // selection that differs in case from its rebuilt entry is therefore not restored,
            // even though the comparison above ignores case.
            if (current != null && names.Contains(current))
                restoreSelection(current);
        }

        /// <summary>
        /// Pairs a label for display with the numeric value it stands for. The class defines no
        /// equality of its own, so two instances are compared by reference.
        /// </summary>
        public class CameraAnchorOption
        {
            public string DisplayName { get; set; } = string.Empty;
            public double Value { get; set; }
        }

        /// <summary>
        /// Identity is the Id alone. Two items with the same Id but different DisplayName values
        /// are equal and hash alike, so a newly built item matches one already held in a list or
        /// selection.
        /// </summary>
        public class FocusTargetItem : IEquatable<FocusTargetItem>
        {
            public Guid Id { get; set; }
            public string DisplayName { get; set; } = string.Empty;

            /// <summary>
            /// A null argument returns false instead of throwing.
            /// </summary>
            public bool Equals(FocusTargetItem? other) =>
                other != null && Id == other.Id;

            public override bool Equals(object? obj) =>
                obj is FocusTargetItem other && Equals(other);

            public override int GetHashCode() =>
                Id.GetHashCode();

            /// <summary>
            /// Returns the display name, so a control that shows items without a template displays
            /// this name.
            /// </summary>
            public override string ToString() =>
                DisplayName;
        }

        /// <summary>
        /// Compares the name against localized effect names, ignoring case, and returns 1, 2 or 3
        /// for the three matched pairs. Any other name returns 10, and so does null, because
        /// string.Equals with a null argument is false.
        /// </summary>
        internal static int GetTransformCategory(string name)
        {
            // Each pair holds a name together with its "Gpu"-prefixed or alternate counterpart, so
            // both members of a pair land in the same group.
            if (string.Equals(name, WelvoVan.Localization.LocalizationHelper.Get("Reveal"), StringComparison.OrdinalIgnoreCase)
             || string.Equals(name, WelvoVan.Localization.LocalizationHelper.Get("Swirl"), StringComparison.OrdinalIgnoreCase))
                return 1;

            if (string.Equals(name, WelvoVan.Localization.LocalizationHelper.Get("SlideMotionBlur"), StringComparison.OrdinalIgnoreCase)
             || string.Equals(name, WelvoVan.Localization.LocalizationHelper.Get("GpuSlideMotionBlur"), StringComparison.OrdinalIgnoreCase))
                return 2;

            if (string.Equals(name, WelvoVan.Localization.LocalizationHelper.Get("GlitchDistortion"), StringComparison.OrdinalIgnoreCase)
             || string.Equals(name, WelvoVan.Localization.LocalizationHelper.Get("GpuGlitchDistortion"), StringComparison.OrdinalIgnoreCase))
                return 3;

            return 10;
        }

        /// <summary>
        /// Writes the neutral values straight onto the clip: zero position and rotation, and 1.0
        /// for every scale factor. The inspector's own PositionX, Scale and rotation fields are not
        /// changed here.
        /// </summary>
        private void ResetTransformToDefaults(TimelineClip c)
        {
            c.PositionX = 0;
            c.PositionY = 0;
            // Scale, ScaleX and ScaleY are all set to 1.0, so no leftover per-axis factor survives
            // the reset.
            c.Scale = 1.0;
            c.ScaleX = 1.0;
            c.ScaleY = 1.0;
            c.Rotation = 0;
            // The depth values are reset only while 3D animation is checked. Otherwise RotationX,
            // RotationY, RotationZ, ScaleZ and PositionZ keep their current values on the clip.
            if (Is3DAnimateChecked)
            {
                c.RotationX = 0;
                c.RotationY = 0;
                c.RotationZ = 0;
                c.ScaleZ = 1.0;
                c.PositionZ = 0;
            }
        }
    }
}
