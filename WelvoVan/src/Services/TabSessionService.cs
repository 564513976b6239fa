namespace WelvoVan.Services
{
    /// <summary>
    /// The open document tab. Its DocumentHash keys per-document settings. No tab names its
    /// project file, so every document reads the untitled key; nothing reads a saved tab back, so
    /// saving keeps nothing.
    /// </summary>
    public sealed class TabSessionService
    {
        public sealed class TabSession
        {
            public string DocumentHash => "untitled";
        }

        public static TabSessionService Instance { get; } = new();

        public TabSession CurrentTab { get; } = new();

        public void SaveCurrentTab(bool notify = true) { }
    }
}
