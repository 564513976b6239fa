using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace WelvoVan.Effects
{
    /// <summary>
    /// Radial lens distortion around the centre: Distortion (-1..1) bows the image outward (barrel,
    /// positive) or inward (pincushion, negative); Scale zooms (above 1 in). The shader is
    /// LensDistortionEffect.hlsl beside this file.
    /// </summary>
    public class LensDistortionEffect : ShaderEffect
    {
        private static readonly PixelShader pixelShader;

        /// <summary>
        /// Sampler register 0 carries the element's rendered image into the shader.
        /// </summary>
        public static readonly DependencyProperty InputProperty = ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(LensDistortionEffect), 0);
        /// <summary>
        /// Each property goes to the float register named by its callback index, the register the
        /// shader declares for it; the two must change together.
        /// </summary>
        public static readonly DependencyProperty DistortionProperty = DependencyProperty.Register(nameof(Distortion), typeof(double), typeof(LensDistortionEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(0)));
        public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register(nameof(Scale), typeof(double), typeof(LensDistortionEffect), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(1)));

        /// <summary>
        /// ps_2_0 bytecode of LensDistortionEffect.hlsl, written by tools/shaders/compile.sh; do not edit by hand.
        /// </summary>
        private static readonly byte[] shaderBytes =
        {
            0, 2, 255, 255, 254, 255, 50, 0, 67, 84, 65, 66, 28, 0, 0, 0, 153, 0, 0, 0, 0, 2, 255, 255, 3, 0, 0, 0, 28, 0, 0, 0, 0, 129, 0, 0, 146, 0, 0, 0,
            88, 0, 0, 0, 2, 0, 0, 0, 1, 0, 2, 0, 100, 0, 0, 0, 0, 0, 0, 0, 116, 0, 0, 0, 3, 0, 0, 0, 1, 0, 2, 0, 124, 0, 0, 0, 0, 0, 0, 0,
            140, 0, 0, 0, 2, 0, 1, 0, 1, 0, 6, 0, 100, 0, 0, 0, 0, 0, 0, 0, 100, 105, 115, 116, 111, 114, 116, 105, 111, 110, 0, 171, 0, 0, 3, 0, 1, 0, 1, 0,
            1, 0, 0, 0, 0, 0, 0, 0, 105, 110, 112, 117, 116, 0, 171, 171, 4, 0, 12, 0, 1, 0, 1, 0, 1, 0, 0, 0, 0, 0, 0, 0, 115, 99, 97, 108, 101, 0, 112, 115,
            95, 50, 95, 48, 0, 77, 105, 99, 114, 111, 115, 111, 102, 116, 32, 40, 82, 41, 32, 72, 76, 83, 76, 32, 83, 104, 97, 100, 101, 114, 32, 67, 111, 109, 112, 105, 108, 101, 114, 32,
            49, 48, 46, 49, 0, 171, 171, 171, 81, 0, 0, 5, 2, 0, 15, 160, 0, 0, 0, 191, 0, 0, 0, 0, 0, 0, 0, 64, 0, 0, 128, 63, 81, 0, 0, 5, 3, 0, 15, 160,
            10, 215, 35, 188, 0, 0, 200, 66, 0, 0, 0, 0, 0, 0, 0, 0, 31, 0, 0, 2, 0, 0, 0, 128, 0, 0, 3, 176, 31, 0, 0, 2, 0, 0, 0, 144, 0, 8, 15, 160,
            2, 0, 0, 3, 0, 0, 3, 128, 0, 0, 228, 176, 2, 0, 0, 160, 90, 0, 0, 4, 0, 0, 4, 128, 0, 0, 228, 128, 0, 0, 228, 128, 2, 0, 85, 160, 5, 0, 0, 3,
            0, 0, 4, 128, 0, 0, 170, 128, 0, 0, 0, 160, 4, 0, 0, 4, 0, 0, 4, 128, 0, 0, 170, 128, 2, 0, 170, 160, 2, 0, 255, 160, 5, 0, 0, 3, 0, 0, 3, 128,
            0, 0, 170, 128, 0, 0, 228, 128, 1, 0, 0, 2, 1, 0, 8, 128, 1, 0, 0, 160, 2, 0, 0, 3, 0, 0, 4, 128, 1, 0, 255, 128, 3, 0, 0, 160, 6, 0, 0, 2,
            0, 0, 8, 128, 1, 0, 0, 160, 88, 0, 0, 4, 0, 0, 4, 128, 0, 0, 170, 128, 0, 0, 255, 128, 3, 0, 85, 160, 4, 0, 0, 4, 0, 0, 3, 128, 0, 0, 228, 128,
            0, 0, 170, 128, 2, 0, 0, 161, 2, 0, 0, 3, 0, 0, 12, 128, 0, 0, 27, 129, 2, 0, 255, 160, 88, 0, 0, 4, 0, 0, 12, 128, 0, 0, 228, 128, 2, 0, 255, 160,
            2, 0, 85, 160, 88, 0, 0, 4, 0, 0, 12, 128, 0, 0, 27, 128, 0, 0, 228, 128, 2, 0, 85, 160, 66, 0, 0, 3, 1, 0, 15, 128, 0, 0, 228, 128, 0, 8, 228, 160,
            5, 0, 0, 3, 1, 0, 15, 128, 0, 0, 255, 128, 1, 0, 228, 128, 5, 0, 0, 3, 0, 0, 15, 128, 0, 0, 170, 128, 1, 0, 228, 128, 1, 0, 0, 2, 0, 8, 15, 128,
            0, 0, 228, 128, 255, 255, 0, 0
        };

        static LensDistortionEffect()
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
        public LensDistortionEffect()
        {
            PixelShader = pixelShader;
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(DistortionProperty);
            UpdateShaderValue(ScaleProperty);
        }

        protected override Freezable CreateInstanceCore() => new LensDistortionEffect();

        public double Distortion
        {
            get => (double)GetValue(DistortionProperty);
            set => SetValue(DistortionProperty, value);
        }

        public double Scale
        {
            get => (double)GetValue(ScaleProperty);
            set => SetValue(ScaleProperty, value);
        }
    }
}
