/*
 * Defines a WPF shader effect that feeds one input brush and nineteen numeric and colour values
 * into a single pixel shader loaded from an embedded byte array. The static constructor builds
 * that shader once from the bytes, and every instance points its PixelShader at it. Each
 * dependency property is tied to a fixed shader register: the brush to sampler 0, and Amount,
 * Mode, StopCount, Pos0 to Pos7 and Color0 to Color7 to constant registers 0 through 18 in that
 * order. Changing a property pushes the new value to its register through the registered callback.
 * The constructor pushes every starting value once, because default values never raise a change
 * callback.
 */
namespace WelvoVan.Effects {


#pragma warning disable 1591

    /// <summary>
    /// Derives from ShaderEffect, which handles moving values into shader registers; this class
    /// only declares which property feeds which register and what each one starts at. As a
    /// Freezable, an instance can be frozen or cloned, and only its owning dispatcher thread may
    /// touch it while it is unfrozen.
    /// </summary>
    public class GradientMapEffect : global::System.Windows.Media.Effects.ShaderEffect {
        
        /// <summary>
        /// Shared by every instance and assigned only in the static constructor, so all effects run
        /// the same shader and differ only in their property values.
        /// </summary>
        private static readonly global::System.Windows.Media.Effects.PixelShader pixelShader;
        
        /// <summary>
        /// Binds the Input brush to sampler register 0, which is where the shader reads its source
        /// pixels from; the registered name is the result of q.ahb.acgo().
        /// </summary>
        public static readonly global::System.Windows.DependencyProperty InputProperty = global::System.Windows.Media.Effects.ShaderEffect.RegisterPixelShaderSamplerProperty(q.ahb.acgo(), typeof(GradientMapEffect), 0);
        
        /// <summary>
        /// Amount goes to constant register 0 and defaults to 1. No validation or coercion callback
        /// is registered here, so any double, including negative, NaN or infinite values, is stored
        /// and forwarded as given.
        /// </summary>
        public static readonly global::System.Windows.DependencyProperty AmountProperty = global::System.Windows.DependencyProperty.Register(q.ahb.wuw(), typeof(double), typeof(GradientMapEffect), ((global::System.Windows.PropertyMetadata)(new global::System.Windows.UIPropertyMetadata(((object)(1D)), global::System.Windows.Media.Effects.ShaderEffect.PixelShaderConstantCallback(0)))));
        
        /// <summary>
        /// Mode goes to register 1 and defaults to 0. It is a double like every other scalar here,
        /// so a fractional value such as 0.5 is stored unchanged; this class never rounds it.
        /// </summary>
        public static readonly global::System.Windows.DependencyProperty ModeProperty = global::System.Windows.DependencyProperty.Register(q.ahb.xjn(), typeof(double), typeof(GradientMapEffect), ((global::System.Windows.PropertyMetadata)(new global::System.Windows.UIPropertyMetadata(((object)(0D)), global::System.Windows.Media.Effects.ShaderEffect.PixelShaderConstantCallback(1)))));
        
        /// <summary>
        /// StopCount goes to register 2 and defaults to 2, which lines up with the two distinct
        /// default slots Pos0 = 0 with Black and Pos1 = 1 with Red. Nothing clamps it to the eight
        /// Pos and Color slots, so 12 or -1 is passed on as is.
        /// </summary>
        public static readonly global::System.Windows.DependencyProperty StopCountProperty = global::System.Windows.DependencyProperty.Register(q.ahb.achf(), typeof(double), typeof(GradientMapEffect), ((global::System.Windows.PropertyMetadata)(new global::System.Windows.UIPropertyMetadata(((object)(2D)), global::System.Windows.Media.Effects.ShaderEffect.PixelShaderConstantCallback(2)))));
        
        /// <summary>
        /// Position properties take consecutive registers: PosN lands in register 3 + N, so Pos0 is
        /// register 3 and Pos7 is register 10.
        /// </summary>
        public static readonly global::System.Windows.DependencyProperty Pos0Property = global::System.Windows.DependencyProperty.Register(q.ahb.achg(), typeof(double), typeof(GradientMapEffect), ((global::System.Windows.PropertyMetadata)(new global::System.Windows.UIPropertyMetadata(((object)(0D)), global::System.Windows.Media.Effects.ShaderEffect.PixelShaderConstantCallback(3)))));
        
        /// <summary>
        /// Pos1 is register 4. Every slot after Pos0 defaults to 1, and no ordering between
        /// positions is enforced, so Pos2 may be set below Pos1 without complaint.
        /// </summary>
        public static readonly global::System.Windows.DependencyProperty Pos1Property = global::System.Windows.DependencyProperty.Register(q.ahb.achh(), typeof(double), typeof(GradientMapEffect), ((global::System.Windows.PropertyMetadata)(new global::System.Windows.UIPropertyMetadata(((object)(1D)), global::System.Windows.Media.Effects.ShaderEffect.PixelShaderConstantCallback(4)))));
        
        /// <summary>
        /// Pos2 is register 5; with the defaults it equals Pos1 at 1.
        /// </summary>
        public static readonly global::System.Windows.DependencyProperty Pos2Property = global::System.Windows.DependencyProperty.Register(q.ahb.achi(), typeof(double), typeof(GradientMapEffect), ((global::System.Windows.PropertyMetadata)(new global::System.Windows.UIPropertyMetadata(((object)(1D)), global::System.Windows.Media.Effects.ShaderEffect.PixelShaderConstantCallback(5)))));
        
        public static readonly global::System.Windows.DependencyProperty Pos3Property = global::System.Windows.DependencyProperty.Register(q.ahb.achj(), typeof(double), typeof(GradientMapEffect), ((global::System.Windows.PropertyMetadata)(new global::System.Windows.UIPropertyMetadata(((object)(1D)), global::System.Windows.Media.Effects.ShaderEffect.PixelShaderConstantCallback(6)))));
        
