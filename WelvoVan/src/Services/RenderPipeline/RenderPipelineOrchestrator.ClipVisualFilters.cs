using System;
using System.Collections.Generic;
using WelvoVan.Services.RenderPipeline;
using System.Linq;
using WelvoVan.Models;

namespace WelvoVan.Services.RenderPipeline;

public static partial class RenderPipelineOrchestrator
{
    /// <summary>
    /// Builds this clip's video filter steps, appending to videoFilters and, when filterLines is
    /// given, splitting the chain into labelled graph lines that advance currentLabel. The 3D path
    /// returns early and skips scale, transform, masks and blend-aware opacity. Steps run in list
    /// order, so each reorder changes the rendered result.
    /// </summary>
    private static void ApplyClipVisualFiltersWithPostTransform(
        ClipRenderContext clip,
        List<string> videoFilters,
        List<string> filterLines,
        ref string currentLabel,
        int width, int height,
        string outputLabel,
        double speed,
        bool isProgressiveMode,
        TimeSpan startTime,
        int sd,
        int? sourceWidth = null,
        int? sourceHeight = null,
        string tempDir = null,
        double filterPipelineScale = 1.0,
        double fps = 30.0)
    {
        // Se clip vem de camera capture (sequencia de frames), usa cópia direta
        if (!string.IsNullOrEmpty(clip.CapturedSequencePath))
        {
            // Captured frame sequences skip every other step, so speed, reverse, effects and
            // opacity never apply to them.
            videoFilters.Add("copy" + outputLabel + ";");
            return;
        }

        // Fluxo padrão
        videoFilters.Add("format=rgba");

        // Applies time remap filters (setpts=1/speed) along with speed
        if (!isProgressiveMode && clip.HasSpeedEffect)
        {
            // Speed 2.0 gives 0.5*PTS, halving timestamps so the clip plays twice as fast. A speed
            // of zero would produce an infinite factor here, because this branch does not guard it
            // the way the blur fps does.
            double invSpeedPTS = 1.0 / speed;
            videoFilters.Add("setpts=" + FormatInvariantDouble(invSpeedPTS) + "*PTS");
        }

        // Reverses time if enabled
        if (clip.IsReversed && !isProgressiveMode)
        {
            // Reverse comes after setpts, so it plays the already retimed frames backwards.
            // Progressive mode skips both steps.
            videoFilters.Add("reverse");
        }

        videoFilters.Add("format=rgba" + outputLabel);

        if (clip.IsSpace3D)
        {
            // Fits the source inside the canvas and pads with transparent black. The perspective
            // warp and crop below then work on a frame of exactly width x height.
            videoFilters.Add("scale=" + width + ":" + height + ":force_original_aspect_ratio=decrease,pad=" + width + ":" + height + ":(ow-iw)/2:(oh-ih)/2:color=black@0");

            // Flip before perspective for mirrored content
            if (clip.HasFlip)
            {
                // The flip runs before the warp, so the mirrored image is what gets projected onto
                // the 3D quad.
                if (clip.IsFlipH)
                    videoFilters.Add("hflip;");
                if (clip.IsFlipV)
                    videoFilters.Add("vflip;");
                videoFilters.Add("null");
            }

            // A non-empty effect list replaces the single LUT filter; the two are never applied
            // together on this path.
            if (clip.Effects.Count > 0)
            {
                string fcAll = FFmpegFilterGenerator.BuildFilterChain(clip.Effects, width, height, clip.Duration.TotalSeconds);
                if (!string.IsNullOrEmpty(fcAll))
                    videoFilters.Add(fcAll);
            }
            else if (clip.HasFilter)
            {
                string filterLut = ResolveLutPath(clip.Filter);
                if (!string.IsNullOrEmpty(filterLut))
                    videoFilters.Add(filterLut);
            }

            if (clip.HasColorAdjust)
            {
                string colorScaleFce3D = BuildColorAdjustFilterWithScale(clip, tempDir, sd);
                if (!string.IsNullOrEmpty(colorScaleFce3D))
                    videoFilters.Add(colorScaleFce3D);
            }

            if (clip.HasSpace3DDof)
            {
                var spaceDof3D = new StrBuildBlur3D { DofStr = $"vlut{sd}" };

                // The blur only runs when keyframed events exist or the constant blur is above
                // 0.05. A smaller constant on its own adds no blur steps.
                if ((clip.Space3DDofEvents != null && clip.Space3DDofEvents.Count > 0) || clip.Space3DConstantBlur > 0.05)
                {
                    videoFilters.Add("format=rgba");
                    if (clip.Space3DDofEvents != null && clip.Space3DDofEvents.Count > 0)
                    {
                        // A speed near zero falls back to 1.0, so the event timing never divides
                        // by zero.
                        spaceDof3D.fps = Math.Abs(speed) > 0.0001 ? speed : 1.0;
                        var blurExprs = clip.Space3DDofEvents.Select(spaceDof3D.GetDof3DBlurChange);
                        string blurExpr = string.Join("+", blurExprs);
                        // The event expressions are summed into one alpha curve. geq then
                        // multiplies each alpha by the depth value over 255 and by the constant
                        // blur, so a constant of 0 gives zero alpha when events drive this branch.
                        videoFilters.Add("lutrgb=a='" + blurExpr + "',geq=a='p(X,Y)*(" + spaceDof3D.DofStr + "/255.0)*" + FormatScalerDouble(clip.Space3DConstantBlur) + "'");
                    }
                    else
                    {
                        videoFilters.Add("geq=a='p(X,Y)*(" + spaceDof3D.DofStr + "/255.0)*" + FormatScalerDouble(clip.Space3DConstantBlur) + "'");
                    }
                    videoFilters.Add("format=rgba");
                }
                // Lighting only changes for gains above 1.01; values at or below that leave the
                // colours untouched.
                if (clip.CameraChangeLight && clip.Space3DConstantLight > 1.01)
                {
                    string strVaryLaw = FormatLightLaw(clip.Space3DConstantLight);
                    videoFilters.Add("colorchannelmixer=rr=" + strVaryLaw + ":gg=" + strVaryLaw + ":bb=" + strVaryLaw);
                }
            }

            // --- Perspective transform via remap (dynamic bilinear per-frame) ---
            if (clip.Space3DVisible && !clip.Space3DProjectionIsIdentity)
            {
                // The 3D warp only runs for a visible clip whose projection differs from the
                // identity. An identity projection adds no remap step.
                videoFilters.Add("color=c=white@0:s=2,format=rgba");

                // Expression-based remap (fastest: per-frame UV from homography)
                if (!string.IsNullOrEmpty(clip.Space3DP0XExpr))
                {
                    // Each corner's destination comes from per-frame expressions. The crop then
                    // trims the result back to the canvas size.
                    videoFilters.Add("format=rgba,remap=" +
                        "x='" + clip.Space3DP0XExpr + "':" +
                        "y='" + clip.Space3DP0YExpr + "':" +
                        "x='" + clip.Space3DP1XExpr + "':" +
                        "y='" + clip.Space3DP1YExpr + "':" +
                        "x='" + clip.Space3DP2XExpr + "':" +
                        "y='" + clip.Space3DP2YExpr + "':" +
                        "x='" + clip.Space3DP3XExpr + "':" +
                        "y='" + clip.Space3DP3YExpr + "'," +
                        "crop=" + width + ":" + height + "," +
                        "format=rgba");

                    // Logs the remap string just added for this clip and track.
                    Space3DLogger.Log("Space3D", "RemapDest_" + clip.ClipName + "_T" + clip.TrackIndex + " expr: " + System.Linq.Enumerable.Last(videoFilters));
                }
                else
                {
                    // Fallback: static pixel destinations
                    double dstX0 = clip.Space3DP0.Item1 + 8.0;
                    // Static corners are shifted by 8 pixels on both axes before they are passed
                    // to remap.
                    double dstY0 = clip.Space3DP0.Item2 + 8.0;
                    double dstX1 = clip.Space3DP1.Item1 + 8.0;
                    double dstY1 = clip.Space3DP1.Item2 + 8.0;
                    double dstX2 = clip.Space3DP2.Item1 + 8.0;
                    double dstY2 = clip.Space3DP2.Item2 + 8.0;
                    double dstX3 = clip.Space3DP3.Item1 + 8.0;
                    double dstY3 = clip.Space3DP3.Item2 + 8.0;

                    videoFilters.Add("format=rgba,remap=" +
                        "x='" + FormatScalerDouble(dstX0) + "':" +
                        "y='" + FormatScalerDouble(dstY0) + "':" +
                        "x='" + FormatScalerDouble(dstX1) + "':" +
                        "y='" + FormatScalerDouble(dstY1) + "':" +
                        "x='" + FormatScalerDouble(dstX2) + "':" +
                        "y='" + FormatScalerDouble(dstY2) + "':" +
                        "x='" + FormatScalerDouble(dstX3) + "':" +
                        "y='" + FormatScalerDouble(dstY3) + "'," +
                        "crop=" + width + ":" + height + "," +
                        "format=rgba");

                    Space3DLogger.Log("Space3D", "RemapDest_" + clip.ClipName + "_T" + clip.TrackIndex + " static: " + System.Linq.Enumerable.Last(videoFilters));
                }
            }
            else if (!clip.Space3DVisible)
            {
                // An invisible 3D clip stays in the graph but has its alpha forced to zero.
                videoFilters.Add("lutrgb=a=0");
            }

            // Apply opacity
            if (clip.Opacity < 0.99)
            {
                // Opacity is clamped to 0..1, and values of 0.99 or more are treated as fully
                // opaque.
                videoFilters.Add("lutrgb=a=val*" + FormatScalerDouble(Math.Clamp(clip.Opacity, 0.0, 1.0)));
            }
            return;
        }

        // --- Non-3D path ---
        if (clip.HasSpace3DDof)
        {
            var spaceDof2D = new StrBuildBlur3D { DofStr = $"vlut{sd}" };

            if ((clip.Space3DDofEvents != null && clip.Space3DDofEvents.Count > 0) || clip.Space3DConstantBlur > 0.05)
            {
                videoFilters.Add("format=rgba");
                if (clip.Space3DDofEvents != null && clip.Space3DDofEvents.Count > 0)
                {
                    spaceDof2D.fps = Math.Abs(speed) > 0.0001 ? speed : 1.0;
                    var blurExprs = clip.Space3DDofEvents.Select(spaceDof2D.GetDof3DBlurChange);
                    string blurExpr = string.Join("+", blurExprs);
                    videoFilters.Add("lutrgb=a='" + blurExpr + "',geq=a='p(X,Y)*(" + spaceDof2D.DofStr + "/255.0)*" + FormatScalerDouble(clip.Space3DConstantBlur) + "'");
                }
                else
                {
                    videoFilters.Add("geq=a='p(X,Y)*(" + spaceDof2D.DofStr + "/255.0)*" + FormatScalerDouble(clip.Space3DConstantBlur) + "'");
                }
                videoFilters.Add("format=rgba");
            }
            if (clip.CameraChangeLight && clip.Space3DConstantLight > 1.01)
            {
                string strVaryLaw = FormatLightLaw(clip.Space3DConstantLight);
                videoFilters.Add("colorchannelmixer=rr=" + strVaryLaw + ":gg=" + strVaryLaw + ":bb=" + strVaryLaw);
            }
        }
        double sx = clip.Scale;
        // sy holds the horizontal factor taken from ScaleX. A non-positive ScaleX, or uniform
        // scaling, falls back to Scale.
        double sy = clip.IsUniformScale ? sx : (clip.ScaleX > 0.0 ? clip.ScaleX : sx);
        double sy2 = clip.IsUniformScale ? sx : (clip.ScaleY > 0.0 ? clip.ScaleY : sx);
        // The cap is ten times the canvas, with a floor of 7680x4320. For a 1920x1080 canvas that
        // is 19200x10800.
        int maxCanvasW = Math.Max(width * 10, 7680);
        int maxCanvasH = Math.Max(height * 10, 4320);
        // Results are kept between 2 and the cap, then rounded up to even. For example,
        // 1920*0.55=1056 is already even, while 1081 becomes 1082.
        int scaledW = Math.Clamp(Math.Max(2, (int)Math.Round(width * sy)), 2, maxCanvasW);
        int scaledH = Math.Clamp(Math.Max(2, (int)Math.Round(height * sy2)), 2, maxCanvasH);
        if (scaledW % 2 != 0) scaledW++;
        if (scaledH % 2 != 0) scaledH++;

        // Lanczos is used only when scaling is uniform and ScaleX matches ScaleY within 0.001;
        // everything else uses bicubic.
        string scaleFlags = clip.IsUniformScale && Math.Abs(clip.ScaleX - clip.ScaleY) <= 0.001
            ? ":flags=lanczos"
            : ":flags=bicubic";

        // Validate and place mask effects with correct chain topology.
        int firstMaskIdx = clip.Effects.FindIndex(e => e.IsMask || string.Equals(e.Name, "Mask", StringComparison.OrdinalIgnoreCase) || string.Equals(e.Name, "Track Matte", StringComparison.OrdinalIgnoreCase));
        // Only enabled effects before the first mask run before the transform. The mask itself and
        // everything after it are handled after the transform.
        List<ClipEffect> activeEffects = firstMaskIdx >= 0
            ? clip.Effects.Take(firstMaskIdx).Where(e => e.IsEnabled).ToList()
            : clip.Effects.Where(e => e.IsEnabled).ToList();

        if (activeEffects.Count > 0)
        {
            if (activeEffects.Any(e => e.IsMask || string.Equals(e.Name, "Mask", StringComparison.OrdinalIgnoreCase) || string.Equals(e.Name, "Track Matte", StringComparison.OrdinalIgnoreCase)))
            {
                // This branch cannot be reached, because activeEffects stops before the first
                // mask.
                videoFilters.Add("scale=" + width + ":" + height + ":force_original_aspect_ratio=decrease,pad=" + width + ":" + height + ":(ow-iw)/2:(oh-ih)/2:color=black@0");
            }

            for (int idx = 0; idx < activeEffects.Count; idx++)
            {
                var e = activeEffects[idx];
                if ((e.IsMask || string.Equals(e.Name, "Mask", StringComparison.OrdinalIgnoreCase) || string.Equals(e.Name, "Track Matte", StringComparison.OrdinalIgnoreCase)) && e.MaskInputIndex.HasValue && filterLines != null)
                {
                    // Labels combine sd with the effect index so they stay unique across clips and
                    // effects in one graph.
                    string vInLabel = $"[vin_c{sd}_{idx}]";
                    string mInLabel = $"[mask_m{sd}_{idx}]";
                    string mOutLabel = $"[mout_m{sd}_{idx}]";

                    if (videoFilters.Count > 0)
                    {
                        // The pending chain is flushed into its own graph line, so alphamerge can
                        // take it as a named input.
                        filterLines.Add(currentLabel + Chain(videoFilters) + vInLabel);
                        videoFilters.Clear();
                    }
                    else
                    {
                        // With nothing pending, the current label feeds alphamerge directly, which
                        // avoids an empty filter segment.
                        vInLabel = currentLabel;
                    }

                    // The mask input is scaled to the canvas size so alphamerge gets frames of
                    // matching dimensions.
                    filterLines.Add($"[{e.MaskInputIndex.Value}:v]scale={width}:{height}:flags=lanczos,format=rgba{mInLabel}");
                    filterLines.Add($"{vInLabel}{mInLabel}alphamerge,format=rgba{mOutLabel}");
                    currentLabel = mOutLabel;
                }
                else
                {
                    string filterStr = FFmpegFilterGenerator.BuildSingleEffectFilter(e, width, height, clip.Duration.TotalSeconds);
                    if (!string.IsNullOrEmpty(filterStr))
                    {
                        videoFilters.Add(filterStr);
                    }
                }
            }
        }

        // Step 1: Scale
        string scaleW = "'max(iw," + width + ")'";
        // After scaling, the frame is padded up to at least the canvas size and centred. Smaller
        // clips are never cropped here, and larger clips keep their full size for the transform.
        // The quotes keep the commas inside max() from splitting the chain.
        string scaleH = "'max(ih," + height + ")'";
        videoFilters.Add("scale="
            + scaledW + ":" + scaledH
            + scaleFlags
            + ",setsar=1:1,format=rgba,pad=" + scaleW + ":" + scaleH + ":(ow-iw)/2:(oh-ih)/2:color=black@0");

        // Flip
        if (clip.HasFlip)
        {
            if (clip.IsFlipH)
                videoFilters.Add("hflip;");
            if (clip.IsFlipV)
                videoFilters.Add("vflip;");
            videoFilters.Add("null");
        }

        // Step 2: Apply background-fill + 3D pan transform
        ApplyClipTransform(clip, videoFilters, width, height, outputLabel, filterPipelineScale);

        // Step 2.5: Post-transform effects (applied to transformed clip, not the covering)
        if (clip.IsTransformBeforeMask || clip.HasPostTransformEffects)
        {
            // A non-positive pipeline scale is reset to 1.0 so the shift values are not zeroed or
            // inverted.
            if (filterPipelineScale <= 0.0)
                filterPipelineScale = 1.0;
            var (localShiftDx, localShiftDy) = ComputeLocalShift(clip, filterPipelineScale);

            // Aplica Motion Shifts nativos no momento da animação
            var retainSingleMotionWhenOptimized = ShouldRetainSingleMotionExprForOptimizedPath(clip);
            // The shifts run on the export range's time; the canvas's t below is the clip's own,
            // which starts at startTime on that range.
            string rangeTime = $"(t+{F(startTime.TotalSeconds)})";
            // Motion shifts move the clip the way PositionX/Y do. A scale other than 1 wraps the
            // expression as +(scale*(expr)); scale 1 just prefixes a plus sign.
            string shiftXStr = retainSingleMotionWhenOptimized || string.IsNullOrWhiteSpace(clip.MotionShiftXExpr) ? "+0" :
                                (Math.Abs(filterPipelineScale - 1.0) >= 0.000001 ? $"+({FormatScalerDouble(filterPipelineScale)}*({SubstituteTime(clip.MotionShiftXExpr, rangeTime)}))" : "+" + SubstituteTime(clip.MotionShiftXExpr, rangeTime));
            string shiftYStr = retainSingleMotionWhenOptimized || string.IsNullOrWhiteSpace(clip.MotionShiftYExpr) ? "+0" :
                                (Math.Abs(filterPipelineScale - 1.0) >= 0.000001 ? $"+({FormatScalerDouble(filterPipelineScale)}*({SubstituteTime(clip.MotionShiftYExpr, rangeTime)}))" : "+" + SubstituteTime(clip.MotionShiftYExpr, rangeTime));

            // Aplica rotação interna e orientação 3D no mesmo translate local, preservando o ponto de
            // rotação do editor/preview durante a animação em vez de usar o centro absoluto do canvas.
            if (!string.IsNullOrEmpty(clip.MotionRotationExpr))
            {
                // A pivot counts only when it is more than 0.001 away from the origin. Otherwise
                // rotation adds no pivot correction.
                bool hasPivot = Math.Abs(clip.CenterPointX) > 0.001 || Math.Abs(clip.CenterPointY) > 0.001;

                if (hasPivot)
                {
                    double scaleOffX = clip.CenterPointX * filterPipelineScale;
                    double scaleOffY = clip.CenterPointY * filterPipelineScale;
                    double exportRot = clip.HasKeyframedPlacement ? clip.SourceRotation + clip.RotationZ : clip.Rotation + clip.RotationZ;
                    string angleExpr = Math.Abs(exportRot) > 1e-9 ? $"({clip.MotionRotationExpr}+{FormatInvariantDouble(exportRot)})" : clip.MotionRotationExpr;
                    string angExpr = "((" + angleExpr + ")*PI/180)";
                    // The clip's whole scale, still and keyframed, as the chain sizes it.
                    string motionScale = string.IsNullOrWhiteSpace(clip.MotionScaleExpr) ? "" : $"*({clip.MotionScaleExpr})";
                    string kx = FormatInvariantDouble(sy) + motionScale, ky = FormatInvariantDouble(sy2) + motionScale;
                    // This keeps the editor's pivot fixed while the clip scales and turns about it,
                    // as ComputePlacementOffset does for a still angle. For a pivot of (c, d), scale
                    // (kx, ky) and angle a (degrees, in radians for cos and sin), it adds
                    // c(1-kx cos a)+d ky sin a in x and d(1-ky cos a)-c kx sin a in y.
                    shiftXStr = shiftXStr + $"+({FormatInvariantDouble(scaleOffX)}*(1-{kx}*cos{angExpr})+{FormatInvariantDouble(scaleOffY)}*{ky}*sin{angExpr})";
                    shiftYStr = shiftYStr + $"+({FormatInvariantDouble(scaleOffY)}*(1-{ky}*cos{angExpr})-{FormatInvariantDouble(scaleOffX)}*{kx}*sin{angExpr})";
                }
            }

            var (rotXStr, rotYStr) = ComputeRotate3DOrMotionExprs(clip, startTime, width, height);

            // shiftXStr is never empty at this point, so this always concatenates the shift and
            // the rotation terms.
            string shiftXFinal = (shiftXStr.Length > 0 || !string.IsNullOrEmpty(rotXStr)) ? shiftXStr + rotXStr : "0";
            string shiftYFinal = (shiftYStr.Length > 0 || !string.IsNullOrEmpty(rotYStr)) ? shiftYStr + rotYStr : "0";

            if (filterLines != null)
            {
                string transformLabel = $"[vout_tfm{sd}]";
                string canvasLabel = $"[canvas{sd}]";
                string postTransformLabel = $"[vout_post{sd}]";
                filterLines.Add(currentLabel + Chain(videoFilters) + transformLabel);
                // A transparent canvas at the output size and frame rate, lasting as long as the
                // clip, is the target the transformed clip is overlaid onto. Both start at 0, so the
                // overlay's t is the clip's time.
                filterLines.Add("color=c=black@0:s=" + width + "x" + height + ":r=" + F(fps) + ":d=" + clip.Duration.TotalSeconds.ToString("0.######", Invariant) + canvasLabel);
                // eval=frame re-evaluates the position on every frame, so the motion expressions
                // animate. The frame's centre lands on the canvas's centre plus the shifts.
                filterLines.Add(canvasLabel + transformLabel + "overlay=x='(W-w)/2+(" + FormatScalerDouble(localShiftDx) + ")" + shiftXFinal + "':y='(H-h)/2+(" + FormatScalerDouble(localShiftDy) + ")" + shiftYFinal + "':eval=frame,format=rgba" + postTransformLabel);
                currentLabel = postTransformLabel;
                videoFilters.Clear();
            }
            else
            {
                int postW = Math.Max(width, 2);
                int postH = Math.Max(height, 2);
                // Without graph lines, only the static local shift applies: pad the frame (at least
                // as large as the rotated clip) by twice the shift, offset, and crop back. Animated
                // expressions are dropped.
                videoFilters.Add("pad='max(iw," + postW + ")+2*abs(" + FormatScalerDouble(localShiftDx) + ")':'max(ih," + postH + ")+2*abs(" + FormatScalerDouble(localShiftDy) + ")':(ow-iw)/2+" + FormatScalerDouble(localShiftDx) + ":(oh-ih)/2+" + FormatScalerDouble(localShiftDy) + ":color=black@0,crop=" + postW + ":" + postH + ":(iw-" + postW + ")/2:(ih-" + postH + ")/2");
            }
        }

        // The first mask and the enabled effects after it run after the transform, so masks follow
        // the moved clip.
        var remainingMaskEffects = firstMaskIdx >= 0
            ? clip.Effects.Skip(firstMaskIdx).Where(e => e.IsEnabled).ToList()
            : new List<ClipEffect>();

        if (remainingMaskEffects.Count > 0)
        {
            for (int i = 0; i < remainingMaskEffects.Count; i++)
            {
                var e = remainingMaskEffects[i];
                if ((e.IsMask || string.Equals(e.Name, "Mask", StringComparison.OrdinalIgnoreCase) || string.Equals(e.Name, "Track Matte", StringComparison.OrdinalIgnoreCase)) && e.MaskInputIndex.HasValue && filterLines != null)
                {
                    string vInLabel = $"[vin_r{sd}_{i}]";
                    string mInLabel = $"[mask_r{sd}_{i}]";
                    string mOutLabel = $"[mout_post{sd}_{i}]";

                    if (videoFilters.Count > 0)
                    {
                        filterLines.Add(currentLabel + Chain(videoFilters) + vInLabel);
                        videoFilters.Clear();
                    }
                    else
                    {
                        vInLabel = currentLabel;
                    }

                    filterLines.Add($"[{e.MaskInputIndex.Value}:v]scale={width}:{height}:flags=lanczos,format=gray{mInLabel}");
                    // The matte multiplies the clip's own alpha, so the clear canvas around a scaled,
                    // turned or cropped clip stays clear.
                    filterLines.Add($"{vInLabel}split[vk{sd}_{i}][vc{sd}_{i}];[vc{sd}_{i}]alphaextract[va{sd}_{i}];[va{sd}_{i}]{mInLabel}blend=all_mode=multiply[ma{sd}_{i}];" +
                                    $"[vk{sd}_{i}][ma{sd}_{i}]alphamerge,format=rgba{mOutLabel}");
                    currentLabel = mOutLabel;
                }
                else
                {
                    string filterStr = FFmpegFilterGenerator.BuildSingleEffectFilter(e, width, height, clip.Duration.TotalSeconds);
                    if (!string.IsNullOrEmpty(filterStr))
                    {
                        videoFilters.Add(filterStr);
                    }
                }
            }
        }
        else if (clip.HasFilter)
        {
            string filterLut = ResolveLutPath(clip.Filter);
            if (!string.IsNullOrEmpty(filterLut))
                videoFilters.Add(filterLut);
        }

        if (clip.HasColorAdjust)
        {
            string colorScaleFlags = BuildColorAdjustFilterWithScale(clip, tempDir, sd);
            if (!string.IsNullOrEmpty(colorScaleFlags))
                videoFilters.Add(colorScaleFlags);
        }

        bool hasBlendMode = !string.IsNullOrEmpty(FFmpegFilterGenerator.MapBlendModeToFFmpeg(clip.BlendMode));
        // When a blend mode is set, the blend step (BuildFFmpegFilters) applies the opacity; a clip
        // without one gets it here as an alpha multiplier.
        if (clip.Opacity < 0.99 && !hasBlendMode)
        {
            videoFilters.Add("lutrgb=a=val*" + FormatScalerDouble(Math.Clamp(clip.Opacity, 0.0, 1.0)));
        }
    }
}
