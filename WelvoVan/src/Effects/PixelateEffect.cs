using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace WelvoVan.Effects
{
    /// <summary>
    /// Turns its input into blocks of one colour; PixelWidth and PixelHeight are the block size as a
    /// fraction of the input's width and height. The shader is PixelateEffect.hlsl beside this file.
    /// </summary>
    public class PixelateEffect : ShaderEffect
    {
        private static readonly PixelShader pixelShader;

        /// <summary>
        /// Sampler register 0 carries the element's rendered image into the shader.
        /// </summary>
        public static readonly DependencyProperty InputProperty = ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(PixelateEffect), 0);
        /// <summary>
        /// Each property goes to the float register named by its callback index, the register the
        /// shader declares for it; the two must change together.
        /// </summary>
        public static readonly DependencyProperty PixelWidthProperty = DependencyProperty.Register(nameof(PixelWidth), typeof(double), typeof(PixelateEffect), new UIPropertyMetadata(0.01, PixelShaderConstantCallback(0)));
        public static readonly DependencyProperty PixelHeightProperty = DependencyProperty.Register(nameof(PixelHeight), typeof(double), typeof(PixelateEffect), new UIPropertyMetadata(0.01, PixelShaderConstantCallback(1)));

        /// <summary>
        /// ps_2_0 bytecode of PixelateEffect.hlsl, written by tools/shaders/compile.sh; do not edit by hand.
        /// </summary>
        private static readonly byte[] shaderBytes =
        {
            0, 2, 255, 255, 254, 255, 51, 0, 67, 84, 65, 66, 28, 0, 0, 0, 158, 0, 0, 0, 0, 2, 255, 255, 3, 0, 0, 0, 28, 0, 0, 0, 0, 129, 0, 0, 151, 0, 0, 0,
            88, 0, 0, 0, 3, 0, 0, 0, 1, 0, 2, 0, 96, 0, 0, 0, 0, 0, 0, 0, 112, 0, 0, 0, 2, 0, 1, 0, 1, 0, 6, 0, 124, 0, 0, 0, 0, 0, 0, 0,
            140, 0, 0, 0, 2, 0, 0, 0, 1, 0, 2, 0, 124, 0, 0, 0, 0, 0, 0, 0, 105, 110, 112, 117, 116, 0, 171, 171, 4, 0, 12, 0, 1, 0, 1, 0, 1, 0, 0, 0,
            0, 0, 0, 0, 112, 105, 120, 101, 108, 72, 101, 105, 103, 104, 116, 0, 0, 0, 3, 0, 1, 0, 1, 0, 1, 0, 0, 0, 0, 0, 0, 0, 112, 105, 120, 101, 108, 87, 105, 100,
            116, 104, 0, 112, 115, 95, 50, 95, 48, 0, 77, 105, 99, 114, 111, 115, 111, 102, 116, 32, 40, 82, 41, 32, 72, 76, 83, 76, 32, 83, 104, 97, 100, 101, 114, 32, 67, 111, 109, 112,
            105, 108, 101, 114, 32, 49, 48, 46, 49, 0, 171, 171, 81, 0, 0, 5, 2, 0, 15, 160, 23, 183, 209, 56, 0, 0, 0, 63, 0, 0, 128, 63, 0, 0, 0, 0, 31, 0, 0, 2,
            0, 0, 0, 128, 0, 0, 3, 176, 31, 0, 0, 2, 0, 0, 0, 144, 0, 8, 15, 160, 1, 0, 0, 2, 0, 0, 8, 128, 2, 0, 0, 160, 11, 0, 0, 3, 1, 0, 1, 128,
            0, 0, 0, 160, 0, 0, 255, 128, 6, 0, 0, 2, 0, 0, 1, 128, 1, 0, 0, 128, 11, 0, 0, 3, 1, 0, 2, 128, 1, 0, 0, 160, 0, 0, 255, 128, 6, 0, 0, 2,
            0, 0, 2, 128, 1, 0, 85, 128, 5, 0, 0, 3, 0, 0, 3, 128, 0, 0, 228, 128, 0, 0, 228, 176, 19, 0, 0, 2, 0, 0, 12, 128, 0, 0, 27, 128, 2, 0, 0, 3,
            0, 0, 3, 128, 0, 0, 27, 129, 0, 0, 228, 128, 2, 0, 0, 3, 0, 0, 3, 128, 0, 0, 228, 128, 2, 0, 85, 160, 5, 0, 0, 3, 0, 0, 3, 128, 1, 0, 228, 128,
            0, 0, 228, 128, 10, 0, 0, 3, 1, 0, 3, 128, 0, 0, 228, 128, 2, 0, 170, 160, 66, 0, 0, 3, 0, 0, 15, 128, 1, 0, 228, 128, 0, 8, 228, 160, 1, 0, 0, 2,
            0, 8, 15, 128, 0, 0, 228, 128, 255, 255, 0, 0
        };

        static PixelateEffect()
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
        public PixelateEffect()
        {
            PixelShader = pixelShader;
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(PixelWidthProperty);
            UpdateShaderValue(PixelHeightProperty);
        }

        protected override Freezable CreateInstanceCore() => new PixelateEffect();

        public double PixelWidth
        {
            get => (double)GetValue(PixelWidthProperty);
            set => SetValue(PixelWidthProperty, value);
        }

        public double PixelHeight
        {
            get => (double)GetValue(PixelHeightProperty);
            set => SetValue(PixelHeightProperty, value);
        }
    }
}
