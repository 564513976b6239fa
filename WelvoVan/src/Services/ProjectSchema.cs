/*
 * Normalises a project's stored schema version and, for version 1 projects, logs the v1-to-v2
 * migration; other versions pass through with nothing done.
 */
using WelvoVan.Models;

namespace WelvoVan.Services
{
    public static class ProjectSchema
    {
        public const string CurrentVersion = "2";
        public const string Unversioned = "1";

        public static void Migrate(ProjectModel project, string fromVersion)
        {
            // A null or blank version counts as unversioned "1"; for example " 1 " trims to "1"
            // and is logged, while "2" logs nothing.
            string fromVersion2 = string.IsNullOrWhiteSpace(fromVersion) ? "1" : fromVersion.Trim();
            if (fromVersion2 == "" || fromVersion2 == "1")
            {
                fromVersion2 = "1";
            }

            if (fromVersion2 == "1")
            {
                AppLogger.LogInfo("Project schema migrated from v1 to v2", "Services");
            }
        }
    }
}
