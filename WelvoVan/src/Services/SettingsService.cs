using System;
using System.Collections.Generic;
using WelvoVan.Models;
using System.IO.Compression;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.Json;
using WelvoVan;

namespace WelvoVan.Services;

/// <summary>
/// Loads and persists all editor preferences.
///
/// Task / Workflow:
///   Exposes CurrentSettings for UI bindings and code. Settings load lazily on first access;
///   Load() reloads from disk. Save() writes the in-memory state back to the preferences file
///   (compressed JSON) and keeps a .bak copy of the previous file.
///
/// Features:
///   - ISettingsService implementation
///   - Lazy loading with graceful fallback to defaults
///   - Export/import supports moving settings between machines
/// </summary>
public class SettingsService : ISettingsService
{
    /// <summary>
    /// The most recently constructed SettingsService replaces this static, so only the last
    /// instance is reachable through CurrentService.
    /// </summary>
    private static ISettingsService _currentService;

    public static ISettingsService CurrentService
    {
        get => _currentService;
        set => _currentService = value;
    }

    private bool _isLoaded;
    private AppSettings _currentSettings = new();

    public SettingsService()
    {
        // Registers this instance as the shared one. Constructing another SettingsService takes
        // over the static.
        CurrentService = this;
    }

    private static string PreferencesFilePath => Path.Combine(FLEXStorageService.PreferencesDirectory, FLEXStorageService.PreferencesFileName);

