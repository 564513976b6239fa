using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace WelvoVan.Effects
{
    /// <summary>
    /// Unsharp mask: Amount (0..2) of the difference to a blur whose taps lie Radius pixels away; Width
    /// and Height are the input's size in pixels. The shader is SharpenEffect.hlsl beside this file.
    /// </summary>
    public class SharpenEffect : ShaderEffect
    {
        private static readonly PixelShader pixelShader;

        /// <summary>
        /// Sampler register 0 carries the element's rendered image into the shader.
        /// </summary>
        public static readonly DependencyProperty InputProperty = ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(SharpenEffect), 0);
        /// <summary>
        /// Each property goes to the float register named by its callback index, the register the
        /// shader declares for it; the two must change together.
        /// </summary>
        public static readonly DependencyProperty AmountProperty = DependencyProperty.Register(nameof(Amount), typeof(double), typeof(SharpenEffect), new UIPropertyMetadata(0.5, PixelShaderConstantCallback(0)));
        public static readonly DependencyProperty RadiusProperty = DependencyProperty.Register(nameof(Radius), typeof(double), typeof(SharpenEffect), new UIPropertyMetadata(3.0, PixelShaderConstantCallback(1)));
        public static readonly DependencyProperty WidthProperty = DependencyProperty.Register(nameof(Width), typeof(double), typeof(SharpenEffect), new UIPropertyMetadata(1920.0, PixelShaderConstantCallback(2)));
        public static readonly DependencyProperty HeightProperty = DependencyProperty.Register(nameof(Height), typeof(double), typeof(SharpenEffect), new UIPropertyMetadata(1080.0, PixelShaderConstantCallback(3)));

        /// <summary>
        /// ps_2_0 bytecode of SharpenEffect.hlsl, written by tools/shaders/compile.sh; do not edit by hand.
        /// </summary>
        private static readonly byte[] shaderBytes =
        {
            0, 2, 255, 255, 254, 255, 62, 0, 67, 84, 65, 66, 28, 0, 0, 0, 204, 0, 0, 0, 0, 2, 255, 255, 5, 0, 0, 0, 28, 0, 0, 0, 0, 129, 0, 0, 197, 0, 0, 0,
            128, 0, 0, 0, 2, 0, 0, 0, 1, 0, 2, 0, 136, 0, 0, 0, 0, 0, 0, 0, 152, 0, 0, 0, 2, 0, 3, 0, 1, 0, 14, 0, 136, 0, 0, 0, 0, 0, 0, 0,
            159, 0, 0, 0, 3, 0, 0, 0, 1, 0, 2, 0, 168, 0, 0, 0, 0, 0, 0, 0, 184, 0, 0, 0, 2, 0, 1, 0, 1, 0, 6, 0, 136, 0, 0, 0, 0, 0, 0, 0,
            191, 0, 0, 0, 2, 0, 2, 0, 1, 0, 10, 0, 136, 0, 0, 0, 0, 0, 0, 0, 97, 109, 111, 117, 110, 116, 0, 171, 0, 0, 3, 0, 1, 0, 1, 0, 1, 0, 0, 0,
            0, 0, 0, 0, 104, 101, 105, 103, 104, 116, 0, 105, 110, 112, 117, 116, 0, 171, 171, 171, 4, 0, 12, 0, 1, 0, 1, 0, 1, 0, 0, 0, 0, 0, 0, 0, 114, 97, 100, 105,
            117, 115, 0, 119, 105, 100, 116, 104, 0, 112, 115, 95, 50, 95, 48, 0, 77, 105, 99, 114, 111, 115, 111, 102, 116, 32, 40, 82, 41, 32, 72, 76, 83, 76, 32, 83, 104, 97, 100, 101,
            114, 32, 67, 111, 109, 112, 105, 108, 101, 114, 32, 49, 48, 46, 49, 0, 81, 0, 0, 5, 4, 0, 15, 160, 0, 0, 128, 64, 0, 0, 128, 61, 0, 0, 0, 0, 0, 0, 0, 0,
            81, 0, 0, 5, 5, 0, 15, 160, 0, 0, 128, 63, 0, 0, 0, 0, 0, 0, 128, 191, 0, 0, 128, 63, 31, 0, 0, 2, 0, 0, 0, 128, 0, 0, 3, 176, 31, 0, 0, 2,
            0, 0, 0, 144, 0, 8, 15, 160, 1, 0, 0, 2, 0, 0, 8, 128, 5, 0, 0, 160, 11, 0, 0, 3, 1, 0, 8, 128, 2, 0, 0, 160, 0, 0, 255, 128, 6, 0, 0, 2,
            0, 0, 1, 128, 1, 0, 255, 128, 11, 0, 0, 3, 1, 0, 1, 128, 3, 0, 0, 160, 0, 0, 255, 128, 6, 0, 0, 2, 0, 0, 2, 128, 1, 0, 0, 128, 4, 0, 0, 4,
            1, 0, 3, 128, 1, 0, 0, 160, 0, 0, 228, 128, 0, 0, 228, 176, 4, 0, 0, 4, 2, 0, 3, 128, 1, 0, 0, 160, 0, 0, 228, 129, 0, 0, 228, 176, 5, 0, 0, 3,
            3, 0, 3, 128, 0, 0, 228, 128, 1, 0, 0, 160, 4, 0, 0, 4, 4, 0, 3, 128, 3, 0, 228, 128, 5, 0, 27, 160, 0, 0, 228, 176, 4, 0, 0, 4, 3, 0, 3, 128,
            3, 0, 228, 128, 5, 0, 210, 160, 0, 0, 228, 176, 1, 0, 0, 2, 3, 0, 4, 128, 5, 0, 85, 160, 4, 0, 0, 4, 5, 0, 1, 128, 1, 0, 0, 160, 0, 0, 0, 128,
            0, 0, 0, 176, 2, 0, 0, 3, 5, 0, 2, 128, 3, 0, 170, 128, 0, 0, 85, 176, 4, 0, 0, 4, 6, 0, 1, 128, 1, 0, 0, 160, 0, 0, 0, 129, 0, 0, 0, 176,
            2, 0, 0, 3, 6, 0, 2, 128, 3, 0, 170, 129, 0, 0, 85, 176, 2, 0, 0, 3, 7, 0, 1, 128, 3, 0, 170, 128, 0, 0, 0, 176, 4, 0, 0, 4, 7, 0, 2, 128,
            1, 0, 0, 160, 0, 0, 85, 128, 0, 0, 85, 176, 2, 0, 0, 3, 8, 0, 1, 128, 3, 0, 170, 129, 0, 0, 0, 176, 4, 0, 0, 4, 8, 0, 2, 128, 1, 0, 0, 160,
            0, 0, 85, 129, 0, 0, 85, 176, 66, 0, 0, 3, 0, 0, 15, 128, 1, 0, 228, 128, 0, 8, 228, 160, 66, 0, 0, 3, 1, 0, 15, 128, 2, 0, 228, 128, 0, 8, 228, 160,
            66, 0, 0, 3, 2, 0, 15, 128, 4, 0, 228, 128, 0, 8, 228, 160, 66, 0, 0, 3, 3, 0, 15, 128, 3, 0, 228, 128, 0, 8, 228, 160, 66, 0, 0, 3, 4, 0, 15, 128,
            5, 0, 228, 128, 0, 8, 228, 160, 66, 0, 0, 3, 5, 0, 15, 128, 6, 0, 228, 128, 0, 8, 228, 160, 66, 0, 0, 3, 6, 0, 15, 128, 8, 0, 228, 128, 0, 8, 228, 160,
            66, 0, 0, 3, 7, 0, 15, 128, 7, 0, 228, 128, 0, 8, 228, 160, 66, 0, 0, 3, 8, 0, 15, 128, 0, 0, 228, 176, 0, 8, 228, 160, 2, 0, 0, 3, 0, 0, 7, 128,
            0, 0, 228, 128, 1, 0, 228, 128, 2, 0, 0, 3, 0, 0, 7, 128, 2, 0, 228, 128, 0, 0, 228, 128, 2, 0, 0, 3, 0, 0, 7, 128, 3, 0, 228, 128, 0, 0, 228, 128,
            2, 0, 0, 3, 1, 0, 7, 128, 4, 0, 228, 128, 5, 0, 228, 128, 2, 0, 0, 3, 1, 0, 7, 128, 7, 0, 228, 128, 1, 0, 228, 128, 2, 0, 0, 3, 1, 0, 7, 128,
            6, 0, 228, 128, 1, 0, 228, 128, 2, 0, 0, 3, 1, 0, 7, 128, 1, 0, 228, 128, 1, 0, 228, 128, 4, 0, 0, 4, 1, 0, 7, 128, 8, 0, 228, 128, 4, 0, 0, 160,
            1, 0, 228, 128, 2, 0, 0, 3, 0, 0, 7, 128, 0, 0, 228, 128, 1, 0, 228, 128, 4, 0, 0, 4, 0, 0, 7, 128, 0, 0, 228, 128, 4, 0, 85, 161, 8, 0, 228, 128,
            4, 0, 0, 4, 0, 0, 7, 128, 0, 0, 228, 128, 0, 0, 0, 160, 8, 0, 228, 128, 11, 0, 0, 3, 1, 0, 7, 128, 0, 0, 228, 128, 5, 0, 85, 160, 10, 0, 0, 3,
            0, 0, 7, 128, 8, 0, 255, 128, 1, 0, 228, 128, 1, 0, 0, 2, 0, 0, 8, 128, 8, 0, 255, 128, 1, 0, 0, 2, 0, 8, 15, 128, 0, 0, 228, 128, 255, 255, 0, 0
        };

        static SharpenEffect()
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
        public SharpenEffect()
        {
            PixelShader = pixelShader;
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(AmountProperty);
            UpdateShaderValue(RadiusProperty);
            UpdateShaderValue(WidthProperty);
            UpdateShaderValue(HeightProperty);
        }

        protected override Freezable CreateInstanceCore() => new SharpenEffect();

        public double Amount
        {
            get => (double)GetValue(AmountProperty);
            set => SetValue(AmountProperty, value);
        }

        public double Radius
        {
            get => (double)GetValue(RadiusProperty);
            set => SetValue(RadiusProperty, value);
        }

        public double Width
        {
            get => (double)GetValue(WidthProperty);
            set => SetValue(WidthProperty, value);
        }

        public double Height
        {
            get => (double)GetValue(HeightProperty);
            set => SetValue(HeightProperty, value);
        }
    }
}
