/*
 * Resolves the app's storage folders under Documents\WelvoVan, moves data from older locations
 * into them once per process, and lists autosaved and recent project files for display. The folder
 * properties recompute their path through CombineRoot on every read, and a few of them also create
 * the folder. InitializeAndMigrate, guarded by a lock and a flag, runs the registry setup and then
 * the migration steps in a fixed sequence. Each step catches its own errors, mostly file by file,
 * so one failure does not stop the remaining files. In most steps, when a file's name is already
 * taken at the target, the existing file is kept and the old one is deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WelvoVan.Services
{
    public static class FLEXStorageService
    {
        /// <summary>
        /// Together with _isInitialized, makes InitializeAndMigrate run its work at most once per
        /// process, even when several threads call it at the same time.
        /// </summary>
        private static readonly object _initLock = new object();
        private static bool _isInitialized = false;

        /// <summary>
        /// Resolves a path under &lt;Documents&gt;\WelvoVan, or only that root when folderName is
        /// null or empty. Every call recomputes the path, so nothing here is cached.
        /// </summary>
        private static string CombineRoot(string folderName)
        {
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            
            if (string.IsNullOrWhiteSpace(documents))
            {
                documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); // Windows Documents
            }

            try
            {
                // When <UserProfile>\Documents\WelvoVan exists, <UserProfile>\Documents becomes
                // the base, and "WelvoVan" is appended below, so that folder is the root.
                string user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string fallbackDocuments = Path.Combine(user, "Documents", "WelvoVan");
                if (Directory.Exists(fallbackDocuments))
                {
                    documents = Path.Combine(user, "Documents");
                }
            }
            catch { }

            // Example: with Documents at C:\Users\me\Documents, "Logs" gives
            // C:\Users\me\Documents\WelvoVan\Logs, and an empty name gives
            // C:\Users\me\Documents\WelvoVan.
            if (!string.IsNullOrEmpty(folderName))
            {
                return Path.Combine(documents, "WelvoVan", folderName);
            }
            return Path.Combine(documents, "WelvoVan");
        }

        /// <summary>
        /// Blank paths and folders that already exist return at once. Creation failures are
        /// swallowed, so after this call the caller cannot assume the folder exists.
        /// </summary>
        public static void EnsureDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || Directory.Exists(path))
                return;

            try
            {
                Directory.CreateDirectory(path);
            }
            catch
            {
                // Ignore directory creation exceptions
            }
        }

        /// <summary>
        /// Only the properties with a getter body (Debugging, Logs, AudioPeaks, Models) create
        /// their folder when read. The rest only compute a path, so code that writes there calls
        /// EnsureDirectory first, as the migrations do.
        /// </summary>
        public static string RootDirectory => CombineRoot(string.Empty);
        public static string DebuggingDirectory { get { var p = CombineRoot("Debugging"); EnsureDirectory(p); return p; } }
        public static string ProjectsDirectory => CombineRoot("Projects");
        public static string LogsDirectory { get { var p = CombineRoot("Logs"); EnsureDirectory(p); return p; } }
        public static string ProxiesDirectory => CombineRoot("Proxies");
        public static string AudioPeaksDirectory { get { var p = CombineRoot("AudioPeaks"); EnsureDirectory(p); return p; } }
        public static string RenderCacheDirectory => CombineRoot("RenderCache");
        public static string ThumbnailsDirectory => CombineRoot("Thumbnails");
        public static string PresetsDirectory => CombineRoot("Presets");
        public static string ModelsDirectory { get { var p = CombineRoot("Models"); EnsureDirectory(p); return p; } }
        public static string PackagesDirectory => CombineRoot("Packages");
        public static string PreferencesDirectory => CombineRoot("Preferences");
        /// <summary>The settings file inside <see cref="PreferencesDirectory"/> (and the older FLXPreferences folders).</summary>
        public const string PreferencesFileName = "Preferences.flxpref";

        /// <summary>
        /// The root is created before anything else, so the later steps have a parent folder. An
        /// exception that reaches the outer handler is logged, and the steps after it are skipped
        /// for the rest of the process.
        /// </summary>
        public static void InitializeAndMigrate()
        {
            lock (_initLock)
            {
                // The flag is set before the work starts, so a run that fails part-way is not
                // attempted again on a later call.
                if (_isInitialized) return;
                _isInitialized = true;

                try
                {
                    EnsureDirectory(RootDirectory);
                    RegisterProxyFileAssociation();
                    MigrateProjects();
                    MigrateLogs();
                    MigrateTempProxies();
                    MigrateAudioPeaks();
                    MigratePresets();
                }
                catch (Exception ex)
                {
                    try { AppLogger.LogError("Migration initialization failed", "StorageService", ex); } catch { }
                }
            }
        }

        /// <summary>
        /// Moves EffectPresets.json out of &lt;AppData&gt;\WelvoVan. When a new file already
        /// exists, the old one is kept as EffectPresets_migrated.json only if its text is longer,
        /// and it is then deleted either way.
        /// </summary>
        private static void MigratePresets()
        {
            try
            {
                string oldDir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "WelvoVan");

                string oldPresetFile = System.IO.Path.Combine(oldDir, "EffectPresets.json");
                // When no old file exists, nothing happens, so this step does nothing after the
                // first successful move.
                if (!System.IO.File.Exists(oldPresetFile)) return;

                EnsureDirectory(PresetsDirectory);
                string newPresetFile = System.IO.Path.Combine(PresetsDirectory, "EffectPresets.json");

                if (!System.IO.File.Exists(newPresetFile))
                {
                    System.IO.File.Move(oldPresetFile, newPresetFile);
                }
                else
                {
                    try
                    {
                        string oldText = System.IO.File.ReadAllText(oldPresetFile);
                        string newText = System.IO.File.ReadAllText(newPresetFile);
                        // Text length is the only comparison. An old file of 900 characters
                        // against a new one of 400 is kept as EffectPresets_migrated.json,
                        // overwriting any earlier copy. An old file of 300 characters against 400
                        // keeps nothing, and the live file is never replaced.
                        if (oldText.Length > newText.Length)
                        {
                            System.IO.File.Copy(oldPresetFile, System.IO.Path.Combine(PresetsDirectory, "EffectPresets_migrated.json"), true);
                        }
                        // The old file is deleted in both branches, so this merge happens at most
                        // once.
                        System.IO.File.Delete(oldPresetFile);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes per-user keys under HKCU that map .flxproxy to the FLEXProxyFile ProgID, with a
        /// display name, content type and icon. Non-Windows platforms skip it, registry errors are
        /// swallowed, and every run overwrites the same values.
        /// </summary>
        public static void RegisterProxyFileAssociation()
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    using (var classKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\.flxproxy"))
                    {
                        // An empty value name sets the key's default value, which Windows reads as
                        // the ProgID for the extension and as the display name for the ProgID.
                        classKey?.SetValue("", "FLEXProxyFile");
                        using (var progIdKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\FLEXProxyFile"))
                        {
                            progIdKey?.SetValue("", "WelvoVan Proxy Media");
                            progIdKey?.SetValue("FriendlyTypeName", "WelvoVan Proxy Media");
                            progIdKey?.SetValue("ContentType", "video/flx");

                            using (var iconKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\FLEXProxyFile\DefaultIcon"))
                            {
                                iconKey?.SetValue("", "\"proxy.ico\"");
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Moves the old Documents\draveRen tree into the current layout. Files in its Projects
        /// subfolder go to Proxies, with .flex renamed to .flxproxy, and everything else goes to
        /// Projects.
        /// </summary>
        private static void MigrateProjects()
        {
            try
            {
                string oldDir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "draveRen");

                // Once the old tree has been removed, later launches return here and do nothing.
                if (!System.IO.Directory.Exists(oldDir)) return;

                string oldProjectsDir = System.IO.Path.Combine(oldDir, "Projects");
                if (System.IO.Directory.Exists(oldProjectsDir))
                {
                    // Only top-level files are treated as proxies. Subfolders stay behind, which
                    // keeps the old Projects folder from being deleted just below.
                    string[] proxyFiles = System.IO.Directory.GetFiles(oldProjectsDir, "*", System.IO.SearchOption.TopDirectoryOnly);
                    if (proxyFiles.Length > 0)
                    {
                        EnsureDirectory(ProxiesDirectory);
                        foreach (string file in proxyFiles)
                        {
                            try
                            {
                                string ext = System.IO.Path.GetExtension(file).ToLowerInvariant();
                                string fileName = System.IO.Path.GetFileNameWithoutExtension(file);
                                // The extension is compared in lower case. Example: clip.FLEX
                                // becomes clip.flxproxy, while clip.mp4 keeps its name.
                                string targetFileName = (ext == ".flex") ? fileName + ".flxproxy" : System.IO.Path.GetFileName(file);

                                string targetPath = System.IO.Path.Combine(ProxiesDirectory, targetFileName);
                                // When Proxies already holds a file with the target name, the old
                                // file is deleted rather than overwriting the existing one.
                                if (!System.IO.File.Exists(targetPath))
                                {
                                    System.IO.File.Move(file, targetPath);
                                }
                                else
                                {
                                    System.IO.File.Delete(file);
                                }
                            }
                            catch { }
                        }
                    }
                    // Deleted only once empty; subfolders and files that could not be moved keep
                    // it in place.
                    try { System.IO.Directory.Delete(oldProjectsDir, false); } catch { }
                }

                // A Projects subfolder still here holds what the proxy move left, and is moved
                // into Projects with the other entries.
                string[] entries = System.IO.Directory.GetFileSystemEntries(oldDir);
                if (entries.Length > 0)
                {
                    EnsureDirectory(ProjectsDirectory);
                    foreach (string entry in entries)
                    {
                        try
                        {
                            string name = System.IO.Path.GetFileName(entry);
                            string targetPath = System.IO.Path.Combine(ProjectsDirectory, name);

                            // Files follow the same rule as the proxies: an existing file at the
                            // target wins, and the old file is deleted.
                            if (System.IO.File.Exists(entry))
                            {
                                if (!System.IO.File.Exists(targetPath))
                                {
                                    System.IO.File.Move(entry, targetPath);
                                }
                                else
                                {
                                    System.IO.File.Delete(entry);
                                }
                            }
                            else if (System.IO.Directory.Exists(entry))
                            {
                                // A folder whose name already exists in Projects is left where it
                                // is, not merged. It then keeps the old draveRen folder alive
                                // through the empty check below.
                                if (!System.IO.Directory.Exists(targetPath))
                                {
                                    System.IO.Directory.Move(entry, targetPath);
                                }
                            }
                        }
                        catch { }
                    }
                }

                // 元の draveRen フォルダーが空になっていれば削除
                try
                {
                    if (System.IO.Directory.GetFileSystemEntries(oldDir).Length == 0)
                    {
                        System.IO.Directory.Delete(oldDir, false);
                    }
                }
                catch { }

                // 最後に、新しい規約に基づいてRecentProjects.flxmlの全パスを統合・補正する
                MigrateRecentProjectsPath(oldDir, ProjectsDirectory);
            }
            catch { }
        }

        /// <summary>
        /// Rewrites the old folder path inside AppData\WelvoVan\RecentProjects.flxml by plain text
        /// replacement, without parsing the file. The doubled-backslash (JSON-escaped) form is
        /// replaced first, then the single-backslash form, both ignoring case. Example:
        /// C:\\Docs\\draveRen becomes the new folder with its backslashes doubled.
        /// </summary>
        private static void MigrateRecentProjectsPath(string oldDir, string newDir)
        {
            try
            {
                string appData = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelvoVan", "RecentProjects.flxml");
                if (!System.IO.File.Exists(appData)) return;

                string content = System.IO.File.ReadAllText(appData);

                // パス内のバックスラッシュのエスケープに対応（JSON形式の \\ 等にも対応）
                if (content.Contains(oldDir, StringComparison.OrdinalIgnoreCase))
                {
                    string newContent = content
                        .Replace(oldDir.Replace("\\", "\\\\"), newDir.Replace("\\", "\\\\"), StringComparison.OrdinalIgnoreCase)
                        .Replace(oldDir, newDir, StringComparison.OrdinalIgnoreCase);

                    // The file is written back only when the old path was found, and any read or
                    // write error is swallowed.
                    System.IO.File.WriteAllText(appData, newContent);
                }
            }
            catch { }
        }

        /// <summary>
        /// Moves every file under the old Debugging folder, including those in subfolders, flat
        /// into Logs by file name. Reading LogsDirectory creates Logs. Example: Debugging\a\x.log
        /// and Debugging\b\x.log end up as a single Logs\x.log, and the second one is deleted.
        /// </summary>
        private static void MigrateLogs()
        {
            try
            {
                string oldDir = System.IO.Path.Combine(RootDirectory, "Debugging");
                if (!System.IO.Directory.Exists(oldDir)) return;

                string newDir = LogsDirectory;
                // The two paths differ, since CombineRoot builds them from different folder names,
                // so the move always runs once the old folder exists.
                if (!string.Equals(oldDir, newDir, StringComparison.OrdinalIgnoreCase))
                {
                    string[] files = System.IO.Directory.GetFiles(oldDir, "*", System.IO.SearchOption.AllDirectories);
                    foreach (string file in files)
                    {
                        try
                        {
                            string target = System.IO.Path.Combine(newDir, System.IO.Path.GetFileName(file));
                            if (!System.IO.File.Exists(target))
                            {
                                System.IO.File.Move(file, target);
                            }
                            else
                            {
                                System.IO.File.Delete(file);
                            }
                        }
                        catch { }
                    }
                    // The recursive delete also removes any files that could not be moved above,
                    // along with the emptied subfolders.
                    try { System.IO.Directory.Delete(oldDir, true); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Collects the old proxies (name.proxy.ext, as ProxyService names them) from the old render folders under Videos and Temp into
        /// Proxies; other files there may be the user's renders, which the proxy cache cleanup
        /// would delete. MyVideos may be blank, in which case only the Temp folder is scanned.
        /// </summary>
        private static void MigrateTempProxies()
        {
            try
            {
                var targetPaths = new List<string>();
                string videosRoot = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
                if (!string.IsNullOrWhiteSpace(videosRoot))
                {
                    targetPaths.Add(System.IO.Path.Combine(videosRoot, "WelvoVan", "Renders"));
                    targetPaths.Add(System.IO.Path.Combine(videosRoot, "Renders"));
                }

                string tempRoot = System.IO.Path.GetTempPath();
                targetPaths.Add(System.IO.Path.Combine(tempRoot, "WelvoVan", "Renders"));

                foreach (string oldDir in targetPaths)
                {
                    if (!System.IO.Directory.Exists(oldDir)) continue;

                    // Only names in the name.proxy.ext form are picked up, so other renders in
                    // these folders are left alone.
                    string[] files = System.IO.Directory.GetFiles(oldDir, "*.proxy.*", System.IO.SearchOption.TopDirectoryOnly);
                    if (files.Length > 0) EnsureDirectory(ProxiesDirectory);
                    foreach (string file in files)
                    {
                        try
                        {
                            string ext = System.IO.Path.GetExtension(file).ToLowerInvariant();
                            string fileName = System.IO.Path.GetFileNameWithoutExtension(file);
                            // Example: clip.proxy.flex becomes clip.proxy.flxproxy, while
                            // clip.proxy.mp4 keeps its name.
                            string targetFileName = (ext == ".flex") ? fileName + ".flxproxy" : System.IO.Path.GetFileName(file);

                            string target = System.IO.Path.Combine(ProxiesDirectory, targetFileName);
                            if (!System.IO.File.Exists(target))
                            {
                                System.IO.File.Move(file, target);
                            }
                            else
                            {
                                System.IO.File.Delete(file);
                            }
                        }
                        catch { }
                    }

                    try
                    {
                        // The old folder is removed only when nothing is left in it, so a folder
                        // still holding renders stays.
                        if (System.IO.Directory.GetFileSystemEntries(oldDir).Length == 0)
                        {
                            System.IO.Directory.Delete(oldDir, false);
                        }
                    }
                    catch { }
                }

                // Scan the Proxies directory for leftover .flex proxy files
                // (catching any file that was already copied to Proxies but retained its .flex extension)
                if (System.IO.Directory.Exists(ProxiesDirectory))
                {
                    // Only files matching WelvoVan_Proxy_*.flex are renamed. Other .flex files
                    // that are already in Proxies keep their extension.
                    string[] proxyFlexFiles = System.IO.Directory.GetFiles(ProxiesDirectory, "WelvoVan_Proxy_*.flex", System.IO.SearchOption.TopDirectoryOnly);
                    foreach (string file in proxyFlexFiles)
                    {
                        try
                        {
                            // Example: WelvoVan_Proxy_ab.flex becomes WelvoVan_Proxy_ab.flxproxy.
                            // If that name already exists, the .flex file is deleted instead.
                            string newName = System.IO.Path.ChangeExtension(file, ".flxproxy");
                            if (!System.IO.File.Exists(newName))
                            {
                                System.IO.File.Move(file, newName);
                            }
                            else
                            {
                                System.IO.File.Delete(file);
                            }
                        }
                        catch { }
                    }
                }

                // Clean up the empty WelvoVan folder under Videos
                if (!string.IsNullOrWhiteSpace(videosRoot))
                {
                    // This runs after the render folders are handled, because removing
                    // Videos\WelvoVan\Renders can leave this parent empty.
                    string videoFlexRoot = System.IO.Path.Combine(videosRoot, "WelvoVan");
                    if (System.IO.Directory.Exists(videoFlexRoot) && System.IO.Directory.GetFileSystemEntries(videoFlexRoot).Length == 0)
                    {
                        try { System.IO.Directory.Delete(videoFlexRoot, false); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Moves .dat peak files from LocalAppData\WelvoVan\AudioPeaks, subfolders included, flat
        /// into AudioPeaksDirectory, which creates the folder when read. A name that already exists
        /// keeps the existing file. Emptied subfolders or other files keep the old folder from
        /// being deleted.
        /// </summary>
        private static void MigrateAudioPeaks()
        {
            try
            {
                string oldDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelvoVan", "AudioPeaks");
                if (System.IO.Directory.Exists(oldDir))
                {
                    string[] files = System.IO.Directory.GetFiles(oldDir, "*.dat", System.IO.SearchOption.AllDirectories);
                    foreach (string file in files)
                    {
                        try
                        {
                            string fileName = System.IO.Path.GetFileName(file);
                            string target = System.IO.Path.Combine(AudioPeaksDirectory, fileName);

                            if (!System.IO.File.Exists(target))
                            {
                                System.IO.File.Move(file, target);
                            }
                            else
                            {
                                System.IO.File.Delete(file);
                            }
                        }
                        catch { }
                    }

                    try
                    {
                        if (System.IO.Directory.GetFileSystemEntries(oldDir).Length == 0)
                            System.IO.Directory.Delete(oldDir, false);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Chooses whether GetAutoSavedProjects returns autosaves from every scanned folder or only
        /// those whose names match the current project file.
        /// </summary>
        public enum AutoSavedScope
        {
            AllProjects,
            CurrentProjectOnly
        }

        /// <summary>
        /// Looks in an AutoSaved subfolder of several folders: Projects itself, each direct
        /// subfolder of Projects, the current project's folder and each recent project's folder.
        /// Folders and files are de-duplicated ignoring case. Each autosave becomes a RecentProject
        /// dated by its last write time, and the five newest are returned. Any outer failure gives
        /// an empty list.
        /// </summary>
        public static List<WelvoVan.Models.RecentProject> GetAutoSavedProjects(
            string? currentProjectFilePath = null,
            IEnumerable<WelvoVan.Models.RecentProject>? recentProjects = null,
            AutoSavedScope scope = AutoSavedScope.AllProjects)
        {
            var results = new List<WelvoVan.Models.RecentProject>();
            try
            {
                var dirsToScan = new List<string> { ProjectsDirectory };
                AddDirectoryOfPath(currentProjectFilePath, ref dirsToScan);

                if (recentProjects != null)
                {
                    foreach (var p in recentProjects)
                    {
                        AddDirectoryOfPath(p?.FilePath, ref dirsToScan);
                    }
                }

                try
                {
                    // Subfolders of Projects are added so that autosaves kept beside projects
                    // stored one level down are found. A missing Projects folder only skips this.
                    dirsToScan.AddRange(Directory.GetDirectories(ProjectsDirectory));
                }
                catch { }

                var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var dir in dirsToScan.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    string autoSavedDir = Path.Combine(dir, "AutoSaved");
                    if (!Directory.Exists(autoSavedDir)) continue;

                    string[] files;
                    try
                    {
                        // Only files with the project extension count. A folder that cannot be
                        // listed is skipped, not fatal.
                        files = Directory.GetFiles(autoSavedDir, "*" + WelvoVan.Localization.AppResources.ProjectFileExtension);
                    }
                    catch { continue; }

                    foreach (var file in files)
                    {
                        if (seenPaths.Add(file))
                        {
                            try
                            {
                                var fileInfo = new FileInfo(file);
                                string rawName = Path.GetFileNameWithoutExtension(file);
                                // 名前から _yyyyMMdd_HHmmss を除去する (Regex処理)
                                string displayName = System.Text.RegularExpressions.Regex.Replace(rawName, @"_\d{8}_\d{6}$", string.Empty);
                                // Example: MyEdit_12345678_123456 is shown as MyEdit. A name that
                                // is only the stamp, such as _12345678_123456, would become empty,
                                // so it keeps its raw name.
                                if (string.IsNullOrWhiteSpace(displayName))
                                    displayName = rawName;

                                results.Add(new WelvoVan.Models.RecentProject
                                {
                                    FilePath = file,
                                    ProjectName = displayName,
                                    LastOpened = fileInfo.LastWriteTime
                                });
                            }
                            catch { }
                        }
                    }
                }

                // With CurrentProjectOnly and no current path, the result is empty rather than
                // every autosave.
                if (scope == AutoSavedScope.CurrentProjectOnly)
                {
                    if (string.IsNullOrWhiteSpace(currentProjectFilePath))
                        return new List<WelvoVan.Models.RecentProject>();

                    results = FilterAutoSavesForProject(results, currentProjectFilePath);
                }

                // Results are ordered newest first by write time. The cap of five is fixed and
                // applies to both scopes.
                results.Sort((a, b) => b.LastOpened.CompareTo(a.LastOpened));
                return results.Take(5).ToList();
            }
            catch
            {
                return new List<WelvoVan.Models.RecentProject>();
            }
        }

        /// <summary>
        /// Keeps only entries whose file still exists, ordered by LastOpened newest first, up to
        /// take items. A negative take, a null source or any exception each give an empty list.
        /// </summary>
        public static List<WelvoVan.Models.RecentProject> GetRecentProjectsForDisplay(
            IEnumerable<WelvoVan.Models.RecentProject>? recentProjects,
            int take = 5)
        {
            if (recentProjects == null)
                return new List<WelvoVan.Models.RecentProject>();

            try
            {
                return recentProjects
                    .Where(p => p != null && !string.IsNullOrWhiteSpace(p.FilePath) && File.Exists(p.FilePath))
                    .OrderByDescending(p => p.LastOpened)
                    .Take(Math.Max(0, take))
                    .ToList();
            }
            catch
            {
                return new List<WelvoVan.Models.RecentProject>();
            }
        }

        /// <summary>
        /// Adds the folder that contains path. Blank paths, paths with no parent such as a drive
        /// root, and paths that throw add nothing.
        /// </summary>
        private static void AddDirectoryOfPath(string? path, ref List<string> dirs)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return;
                string? dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                    dirs.Add(dir);
            }
            catch { }
        }

        /// <summary>
        /// Keeps autosaves whose base name equals the project's base name, or starts with it plus
        /// an underscore, ignoring case. Example: for D:\Work\Edit.ext, Edit and
        /// Edit_12345678_123456 match and Editor_1 does not, though Edit_v2 also matches. A project
        /// name that cannot be read returns the pool unfiltered.
        /// </summary>
        private static List<WelvoVan.Models.RecentProject> FilterAutoSavesForProject(
            List<WelvoVan.Models.RecentProject> pool, string currentProjectFilePath)
        {
            string? projectName;
            try
            {
                projectName = Path.GetFileNameWithoutExtension(currentProjectFilePath);
            }
            catch
            {
                return pool;
            }
            if (string.IsNullOrEmpty(projectName)) return pool;
            string prefix = projectName + "_";
            return pool.Where(p =>
            {
                string autoSaveBaseName;
                try { autoSaveBaseName = Path.GetFileNameWithoutExtension(p.FilePath); }
                catch { return false; }
                return autoSaveBaseName.Equals(projectName, StringComparison.OrdinalIgnoreCase)
                    || autoSaveBaseName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            }).ToList();
        }

        /// <summary>
        /// Lists project files directly inside Projects, without subfolders. Each is named by its
        /// file name and dated by its last write time, newest first, up to take items. A missing
        /// folder or an error gives an empty list, and a negative take gives none.
        /// </summary>
        public static List<WelvoVan.Models.RecentProject> GetRecentProjectsOnDisk(int take = 5)
        {
            var results = new List<WelvoVan.Models.RecentProject>();
            try
            {
                if (!Directory.Exists(ProjectsDirectory))
                    return results;

                var files = Directory.GetFiles(ProjectsDirectory, "*" + WelvoVan.Localization.AppResources.ProjectFileExtension);
                foreach (var file in files)
                {
                    try
                    {
                        var fileInfo = new FileInfo(file);
                        // Skips a file that was deleted between the listing and this check.
                        if (!fileInfo.Exists) continue;
                        results.Add(new WelvoVan.Models.RecentProject
                        {
                            FilePath = file,
                            ProjectName = Path.GetFileNameWithoutExtension(file),
                            LastOpened = fileInfo.LastWriteTime
                        });
                    }
                    catch { }
                }

                results.Sort((a, b) => b.LastOpened.CompareTo(a.LastOpened));
                return results.Take(Math.Max(0, take)).ToList();
            }
            catch
            {
                return new List<WelvoVan.Models.RecentProject>();
            }
        }
    }
}
