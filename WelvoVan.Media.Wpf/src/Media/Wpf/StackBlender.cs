/*
 * Composites BGRA layer frames onto a destination frame, sampling the source bilinearly and
 * splitting output rows across Parallel.For, and it always writes destination alpha as 255.
 * DrawTransformed is the general entry point. An unrotated layer becomes a normalized destination
 * rectangle handed to DrawScaled, while a rotated layer is inverse-mapped pixel by pixel in its
 * own loop. Both loops run the same per-pixel sequence: transition clipping through
 * ShouldClipTransitionPixel, a bilinear fetch, optional ApplyColorAdjustments, ApplyBlend for the
 * non-normal modes chosen by ToBlendKind, then source-over with layer alpha times opacity.
 * ComputeFittedSize supplies the aspect-preserving box both paths scale from, and
 * IsSimpleFullOpaque, ComputeConversionSize and FillBlack serve callers that decide on, size and
 * clear frames.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using App.Strings;

namespace WelvoVan.Media.Wpf
{
    /// <summary>
    /// Software compositor for BGRA layer frames: scales, rotates, color-adjusts and blends
    /// source layers onto an opaque destination frame, processing output rows in parallel.
    /// </summary>
    public static class StackBlender
    {
        // === Public API ===

        /// <summary>
        /// Size of the source fitted inside the canvas while preserving its aspect ratio.
        /// </summary>
        public static (double, double) ComputeFittedSize(int srcW, int srcH, int canvasW, int canvasH)
        {
            // Any non-positive dimension skips the fit and returns the canvas size instead, with
            // each side raised to at least 1, so the result is never zero or negative.
            if (srcW <= 0 || srcH <= 0 || canvasW <= 0 || canvasH <= 0)
            {
                return (Math.Max(1, canvasW), Math.Max(1, canvasH));
            }

            // The smaller ratio makes the source touch the canvas on one axis and fit inside it on
            // the other. For example, 1920x1080 in a 1000x1000 canvas gives min(0.5208, 0.9259),
            // so (1000, 562.5). The results stay fractional for the callers' sub-pixel math.
            double fitScale = Math.Min((double)canvasW / srcW, (double)canvasH / srcH);
            return (srcW * fitScale, srcH * fitScale);
        }

        /// <summary>
        /// Even-sized conversion target: the fitted width enlarged by the largest transform scale,
        /// capped at the source size, with the height following the source aspect ratio.
        /// </summary>
        public static (int outputW, int outputH) ComputeConversionSize(
            int srcW, int srcH, int canvasW, int canvasH, double scaleX, double scaleY)
        {
            // Without a usable source size the canvas is used instead. '& ~1' clears the low bit
            // so each side is even (1281 becomes 1280), and Max keeps both sides at least 2.
            if (srcW <= 0 || srcH <= 0)
            {
                return (Math.Max(2, canvasW & ~1), Math.Max(2, canvasH & ~1));
            }

            (double fittedW, _) = ComputeFittedSize(srcW, srcH, canvasW, canvasH);

            // The factor is floored at 1, so scales below 1 never shrink the target, and a
            // mirrored (negative) scale counts by its magnitude.
            double targetScale = Math.Max(1.0, Math.Max(Math.Abs(scaleX), Math.Abs(scaleY)));
            // The width is the fitted width times that factor, kept within 2..source width. For
            // example, a 1920x1080 source on a 1280x720 canvas at scale 1.5 gives 1280*1.5 = 1920.
            int outputW = Math.Clamp((int)Math.Round(fittedW * targetScale), 2, Math.Max(2, srcW));
            // An odd width is raised by one unless that would pass the source width, so 1001
            // becomes 1002.
            if (outputW % 2 != 0) outputW = Math.Min(Math.Max(2, srcW), outputW + 1);
            // The height follows the source aspect from the final width, not from the fitted
            // height. A width of 1920 on a 16:9 source gives round(1920*0.5625) = 1080, and then
            // the same even step and source-height cap apply.
            int outputH = Math.Clamp((int)Math.Round(outputW * ((double)srcH / srcW)), 2, Math.Max(2, srcH));
            if (outputH % 2 != 0) outputH = Math.Min(Math.Max(2, srcH), outputH + 1);
            return (outputW, outputH);
        }

        // Blend mode identifiers returned by ToBlendKind.
        private const int BlendNormal = 0;
        /// <summary>
        /// ApplyBlend has a case for each value from here to BlendExclusion. BlendNormal has none,
        /// so both draw paths skip ApplyBlend for it and use plain source-over.
        /// </summary>
        private const int BlendMultiply = 1;
        private const int BlendScreen = 2;
        private const int BlendOverlay = 3;
        private const int BlendHardLight = 4;
        private const int BlendSoftLight = 5;
        private const int BlendColorDodge = 6;
        private const int BlendColorBurn = 7;
        private const int BlendDarken = 8;
        private const int BlendLighten = 9;
        private const int BlendDifference = 10;
        private const int BlendExclusion = 11;

        /// <summary>
        /// Returns true when the layer is an opaque, unadjusted, untransformed full-frame layer
        /// whose source and destination rectangles both cover the whole frame.
        /// </summary>
        public static bool IsSimpleFullOpaque(LayerVideoEntry entry, int canvasW = 0, int canvasH = 0)
        {
            // An alpha channel, or an opacity below 0.999, means the layer can show what lies
            // beneath it.
            if (entry.HasAlpha || entry.Opacity < 0.999f) return false;
            if (entry.BlurRadius > 0.01f) return false;
            // The aspect check runs only when the caller passes both canvas sizes and the frame
            // has a positive height, so with the default zeros it is skipped. A width-to-height
            // ratio that differs by more than 0.01 would not fill the canvas once fitted.
            if (canvasW > 0 && canvasH > 0 && entry.Frame != null && entry.Frame.Height > 0)
            {
                double srcAspect = (double)entry.Frame.Width / entry.Frame.Height;
                double canvasAspect = (double)canvasW / canvasH;
                if (Math.Abs(srcAspect - canvasAspect) > 0.01) return false;
            }
            // Blend-mode acceptance is left to LayerOcclusion.IsNormalBlend. The rotation and
            // color checks below use the same tolerances as the draw paths: 0.01 degrees and
            // 0.001.
            if (!LayerOcclusion.IsNormalBlend(entry.BlendMode)) return false;
            if (entry.FlipH || entry.FlipV) return false;
            if (Math.Abs(entry.RotationDegrees) > 0.01) return false;
            if (Math.Abs(entry.Brightness) > 0.001f ||
                Math.Abs(entry.Contrast) > 0.001f ||
                Math.Abs(entry.Saturation) > 0.001f ||
                Math.Abs(entry.Temperature) > 0.001f ||
                Math.Abs(entry.Tint) > 0.001f ||
                entry.InvertColors) return false;
            // A named transition still in progress clips pixels, so it disqualifies the layer. At
            // progress 0.999 or more the layer counts as fully shown, which matches the incoming
            // cut-off in ShouldClipTransitionPixel.
            if (!string.IsNullOrEmpty(entry.TransitionKind) && entry.TransitionProgress < 0.999f) return false;

            // Both rectangles are in normalized 0..1 frame units, and each must span (0,0)-(1,1)
            // within 0.001.
            RectF dst = entry.Dest;
            if (Math.Abs(dst.X0) > 0.001f || Math.Abs(dst.Y0) > 0.001f ||
                Math.Abs(dst.X1 - 1f) > 0.001f || Math.Abs(dst.Y1 - 1f) > 0.001f)
                return false;

            RectF src = entry.Src;
            return Math.Abs(src.X0) <= 0.001f && Math.Abs(src.Y0) <= 0.001f &&
                   Math.Abs(src.X1 - 1f) <= 0.001f && Math.Abs(src.Y1 - 1f) <= 0.001f;
        }

        /// <summary>
        /// Maps a blend-mode name to one of the Blend constants. Null, empty, 'Normal' in any case
        /// and any unrecognized name all give BlendNormal. Other names match case-insensitively and
        /// use underscores, so 'Hard_Light' gives BlendHardLight while 'hardlight' falls back to
        /// normal.
        /// </summary>
        public static int ToBlendKind(string blendMode)
        {
            if (string.IsNullOrEmpty(blendMode)) return BlendNormal;
            if (string.Equals(blendMode, "Normal", StringComparison.OrdinalIgnoreCase)) return BlendNormal;
            switch (blendMode.ToLowerInvariant())
            {
                case "multiply": return BlendMultiply;
                case "screen": return BlendScreen;
                case "overlay": return BlendOverlay;
                case "hard_light": return BlendHardLight;
                case "soft_light": return BlendSoftLight;
                case "color_dodge": return BlendColorDodge;
                case "color_burn": return BlendColorBurn;
                case "darken": return BlendDarken;
                case "lighten": return BlendLighten;
                case "difference": return BlendDifference;
                case "exclusion": return BlendExclusion;
                default: return BlendNormal;
            }
        }

        /// <summary>
        /// Adjusts one pixel's RGB in place, in a fixed order: invert, then contrast and
        /// brightness, then saturation, then temperature and tint. Each amount may be a fraction or
        /// a percentage: a magnitude above 1 is divided by 100, so 50 and 0.5 mean the same, while
        /// exactly 1 stays 1. Every stage clamps back to 0..255, so later stages see values that
        /// are already clipped.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void ApplyColorAdjustments(
            ref int r, ref int g, ref int b,
            float brightness, float contrast, float saturation,
            float temperature, float tintValue, bool invert)
        {
            // Inversion runs first, so every later adjustment acts on the inverted colors.
            if (invert)
            {
                r = 255 - r;
                g = 255 - g;
                b = 255 - b;
            }

            float bri = Math.Abs(brightness) > 1f ? brightness / 100f : brightness;
            float con = Math.Abs(contrast) > 1f ? contrast / 100f : contrast;
            float sat = Math.Abs(saturation) > 1f ? saturation / 100f : saturation;
            float temp = Math.Abs(temperature) > 1f ? temperature / 100f : temperature;
            float tint = Math.Abs(tintValue) > 1f ? tintValue / 100f : tintValue;

            if (Math.Abs(con) > 0.001f || Math.Abs(bri) > 0.001f)
            {
                // Contrast pivots around mid-gray 128. Positive amounts steepen the curve up to a
                // factor of 3 at 1, and negative amounts flatten it down to 0 at -1. With contrast
                // 0.5 (factor 2) and no brightness, r = 200 becomes 72*2 + 128 = 272, which clamps
                // to 255.
                float cFactor = con >= 0f ? 1f + con * 2f : 1f + con;
                // Brightness shifts every channel by up to a full 255; for example, 0.2 adds 51.
                float bOffset = bri * 255f;
                r = (int)Math.Clamp((r - 128) * cFactor + 128f + bOffset, 0f, 255f);
                g = (int)Math.Clamp((g - 128) * cFactor + 128f + bOffset, 0f, 255f);
                b = (int)Math.Clamp((b - 128) * cFactor + 128f + bOffset, 0f, 255f);
            }

            if (Math.Abs(sat) > 0.001f)
            {
                // Saturation of -1 or lower gives factor 0, which is pure gray at the luma.
                // Positive amounts push channels away from luma; for example, 0.5 moves each
                // channel 1.5 times as far.
                float satFactor = Math.Max(0f, 1f + sat);
                // The luma weights 77+150+29 sum to 256, so the shift by 8 yields a weighted
                // average in 0..255.
                int luma = (r * 77 + g * 150 + b * 29) >> 8;
                r = (int)Math.Clamp(luma + (r - luma) * satFactor, 0f, 255f);
                g = (int)Math.Clamp(luma + (g - luma) * satFactor, 0f, 255f);
                b = (int)Math.Clamp(luma + (b - luma) * satFactor, 0f, 255f);
            }

            if (Math.Abs(temp) > 0.001f || Math.Abs(tint) > 0.001f)
            {
                // Temperature trades red against blue by up to 30 levels each, so temperature 1
                // gives red +30 and blue -30. Tint only adds to or takes from green.
                float warmth = temp * 30f;
                float tintAmount = tint * 30f;
                r = (int)Math.Clamp(r + warmth, 0f, 255f);
                b = (int)Math.Clamp(b - warmth, 0f, 255f);
                g = (int)Math.Clamp(g + tintAmount, 0f, 255f);
            }
        }

        /// <summary>
        /// Decides whether a destination pixel is left untouched by a transition; true means skip
        /// the pixel. Position is normalized by the frame size, and each kind compares it with
        /// progress in 0..1. For each recognized kind the outgoing test is the complement of the
        /// incoming one, so the two layers split the frame between them. For a right wipe at
        /// progress 0.25, the incoming layer covers nx &lt;= 0.25 and the outgoing layer keeps the
        /// rest. Unrecognized kinds clip nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool ShouldClipTransitionPixel(
            int pixelX,
            int pixelY,
            int width,
            int height,
            string kind,
            float progress,
            bool isOutgoing = false)
        {
            if (string.IsNullOrEmpty(kind)) return false;
            // Nothing is clipped at the ends of the range: an incoming layer at progress 0.999 or
            // more is drawn whole, and an outgoing layer at 0.001 or less is still drawn whole.
            if (!isOutgoing && progress >= 0.999f) return false;
            if (isOutgoing && progress <= 0.001f) return false;

            // Kinds are matched case-insensitively against literal names and against further names
            // from StringTable.
            string normalized = kind.ToLowerInvariant();
            float nx = (float)pixelX / width;
            float ny = (float)pixelY / height;

            if (normalized == "wipe_left" || normalized == "wipeleft" ||
                normalized == StringTable.StringAt19())
            {
                // This wipe reveals the incoming layer from the right edge, where nx >= 1 -
                // progress; at progress 0.25 that is the rightmost quarter.
                return isOutgoing ? nx >= 1f - progress : 1f - nx > progress;
            }

            if (normalized == "wiperight" || normalized == StringTable.StringAt20() ||
                normalized == "wipe_right")
            {
                return isOutgoing ? nx <= progress : nx > progress;
            }

            if (normalized == StringTable.StringAt21() || normalized == "wipe_up" ||
                normalized == "wipeup")
            {
                // The vertical wipes mirror the horizontal ones using ny: this one reveals from
                // the bottom, and the next one from the top.
                return isOutgoing ? ny >= 1f - progress : 1f - ny > progress;
            }

            if (normalized == "wipe_down" || normalized == "wipedown" ||
                normalized == StringTable.StringAt22())
            {
                return isOutgoing ? ny <= progress : ny > progress;
            }

            if (normalized == StringTable.StringAt16() || normalized == StringTable.StringAt28() ||
                normalized == StringTable.StringAt30())
            {
                // For the radial open, distance from the frame center divided by the half-diagonal
                // runs from 0 at the center to 1 at the corners. The incoming layer shows inside
                // the circle whose relative radius equals progress.
                float cx = width * 0.5f;
                float cy = height * 0.5f;
                float maxR = MathF.Sqrt(cx * cx + cy * cy);
                float dist = MathF.Sqrt((pixelX - cx) * (pixelX - cx) +
                                        (pixelY - cy) * (pixelY - cy));
                return isOutgoing ? (dist / maxR) <= progress : (dist / maxR) > progress;
            }

            if (normalized == StringTable.StringAt25() || normalized == "circle_close")
            {
                float cx = width * 0.5f;
                float cy = height * 0.5f;
                float maxR = MathF.Sqrt(cx * cx + cy * cy);
                float dist = MathF.Sqrt((pixelX - cx) * (pixelX - cx) +
                                        (pixelY - cy) * (pixelY - cy));
                // In the closing variant the incoming layer shows where the relative distance is
                // at least 1 - progress, so it grows inward from the corners.
                return isOutgoing ? (dist / maxR) >= 1f - progress : (1f - dist / maxR) > progress;
            }

            if (normalized == StringTable.StringAt31() || normalized == StringTable.StringAt34())
            {
                // Each diagonal sweep averages the two normalized coordinates into 0..1. Here the
                // value is 0 at the top-left corner and 1 at the bottom-right, so the incoming
                // layer spreads from the top-left. The next three blocks start from the
                // bottom-right, top-right and bottom-left corners.
                float diagonal = (nx + ny) * 0.5f;
                return isOutgoing ? diagonal <= progress : diagonal > progress;
            }

            if (normalized == StringTable.StringAt35() || normalized == StringTable.StringAt36())
            {
                float diagonal = (2f - nx - ny) * 0.5f;
                return isOutgoing ? diagonal <= progress : diagonal > progress;
            }

            if (normalized == StringTable.StringAt23() || normalized == StringTable.StringAt33())
            {
                float diagonal = (1f - nx + ny) * 0.5f;
                return isOutgoing ? diagonal <= progress : diagonal > progress;
            }

            if (normalized == StringTable.StringAt37() || normalized == StringTable.StringAt38())
            {
                float diagonal = (nx + 1f - ny) * 0.5f;
                return isOutgoing ? diagonal <= progress : diagonal > progress;
            }

            if (normalized == StringTable.StringAt29())
            {
                float cx = width * 0.5f;
                float cy = height * 0.5f;
                // Atan2 returns -pi..pi; adding pi maps that to 0..2pi, and dividing by 2pi maps
                // it to 0..1. With y growing downward, 0 points left of the center and the visible
                // wedge grows through the top, so progress 0.25 shows the upper-left quadrant.
                float angle = MathF.Atan2(pixelY - cy, pixelX - cx) + MathF.PI;
                float normalizedAngle = angle / (2f * MathF.PI);
                return isOutgoing ? normalizedAngle <= progress : normalizedAngle > progress;
            }

            return false;
        }

        // === Hot path: scaled draw (non-unity transforms) ===

        public static unsafe void DrawScaled(
            byte* src, int srcW, int srcH,
            byte* dst, int dstW, int dstH,
            RectF dstRect, RectF srcRect,
            float opacity, string blendMode, bool hasAlpha,
            bool flipH = false, bool flipV = false,
            float brightness = 0f, float contrast = 0f, float saturation = 0f,
            float temperature = 0f, float tint = 0f, bool invert = false,
            string transitionKind = null, float transitionProgress = 1f, bool isTransitionOutgoing = false,
            double centerPointX = 0.0, double centerPointY = 0.0)
        {
            // Draws srcRect of the source stretched into dstRect of the destination, both
            // rectangles normalized 0..1. Both buffers are BGRA at 4 bytes per pixel, with rows
            // packed at width*4. Opacity becomes a 0..256 fixed-point factor (0.5 gives 128), and
            // a layer at zero opacity draws nothing.
            int blendKind = ToBlendKind(blendMode);
            int opacityScale = (int)Math.Round(Math.Clamp(opacity, 0f, 1f) * 256.0);
            if (opacityScale <= 0) return;

            bool needsColorAdjust =
                Math.Abs(brightness) > 0.001f || Math.Abs(contrast) > 0.001f ||
                Math.Abs(saturation) > 0.001f || Math.Abs(temperature) > 0.001f ||
                Math.Abs(tint) > 0.001f || invert;

            // Corners may arrive in either order, so min and max give the pixel-space edges before
            // any rounding.
            float leftF = MathF.Min(dstRect.X0, dstRect.X1) * dstW;
            float topF = MathF.Min(dstRect.Y0, dstRect.Y1) * dstH;
            float rightF = MathF.Max(dstRect.X0, dstRect.X1) * dstW;
            float bottomF = MathF.Max(dstRect.Y0, dstRect.Y1) * dstH;

            // Both edges round up, so the drawn columns run from ceil(left) up to but not
            // including ceil(right). For example, left 10.3 and right 20.7 draw columns 11 through
            // 20. Clamping keeps the span on the frame when the rectangle hangs off an edge.
            int destLeft = Math.Clamp((int)MathF.Ceiling(leftF), 0, dstW);
            int destTop = Math.Clamp((int)MathF.Ceiling(topF), 0, dstH);
            int dstRight = Math.Clamp((int)MathF.Ceiling(rightF), 0, dstW);
            int dstBottom = Math.Clamp((int)MathF.Ceiling(bottomF), 0, dstH);

            float destWidthF = rightF - leftF;
            float destHeightF = bottomF - topF;
            // Rectangles thinner than a ten-thousandth of a pixel are dropped here, before those
            // widths are used as divisors below.
            if (destWidthF <= 0.0001f || destHeightF <= 0.0001f) return;

            int rectHeight = dstBottom - destTop;
            int spanWidth = dstRight - destLeft;
            // After clamping, a rectangle that lies fully off the frame leaves an empty span.
            if (rectHeight <= 0 || spanWidth <= 0) return;

            // Whole-frame fast path: unity source rect, unity destination rect, no blend/alpha/opacity/color/transitions.
            bool isUnityDst = Math.Abs(dstRect.X0) <= 0.001f && Math.Abs(dstRect.Y0) <= 0.001f &&
                              Math.Abs(dstRect.X1 - 1f) <= 0.001f && Math.Abs(dstRect.Y1 - 1f) <= 0.001f;
            bool isUnitySrc = Math.Abs(srcRect.X0) <= 0.001f && Math.Abs(srcRect.Y0) <= 0.001f &&
                              Math.Abs(srcRect.X1 - 1f) <= 0.001f && Math.Abs(srcRect.Y1 - 1f) <= 0.001f;
            // Whole-frame opaque draws skip per-pixel compositing. Equal sizes copy the buffer
            // outright, and any other size is resampled over the full frame by MemoryCopyRegion.
            if (blendKind == BlendNormal && !hasAlpha && !needsColorAdjust &&
                !flipH && !flipV &&
                string.IsNullOrEmpty(transitionKind) &&
                destLeft == 0 && destTop == 0 && dstRight == dstW && dstBottom == dstH &&
                isUnityDst && isUnitySrc && opacityScale >= 256)
            {
                if (srcW == dstW && srcH == dstH)
                {
                    // The byte count, width*height*4, is computed in long so large frames do not
                    // overflow int.
                    Buffer.MemoryCopy(src, dst, (long)dstW * dstH * 4, (long)dstW * dstH * 4);
                    return;
                }
                MemoryCopyRegion(src, srcW, srcH, dst, dstW, dstH,
                                  destLeft, destTop, dstRight, dstBottom);
                return;
            }

            float srcWidth = srcRect.X1 - srcRect.X0;
            float srcHeight = srcRect.Y1 - srcRect.Y0;
            // These are source pixels advanced per destination pixel; a full-width crop of a 1920
            // source drawn 960 wide steps by 2.
            float srcStepX = srcWidth * srcW / destWidthF;
            float srcStepY = srcHeight * srcH / destHeightF;

            // Flipped layers walk the source backwards from the opposite edge.
            float srcX = flipH ? srcRect.X1 : srcRect.X0;
            float srcY = flipV ? srcRect.Y1 : srcRect.Y0;
            if (flipH) srcStepX = -srcStepX;
            if (flipV) srcStepY = -srcStepY;

            // This is the source coordinate lined up with the first whole destination column. The
            // partial pixel between leftF and destLeft is skipped in source units. With a flip,
            // the walk starts at the right or bottom edge with a negative step.
            float srcStartX = srcX * srcW + (destLeft - leftF) * srcStepX;
            float srcStartY = srcY * srcH + (destTop - topF) * srcStepY;
            bool opaqueSource = !hasAlpha;

            nint sourcePtr = (nint)src;
            nint destPtr = (nint)dst;

            // Each iteration computes and writes only its own destination row, so rows share no
            // written pixels.
            Parallel.For(0, rectHeight, rowIndex =>
            {
                byte* srcRowBase = (byte*)sourcePtr;
                byte* dstRowBase = (byte*)destPtr;

                int dstY = destTop + rowIndex;
                // The +0.5 samples each destination row at its center. With step 2 and start 0,
                // row 0 reads source y 1.0 and row 1 reads 3.0.
                float currY = srcStartY + (rowIndex + 0.5f) * srcStepY;

                // The integer row and the next one are clamped to the image, so at the bottom edge
                // both are the last row. fy is the fraction toward the next row in 1/256 steps; y
                // 10.25 gives rows 10 and 11 with fy 64.
                int sy0 = Math.Clamp((int)currY, 0, srcH - 1);
                int sy1 = Math.Min(srcH - 1, sy0 + 1);
                int fy = Math.Clamp((int)((currY - sy0) * 256.0f), 0, 256);
                int ify = 256 - fy;
                byte* row0 = srcRowBase + (long)sy0 * srcW * 4;
                byte* row1 = srcRowBase + (long)sy1 * srcW * 4;
                byte* dstRow = dstRowBase + (long)dstY * dstW * 4;

                for (int px = 0; px < spanWidth; px++)
                {
                    int dstX = destLeft + px;

                    // Transition clipping uses whole-frame destination coordinates, so the wipe
                    // geometry is relative to the full frame, not to the layer's rectangle.
                    if (ShouldClipTransitionPixel(dstX, dstY, dstW, dstH,
                        transitionKind, transitionProgress, isTransitionOutgoing))
                    {
                        continue;
                    }

                    float currX = srcStartX + (px + 0.5f) * srcStepX;

                    int sx0 = Math.Clamp((int)currX, 0, srcW - 1);
                    int sx1 = Math.Min(srcW - 1, sx0 + 1);
                    int fx = Math.Clamp((int)((currX - sx0) * 256.0f), 0, 256);
                    int ifx = 256 - fx;

                    int off00 = sx0 * 4, off01 = sx1 * 4;
                    int sb00 = row0[off00], sg00 = row0[off00 + 1], sr00 = row0[off00 + 2];
                    // Opaque sources ignore the stored fourth byte and count as alpha 255.
                    int sa00 = opaqueSource ? 255 : row0[off00 + 3];
                    int sb10 = row0[off01], sg10 = row0[off01 + 1], sr10 = row0[off01 + 2];
                    int sa10 = opaqueSource ? 255 : row0[off01 + 3];
                    int sb01 = row1[off00], sg01 = row1[off00 + 1], sr01 = row1[off00 + 2];
                    int sa01 = opaqueSource ? 255 : row1[off00 + 3];
                    int sb11 = row1[off01], sg11 = row1[off01 + 1], sr11 = row1[off01 + 2];
                    int sa11 = opaqueSource ? 255 : row1[off01 + 3];

                    // Interpolation runs horizontally and then vertically in fixed point. Each
                    // pass multiplies by weights summing to 256, so the final shift by 16 returns
                    // values to 0..255, and the largest product, 255*256*256, fits in int.
                    int r0 = sr00 * ifx + sr10 * fx;
                    int g0 = sg00 * ifx + sg10 * fx;
                    int b0 = sb00 * ifx + sb10 * fx;
                    int a0 = sa00 * ifx + sa10 * fx;
                    int r1 = sr01 * ifx + sr11 * fx;
                    int g1 = sg01 * ifx + sg11 * fx;
                    int b1 = sb01 * ifx + sb11 * fx;
                    int a1 = sa01 * ifx + sa11 * fx;
                    int sr = (r0 * ify) + (r1 * fy) >> 16;
                    int sg = (g0 * ify) + (g1 * fy) >> 16;
                    int sb = (b0 * ify) + (b1 * fy) >> 16;
                    int sa = (a0 * ify) + (a1 * fy) >> 16;

                    // Adjustments run after interpolation and before blending, so blend modes see
                    // the adjusted layer color.
                    if (needsColorAdjust)
                    {
                        ApplyColorAdjustments(ref sr, ref sg, ref sb,
                            brightness, contrast, saturation, temperature, tint, invert);
                    }

                    // Effective alpha combines the sampled alpha with opacity, with rounding.
                    // Alpha 255 at opacity 0.5 (128) gives (32640+128)>>8 = 128, so source 200
                    // over destination 100 becomes (200*128 + 100*128 + 128)>>8 = 150.
                    int a = sa * opacityScale + 128 >> 8;
                    int invF = 256 - a;

                    byte* dp = dstRow + (long)dstX * 4;
                    int dbLocal = dp[0];
                    int dgLocal = dp[1];
                    int dr = dp[2];
                    // A blend mode replaces the source color with a mix of source and backdrop,
                    // read before the write. The result is then composited with the same alpha as
                    // normal mode.
                    if (blendKind != BlendNormal)
                    {
                        ApplyBlend(blendKind, ref sr, ref sg, ref sb, dr, dgLocal, dbLocal);
                    }

                    // Source-over in 8-bit: out = src*a + dst*(1-a).
                    dp[0] = (byte)Math.Clamp((sb * a + dbLocal * invF + 128) >> 8, 0, 255);
                    dp[1] = (byte)Math.Clamp((sg * a + dgLocal * invF + 128) >> 8, 0, 255);
                    dp[2] = (byte)Math.Clamp((sr * a + dr * invF + 128) >> 8, 0, 255);
                    // The destination alpha is always written as 255, so the output stays opaque
                    // whatever the layer's alpha.
                    dp[3] = 255;
                }
            });
        }

        /// <summary>
        /// Places a layer by offset, scale and rotation, all in destination pixels about the canvas
        /// center, after fitting it to the canvas with ComputeFittedSize. A negative scale acts as
        /// a flip on that axis and toggles any requested flip, and a zero scale is treated as 1.
        /// Layers rotated by at most 0.01 degrees go through DrawScaled, and other layers are
        /// inverse-mapped here.
        /// </summary>
        public static unsafe void DrawTransformed(
            byte* src, int srcW, int srcH,
            byte* dst, int dstW, int dstH,
            double posX, double posY,
            double scaleX, double scaleY,
            double rotationDegrees,
            RectF srcRect,
            float opacity, string blendMode, bool hasAlpha,
            bool flipH = false, bool flipV = false,
            float brightness = 0f, float contrast = 0f, float saturation = 0f,
            float temperature = 0f, float tint = 0f, bool invert = false,
            string transitionKind = null, float transitionProgress = 1f, bool isTransitionOutgoing = false,
            double centerPointX = 0.0, double centerPointY = 0.0)
        {
            bool flipHEffective = flipH ^ (scaleX < 0);
            bool flipVEffective = flipV ^ (scaleY < 0);

            double absScaleX = Math.Abs(scaleX != 0 ? scaleX : 1.0);
            double absScaleY = Math.Abs(scaleY != 0 ? scaleY : 1.0);

            double targetWD = dstW > 0 ? dstW : 1.0;
            double targetHD = dstH > 0 ? dstH : 1.0;
            (double mFitW, double mFitH) = ComputeFittedSize(srcW, srcH, dstW, dstH);

            if (Math.Abs(rotationDegrees) <= 0.01)
            {
                // Unrotated layers map exactly to a destination rectangle via DrawScaled.
                double mmCx = 0.5 + (posX + centerPointX * (1.0 - absScaleX)) / targetWD;
                double mmCy = 0.5 + (posY + centerPointY * (1.0 - absScaleY)) / targetHD;
                // The half extents are the fitted size times the scale, as a fraction of the
                // canvas.
                double mmHalfW = (absScaleX * (mFitW / targetWD)) / 2.0;
                double mmHalfH = (absScaleY * (mFitH / targetHD)) / 2.0;

                // A crop keeps its place in the layer, as the turned path below leaves it: only the
                // cropped part of the rectangle is drawn, mirrored with a flip.
                float cx0 = flipHEffective ? 1f - srcRect.X1 : srcRect.X0, cx1 = flipHEffective ? 1f - srcRect.X0 : srcRect.X1;
                float cy0 = flipVEffective ? 1f - srcRect.Y1 : srcRect.Y0, cy1 = flipVEffective ? 1f - srcRect.Y0 : srcRect.Y1;
                // The box corners are interpolated by the crop edges, mirrored under a flip. A
                // crop from 0.25 to 0.75 in x covers the middle half of the box. With a horizontal
                // flip, a crop from 0 to 0.5 covers the right half.
                var pixDstRect = new RectF(
                    (float)(mmCx - mmHalfW + 2 * mmHalfW * cx0),
                    (float)(mmCy - mmHalfH + 2 * mmHalfH * cy0),
                    (float)(mmCx - mmHalfW + 2 * mmHalfW * cx1),
                    (float)(mmCy - mmHalfH + 2 * mmHalfH * cy1));

                // The effective flips are passed on. The pivot is already folded into the
                // rectangle, so the center-point arguments are zero.
                DrawScaled(src, srcW, srcH, dst, dstW, dstH, pixDstRect, srcRect,
                    opacity, blendMode, hasAlpha, flipHEffective, flipVEffective,
                    brightness, contrast, saturation, temperature, tint, invert,
                    transitionKind, transitionProgress, isTransitionOutgoing, 0, 0);
                return;
            }

            int blendKind = ToBlendKind(blendMode);
            int opacityScale = (int)Math.Round(Math.Clamp(opacity, 0f, 1f) * 256.0);
            if (opacityScale <= 0) return;

            bool needsColorAdjust =
                Math.Abs(brightness) > 0.001f || Math.Abs(contrast) > 0.001f ||
                Math.Abs(saturation) > 0.001f || Math.Abs(temperature) > 0.001f ||
                Math.Abs(tint) > 0.001f || invert;

            // The source pivot lands on this destination point: canvas center plus offset plus
            // pivot. Rotation and scaling both happen about it.
            float centerX = dstW * 0.5f + (float)posX + (float)centerPointX;
            float centerY = dstH * 0.5f + (float)posY + (float)centerPointY;
            // These are destination pixels per source pixel; a 1920-wide source fitted to 1280 at
            // scale 1.5 gives 1.0.
            float scaleXFactor = (float)(absScaleX * (mFitW / Math.Max(1, srcW)));
            float scaleYFactor = (float)(absScaleY * (mFitH / Math.Max(1, srcH)));
            // The pivot is in canvas pixels at scale 1; the fitted size spans the whole source.
            float srcCenterX = srcW * 0.5f + (float)(centerPointX * srcW / mFitW);
            float srcCenterY = srcH * 0.5f + (float)(centerPointY * srcH / mFitH);

            // This is a forward rotation with y growing downward, so positive degrees turn the
            // layer clockwise on screen.
            float tRad = (float)(rotationDegrees * Math.PI / 180.0);
            float cosRotation = MathF.Cos(tRad);
            float sinRotation = MathF.Sin(tRad);

            float srcMinX = srcRect.X0 * srcW;
            float srcMaxX = srcRect.X1 * srcW;
            float srcMinY = srcRect.Y0 * srcH;
            float srcMaxY = srcRect.Y1 * srcH;

            float dx0 = srcMinX - srcCenterX, dy0 = srcMinY - srcCenterY;
            float dx1 = srcMaxX - srcCenterX, dy1 = srcMaxY - srcCenterY;

            // The four crop corners, taken relative to the pivot, are scaled, rotated and
            // translated to find the destination bounding box that the loop must scan.
            Span<float> bufX = stackalloc float[4] { dx0, dx1, dx1, dx0 };
            Span<float> bufY = stackalloc float[4] { dy0, dy0, dy1, dy1 };

            float tMinX = float.MaxValue, tMaxX = float.MinValue;
            float tMinY = float.MaxValue, tMaxY = float.MinValue;

            for (int l = 0; l < 4; l++)
            {
                float preX = bufX[l] * scaleXFactor;
                float preY = bufY[l] * scaleYFactor;

                float tx = (preX * cosRotation) - (preY * sinRotation) + centerX;
                float ty = (preX * sinRotation) + (preY * cosRotation) + centerY;

                if (tx < tMinX) tMinX = tx;
                if (tx > tMaxX) tMaxX = tx;
                if (ty < tMinY) tMinY = ty;
                if (ty > tMaxY) tMaxY = ty;
            }

            // Floor and ceiling widen the box to whole pixels before clamping to the frame;
            // spanHeight below counts columns and tRows counts rows.
            int destLeft = Math.Clamp((int)MathF.Floor(tMinX), 0, dstW);
            int destTop = Math.Clamp((int)MathF.Floor(tMinY), 0, dstH);
            int tRight = Math.Clamp((int)MathF.Ceiling(tMaxX), 0, dstW);
            int tBottom = Math.Clamp((int)MathF.Ceiling(tMaxY), 0, dstH);

            int spanHeight = tRight - destLeft;
            int tRows = tBottom - destTop;

            // A layer lying fully off the frame returns before any rows are scheduled.
            if (tRows <= 0 || spanHeight <= 0) return;
            bool opaqueSource = !hasAlpha;

            nint srcPtr = (nint)src;
            nint destPtr = (nint)dst;

            // Each iteration writes only its own destination row.
            Parallel.For(0, tRows, mmRow =>
            {
                byte* srcBase = (byte*)srcPtr;
                byte* dstBase = (byte*)destPtr;

                int dstY = destTop + mmRow;
                byte* dstRow = dstBase + (long)dstY * dstW * 4;

                for (int col = 0; col < spanHeight; col++)
                {
                    int curDstX = destLeft + col;

                    if (ShouldClipTransitionPixel(curDstX, dstY, dstW, dstH,
                        transitionKind, transitionProgress, isTransitionOutgoing))
                    {
                        continue;
                    }

                    // This is the inverse mapping. It takes the offset from the pivot, rotates it
                    // by the negative angle (the transposed matrix), divides by the scale, mirrors
                    // for flips, and finally adds the source pivot.
                    float preLocX = curDstX - centerX;
                    float preLocY = dstY - centerY;

                    float rotLocX = (preLocX * cosRotation) + (preLocY * sinRotation);
                    float rotLocY = (-preLocX * sinRotation) + (preLocY * cosRotation);

                    float localX = rotLocX / scaleXFactor;
                    float localY = rotLocY / scaleYFactor;

                    if (flipHEffective) localX = -localX;
                    if (flipVEffective) localY = -localY;

                    localX += srcCenterX;
                    localY += srcCenterY;

                    // Pixels inside the bounding box but outside the rotated crop fall outside the
                    // crop rectangle here and are left untouched; the upper bounds are exclusive.
                    if (localX < srcMinX || localX >= srcMaxX || localY < srcMinY || localY >= srcMaxY)
                        continue;

                    // Floor rather than truncation keeps the fractions non-negative, and clamping
                    // then pins the neighbor at the last column or row.
                    float slX = MathF.Floor(localX);
                    float slY = MathF.Floor(localY);
                    int sx0 = (int)slX;
                    int sy0 = (int)slY;

                    sx0 = Math.Clamp(sx0, 0, srcW - 1);
                    sy0 = Math.Clamp(sy0, 0, srcH - 1);
                    int sx1 = Math.Min(srcW - 1, sx0 + 1);
                    int sy1 = Math.Min(srcH - 1, sy0 + 1);

                    int fx = Math.Clamp((int)((localX - sx0) * 256.0f), 0, 256);
                    int fy = Math.Clamp((int)((localY - sy0) * 256.0f), 0, 256);
                    int ifx = 256 - fx;
                    int ify = 256 - fy;

                    byte* row0 = srcBase + (long)sy0 * srcW * 4;
                    byte* row1 = srcBase + (long)sy1 * srcW * 4;

                    byte sb00 = row0[sx0 * 4];
                    byte sg00 = row0[sx0 * 4 + 1];
                    byte sr00 = row0[sx0 * 4 + 2];
                    byte sa00 = opaqueSource ? (byte)255 : row0[sx0 * 4 + 3];

                    byte sb10 = row0[sx1 * 4];
                    byte sg10 = row0[sx1 * 4 + 1];
                    byte sr10 = row0[sx1 * 4 + 2];
                    byte sa10 = opaqueSource ? (byte)255 : row0[sx1 * 4 + 3];

                    byte sb01 = row1[sx0 * 4];
                    byte sg01 = row1[sx0 * 4 + 1];
                    byte sr01 = row1[sx0 * 4 + 2];
                    byte sa01 = opaqueSource ? (byte)255 : row1[sx0 * 4 + 3];

                    byte sb11 = row1[sx1 * 4];
                    byte sg11 = row1[sx1 * 4 + 1];
                    byte sr11 = row1[sx1 * 4 + 2];
                    byte sa11 = opaqueSource ? (byte)255 : row1[sx1 * 4 + 3];

                    int r0 = (sr00 * ifx) + (sr10 * fx);
                    int g0 = (sg00 * ifx) + (sg10 * fx);
                    int b0 = (sb00 * ifx) + (sb10 * fx);
                    int a0 = (sa00 * ifx) + (sa10 * fx);

                    int r1 = (sr01 * ifx) + (sr11 * fx);
                    int g1 = (sg01 * ifx) + (sg11 * fx);
                    int b1 = (sb01 * ifx) + (sb11 * fx);
                    int a1 = (sa01 * ifx) + (sa11 * fx);

                    int sr = ((r0 * ify) + (r1 * fy)) >> 16;
                    int sg = ((g0 * ify) + (g1 * fy)) >> 16;
                    int sb = ((b0 * ify) + (b1 * fy)) >> 16;
                    int sa = ((a0 * ify) + (a1 * fy)) >> 16;

                    if (needsColorAdjust)
                    {
                        ApplyColorAdjustments(ref sr, ref sg, ref sb,
                            brightness, contrast, saturation, temperature, tint, invert);
                    }

                    int a = ((sa * opacityScale) + 128) >> 8;
                    // A fully transparent sample leaves the destination pixel unchanged.
                    if (a <= 0) continue;
                    int invA = 256 - a;

                    byte* dp = dstRow + (long)curDstX * 4;
                    int db = dp[0];
                    int dg = dp[1];
                    int dr = dp[2];

                    if (blendKind != BlendNormal)
                    {
                        ApplyBlend(blendKind, ref sr, ref sg, ref sb, dr, dg, db);
                    }

                    dp[0] = (byte)Math.Clamp(((sb * a) + (db * invA) + 128) >> 8, 0, 255);
                    dp[1] = (byte)Math.Clamp(((sg * a) + (dg * invA) + 128) >> 8, 0, 255);
                    dp[2] = (byte)Math.Clamp(((sr * a) + (dr * invA) + 128) >> 8, 0, 255);
                    dp[3] = 255;
                }
            });
        }

        // === Bilinear resample of the whole source into a destination region ===

        private static unsafe void MemoryCopyRegion(
            byte* src, int srcW, int srcH, byte* dst, int dstW, int dstH,
            int destLeft, int destTop, int dstRight, int dstBottom)
        {
            // Bilinearly resamples the entire source onto the destination rectangle, copying only
            // B, G and R and writing alpha as 255; no opacity, blend or crop applies. The scale
            // divides by the rectangle's width and height, so callers must pass a non-empty
            // rectangle.
            int rowCount = dstBottom - destTop;
            int spanWidth = dstRight - destLeft;
            // These are source pixels per destination pixel, sampled at destination pixel centers.
            // For example, 3840 wide into 1920 gives 2.0, so column 0 reads x 1.0.
            float scaleX = (float)srcW / spanWidth;
            float scaleY = (float)srcH / rowCount;
            nint sourcePtr = (nint)src;
            nint destPtr = (nint)dst;

            Parallel.For(0, rowCount, rowIndex =>
            {
                byte* srcBase = (byte*)sourcePtr;
                byte* dstBase = (byte*)destPtr;

                int dstY = destTop + rowIndex;
                float srcYF = (rowIndex + 0.5f) * scaleY;
                int sy0 = Math.Clamp((int)srcYF, 0, srcH - 1);
                int sy1 = Math.Min(srcH - 1, sy0 + 1);
                int fy = Math.Clamp((int)((srcYF - sy0) * 256f), 0, 256);
                int ify = 256 - fy;

                byte* row0 = srcBase + (long)sy0 * srcW * 4;
                byte* row1 = srcBase + (long)sy1 * srcW * 4;
                byte* dstRow = dstBase + (long)dstY * dstW * 4;

                for (int col = 0; col < spanWidth; col++)
                {
                    int dstX = destLeft + col;
                    float srcXF = (col + 0.5f) * scaleX;
                    int sx0 = Math.Clamp((int)srcXF, 0, srcW - 1);
                    int sx1 = Math.Min(srcW - 1, sx0 + 1);
                    int fx = Math.Clamp((int)((srcXF - sx0) * 256f), 0, 256);
                    int ifx = 256 - fx;

                    // Each horizontal result is shifted back to 0..255 before the vertical pass,
                    // so the two 8-bit shifts together act as one 16-bit shift.
                    int top0 = (row0[sx0 * 4] * ifx + row0[sx1 * 4] * fx) >> 8;
                    int top1 = (row0[sx0 * 4 + 1] * ifx + row0[sx1 * 4 + 1] * fx) >> 8;
                    int top2 = (row0[sx0 * 4 + 2] * ifx + row0[sx1 * 4 + 2] * fx) >> 8;
                    int bottom0 = (row1[sx0 * 4] * ifx + row1[sx1 * 4] * fx) >> 8;
                    int bottom1 = (row1[sx0 * 4 + 1] * ifx + row1[sx1 * 4 + 1] * fx) >> 8;
                    int bottom2 = (row1[sx0 * 4 + 2] * ifx + row1[sx1 * 4 + 2] * fx) >> 8;

                    byte* dp = dstRow + (long)dstX * 4;
                    dp[0] = (byte)((top0 * ify + bottom0 * fy) >> 8);
                    dp[1] = (byte)((top1 * ify + bottom1 * fy) >> 8);
                    dp[2] = (byte)((top2 * ify + bottom2 * fy) >> 8);
                    dp[3] = 255;
                }
            });
        }

        // === Per-pixel blend dispatcher ===

        private static void ApplyBlend(int kind, ref int sr, ref int sg, ref int sb, int dr, int dg, int db)
        {
            // Replaces the layer color (s) with a per-channel blend of layer and backdrop (d),
            // using integer 0..255 math with truncating division. For s = 200 and d = 100:
            // multiply gives 78, screen 222, darken 100, lighten 200, difference 100 and exclusion
            // 144.
            switch (kind)
            {
                case BlendMultiply:
                    sr = sr * dr / 255; sg = sg * dg / 255; sb = sb * db / 255; break;
                case BlendScreen:
                    sr = 255 - (255 - sr) * (255 - dr) / 255; sg = 255 - (255 - sg) * (255 - dg) / 255; sb = 255 - (255 - sb) * (255 - db) / 255; break;
                // Overlay picks the doubled multiply or the doubled screen by the backdrop value.
                // Hard light below uses the same formulas but picks by the layer value.
                case BlendOverlay:
                    sr = dr < 128 ? 2 * sr * dr / 255 : 255 - 2 * (255 - sr) * (255 - dr) / 255;
                    sg = dg < 128 ? 2 * sg * dg / 255 : 255 - 2 * (255 - sg) * (255 - dg) / 255;
                    sb = db < 128 ? 2 * sb * db / 255 : 255 - 2 * (255 - sb) * (255 - db) / 255; break;
                case BlendHardLight:
                    sr = sr < 128 ? 2 * sr * dr / 255 : 255 - 2 * (255 - sr) * (255 - dr) / 255;
                    sg = sg < 128 ? 2 * sg * dg / 255 : 255 - 2 * (255 - sg) * (255 - dg) / 255;
                    sb = sb < 128 ? 2 * sb * db / 255 : 255 - 2 * (255 - sb) * (255 - db) / 255; break;
                case BlendSoftLight:
                    sr = SoftLight(sr, dr);
                    sg = SoftLight(sg, dg);
                    sb = SoftLight(sb, db); break;
                // Color dodge divides the layer value by the backdrop's complement, so s = 50 and
                // d = 155 give 12750/100 = 127. A backdrop of 255 gives 255 without dividing.
                case BlendColorDodge:
                    sr = dr >= 255 ? 255 : Math.Min(255, (sr * 255) / (255 - dr));
                    sg = dg >= 255 ? 255 : Math.Min(255, (sg * 255) / (255 - dg));
                    sb = db >= 255 ? 255 : Math.Min(255, (sb * 255) / (255 - db)); break;
                // Color burn computes 255 - (255-s)*255/d, floored at 0, so s = 200 and d = 200
                // give 255 - 70 = 185. A backdrop of 0 gives 0 without dividing.
                case BlendColorBurn:
                    sr = dr <= 0 ? 0 : Math.Max(0, 255 - ((255 - sr) * 255) / dr);
                    sg = dg <= 0 ? 0 : Math.Max(0, 255 - ((255 - sg) * 255) / dg);
                    sb = db <= 0 ? 0 : Math.Max(0, 255 - ((255 - sb) * 255) / db); break;
                case BlendDarken:
                    sr = Math.Min(sr, dr); sg = Math.Min(sg, dg); sb = Math.Min(sb, db); break;
                case BlendLighten:
                    sr = Math.Max(sr, dr); sg = Math.Max(sg, dg); sb = Math.Max(sb, db); break;
                case BlendDifference:
                    sr = Math.Abs(sr - dr); sg = Math.Abs(sg - dg); sb = Math.Abs(sb - db); break;
                case BlendExclusion:
                    sr = sr + dr - 2 * sr * dr / 255;
                    sg = sg + dg - 2 * sg * dg / 255;
                    sb = sb + db - 2 * sb * db / 255; break;
            }
        }

        /// <summary>
        /// Computes soft light in floating point on 0..1 values. A layer at or below half darkens,
        /// reaching d*d at 0. A layer above half lightens toward a curve that is a cubic for
        /// backdrops up to 0.25 and the square root above that. For example, src 0 with dst 128
        /// gives about 0.502² = 0.252, so 64; src 255 with dst 64 gives sqrt(0.251) = 0.501, so
        /// 128.
        /// </summary>
        public static int SoftLight(int src, int dst)
        {
            float s = src / 255f, d = dst / 255f;
            float r = s <= 0.5f ? d - (1f - 2f * s) * d * (1f - d)
                                 : d + (2f * s - 1f) * ((d <= 0.25f ? ((16f * d - 12f) * d + 4f) * d : MathF.Sqrt(d)) - d);
            return Math.Clamp((int)MathF.Round(r * 255f), 0, 255);
        }

        /// <summary>
        /// Fills width*height pixels with opaque black by writing whole 32-bit values. On a
        /// little-endian machine, 0xff000000 lays out as B, G, R = 0 and A = 255. A zero or
        /// negative size writes nothing.
        /// </summary>
        public static unsafe void FillBlack(byte* dst, int width, int height)
        {
            int count = width * height;
            uint* p = (uint*)dst;
            for (int i = 0; i < count; i++) p[i] = 0xff000000u;
        }
    }
}
