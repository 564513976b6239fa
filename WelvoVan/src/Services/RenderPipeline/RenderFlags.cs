namespace q;

/// <summary>
/// Process-wide render flag that RenderPipelineOrchestrator.ExecuteAsync reads as q.RenderFlags: raised
/// when a video composition starts (RenderJob.BeginEncode) and lowered when it has produced its output.
/// </summary>
public static class RenderFlags
{
    public static volatile bool IsVideoRenderInProgress;
}
