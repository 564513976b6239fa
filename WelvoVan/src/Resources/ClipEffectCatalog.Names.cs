/*
 * Holds the catalog's effect and parameter names as constants, plus one predicate that recognises
 * the built-in transformation effects. Callers compare the constant values, not the identifiers,
 * and several values differ from their identifiers. The predicate matches only two names, ignoring
 * case, and returns false for null. It keeps no state, so the order of calls does not matter.
 */
namespace WelvoVan.Models
{
    // The effect and parameter names of the catalog that its callers use; each equals its HistoryEffectNames spelling.
    public static partial class ClipEffectCatalog
    {
        /// <summary>
        /// The value has a space and no "and", unlike Constants.CreativeLooks.BlackAndWhite ("Black
        /// and White"), so the two strings do not match.
        /// </summary>
        public const string BlackWhite = "Black White";
        public const string BleachAmount = "Bleach Amount";
        public const string BleachBypass = "Bleach Bypass";
        public const string Bloom = "Bloom";
        public const string Brightness = "Brightness";
        /// <summary>
        /// The ColorBalance channel names append " Red", " Green" and " Blue" to the base value.
        /// </summary>
        public const string ColorBalance = "Color Balance";
        public const string ColorBalanceBlue = "Color Balance Blue";
        public const string ColorBalanceGreen = "Color Balance Green";
        public const string ColorBalanceRed = "Color Balance Red";
        /// <summary>
        /// The value is "Strength", not "Color Intensity", and lookups use the value.
        /// </summary>
        public const string ColorIntensity = "Strength";
        public const string ColorWheels = "Color Wheels";
        public const string ColorWheelsHue = "Color Wheels Hue";
        public const string Contrast = "Contrast";
        public const string Creative3DLutCinematic = "Creative 3D Lut Cinematic";
        public const string Creative3DLutColdTone = "Creative 3D Lut Cold Tone";
        public const string Creative3DLutColorPop = "Creative 3D Lut Color Pop";
        public const string Creative3DLutCoolBlue = "Creative 3D Lut Cool Blue";
        public const string Creative3DLutGrayscale = "Creative 3D Lut Grayscale";
        /// <summary>
        /// All Creative3DLut values share the "Creative 3D Lut " prefix, and Creative3DLutNone does
        /// too.
        /// </summary>
        public const string Creative3DLutNone = "Creative 3D Lut None";
        public const string Creative3DLutTealOrange = "Creative 3D Lut Teal Orange";
        public const string Creative3DLutVintage = "Creative 3D Lut Vintage";
        public const string Creative3DLutVintagePop = "Creative 3D Lut Vintage Pop";
        public const string Creative3DLutVintageWarm = "Creative 3D Lut Vintage Warm";
        public const string Creative3DLutWarmBias = "Creative 3D Lut Warm Bias";
        /// <summary>
        /// Crop and its four side names match the CeConstants crop values, so both tables name the
        /// same crop effect and parameters.
        /// </summary>
        public const string Crop = "Crop";
        public const string CropBottom = "Crop Bottom";
        public const string CropBottomInset = "Crop Bottom Inset";
        public const string CropLeft = "Crop Left";
        public const string CropRight = "Crop Right";
        public const string CropRotation = "Corner Radius";
        public const string CropTop = "Crop Top";
        public const string CropTopInset = "Crop Top Inset";
        public const string CropTrim = "Crop Trim";
        /// <summary>
        /// The Curves values start with "Curves", while the Manual values below start with "Curve".
        /// "Curves Midtones" and "Curve Midtones" differ by one letter and are separate keys.
        /// </summary>
        public const string CurvesBlackPoint = "Curves Black Point";
        public const string CurvesManual = "Curves";
        public const string CurvesMidtones = "Curves Midtones";
        public const string CurvesRgb = "Curves Rgb";
        public const string CurvesWhitePoint = "Curves White Point";
        public const string Exposure = "Exposure";
        // The crop mask turns by Feather, rounds its corners by CropRotation and blurs its edge by FeatherSoftness.
        public const string Feather = "Rotation";
        public const string FeatherSoftness = "Feather";
        public const string Gamma = "Gamma";
        public const string Glow = "Glow";
        public const string GrayscaleLegacy = "Grayscale Legacy";
        public const string Highlights = "Highlights";
        public const string Hue = "Hue";
        /// <summary>
        /// IsTransformationEffect accepts this value in any case, for example "transform". It
        /// returns false for Transformation's value "Transformation", because it tests only
        /// "Transform" and "3D Transform".
        /// </summary>
        public const string LegacyTransformationEffectName = "Transform";
        public const string Levels = "Levels";
        public const string ManualHighlights = "Curve Highlights";
        public const string ManualMidtones = "Curve Midtones";
        public const string ManualShadows = "Curve Shadows";
        public const string Saturation = "Saturation";
        public const string Sepia = "Sepia";
        public const string Shadows = "Shadows";
        public const string Temperature = "Temperature";
        public const string Tint = "Tint";
        public const string Transformation = "Transformation";
        public const string Vibrance = "Vibrance";
        public const string Whites = "Whites";

        /// <summary>True for the built-in transformation effects, by the same names as TimelineClip.IsTransformationEffect.</summary>
        public static bool IsTransformationEffect(string? name)
            => string.Equals(name, "Transform", System.StringComparison.OrdinalIgnoreCase)
               || string.Equals(name, "3D Transform", System.StringComparison.OrdinalIgnoreCase);
    }
}
