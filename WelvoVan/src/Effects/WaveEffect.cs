/*
 * Wraps a pixel shader as a WPF effect. A static constructor loads the byte table into one
 * PixelShader shared by every instance, and each instance exposes an input brush plus four doubles
 * as dependency properties. Input feeds sampler register 0, while Amplitude, Frequency, Phase and
 * Direction feed constant registers 0 to 3 through PixelShaderConstantCallback. Setting any of
 * them therefore pushes the new value into the shader. The constructor pushes all five values once
 * so the shader starts with the defaults.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace WelvoVan.Effects
{
    public class WaveEffect : ShaderEffect
    {
        /// <summary>
        /// Assigned once in the static constructor and shared by every WaveEffect, so all instances
        /// run the same shader and differ only in their register values.
        /// </summary>
        private static readonly PixelShader pixelShader;

        /// <summary>
        /// The final argument binds Input to shader sampler register 0.
        /// </summary>
        public static readonly DependencyProperty InputProperty = ShaderEffect.RegisterPixelShaderSamplerProperty(q.ahb.acgo(), typeof(WaveEffect), 0);
        /// <summary>
        /// Each callback index is the constant register that receives the value. Amplitude goes to
        /// register 0 with default 0.02, and the next three use registers 1, 2 and 3 with defaults
        /// 10, 0 and 0.
        /// </summary>
        public static readonly DependencyProperty AmplitudeProperty = DependencyProperty.Register(q.ahb.acjp(), typeof(double), typeof(WaveEffect), new UIPropertyMetadata(0.02, ShaderEffect.PixelShaderConstantCallback(0)));
        public static readonly DependencyProperty FrequencyProperty = DependencyProperty.Register(q.ahb.acjq(), typeof(double), typeof(WaveEffect), new UIPropertyMetadata(10.0, ShaderEffect.PixelShaderConstantCallback(1)));
        public static readonly DependencyProperty PhaseProperty = DependencyProperty.Register(q.ahb.xjs(), typeof(double), typeof(WaveEffect), new UIPropertyMetadata(0.0, ShaderEffect.PixelShaderConstantCallback(2)));
        public static readonly DependencyProperty DirectionProperty = DependencyProperty.Register(q.ahb.xis(), typeof(double), typeof(WaveEffect), new UIPropertyMetadata(0.0, ShaderEffect.PixelShaderConstantCallback(3)));
        /// <summary>
        /// Passed unchanged to the shader loader, and the properties above address its inputs only
        /// by register index, so those indices must match what these bytes read.
        /// </summary>
        private static readonly byte[] shaderBytes = new byte[]
        {
            0, 2, 255, 255, 254, 255, 66, 0, 67, 84, 65, 66, 28, 0, 0, 0, 219, 0, 0, 0, 0, 2, 255, 255, 5, 0, 0, 0, 28, 0, 0, 0, 0, 129, 0, 0, 212, 0, 0, 0, 128, 0,
            0, 0, 2, 0, 0, 0, 1, 0, 2, 0, 140, 0, 0, 0, 0, 0, 0, 0, 156, 0, 0, 0, 2, 0, 3, 0, 1, 0, 14, 0, 140, 0, 0, 0, 0, 0, 0, 0, 166, 0, 0, 0, 2, 0, 1, 0, 1, 0, 6,
            0, 140, 0, 0, 0, 0, 0, 0, 0, 176, 0, 0, 0, 2, 0, 2, 0, 1, 0, 10, 0, 140, 0, 0, 0, 0, 0, 0, 0, 182, 0, 0, 0, 3, 0, 0, 0, 1, 0, 2, 0, 196, 0, 0, 0, 0, 0,
            0, 0, 65, 109, 112, 108, 105, 116, 117, 100, 101, 0, 171, 171, 0, 0, 3, 0, 1, 0, 1, 0, 1, 0, 0, 0, 0, 0, 0, 0, 68, 105, 114, 101, 99, 116, 105, 111, 110,
            0, 70, 114, 101, 113, 117, 101, 110, 99, 121, 0, 80, 104, 97, 115, 101, 0, 105, 110, 112, 117, 116, 83, 97, 109, 112, 108, 101, 114, 0, 171, 4, 0, 12, 0,
            1, 0, 1, 0, 1, 0, 0, 0, 0, 0, 0, 0, 112, 115, 95, 50, 95, 48, 0, 77, 105, 99, 114, 111, 115, 111, 102, 116, 32, 40, 82, 41, 32, 72, 76, 83, 76, 32, 83,
            104, 97, 100, 101, 114, 32, 67, 111, 109, 112, 105, 108, 101, 114, 32, 49, 48, 46, 49, 0, 171, 81, 0, 0, 5, 4, 0, 15, 160, 131, 249, 34, 62, 0, 0, 0, 63,
            219,
            15, 201, 64, 219, 15, 73, 192, 81, 0, 0, 5, 5, 0, 15, 160, 0, 0, 128, 63, 0, 0, 128, 191, 0, 0, 0, 0, 0, 0, 0, 0, 81, 0, 0, 5, 6, 0, 15, 160, 1, 13, 208,
            181, 97, 11, 182, 183,
            171, 170, 42, 59, 137, 136, 136, 57, 81, 0, 0, 5, 7, 0, 15, 160, 171, 170, 170, 188, 0, 0, 0, 190, 0, 0, 128, 63, 0, 0, 0, 63, 31, 0, 0, 2, 0, 0, 0, 128,
            0, 0, 3, 176, 31, 0, 0, 2, 0, 0, 0, 144, 0, 8, 15, 160, 1, 0, 0, 2, 0, 0, 7, 128, 5, 0, 228, 160, 4, 0, 0, 4, 0, 0, 3, 128, 3, 0, 0, 160, 0, 0, 228, 128,
            0, 0, 210, 128, 5,
            0, 0, 3, 0, 0, 4, 128, 0, 0, 85, 128, 0, 0, 0, 176, 4, 0, 0, 4, 0, 0, 4, 128, 0, 0, 85, 176, 0, 0, 0, 128, 0, 0, 170, 128, 1, 0, 0, 2, 0, 0, 8, 128,
            1, 0, 0, 160, 4, 0, 0, 4, 0, 0, 4, 128, 0, 0, 170, 128, 0, 0, 255, 128, 2, 0, 0, 160, 4, 0,
            0, 4, 0, 0, 4, 128, 0, 0, 170, 128, 4, 0, 0, 160, 4, 0, 85, 160, 19, 0, 0, 2, 0, 0, 4, 128, 0, 0, 170, 128, 4, 0, 0, 4, 0, 0, 4, 128, 0, 0, 170,
            128, 4, 0, 170, 160, 4, 0, 255, 160, 37, 0, 0, 4, 1, 0, 2, 128, 0, 0, 170, 128, 6, 0, 228, 160, 7, 0, 228, 160, 5, 0, 0, 3, 0, 0, 4, 128, 1, 0,
            85, 128,
            0, 0, 0, 160, 4, 0, 0, 4, 0, 0, 19, 128, 0, 0, 228, 128, 0, 0, 170, 128, 0, 0, 228, 176, 66, 0, 0, 3, 0, 0, 15, 128, 0, 0, 228, 128, 0, 8, 228, 160,
            1, 0, 0, 2, 0, 8, 15, 128, 0, 0, 228, 128, 255, 255, 0, 0
        };

        /// <summary>
        /// Runs once before the type is first used, so the shader stream is loaded a single time
        /// rather than once per instance.
        /// </summary>
        static WaveEffect()
        {
            pixelShader = new PixelShader();
            // Read-only stream over the byte table, disposed as soon as SetStreamSource returns.
            using (MemoryStream ms = new MemoryStream(shaderBytes, writable: false))
            {
                pixelShader.SetStreamSource(ms);
            }
        }

        public WaveEffect()
        {
            PixelShader = pixelShader;
            // The constant callbacks fire only when a value changes, so without these calls the
            // registered defaults would not reach the shader registers until each property was set
            // explicitly.
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(AmplitudeProperty);
            UpdateShaderValue(FrequencyProperty);
            UpdateShaderValue(PhaseProperty);
            UpdateShaderValue(DirectionProperty);
        }

        /// <summary>
        /// Freezable cloning creates copies through this method, and returning the derived type
        /// keeps clones as WaveEffect with the same registered properties.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new WaveEffect();
        }

        public Brush? Input
        {
            get => (Brush?)GetValue(InputProperty);
            set => SetValue(InputProperty, value);
        }
        public double Amplitude
        {
            // The unboxing cast never sees null here because the property is registered with a
            // double default.
            get => (double)GetValue(AmplitudeProperty)!;
            set => SetValue(AmplitudeProperty, value);
        }
        public double Frequency
        {
            get => (double)GetValue(FrequencyProperty)!;
            set => SetValue(FrequencyProperty, value);
        }
        public double Phase
        {
            get => (double)GetValue(PhaseProperty)!;
            set => SetValue(PhaseProperty, value);
        }
        public double Direction
        {
            get => (double)GetValue(DirectionProperty)!;
            set => SetValue(DirectionProperty, value);
        }
    }
}