        /// <summary>
        /// Pos4 is register 7, the midpoint of the position block.
        /// </summary>
        public static readonly global::System.Windows.DependencyProperty Pos4Property = global::System.Windows.DependencyProperty.Register(q.ahb.achk(), typeof(double), typeof(GradientMapEffect), ((global::System.Windows.PropertyMetadata)(new global::System.Windows.UIPropertyMetadata(((object)(1D)), global::System.Windows.Media.Effects.ShaderEffect.PixelShaderConstantCallback(7)))));
        
        public static readonly global::System.Windows.DependencyProperty Pos5Property = global::System.Windows.DependencyProperty.Register(q.ahb.achl(), typeof(double), typeof(GradientMapEffect), ((global::System.Windows.PropertyMetadata)(new global::System.Windows.UIPropertyMetadata(((object)(1D)), global::System.Windows.Media.Effects.ShaderEffect.PixelShaderConstantCallback(8)))));
        
        public static readonly global::System.Windows.DependencyProperty Pos6Property = global::System.Windows.DependencyProperty.Register(q.ahb.achm(), typeof(double), typeof(GradientMapEffect), ((global::System.Windows.PropertyMetadata)(new global::System.Windows.UIPropertyMetadata(((object)(1D)), global::System.Windows.Media.Effects.ShaderEffect.PixelShaderConstantCallback(9)))));
        
        /// <summary>
        /// Pos7 at register 10 is the last scalar; the colour block starts right after it at
        /// register 11.
        /// </summary>
        public static readonly global::System.Windows.DependencyProperty Pos7Property = global::System.Windows.DependencyProperty.Register(q.ahb.achn(), typeof(double), typeof(GradientMapEffect), ((global::System.Windows.PropertyMetadata)(new global::System.Windows.UIPropertyMetadata(((object)(1D)), global::System.Windows.Media.Effects.ShaderEffect.PixelShaderConstantCallback(10)))));
        
        /// <summary>
        /// ColorN lands in register 11 + N, so Color0 is register 11 and Color7 is register 18, the
        /// highest constant register used. Each colour, alpha included, reaches the shader as a
        /// four-component value in a single register.
        /// </summary>
        public static readonly global::System.Windows.DependencyProperty Color0Property = global::System.Windows.DependencyProperty.Register(q.ahb.acho(), typeof(global::System.Windows.Media.Color), typeof(GradientMapEffect), ((global::System.Windows.PropertyMetadata)(new global::System.Windows.UIPropertyMetadata(((object)(global::System.Windows.Media.Colors.Black)), global::System.Windows.Media.Effects.ShaderEffect.PixelShaderConstantCallback(11)))));
        
        /// <summary>
        /// Color1 is register 12 and defaults to Red, the only default that differs from both Black
        /// and White.
        /// </summary>
        public static readonly global::System.Windows.DependencyProperty Color1Property = global::System.Windows.DependencyProperty.Register(q.ahb.achp(), typeof(global::System.Windows.Media.Color), typeof(GradientMapEffect), ((global::System.Windows.PropertyMetadata)(new global::System.Windows.UIPropertyMetadata(((object)(global::System.Windows.Media.Colors.Red)), global::System.Windows.Media.Effects.ShaderEffect.PixelShaderConstantCallback(12)))));
        
        /// <summary>
        /// Color2 is register 13; it and every later colour slot default to White.
        /// </summary>
        public static readonly global::System.Windows.DependencyProperty Color2Property = global::System.Windows.DependencyProperty.Register(q.ahb.achq(), typeof(global::System.Windows.Media.Color), typeof(GradientMapEffect), ((global::System.Windows.PropertyMetadata)(new global::System.Windows.UIPropertyMetadata(((object)(global::System.Windows.Media.Colors.White)), global::System.Windows.Media.Effects.ShaderEffect.PixelShaderConstantCallback(13)))));
        
        public static readonly global::System.Windows.DependencyProperty Color3Property = global::System.Windows.DependencyProperty.Register(q.ahb.achr(), typeof(global::System.Windows.Media.Color), typeof(GradientMapEffect), ((global::System.Windows.PropertyMetadata)(new global::System.Windows.UIPropertyMetadata(((object)(global::System.Windows.Media.Colors.White)), global::System.Windows.Media.Effects.ShaderEffect.PixelShaderConstantCallback(14)))));
        
        /// <summary>
        /// Color4 is register 15, paired by index with Pos4.
        /// </summary>
        public static readonly global::System.Windows.DependencyProperty Color4Property = global::System.Windows.DependencyProperty.Register(q.ahb.achs(), typeof(global::System.Windows.Media.Color), typeof(GradientMapEffect), ((global::System.Windows.PropertyMetadata)(new global::System.Windows.UIPropertyMetadata(((object)(global::System.Windows.Media.Colors.White)), global::System.Windows.Media.Effects.ShaderEffect.PixelShaderConstantCallback(15)))));
        
        public static readonly global::System.Windows.DependencyProperty Color5Property = global::System.Windows.DependencyProperty.Register(q.ahb.acht(), typeof(global::System.Windows.Media.Color), typeof(GradientMapEffect), ((global::System.Windows.PropertyMetadata)(new global::System.Windows.UIPropertyMetadata(((object)(global::System.Windows.Media.Colors.White)), global::System.Windows.Media.Effects.ShaderEffect.PixelShaderConstantCallback(16)))));
        
        public static readonly global::System.Windows.DependencyProperty Color6Property = global::System.Windows.DependencyProperty.Register(q.ahb.achu(), typeof(global::System.Windows.Media.Color), typeof(GradientMapEffect), ((global::System.Windows.PropertyMetadata)(new global::System.Windows.UIPropertyMetadata(((object)(global::System.Windows.Media.Colors.White)), global::System.Windows.Media.Effects.ShaderEffect.PixelShaderConstantCallback(17)))));
        
