using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace WelvoVan.Effects
{
    /// <summary>
    /// Shows its input as a card turned in 3D by Pitch, Yaw and Roll (radians), scaled by DepthScale
    /// and seen from FocalDist card heights away; AspectRatio is the input's width over its height. The
    /// shader is Perspective3DEffect.hlsl beside this file.
    /// </summary>
    public class Perspective3DEffect : ShaderEffect
    {
        private static readonly PixelShader pixelShader;

        /// <summary>
        /// Sampler register 0 carries the element's rendered image into the shader.
        /// </summary>
        public static readonly DependencyProperty InputProperty = ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(Perspective3DEffect), 0);
        /// <summary>
        /// Each property goes to the float register named by its callback index, the register the
        /// shader declares for it; the two must change together.
        /// </summary>
        public static readonly DependencyProperty PitchProperty = DependencyProperty.Register(nameof(Pitch), typeof(double), typeof(Perspective3DEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(0)));
        public static readonly DependencyProperty YawProperty = DependencyProperty.Register(nameof(Yaw), typeof(double), typeof(Perspective3DEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(1)));
        public static readonly DependencyProperty RollProperty = DependencyProperty.Register(nameof(Roll), typeof(double), typeof(Perspective3DEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(2)));
        public static readonly DependencyProperty DepthScaleProperty = DependencyProperty.Register(nameof(DepthScale), typeof(double), typeof(Perspective3DEffect), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(3)));
        public static readonly DependencyProperty AspectRatioProperty = DependencyProperty.Register(nameof(AspectRatio), typeof(double), typeof(Perspective3DEffect), new UIPropertyMetadata(16.0 / 9.0, PixelShaderConstantCallback(4)));
        public static readonly DependencyProperty FocalDistProperty = DependencyProperty.Register(nameof(FocalDist), typeof(double), typeof(Perspective3DEffect), new UIPropertyMetadata(2.2, PixelShaderConstantCallback(5)));

        /// <summary>
        /// ps_3_0 bytecode of Perspective3DEffect.hlsl, written by tools/shaders/compile.sh; do not edit by hand.
        /// </summary>
        private static readonly byte[] shaderBytes =
        {
            0, 3, 255, 255, 254, 255, 77, 0, 67, 84, 65, 66, 28, 0, 0, 0, 6, 1, 0, 0, 0, 3, 255, 255, 7, 0, 0, 0, 28, 0, 0, 0, 0, 129, 0, 0, 255, 0, 0, 0,
            168, 0, 0, 0, 2, 0, 4, 0, 1, 0, 18, 0, 180, 0, 0, 0, 0, 0, 0, 0, 196, 0, 0, 0, 2, 0, 3, 0, 1, 0, 14, 0, 180, 0, 0, 0, 0, 0, 0, 0,
            207, 0, 0, 0, 2, 0, 5, 0, 1, 0, 22, 0, 180, 0, 0, 0, 0, 0, 0, 0, 217, 0, 0, 0, 3, 0, 0, 0, 1, 0, 2, 0, 224, 0, 0, 0, 0, 0, 0, 0,
            240, 0, 0, 0, 2, 0, 0, 0, 1, 0, 2, 0, 180, 0, 0, 0, 0, 0, 0, 0, 246, 0, 0, 0, 2, 0, 2, 0, 1, 0, 10, 0, 180, 0, 0, 0, 0, 0, 0, 0,
            251, 0, 0, 0, 2, 0, 1, 0, 1, 0, 6, 0, 180, 0, 0, 0, 0, 0, 0, 0, 97, 115, 112, 101, 99, 116, 82, 97, 116, 105, 111, 0, 0, 0, 3, 0, 1, 0, 1, 0,
            1, 0, 0, 0, 0, 0, 0, 0, 100, 101, 112, 116, 104, 83, 99, 97, 108, 101, 0, 102, 111, 99, 97, 108, 68, 105, 115, 116, 0, 105, 110, 112, 117, 116, 0, 171, 4, 0, 12, 0,
            1, 0, 1, 0, 1, 0, 0, 0, 0, 0, 0, 0, 112, 105, 116, 99, 104, 0, 114, 111, 108, 108, 0, 121, 97, 119, 0, 112, 115, 95, 51, 95, 48, 0, 77, 105, 99, 114, 111, 115,
            111, 102, 116, 32, 40, 82, 41, 32, 72, 76, 83, 76, 32, 83, 104, 97, 100, 101, 114, 32, 67, 111, 109, 112, 105, 108, 101, 114, 32, 49, 48, 46, 49, 0, 171, 171, 81, 0, 0, 5,
            6, 0, 15, 160, 10, 215, 35, 60, 131, 249, 34, 62, 0, 0, 0, 63, 0, 0, 0, 0, 81, 0, 0, 5, 7, 0, 15, 160, 219, 15, 201, 64, 219, 15, 73, 192, 0, 0, 128, 191,
            0, 0, 128, 63, 81, 0, 0, 5, 8, 0, 15, 160, 172, 197, 39, 55, 0, 80, 195, 71, 0, 0, 200, 66, 0, 0, 0, 0, 81, 0, 0, 5, 9, 0, 15, 160, 0, 0, 128, 63,
            0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 31, 0, 0, 2, 5, 0, 0, 128, 0, 0, 3, 144, 31, 0, 0, 2, 0, 0, 0, 144, 0, 8, 15, 160, 1, 0, 0, 2,
            0, 0, 7, 128, 6, 0, 228, 160, 2, 0, 0, 3, 0, 0, 8, 128, 0, 0, 0, 129, 3, 0, 0, 160, 6, 0, 0, 2, 1, 0, 1, 128, 3, 0, 0, 160, 88, 0, 0, 4,
            0, 0, 8, 128, 0, 0, 255, 128, 1, 0, 0, 128, 8, 0, 170, 160, 1, 0, 0, 2, 1, 0, 3, 128, 6, 0, 255, 160, 4, 0, 0, 4, 1, 0, 8, 128, 0, 0, 0, 160,
            0, 0, 85, 128, 0, 0, 170, 128, 19, 0, 0, 2, 1, 0, 8, 128, 1, 0, 255, 128, 4, 0, 0, 4, 1, 0, 8, 128, 1, 0, 255, 128, 7, 0, 0, 160, 7, 0, 85, 160,
            37, 0, 0, 2, 2, 0, 3, 128, 1, 0, 255, 128, 1, 0, 0, 2, 3, 0, 2, 128, 2, 0, 85, 129, 4, 0, 0, 4, 1, 0, 8, 128, 1, 0, 0, 160, 0, 0, 85, 128,
            0, 0, 170, 128, 19, 0, 0, 2, 1, 0, 8, 128, 1, 0, 255, 128, 4, 0, 0, 4, 1, 0, 8, 128, 1, 0, 255, 128, 7, 0, 0, 160, 7, 0, 85, 160, 37, 0, 0, 2,
            4, 0, 3, 128, 1, 0, 255, 128, 5, 0, 0, 3, 3, 0, 5, 128, 2, 0, 0, 128, 4, 0, 197, 128, 11, 0, 0, 3, 1, 0, 8, 128, 4, 0, 0, 160, 0, 0, 0, 128,
            2, 0, 0, 3, 5, 0, 5, 128, 6, 0, 170, 161, 0, 0, 212, 144, 5, 0, 0, 3, 5, 0, 2, 128, 1, 0, 255, 128, 5, 0, 0, 128, 6, 0, 0, 2, 6, 0, 1, 128,
            1, 0, 255, 128, 11, 0, 0, 3, 5, 0, 8, 128, 5, 0, 0, 160, 0, 0, 0, 128, 8, 0, 0, 3, 0, 0, 1, 128, 5, 0, 249, 128, 3, 0, 228, 128, 5, 0, 0, 3,
            1, 0, 8, 128, 3, 0, 170, 128, 5, 0, 255, 128, 2, 0, 0, 3, 2, 0, 4, 128, 0, 0, 0, 140, 8, 0, 0, 160, 6, 0, 0, 2, 0, 0, 1, 128, 0, 0, 0, 128,
            88, 0, 0, 4, 0, 0, 1, 128, 2, 0, 170, 128, 8, 0, 85, 160, 0, 0, 0, 128, 5, 0, 0, 3, 0, 0, 1, 128, 0, 0, 0, 128, 1, 0, 255, 128, 1, 0, 0, 2,
            1, 0, 4, 128, 5, 0, 255, 129, 4, 0, 0, 4, 1, 0, 7, 128, 0, 0, 0, 128, 5, 0, 249, 128, 1, 0, 228, 128, 88, 0, 0, 4, 0, 0, 1, 128, 0, 0, 0, 129,
            9, 0, 85, 160, 9, 0, 0, 160, 4, 0, 0, 4, 0, 0, 2, 128, 2, 0, 0, 160, 0, 0, 85, 128, 0, 0, 170, 128, 19, 0, 0, 2, 0, 0, 2, 128, 0, 0, 85, 128,
            4, 0, 0, 4, 0, 0, 2, 128, 0, 0, 85, 128, 7, 0, 0, 160, 7, 0, 85, 160, 37, 0, 0, 2, 3, 0, 3, 128, 0, 0, 85, 128, 5, 0, 0, 3, 2, 0, 15, 128,
            2, 0, 80, 128, 3, 0, 17, 128, 1, 0, 0, 2, 5, 0, 2, 128, 2, 0, 0, 128, 1, 0, 0, 2, 3, 0, 4, 128, 3, 0, 85, 129, 1, 0, 0, 2, 3, 0, 10, 128,
            2, 0, 232, 128, 90, 0, 0, 4, 5, 0, 1, 128, 4, 0, 228, 128, 3, 0, 228, 128, 6, 0, 255, 160, 5, 0, 0, 3, 0, 0, 6, 128, 4, 0, 196, 128, 7, 0, 248, 160,
            90, 0, 0, 4, 2, 0, 1, 128, 4, 0, 228, 128, 3, 0, 238, 128, 6, 0, 255, 160, 90, 0, 0, 4, 2, 0, 4, 128, 0, 0, 233, 128, 3, 0, 238, 128, 6, 0, 255, 160,
            90, 0, 0, 4, 5, 0, 4, 128, 0, 0, 233, 128, 3, 0, 228, 128, 6, 0, 255, 160, 8, 0, 0, 3, 3, 0, 1, 128, 1, 0, 228, 128, 5, 0, 228, 128, 8, 0, 0, 3,
            3, 0, 2, 128, 1, 0, 228, 128, 2, 0, 228, 128, 5, 0, 0, 3, 0, 0, 6, 128, 0, 0, 255, 128, 3, 0, 208, 128, 1, 0, 0, 2, 6, 0, 2, 128, 7, 0, 255, 160,
            4, 0, 0, 4, 0, 0, 6, 128, 0, 0, 228, 128, 6, 0, 208, 128, 6, 0, 170, 160, 2, 0, 0, 3, 1, 0, 3, 128, 0, 0, 233, 129, 7, 0, 255, 160, 88, 0, 0, 4,
            1, 0, 3, 128, 1, 0, 228, 128, 9, 0, 0, 160, 9, 0, 85, 160, 88, 0, 0, 4, 1, 0, 3, 128, 0, 0, 233, 128, 1, 0, 228, 128, 6, 0, 255, 160, 66, 0, 0, 3,
            2, 0, 15, 128, 0, 0, 233, 128, 0, 8, 228, 160, 5, 0, 0, 3, 2, 0, 15, 128, 1, 0, 0, 128, 2, 0, 228, 128, 5, 0, 0, 3, 1, 0, 15, 128, 1, 0, 85, 128,
            2, 0, 228, 128, 5, 0, 0, 3, 0, 8, 15, 128, 0, 0, 0, 128, 1, 0, 228, 128, 255, 255, 0, 0
        };

        static Perspective3DEffect()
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
        public Perspective3DEffect()
        {
            PixelShader = pixelShader;
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(PitchProperty);
            UpdateShaderValue(YawProperty);
            UpdateShaderValue(RollProperty);
            UpdateShaderValue(DepthScaleProperty);
            UpdateShaderValue(AspectRatioProperty);
            UpdateShaderValue(FocalDistProperty);
        }

        protected override Freezable CreateInstanceCore() => new Perspective3DEffect();

        public double Pitch
        {
            get => (double)GetValue(PitchProperty);
            set => SetValue(PitchProperty, value);
        }

        public double Yaw
        {
            get => (double)GetValue(YawProperty);
            set => SetValue(YawProperty, value);
        }

        public double Roll
        {
            get => (double)GetValue(RollProperty);
            set => SetValue(RollProperty, value);
        }

        public double DepthScale
        {
            get => (double)GetValue(DepthScaleProperty);
            set => SetValue(DepthScaleProperty, value);
        }

        public double AspectRatio
        {
            get => (double)GetValue(AspectRatioProperty);
            set => SetValue(AspectRatioProperty, value);
        }

        public double FocalDist
        {
            get => (double)GetValue(FocalDistProperty);
            set => SetValue(FocalDistProperty, value);
        }
    }
}
