namespace WelvoVan.Services.RenderPipeline;

/// <summary>Log categories of the render pipeline (AppLogger's category argument).</summary>
internal static class LogCategory
{
    public const string Render = "Render";
}