        /// <summary>
        /// Color7 is register 18, the final register in the constant block.
        /// </summary>
        public static readonly global::System.Windows.DependencyProperty Color7Property = global::System.Windows.DependencyProperty.Register(q.ahb.achv(), typeof(global::System.Windows.Media.Color), typeof(GradientMapEffect), ((global::System.Windows.PropertyMetadata)(new global::System.Windows.UIPropertyMetadata(((object)(global::System.Windows.Media.Colors.White)), global::System.Windows.Media.Effects.ShaderEffect.PixelShaderConstantCallback(18)))));

        /// <summary>
        /// Shader bytes handed to the PixelShader in the static constructor. As a static field
        /// initializer it runs before the static constructor body, so the array is already filled
        /// when the stream reads it; the PixelShader sees no other source.
        /// </summary>
        private static readonly byte[] shaderBytes = {
            0, 3, 255, 255, 254, 255, 162, 0, 67, 84, 65, 66, 28, 0, 0, 0, 90, 2, 0, 0, 0, 3, 255, 255, 20, 0, 0, 0, 28, 0, 0, 0, 0, 1, 0, 0, 83, 2, 0, 0,
            172, 1, 0, 0, 2, 0, 0, 0, 1, 0, 2, 0, 180, 1, 0, 0, 0, 0, 0, 0, 196, 1, 0, 0, 2, 0, 11, 0, 1, 0, 46, 0, 204, 1, 0, 0, 0, 0, 0, 0,
            220, 1, 0, 0, 2, 0, 12, 0, 1, 0, 50, 0, 204, 1, 0, 0, 0, 0, 0, 0, 225, 1, 0, 0, 2, 0, 13, 0, 1, 0, 54, 0, 204, 1, 0, 0, 0, 0, 0, 0,
            230, 1, 0, 0, 2, 0, 14, 0, 1, 0, 58, 0, 204, 1, 0, 0, 0, 0, 0, 0, 235, 1, 0, 0, 2, 0, 15, 0, 1, 0, 62, 0, 204, 1, 0, 0, 0, 0, 0, 0,
            240, 1, 0, 0, 2, 0, 16, 0, 1, 0, 66, 0, 204, 1, 0, 0, 0, 0, 0, 0, 245, 1, 0, 0, 2, 0, 17, 0, 1, 0, 70, 0, 204, 1, 0, 0, 0, 0, 0, 0,
            250, 1, 0, 0, 2, 0, 18, 0, 1, 0, 74, 0, 204, 1, 0, 0, 0, 0, 0, 0, 255, 1, 0, 0, 3, 0, 0, 0, 1, 0, 2, 0, 12, 2, 0, 0, 0, 0, 0, 0,
            28, 2, 0, 0, 2, 0, 1, 0, 1, 0, 6, 0, 180, 1, 0, 0, 0, 0, 0, 0, 33, 2, 0, 0, 2, 0, 3, 0, 1, 0, 14, 0, 180, 1, 0, 0, 0, 0, 0, 0,
            38, 2, 0, 0, 2, 0, 4, 0, 1, 0, 18, 0, 180, 1, 0, 0, 0, 0, 0, 0, 43, 2, 0, 0, 2, 0, 5, 0, 1, 0, 22, 0, 180, 1, 0, 0, 0, 0, 0, 0,
            48, 2, 0, 0, 2, 0, 6, 0, 1, 0, 26, 0, 180, 1, 0, 0, 0, 0, 0, 0, 53, 2, 0, 0, 2, 0, 7, 0, 1, 0, 30, 0, 180, 1, 0, 0, 0, 0, 0, 0,
            58, 2, 0, 0, 2, 0, 8, 0, 1, 0, 34, 0, 180, 1, 0, 0, 0, 0, 0, 0, 63, 2, 0, 0, 2, 0, 9, 0, 1, 0, 38, 0, 180, 1, 0, 0, 0, 0, 0, 0,
            68, 2, 0, 0, 2, 0, 10, 0, 1, 0, 42, 0, 180, 1, 0, 0, 0, 0, 0, 0, 73, 2, 0, 0, 2, 0, 2, 0, 1, 0, 10, 0, 180, 1, 0, 0, 0, 0, 0, 0,
            97, 109, 111, 117, 110, 116, 0, 171, 0, 0, 3, 0, 1, 0, 1, 0, 1, 0, 0, 0, 0, 0, 0, 0, 99, 111, 108, 48, 0, 171, 171, 171, 1, 0, 3, 0, 1, 0, 4, 0,
            1, 0, 0, 0, 0, 0, 0, 0, 99, 111, 108, 49, 0, 99, 111, 108, 50, 0, 99, 111, 108, 51, 0, 99, 111, 108, 52, 0, 99, 111, 108, 53, 0, 99, 111, 108, 54, 0,
            99, 111, 108, 55, 0, 105, 110, 112, 117, 116, 83, 97, 109, 112, 108, 101, 114, 0, 4, 0, 12, 0, 1, 0, 1, 0, 1, 0, 0, 0, 0, 0, 0, 0, 109, 111, 100, 101,
            0, 112, 111, 115, 48, 0, 112, 111, 115, 49, 0, 112, 111, 115, 50, 0, 112, 111, 115, 51, 0, 112, 111, 115, 52, 0, 112, 111, 115, 53, 0, 112, 111, 115, 54, 0,
            112, 111, 115, 55, 0, 115, 116, 111, 112, 67, 111, 117, 110, 116, 0, 112, 115, 95, 51, 95, 48, 0, 77, 105, 99, 114, 111, 115, 111, 102, 116, 32, 40, 82, 41, 32,
            72, 76, 83, 76, 32, 83, 104, 97, 100, 101, 114, 32, 67, 111, 109, 112, 105, 108, 101, 114, 32, 49, 48, 46, 49, 0, 171, 171, 81, 0, 0, 5, 19, 0, 15, 160,
            23, 183, 209, 56, 208, 179, 89, 62, 89, 23, 55, 63, 152, 221, 147, 61, 81, 0, 0, 5, 20, 0, 15, 160, 0, 0, 0, 0, 0, 0, 128, 63, 0, 0, 0, 64,
            0, 0, 0, 65, 81, 0, 0, 5, 21, 0, 15, 160, 0, 0, 128, 191, 0, 0, 0, 192, 0, 0, 64, 192, 0, 0, 128, 192, 81, 0, 0, 5, 22, 0, 15, 160,
            0, 64, 28, 70, 0, 0, 0, 191, 0, 0, 0, 0, 0, 0, 0, 0, 81, 0, 0, 5, 23, 0, 15, 160, 0, 0, 160, 192, 0, 0, 192, 192, 0, 0, 224, 192,
            0, 0, 0, 193, 31, 0, 0, 2, 5, 0, 0, 128, 0, 0, 3, 144, 31, 0, 0, 2, 0, 0, 0, 144, 0, 8, 15, 160, 66, 0, 0, 3, 0, 0, 15, 128,
            0, 0, 228, 144, 0, 8, 228, 160, 41, 0, 3, 2, 19, 0, 0, 160, 0, 0, 255, 128, 42, 0, 0, 0, 8, 0, 0, 3, 1, 0, 17, 128, 0, 0, 228, 128,
            19, 0, 249, 160, 41, 0, 3, 2, 3, 0, 0, 160, 1, 0, 0, 128, 1, 0, 0, 2, 2, 0, 15, 128, 11, 0, 228, 160, 42, 0, 0, 0, 19, 0, 0, 2,
            1, 0, 2, 128, 2, 0, 0, 160, 2, 0, 0, 3, 1, 0, 4, 128, 1, 0, 85, 129, 2, 0, 0, 160, 88, 0, 0, 4, 1, 0, 2, 128, 1, 0, 85, 129,
            20, 0, 0, 160, 20, 0, 85, 160, 1, 0, 0, 2, 3, 0, 1, 128, 20, 0, 0, 160, 88, 0, 0, 4, 1, 0, 2, 128, 2, 0, 0, 160, 3, 0, 0, 128,
            1, 0, 85, 128, 2, 0, 0, 3, 1, 0, 2, 128, 1, 0, 85, 128, 1, 0, 170, 128, 11, 0, 0, 3, 3, 0, 2, 128, 1, 0, 85, 128, 20, 0, 170, 160,
            10, 0, 0, 3, 1, 0, 2, 128, 3, 0, 85, 128, 20, 0, 255, 160, 2, 0, 0, 3, 4, 0, 15, 128, 1, 0, 85, 128, 23, 0, 228, 160, 2, 0, 0, 3,
            5, 0, 15, 128, 1, 0, 85, 128, 21, 0, 228, 160, 88, 0, 0, 4, 3, 0, 15, 128, 5, 0, 85, 140, 12, 0, 228, 160, 3, 0, 0, 128, 88, 0, 0, 4,
            3, 0, 15, 128, 5, 0, 170, 140, 13, 0, 228, 160, 3, 0, 228, 128, 88, 0, 0, 4, 3, 0, 15, 128, 5, 0, 255, 140, 14, 0, 228, 160, 3, 0, 228, 128,
            88, 0, 0, 4, 3, 0, 15, 128, 4, 0, 0, 140, 15, 0, 228, 160, 3, 0, 228, 128, 88, 0, 0, 4, 3, 0, 15, 128, 4, 0, 85, 140, 16, 0, 228, 160,
            3, 0, 228, 128, 88, 0, 0, 4, 3, 0, 15, 128, 4, 0, 170, 140, 17, 0, 228, 160, 3, 0, 228, 128, 88, 0, 0, 4, 3, 0, 15, 128, 4, 0, 255, 140,
            18, 0, 228, 160, 3, 0, 228, 128, 2, 0, 0, 3, 1, 0, 2, 128, 1, 0, 0, 128, 3, 0, 0, 161, 2, 0, 0, 3, 1, 0, 4, 128, 1, 0, 0, 129,
            4, 0, 0, 160, 88, 0, 0, 4, 1, 0, 4, 128, 1, 0, 170, 128, 20, 0, 85, 160, 20, 0, 0, 160, 88, 0, 0, 4, 1, 0, 4, 128, 1, 0, 85, 128,
            1, 0, 170, 128, 20, 0, 0, 160, 1, 0, 0, 2, 4, 0, 1, 128, 4, 0, 0, 160, 2, 0, 0, 3, 1, 0, 8, 128, 4, 0, 0, 128, 3, 0, 0, 161,
            2, 0, 0, 3, 4, 0, 2, 128, 1, 0, 255, 129, 19, 0, 0, 160, 6, 0, 0, 2, 1, 0, 8, 128, 1, 0, 255, 128, 88, 0, 0, 4, 1, 0, 8, 128,
            4, 0, 85, 128, 22, 0, 0, 160, 1, 0, 255, 128, 5, 0, 0, 3, 1, 0, 18, 128, 1, 0, 255, 128, 1, 0, 85, 128, 1, 0, 0, 2, 6, 0, 15, 128,
            12, 0, 228, 160, 18, 0, 0, 4, 7, 0, 15, 128, 1, 0, 85, 128, 6, 0, 228, 128, 11, 0, 228, 160, 88, 0, 0, 4, 3, 0, 15, 128, 1, 0, 170, 129,
            3, 0, 228, 128, 7, 0, 228, 128, 2, 0, 0, 3, 8, 0, 15, 128, 5, 0, 0, 129, 21, 0, 228, 161, 2, 0, 0, 3, 1, 0, 2, 128, 1, 0, 0, 128,
            4, 0, 0, 161, 2, 0, 0, 3, 1, 0, 8, 128, 1, 0, 0, 129, 5, 0, 0, 160, 88, 0, 0, 4, 1, 0, 8, 128, 1, 0, 255, 128, 20, 0, 85, 160,
            20, 0, 0, 160, 88, 0, 0, 4, 1, 0, 8, 128, 1, 0, 85, 128, 1, 0, 255, 128, 20, 0, 0, 160, 2, 0, 0, 3, 4, 0, 1, 128, 4, 0, 0, 129,
            5, 0, 0, 160, 2, 0, 0, 3, 4, 0, 2, 128, 4, 0, 0, 129, 19, 0, 0, 160, 6, 0, 0, 2, 4, 0, 1, 128, 4, 0, 0, 128, 88, 0, 0, 4,
            4, 0, 1, 128, 4, 0, 85, 128, 22, 0, 0, 160, 4, 0, 0, 128, 5, 0, 0, 3, 1, 0, 18, 128, 1, 0, 85, 128, 4, 0, 0, 128, 2, 0, 0, 3,
            4, 0, 15, 128, 6, 0, 228, 129, 13, 0, 228, 160, 4, 0, 0, 4, 4, 0, 15, 128, 1, 0, 85, 128, 4, 0, 228, 128, 12, 0, 228, 160, 88, 0, 0, 4,
            4, 0, 15, 128, 1, 0, 255, 129, 3, 0, 228, 128, 4, 0, 228, 128, 88, 0, 0, 4, 3, 0, 15, 128, 8, 0, 0, 128, 3, 0, 228, 128, 4, 0, 228, 128,
            88, 0, 0, 4, 1, 0, 2, 128, 8, 0, 0, 128, 20, 0, 0, 160, 1, 0, 255, 128, 88, 0, 0, 4, 1, 0, 2, 128, 1, 0, 170, 129, 1, 0, 85, 128,
            20, 0, 85, 160, 2, 0, 0, 3, 1, 0, 2, 128, 1, 0, 170, 128, 1, 0, 85, 128, 88, 0, 0, 4, 3, 0, 15, 128, 1, 0, 170, 129, 3, 0, 228, 128,
            7, 0, 228, 128, 88, 0, 0, 4, 1, 0, 2, 128, 1, 0, 85, 129, 20, 0, 0, 161, 20, 0, 85, 161, 88, 0, 0, 4, 1, 0, 2, 128, 1, 0, 170, 129,
            1, 0, 85, 128, 20, 0, 85, 161, 2, 0, 0, 3, 1, 0, 4, 128, 1, 0, 0, 128, 5, 0, 0, 161, 2, 0, 0, 3, 1, 0, 8, 128, 1, 0, 0, 129,
            6, 0, 0, 160, 1, 0, 0, 2, 4, 0, 1, 128, 6, 0, 0, 160, 2, 0, 0, 3, 4, 0, 2, 128, 4, 0, 0, 128, 5, 0, 0, 161, 2, 0, 0, 3,
            4, 0, 4, 128, 4, 0, 85, 129, 19, 0, 0, 160, 6, 0, 0, 2, 4, 0, 2, 128, 4, 0, 85, 128, 88, 0, 0, 4, 4, 0, 2, 128, 4, 0, 170, 128,
            22, 0, 0, 160, 4, 0, 85, 128, 5, 0, 0, 3, 4, 0, 18, 128, 1, 0, 170, 128, 4, 0, 85, 128, 1, 0, 0, 2, 6, 0, 15, 128, 14, 0, 228, 160,
            18, 0, 0, 4, 7, 0, 15, 128, 4, 0, 85, 128, 6, 0, 228, 128, 13, 0, 228, 160, 88, 0, 0, 4, 1, 0, 8, 128, 1, 0, 255, 128, 20, 0, 85, 161,
            20, 0, 0, 161, 88, 0, 0, 4, 1, 0, 4, 128, 1, 0, 170, 128, 1, 0, 255, 128, 20, 0, 0, 161, 88, 0, 0, 4, 7, 0, 15, 128, 1, 0, 170, 128,
            3, 0, 228, 128, 7, 0, 228, 128, 88, 0, 0, 4, 7, 0, 15, 128, 8, 0, 85, 128, 3, 0, 228, 128, 7, 0, 228, 128, 88, 0, 0, 4, 3, 0, 15, 128,
            1, 0, 85, 128, 7, 0, 228, 128, 3, 0, 228, 128, 88, 0, 0, 4, 1, 0, 4, 128, 8, 0, 85, 128, 20, 0, 0, 161, 1, 0, 170, 128, 88, 0, 0, 4,
            1, 0, 2, 128, 1, 0, 85, 128, 1, 0, 170, 128, 20, 0, 85, 161, 2, 0, 0, 3, 1, 0, 4, 128, 1, 0, 0, 128, 6, 0, 0, 161, 2, 0, 0, 3,
            1, 0, 8, 128, 1, 0, 0, 129, 7, 0, 0, 160, 2, 0, 0, 3, 4, 0, 1, 128, 4, 0, 0, 129, 7, 0, 0, 160, 2, 0, 0, 3, 4, 0, 2, 128,
            4, 0, 0, 129, 19, 0, 0, 160, 6, 0, 0, 2, 4, 0, 1, 128, 4, 0, 0, 128, 88, 0, 0, 4, 4, 0, 1, 128, 4, 0, 85, 128, 22, 0, 0, 160,
            4, 0, 0, 128, 5, 0, 0, 3, 4, 0, 17, 128, 1, 0, 170, 128, 4, 0, 0, 128, 2, 0, 0, 3, 6, 0, 15, 128, 6, 0, 228, 129, 15, 0, 228, 160,
            4, 0, 0, 4, 4, 0, 15, 128, 4, 0, 0, 128, 6, 0, 228, 128, 14, 0, 228, 160, 88, 0, 0, 4, 1, 0, 8, 128, 1, 0, 255, 128, 20, 0, 85, 161,
            20, 0, 0, 161, 88, 0, 0, 4, 1, 0, 4, 128, 1, 0, 170, 128, 1, 0, 255, 128, 20, 0, 0, 161, 88, 0, 0, 4, 4, 0, 15, 128, 1, 0, 170, 128,
            3, 0, 228, 128, 4, 0, 228, 128, 88, 0, 0, 4, 4, 0, 15, 128, 8, 0, 170, 128, 3, 0, 228, 128, 4, 0, 228, 128, 88, 0, 0, 4, 3, 0, 15, 128,
            1, 0, 85, 128, 4, 0, 228, 128, 3, 0, 228, 128, 88, 0, 0, 4, 1, 0, 4, 128, 8, 0, 170, 128, 20, 0, 0, 161, 1, 0, 170, 128, 88, 0, 0, 4,
            1, 0, 2, 128, 1, 0, 85, 128, 1, 0, 170, 128, 20, 0, 85, 161, 2, 0, 0, 3, 1, 0, 4, 128, 1, 0, 0, 128, 7, 0, 0, 161, 2, 0, 0, 3,
            1, 0, 8, 128, 1, 0, 0, 129, 8, 0, 0, 160, 1, 0, 0, 2, 4, 0, 1, 128, 8, 0, 0, 160, 2, 0, 0, 3, 4, 0, 2, 128, 4, 0, 0, 128,
            7, 0, 0, 161, 2, 0, 0, 3, 4, 0, 4, 128, 4, 0, 85, 129, 19, 0, 0, 160, 6, 0, 0, 2, 4, 0, 2, 128, 4, 0, 85, 128, 88, 0, 0, 4,
            4, 0, 2, 128, 4, 0, 170, 128, 22, 0, 0, 160, 4, 0, 85, 128, 5, 0, 0, 3, 4, 0, 18, 128, 1, 0, 170, 128, 4, 0, 85, 128, 1, 0, 0, 2,
            6, 0, 15, 128, 16, 0, 228, 160, 18, 0, 0, 4, 7, 0, 15, 128, 4, 0, 85, 128, 6, 0, 228, 128, 15, 0, 228, 160, 88, 0, 0, 4, 1, 0, 8, 128,
            1, 0, 255, 128, 20, 0, 85, 161, 20, 0, 0, 161, 88, 0, 0, 4, 1, 0, 4, 128, 1, 0, 170, 128, 1, 0, 255, 128, 20, 0, 0, 161, 88, 0, 0, 4,
            7, 0, 15, 128, 1, 0, 170, 128, 3, 0, 228, 128, 7, 0, 228, 128, 88, 0, 0, 4, 7, 0, 15, 128, 8, 0, 255, 128, 3, 0, 228, 128, 7, 0, 228, 128,
            88, 0, 0, 4, 3, 0, 15, 128, 1, 0, 85, 128, 7, 0, 228, 128, 3, 0, 228, 128, 88, 0, 0, 4, 1, 0, 4, 128, 8, 0, 255, 128, 20, 0, 0, 161,
            1, 0, 170, 128, 88, 0, 0, 4, 1, 0, 2, 128, 1, 0, 85, 128, 1, 0, 170, 128, 20, 0, 85, 161, 2, 0, 0, 3, 1, 0, 12, 128, 5, 0, 0, 129,
            23, 0, 68, 161, 2, 0, 0, 3, 4, 0, 2, 128, 1, 0, 0, 128, 8, 0, 0, 161, 2, 0, 0, 3, 4, 0, 4, 128, 1, 0, 0, 129, 9, 0, 0, 160,
            2, 0, 0, 3, 4, 0, 1, 128, 4, 0, 0, 129, 9, 0, 0, 160, 2, 0, 0, 3, 4, 0, 8, 128, 4, 0, 0, 129, 19, 0, 0, 160, 6, 0, 0, 2,
            4, 0, 1, 128, 4, 0, 0, 128, 88, 0, 0, 4, 4, 0, 1, 128, 4, 0, 255, 128, 22, 0, 0, 160, 4, 0, 0, 128, 5, 0, 0, 3, 4, 0, 17, 128,
            4, 0, 0, 128, 4, 0, 85, 128, 2, 0, 0, 3, 5, 0, 15, 128, 6, 0, 228, 129, 17, 0, 228, 160, 4, 0, 0, 4, 5, 0, 15, 128, 4, 0, 0, 128,
            5, 0, 228, 128, 16, 0, 228, 160, 88, 0, 0, 4, 4, 0, 1, 128, 4, 0, 170, 128, 20, 0, 85, 161, 20, 0, 0, 161, 88, 0, 0, 4, 4, 0, 1, 128,
            4, 0, 85, 128, 4, 0, 0, 128, 20, 0, 0, 161, 88, 0, 0, 4, 5, 0, 15, 128, 4, 0, 0, 128, 3, 0, 228, 128, 5, 0, 228, 128, 88, 0, 0, 4,
            5, 0, 15, 128, 1, 0, 170, 128, 3, 0, 228, 128, 5, 0, 228, 128, 88, 0, 0, 4, 3, 0, 15, 128, 1, 0, 85, 128, 5, 0, 228, 128, 3, 0, 228, 128,
            88, 0, 0, 4, 1, 0, 4, 128, 1, 0, 170, 128, 20, 0, 0, 161, 4, 0, 0, 128, 88, 0, 0, 4, 1, 0, 2, 128, 1, 0, 85, 128, 1, 0, 170, 128,
            20, 0, 85, 161, 2, 0, 0, 3, 1, 0, 4, 128, 1, 0, 0, 128, 9, 0, 0, 161, 2, 0, 0, 3, 1, 0, 1, 128, 1, 0, 0, 129, 10, 0, 0, 160,
            1, 0, 0, 2, 4, 0, 1, 128, 9, 0, 0, 160, 2, 0, 0, 3, 4, 0, 1, 128, 4, 0, 0, 129, 10, 0, 0, 160, 2, 0, 0, 3, 4, 0, 2, 128,
            4, 0, 0, 129, 19, 0, 0, 160, 6, 0, 0, 2, 4, 0, 1, 128, 4, 0, 0, 128, 88, 0, 0, 4, 4, 0, 1, 128, 4, 0, 85, 128, 22, 0, 0, 160,
            4, 0, 0, 128, 5, 0, 0, 3, 4, 0, 17, 128, 1, 0, 170, 128, 4, 0, 0, 128, 1, 0, 0, 2, 5, 0, 15, 128, 17, 0, 228, 160, 2, 0, 0, 3,
            5, 0, 15, 128, 5, 0, 228, 129, 18, 0, 228, 160, 4, 0, 0, 4, 4, 0, 15, 128, 4, 0, 0, 128, 5, 0, 228, 128, 17, 0, 228, 160, 88, 0, 0, 4,
            1, 0, 1, 128, 1, 0, 0, 128, 20, 0, 85, 161, 20, 0, 0, 161, 88, 0, 0, 4, 1, 0, 1, 128, 1, 0, 170, 128, 1, 0, 0, 128, 20, 0, 0, 160,
            88, 0, 0, 4, 4, 0, 15, 128, 1, 0, 0, 128, 3, 0, 228, 128, 4, 0, 228, 128, 88, 0, 0, 4, 4, 0, 15, 128, 1, 0, 255, 128, 3, 0, 228, 128,
            4, 0, 228, 128, 88, 0, 0, 4, 2, 0, 15, 128, 1, 0, 85, 128, 4, 0, 228, 128, 3, 0, 228, 128, 43, 0, 0, 0, 1, 0, 0, 2, 1, 0, 17, 128,
            0, 0, 0, 160, 1, 0, 0, 2, 1, 0, 2, 128, 22, 0, 85, 160, 2, 0, 0, 3, 1, 0, 2, 128, 1, 0, 85, 128, 1, 0, 0, 160, 5, 0, 0, 3,
            1, 0, 1, 128, 2, 0, 255, 128, 1, 0, 0, 128, 4, 0, 0, 4, 3, 0, 23, 128, 2, 0, 228, 128, 1, 0, 0, 128, 0, 0, 228, 128, 18, 0, 0, 4,
            4, 0, 7, 128, 1, 0, 0, 128, 2, 0, 228, 128, 0, 0, 228, 128, 88, 0, 0, 4, 0, 0, 7, 128, 1, 0, 85, 128, 3, 0, 228, 128, 4, 0, 228, 128,
            43, 0, 0, 0, 1, 0, 0, 2, 0, 8, 15, 128, 0, 0, 228, 128, 255, 255, 0, 0
        };
        /// <summary>
        /// Runs once per application domain before the first instance is created or a static member
        /// is used. The dependency property registrations above have already run by then, since
        /// static field initializers precede this body.
        /// </summary>
        static GradientMapEffect() {
            // The single shader object that every instance constructor assigns; creating it here
            // rather than per instance avoids reloading the same bytes for each effect.
            pixelShader = new global::System.Windows.Media.Effects.PixelShader();
            // Passing false makes the stream read-only over the existing array, so the array
            // cannot be written through it; the using block disposes the stream as soon as
            // SetStreamSource returns.
            using (global::System.IO.MemoryStream spyScope = new global::System.IO.MemoryStream(global::WelvoVan.Effects.GradientMapEffect.shaderBytes, false)) {
                // SetStreamSource reads the shader from the stream during this call, which is why
                // the stream can be disposed right after. If this throws, the static constructor
                // fails, and every later use of GradientMapEffect throws
                // TypeInitializationException.
                pixelShader.SetStreamSource(spyScope);
            }
        }
        
