/*
 * Collects the settings for a new project or lets the user pick an existing project to open
 * instead. The constructor builds a working Settings object and calls PopulateOptions, which fills
 * every control while _isPopulatingControls is true. The preset and dimension handlers keep the
 * preset combo, width, height and frame rate in step, and they set the same flag around their own
 * writes so they don't trigger each other. Create Project validates the name, location and size,
 * then uses _overwriteArmedForPath so that replacing an existing file takes two presses. A recent
 * project or the file picker sets PendingOpenProjectPath instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelvoVan.Models;
using WelvoVan.Services;
using Microsoft.Win32;

namespace WelvoVan.Views
{
    /// <summary>
    /// Dialog to gather initial project settings: resolution/frame-rate preset
    /// drives the project's canvas size, frame rate, and initial
    /// video/audio tracks.
    ///
    /// Returns:
    ///  - DialogResult=true  + Settings set + PendingOpenProjectPath=null
    ///    when the user clicked "Create Project".
    ///  - DialogResult=true  + Settings unchanged + PendingOpenProjectPath set
    ///    when the user picked an existing project to open instead.
    ///  - DialogResult=false otherwise (user cancelled).
    /// </summary>
    public partial class ProjectSettingsDialog : Window
    {
        private const int DefaultTrackCount = 1;

        /// <summary>Name used for unsaved projects.</summary>
        internal const string TemporaryProjectName = "Temporary Project";

        /// <summary>
        /// The caller reads this after a true DialogResult; it is replaced with a new object only
        /// once every check in OnCreateProjectClicked has passed.
        /// </summary>
        public ProjectSettings Settings { get; private set; } = new ProjectSettings();

        /// <summary>
        /// While true, OnPresetSelectionChanged and OnDimensionTextChanged return at once, so
        /// control values written by code are not treated as user edits. It starts true so that
        /// events raised while the XAML loads are ignored too.
        /// </summary>
        private bool _isPopulatingControls = true;

        public ProjectSettingsDialog(
            ProjectSettings? initialSettings = null,
            IEnumerable<RecentProject>? recentProjects = null,
            string? currentProjectFilePath = null)
        {
            // The flag must be set before InitializeComponent, because building the controls can
            // already raise SelectionChanged or TextChanged.
            _isPopulatingControls = true;
            InitializeComponent();

            if (initialSettings != null)
            {
                // Only the name, location, size and frame rate are copied from initialSettings;
                // the layer and track counts are always reset to 1.
                Settings = new ProjectSettings
                {
                    ProjectName = initialSettings.ProjectName,
                    ProjectLocation = initialSettings.ProjectLocation,
                    Width = initialSettings.Width,
                    Height = initialSettings.Height,
                    FrameRate = initialSettings.FrameRate,
                    LayerCount = 1,
                    VideoTrackCount = 1,
                    AudioTrackCount = 1
                };
            }
            else
            {
                // Width, Height and FrameRate keep whatever values a new ProjectSettings starts
                // with.
                Settings = new ProjectSettings
                {
                    ProjectName = BuildDefaultProjectName(),
                    ProjectLocation = BuildDefaultProjectLocation(),
                    LayerCount = 1,
                    VideoTrackCount = 1,
                    AudioTrackCount = 1
                };
            }

            PopulateOptions(recentProjects, currentProjectFilePath);
            // From here on, user edits reach the change handlers.
            _isPopulatingControls = false;
        }

        private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private static string BuildDefaultProjectName()
        {
            return Strings.ProjectSettings_DefaultProjectName;
        }

        private static string BuildDefaultProjectLocation()
        {
            var documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrWhiteSpace(documentsPath))
            {
                documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }   

            // This can be an empty string when no Documents folder is reported;
            // OnCreateProjectClicked then rejects the empty location.
            return documentsPath;
        }

        /// <summary>
        /// Frame rate display label.
        /// </summary>
        private static string FormatFps(double fps) => ProjectTemplate.FormatFps(fps);

        /// <summary>
        /// Populate the templates/recents lists and project-target fields from
        /// settings. Called once in the constructor — by then InitializeComponent has
        /// run, so named controls are already bound.
        /// </summary>
        private void PopulateOptions(IEnumerable<RecentProject>? recentProjects = null, string? currentProjectFilePath = null)
        {
            _isPopulatingControls = true;
            // If any of the core controls is missing, nothing is filled in.
            if (PresetCombo == null || WidthBox == null || HeightBox == null || FrameRateCombo == null || RecentProjectsList == null)
                return;

            // The fallback applies only when the name is null; an empty name is shown as it is.
            if (ProjectNameBox != null)
                ProjectNameBox.Text = Settings.ProjectName ?? BuildDefaultProjectName();
            if (ProjectLocationBox != null)
                ProjectLocationBox.Text = Settings.ProjectLocation ?? BuildDefaultProjectLocation();

            // Build is given the current size and rate, and MatchTemplate then selects the entry
            // for those values, or Custom.
            PresetCombo.ItemsSource = ProjectTemplate.Build(Settings.Width, Settings.Height, Settings.FrameRate);
            PresetCombo.DisplayMemberPath = nameof(ProjectTemplate.Name);
            var initialTemplate = MatchTemplate(Settings.Width, Settings.Height, Settings.FrameRate);
            PresetCombo.SelectedItem = initialTemplate;

            WidthBox.Text = Settings.Width.ToString();
            HeightBox.Text = Settings.Height.ToString();

            // The list is rebuilt from scratch. Each item carries its rate in Tag, which
            // SelectFps, OnDimensionTextChanged and OnCreateProjectClicked read back.
            FrameRateCombo.Items.Clear();
            foreach (var fps in ProjectSettings.FrameRateOptions)
            {
                var item = new ComboBoxItem { Content = FormatFps(fps), Tag = fps };
                FrameRateCombo.Items.Add(item);
                // The rates are compared within 0.01 rather than with ==, so a stored rate that
                // differs only by rounding still selects its option.
                if (System.Math.Abs(fps - Settings.FrameRate) < 0.01)
                    FrameRateCombo.SelectedItem = item;
            }
            // If no option matched, the second option is selected; with fewer than two options,
            // nothing is selected.
            if (FrameRateCombo.SelectedItem == null && FrameRateCombo.Items.Count > 1)
                FrameRateCombo.SelectedIndex = 1;

            // The detail text has to follow the preset set above, because the selection handler
            // was suppressed while it was set.
            UpdateTemplateDetail();

            // The recents list is capped at 5 entries, and the empty-state text shows only when
            // the list has none.
            var recents = FLEXStorageService.GetRecentProjectsForDisplay(recentProjects, 5);
            RecentProjectsList.ItemsSource = recents;
            if (RecentProjectsEmptyText != null)
                RecentProjectsEmptyText.Visibility = recents.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // The auto-saved list covers all projects, not only the one that is currently open.
            var autoSaved = FLEXStorageService.GetAutoSavedProjects(currentProjectFilePath, recentProjects, FLEXStorageService.AutoSavedScope.AllProjects);
            if (AutoSavedProjectsList != null)
                AutoSavedProjectsList.ItemsSource = autoSaved;
            if (AutoSavedProjectsEmptyText != null)
                AutoSavedProjectsEmptyText.Visibility = autoSaved.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // This dialog drives exactly one composition and one video track —
            // mirror those counts onto the project skeleton.
            Settings.LayerCount = 1;
            // These counts are forced again here, whatever the constructor set.
            Settings.VideoTrackCount = 1;
            Settings.AudioTrackCount = 1;

            _isPopulatingControls = false;
        }

        /// <summary>The built-in preset matching the given settings, or "Custom".</summary>
        private ProjectTemplate MatchTemplate(int width, int height, double frameRate)
        {
            // If the combo is missing or its items are not ProjectTemplates, null is passed
            // through to ProjectTemplate.MatchTemplate.
            var templates = PresetCombo?.ItemsSource as IEnumerable<ProjectTemplate>;
            return ProjectTemplate.MatchTemplate(templates, width, height, frameRate);
        }

        private void UpdateTemplateDetail()
        {
            if (TemplateDetailText != null)
            {
                // A selection that is not a ProjectTemplate clears the detail text.
                TemplateDetailText.Text = PresetCombo?.SelectedItem is ProjectTemplate template
                    ? template.Detail
                    : string.Empty;
            }
        }

        private void SelectFps(double fps)
        {
            if (FrameRateCombo == null) return;

            // The option is found by its Tag within the same 0.01 tolerance; when nothing matches,
            // the current selection is kept.
            var item = FrameRateCombo.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => i.Tag is double d && System.Math.Abs(d - fps) < 0.01);
            if (item != null)
                FrameRateCombo.SelectedItem = item;
        }

        private void OnPresetSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isPopulatingControls || PresetCombo == null || WidthBox == null || HeightBox == null)
                return;

            // The detail text updates even for Custom, before the early return below.
            UpdateTemplateDetail();

            // Choosing Custom leaves the width, height and rate as the user typed them.
            if (PresetCombo.SelectedItem is not ProjectTemplate template || template.IsCustom)
                return;

            // Without the guard, writing WidthBox fires OnDimensionTextChanged, which would
            // re-match and reselect a preset halfway through the update. The finally block clears
            // the flag even if a write throws.
            _isPopulatingControls = true;
            try
            {
                WidthBox.Text = template.Width.ToString();
                HeightBox.Text = template.Height.ToString();
                SelectFps(template.FrameRate);
            }
            finally
            {
                _isPopulatingControls = false;
            }
        }

        private void OnDimensionTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isPopulatingControls || PresetCombo == null || WidthBox == null || HeightBox == null)
                return;

            // Non-numeric, zero or negative values leave the preset selection unchanged until both
            // fields are valid.
            if (!int.TryParse(WidthBox.Text, out var width) || !int.TryParse(HeightBox.Text, out var height) || width <= 0 || height <= 0)
                return;

            // The rate comes from the selected option's Tag, falling back to Settings.FrameRate.
            // For example, typing 1920 and 1080 with 25 selected selects the preset for that size
            // and rate if there is one, otherwise Custom.
            var fps = FrameRateCombo?.SelectedItem is ComboBoxItem { Tag: double tagged } ? tagged : Settings.FrameRate;
            var template = MatchTemplate(width, height, fps);
            // The guard stops the SelectedItem change from running OnPresetSelectionChanged, which
            // would overwrite the fields the user is typing in.
            _isPopulatingControls = true;
            try
            {
                PresetCombo.SelectedItem = template;
            }
            finally
            {
                _isPopulatingControls = false;
            }

            // The detail text is called explicitly because the selection handler was suppressed
            // above.
            UpdateTemplateDetail();
        }

        private void OnRecentProjectClicked(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element)
            {
                // The recent item's file path is carried in the Tag of the clicked element.
                var path = element.Tag as string;
                if (!string.IsNullOrEmpty(path))
                {
                    // A missing file shows a warning and keeps the dialog open so the user can
                    // choose something else.
                    if (!File.Exists(path))
                    {
                        AppDialog.Show(this, Strings.MainWindow_ProjectSettings_RecentMissingOnWindowsClipboardB1, Strings.MainWindow_ProjectSettings_RecentMissingOnCaptionB2, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    try
                    {
                        DialogResult = true;
                        Close();
                        PendingOpenProjectPath = path;
                    }
                    catch (Exception ex)
                    {
                        AppDialog.Show(this, Strings.MainWindow_ProjectSettings_RecentOpenFailedOnWindowsClipboardFormat + ex.Message, Strings.MainWindow_ProjectSettings_RecentOpenFailedOnCaptionB2, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// A non-null value tells the caller to open this file instead of creating a project;
        /// Settings is left as it was.
        /// </summary>
        public string? PendingOpenProjectPath { get; private set; }

        private void OnBrowseLocationClicked(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = Strings.MainWindow_ProjectSettings_FolderPickerTitle,
                Multiselect = false,
                InitialDirectory = ProjectLocationBox?.Text ?? string.Empty
            };

            if (dialog.ShowDialog() == true)
            {
                // Choosing a folder changes the target path, so any overwrite armed for the old
                // path is dropped.
                ClearOverwriteWarning();
                if (ProjectLocationBox != null)
                    ProjectLocationBox.Text = dialog.FolderName;
            }
        }

        /// <summary>Path of the project file Create Project would write; set by the last press.</summary>
        private string? _overwriteArmedForPath;

        /// <summary>
        /// The checks run in order (name, invalid characters, location, folder creation, width,
        /// height, existing file), and the first one that fails shows its message and stops.
        /// </summary>
        private void OnCreateProjectClicked(object sender, RoutedEventArgs e)
        {
            var projectName = ProjectNameBox?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(projectName))
            {
                AppDialog.Show(this, Strings.MainWindow_ProjectSettings_NameRequiredOnPathErrorOn001, Strings.MainWindow_ProjectSettings_NameRequiredOnCaptionB2, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only the name is checked against the file-name characters the system forbids; the
            // location is checked by trying to create it below.
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                if (projectName.IndexOf(c) >= 0)
                {
                    AppDialog.Show(this, Strings.MainWindow_ProjectSettings_NameInvalidCharactersOnPathErrorBA, Strings.MainWindow_ProjectSettings_NameInvalidOnOnCaptionB7, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            var projectLocation = ProjectLocationBox?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(projectLocation))
            {
                AppDialog.Show(this, Strings.MainWindow_ProjectSettings_LocationRequiredOnCaptionB6, Strings.MainWindow_ProjectSettings_LocationRequiredOnCaptionB3, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // This creates the folder and any missing parents; a folder that already exists is
                // accepted as is.
                Directory.CreateDirectory(projectLocation);
            }
            catch (Exception)
            {
                AppDialog.Show(this, Strings.MainWindow_ProjectSettings_LocationUnavailableOnCaptionB5, Strings.MainWindow_ProjectSettings_LocationUnavailableOnCaptionB4, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (WidthBox == null || HeightBox == null || FrameRateCombo == null)
                return;

            // Width must be between 128 and 7680 inclusive, so 7680 passes and 127 or a non-number
            // fails.
            if (!int.TryParse(WidthBox.Text, out var width) || width < 128 || width > 7680)
            {
                AppDialog.Show(this, Strings.MainWindow_ProjectSettings_WidthInvalidOnRange128Through, Strings.MainWindow_ProjectSettings_DimensionsInvalidOnCaptionB1, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Height must be between 128 and 4320 inclusive.
            if (!int.TryParse(HeightBox.Text, out var height) || height < 128 || height > 4320)
            {
                AppDialog.Show(this, Strings.MainWindow_ProjectSettings_HeightInvalid128By4320, Strings.MainWindow_ProjectSettings_DimensionsInvalidOnCaptionB1, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 25 is used when no option with a double Tag is selected.
            double frameRate = 25;
            if (FrameRateCombo.SelectedItem is ComboBoxItem fpsItem && fpsItem.Tag is double v)
                frameRate = v;

            var targetPath = BuildTargetPath(projectName, projectLocation);
            // The first press on an existing file only arms the overwrite. A second press with the
            // same path, compared case-insensitively, goes on to overwrite; a different path arms
            // again.
            if (File.Exists(targetPath) && !IsOverwriteArmedFor(targetPath))
            {
                // First press only arms: the caption tells the user an existing
                // file is about to be replaced, with its date; the second press
                // (on the same path) actually overwrites.
                ArmOverwrite(targetPath);
                return;
            }

            // The warning is reset before closing, so a later reuse of the dialog does not start
            // armed.
            ClearOverwriteWarning();

            Settings = new ProjectSettings
            {
                ProjectName = projectName,
                ProjectLocation = projectLocation,
                Width = width,
                Height = height,
                FrameRate = frameRate,
                LayerCount = 1,
                VideoTrackCount = 1,
                AudioTrackCount = 1
            };

            DialogResult = true;
            Close();
        }

        /// <summary>Full path of the project file the current Name + Location write.</summary>
        private static string BuildTargetPath(string projectName, string projectLocation)
        {
            // The project file extension is appended unless the name already ends with it, in any
            // case. For example, a name typed with the extension is not given a second one.
            var fileName = projectName.EndsWith(ProjectSettings.ProjectFileExtension, StringComparison.OrdinalIgnoreCase)
                ? projectName
                : projectName + ProjectSettings.ProjectFileExtension;
            return Path.Combine(projectLocation, fileName);
        }

        /// <summary>
        /// A null armed path never equals a real path, so nothing counts as armed before the first
        /// press.
        /// </summary>
        private bool IsOverwriteArmedFor(string path)
            => string.Equals(_overwriteArmedForPath, path, StringComparison.OrdinalIgnoreCase);

        private void ArmOverwrite(string path)
        {
            // The path is stored first, so the second press matches even if the timestamp lookup
            // below fails.
            _overwriteArmedForPath = path;

            var fileName = Path.GetFileName(path);
            // If the timestamp cannot be read, modified stays empty and the message is still
            // formatted with it.
            var modified = string.Empty;
            try
            {
                modified = File.GetLastWriteTime(path).ToString(Strings.ProjectSettings_OverwriteModifiedTimestampFormat);
            }
            catch
            {
                // Timestamp is informational only — never block the overwrite flow on it.
            }

            OverwriteWarningText.Text = string.Format(Strings.MainWindow_OverwritePromptOnCaption004, fileName, modified);
            OverwriteWarningText.Visibility = Visibility.Visible;
            // The button is relabelled so the user can see the next press will replace the file.
            CreateProjectButton.Content = Strings.MainWindow_ProjectSettings_OverwriteAction;
            CreateProjectButton.ToolTip = Strings.ProjectSettings_OverwriteTooltip;
        }

        /// <summary>
        /// This resets both the armed path and the button's label and tooltip; it is also called
        /// when nothing is armed.
        /// </summary>
        private void ClearOverwriteWarning()
        {
            _overwriteArmedForPath = null;
            OverwriteWarningText.Text = string.Empty;
            OverwriteWarningText.Visibility = Visibility.Collapsed;
            CreateProjectButton.Content = Strings.MainWindow_ProjectSettings_CreateAction;
            CreateProjectButton.ToolTip = null;
        }

        /// <summary>Name or Location edited after an arm click cancels the armed overwrite.</summary>
        private void OnProjectTargetEdited(object sender, RoutedEventArgs e)
        {
            // This check skips resetting the UI on every keystroke when nothing is armed.
            if (_overwriteArmedForPath != null)
                ClearOverwriteWarning();
        }

        private void OnOpenProjectClicked(object sender, RoutedEventArgs e)
        {
            // The picker starts in the typed location if that folder exists, then in the projects
            // directory, and otherwise uses no initial folder.
            var dialog = new OpenFileDialog
            {
                Title = Strings.MainWindow_ProjectSettings_ExistingProjectPickerTitle,
                Filter = Strings.OpenFileDialog_ProjectFilter,
                InitialDirectory = Directory.Exists(ProjectLocationBox?.Text) ? ProjectLocationBox!.Text
                    : Directory.Exists(FLEXStorageService.ProjectsDirectory) ? FLEXStorageService.ProjectsDirectory
                    : string.Empty
            };

            if (dialog.ShowDialog(this) == true)
            {
                // Settings is left unchanged; the caller opens this file because the path is set.
                PendingOpenProjectPath = dialog.FileName;
                DialogResult = true;
                Close();
            }
        }

        /// <summary>
        /// DialogResult is never set here, so ShowDialog returns false and PendingOpenProjectPath
        /// stays as it was.
        /// </summary>
        private void OnCancelClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