    /// <summary>
    /// This older file holds plain JSON, not the prefixed compressed format. It is read only when
    /// no newer file loads.
    /// </summary>
    private static readonly string LegacySettingsFilePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "WelvoVan", "settings.json");

    /// <summary>
    /// Preference file locations to probe on load. <see cref="PreferencesFilePath"/> is the primary
    /// location; the others are the folders earlier versions used, so existing preferences are found
    /// after an upgrade. Save() also mirrors the file into these locations.
    /// </summary>
    public static IEnumerable<string> GetAllCandidatePreferenceFilePaths()
    {
        // The primary path always comes first. It is still not always the file loaded, because
        // LoadInternal orders candidates by write time.
        var candidates = new List<string> { PreferencesFilePath };

        try
        {
            var userProfile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrWhiteSpace(userProfile))
            {
                var legacy = Path.Combine(userProfile, "FLXMediaEditor", "WelvoVan", "FLXPreferences", FLEXStorageService.PreferencesFileName);
                // The comparison ignores case, as Windows paths do, so the same folder is never
                // listed twice.
                if (!candidates.Contains(legacy, StringComparer.OrdinalIgnoreCase))
                    candidates.Add(legacy);

                var veryLegacy = Path.Combine(userProfile, "FLXMediaEditor", "FLXMediaEditor", "WelvoVan", "FLXPreferences", FLEXStorageService.PreferencesFileName);
                if (!candidates.Contains(veryLegacy, StringComparer.OrdinalIgnoreCase))
                    candidates.Add(veryLegacy);
            }
        }
        catch
        {
            // Non-critical: home folder lookup may fail in constrained profiles; primary path still applies.
        }

        return candidates;
    }

    public AppSettings CurrentSettings
    {
        get
        {
            EnsureLoaded();
            return _currentSettings;
        }
        private set => _currentSettings = value;
    }

    private void EnsureLoaded()
    {
        // _isLoaded is set before Load runs. A getter reached during loading, such as Save, then
        // sees loaded state instead of recursing.
        if (_isLoaded)
        {
            return;
        }
        _isLoaded = true;
        Load();
    }

    public void Load()
    {
        // This is an explicit reload. In-memory changes not yet saved are replaced by the disk
        // contents.
        _isLoaded = true;
        LoadInternal();
    }

    // Bytes prepended to make an accidental text edit / mojibake fail fast rather than producing a
    // confusing JSON-parse error. Not a security measure.
    private static readonly byte[] FilePrefix = { (byte)'F', (byte)'L', (byte)'E', (byte)'X', (byte)'P', (byte)'R', (byte)'E', (byte)'F', 1 };

    // Repeating XOR key. Not a security measure: it only makes a casual edit of the file visibly
    // corrupt instead of silently dropping saved settings.
    private static readonly byte[] KeyBytes = Encoding.UTF8.GetBytes("PREFERENCES-KEY-PLACEHOLDER");

    private static byte[] Obfuscate(string text)
    {
        var json = Encoding.UTF8.GetBytes(text);

        using var ms = new MemoryStream();
        using (var deflate = new DeflateStream(ms, CompressionLevel.Optimal, leaveOpen: true))
        {
            deflate.Write(json, 0, json.Length);
        }

        var bytes = ms.ToArray();
        for (var i = 0; i < bytes.Length; i++)
        {
            // Byte i is XORed with key byte i mod key length, so for a 27-byte key, byte 30 uses
            // key byte 3.
            bytes[i] ^= KeyBytes[i % KeyBytes.Length];
        }

        var output = new byte[FilePrefix.Length + bytes.Length];
        Buffer.BlockCopy(FilePrefix, 0, output, 0, FilePrefix.Length);
        Buffer.BlockCopy(bytes, 0, output, FilePrefix.Length, bytes.Length);
        return output;
    }

    private static string? Deobfuscate(byte[]? data)
    {
        // Data no longer than the prefix has no payload. It returns null instead of an empty
        // string.
        if (data is null || data.Length <= FilePrefix.Length)
        {
            return null;
        }

        // A wrong prefix returns null. This lets Import fall back to reading the file as plain
        // JSON.
        for (var i = 0; i < FilePrefix.Length; i++)
        {
            if (data[i] != FilePrefix[i])
            {
                return null;
            }
        }

        var bytes = new byte[data.Length - FilePrefix.Length];
        Buffer.BlockCopy(data, FilePrefix.Length, bytes, 0, bytes.Length);
        for (var i = 0; i < bytes.Length; i++)
        {
            bytes[i] ^= KeyBytes[i % KeyBytes.Length];
        }

        using var ms = new MemoryStream(bytes);
        // Corrupt compressed data throws here. Callers catch that and try the next source.
        using var deflate = new DeflateStream(ms, CompressionMode.Decompress);
        using var outMs = new MemoryStream();
        deflate.CopyTo(outMs);
        return Encoding.UTF8.GetString(outMs.ToArray());
    }

    private void LoadInternal()
    {
        try
        {
            // Probe every known location, newest first, and take the first one that parses, so
            // preferences never silently disappear for existing users.
            AppSettings? loaded = null;
            // The newest file wins. Save copies the same bytes to every candidate, so they
            // normally match, and an older build's later write still takes priority.
            foreach (var file in GetAllCandidatePreferenceFilePaths().Where(File.Exists).OrderByDescending(p =>
            {
                // A file whose timestamp cannot be read sorts last instead of aborting the probe.
                try { return File.GetLastWriteTimeUtc(p); } catch { return DateTime.MinValue; }
            }).ToList())
            {
                try
                {
                    var payload = Deobfuscate(File.ReadAllBytes(file));
                    // A null result from a bad prefix or short file moves on to the next
                    // candidate.
                    if (string.IsNullOrWhiteSpace(payload)) continue;

                    var parsed = JsonSerializer.Deserialize<AppSettings>(payload!);
                    if (parsed is not null)
                    {
                        loaded = parsed;
                        AppLogger.LogInfo($"Loaded preferences from {file}", AppLogger.Category.General);
                        break;
                    }
                }
                catch
                {
                    // try the next candidate
                }
            }

            // Try the plain-JSON settings.json that older installs wrote under the application data folder.
            if (loaded is null && File.Exists(LegacySettingsFilePath))
            {
                var legacyJson = File.ReadAllText(LegacySettingsFilePath);
                // A parse error in this file is not caught locally. It falls to the outer catch
                // and the .bak recovery.
                loaded = JsonSerializer.Deserialize<AppSettings>(legacyJson);
                if (loaded is not null)
                {
                    CurrentSettings = loaded;
                    // The migrated settings are saved at once in the new format, so the plain file
                    // is not needed next time.
                    Save();
                }
            }

            if (loaded is not null)
            {
                CurrentSettings = loaded;
                // Older or hand-edited files may lack RecentProjects. The loop below needs a
                // non-null list.
                if (CurrentSettings.RecentProjects is null)
                {
                    CurrentSettings.RecentProjects = new();
                }
                var recentsChanged = false;
                foreach (var item in CurrentSettings.RecentProjects)
                {
                    if (item is null || string.IsNullOrWhiteSpace(item.FilePath))
                    {
                        continue;
                    }
                    if (File.Exists(item.FilePath))
                    {
                        continue;
                    }
                    try
                    {
                        // A recent project whose path no longer exists is looked up by file name
                        // in the current projects folder. For example, "D:\old\clip.flx" becomes
                        // ProjectsDirectory\clip.flx if that file exists.
                        var rebased = Path.Combine(FLEXStorageService.ProjectsDirectory, Path.GetFileName(item.FilePath));
                        if (File.Exists(rebased))
                        {
                            item.FilePath = rebased;
                            recentsChanged = true;
                        }
                    }
                    catch
                    {
                    }
                }
                if (recentsChanged)
                {
                    // Saving only when a path was rebased avoids rewriting every location on each
                    // load.
                    Save();
                }

                if (CurrentSettings.RecentProjects.Count == 0)
                {
                    // An empty list is seeded with up to 10 projects found on disk.
                    var fromDisk = FLEXStorageService.GetRecentProjectsOnDisk(10);
                    if (fromDisk.Count > 0)
                    {
                        CurrentSettings.RecentProjects = fromDisk;
                        Save();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            try
            {
                AppLogger.LogError($"Error loading settings: {ex.Message}", AppLogger.Category.General, ex);
            }
            catch
            {
                // Non-critical: logger may not be available during early load.
            }

            try
            {
                // The .bak file is the previous primary file, in the same compressed format.
                var backup = PreferencesFilePath + ".bak";
                if (File.Exists(backup))
                {
                    var json = Deobfuscate(File.ReadAllBytes(backup))!;
                    CurrentSettings = JsonSerializer.Deserialize<AppSettings>(json, new JsonSerializerOptions()) ?? new();
                    AppLogger.LogInfo($"Restored preferences from backup {backup}", AppLogger.Category.General);
                    return;
                }
            }
            catch
            {
            }

            // All sources failed, so defaults are used. Nothing is written until the next Save.
            CurrentSettings = new();
        }
    }

    public void Save()
    {
        // Loading first ensures a Save before first access cannot overwrite files on disk with
        // default settings.
        EnsureLoaded();
        try
        {
            FLEXStorageService.EnsureDirectory(FLEXStorageService.PreferencesDirectory);

            var obfuscated = Obfuscate(JsonSerializer.Serialize(_currentSettings, new JsonSerializerOptions { WriteIndented = true }));
            var tempPath = PreferencesFilePath + ".tmp";
            // The new content goes to a .tmp file first, so a failed write leaves the current
            // preferences file intact.
            File.WriteAllBytes(tempPath, obfuscated);

            try
            {
                if (File.Exists(PreferencesFilePath))
                {
                    // The backup is taken just before the replace, so it always holds the version
                    // being replaced.
                    File.Copy(PreferencesFilePath, PreferencesFilePath + ".bak", true);
                }
            }
            catch
            {
            }

            // Overwrite is on, so an existing primary file is replaced by the finished temp file
            // in one move.
            File.Move(tempPath, PreferencesFilePath, true);

            // Also mirror the new file into every other location it might be read from, so an
            // older build still sees current preferences.
            foreach (var legacy in GetAllCandidatePreferenceFilePaths())
            {
                if (string.Equals(legacy, PreferencesFilePath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                try
                {
                    var legacyDir = Path.GetDirectoryName(legacy);
                    // Creating legacy folders means every Save populates all candidate locations,
                    // even ones that never existed.
                    if (!Directory.Exists(legacyDir)) Directory.CreateDirectory(legacyDir!);
                    File.Copy(PreferencesFilePath, legacy, true);
                }
                catch
                {
                    // Ignore read-only or legacy home-path locations.
                }
            }
        }
        catch (Exception ex)
        {
            try
            {
                AppLogger.LogError($"Error saving settings: {ex.Message}", AppLogger.Category.General, ex);
            }
            catch
            {
            }
        }
    }

    public void Export(string filePath)
    {
        try
        {
            var json = JsonSerializer.Serialize(CurrentSettings, new JsonSerializerOptions { WriteIndented = true });
            // Only the ".idx" extension, in any case, gets the compressed format. Any other name
            // is written as readable indented JSON.
            if (filePath.EndsWith(".idx", StringComparison.OrdinalIgnoreCase))
            {
                File.WriteAllBytes(filePath, Obfuscate(json));
            }
            else
            {
                File.WriteAllText(filePath, json);
            }
        }
        catch { }
    }

    public bool Import(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                var raw = File.ReadAllBytes(filePath);
                var payload = Deobfuscate(raw);
                // A file without the prefix is treated as plain UTF-8 JSON, so both export formats
                // can be imported.
                if (string.IsNullOrWhiteSpace(payload))
                {
                    payload = Encoding.UTF8.GetString(raw);
                }
                var imported = JsonSerializer.Deserialize<AppSettings>(payload);
                if (imported != null)
                {
                    CurrentSettings = imported;
                    // Import replaces all settings and saves at once. A failure anywhere returns
                    // false and leaves the current settings unchanged.
                    Save();
                    return true;
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Reads a named numeric setting: the AppSettings property of that name on the current
    /// service. False when there is no such property or it holds no number.
    /// </summary>
    private static bool TryGetNumber(string key, out double value)
    {
        value = 0;
        var settings = CurrentService?.CurrentSettings;
        var prop = settings?.GetType().GetProperty(key);
        object? raw = prop?.GetIndexParameters().Length == 0 ? prop.GetValue(settings) : null;
        switch (raw)
        {
            case bool b: value = b ? 1 : 0; return true;
            case IConvertible c when raw is not string:
                try { value = c.ToDouble(System.Globalization.CultureInfo.InvariantCulture); return true; }
                catch { return false; }
            default: return false;
        }
    }

    public static bool TryGetInt(string key, out int value)
    {
        bool ok = TryGetNumber(key, out double d);
        value = ok ? (int)Math.Round(d) : 0;
        return ok;
    }

    public static int GetInt(string key, int defaultValue) => TryGetInt(key, out int v) ? v : defaultValue;

    public static bool TryGetDouble(string key, out double value) => TryGetNumber(key, out value);

    public static double GetDouble(string key, double defaultValue) => TryGetDouble(key, out double v) ? v : defaultValue;
}