        /// <summary>
        /// Each new instance attaches the shared shader and then seeds every register from its
        /// property's current value.
        /// </summary>
        public GradientMapEffect() {
            // Shares the one static shader rather than loading a new one, so creating many effects
            // costs no extra shader loads.
            this.PixelShader = pixelShader;
            // Change callbacks fire only when a value actually changes, so defaults would never
            // reach the registers on their own; these calls push each value once. Dropping one
            // leaves that register without its declared default until the property is next set.
            this.UpdateShaderValue(InputProperty);
            // Sends the default Amount of 1 to register 0.
            this.UpdateShaderValue(AmountProperty);
            this.UpdateShaderValue(ModeProperty);
            // Sends the default StopCount of 2 to register 2.
            this.UpdateShaderValue(StopCountProperty);
            // Positions are seeded from Pos0 = 0 through Pos7 = 1, registers 3 to 10.
            this.UpdateShaderValue(Pos0Property);
            this.UpdateShaderValue(Pos1Property);
            this.UpdateShaderValue(Pos2Property);
            this.UpdateShaderValue(Pos3Property);
            this.UpdateShaderValue(Pos4Property);
            this.UpdateShaderValue(Pos5Property);
            this.UpdateShaderValue(Pos6Property);
            this.UpdateShaderValue(Pos7Property);
            // Colours follow the scalars in register order, though the order of these calls does
            // not matter, since each one writes its own register.
            this.UpdateShaderValue(Color0Property);
            this.UpdateShaderValue(Color1Property);
            this.UpdateShaderValue(Color2Property);
            this.UpdateShaderValue(Color3Property);
            this.UpdateShaderValue(Color4Property);
            this.UpdateShaderValue(Color5Property);
            this.UpdateShaderValue(Color6Property);
            // After this last call, every one of the 19 constant registers and sampler 0 holds the
            // instance's current value.
            this.UpdateShaderValue(Color7Property);
        }
        
