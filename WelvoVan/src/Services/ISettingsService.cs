using WelvoVan.Models;

namespace WelvoVan.Services
{
    /// <summary>
    /// Service for loading and saving user settings from/to files.
    /// </summary>
    public interface ISettingsService
    {
        /// <summary>
        /// Gets the current application settings.
        /// </summary>
        AppSettings CurrentSettings { get; }

        /// <summary>
        /// Loads settings from the default location.
        /// </summary>
        void Load();

        /// <summary>
        /// Saves current settings to the default location.
        /// </summary>
        void Save();

        /// <summary>
        /// Exports current settings to a custom file location.
        /// </summary>
        /// <param name="filePath">Full path including filename.</param>
        void Export(string filePath);

        /// <summary>
        /// Imports settings from a custom file location.
        /// </summary>
        /// <param name="filePath">Full path including filename.</param>
        /// <returns>True if import succeeded.</returns>
        bool Import(string filePath);
    }
}
