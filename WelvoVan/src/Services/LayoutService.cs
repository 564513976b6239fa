namespace WelvoVan.Services
{
    /// <summary>Layout state kept for the session, such as the folder of the last media import.</summary>
    public sealed class LayoutService
    {
        public static LayoutService Instance { get; } = new();

        public string? LastMediaPoolPath { get; set; }
    }
}
