using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WelvoVan.Services
{
    /// <summary>
    /// The open document tab. Its DocumentHash keys per-document settings; saving writes the tab to
    /// Preferences\tab-session.json so the next start can find it.
    /// </summary>
    public sealed class TabSessionService
    {
        public sealed class TabSession
        {
            public string? ProjectFilePath { get; set; }
            public string DocumentHash => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(
                string.IsNullOrEmpty(ProjectFilePath) ? "untitled" : Path.GetFullPath(ProjectFilePath).ToLowerInvariant())))[..12];
            public DateTime SavedAtUtc { get; set; }
        }

        public static TabSessionService Instance { get; } = new();

        public TabSession CurrentTab { get; } = new();

        /// <summary>Raised after a save when the caller asked to notify.</summary>
        public event Action<TabSession>? TabSaved;

        public void SaveCurrentTab(bool notify = true)
        {
            CurrentTab.SavedAtUtc = DateTime.UtcNow;
            try
            {
                Directory.CreateDirectory(FLEXStorageService.PreferencesDirectory);
                File.WriteAllText(Path.Combine(FLEXStorageService.PreferencesDirectory, "tab-session.json"),
                    JsonSerializer.Serialize(new { CurrentTab.ProjectFilePath, CurrentTab.DocumentHash, CurrentTab.SavedAtUtc }));
            }
            catch (Exception ex)
            {
                AppLogger.LogWarning($"Tab session not saved: {ex.Message}", "TabSessionService");
            }
            if (notify) TabSaved?.Invoke(CurrentTab);
        }
    }
}