        /// <summary>
        /// Freezable cloning calls this to get a fresh instance of the same type before copying
        /// property values onto it.
        /// </summary>
        protected override global::System.Windows.Freezable CreateInstanceCore() {
            // The new instance runs the public constructor, so it already carries the shared
            // shader and the default register values.
            return new GradientMapEffect();
        }

        /// <summary>
        /// Wrapper over InputProperty that selects which brush the shader samples. The cast in the
        /// getter holds because the sampler property is registered with the Brush type, so the
        /// stored value is a Brush or null.
        /// </summary>
        public global::System.Windows.Media.Brush Input {
            get {
                return ((global::System.Windows.Media.Brush)(this.GetValue(InputProperty)));
            }
            set {
                // Goes through SetValue, so the sampler callback updates register 0; once the
                // effect is frozen, this and every other setter here throws
                // InvalidOperationException.
                this.SetValue(InputProperty, value);
            }
        }
        
        /// <summary>
        /// The getter unboxes the stored double; the cast cannot fail because the property is
        /// registered as typeof(double).
        /// </summary>
        public double Amount {
            get {
                return ((double)(this.GetValue(AmountProperty)));
            }
            set {
                // Setting a new value runs the callback for register 0 immediately; assigning the
                // value it already holds raises no change and sends nothing.
                this.SetValue(AmountProperty, value);
            }
        }
        
