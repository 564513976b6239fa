using System;
using System.Collections.Generic;
using WelvoVan.Media;
using WelvoVan.Media.Wpf;
using WelvoVan.NativeCore;

namespace WelvoVan.Services.RenderPipeline
{
    /// <summary>
    /// Orchestrates a layer-stack composite on the GPU via <see cref="NativeGpuCompositor"/>.
    /// Mirrors <see cref="StackBlender"/>'s main loop one step up the chain: CPU pixel
    /// pipeline becomes a GPU pipeline, with a single readback at the end of each frame.
    ///
    /// Design notes:
    /// <list type="bullet">
    ///   <item>The native compositor is created once, on first use, and kept until
    ///         <see cref="Dispose"/>; do not create one of these per frame.</item>
    ///   <item>Per frame: BeginFrame -> for each layer: convert via FrameConverter +
    ///         DrawLayer -> EndFrameReadback. The frame returned to CPU lands in the
    ///         caller-supplied FrameSurface.</item>
    ///   <item>If the NativeGpuCompositor cannot be created (no GPU, headless, etc.) or
    ///         EnsureSize fails, the composite methods report failure so the caller can
    ///         fall back to another path.</item>
    /// </list>
    /// </summary>
    public sealed class GpuStackCompositor : IDisposable
    {
        NativeGpuCompositor _native;
        bool _initAttempted;
        bool _disposed;

        public bool IsAvailable => _native != null && _native.IsReady;

        /// <summary>
        /// Unified layer input — one entry per composite layer, regardless of whether it
        /// contributes video pixels, text pixels, or both. <see cref="Entry"/> drives the
        /// layer parameters; <see cref="PreconvertedSurface"/> supplies BGRA pixel data
        /// when present, in which case no conversion is performed.
        /// </summary>
        public readonly struct UnifiedLayerInput
        {
            public readonly LayerVideoEntry Entry;
            public readonly FrameSurface PreconvertedSurface;
            public UnifiedLayerInput(LayerVideoEntry entry, FrameSurface preconvertedSurface = null)
            {
                Entry = entry;
                PreconvertedSurface = preconvertedSurface;
            }
        }

        /// <summary>
        /// Unified composite — every layer in the stack is processed in pure array order
        /// regardless of whether it contributes video or text pixels.
        /// </summary>
        public unsafe bool TryCompositeUnified(
            IReadOnlyList<UnifiedLayerInput> layers,
            FrameSurface targetSurface,
            int width,
            int height,
            FrameSurfacePool scratchPool,
            Func<int, int, int, int, int, FrameConverter> getConverter)
        {
            if (_disposed) return false;

            // Creation is tried only once per instance. If it fails, _native stays null, so this
            // call and every later one return false without trying again, and the caller falls
            // back every frame.
            if (!_initAttempted)
            {
                _initAttempted = true;
                _native = NativeGpuCompositor.TryCreate(width, height);
            }
            // EnsureSize runs on every call, so one instance can serve frames of different sizes.
            // A size change after a successful create goes through this check, not through
            // TryCreate.
            if (_native == null || !_native.EnsureSize(width, height)) return false;

            if (!_native.BeginFrame()) return false;

            for (int i = 0; i < layers.Count; i++)
            {
                var spec = layers[i];
                var entry = spec.Entry;
                var p = BuildLayerParams(entry);

                // A preconverted surface wins over entry.Frame. A layer with neither is skipped,
                // but it still goes through BuildLayerParams, so Entry must not be null.
                if (spec.PreconvertedSurface != null)
                {
                    // Caller already has BGRA pixel data: upload directly.
                    var surf = spec.PreconvertedSurface;
                    // The preconverted surface is drawn at its own size, with a stride of Width *
                    // 4. This assumes tightly packed BGRA rows with no padding.
                    if (!_native.DrawLayer((byte*)surf.Pointer, surf.Width, surf.Height, surf.Width * 4, ref p)) return false;
                }
                else if (entry.Frame != null)
                {
                    // Video layer: convert the frame to a flat scratch surface, upload.
                    var frame = entry.Frame;
                    // The conversion size depends on the layer scale as well as the canvas size.
                    // The scratch buffer and the draw size use this fitted size, not the source
                    // frame size.
                    var (fitW, fitH) = StackBlender.ComputeConversionSize(
                        frame.Width, frame.Height, width, height, entry.ScaleX, entry.ScaleY);
                    var converter = getConverter(frame.Width, frame.Height, frame.PixelFormat, fitW, fitH);
                    var scratch = scratchPool.Acquire(fitW, fitH);
                    try
                    {
                        converter.ConvertToBgra(frame, scratch.Pointer, fitW, fitH);
                        // An early return here leaves the frame begun but never read back. The
                        // finally block still returns the scratch surface to the pool.
                        if (!_native.DrawLayer((byte*)scratch.Pointer, fitW, fitH, fitW * 4, ref p)) return false;
                    }
                    finally
                    {
                        // The scratch surface goes back to the pool right after DrawLayer. This
                        // only works if DrawLayer has finished reading the pixels by the time it
                        // returns.
                        scratchPool.Return(scratch);
                    }
                }
            }

            // This is the single readback of the frame. It writes width * 4 bytes per row into
            // targetSurface, so the target must hold at least width by height BGRA pixels.
            return _native.EndFrameReadback((byte*)targetSurface.Pointer, width * 4);
        }

