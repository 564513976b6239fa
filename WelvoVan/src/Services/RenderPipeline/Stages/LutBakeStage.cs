using System.IO;

namespace WelvoVan.Services.RenderPipeline.Stages;

/// <summary>
/// Bakes each clip's LUT into the job's temporary folder under a plain name, so the lut3d filter
/// gets a path without characters that need escaping. A LUT whose file is gone is dropped.
/// </summary>
public sealed class LutBakeStage
{
    public Task ibe(RenderJob job)
    {
        var state = RenderJobState.Of(job);
        for (int i = 0; i < state.VisualContexts.Count; i++)
        {
            var ctx = state.VisualContexts[i];
            if (string.IsNullOrEmpty(ctx.LutPath)) continue;
            if (!File.Exists(ctx.LutPath))
            {
                AppLogger.LogWarning($"[RenderPipeline] LUT not found, left out: {ctx.LutPath}", "Render");
                ctx.LutPath = null;
                continue;
            }
            string baked = Path.Combine(state.TempDirectory, $"lut_{i}{Path.GetExtension(ctx.LutPath)}");
            File.Copy(ctx.LutPath, baked, true);
            ctx.LutPath = baked;
        }
        return Task.CompletedTask;
    }
}
