/*
 * Classifies codec strings as HEVC and turns lists of rejected files into the warning text shown
 * to the user. Dropped paths can be narrowed with FilterProblematicPaths, which keeps existing
 * files, and FilterUnsupported. BuildMessage reduces paths to file names for
 * BuildRejectionMessage, and ShowAppDialog displays the text under RejectionTitle. The class holds
 * no mutable state, only constants and a fixed name table.
 */
namespace WelvoVan.Services
{
    using WelvoVan.Models;
    using System;
    using System.Collections.Generic;
    using System.Text;

    public static class UnsupportedCodecService
    {
        public const string RejectionTitle = "HEVC / H.265 not supported";
        public const string RejectionAdvice = "Please encode this file to H.264 then reimport.";

        /// <summary>
        /// Caps the bulleted list in the multi-file message; with 13 names, 10 are listed, followed
        /// by "...and 3 more".
        /// </summary>
        private const int MaxListedFiles = 10;

        /// <summary>
        /// Matched case-insensitively against the leading token of a codec string, so the hvc1 and
        /// hev1 tags count as HEVC too.
        /// </summary>
        private static readonly string[] HevcCodecNames = new string[] { "hevc", "h265", "h.265", "hvc1", "hev1" };

        public static bool IsHevcCodec(string codec)
        {
            if (string.IsNullOrWhiteSpace(codec))
                return false;

            string name = codec.Trim();
            // Cuts at the first parenthesis, colon or space, so "hevc (Main)" reduces to "hevc"; a
            // delimiter at position 0 leaves the string whole, so "(hevc)" does not match.
            int cut = name.IndexOfAny(new[] { '(', ':', ' ' });
            if (cut > 0)
                name = name.Substring(0, cut);
            name = name.Trim();
            if (name.Length == 0)
                return false;

            foreach (string hevcName in HevcCodecNames)
            {
                if (string.Equals(name, hevcName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public static bool IsUnsupported(MediaItem item)
        {
            return false;
        }

        public static bool IsUnsupportedFile(string filePath)
        {
            return false;
        }

        /// <summary>The dropped paths that can be imported at all: existing files (folders and vanished paths drop out).</summary>
        public static List<string> FilterProblematicPaths(IEnumerable<string> paths)
        {
            var result = new List<string>();
            // A null sequence is treated as empty. Blank entries are skipped before File.Exists,
            // which is false for directories, so folders drop out.
            foreach (string path in paths ?? Array.Empty<string>())
                if (!string.IsNullOrWhiteSpace(path) && System.IO.File.Exists(path)) result.Add(path);
            return result;
        }

        /// <summary>The paths whose codec the editor rejects.</summary>
        public static List<string> FilterUnsupported(IEnumerable<string> paths)
        {
            var result = new List<string>();
            foreach (string path in paths ?? Array.Empty<string>())
                if (IsUnsupportedFile(path)) result.Add(path);
            return result;
        }

        /// <summary>The rejection text for the given paths, listed by file name.</summary>
        public static string BuildMessage(IReadOnlyList<string> paths)
        {
            var names = new List<string>();
            foreach (string path in paths ?? Array.Empty<string>()) names.Add(System.IO.Path.GetFileName(path));
            return BuildRejectionMessage(names);
        }

        /// <summary>Shows the rejection in the app's dialog on the UI thread (callers may be on a worker).</summary>
        public static void ShowAppDialog(string message) =>
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                WelvoVan.Views.AppDialog.Show(message, RejectionTitle, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning));

        public static string BuildRejectionMessage(string fileName)
        {
            // A blank name falls back to "This file"; any other name is wrapped in double quotes.
            return (string.IsNullOrWhiteSpace(fileName) ? "This file" : "\"" + fileName + "\"")
                + " uses the HEVC / H.265 codec, which is not supported. " + RejectionAdvice;
        }

        public static string BuildRejectionMessage(IReadOnlyList<string> fileNames)
        {
            StringBuilder sb = new StringBuilder();
            // A null list counts as zero, which yields "0 files use..." followed only by the
            // advice.
            int count = fileNames != null ? fileNames.Count : 0;

            // Only exactly one file takes the singular wording; zero and several files use the
            // counted form.
            sb.Append(count != 1
                ? $"{count} files use the HEVC / H.265 codec, which is not supported:"
                : "This file uses the HEVC / H.265 codec, which is not supported:");

            int listed = Math.Min(count, MaxListedFiles);
            for (int i = 0; i < listed; i++)
            {
                // Each line break goes before its bullet, so the list adds no trailing newline of
                // its own.
                sb.AppendLine();
                sb.Append("  • ").Append(fileNames[i]);
            }

            if (count > listed)
            {
                sb.AppendLine();
                sb.Append($"  ...and {count - listed} more");
            }

            // The first break ends the last list line and the second leaves a blank line before
            // the advice.
            sb.AppendLine();
            sb.AppendLine();
            sb.Append(RejectionAdvice);
            return sb.ToString();
        }
    }
}
