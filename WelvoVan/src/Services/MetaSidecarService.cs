namespace WelvoVan.Services
{
    public static class MetaSidecarService
    {
        /// <summary>Metadata files beside media; an import skips them.</summary>
        public const string SidecarExtension = ".meta";
    }
}
