using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace WelvoVan.Effects
{
    /// <summary>
    /// Colour correction on the export's scales: Exposure in stops; Brightness, Contrast, Saturation,
    /// Gamma, Highlights, Midtones, Shadows, Temperature and Tint from -100 to 100 (0 = neutral); Hue
    /// in degrees. The shader is ColorAdjustEffect.hlsl beside this file.
    /// </summary>
    public class ColorAdjustEffect : ShaderEffect
    {
        private static readonly PixelShader pixelShader;

        /// <summary>
        /// Sampler register 0 carries the element's rendered image into the shader.
        /// </summary>
        public static readonly DependencyProperty InputProperty = ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(ColorAdjustEffect), 0);
        /// <summary>
        /// Each property goes to the float register named by its callback index, the register the
        /// shader declares for it; the two must change together.
        /// </summary>
        public static readonly DependencyProperty ExposureProperty = DependencyProperty.Register(nameof(Exposure), typeof(double), typeof(ColorAdjustEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(0)));
        public static readonly DependencyProperty BrightnessProperty = DependencyProperty.Register(nameof(Brightness), typeof(double), typeof(ColorAdjustEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(1)));
        public static readonly DependencyProperty ContrastProperty = DependencyProperty.Register(nameof(Contrast), typeof(double), typeof(ColorAdjustEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(2)));
        public static readonly DependencyProperty SaturationProperty = DependencyProperty.Register(nameof(Saturation), typeof(double), typeof(ColorAdjustEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(3)));
        public static readonly DependencyProperty GammaProperty = DependencyProperty.Register(nameof(Gamma), typeof(double), typeof(ColorAdjustEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(4)));
        public static readonly DependencyProperty HighlightsProperty = DependencyProperty.Register(nameof(Highlights), typeof(double), typeof(ColorAdjustEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(5)));
        public static readonly DependencyProperty MidtonesProperty = DependencyProperty.Register(nameof(Midtones), typeof(double), typeof(ColorAdjustEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(6)));
        public static readonly DependencyProperty ShadowsProperty = DependencyProperty.Register(nameof(Shadows), typeof(double), typeof(ColorAdjustEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(7)));
        public static readonly DependencyProperty TemperatureProperty = DependencyProperty.Register(nameof(Temperature), typeof(double), typeof(ColorAdjustEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(8)));
        public static readonly DependencyProperty TintProperty = DependencyProperty.Register(nameof(Tint), typeof(double), typeof(ColorAdjustEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(9)));
        public static readonly DependencyProperty HueProperty = DependencyProperty.Register(nameof(Hue), typeof(double), typeof(ColorAdjustEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(10)));

        /// <summary>
        /// ps_3_0 bytecode of ColorAdjustEffect.hlsl, written by tools/shaders/compile.sh; do not edit by hand.
        /// </summary>
        private static readonly byte[] shaderBytes =
        {
            0, 3, 255, 255, 254, 255, 114, 0, 67, 84, 65, 66, 28, 0, 0, 0, 156, 1, 0, 0, 0, 3, 255, 255, 12, 0, 0, 0, 28, 0, 0, 0, 0, 129, 0, 0, 149, 1, 0, 0,
            12, 1, 0, 0, 2, 0, 1, 0, 1, 0, 6, 0, 24, 1, 0, 0, 0, 0, 0, 0, 40, 1, 0, 0, 2, 0, 2, 0, 1, 0, 10, 0, 24, 1, 0, 0, 0, 0, 0, 0,
            49, 1, 0, 0, 2, 0, 0, 0, 1, 0, 2, 0, 24, 1, 0, 0, 0, 0, 0, 0, 58, 1, 0, 0, 2, 0, 4, 0, 1, 0, 18, 0, 24, 1, 0, 0, 0, 0, 0, 0,
            64, 1, 0, 0, 2, 0, 5, 0, 1, 0, 22, 0, 24, 1, 0, 0, 0, 0, 0, 0, 75, 1, 0, 0, 2, 0, 10, 0, 1, 0, 42, 0, 24, 1, 0, 0, 0, 0, 0, 0,
            79, 1, 0, 0, 3, 0, 0, 0, 1, 0, 2, 0, 88, 1, 0, 0, 0, 0, 0, 0, 104, 1, 0, 0, 2, 0, 6, 0, 1, 0, 26, 0, 24, 1, 0, 0, 0, 0, 0, 0,
            113, 1, 0, 0, 2, 0, 3, 0, 1, 0, 14, 0, 24, 1, 0, 0, 0, 0, 0, 0, 124, 1, 0, 0, 2, 0, 7, 0, 1, 0, 30, 0, 24, 1, 0, 0, 0, 0, 0, 0,
            132, 1, 0, 0, 2, 0, 8, 0, 1, 0, 34, 0, 24, 1, 0, 0, 0, 0, 0, 0, 144, 1, 0, 0, 2, 0, 9, 0, 1, 0, 38, 0, 24, 1, 0, 0, 0, 0, 0, 0,
            98, 114, 105, 103, 104, 116, 110, 101, 115, 115, 0, 171, 0, 0, 3, 0, 1, 0, 1, 0, 1, 0, 0, 0, 0, 0, 0, 0, 99, 111, 110, 116, 114, 97, 115, 116, 0, 101, 120, 112,
            111, 115, 117, 114, 101, 0, 103, 97, 109, 109, 97, 0, 104, 105, 103, 104, 108, 105, 103, 104, 116, 115, 0, 104, 117, 101, 0, 105, 110, 112, 117, 116, 0, 171, 171, 171, 4, 0, 12, 0,
            1, 0, 1, 0, 1, 0, 0, 0, 0, 0, 0, 0, 109, 105, 100, 116, 111, 110, 101, 115, 0, 115, 97, 116, 117, 114, 97, 116, 105, 111, 110, 0, 115, 104, 97, 100, 111, 119, 115, 0,
            116, 101, 109, 112, 101, 114, 97, 116, 117, 114, 101, 0, 116, 105, 110, 116, 0, 112, 115, 95, 51, 95, 48, 0, 77, 105, 99, 114, 111, 115, 111, 102, 116, 32, 40, 82, 41, 32, 72, 76,
            83, 76, 32, 83, 104, 97, 100, 101, 114, 32, 67, 111, 109, 112, 105, 108, 101, 114, 32, 49, 48, 46, 49, 0, 81, 0, 0, 5, 11, 0, 15, 160, 0, 0, 200, 194, 0, 0, 200, 66,
            0, 0, 0, 0, 0, 0, 0, 191, 81, 0, 0, 5, 12, 0, 15, 160, 208, 179, 89, 62, 89, 23, 55, 63, 152, 221, 147, 61, 205, 204, 204, 61, 81, 0, 0, 5, 13, 0, 15, 160,
            10, 215, 163, 60, 10, 215, 35, 60, 0, 0, 128, 63, 0, 0, 0, 64, 81, 0, 0, 5, 14, 0, 15, 160, 10, 215, 163, 59, 111, 18, 3, 58, 111, 18, 131, 58, 166, 155, 196, 58,
            81, 0, 0, 5, 15, 0, 15, 160, 0, 0, 32, 65, 250, 126, 170, 62, 131, 192, 42, 63, 51, 51, 51, 63, 81, 0, 0, 5, 16, 0, 15, 160, 0, 0, 128, 64, 51, 51, 51, 63,
            154, 153, 153, 62, 154, 153, 25, 63, 81, 0, 0, 5, 17, 0, 15, 160, 166, 155, 68, 59, 166, 155, 68, 187, 0, 0, 128, 62, 0, 0, 200, 65, 81, 0, 0, 5, 18, 0, 15, 160,
            0, 0, 128, 62, 0, 0, 72, 66, 0, 0, 150, 66, 0, 0, 64, 63, 81, 0, 0, 5, 19, 0, 15, 160, 0, 0, 52, 195, 97, 11, 54, 59, 0, 0, 0, 63, 219, 15, 73, 192,
            81, 0, 0, 5, 20, 0, 15, 160, 219, 15, 201, 64, 219, 15, 73, 192, 58, 205, 19, 63, 0, 0, 0, 0, 81, 0, 0, 5, 21, 0, 15, 160, 23, 183, 209, 184, 0, 64, 28, 70,
            0, 0, 64, 192, 0, 0, 0, 65, 81, 0, 0, 5, 22, 0, 15, 160, 111, 18, 131, 58, 111, 18, 131, 186, 111, 18, 3, 59, 111, 18, 3, 187, 31, 0, 0, 2, 5, 0, 0, 128,
            0, 0, 3, 144, 31, 0, 0, 2, 0, 0, 0, 144, 0, 8, 15, 160, 1, 0, 0, 2, 0, 0, 1, 128, 11, 0, 0, 160, 11, 0, 0, 3, 1, 0, 1, 128, 4, 0, 0, 160,
            0, 0, 0, 128, 10, 0, 0, 3, 0, 0, 2, 128, 1, 0, 0, 128, 11, 0, 85, 160, 4, 0, 0, 4, 0, 0, 4, 128, 0, 0, 85, 128, 13, 0, 0, 161, 13, 0, 170, 160,
            2, 0, 0, 3, 0, 0, 8, 128, 0, 0, 170, 129, 13, 0, 85, 160, 6, 0, 0, 2, 0, 0, 4, 128, 0, 0, 170, 128, 88, 0, 0, 4, 0, 0, 4, 128, 0, 0, 255, 128,
            11, 0, 85, 160, 0, 0, 170, 128, 4, 0, 0, 4, 0, 0, 8, 128, 0, 0, 85, 128, 13, 0, 0, 160, 13, 0, 170, 160, 88, 0, 0, 4, 0, 0, 2, 128, 0, 0, 85, 128,
            0, 0, 255, 128, 0, 0, 170, 128, 2, 0, 0, 3, 0, 0, 4, 128, 0, 0, 85, 129, 12, 0, 255, 160, 6, 0, 0, 2, 0, 0, 2, 128, 0, 0, 85, 128, 88, 0, 0, 4,
            0, 0, 2, 128, 0, 0, 170, 128, 15, 0, 0, 160, 0, 0, 85, 128, 11, 0, 0, 3, 1, 0, 1, 128, 2, 0, 0, 160, 0, 0, 0, 128, 10, 0, 0, 3, 0, 0, 4, 128,
            1, 0, 0, 128, 11, 0, 85, 160, 4, 0, 0, 4, 1, 0, 3, 128, 0, 0, 170, 128, 13, 0, 228, 160, 13, 0, 170, 160, 88, 0, 0, 4, 0, 0, 4, 128, 0, 0, 170, 128,
            1, 0, 0, 128, 1, 0, 85, 128, 11, 0, 0, 3, 1, 0, 1, 128, 0, 0, 170, 128, 11, 0, 170, 160, 1, 0, 0, 2, 0, 0, 4, 128, 21, 0, 170, 160, 11, 0, 0, 3,
            1, 0, 2, 128, 0, 0, 0, 160, 0, 0, 170, 128, 2, 0, 0, 3, 0, 0, 4, 128, 1, 0, 85, 128, 21, 0, 170, 160, 14, 0, 0, 2, 0, 0, 8, 128, 1, 0, 85, 128,
            88, 0, 0, 4, 0, 0, 4, 128, 0, 0, 170, 128, 21, 0, 255, 160, 0, 0, 255, 128, 66, 0, 0, 3, 2, 0, 15, 128, 0, 0, 228, 144, 0, 8, 228, 160, 2, 0, 0, 3,
            0, 0, 8, 128, 2, 0, 255, 128, 21, 0, 0, 160, 6, 0, 0, 2, 1, 0, 2, 128, 2, 0, 255, 128, 88, 0, 0, 4, 0, 0, 8, 128, 0, 0, 255, 128, 1, 0, 85, 128,
            21, 0, 85, 160, 5, 0, 0, 3, 1, 0, 14, 128, 0, 0, 255, 128, 2, 0, 144, 128, 4, 0, 0, 4, 1, 0, 14, 128, 1, 0, 228, 128, 0, 0, 170, 128, 11, 0, 255, 160,
            4, 0, 0, 4, 1, 0, 7, 128, 1, 0, 249, 128, 1, 0, 0, 128, 11, 0, 255, 161, 11, 0, 0, 3, 1, 0, 8, 128, 1, 0, 0, 160, 0, 0, 0, 128, 2, 0, 0, 3,
            0, 0, 4, 128, 1, 0, 255, 128, 11, 0, 0, 160, 5, 0, 0, 3, 0, 0, 8, 128, 1, 0, 255, 128, 13, 0, 85, 160, 88, 0, 0, 4, 0, 0, 4, 128, 0, 0, 170, 128,
            13, 0, 170, 160, 0, 0, 255, 128, 2, 0, 0, 3, 1, 0, 7, 128, 0, 0, 170, 128, 1, 0, 228, 128, 8, 0, 0, 3, 0, 0, 4, 128, 1, 0, 228, 128, 12, 0, 228, 160,
            11, 0, 0, 3, 1, 0, 8, 128, 3, 0, 0, 160, 0, 0, 0, 128, 2, 0, 0, 3, 0, 0, 8, 128, 1, 0, 255, 128, 11, 0, 0, 160, 4, 0, 0, 4, 1, 0, 8, 128,
            1, 0, 255, 128, 13, 0, 85, 160, 13, 0, 170, 160, 88, 0, 0, 4, 0, 0, 8, 128, 0, 0, 255, 128, 13, 0, 255, 160, 1, 0, 255, 128, 18, 0, 0, 4, 2, 0, 23, 128,
            0, 0, 255, 128, 1, 0, 228, 128, 0, 0, 170, 128, 15, 0, 0, 2, 1, 0, 1, 128, 2, 0, 0, 128, 15, 0, 0, 2, 1, 0, 2, 128, 2, 0, 85, 128, 15, 0, 0, 2,
            1, 0, 4, 128, 2, 0, 170, 128, 5, 0, 0, 3, 0, 0, 14, 128, 0, 0, 85, 128, 1, 0, 144, 128, 14, 0, 0, 2, 1, 0, 1, 128, 0, 0, 85, 128, 14, 0, 0, 2,
            1, 0, 2, 128, 0, 0, 170, 128, 14, 0, 0, 2, 1, 0, 4, 128, 0, 0, 255, 128, 8, 0, 0, 3, 0, 0, 2, 128, 1, 0, 228, 128, 12, 0, 228, 160, 2, 0, 0, 3,
            0, 0, 12, 128, 0, 0, 85, 129, 15, 0, 148, 160, 2, 0, 0, 3, 2, 0, 3, 128, 0, 0, 85, 128, 15, 0, 233, 161, 4, 0, 0, 4, 2, 0, 3, 128, 2, 0, 228, 128,
            16, 0, 0, 160, 16, 0, 85, 160, 11, 0, 0, 3, 3, 0, 3, 128, 2, 0, 228, 128, 11, 0, 170, 160, 10, 0, 0, 3, 2, 0, 3, 128, 3, 0, 228, 128, 15, 0, 255, 160,
            4, 0, 0, 4, 0, 0, 6, 128, 0, 0, 248, 128, 16, 0, 0, 160, 16, 0, 85, 160, 11, 0, 0, 3, 3, 0, 3, 128, 0, 0, 233, 128, 11, 0, 170, 160, 10, 0, 0, 3,
            4, 0, 3, 128, 3, 0, 228, 128, 15, 0, 255, 160, 5, 0, 0, 3, 3, 0, 5, 128, 2, 0, 0, 128, 4, 0, 85, 128, 11, 0, 0, 3, 1, 0, 8, 128, 9, 0, 0, 160,
            0, 0, 0, 128, 10, 0, 0, 3, 0, 0, 2, 128, 1, 0, 255, 128, 11, 0, 85, 160, 5, 0, 0, 3, 5, 0, 15, 128, 0, 0, 85, 128, 14, 0, 228, 160, 5, 0, 0, 3,
            6, 0, 2, 128, 3, 0, 170, 128, 5, 0, 0, 129, 1, 0, 0, 2, 3, 0, 2, 128, 11, 0, 255, 161, 11, 0, 0, 3, 1, 0, 8, 128, 8, 0, 0, 160, 0, 0, 0, 128,
            10, 0, 0, 3, 0, 0, 1, 128, 1, 0, 255, 128, 11, 0, 85, 160, 4, 0, 0, 4, 7, 0, 15, 128, 0, 0, 0, 128, 22, 0, 216, 160, 5, 0, 153, 128, 4, 0, 0, 4,
            0, 0, 5, 128, 0, 0, 0, 128, 17, 0, 212, 160, 5, 0, 255, 128, 1, 0, 0, 2, 6, 0, 5, 128, 7, 0, 245, 128, 5, 0, 0, 3, 3, 0, 7, 128, 3, 0, 228, 128,
            6, 0, 228, 128, 5, 0, 0, 3, 7, 0, 2, 128, 4, 0, 0, 128, 5, 0, 0, 129, 5, 0, 0, 3, 0, 0, 2, 128, 2, 0, 85, 128, 5, 0, 0, 129, 1, 0, 0, 2,
            4, 0, 4, 128, 16, 0, 170, 160, 4, 0, 0, 4, 3, 0, 7, 128, 4, 0, 200, 128, 7, 0, 228, 128, 3, 0, 228, 128, 1, 0, 0, 2, 2, 0, 4, 128, 16, 0, 255, 160,
            4, 0, 0, 4, 0, 0, 7, 128, 2, 0, 217, 128, 0, 0, 228, 128, 3, 0, 228, 128, 2, 0, 0, 3, 0, 0, 23, 128, 0, 0, 228, 128, 1, 0, 228, 128, 2, 0, 0, 3,
            1, 0, 7, 128, 0, 0, 228, 129, 17, 0, 170, 160, 1, 0, 0, 2, 3, 0, 12, 128, 17, 0, 228, 160, 4, 0, 0, 4, 0, 0, 8, 128, 7, 0, 0, 160, 3, 0, 170, 128,
            3, 0, 255, 128, 5, 0, 0, 3, 0, 0, 24, 128, 0, 0, 255, 128, 13, 0, 85, 160, 5, 0, 0, 3, 2, 0, 7, 128, 0, 0, 255, 128, 0, 0, 228, 128, 5, 0, 0, 3,
            2, 0, 7, 128, 2, 0, 228, 128, 16, 0, 0, 160, 2, 0, 0, 3, 3, 0, 7, 128, 0, 0, 228, 128, 17, 0, 170, 161, 5, 0, 0, 3, 3, 0, 7, 128, 3, 0, 228, 128,
            16, 0, 0, 160, 1, 0, 0, 2, 4, 0, 7, 128, 18, 0, 228, 160, 4, 0, 0, 4, 1, 0, 8, 128, 6, 0, 0, 160, 4, 0, 0, 128, 4, 0, 85, 128, 5, 0, 0, 3,
            1, 0, 24, 128, 1, 0, 255, 128, 13, 0, 85, 160, 18, 0, 0, 4, 5, 0, 7, 128, 3, 0, 228, 128, 1, 0, 255, 128, 0, 0, 255, 128, 88, 0, 0, 4, 1, 0, 7, 128,
            1, 0, 228, 128, 2, 0, 228, 128, 5, 0, 228, 128, 2, 0, 0, 3, 2, 0, 7, 128, 0, 0, 228, 129, 11, 0, 255, 161, 2, 0, 0, 3, 3, 0, 7, 128, 0, 0, 228, 128,
            11, 0, 255, 160, 5, 0, 0, 3, 3, 0, 7, 128, 3, 0, 228, 128, 16, 0, 0, 160, 4, 0, 0, 4, 0, 0, 8, 128, 5, 0, 0, 160, 4, 0, 0, 128, 4, 0, 170, 128,
            5, 0, 0, 3, 0, 0, 24, 128, 0, 0, 255, 128, 13, 0, 85, 160, 18, 0, 0, 4, 4, 0, 7, 128, 3, 0, 228, 128, 0, 0, 255, 128, 1, 0, 255, 128, 88, 0, 0, 4,
            1, 0, 7, 128, 2, 0, 228, 128, 1, 0, 228, 128, 4, 0, 228, 128, 2, 0, 0, 3, 2, 0, 7, 128, 0, 0, 228, 129, 18, 0, 255, 160, 2, 0, 0, 3, 0, 0, 7, 128,
            0, 0, 228, 128, 18, 0, 255, 161, 5, 0, 0, 3, 0, 0, 7, 128, 0, 0, 228, 128, 16, 0, 0, 160, 18, 0, 0, 4, 3, 0, 7, 128, 0, 0, 228, 128, 13, 0, 170, 160,
            0, 0, 255, 128, 88, 0, 0, 4, 0, 0, 7, 128, 2, 0, 228, 128, 1, 0, 228, 128, 3, 0, 228, 128, 5, 0, 0, 3, 1, 0, 7, 128, 0, 0, 210, 128, 20, 0, 170, 160,
            4, 0, 0, 4, 1, 0, 7, 128, 0, 0, 210, 128, 20, 0, 170, 160, 1, 0, 210, 129, 1, 0, 0, 2, 2, 0, 1, 128, 19, 0, 0, 160, 11, 0, 0, 3, 0, 0, 8, 128,
            10, 0, 0, 160, 2, 0, 0, 128, 4, 0, 0, 4, 1, 0, 8, 128, 0, 0, 255, 128, 19, 0, 85, 160, 19, 0, 170, 160, 2, 0, 0, 3, 0, 0, 8, 128, 0, 0, 255, 128,
            19, 0, 0, 160, 19, 0, 0, 2, 1, 0, 8, 128, 1, 0, 255, 128, 4, 0, 0, 4, 1, 0, 8, 128, 1, 0, 255, 128, 20, 0, 0, 160, 20, 0, 85, 160, 88, 0, 0, 4,
            0, 0, 8, 128, 0, 0, 255, 128, 19, 0, 255, 160, 1, 0, 255, 128, 37, 0, 0, 2, 3, 0, 3, 128, 0, 0, 255, 128, 5, 0, 0, 3, 1, 0, 7, 128, 1, 0, 228, 128,
            3, 0, 85, 128, 4, 0, 0, 4, 1, 0, 7, 128, 0, 0, 228, 128, 3, 0, 0, 128, 1, 0, 228, 128, 8, 0, 0, 3, 0, 0, 1, 128, 20, 0, 170, 160, 0, 0, 228, 128,
            5, 0, 0, 3, 0, 0, 1, 128, 0, 0, 0, 128, 20, 0, 170, 160, 2, 0, 0, 3, 0, 0, 2, 128, 3, 0, 0, 129, 13, 0, 170, 160, 4, 0, 0, 4, 0, 0, 23, 128,
            0, 0, 0, 128, 0, 0, 85, 128, 1, 0, 228, 128, 5, 0, 0, 3, 0, 8, 7, 128, 2, 0, 255, 128, 0, 0, 228, 128, 1, 0, 0, 2, 0, 8, 8, 128, 2, 0, 255, 128,
            255, 255, 0, 0
        };

        static ColorAdjustEffect()
        {
            pixelShader = new PixelShader();
            using (MemoryStream ms = new MemoryStream(shaderBytes, writable: false))
            {
                pixelShader.SetStreamSource(ms);
            }
        }

        /// <summary>
        /// Sends every default value to the shader, since the callbacks fire only on a change.
        /// </summary>
        public ColorAdjustEffect()
        {
            PixelShader = pixelShader;
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(ExposureProperty);
            UpdateShaderValue(BrightnessProperty);
            UpdateShaderValue(ContrastProperty);
            UpdateShaderValue(SaturationProperty);
            UpdateShaderValue(GammaProperty);
            UpdateShaderValue(HighlightsProperty);
            UpdateShaderValue(MidtonesProperty);
            UpdateShaderValue(ShadowsProperty);
            UpdateShaderValue(TemperatureProperty);
            UpdateShaderValue(TintProperty);
            UpdateShaderValue(HueProperty);
        }

        protected override Freezable CreateInstanceCore() => new ColorAdjustEffect();

        public double Exposure
        {
            get => (double)GetValue(ExposureProperty);
            set => SetValue(ExposureProperty, value);
        }

        public double Brightness
        {
            get => (double)GetValue(BrightnessProperty);
            set => SetValue(BrightnessProperty, value);
        }

        public double Contrast
        {
            get => (double)GetValue(ContrastProperty);
            set => SetValue(ContrastProperty, value);
        }

        public double Saturation
        {
            get => (double)GetValue(SaturationProperty);
            set => SetValue(SaturationProperty, value);
        }

        public double Gamma
        {
            get => (double)GetValue(GammaProperty);
            set => SetValue(GammaProperty, value);
        }

        public double Highlights
        {
            get => (double)GetValue(HighlightsProperty);
            set => SetValue(HighlightsProperty, value);
        }

        public double Midtones
        {
            get => (double)GetValue(MidtonesProperty);
            set => SetValue(MidtonesProperty, value);
        }

        public double Shadows
        {
            get => (double)GetValue(ShadowsProperty);
            set => SetValue(ShadowsProperty, value);
        }

        public double Temperature
        {
            get => (double)GetValue(TemperatureProperty);
            set => SetValue(TemperatureProperty, value);
        }

        public double Tint
        {
            get => (double)GetValue(TintProperty);
            set => SetValue(TintProperty, value);
        }

        public double Hue
        {
            get => (double)GetValue(HueProperty);
            set => SetValue(HueProperty, value);
        }
    }
}
