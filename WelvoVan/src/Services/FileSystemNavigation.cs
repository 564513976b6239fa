using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace WelvoVan.Services
{
    /// <summary>
    /// Utilities for revealing project resources in the native OS file explorer.
    /// </summary>
    public static class FileSystemNavigation
    {
        /// <summary>
        /// Opens Windows Explorer and highlights the specified physical file.
        /// If the file is missing, it attempts to open its parent folder. 
        /// </summary>
        public static bool RevealInExplorer(string? path, string context = "file")
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            try
            {
                // Explorer's /select argument highlights the file. The path is quoted so spaces
                // survive.
                if (File.Exists(path))
                {
                    Process.Start("explorer.exe", $"/select,\"{path}\"");
                    return true;
                }

                // A directory path is opened directly; otherwise the parent folder of a missing
                // file is tried.
                string? folder = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                {
                    Process.Start("explorer.exe", folder);
                    AppLogger.LogInfo($"File path not found on disk: '{path}'. Opening parent directory containing {context} instead.", nameof(FileSystemNavigation));
                    return true;
                }

                AppLogger.LogWarning($"Cannot reveal path in explorer: '{path}'. Neither the {context} nor its parent directory exists.", nameof(FileSystemNavigation));
                return false;
            }
            catch (Exception ex)
            {
                AppLogger.LogError($"Error revealing path '{path}' in Explorer (Context: {context}).", nameof(FileSystemNavigation), ex);
                return false;
            }
        }

        /// <summary>
        /// Reveals multiple files in Explorer. When files share a directory, a single
        /// Explorer window highlights the existing selected files of the folder holding
        /// most of them. Files in other directories are not opened.
        /// </summary>
        public static bool RevealManyInExplorer(IEnumerable<string?>? paths, string context = "files")
        {
            // Blank entries and case-insensitive duplicates are dropped, matching Windows path
            // comparison.
            var requested = (paths ?? Array.Empty<string?>())
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<string>();

            if (requested.Count == 0)
            {
                return false;
            }

            var existing = requested
                .Where(File.Exists)
                .ToList();

            // When no file exists, only the first requested path is tried, falling back to its
            // folder.
            if (existing.Count == 0)
            {
                return RevealInExplorer(requested[0], context);
            }

            // The folder with the most existing files wins. Ties go to the folder of the earliest
            // requested path.
            var groups = existing
                .GroupBy(GetDirectory, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(group => group.Count())
                .ThenBy(group => requested.FindIndex(path =>
                    string.Equals(GetDirectory(path), group.Key, StringComparison.OrdinalIgnoreCase)))
                .ToList();

            var primary = groups[0];
            var folder = primary.Key;
            var primaryFiles = primary.ToList();

            // An unresolvable or vanished folder falls back to revealing a single file.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return RevealInExplorer(primaryFiles[0], context);
            }

            // Windows can parse Explorer's /select argument as one comma-delimited
            // list. A comma in any media filename makes the whole command ambiguous.
            var selectableFiles = primaryFiles
                .Where(path => !path.Contains(','))
                .ToList();
            var omittedByPath = primaryFiles.Count - selectableFiles.Count;

            // If every file in the chosen folder contains a comma, only the first is revealed, on
            // its own.
            if (selectableFiles.Count == 0)
            {
                return RevealInExplorer(primaryFiles[0], context);
            }

            try
            {
                // /select accepts several quoted paths in the same directory.
                string arguments = "/select," + string.Join(",", selectableFiles.Select(path => $"\"{path}\""));
                Process.Start("explorer.exe", arguments);

                if (omittedByPath > 0)
                {
                    AppLogger.LogWarning(
                        $"Could not select {omittedByPath} of {primaryFiles.Count} {context} in Explorer because their paths contain commas.",
                        nameof(FileSystemNavigation));
                }

                int otherDirectories = groups.Count - 1;
                if (otherDirectories > 0)
                {
                    AppLogger.LogInfo(
                        $"Revealed {selectableFiles.Count} files in '{folder}'; {otherDirectories} other folders with selected {context} were not opened automatically.",
                        nameof(FileSystemNavigation));
                }

                return true;
            }
            catch (Exception ex)
            {
                AppLogger.LogError($"Error revealing {selectableFiles.Count} {context} in Explorer.", nameof(FileSystemNavigation), ex);
                // If launching fails, one more attempt is made with the first selectable file
                // alone.
                return RevealInExplorer(selectableFiles[0], context);
            }
        }

        /// <summary>
        /// Returns null instead of throwing for malformed paths, so one bad path cannot abort the
        /// grouping.
        /// </summary>
        private static string? GetDirectory(string path)
        {
            try
            {
                return Path.GetDirectoryName(path);
            }
            catch
            {
                return null;
            }
        }
    }
}