        /// <summary>
        /// Composites <paramref name="stack"/>[startIndex..] over a freshly cleared GPU base
        /// and reads the result back into <paramref name="targetSurface"/>. If
        /// <paramref name="clearToBlack"/> is false the caller's <paramref name="targetSurface"/>
        /// content is preloaded as the initial base layer instead.
        /// </summary>
        public unsafe bool TryComposite(
            IReadOnlyList<LayerVideoEntry> stack,
            int startIndex,
            bool clearToBlack,
            FrameSurface targetSurface,
            int width,
            int height,
            FrameSurfacePool scratchPool,
            Func<int, int, int, int, int, FrameConverter> getConverter)
        {
            if (_disposed) return false;

            if (!_initAttempted)
            {
                _initAttempted = true;
                _native = NativeGpuCompositor.TryCreate(width, height);
            }
            if (_native == null || !_native.EnsureSize(width, height)) return false;

            if (clearToBlack)
            {
                if (!_native.BeginFrame()) return false;
            }
            else
            {
                // BeginFrame is called on both branches. On this branch, the target's current
                // pixels are drawn next as the base layer, so their contents matter here.
                if (!_native.BeginFrame()) return false;

                var baseParams = NC_GpuLayerParams.Default;
                // The base layer uses default parameters, so the existing content is drawn once
                // before any layer from startIndex on. Its stride of width * 4 assumes
                // targetSurface is packed at the canvas size.
                if (!_native.DrawLayer((byte*)targetSurface.Pointer, width, height, width * 4, ref baseParams)) return false;
            }

            for (int i = startIndex; i < stack.Count; i++)
            {
                var entry = stack[i];
                var frame = entry.Frame;
                // Entries without a frame add nothing on this path. Text-only layers need
                // TryCompositeUnified instead.
                if (frame == null) continue;

                var (fitW, fitH) = StackBlender.ComputeConversionSize(
                    frame.Width, frame.Height, width, height, entry.ScaleX, entry.ScaleY);
                var converter = getConverter(frame.Width, frame.Height, frame.PixelFormat, fitW, fitH);
                var scratch = scratchPool.Acquire(fitW, fitH);
                try
                {
                    converter.ConvertToBgra(frame, scratch.Pointer, fitW, fitH);
                    // Here the parameters are built after conversion, the reverse of the unified
                    // path. Neither step depends on the other, so the order has no effect on the
                    // result.
                    var p = BuildLayerParams(entry);
                    if (!_native.DrawLayer((byte*)scratch.Pointer, fitW, fitH, fitW * 4, ref p)) return false;
                }
                finally
                {
                    scratchPool.Return(scratch);
                }
            }

            return _native.EndFrameReadback((byte*)targetSurface.Pointer, width * 4);
        }

