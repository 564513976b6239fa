/*
 * Turns each clip's enabled, non-animated mask effects into PNG files under a temp directory, one
 * per effect, sized to the output frame. Each PNG path is stored on its effect as
 * RasterizedMaskPath. The second method is a shorter overload of BuildClipFilterChain: it passes
 * nulls for the extra arguments and discards the output label.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WelvoVan.Models;

namespace WelvoVan.Services.RenderPipeline
{
    /// <summary>
    /// 렌더링 파이프라인 공유 서비스 클래스
    /// </summary>
    public static partial class RenderPipelineOrchestrator
    {
        /// <summary>
        /// 마스크 이펙트 PNG 사전 렌더링
        /// </summary>
        internal static void PreRenderMaskPngsForAllClips(
            List<ClipRenderContext> allClips,
            int outputWidth,
            int outputHeight,
            string tempDir)
        {
            for (int ci = 0; ci < allClips.Count; ci++)
            {
                var clip = allClips[ci];
                // Clips with video skipped or with no effects produce no PNGs.
                if (clip.SkipVideo || clip.Effects == null || clip.Effects.Count == 0) continue;

                for (int ei = 0; ei < clip.Effects.Count; ei++)
                {
                    var eff = clip.Effects[ei];
                    if (eff == null || !eff.IsEnabled) continue;
                    
                    // Only mask effects, or effects whose name matches one of two
                    // language-resource names (case-insensitive), go on.
                    if (!eff.IsMask && 
                        !string.Equals(eff.Name, IxreVo.Language.SectionFonts.SectionFontsAll.vwm(), StringComparison.OrdinalIgnoreCase) && 
                        !string.Equals(eff.Name, IxreVo.Language.SectionSM0.SectionSM0If.zgw(), StringComparison.OrdinalIgnoreCase)) continue;

                    // forceReload false keeps masks that are already loaded.
                    eff.InitOrLoadMasks(forceReload: false);

                    var activeMasks = eff.Masks?.Where(m => m.IsEnabled).ToList();
                    // With no enabled masks, no PNG is written and RasterizedMaskPath is left as
                    // it was.
                    if (activeMasks == null || activeMasks.Count == 0) continue;

                    // Both conditions must hold; keyframes on a disabled track still count as a
                    // static mask.
                    bool hasMaskKf = eff.KeyframeTrack is { HasKeyframes: true, Enabled: true };
                    
                    // 모션 마스크가 있으면 사전 렌더링 생략 (동적 렌더링 강제화)
                    if (hasMaskKf) continue;

                    // Clip and effect indices make the name unique within one call, e.g. clip 2,
                    // effect 0 gives mask_2_0.png.
                    string pngPath = Path.Combine(tempDir, $"mask_{ci}_{ei}.png");
                    try
                    {
                        MaskEffectHelper.RenderMaskToPng(activeMasks, outputWidth, outputHeight, pngPath);
                        // The path is recorded only if the file really exists after rendering.
                        if (File.Exists(pngPath))
                        {
                            eff.RasterizedMaskPath = pngPath;
                            AppLogger.LogInfo($"마스크 PNG 존재:클립#{ci} Eff#{ei} → {pngPath}", IxreVo.Language.ATheme.Main.ExportLog_MaskPngSaved.zmx());
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure leaves the effect unchanged, and the loop goes on to the next
                        // effect.
                        AppLogger.LogWarning($"마스크 PNG 렌더링 실패 (클립#{ci}) — 기존 경로 폴백: {ex.Message}", IxreVo.Language.ATheme.Main.ExportLog_MaskPngSaved.zmx());
                    }
                }
            }
        }

        private static void BuildClipFilterChain(
            ClipRenderContext clip,
            List<string> filters,
            int outputWidth,
            int outputHeight,
            string inputLabel,
            double fps,
            bool isFirstClip,
            TimeSpan offset,
            int clipIndex,
            string? tempDir = null,
            double scaleFactor = 1.0)
        {
            string outputLabel = string.Empty;
            // The output label is filled in here but never returned to the caller.
            BuildClipFilterChain(clip, filters, null, ref outputLabel, outputWidth, outputHeight, inputLabel, fps, isFirstClip, offset, clipIndex, null, null, tempDir, scaleFactor);
        }
    }
}