        /// <summary>
        /// The value lives in the dependency property rather than in this wrapper, so a binding,
        /// style or animation can drive register 1 without ever calling this setter.
        /// </summary>
        public double Mode {
            get {
                return ((double)(this.GetValue(ModeProperty)));
            }
            set {
                this.SetValue(ModeProperty, value);
            }
        }
        
        /// <summary>
        /// Returns the value exactly as stored: 2.7 comes back as 2.7, not rounded to 2 or 3, and
        /// this class applies no integer meaning to it.
        /// </summary>
        public double StopCount {
            get {
                return ((double)(this.GetValue(StopCountProperty)));
            }
            set {
                // Updates register 2 through the callback attached to StopCountProperty.
                this.SetValue(StopCountProperty, value);
            }
        }
        
        /// <summary>
        /// Each position wrapper maps directly to its own property, and nothing links them, so
        /// changing one never moves another.
        /// </summary>
        public double Pos0 {
            get {
                return ((double)(this.GetValue(Pos0Property)));
            }
            set {
                // Writes register 3; the value is converted to single precision when it reaches
                // the shader, so very small differences between positions may not survive.
                this.SetValue(Pos0Property, value);
            }
        }
        
        public double Pos1 {
            get {
                return ((double)(this.GetValue(Pos1Property)));
            }
            set {
                this.SetValue(Pos1Property, value);
            }
        }
        