        /// <summary>
        /// Build a <see cref="NC_GpuLayerParams"/> for one layer from a
        /// <see cref="LayerVideoEntry"/>: transform, source region, crop, opacity and blend,
        /// colour correction, chromakey, transition, blur, film grain and vignette. Gamma,
        /// film-grain size and vignette midpoint/feather fall back to defaults when unset.
        /// </summary>
        public static NC_GpuLayerParams BuildLayerParams(LayerVideoEntry entry)
        {
            return new NC_GpuLayerParams
            {
                PosX               = (float)entry.PositionX,
                PosY               = (float)entry.PositionY,
                ScaleX             = (float)entry.ScaleX,
                ScaleY             = (float)entry.ScaleY,
                RotationDeg        = (float)entry.RotationDegrees,
                FlipH              = entry.FlipH ? 1 : 0,
                FlipV              = entry.FlipV ? 1 : 0,
                SrcX0              = entry.Src.X0,
                SrcY0              = entry.Src.Y0,
                SrcX1              = entry.Src.X1,
                SrcY1              = entry.Src.Y1,
                CropCornerRadius   = entry.CropCornerRadius,
                CropFeather        = entry.CropFeather,
                Opacity            = entry.Opacity,
                BlendMode          = StackBlender.ToBlendKind(entry.BlendMode),
                HasAlpha           = entry.HasAlpha ? 1 : 0,
                Brightness         = entry.Brightness,
                Contrast           = entry.Contrast,
                Saturation         = entry.Saturation,
                Temperature        = entry.Temperature,
                Tint               = entry.Tint,
                Exposure           = entry.Exposure,
                Gamma              = entry.Gamma > 0.001f ? entry.Gamma : 1f,
                Hue                = entry.Hue,
                Grayscale          = entry.Grayscale,
                Sepia              = entry.Sepia,
                InvertColors       = entry.InvertColors ? 1 : 0,
                SharpenAmount      = entry.SharpenAmount,
                PixelateSize       = entry.PixelateSize,
                ChromakeyEnabled   = entry.ChromakeyEnabled ? 1 : 0,
                ChromakeyR         = entry.ChromakeyR,
                ChromakeyG         = entry.ChromakeyG,
                ChromakeyB         = entry.ChromakeyB,
                ChromakeySimilarity = entry.ChromakeySimilarity,
                ChromakeySmoothness = entry.ChromakeySmoothness,
                TransitionKind     = NativeGpuCompositor.MapTransitionKind(entry.TransitionKind),
                TransitionProgress = entry.TransitionProgress,
                IsTransitionOutgoing = entry.IsTransitionOutgoing ? 1 : 0,
                BlurRadius         = entry.BlurRadius,
                FilmGrainAmount    = entry.FilmGrainAmount,
                FilmGrainSize      = entry.FilmGrainSize > 0.01f ? entry.FilmGrainSize : 1f,
                FilmGrainColor     = entry.FilmGrainColor ? 1 : 0,
                FilmGrainSeed      = entry.FilmGrainSeed,
                VignetteAmount     = entry.VignetteAmount,
                VignetteMidpoint   = entry.VignetteMidpoint > 0f ? entry.VignetteMidpoint : 50f,
                VignetteRoundness  = entry.VignetteRoundness,
                VignetteFeather    = entry.VignetteFeather > 0f ? entry.VignetteFeather : 50f,
            };
        }

        /// <summary>
        /// Dispose is idempotent. Once it has run, both composite methods return false, because
        /// they check _disposed before any native call.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _native?.Dispose();
            _native = null;
        }
    }
}
