namespace q;

/// <summary>
/// Process-wide render flag that RenderPipelineOrchestrator.ExecuteAsync reads as q.aeh: raised
/// when a video composition starts (RenderJob.BeginEncode) and lowered when it has produced its output.
/// </summary>
public static class aeh
{
    public static volatile bool IsVideoRenderInProgress;
}
