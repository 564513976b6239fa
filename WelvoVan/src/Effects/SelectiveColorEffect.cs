using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace WelvoVan.Effects
{
    /// <summary>
    /// Selective colour in eight hue bands: band i, centred on CenterHue i (degrees) and reaching Range
    /// i degrees to either side, moves hue by HueShift i degrees, saturation by SatShift i percent and
    /// lightness by LumShift i percent. Smoothness (0..100) softens the band edges; ShadeRange (0..100)
    /// limits the lightness range affected. The shader is SelectiveColorEffect.hlsl beside this file.
    /// </summary>
    public class SelectiveColorEffect : ShaderEffect
    {
        private static readonly PixelShader pixelShader;

        /// <summary>
        /// Sampler register 0 carries the element's rendered image into the shader.
        /// </summary>
        public static readonly DependencyProperty InputProperty = ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(SelectiveColorEffect), 0);
        /// <summary>
        /// Each property goes to the float register named by its callback index, the register the
        /// shader declares for it; the two must change together.
        /// </summary>
        public static readonly DependencyProperty CenterHue0Property = DependencyProperty.Register(nameof(CenterHue0), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(0)));
        public static readonly DependencyProperty CenterHue1Property = DependencyProperty.Register(nameof(CenterHue1), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(30.0, PixelShaderConstantCallback(1)));
        public static readonly DependencyProperty CenterHue2Property = DependencyProperty.Register(nameof(CenterHue2), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(60.0, PixelShaderConstantCallback(2)));
        public static readonly DependencyProperty CenterHue3Property = DependencyProperty.Register(nameof(CenterHue3), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(120.0, PixelShaderConstantCallback(3)));
        public static readonly DependencyProperty CenterHue4Property = DependencyProperty.Register(nameof(CenterHue4), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(180.0, PixelShaderConstantCallback(4)));
        public static readonly DependencyProperty CenterHue5Property = DependencyProperty.Register(nameof(CenterHue5), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(240.0, PixelShaderConstantCallback(5)));
        public static readonly DependencyProperty CenterHue6Property = DependencyProperty.Register(nameof(CenterHue6), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(280.0, PixelShaderConstantCallback(6)));
        public static readonly DependencyProperty CenterHue7Property = DependencyProperty.Register(nameof(CenterHue7), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(320.0, PixelShaderConstantCallback(7)));
        public static readonly DependencyProperty HueShift0Property = DependencyProperty.Register(nameof(HueShift0), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(8)));
        public static readonly DependencyProperty HueShift1Property = DependencyProperty.Register(nameof(HueShift1), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(9)));
        public static readonly DependencyProperty HueShift2Property = DependencyProperty.Register(nameof(HueShift2), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(10)));
        public static readonly DependencyProperty HueShift3Property = DependencyProperty.Register(nameof(HueShift3), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(11)));
        public static readonly DependencyProperty HueShift4Property = DependencyProperty.Register(nameof(HueShift4), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(12)));
        public static readonly DependencyProperty HueShift5Property = DependencyProperty.Register(nameof(HueShift5), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(13)));
        public static readonly DependencyProperty HueShift6Property = DependencyProperty.Register(nameof(HueShift6), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(14)));
        public static readonly DependencyProperty HueShift7Property = DependencyProperty.Register(nameof(HueShift7), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(15)));
        public static readonly DependencyProperty SatShift0Property = DependencyProperty.Register(nameof(SatShift0), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(16)));
        public static readonly DependencyProperty SatShift1Property = DependencyProperty.Register(nameof(SatShift1), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(17)));
        public static readonly DependencyProperty SatShift2Property = DependencyProperty.Register(nameof(SatShift2), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(18)));
        public static readonly DependencyProperty SatShift3Property = DependencyProperty.Register(nameof(SatShift3), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(19)));
        public static readonly DependencyProperty SatShift4Property = DependencyProperty.Register(nameof(SatShift4), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(20)));
        public static readonly DependencyProperty SatShift5Property = DependencyProperty.Register(nameof(SatShift5), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(21)));
        public static readonly DependencyProperty SatShift6Property = DependencyProperty.Register(nameof(SatShift6), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(22)));
        public static readonly DependencyProperty SatShift7Property = DependencyProperty.Register(nameof(SatShift7), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(23)));
        public static readonly DependencyProperty LumShift0Property = DependencyProperty.Register(nameof(LumShift0), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(24)));
        public static readonly DependencyProperty LumShift1Property = DependencyProperty.Register(nameof(LumShift1), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(25)));
        public static readonly DependencyProperty LumShift2Property = DependencyProperty.Register(nameof(LumShift2), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(26)));
        public static readonly DependencyProperty LumShift3Property = DependencyProperty.Register(nameof(LumShift3), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(27)));
        public static readonly DependencyProperty LumShift4Property = DependencyProperty.Register(nameof(LumShift4), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(28)));
        public static readonly DependencyProperty LumShift5Property = DependencyProperty.Register(nameof(LumShift5), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(29)));
        public static readonly DependencyProperty LumShift6Property = DependencyProperty.Register(nameof(LumShift6), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(30)));
        public static readonly DependencyProperty LumShift7Property = DependencyProperty.Register(nameof(LumShift7), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(31)));
        public static readonly DependencyProperty Range0Property = DependencyProperty.Register(nameof(Range0), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(50.0, PixelShaderConstantCallback(32)));
        public static readonly DependencyProperty Range1Property = DependencyProperty.Register(nameof(Range1), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(50.0, PixelShaderConstantCallback(33)));
        public static readonly DependencyProperty Range2Property = DependencyProperty.Register(nameof(Range2), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(50.0, PixelShaderConstantCallback(34)));
        public static readonly DependencyProperty Range3Property = DependencyProperty.Register(nameof(Range3), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(50.0, PixelShaderConstantCallback(35)));
        public static readonly DependencyProperty Range4Property = DependencyProperty.Register(nameof(Range4), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(50.0, PixelShaderConstantCallback(36)));
        public static readonly DependencyProperty Range5Property = DependencyProperty.Register(nameof(Range5), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(50.0, PixelShaderConstantCallback(37)));
        public static readonly DependencyProperty Range6Property = DependencyProperty.Register(nameof(Range6), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(50.0, PixelShaderConstantCallback(38)));
        public static readonly DependencyProperty Range7Property = DependencyProperty.Register(nameof(Range7), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(50.0, PixelShaderConstantCallback(39)));
        public static readonly DependencyProperty ShadeRangeProperty = DependencyProperty.Register(nameof(ShadeRange), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(100.0, PixelShaderConstantCallback(40)));
        public static readonly DependencyProperty SmoothnessProperty = DependencyProperty.Register(nameof(Smoothness), typeof(double), typeof(SelectiveColorEffect), new UIPropertyMetadata(50.0, PixelShaderConstantCallback(41)));

        /// <summary>
        /// ps_3_0 bytecode of SelectiveColorEffect.hlsl, written by tools/shaders/compile.sh; do not edit by hand.
        /// </summary>
        private static readonly byte[] shaderBytes =
        {
            0, 3, 255, 255, 254, 255, 91, 1, 67, 84, 65, 66, 28, 0, 0, 0, 61, 5, 0, 0, 0, 3, 255, 255, 43, 0, 0, 0, 28, 0, 0, 0, 0, 129, 0, 0, 54, 5, 0, 0,
            120, 3, 0, 0, 2, 0, 0, 0, 1, 0, 2, 0, 132, 3, 0, 0, 0, 0, 0, 0, 148, 3, 0, 0, 2, 0, 1, 0, 1, 0, 6, 0, 132, 3, 0, 0, 0, 0, 0, 0,
            159, 3, 0, 0, 2, 0, 2, 0, 1, 0, 10, 0, 132, 3, 0, 0, 0, 0, 0, 0, 170, 3, 0, 0, 2, 0, 3, 0, 1, 0, 14, 0, 132, 3, 0, 0, 0, 0, 0, 0,
            181, 3, 0, 0, 2, 0, 4, 0, 1, 0, 18, 0, 132, 3, 0, 0, 0, 0, 0, 0, 192, 3, 0, 0, 2, 0, 5, 0, 1, 0, 22, 0, 132, 3, 0, 0, 0, 0, 0, 0,
            203, 3, 0, 0, 2, 0, 6, 0, 1, 0, 26, 0, 132, 3, 0, 0, 0, 0, 0, 0, 214, 3, 0, 0, 2, 0, 7, 0, 1, 0, 30, 0, 132, 3, 0, 0, 0, 0, 0, 0,
            225, 3, 0, 0, 2, 0, 8, 0, 1, 0, 34, 0, 132, 3, 0, 0, 0, 0, 0, 0, 235, 3, 0, 0, 2, 0, 9, 0, 1, 0, 38, 0, 132, 3, 0, 0, 0, 0, 0, 0,
            245, 3, 0, 0, 2, 0, 10, 0, 1, 0, 42, 0, 132, 3, 0, 0, 0, 0, 0, 0, 255, 3, 0, 0, 2, 0, 11, 0, 1, 0, 46, 0, 132, 3, 0, 0, 0, 0, 0, 0,
            9, 4, 0, 0, 2, 0, 12, 0, 1, 0, 50, 0, 132, 3, 0, 0, 0, 0, 0, 0, 19, 4, 0, 0, 2, 0, 13, 0, 1, 0, 54, 0, 132, 3, 0, 0, 0, 0, 0, 0,
            29, 4, 0, 0, 2, 0, 14, 0, 1, 0, 58, 0, 132, 3, 0, 0, 0, 0, 0, 0, 39, 4, 0, 0, 2, 0, 15, 0, 1, 0, 62, 0, 132, 3, 0, 0, 0, 0, 0, 0,
            49, 4, 0, 0, 3, 0, 0, 0, 1, 0, 2, 0, 56, 4, 0, 0, 0, 0, 0, 0, 72, 4, 0, 0, 2, 0, 24, 0, 1, 0, 98, 0, 132, 3, 0, 0, 0, 0, 0, 0,
            82, 4, 0, 0, 2, 0, 25, 0, 1, 0, 102, 0, 132, 3, 0, 0, 0, 0, 0, 0, 92, 4, 0, 0, 2, 0, 26, 0, 1, 0, 106, 0, 132, 3, 0, 0, 0, 0, 0, 0,
            102, 4, 0, 0, 2, 0, 27, 0, 1, 0, 110, 0, 132, 3, 0, 0, 0, 0, 0, 0, 112, 4, 0, 0, 2, 0, 28, 0, 1, 0, 114, 0, 132, 3, 0, 0, 0, 0, 0, 0,
            122, 4, 0, 0, 2, 0, 29, 0, 1, 0, 118, 0, 132, 3, 0, 0, 0, 0, 0, 0, 132, 4, 0, 0, 2, 0, 30, 0, 1, 0, 122, 0, 132, 3, 0, 0, 0, 0, 0, 0,
            142, 4, 0, 0, 2, 0, 31, 0, 1, 0, 126, 0, 132, 3, 0, 0, 0, 0, 0, 0, 152, 4, 0, 0, 2, 0, 32, 0, 1, 0, 130, 0, 132, 3, 0, 0, 0, 0, 0, 0,
            159, 4, 0, 0, 2, 0, 33, 0, 1, 0, 134, 0, 132, 3, 0, 0, 0, 0, 0, 0, 166, 4, 0, 0, 2, 0, 34, 0, 1, 0, 138, 0, 132, 3, 0, 0, 0, 0, 0, 0,
            173, 4, 0, 0, 2, 0, 35, 0, 1, 0, 142, 0, 132, 3, 0, 0, 0, 0, 0, 0, 180, 4, 0, 0, 2, 0, 36, 0, 1, 0, 146, 0, 132, 3, 0, 0, 0, 0, 0, 0,
            187, 4, 0, 0, 2, 0, 37, 0, 1, 0, 150, 0, 132, 3, 0, 0, 0, 0, 0, 0, 194, 4, 0, 0, 2, 0, 38, 0, 1, 0, 154, 0, 132, 3, 0, 0, 0, 0, 0, 0,
            201, 4, 0, 0, 2, 0, 39, 0, 1, 0, 158, 0, 132, 3, 0, 0, 0, 0, 0, 0, 208, 4, 0, 0, 2, 0, 16, 0, 1, 0, 66, 0, 132, 3, 0, 0, 0, 0, 0, 0,
            218, 4, 0, 0, 2, 0, 17, 0, 1, 0, 70, 0, 132, 3, 0, 0, 0, 0, 0, 0, 228, 4, 0, 0, 2, 0, 18, 0, 1, 0, 74, 0, 132, 3, 0, 0, 0, 0, 0, 0,
            238, 4, 0, 0, 2, 0, 19, 0, 1, 0, 78, 0, 132, 3, 0, 0, 0, 0, 0, 0, 248, 4, 0, 0, 2, 0, 20, 0, 1, 0, 82, 0, 132, 3, 0, 0, 0, 0, 0, 0,
            2, 5, 0, 0, 2, 0, 21, 0, 1, 0, 86, 0, 132, 3, 0, 0, 0, 0, 0, 0, 12, 5, 0, 0, 2, 0, 22, 0, 1, 0, 90, 0, 132, 3, 0, 0, 0, 0, 0, 0,
            22, 5, 0, 0, 2, 0, 23, 0, 1, 0, 94, 0, 132, 3, 0, 0, 0, 0, 0, 0, 32, 5, 0, 0, 2, 0, 40, 0, 1, 0, 162, 0, 132, 3, 0, 0, 0, 0, 0, 0,
            43, 5, 0, 0, 2, 0, 41, 0, 1, 0, 166, 0, 132, 3, 0, 0, 0, 0, 0, 0, 99, 101, 110, 116, 101, 114, 72, 117, 101, 48, 0, 171, 0, 0, 3, 0, 1, 0, 1, 0,
            1, 0, 0, 0, 0, 0, 0, 0, 99, 101, 110, 116, 101, 114, 72, 117, 101, 49, 0, 99, 101, 110, 116, 101, 114, 72, 117, 101, 50, 0, 99, 101, 110, 116, 101, 114, 72, 117, 101, 51,
            0, 99, 101, 110, 116, 101, 114, 72, 117, 101, 52, 0, 99, 101, 110, 116, 101, 114, 72, 117, 101, 53, 0, 99, 101, 110, 116, 101, 114, 72, 117, 101, 54, 0, 99, 101, 110, 116, 101, 114,
            72, 117, 101, 55, 0, 104, 117, 101, 83, 104, 105, 102, 116, 48, 0, 104, 117, 101, 83, 104, 105, 102, 116, 49, 0, 104, 117, 101, 83, 104, 105, 102, 116, 50, 0, 104, 117, 101, 83, 104,
            105, 102, 116, 51, 0, 104, 117, 101, 83, 104, 105, 102, 116, 52, 0, 104, 117, 101, 83, 104, 105, 102, 116, 53, 0, 104, 117, 101, 83, 104, 105, 102, 116, 54, 0, 104, 117, 101, 83, 104,
            105, 102, 116, 55, 0, 105, 110, 112, 117, 116, 0, 171, 4, 0, 12, 0, 1, 0, 1, 0, 1, 0, 0, 0, 0, 0, 0, 0, 108, 117, 109, 83, 104, 105, 102, 116, 48, 0, 108, 117,
            109, 83, 104, 105, 102, 116, 49, 0, 108, 117, 109, 83, 104, 105, 102, 116, 50, 0, 108, 117, 109, 83, 104, 105, 102, 116, 51, 0, 108, 117, 109, 83, 104, 105, 102, 116, 52, 0, 108, 117,
            109, 83, 104, 105, 102, 116, 53, 0, 108, 117, 109, 83, 104, 105, 102, 116, 54, 0, 108, 117, 109, 83, 104, 105, 102, 116, 55, 0, 114, 97, 110, 103, 101, 48, 0, 114, 97, 110, 103, 101,
            49, 0, 114, 97, 110, 103, 101, 50, 0, 114, 97, 110, 103, 101, 51, 0, 114, 97, 110, 103, 101, 52, 0, 114, 97, 110, 103, 101, 53, 0, 114, 97, 110, 103, 101, 54, 0, 114, 97, 110,
            103, 101, 55, 0, 115, 97, 116, 83, 104, 105, 102, 116, 48, 0, 115, 97, 116, 83, 104, 105, 102, 116, 49, 0, 115, 97, 116, 83, 104, 105, 102, 116, 50, 0, 115, 97, 116, 83, 104, 105,
            102, 116, 51, 0, 115, 97, 116, 83, 104, 105, 102, 116, 52, 0, 115, 97, 116, 83, 104, 105, 102, 116, 53, 0, 115, 97, 116, 83, 104, 105, 102, 116, 54, 0, 115, 97, 116, 83, 104, 105,
            102, 116, 55, 0, 115, 104, 97, 100, 101, 82, 97, 110, 103, 101, 0, 115, 109, 111, 111, 116, 104, 110, 101, 115, 115, 0, 112, 115, 95, 51, 95, 48, 0, 77, 105, 99, 114, 111, 115, 111,
            102, 116, 32, 40, 82, 41, 32, 72, 76, 83, 76, 32, 83, 104, 97, 100, 101, 114, 32, 67, 111, 109, 112, 105, 108, 101, 114, 32, 49, 48, 46, 49, 0, 171, 171, 171, 81, 0, 0, 5,
            42, 0, 15, 160, 0, 0, 0, 64, 0, 0, 128, 64, 171, 170, 42, 62, 10, 215, 35, 60, 81, 0, 0, 5, 43, 0, 15, 160, 0, 0, 32, 65, 0, 0, 180, 67, 97, 11, 54, 59,
            0, 0, 0, 63, 81, 0, 0, 5, 44, 0, 15, 160, 23, 183, 209, 184, 0, 64, 28, 70, 0, 0, 0, 63, 0, 0, 128, 191, 81, 0, 0, 5, 45, 0, 15, 160, 0, 0, 0, 63,
            205, 204, 76, 61, 0, 0, 0, 191, 0, 0, 160, 65, 81, 0, 0, 5, 46, 0, 15, 160, 0, 0, 0, 192, 0, 0, 64, 64, 0, 0, 192, 64, 0, 0, 64, 192, 81, 0, 0, 5,
            47, 0, 15, 160, 97, 11, 54, 59, 0, 0, 128, 63, 171, 170, 42, 63, 171, 170, 170, 62, 81, 0, 0, 5, 48, 0, 15, 160, 0, 0, 128, 63, 114, 249, 127, 63, 172, 197, 39, 183,
            0, 80, 195, 71, 81, 0, 0, 5, 49, 0, 15, 160, 0, 0, 0, 64, 0, 0, 128, 191, 0, 0, 0, 0, 0, 0, 0, 0, 31, 0, 0, 2, 5, 0, 0, 128, 0, 0, 3, 144,
            31, 0, 0, 2, 0, 0, 0, 144, 0, 8, 15, 160, 66, 0, 0, 3, 0, 0, 15, 128, 0, 0, 228, 144, 0, 8, 228, 160, 2, 0, 0, 3, 1, 0, 1, 128, 0, 0, 255, 128,
            44, 0, 0, 160, 6, 0, 0, 2, 1, 0, 2, 128, 0, 0, 255, 128, 88, 0, 0, 4, 1, 0, 1, 128, 1, 0, 0, 128, 1, 0, 85, 128, 44, 0, 85, 160, 5, 0, 0, 3,
            2, 0, 15, 128, 0, 0, 146, 128, 1, 0, 0, 128, 4, 0, 0, 4, 1, 0, 2, 128, 0, 0, 85, 128, 1, 0, 0, 128, 2, 0, 0, 129, 88, 0, 0, 4, 1, 0, 6, 128,
            1, 0, 85, 128, 2, 0, 248, 128, 2, 0, 236, 128, 10, 0, 0, 3, 3, 0, 1, 128, 1, 0, 170, 128, 2, 0, 85, 128, 11, 0, 0, 3, 3, 0, 2, 128, 2, 0, 85, 128,
            1, 0, 85, 128, 2, 0, 0, 3, 1, 0, 2, 128, 3, 0, 0, 129, 3, 0, 85, 128, 2, 0, 0, 3, 1, 0, 4, 128, 3, 0, 0, 128, 3, 0, 85, 128, 2, 0, 0, 3,
            1, 0, 8, 128, 1, 0, 85, 128, 48, 0, 170, 160, 6, 0, 0, 2, 2, 0, 1, 128, 1, 0, 85, 128, 88, 0, 0, 4, 1, 0, 8, 128, 1, 0, 255, 128, 2, 0, 0, 128,
            48, 0, 255, 160, 4, 0, 0, 4, 2, 0, 7, 128, 0, 0, 201, 128, 1, 0, 0, 129, 3, 0, 85, 128, 4, 0, 0, 4, 0, 0, 3, 128, 0, 0, 228, 128, 1, 0, 0, 128,
            3, 0, 85, 129, 4, 0, 0, 4, 3, 0, 3, 128, 2, 0, 226, 128, 1, 0, 255, 128, 42, 0, 228, 160, 4, 0, 0, 4, 2, 0, 12, 128, 2, 0, 148, 128, 1, 0, 255, 129,
            3, 0, 68, 128, 88, 0, 0, 4, 0, 0, 2, 128, 0, 0, 85, 128, 2, 0, 170, 128, 2, 0, 255, 128, 5, 0, 0, 3, 0, 0, 4, 128, 1, 0, 255, 128, 2, 0, 0, 128,
            4, 0, 0, 4, 0, 0, 4, 128, 2, 0, 85, 128, 1, 0, 255, 128, 0, 0, 170, 129, 88, 0, 0, 4, 0, 0, 1, 128, 0, 0, 0, 128, 0, 0, 170, 128, 0, 0, 85, 128,
            5, 0, 0, 3, 0, 0, 1, 128, 0, 0, 0, 128, 42, 0, 170, 160, 19, 0, 0, 2, 0, 0, 1, 128, 0, 0, 0, 128, 1, 0, 0, 2, 0, 0, 2, 128, 43, 0, 85, 160,
            4, 0, 0, 4, 0, 0, 4, 128, 0, 0, 0, 128, 0, 0, 85, 128, 0, 0, 0, 161, 4, 0, 0, 4, 0, 0, 4, 128, 0, 0, 170, 128, 43, 0, 170, 160, 43, 0, 255, 160,
            19, 0, 0, 2, 0, 0, 4, 128, 0, 0, 170, 128, 2, 0, 0, 3, 0, 0, 4, 128, 0, 0, 170, 128, 44, 0, 170, 161, 1, 0, 0, 2, 1, 0, 8, 128, 44, 0, 255, 160,
            11, 0, 0, 3, 2, 0, 1, 128, 32, 0, 0, 160, 1, 0, 255, 129, 2, 0, 0, 3, 1, 0, 1, 128, 2, 0, 0, 128, 44, 0, 170, 161, 1, 0, 0, 2, 2, 0, 8, 128,
            42, 0, 255, 160, 5, 0, 0, 3, 2, 0, 18, 128, 2, 0, 255, 128, 41, 0, 0, 160, 2, 0, 0, 3, 2, 0, 2, 128, 2, 0, 85, 129, 44, 0, 255, 161, 5, 0, 0, 3,
            2, 0, 4, 128, 2, 0, 85, 128, 2, 0, 0, 128, 10, 0, 0, 3, 3, 0, 1, 128, 1, 0, 0, 128, 2, 0, 170, 128, 4, 0, 0, 4, 0, 0, 4, 128, 0, 0, 170, 139,
            43, 0, 85, 160, 3, 0, 0, 129, 2, 0, 0, 3, 1, 0, 1, 128, 2, 0, 0, 128, 3, 0, 0, 129, 6, 0, 0, 2, 1, 0, 1, 128, 1, 0, 0, 128, 5, 0, 0, 3,
            0, 0, 20, 128, 0, 0, 170, 128, 1, 0, 0, 128, 4, 0, 0, 4, 1, 0, 1, 128, 0, 0, 170, 128, 46, 0, 0, 160, 46, 0, 85, 160, 5, 0, 0, 3, 0, 0, 4, 128,
            0, 0, 170, 128, 0, 0, 170, 128, 4, 0, 0, 4, 0, 0, 4, 128, 1, 0, 0, 128, 0, 0, 170, 129, 44, 0, 255, 161, 5, 0, 0, 3, 1, 0, 17, 128, 1, 0, 85, 128,
            43, 0, 0, 160, 5, 0, 0, 3, 2, 0, 17, 128, 2, 0, 255, 128, 40, 0, 0, 160, 4, 0, 0, 4, 2, 0, 1, 128, 2, 0, 0, 128, 45, 0, 0, 160, 45, 0, 85, 160,
            4, 0, 0, 4, 2, 0, 4, 128, 1, 0, 170, 128, 45, 0, 0, 160, 45, 0, 170, 160, 2, 0, 0, 3, 2, 0, 1, 128, 2, 0, 170, 140, 2, 0, 0, 128, 5, 0, 0, 3,
            2, 0, 17, 128, 2, 0, 0, 128, 45, 0, 255, 160, 5, 0, 0, 3, 1, 0, 1, 128, 1, 0, 0, 128, 2, 0, 0, 128, 5, 0, 0, 3, 0, 0, 4, 128, 0, 0, 170, 128,
            1, 0, 0, 128, 5, 0, 0, 3, 3, 0, 1, 128, 0, 0, 170, 128, 8, 0, 0, 160, 4, 0, 0, 4, 2, 0, 1, 128, 0, 0, 0, 128, 0, 0, 85, 128, 1, 0, 0, 161,
            4, 0, 0, 4, 2, 0, 1, 128, 2, 0, 0, 128, 43, 0, 170, 160, 43, 0, 255, 160, 19, 0, 0, 2, 2, 0, 1, 128, 2, 0, 0, 128, 11, 0, 0, 3, 2, 0, 4, 128,
            33, 0, 0, 160, 1, 0, 255, 129, 2, 0, 0, 3, 2, 0, 9, 128, 2, 0, 164, 128, 44, 0, 170, 161, 5, 0, 0, 3, 3, 0, 8, 128, 2, 0, 85, 128, 2, 0, 170, 128,
            10, 0, 0, 3, 4, 0, 1, 128, 2, 0, 255, 128, 3, 0, 255, 128, 4, 0, 0, 4, 2, 0, 1, 128, 2, 0, 0, 139, 43, 0, 85, 160, 4, 0, 0, 129, 2, 0, 0, 3,
            2, 0, 4, 128, 2, 0, 170, 128, 4, 0, 0, 129, 6, 0, 0, 2, 2, 0, 4, 128, 2, 0, 170, 128, 5, 0, 0, 3, 2, 0, 17, 128, 2, 0, 170, 128, 2, 0, 0, 128,
            4, 0, 0, 4, 2, 0, 4, 128, 2, 0, 0, 128, 46, 0, 0, 160, 46, 0, 85, 160, 5, 0, 0, 3, 2, 0, 1, 128, 2, 0, 0, 128, 2, 0, 0, 128, 4, 0, 0, 4,
            2, 0, 1, 128, 2, 0, 170, 128, 2, 0, 0, 129, 44, 0, 255, 161, 5, 0, 0, 3, 2, 0, 1, 128, 1, 0, 0, 128, 2, 0, 0, 128, 5, 0, 0, 3, 4, 0, 1, 128,
            2, 0, 0, 128, 9, 0, 0, 160, 5, 0, 0, 3, 2, 0, 4, 128, 0, 0, 170, 128, 16, 0, 0, 160, 5, 0, 0, 3, 0, 0, 4, 128, 0, 0, 170, 128, 24, 0, 0, 160,
            1, 0, 0, 2, 2, 0, 8, 128, 42, 0, 255, 160, 5, 0, 0, 3, 3, 0, 2, 128, 2, 0, 170, 128, 2, 0, 255, 128, 5, 0, 0, 3, 3, 0, 4, 128, 0, 0, 170, 128,
            2, 0, 255, 128, 5, 0, 0, 3, 0, 0, 4, 128, 2, 0, 0, 128, 17, 0, 0, 160, 5, 0, 0, 3, 2, 0, 1, 128, 2, 0, 0, 128, 25, 0, 0, 160, 5, 0, 0, 3,
            4, 0, 4, 128, 2, 0, 0, 128, 2, 0, 255, 128, 5, 0, 0, 3, 4, 0, 2, 128, 0, 0, 170, 128, 2, 0, 255, 128, 2, 0, 0, 3, 3, 0, 7, 128, 3, 0, 228, 128,
            4, 0, 228, 128, 4, 0, 0, 4, 0, 0, 4, 128, 0, 0, 0, 128, 0, 0, 85, 128, 2, 0, 0, 161, 4, 0, 0, 4, 0, 0, 4, 128, 0, 0, 170, 128, 43, 0, 170, 160,
            43, 0, 255, 160, 19, 0, 0, 2, 0, 0, 4, 128, 0, 0, 170, 128, 2, 0, 0, 3, 0, 0, 4, 128, 0, 0, 170, 128, 44, 0, 170, 161, 11, 0, 0, 3, 2, 0, 1, 128,
            34, 0, 0, 160, 1, 0, 255, 129, 2, 0, 0, 3, 2, 0, 4, 128, 2, 0, 0, 128, 44, 0, 170, 161, 5, 0, 0, 3, 3, 0, 8, 128, 2, 0, 85, 128, 2, 0, 0, 128,
            10, 0, 0, 3, 4, 0, 1, 128, 2, 0, 170, 128, 3, 0, 255, 128, 4, 0, 0, 4, 0, 0, 4, 128, 0, 0, 170, 139, 43, 0, 85, 160, 4, 0, 0, 129, 2, 0, 0, 3,
            2, 0, 1, 128, 2, 0, 0, 128, 4, 0, 0, 129, 6, 0, 0, 2, 2, 0, 1, 128, 2, 0, 0, 128, 5, 0, 0, 3, 0, 0, 20, 128, 0, 0, 170, 128, 2, 0, 0, 128,
            4, 0, 0, 4, 2, 0, 1, 128, 0, 0, 170, 128, 46, 0, 0, 160, 46, 0, 85, 160, 5, 0, 0, 3, 0, 0, 4, 128, 0, 0, 170, 128, 0, 0, 170, 128, 4, 0, 0, 4,
            0, 0, 4, 128, 2, 0, 0, 128, 0, 0, 170, 129, 44, 0, 255, 161, 5, 0, 0, 3, 0, 0, 4, 128, 1, 0, 0, 128, 0, 0, 170, 128, 5, 0, 0, 3, 4, 0, 1, 128,
            0, 0, 170, 128, 10, 0, 0, 160, 5, 0, 0, 3, 2, 0, 1, 128, 0, 0, 170, 128, 18, 0, 0, 160, 5, 0, 0, 3, 0, 0, 4, 128, 0, 0, 170, 128, 26, 0, 0, 160,
            5, 0, 0, 3, 4, 0, 4, 128, 0, 0, 170, 128, 2, 0, 255, 128, 5, 0, 0, 3, 4, 0, 2, 128, 2, 0, 0, 128, 2, 0, 255, 128, 2, 0, 0, 3, 3, 0, 7, 128,
            3, 0, 228, 128, 4, 0, 228, 128, 4, 0, 0, 4, 0, 0, 4, 128, 0, 0, 0, 128, 0, 0, 85, 128, 3, 0, 0, 161, 4, 0, 0, 4, 0, 0, 4, 128, 0, 0, 170, 128,
            43, 0, 170, 160, 43, 0, 255, 160, 19, 0, 0, 2, 0, 0, 4, 128, 0, 0, 170, 128, 2, 0, 0, 3, 0, 0, 4, 128, 0, 0, 170, 128, 44, 0, 170, 161, 11, 0, 0, 3,
            2, 0, 1, 128, 35, 0, 0, 160, 1, 0, 255, 129, 2, 0, 0, 3, 2, 0, 4, 128, 2, 0, 0, 128, 44, 0, 170, 161, 5, 0, 0, 3, 3, 0, 8, 128, 2, 0, 85, 128,
            2, 0, 0, 128, 10, 0, 0, 3, 4, 0, 1, 128, 2, 0, 170, 128, 3, 0, 255, 128, 4, 0, 0, 4, 0, 0, 4, 128, 0, 0, 170, 139, 43, 0, 85, 160, 4, 0, 0, 129,
            2, 0, 0, 3, 2, 0, 1, 128, 2, 0, 0, 128, 4, 0, 0, 129, 6, 0, 0, 2, 2, 0, 1, 128, 2, 0, 0, 128, 5, 0, 0, 3, 0, 0, 20, 128, 0, 0, 170, 128,
            2, 0, 0, 128, 4, 0, 0, 4, 2, 0, 1, 128, 0, 0, 170, 128, 46, 0, 0, 160, 46, 0, 85, 160, 5, 0, 0, 3, 0, 0, 4, 128, 0, 0, 170, 128, 0, 0, 170, 128,
            4, 0, 0, 4, 0, 0, 4, 128, 2, 0, 0, 128, 0, 0, 170, 129, 44, 0, 255, 161, 5, 0, 0, 3, 0, 0, 4, 128, 1, 0, 0, 128, 0, 0, 170, 128, 5, 0, 0, 3,
            4, 0, 1, 128, 0, 0, 170, 128, 11, 0, 0, 160, 5, 0, 0, 3, 2, 0, 1, 128, 0, 0, 170, 128, 19, 0, 0, 160, 5, 0, 0, 3, 0, 0, 4, 128, 0, 0, 170, 128,
            27, 0, 0, 160, 5, 0, 0, 3, 4, 0, 4, 128, 0, 0, 170, 128, 2, 0, 255, 128, 5, 0, 0, 3, 4, 0, 2, 128, 2, 0, 0, 128, 2, 0, 255, 128, 2, 0, 0, 3,
            3, 0, 7, 128, 3, 0, 228, 128, 4, 0, 228, 128, 4, 0, 0, 4, 0, 0, 4, 128, 0, 0, 0, 128, 0, 0, 85, 128, 4, 0, 0, 161, 4, 0, 0, 4, 0, 0, 4, 128,
            0, 0, 170, 128, 43, 0, 170, 160, 43, 0, 255, 160, 19, 0, 0, 2, 0, 0, 4, 128, 0, 0, 170, 128, 2, 0, 0, 3, 0, 0, 4, 128, 0, 0, 170, 128, 44, 0, 170, 161,
            11, 0, 0, 3, 2, 0, 1, 128, 36, 0, 0, 160, 1, 0, 255, 129, 5, 0, 0, 3, 2, 0, 4, 128, 2, 0, 85, 128, 2, 0, 0, 128, 2, 0, 0, 3, 3, 0, 8, 128,
            2, 0, 0, 128, 44, 0, 170, 161, 10, 0, 0, 3, 4, 0, 1, 128, 3, 0, 255, 128, 2, 0, 170, 128, 4, 0, 0, 4, 0, 0, 4, 128, 0, 0, 170, 139, 43, 0, 85, 160,
            4, 0, 0, 129, 2, 0, 0, 3, 2, 0, 1, 128, 2, 0, 0, 128, 4, 0, 0, 129, 6, 0, 0, 2, 2, 0, 1, 128, 2, 0, 0, 128, 5, 0, 0, 3, 0, 0, 20, 128,
            0, 0, 170, 128, 2, 0, 0, 128, 4, 0, 0, 4, 2, 0, 1, 128, 0, 0, 170, 128, 46, 0, 0, 160, 46, 0, 85, 160, 5, 0, 0, 3, 0, 0, 4, 128, 0, 0, 170, 128,
            0, 0, 170, 128, 4, 0, 0, 4, 0, 0, 4, 128, 2, 0, 0, 128, 0, 0, 170, 129, 44, 0, 255, 161, 5, 0, 0, 3, 0, 0, 4, 128, 1, 0, 0, 128, 0, 0, 170, 128,
            5, 0, 0, 3, 4, 0, 1, 128, 0, 0, 170, 128, 12, 0, 0, 160, 5, 0, 0, 3, 2, 0, 1, 128, 0, 0, 170, 128, 20, 0, 0, 160, 5, 0, 0, 3, 0, 0, 4, 128,
            0, 0, 170, 128, 28, 0, 0, 160, 5, 0, 0, 3, 4, 0, 4, 128, 0, 0, 170, 128, 2, 0, 255, 128, 5, 0, 0, 3, 4, 0, 2, 128, 2, 0, 0, 128, 2, 0, 255, 128,
            2, 0, 0, 3, 3, 0, 7, 128, 3, 0, 228, 128, 4, 0, 228, 128, 4, 0, 0, 4, 0, 0, 4, 128, 0, 0, 0, 128, 0, 0, 85, 128, 5, 0, 0, 161, 4, 0, 0, 4,
            0, 0, 4, 128, 0, 0, 170, 128, 43, 0, 170, 160, 43, 0, 255, 160, 19, 0, 0, 2, 0, 0, 4, 128, 0, 0, 170, 128, 2, 0, 0, 3, 0, 0, 4, 128, 0, 0, 170, 128,
            44, 0, 170, 161, 11, 0, 0, 3, 2, 0, 1, 128, 37, 0, 0, 160, 1, 0, 255, 129, 5, 0, 0, 3, 2, 0, 4, 128, 2, 0, 85, 128, 2, 0, 0, 128, 2, 0, 0, 3,
            3, 0, 8, 128, 2, 0, 0, 128, 44, 0, 170, 161, 10, 0, 0, 3, 4, 0, 1, 128, 3, 0, 255, 128, 2, 0, 170, 128, 4, 0, 0, 4, 0, 0, 4, 128, 0, 0, 170, 139,
            43, 0, 85, 160, 4, 0, 0, 129, 2, 0, 0, 3, 2, 0, 1, 128, 2, 0, 0, 128, 4, 0, 0, 129, 6, 0, 0, 2, 2, 0, 1, 128, 2, 0, 0, 128, 5, 0, 0, 3,
            0, 0, 20, 128, 0, 0, 170, 128, 2, 0, 0, 128, 4, 0, 0, 4, 2, 0, 1, 128, 0, 0, 170, 128, 46, 0, 0, 160, 46, 0, 85, 160, 5, 0, 0, 3, 0, 0, 4, 128,
            0, 0, 170, 128, 0, 0, 170, 128, 4, 0, 0, 4, 0, 0, 4, 128, 2, 0, 0, 128, 0, 0, 170, 129, 44, 0, 255, 161, 5, 0, 0, 3, 0, 0, 4, 128, 1, 0, 0, 128,
            0, 0, 170, 128, 5, 0, 0, 3, 4, 0, 1, 128, 0, 0, 170, 128, 13, 0, 0, 160, 5, 0, 0, 3, 2, 0, 1, 128, 0, 0, 170, 128, 21, 0, 0, 160, 5, 0, 0, 3,
            0, 0, 4, 128, 0, 0, 170, 128, 29, 0, 0, 160, 5, 0, 0, 3, 4, 0, 4, 128, 0, 0, 170, 128, 2, 0, 255, 128, 5, 0, 0, 3, 4, 0, 2, 128, 2, 0, 0, 128,
            2, 0, 255, 128, 2, 0, 0, 3, 3, 0, 7, 128, 3, 0, 228, 128, 4, 0, 228, 128, 4, 0, 0, 4, 0, 0, 4, 128, 0, 0, 0, 128, 0, 0, 85, 128, 6, 0, 0, 161,
            4, 0, 0, 4, 0, 0, 4, 128, 0, 0, 170, 128, 43, 0, 170, 160, 43, 0, 255, 160, 19, 0, 0, 2, 0, 0, 4, 128, 0, 0, 170, 128, 2, 0, 0, 3, 0, 0, 4, 128,
            0, 0, 170, 128, 44, 0, 170, 161, 11, 0, 0, 3, 2, 0, 1, 128, 38, 0, 0, 160, 1, 0, 255, 129, 5, 0, 0, 3, 2, 0, 4, 128, 2, 0, 85, 128, 2, 0, 0, 128,
            2, 0, 0, 3, 3, 0, 8, 128, 2, 0, 0, 128, 44, 0, 170, 161, 10, 0, 0, 3, 4, 0, 1, 128, 3, 0, 255, 128, 2, 0, 170, 128, 4, 0, 0, 4, 0, 0, 4, 128,
            0, 0, 170, 139, 43, 0, 85, 160, 4, 0, 0, 129, 2, 0, 0, 3, 2, 0, 1, 128, 2, 0, 0, 128, 4, 0, 0, 129, 6, 0, 0, 2, 2, 0, 1, 128, 2, 0, 0, 128,
            5, 0, 0, 3, 0, 0, 20, 128, 0, 0, 170, 128, 2, 0, 0, 128, 4, 0, 0, 4, 2, 0, 1, 128, 0, 0, 170, 128, 46, 0, 0, 160, 46, 0, 85, 160, 5, 0, 0, 3,
            0, 0, 4, 128, 0, 0, 170, 128, 0, 0, 170, 128, 4, 0, 0, 4, 0, 0, 4, 128, 2, 0, 0, 128, 0, 0, 170, 129, 44, 0, 255, 161, 5, 0, 0, 3, 0, 0, 4, 128,
            1, 0, 0, 128, 0, 0, 170, 128, 5, 0, 0, 3, 4, 0, 1, 128, 0, 0, 170, 128, 14, 0, 0, 160, 5, 0, 0, 3, 2, 0, 1, 128, 0, 0, 170, 128, 22, 0, 0, 160,
            5, 0, 0, 3, 0, 0, 4, 128, 0, 0, 170, 128, 30, 0, 0, 160, 5, 0, 0, 3, 4, 0, 4, 128, 0, 0, 170, 128, 2, 0, 255, 128, 5, 0, 0, 3, 4, 0, 2, 128,
            2, 0, 0, 128, 2, 0, 255, 128, 2, 0, 0, 3, 3, 0, 7, 128, 3, 0, 228, 128, 4, 0, 228, 128, 11, 0, 0, 3, 0, 0, 4, 128, 39, 0, 0, 160, 1, 0, 255, 129,
            5, 0, 0, 3, 1, 0, 8, 128, 2, 0, 85, 128, 0, 0, 170, 128, 2, 0, 0, 3, 2, 0, 1, 128, 0, 0, 170, 128, 44, 0, 170, 161, 10, 0, 0, 3, 3, 0, 8, 128,
            2, 0, 0, 128, 1, 0, 255, 128, 2, 0, 0, 3, 0, 0, 4, 128, 0, 0, 170, 128, 3, 0, 255, 129, 6, 0, 0, 2, 0, 0, 4, 128, 0, 0, 170, 128, 4, 0, 0, 4,
            0, 0, 2, 128, 0, 0, 0, 128, 0, 0, 85, 128, 7, 0, 0, 161, 4, 0, 0, 4, 0, 0, 2, 128, 0, 0, 85, 128, 43, 0, 170, 160, 43, 0, 255, 160, 19, 0, 0, 2,
            0, 0, 2, 128, 0, 0, 85, 128, 2, 0, 0, 3, 0, 0, 2, 128, 0, 0, 85, 128, 44, 0, 170, 161, 4, 0, 0, 4, 0, 0, 2, 128, 0, 0, 85, 139, 43, 0, 85, 160,
            3, 0, 255, 129, 5, 0, 0, 3, 0, 0, 18, 128, 0, 0, 170, 128, 0, 0, 85, 128, 4, 0, 0, 4, 0, 0, 4, 128, 0, 0, 85, 128, 46, 0, 0, 160, 46, 0, 85, 160,
            5, 0, 0, 3, 0, 0, 2, 128, 0, 0, 85, 128, 0, 0, 85, 128, 4, 0, 0, 4, 0, 0, 2, 128, 0, 0, 170, 128, 0, 0, 85, 129, 44, 0, 255, 161, 5, 0, 0, 3,
            0, 0, 2, 128, 1, 0, 0, 128, 0, 0, 85, 128, 5, 0, 0, 3, 2, 0, 1, 128, 0, 0, 85, 128, 15, 0, 0, 160, 5, 0, 0, 3, 0, 0, 4, 128, 0, 0, 85, 128,
            23, 0, 0, 160, 5, 0, 0, 3, 0, 0, 2, 128, 0, 0, 85, 128, 31, 0, 0, 160, 5, 0, 0, 3, 2, 0, 6, 128, 0, 0, 216, 128, 2, 0, 255, 128, 2, 0, 0, 3,
            2, 0, 7, 128, 2, 0, 228, 128, 3, 0, 228, 128, 11, 0, 0, 3, 0, 0, 2, 128, 2, 0, 170, 128, 44, 0, 255, 160, 10, 0, 0, 3, 1, 0, 1, 128, 0, 0, 85, 128,
            44, 0, 255, 161, 4, 0, 0, 4, 0, 0, 2, 128, 1, 0, 170, 128, 44, 0, 170, 172, 44, 0, 255, 171, 5, 0, 0, 3, 0, 0, 4, 128, 1, 0, 170, 128, 44, 0, 170, 160,
            2, 0, 0, 3, 1, 0, 4, 128, 1, 0, 170, 128, 44, 0, 255, 160, 2, 0, 0, 3, 1, 0, 12, 128, 1, 0, 170, 140, 48, 0, 68, 160, 88, 0, 0, 4, 0, 0, 2, 128,
            1, 0, 0, 129, 0, 0, 170, 128, 0, 0, 85, 128, 4, 0, 0, 4, 0, 0, 18, 128, 1, 0, 0, 128, 0, 0, 85, 128, 0, 0, 170, 128, 4, 0, 0, 4, 0, 0, 4, 128,
            0, 0, 85, 128, 49, 0, 0, 160, 49, 0, 85, 160, 2, 0, 0, 3, 0, 0, 4, 128, 0, 0, 170, 140, 44, 0, 255, 161, 4, 0, 0, 4, 0, 0, 1, 128, 0, 0, 0, 128,
            43, 0, 85, 160, 2, 0, 0, 128, 2, 0, 0, 3, 1, 0, 1, 128, 2, 0, 85, 128, 44, 0, 255, 161, 4, 0, 0, 4, 2, 0, 7, 128, 0, 0, 0, 128, 47, 0, 0, 160,
            47, 0, 249, 160, 19, 0, 0, 2, 2, 0, 7, 128, 2, 0, 228, 128, 4, 0, 0, 4, 2, 0, 7, 128, 2, 0, 228, 128, 46, 0, 170, 160, 46, 0, 255, 160, 2, 0, 0, 3,
            2, 0, 23, 128, 2, 0, 228, 139, 44, 0, 255, 160, 2, 0, 0, 3, 2, 0, 7, 128, 2, 0, 228, 128, 44, 0, 170, 161, 5, 0, 0, 3, 2, 0, 7, 128, 0, 0, 170, 128,
            2, 0, 228, 128, 6, 0, 0, 2, 0, 0, 1, 128, 1, 0, 170, 128, 88, 0, 0, 4, 0, 0, 1, 128, 1, 0, 255, 128, 0, 0, 0, 128, 44, 0, 85, 160, 5, 0, 0, 3,
            0, 0, 17, 128, 0, 0, 0, 128, 1, 0, 85, 128, 5, 0, 0, 3, 0, 0, 17, 128, 1, 0, 0, 128, 0, 0, 0, 128, 4, 0, 0, 4, 0, 0, 23, 128, 2, 0, 228, 128,
            0, 0, 0, 128, 0, 0, 85, 128, 5, 0, 0, 3, 0, 8, 7, 128, 0, 0, 255, 128, 0, 0, 228, 128, 1, 0, 0, 2, 0, 8, 8, 128, 0, 0, 255, 128, 255, 255, 0, 0
        };

        static SelectiveColorEffect()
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
        public SelectiveColorEffect()
        {
            PixelShader = pixelShader;
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(CenterHue0Property);
            UpdateShaderValue(CenterHue1Property);
            UpdateShaderValue(CenterHue2Property);
            UpdateShaderValue(CenterHue3Property);
            UpdateShaderValue(CenterHue4Property);
            UpdateShaderValue(CenterHue5Property);
            UpdateShaderValue(CenterHue6Property);
            UpdateShaderValue(CenterHue7Property);
            UpdateShaderValue(HueShift0Property);
            UpdateShaderValue(HueShift1Property);
            UpdateShaderValue(HueShift2Property);
            UpdateShaderValue(HueShift3Property);
            UpdateShaderValue(HueShift4Property);
            UpdateShaderValue(HueShift5Property);
            UpdateShaderValue(HueShift6Property);
            UpdateShaderValue(HueShift7Property);
            UpdateShaderValue(SatShift0Property);
            UpdateShaderValue(SatShift1Property);
            UpdateShaderValue(SatShift2Property);
            UpdateShaderValue(SatShift3Property);
            UpdateShaderValue(SatShift4Property);
            UpdateShaderValue(SatShift5Property);
            UpdateShaderValue(SatShift6Property);
            UpdateShaderValue(SatShift7Property);
            UpdateShaderValue(LumShift0Property);
            UpdateShaderValue(LumShift1Property);
            UpdateShaderValue(LumShift2Property);
            UpdateShaderValue(LumShift3Property);
            UpdateShaderValue(LumShift4Property);
            UpdateShaderValue(LumShift5Property);
            UpdateShaderValue(LumShift6Property);
            UpdateShaderValue(LumShift7Property);
            UpdateShaderValue(Range0Property);
            UpdateShaderValue(Range1Property);
            UpdateShaderValue(Range2Property);
            UpdateShaderValue(Range3Property);
            UpdateShaderValue(Range4Property);
            UpdateShaderValue(Range5Property);
            UpdateShaderValue(Range6Property);
            UpdateShaderValue(Range7Property);
            UpdateShaderValue(ShadeRangeProperty);
            UpdateShaderValue(SmoothnessProperty);
        }

        protected override Freezable CreateInstanceCore() => new SelectiveColorEffect();

        public double CenterHue0
        {
            get => (double)GetValue(CenterHue0Property);
            set => SetValue(CenterHue0Property, value);
        }

        public double CenterHue1
        {
            get => (double)GetValue(CenterHue1Property);
            set => SetValue(CenterHue1Property, value);
        }

        public double CenterHue2
        {
            get => (double)GetValue(CenterHue2Property);
            set => SetValue(CenterHue2Property, value);
        }

        public double CenterHue3
        {
            get => (double)GetValue(CenterHue3Property);
            set => SetValue(CenterHue3Property, value);
        }

        public double CenterHue4
        {
            get => (double)GetValue(CenterHue4Property);
            set => SetValue(CenterHue4Property, value);
        }

        public double CenterHue5
        {
            get => (double)GetValue(CenterHue5Property);
            set => SetValue(CenterHue5Property, value);
        }

        public double CenterHue6
        {
            get => (double)GetValue(CenterHue6Property);
            set => SetValue(CenterHue6Property, value);
        }

        public double CenterHue7
        {
            get => (double)GetValue(CenterHue7Property);
            set => SetValue(CenterHue7Property, value);
        }

        public double HueShift0
        {
            get => (double)GetValue(HueShift0Property);
            set => SetValue(HueShift0Property, value);
        }

        public double HueShift1
        {
            get => (double)GetValue(HueShift1Property);
            set => SetValue(HueShift1Property, value);
        }

        public double HueShift2
        {
            get => (double)GetValue(HueShift2Property);
            set => SetValue(HueShift2Property, value);
        }

        public double HueShift3
        {
            get => (double)GetValue(HueShift3Property);
            set => SetValue(HueShift3Property, value);
        }

        public double HueShift4
        {
            get => (double)GetValue(HueShift4Property);
            set => SetValue(HueShift4Property, value);
        }

        public double HueShift5
        {
            get => (double)GetValue(HueShift5Property);
            set => SetValue(HueShift5Property, value);
        }

        public double HueShift6
        {
            get => (double)GetValue(HueShift6Property);
            set => SetValue(HueShift6Property, value);
        }

        public double HueShift7
        {
            get => (double)GetValue(HueShift7Property);
            set => SetValue(HueShift7Property, value);
        }

        public double SatShift0
        {
            get => (double)GetValue(SatShift0Property);
            set => SetValue(SatShift0Property, value);
        }

        public double SatShift1
        {
            get => (double)GetValue(SatShift1Property);
            set => SetValue(SatShift1Property, value);
        }

        public double SatShift2
        {
            get => (double)GetValue(SatShift2Property);
            set => SetValue(SatShift2Property, value);
        }

        public double SatShift3
        {
            get => (double)GetValue(SatShift3Property);
            set => SetValue(SatShift3Property, value);
        }

        public double SatShift4
        {
            get => (double)GetValue(SatShift4Property);
            set => SetValue(SatShift4Property, value);
        }

        public double SatShift5
        {
            get => (double)GetValue(SatShift5Property);
            set => SetValue(SatShift5Property, value);
        }

        public double SatShift6
        {
            get => (double)GetValue(SatShift6Property);
            set => SetValue(SatShift6Property, value);
        }

        public double SatShift7
        {
            get => (double)GetValue(SatShift7Property);
            set => SetValue(SatShift7Property, value);
        }

        public double LumShift0
        {
            get => (double)GetValue(LumShift0Property);
            set => SetValue(LumShift0Property, value);
        }

        public double LumShift1
        {
            get => (double)GetValue(LumShift1Property);
            set => SetValue(LumShift1Property, value);
        }

        public double LumShift2
        {
            get => (double)GetValue(LumShift2Property);
            set => SetValue(LumShift2Property, value);
        }

        public double LumShift3
        {
            get => (double)GetValue(LumShift3Property);
            set => SetValue(LumShift3Property, value);
        }

        public double LumShift4
        {
            get => (double)GetValue(LumShift4Property);
            set => SetValue(LumShift4Property, value);
        }

        public double LumShift5
        {
            get => (double)GetValue(LumShift5Property);
            set => SetValue(LumShift5Property, value);
        }

        public double LumShift6
        {
            get => (double)GetValue(LumShift6Property);
            set => SetValue(LumShift6Property, value);
        }

        public double LumShift7
        {
            get => (double)GetValue(LumShift7Property);
            set => SetValue(LumShift7Property, value);
        }

        public double Range0
        {
            get => (double)GetValue(Range0Property);
            set => SetValue(Range0Property, value);
        }

        public double Range1
        {
            get => (double)GetValue(Range1Property);
            set => SetValue(Range1Property, value);
        }

        public double Range2
        {
            get => (double)GetValue(Range2Property);
            set => SetValue(Range2Property, value);
        }

        public double Range3
        {
            get => (double)GetValue(Range3Property);
            set => SetValue(Range3Property, value);
        }

        public double Range4
        {
            get => (double)GetValue(Range4Property);
            set => SetValue(Range4Property, value);
        }

        public double Range5
        {
            get => (double)GetValue(Range5Property);
            set => SetValue(Range5Property, value);
        }

        public double Range6
        {
            get => (double)GetValue(Range6Property);
            set => SetValue(Range6Property, value);
        }

        public double Range7
        {
            get => (double)GetValue(Range7Property);
            set => SetValue(Range7Property, value);
        }

        public double ShadeRange
        {
            get => (double)GetValue(ShadeRangeProperty);
            set => SetValue(ShadeRangeProperty, value);
        }

        public double Smoothness
        {
            get => (double)GetValue(SmoothnessProperty);
            set => SetValue(SmoothnessProperty, value);
        }
    }
}