        /// <summary>
        /// Reads and writes Pos2, register 5.
        /// </summary>
        public double Pos2 {
            get {
                return ((double)(this.GetValue(Pos2Property)));
            }
            set {
                this.SetValue(Pos2Property, value);
            }
        }
        
        /// <summary>
        /// Reads and writes Pos3, register 6.
        /// </summary>
        public double Pos3 {
            get {
                return ((double)(this.GetValue(Pos3Property)));
            }
            set {
                this.SetValue(Pos3Property, value);
            }
        }
        
        public double Pos4 {
            get {
                return ((double)(this.GetValue(Pos4Property)));
            }
            set {
                this.SetValue(Pos4Property, value);
            }
        }
        
        /// <summary>
        /// Reads and writes Pos5, register 8.
        /// </summary>
        public double Pos5 {
            get {
                return ((double)(this.GetValue(Pos5Property)));
            }
            set {
                this.SetValue(Pos5Property, value);
            }
        }
        
        public double Pos6 {
            get {
                return ((double)(this.GetValue(Pos6Property)));
            }
            set {
                this.SetValue(Pos6Property, value);
            }
        }
        
        /// <summary>
        /// Last position slot; it backs register 10.
        /// </summary>
        public double Pos7 {
            get {
                return ((double)(this.GetValue(Pos7Property)));
            }
            set {
                // Writes register 10, the final scalar register before the colours.
                this.SetValue(Pos7Property, value);
            }
        }
        
