using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace WelvoVan.Effects
{
    /// <summary>
    /// Reshapes its input: scale, edge taper, skew (shear factors), edge curves, pinch and rounded
    /// corners, all as fractions (1 = unchanged for the scale and edge factors, 0 for the rest);
    /// AspectRatio is the input's width over its height. The shader is DeformEffect.hlsl beside this
    /// file.
    /// </summary>
    public class DeformEffect : ShaderEffect
    {
        private static readonly PixelShader pixelShader;

        /// <summary>
        /// Sampler register 0 carries the element's rendered image into the shader.
        /// </summary>
        public static readonly DependencyProperty InputProperty = ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(DeformEffect), 0);
        /// <summary>
        /// Each property goes to the float register named by its callback index, the register the
        /// shader declares for it; the two must change together.
        /// </summary>
        public static readonly DependencyProperty SkewXProperty = DependencyProperty.Register(nameof(SkewX), typeof(double), typeof(DeformEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(0)));
        public static readonly DependencyProperty SkewYProperty = DependencyProperty.Register(nameof(SkewY), typeof(double), typeof(DeformEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(1)));
        public static readonly DependencyProperty PinchProperty = DependencyProperty.Register(nameof(Pinch), typeof(double), typeof(DeformEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(2)));
        public static readonly DependencyProperty PinchRadiusProperty = DependencyProperty.Register(nameof(PinchRadius), typeof(double), typeof(DeformEffect), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(3)));
        public static readonly DependencyProperty ScaleWidthProperty = DependencyProperty.Register(nameof(ScaleWidth), typeof(double), typeof(DeformEffect), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(4)));
        public static readonly DependencyProperty ScaleHeightProperty = DependencyProperty.Register(nameof(ScaleHeight), typeof(double), typeof(DeformEffect), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(5)));
        public static readonly DependencyProperty EdgeLeftProperty = DependencyProperty.Register(nameof(EdgeLeft), typeof(double), typeof(DeformEffect), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(6)));
        public static readonly DependencyProperty EdgeRightProperty = DependencyProperty.Register(nameof(EdgeRight), typeof(double), typeof(DeformEffect), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(7)));
        public static readonly DependencyProperty EdgeTopProperty = DependencyProperty.Register(nameof(EdgeTop), typeof(double), typeof(DeformEffect), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(8)));
        public static readonly DependencyProperty EdgeBottomProperty = DependencyProperty.Register(nameof(EdgeBottom), typeof(double), typeof(DeformEffect), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(9)));
        public static readonly DependencyProperty CurveTopProperty = DependencyProperty.Register(nameof(CurveTop), typeof(double), typeof(DeformEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(10)));
        public static readonly DependencyProperty CurveBottomProperty = DependencyProperty.Register(nameof(CurveBottom), typeof(double), typeof(DeformEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(11)));
        public static readonly DependencyProperty CurveLeftProperty = DependencyProperty.Register(nameof(CurveLeft), typeof(double), typeof(DeformEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(12)));
        public static readonly DependencyProperty CurveRightProperty = DependencyProperty.Register(nameof(CurveRight), typeof(double), typeof(DeformEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(13)));
        public static readonly DependencyProperty RadiusTopLeftProperty = DependencyProperty.Register(nameof(RadiusTopLeft), typeof(double), typeof(DeformEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(14)));
        public static readonly DependencyProperty RadiusTopRightProperty = DependencyProperty.Register(nameof(RadiusTopRight), typeof(double), typeof(DeformEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(15)));
        public static readonly DependencyProperty RadiusBottomRightProperty = DependencyProperty.Register(nameof(RadiusBottomRight), typeof(double), typeof(DeformEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(16)));
        public static readonly DependencyProperty RadiusBottomLeftProperty = DependencyProperty.Register(nameof(RadiusBottomLeft), typeof(double), typeof(DeformEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(17)));
        public static readonly DependencyProperty AspectRatioProperty = DependencyProperty.Register(nameof(AspectRatio), typeof(double), typeof(DeformEffect), new UIPropertyMetadata(16.0 / 9.0, PixelShaderConstantCallback(18)));

        /// <summary>
        /// ps_3_0 bytecode of DeformEffect.hlsl, written by tools/shaders/compile.sh; do not edit by hand.
        /// </summary>
        private static readonly byte[] shaderBytes =
        {
            0, 3, 255, 255, 254, 255, 182, 0, 67, 84, 65, 66, 28, 0, 0, 0, 172, 2, 0, 0, 0, 3, 255, 255, 20, 0, 0, 0, 28, 0, 0, 0, 0, 129, 0, 0, 165, 2, 0, 0,
            172, 1, 0, 0, 2, 0, 18, 0, 1, 0, 74, 0, 184, 1, 0, 0, 0, 0, 0, 0, 200, 1, 0, 0, 2, 0, 11, 0, 1, 0, 46, 0, 184, 1, 0, 0, 0, 0, 0, 0,
            212, 1, 0, 0, 2, 0, 12, 0, 1, 0, 50, 0, 184, 1, 0, 0, 0, 0, 0, 0, 222, 1, 0, 0, 2, 0, 13, 0, 1, 0, 54, 0, 184, 1, 0, 0, 0, 0, 0, 0,
            233, 1, 0, 0, 2, 0, 10, 0, 1, 0, 42, 0, 184, 1, 0, 0, 0, 0, 0, 0, 242, 1, 0, 0, 2, 0, 9, 0, 1, 0, 38, 0, 184, 1, 0, 0, 0, 0, 0, 0,
            253, 1, 0, 0, 2, 0, 6, 0, 1, 0, 26, 0, 184, 1, 0, 0, 0, 0, 0, 0, 6, 2, 0, 0, 2, 0, 7, 0, 1, 0, 30, 0, 184, 1, 0, 0, 0, 0, 0, 0,
            16, 2, 0, 0, 2, 0, 8, 0, 1, 0, 34, 0, 184, 1, 0, 0, 0, 0, 0, 0, 24, 2, 0, 0, 3, 0, 0, 0, 1, 0, 2, 0, 32, 2, 0, 0, 0, 0, 0, 0,
            48, 2, 0, 0, 2, 0, 2, 0, 1, 0, 10, 0, 184, 1, 0, 0, 0, 0, 0, 0, 54, 2, 0, 0, 2, 0, 3, 0, 1, 0, 14, 0, 184, 1, 0, 0, 0, 0, 0, 0,
            66, 2, 0, 0, 2, 0, 17, 0, 1, 0, 70, 0, 184, 1, 0, 0, 0, 0, 0, 0, 83, 2, 0, 0, 2, 0, 16, 0, 1, 0, 66, 0, 184, 1, 0, 0, 0, 0, 0, 0,
            101, 2, 0, 0, 2, 0, 14, 0, 1, 0, 58, 0, 184, 1, 0, 0, 0, 0, 0, 0, 115, 2, 0, 0, 2, 0, 15, 0, 1, 0, 62, 0, 184, 1, 0, 0, 0, 0, 0, 0,
            130, 2, 0, 0, 2, 0, 5, 0, 1, 0, 22, 0, 184, 1, 0, 0, 0, 0, 0, 0, 142, 2, 0, 0, 2, 0, 4, 0, 1, 0, 18, 0, 184, 1, 0, 0, 0, 0, 0, 0,
            153, 2, 0, 0, 2, 0, 0, 0, 1, 0, 2, 0, 184, 1, 0, 0, 0, 0, 0, 0, 159, 2, 0, 0, 2, 0, 1, 0, 1, 0, 6, 0, 184, 1, 0, 0, 0, 0, 0, 0,
            97, 115, 112, 101, 99, 116, 82, 97, 116, 105, 111, 0, 0, 0, 3, 0, 1, 0, 1, 0, 1, 0, 0, 0, 0, 0, 0, 0, 99, 117, 114, 118, 101, 66, 111, 116, 116, 111, 109, 0,
            99, 117, 114, 118, 101, 76, 101, 102, 116, 0, 99, 117, 114, 118, 101, 82, 105, 103, 104, 116, 0, 99, 117, 114, 118, 101, 84, 111, 112, 0, 101, 100, 103, 101, 66, 111, 116, 116, 111, 109,
            0, 101, 100, 103, 101, 76, 101, 102, 116, 0, 101, 100, 103, 101, 82, 105, 103, 104, 116, 0, 101, 100, 103, 101, 84, 111, 112, 0, 105, 110, 112, 117, 116, 0, 171, 171, 4, 0, 12, 0,
            1, 0, 1, 0, 1, 0, 0, 0, 0, 0, 0, 0, 112, 105, 110, 99, 104, 0, 112, 105, 110, 99, 104, 82, 97, 100, 105, 117, 115, 0, 114, 97, 100, 105, 117, 115, 66, 111, 116, 116,
            111, 109, 76, 101, 102, 116, 0, 114, 97, 100, 105, 117, 115, 66, 111, 116, 116, 111, 109, 82, 105, 103, 104, 116, 0, 114, 97, 100, 105, 117, 115, 84, 111, 112, 76, 101, 102, 116, 0, 114,
            97, 100, 105, 117, 115, 84, 111, 112, 82, 105, 103, 104, 116, 0, 115, 99, 97, 108, 101, 72, 101, 105, 103, 104, 116, 0, 115, 99, 97, 108, 101, 87, 105, 100, 116, 104, 0, 115, 107, 101,
            119, 88, 0, 115, 107, 101, 119, 89, 0, 112, 115, 95, 51, 95, 48, 0, 77, 105, 99, 114, 111, 115, 111, 102, 116, 32, 40, 82, 41, 32, 72, 76, 83, 76, 32, 83, 104, 97, 100, 101,
            114, 32, 67, 111, 109, 112, 105, 108, 101, 114, 32, 49, 48, 46, 49, 0, 81, 0, 0, 5, 19, 0, 15, 160, 10, 215, 35, 60, 0, 0, 0, 191, 0, 0, 128, 63, 10, 215, 35, 188,
            81, 0, 0, 5, 20, 0, 15, 160, 10, 215, 163, 59, 0, 0, 0, 0, 205, 204, 76, 61, 0, 0, 128, 62, 81, 0, 0, 5, 21, 0, 15, 160, 0, 0, 128, 64, 0, 0, 128, 63,
            23, 183, 209, 56, 0, 64, 28, 70, 81, 0, 0, 5, 22, 0, 15, 160, 172, 197, 39, 183, 0, 80, 195, 71, 0, 0, 0, 0, 0, 0, 0, 0, 31, 0, 0, 2, 5, 0, 0, 128,
            0, 0, 3, 144, 31, 0, 0, 2, 0, 0, 0, 144, 0, 8, 15, 160, 1, 0, 0, 2, 0, 0, 15, 128, 19, 0, 228, 160, 2, 0, 0, 3, 0, 0, 8, 128, 0, 0, 255, 128,
            3, 0, 0, 160, 5, 0, 0, 3, 0, 0, 2, 128, 0, 0, 85, 129, 3, 0, 0, 160, 88, 0, 0, 4, 0, 0, 2, 128, 0, 0, 255, 128, 0, 0, 85, 128, 20, 0, 0, 160,
            11, 0, 0, 3, 1, 0, 1, 128, 18, 0, 0, 160, 0, 0, 0, 128, 4, 0, 0, 4, 0, 0, 1, 128, 1, 0, 0, 128, 1, 0, 0, 128, 19, 0, 170, 160, 7, 0, 0, 2,
            0, 0, 1, 128, 0, 0, 0, 128, 6, 0, 0, 2, 0, 0, 1, 128, 0, 0, 0, 128, 5, 0, 0, 3, 0, 0, 1, 128, 0, 0, 0, 128, 0, 0, 85, 128, 6, 0, 0, 2,
            0, 0, 1, 128, 0, 0, 0, 128, 1, 0, 0, 2, 1, 0, 2, 128, 19, 0, 170, 160, 2, 0, 0, 3, 0, 0, 10, 128, 19, 0, 85, 160, 0, 0, 36, 144, 5, 0, 0, 3,
            1, 0, 12, 128, 1, 0, 68, 128, 0, 0, 116, 128, 90, 0, 0, 4, 1, 0, 4, 128, 1, 0, 238, 128, 1, 0, 238, 128, 20, 0, 85, 160, 7, 0, 0, 2, 1, 0, 4, 128,
            1, 0, 170, 128, 6, 0, 0, 2, 1, 0, 4, 128, 1, 0, 170, 128, 4, 0, 0, 4, 0, 0, 17, 128, 1, 0, 170, 128, 0, 0, 0, 129, 19, 0, 170, 160, 5, 0, 0, 3,
            0, 0, 1, 128, 0, 0, 0, 128, 0, 0, 0, 128, 4, 0, 0, 4, 0, 0, 1, 128, 0, 0, 0, 128, 2, 0, 0, 160, 0, 0, 170, 128, 11, 0, 0, 3, 1, 0, 4, 128,
            20, 0, 170, 160, 0, 0, 0, 128, 18, 0, 0, 4, 2, 0, 19, 128, 1, 0, 170, 128, 0, 0, 225, 144, 19, 0, 85, 161, 5, 0, 0, 3, 0, 0, 1, 128, 2, 0, 0, 128,
            11, 0, 0, 160, 5, 0, 0, 3, 1, 0, 8, 128, 2, 0, 85, 128, 13, 0, 0, 160, 4, 0, 0, 4, 2, 0, 19, 128, 0, 0, 237, 128, 1, 0, 170, 129, 19, 0, 85, 161,
            5, 0, 0, 3, 0, 0, 10, 128, 0, 0, 228, 128, 1, 0, 170, 128, 4, 0, 0, 4, 0, 0, 1, 128, 10, 0, 0, 160, 2, 0, 0, 128, 0, 0, 0, 129, 4, 0, 0, 4,
            1, 0, 4, 128, 12, 0, 0, 160, 2, 0, 85, 128, 1, 0, 255, 129, 5, 0, 0, 3, 2, 0, 3, 128, 0, 0, 231, 128, 0, 0, 231, 128, 4, 0, 0, 4, 2, 0, 3, 128,
            2, 0, 228, 128, 21, 0, 0, 161, 21, 0, 85, 160, 5, 0, 0, 3, 2, 0, 3, 128, 2, 0, 228, 128, 20, 0, 255, 160, 4, 0, 0, 4, 0, 0, 1, 128, 2, 0, 0, 128,
            0, 0, 0, 128, 0, 0, 85, 128, 4, 0, 0, 4, 0, 0, 2, 128, 2, 0, 85, 128, 1, 0, 170, 128, 0, 0, 255, 128, 4, 0, 0, 4, 2, 0, 1, 128, 0, 0, 0, 160,
            0, 0, 0, 129, 0, 0, 85, 128, 4, 0, 0, 4, 2, 0, 2, 128, 1, 0, 0, 160, 0, 0, 85, 129, 0, 0, 0, 128, 1, 0, 0, 2, 0, 0, 1, 128, 0, 0, 0, 160,
            4, 0, 0, 4, 0, 0, 1, 128, 0, 0, 0, 128, 1, 0, 0, 161, 0, 0, 170, 128, 2, 0, 0, 3, 0, 0, 2, 128, 0, 0, 0, 140, 21, 0, 170, 160, 6, 0, 0, 2,
            0, 0, 1, 128, 0, 0, 0, 128, 88, 0, 0, 4, 0, 0, 1, 128, 0, 0, 85, 128, 21, 0, 255, 160, 0, 0, 0, 128, 4, 0, 0, 4, 0, 0, 22, 128, 2, 0, 196, 128,
            0, 0, 0, 128, 19, 0, 85, 161, 5, 0, 0, 3, 0, 0, 9, 128, 0, 0, 0, 128, 2, 0, 100, 128, 1, 0, 0, 2, 2, 0, 1, 128, 8, 0, 0, 160, 2, 0, 0, 3,
            1, 0, 4, 128, 2, 0, 0, 129, 9, 0, 0, 160, 4, 0, 0, 4, 2, 0, 1, 128, 0, 0, 85, 128, 1, 0, 170, 128, 8, 0, 0, 160, 1, 0, 0, 2, 3, 0, 1, 128,
            6, 0, 0, 160, 2, 0, 0, 3, 0, 0, 2, 128, 3, 0, 0, 129, 7, 0, 0, 160, 4, 0, 0, 4, 2, 0, 2, 128, 0, 0, 170, 128, 0, 0, 85, 128, 6, 0, 0, 160,
            11, 0, 0, 3, 0, 0, 6, 128, 2, 0, 208, 128, 19, 0, 0, 160, 6, 0, 0, 2, 2, 0, 1, 128, 0, 0, 85, 128, 6, 0, 0, 2, 2, 0, 2, 128, 0, 0, 170, 128,
            5, 0, 0, 3, 0, 0, 3, 128, 0, 0, 236, 128, 2, 0, 228, 128, 1, 0, 0, 2, 2, 0, 1, 128, 4, 0, 0, 160, 1, 0, 0, 2, 2, 0, 2, 128, 5, 0, 0, 160,
            11, 0, 0, 3, 0, 0, 12, 128, 2, 0, 68, 128, 19, 0, 0, 160, 6, 0, 0, 2, 2, 0, 1, 128, 0, 0, 170, 128, 6, 0, 0, 2, 2, 0, 2, 128, 0, 0, 255, 128,
            5, 0, 0, 3, 0, 0, 12, 128, 0, 0, 68, 128, 2, 0, 68, 128, 4, 0, 0, 4, 0, 0, 3, 128, 0, 0, 228, 128, 2, 0, 228, 128, 19, 0, 85, 161, 66, 0, 0, 3,
            2, 0, 15, 128, 0, 0, 228, 128, 0, 8, 228, 160, 1, 0, 0, 2, 0, 0, 1, 128, 17, 0, 0, 160, 88, 0, 0, 4, 0, 0, 1, 128, 0, 0, 255, 128, 0, 0, 0, 128,
            14, 0, 0, 160, 1, 0, 0, 2, 3, 0, 1, 128, 16, 0, 0, 160, 88, 0, 0, 4, 0, 0, 2, 128, 0, 0, 255, 128, 3, 0, 0, 128, 15, 0, 0, 160, 88, 0, 0, 4,
            0, 0, 1, 128, 0, 0, 170, 128, 0, 0, 85, 128, 0, 0, 0, 128, 5, 0, 0, 3, 0, 0, 6, 128, 1, 0, 208, 128, 0, 0, 248, 128, 11, 0, 0, 3, 1, 0, 2, 128,
            0, 0, 0, 128, 20, 0, 85, 160, 11, 0, 0, 3, 0, 0, 1, 128, 19, 0, 85, 160, 1, 0, 85, 129, 1, 0, 0, 2, 0, 0, 24, 128, 1, 0, 0, 128, 6, 0, 0, 2,
            3, 0, 2, 128, 0, 0, 255, 128, 5, 0, 0, 3, 3, 0, 1, 128, 1, 0, 0, 128, 3, 0, 85, 128, 4, 0, 0, 4, 1, 0, 3, 128, 3, 0, 228, 128, 19, 0, 85, 161,
            0, 0, 0, 128, 5, 0, 0, 3, 0, 0, 6, 128, 0, 0, 228, 128, 3, 0, 85, 128, 2, 0, 0, 3, 0, 0, 6, 128, 1, 0, 208, 129, 0, 0, 228, 139, 11, 0, 0, 3,
            1, 0, 3, 128, 0, 0, 233, 128, 20, 0, 85, 160, 11, 0, 0, 3, 1, 0, 4, 128, 0, 0, 85, 128, 0, 0, 170, 128, 10, 0, 0, 3, 0, 0, 2, 128, 1, 0, 170, 128,
            20, 0, 85, 160, 90, 0, 0, 4, 0, 0, 4, 128, 1, 0, 228, 128, 1, 0, 228, 128, 20, 0, 85, 160, 7, 0, 0, 2, 0, 0, 4, 128, 0, 0, 170, 128, 6, 0, 0, 2,
            0, 0, 4, 128, 0, 0, 170, 128, 2, 0, 0, 3, 0, 0, 2, 128, 0, 0, 85, 128, 0, 0, 170, 128, 2, 0, 0, 3, 0, 0, 1, 128, 0, 0, 0, 128, 0, 0, 85, 128,
            91, 0, 0, 2, 0, 0, 2, 128, 0, 0, 0, 128, 92, 0, 0, 2, 0, 0, 4, 128, 0, 0, 0, 128, 2, 0, 0, 3, 0, 0, 2, 128, 0, 0, 170, 139, 0, 0, 85, 139,
            2, 0, 0, 3, 0, 0, 4, 128, 0, 0, 85, 128, 22, 0, 0, 160, 6, 0, 0, 2, 0, 0, 2, 128, 0, 0, 85, 128, 88, 0, 0, 4, 0, 0, 2, 128, 0, 0, 170, 128,
            0, 0, 85, 128, 22, 0, 85, 160, 4, 0, 0, 4, 0, 0, 17, 128, 0, 0, 0, 128, 0, 0, 85, 129, 19, 0, 85, 161, 5, 0, 0, 3, 0, 8, 15, 128, 0, 0, 0, 128,
            2, 0, 228, 128, 255, 255, 0, 0
        };

        static DeformEffect()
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
        public DeformEffect()
        {
            PixelShader = pixelShader;
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(SkewXProperty);
            UpdateShaderValue(SkewYProperty);
            UpdateShaderValue(PinchProperty);
            UpdateShaderValue(PinchRadiusProperty);
            UpdateShaderValue(ScaleWidthProperty);
            UpdateShaderValue(ScaleHeightProperty);
            UpdateShaderValue(EdgeLeftProperty);
            UpdateShaderValue(EdgeRightProperty);
            UpdateShaderValue(EdgeTopProperty);
            UpdateShaderValue(EdgeBottomProperty);
            UpdateShaderValue(CurveTopProperty);
            UpdateShaderValue(CurveBottomProperty);
            UpdateShaderValue(CurveLeftProperty);
            UpdateShaderValue(CurveRightProperty);
            UpdateShaderValue(RadiusTopLeftProperty);
            UpdateShaderValue(RadiusTopRightProperty);
            UpdateShaderValue(RadiusBottomRightProperty);
            UpdateShaderValue(RadiusBottomLeftProperty);
            UpdateShaderValue(AspectRatioProperty);
        }

        protected override Freezable CreateInstanceCore() => new DeformEffect();

        public double SkewX
        {
            get => (double)GetValue(SkewXProperty);
            set => SetValue(SkewXProperty, value);
        }

        public double SkewY
        {
            get => (double)GetValue(SkewYProperty);
            set => SetValue(SkewYProperty, value);
        }

        public double Pinch
        {
            get => (double)GetValue(PinchProperty);
            set => SetValue(PinchProperty, value);
        }

        public double PinchRadius
        {
            get => (double)GetValue(PinchRadiusProperty);
            set => SetValue(PinchRadiusProperty, value);
        }

        public double ScaleWidth
        {
            get => (double)GetValue(ScaleWidthProperty);
            set => SetValue(ScaleWidthProperty, value);
        }

        public double ScaleHeight
        {
            get => (double)GetValue(ScaleHeightProperty);
            set => SetValue(ScaleHeightProperty, value);
        }

        public double EdgeLeft
        {
            get => (double)GetValue(EdgeLeftProperty);
            set => SetValue(EdgeLeftProperty, value);
        }

        public double EdgeRight
        {
            get => (double)GetValue(EdgeRightProperty);
            set => SetValue(EdgeRightProperty, value);
        }

        public double EdgeTop
        {
            get => (double)GetValue(EdgeTopProperty);
            set => SetValue(EdgeTopProperty, value);
        }

        public double EdgeBottom
        {
            get => (double)GetValue(EdgeBottomProperty);
            set => SetValue(EdgeBottomProperty, value);
        }

        public double CurveTop
        {
            get => (double)GetValue(CurveTopProperty);
            set => SetValue(CurveTopProperty, value);
        }

        public double CurveBottom
        {
            get => (double)GetValue(CurveBottomProperty);
            set => SetValue(CurveBottomProperty, value);
        }

        public double CurveLeft
        {
            get => (double)GetValue(CurveLeftProperty);
            set => SetValue(CurveLeftProperty, value);
        }

        public double CurveRight
        {
            get => (double)GetValue(CurveRightProperty);
            set => SetValue(CurveRightProperty, value);
        }

        public double RadiusTopLeft
        {
            get => (double)GetValue(RadiusTopLeftProperty);
            set => SetValue(RadiusTopLeftProperty, value);
        }

        public double RadiusTopRight
        {
            get => (double)GetValue(RadiusTopRightProperty);
            set => SetValue(RadiusTopRightProperty, value);
        }

        public double RadiusBottomRight
        {
            get => (double)GetValue(RadiusBottomRightProperty);
            set => SetValue(RadiusBottomRightProperty, value);
        }

        public double RadiusBottomLeft
        {
            get => (double)GetValue(RadiusBottomLeftProperty);
            set => SetValue(RadiusBottomLeftProperty, value);
        }

        public double AspectRatio
        {
            get => (double)GetValue(AspectRatioProperty);
            set => SetValue(AspectRatioProperty, value);
        }
    }
}
