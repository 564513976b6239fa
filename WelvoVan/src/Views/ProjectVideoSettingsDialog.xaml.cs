/*
 * Lets the user pick a project's width, height and frame rate, either from a template list or by
 * typing dimensions, and returns them through the Result properties when Save closes the dialog
 * with true. The template combo, the dimension boxes and the frame-rate combo update each other
 * through change handlers. _isApplyingSelection is raised around every programmatic change so
 * those handlers do not echo each other's updates. The orientation, aspect and alignment texts are
 * recomputed from the boxes after a change, and Save rounds and range-checks the values before
 * committing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelvoVan.Models;

namespace WelvoVan.Views
{
    public partial class ProjectVideoSettingsDialog : Window
    {
        /// <summary>
        /// Built once from the starting values; it is the ItemsSource of TemplateCombo, and both
        /// MatchTemplate and OnDimensionTextChanged search it.
        /// </summary>
        private readonly List<ProjectTemplate> _templates;
        /// <summary>
        /// Starts true, so change handlers raised while the XAML loads and the constructor fills
        /// the controls return early. It is cleared at the end of the constructor and raised again
        /// around each later programmatic update.
        /// </summary>
        private bool _isApplyingSelection = true;

        /// <summary>
        /// Seeded with the incoming values so a cancelled dialog still reports the original
        /// settings; Save overwrites all three.
        /// </summary>
        public int ResultWidth { get; private set; }
        public int ResultHeight { get; private set; }
        public double ResultFrameRate { get; private set; }

        public ProjectVideoSettingsDialog(
            int currentWidth,
            int currentHeight,
            double currentFrameRate,
            string? projectName = null)
        {
            InitializeComponent();

            // Without a project name the plain title is used; otherwise the name is appended to
            // the title prefix.
            Title = string.IsNullOrWhiteSpace(projectName)
                ? LocalizationManager.Instance.ProjectVideoSettings_Title
                : LocalizationManager.Instance.ProjectVideoSettings_TitleFormat + projectName;
            ProjectNameText.Text = string.IsNullOrWhiteSpace(projectName)
                ? LocalizationManager.Instance.Project_Untitled
                : projectName;

            ResultWidth = currentWidth;
            ResultHeight = currentHeight;
            ResultFrameRate = currentFrameRate;

            _templates = ProjectTemplate.Build(currentWidth, currentHeight, currentFrameRate);

            _isApplyingSelection = true;
            try
            {
                TemplateCombo.ItemsSource = _templates;
                // MatchTemplate may return null, which leaves no template selected.
                TemplateCombo.SelectedItem = MatchTemplate(currentWidth, currentHeight, currentFrameRate);

                WidthBox.Text = currentWidth.ToString();
                HeightBox.Text = currentHeight.ToString();

                // Each option becomes an item tagged with its numeric rate, which the template
                // handler and Save read back. An option within 0.01 of the current rate is
                // selected, so a current rate of 29.97002 still matches an option of 29.97; if
                // several options match, the last one wins.
                foreach (var fps in ProjectSettings.FrameRateOptions)
                {
                    var fpsItem = new ComboBoxItem
                    {
                        Content = FormatFps(fps),
                        Tag = fps
                    };
                    FpsCombo.Items.Add(fpsItem);

                    if (Math.Abs(fps - currentFrameRate) < 0.01)
                    {
                        FpsCombo.SelectedItem = fpsItem;
                    }
                }

                // A current rate that matches no option falls back to the first option instead of
                // leaving the combo empty.
                if (FpsCombo.SelectedItem == null && FpsCombo.Items.Count > 0)
                {
                    FpsCombo.SelectedIndex = 0;
                }
            }
            finally
            {
                _isApplyingSelection = false;
            }

            // Runs after the flag is cleared so the detail and summary texts reflect the filled-in
            // starting state.
            UpdateTemplateDetail();
            UpdateOrientationSummary();
        }

        private static string FormatFps(double fps)
        {
            return ProjectTemplate.FormatFps(fps);
        }

        private ProjectTemplate? MatchTemplate(int width, int height, double frameRate)
        {
            return ProjectTemplate.MatchTemplate(_templates, width, height, frameRate);
        }

        private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void OnTemplateSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selections made by the constructor or by OnDimensionTextChanged, which would
            // otherwise overwrite what the user typed.
            if (_isApplyingSelection)
                return;
            if (TemplateCombo.SelectedItem is not ProjectTemplate template)
                return;

            UpdateTemplateDetail();

            // The custom entry keeps whatever dimensions and rate are already entered.
            if (template.IsCustom)
            {
                UpdateOrientationSummary();
                return;
            }

            // Raised so that writing the boxes does not make OnDimensionTextChanged pick a
            // template again partway through this update.
            _isApplyingSelection = true;
            try
            {
                WidthBox.Text = template.Width.ToString();
                HeightBox.Text = template.Height.ToString();

                var fpsItem = FpsCombo.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(i => i.Tag is double d && Math.Abs(d - template.FrameRate) < 0.01);
                // If no item is within 0.01 of the template's rate, the previous rate selection is
                // kept.
                if (fpsItem != null)
                {
                    FpsCombo.SelectedItem = fpsItem;
                }
            }
            finally
            {
                _isApplyingSelection = false;
            }

            UpdateOrientationSummary();
        }

        private void OnDimensionTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isApplyingSelection)
                return;

            // Guards against the handler running before the named controls are assigned.
            if (WidthBox == null || HeightBox == null || TemplateCombo == null)
                return;

            // Unparseable text leaves the template selection and the summary texts as they were.
            if (!TryReadDimensions(out var width, out var height))
                return;

            // Matches on width and height only, so the first non-custom template of that size is
            // chosen whatever its frame rate. With no match the custom entry is selected, or
            // nothing if the list has no custom entry.
            var match = _templates.FirstOrDefault(t =>
                !t.IsCustom && t.Width == width && t.Height == height);

            _isApplyingSelection = true;
            try
            {
                TemplateCombo.SelectedItem = match ?? _templates.FirstOrDefault(t => t.IsCustom);
            }
            finally
            {
                _isApplyingSelection = false;
            }

            UpdateTemplateDetail();
            UpdateOrientationSummary();
        }

        private void UpdateTemplateDetail()
        {
            if (TemplateDetailText == null)
                return;

            TemplateDetailText.Text = TemplateCombo.SelectedItem is ProjectTemplate t
                ? t.Detail
                : string.Empty;
        }

        /// <summary>
        /// Both values must parse as integers after trimming; empty or null text fails. The out
        /// values are 0 whenever this returns false. Zero and negative numbers pass here and are
        /// handled by the callers.
        /// </summary>
        private bool TryReadDimensions(out int width, out int height)
        {
            var widthText = WidthBox?.Text;
            var heightText = HeightBox?.Text;

            width = 0;
            height = 0;

            if (!int.TryParse(widthText?.Trim(), out width))
                return false;
            if (!int.TryParse(heightText?.Trim(), out height))
                return false;

            return true;
        }

        private void UpdateOrientationSummary()
        {
            if (WidthBox == null || HeightBox == null)
                return;

            if (!TryReadDimensions(out var width, out var height))
            {
                OrientationSummaryText.Text = string.Empty;
                return;
            }

            // Zero or negative sizes would give an infinite, zero or negative ratio, so the
            // summary is cleared instead.
            if (width <= 0 || height <= 0)
            {
                OrientationSummaryText.Text = string.Empty;
                return;
            }

            // Each named ratio matches within 0.01. For example, 1920/1080 = 1.7778 gives 16:9,
            // 1080/1920 = 0.5625 gives 9:16 and 1080/1350 = 0.8 gives 4:5. Any other ratio is
            // shown as a number through the localized format string.
            var aspectRatio = (double)width / height;
            var aspectText =
                Math.Abs(aspectRatio - 1.7778) < 0.01 ? LocalizationManager.Instance.ProjectVideoSettings_Aspect16x9 :
                Math.Abs(aspectRatio - 1.3333) < 0.01 ? LocalizationManager.Instance.ProjectVideoSettings_Aspect4x3 :
                Math.Abs(aspectRatio - 1.0) < 0.01 ? LocalizationManager.Instance.ProjectVideoSettings_Aspect1x1 :
                Math.Abs(aspectRatio - (9.0 / 16.0)) < 0.01 ? LocalizationManager.Instance.ProjectVideoSettings_Aspect9x16 :
                Math.Abs(aspectRatio - 0.8) < 0.01 ? LocalizationManager.Instance.ProjectVideoSettings_Aspect4x5 :
                Math.Abs(aspectRatio - 2.3556) < 0.01 ? LocalizationManager.Instance.ProjectVideoSettings_AspectCinemaScope :
                string.Format(LocalizationManager.Instance.ProjectVideoSettings_AspectFormat, aspectRatio);

            OrientationSummaryText.Text = width > height
                ? LocalizationManager.Instance.ProjectVideoSettings_OrientationLandscape
                : width < height
                    ? LocalizationManager.Instance.ProjectVideoSettings_OrientationPortrait
                    : LocalizationManager.Instance.ProjectVideoSettings_OrientationSquare;
            OrientationSummaryText.Text += " · " + aspectText;

            // Counts as aligned only when both sizes are even. Save rounds odd sizes down, so an
            // odd entry is adjusted rather than rejected.
            AlignmentText.Text = width % 2 == 0 && height % 2 == 0
                ? LocalizationManager.Instance.ProjectVideoSettings_AlignmentOk
                : LocalizationManager.Instance.ProjectVideoSettings_AlignmentAdjust;
        }

        private void OnSaveClicked(object sender, RoutedEventArgs e)
        {
            if (!TryReadDimensions(out var width, out var height))
            {
                AppDialog.Show(this, LocalizationManager.Instance.ProjectVideoSettings_InvalidDimensions,
                    LocalizationManager.Instance.Setting_InvalidValue, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Rounds each size down to even before the range checks, so 1921 becomes 1920 and 129
            // becomes 128, which still passes.
            width -= width % 2;
            height -= height % 2;

            // After rounding, width must fall in 128 to 7680 and height in 128 to 4320. The first
            // check that fails shows its message and leaves the dialog open.
            if (width < 128 || width > 7680)
            {
                AppDialog.Show(this, LocalizationManager.Instance.ProjectVideoSettings_InvalidWidth,
                    LocalizationManager.Instance.Setting_InvalidValue, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (height < 128 || height > 4320)
            {
                AppDialog.Show(this, LocalizationManager.Instance.ProjectVideoSettings_InvalidHeight,
                    LocalizationManager.Instance.Setting_InvalidValue, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 25 is used only when no tagged rate item is selected.
            var fps = 25.0;
            if (FpsCombo.SelectedItem is ComboBoxItem fpsItem && fpsItem.Tag is double fpsValue)
            {
                fps = fpsValue;
            }

            ResultWidth = width;
            ResultHeight = height;
            ResultFrameRate = fps;

            // Setting DialogResult on the modal dialog closes it and makes ShowDialog return true.
            DialogResult = true;
        }

        private void OnCancelClicked(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