        /// <summary>
        /// Color is a struct, so the getter returns an unboxed copy. Changing a channel on that
        /// copy does nothing to the effect until the whole colour is assigned back through the
        /// setter.
        /// </summary>
        public global::System.Windows.Media.Color Color0 {
            get {
                return ((global::System.Windows.Media.Color)(this.GetValue(Color0Property)));
            }
            set {
                // Writes register 11; a colour with alpha 0 is stored like any other, with no
                // special handling here.
                this.SetValue(Color0Property, value);
            }
        }
        
        /// <summary>
        /// Defaults to Red; it backs register 12.
        /// </summary>
        public global::System.Windows.Media.Color Color1 {
            get {
                return ((global::System.Windows.Media.Color)(this.GetValue(Color1Property)));
            }
            set {
                this.SetValue(Color1Property, value);
            }
        }
        
        /// <summary>
        /// Backs register 13; like the slots after it, it defaults to White.
        /// </summary>
        public global::System.Windows.Media.Color Color2 {
            get {
                return ((global::System.Windows.Media.Color)(this.GetValue(Color2Property)));
            }
            set {
                this.SetValue(Color2Property, value);
            }
        }
        
        public global::System.Windows.Media.Color Color3 {
            get {
                return ((global::System.Windows.Media.Color)(this.GetValue(Color3Property)));
            }
            set {
                this.SetValue(Color3Property, value);
            }
        }
        
        /// <summary>
        /// Backs register 15.
        /// </summary>
        public global::System.Windows.Media.Color Color4 {
            get {
                return ((global::System.Windows.Media.Color)(this.GetValue(Color4Property)));
            }
            set {
                this.SetValue(Color4Property, value);
            }
        }
        
        public global::System.Windows.Media.Color Color5 {
            get {
                return ((global::System.Windows.Media.Color)(this.GetValue(Color5Property)));
            }
            set {
                this.SetValue(Color5Property, value);
            }
        }
        
        /// <summary>
        /// Backs register 17.
        /// </summary>
        public global::System.Windows.Media.Color Color6 {
            get {
                return ((global::System.Windows.Media.Color)(this.GetValue(Color6Property)));
            }
            set {
                this.SetValue(Color6Property, value);
            }
        }
        
        /// <summary>
        /// Last colour slot; it backs register 18, the highest constant register this class uses.
        /// </summary>
        public global::System.Windows.Media.Color Color7 {
            get {
                return ((global::System.Windows.Media.Color)(this.GetValue(Color7Property)));
            }
            set {
                // Sends the new colour to register 18 through the callback attached to
                // Color7Property.
                this.SetValue(Color7Property, value);
            }
        }
    }
}
