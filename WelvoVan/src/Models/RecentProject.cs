/*
 * One entry in AppSettings.RecentProjects: file path, project name and last-opened time,
 * defaulting to empty strings and DateTime.MinValue.
 */
using System;

namespace WelvoVan.Models
{
    public class RecentProject
    {
        public string FilePath { get; set; } = string.Empty;
        public string ProjectName { get; set; } = string.Empty;
        public DateTime LastOpened { get; set; } = DateTime.MinValue;
    }
}
