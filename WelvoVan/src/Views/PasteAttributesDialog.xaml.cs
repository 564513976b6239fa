/*
 * Collects which attribute groups to copy from one source clip onto a number of target clips. The
 * source is either a live TimelineClip or a ClipSnapshot, which only changes how the summary label
 * is built. The caller constructs the dialog, shows it modally, and reads the Paste* properties
 * once it closes. Those properties start true and are overwritten only when Paste is clicked, so
 * after a cancel they still read true.
 */
using WelvoVan.Models;
using WelvoVan.Services;
using System.Windows;
using System.Windows.Input;

namespace WelvoVan.Views;

/// <summary>
/// What-to-paste dialog for attributes copy/paste. Selective by design so users
/// can ship, say, a color-grading look to many clips without dragging along each
/// source clip's speed.
/// </summary>
public partial class PasteAttributesDialog : Window
{
    /// <summary>
    /// Stays null when the snapshot constructor is used; BuildSourceSummary returns a fixed label
    /// in that case.
    /// </summary>
    private readonly TimelineClip? sourceClip;
    private readonly int targetCount;

    /// <summary>
    /// Read these only when DialogResult is true, because a cancelled dialog leaves every toggle at
    /// its true default.
    /// </summary>
    public bool PasteEffects { get; private set; } = true;
    public bool PasteTransform { get; private set; } = true;
    public bool PasteColorAdjustments { get; private set; } = true;
    public bool PasteSpeed { get; private set; } = true;
    public bool PasteOpacity { get; private set; } = true;
    public bool PasteTransitions { get; private set; } = true;
    public bool PasteAudio { get; private set; } = true;
    public bool PasteBlendMode { get; private set; } = true;

    /// <summary>
    /// Crop & flip paste toggle. Defaulted ON like the other toggles; the user
    /// can untick to keep crop/flip local to the clip.
    /// </summary>
    public bool PasteCrop { get; private set; } = true;

    public PasteAttributesDialog(TimelineClip sourceClip, int targetCount)
    {
        InitializeComponent();
        this.sourceClip = sourceClip;
        this.targetCount = targetCount;

        SourceClipName.Text = BuildSourceSummary();
        // A target count of 1 picks the singular suffix; any other count, including 0, picks the
        // plural one.
        TargetCountText.Text = $"{q.ahb.ujh()}{targetCount}{q.ahb.uji()}{(targetCount == 1 ? q.ahb.ujg() : q.ahb.ugp())}";

        // Esc closes without copying.
        KeyDown += (s, e) =>
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                Close();
            }
        };
    }

    /// <summary>
    /// Snapshot-source variant for cross-project paste. Same toggles, but the
    /// summary label is built from the snapshot rather than a live TimelineClip.
    /// </summary>
    public PasteAttributesDialog(ClipSnapshot sourceSnapshot, int targetCount)
    {
        InitializeComponent();
        this.targetCount = targetCount;

        // A snapshot with a null effect list is summarised as having 0 effects.
        int effectCount = sourceSnapshot.Effects?.Count ?? 0;
        SourceClipName.Text = $"{q.ahb.ujj()}{effectCount}{q.ahb.ujk()}{(effectCount == 1 ? q.ahb.ujg() : q.ahb.ugp())}{q.ahb.ujl()}{sourceSnapshot.Speed.ToString(q.ahb.ujm())}{q.ahb.ujn()}";
        TargetCountText.Text = $"{q.ahb.ujh()}{targetCount}{q.ahb.uji()}{(targetCount == 1 ? q.ahb.ujg() : q.ahb.ugp())}";

        // This is the same Esc handler as in the clip constructor, so both ways of opening the
        // dialog close with DialogResult false.
        KeyDown += (s, e) =>
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                Close();
            }
        };
    }

    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private string BuildSourceSummary()
    {
        if (sourceClip == null) return q.ahb.ujo();
        // A null or empty clip name is replaced by a fallback label so the summary never starts
        // blank.
        string name = string.IsNullOrEmpty(sourceClip.Name) ? q.ahb.ujp() : sourceClip.Name;
        int effectCount = sourceClip.Effects?.Count ?? 0;
        return $"{name}{q.ahb.ujq()}{effectCount}{q.ahb.ujk()}{(effectCount == 1 ? q.ahb.ujg() : q.ahb.ugp())}{q.ahb.ujl()}{sourceClip.Speed.ToString(q.ahb.ujm())}{q.ahb.ujn()}";
    }

    private void OnSelectAllClick(object sender, RoutedEventArgs e)
    {
        // Only the checkboxes change here; the Paste* properties are updated from them when Paste
        // is clicked.
        ToggleEffects.IsChecked = true;
        ToggleTransform.IsChecked = true;
        ToggleColorAdjustments.IsChecked = true;
        ToggleSpeed.IsChecked = true;
        ToggleOpacity.IsChecked = true;
        ToggleTransitions.IsChecked = true;
        ToggleAudio.IsChecked = true;
        ToggleBlendMode.IsChecked = true;
        ToggleCrop.IsChecked = true;
    }

    private void OnSelectNoneClick(object sender, RoutedEventArgs e)
    {
        ToggleEffects.IsChecked = false;
        ToggleTransform.IsChecked = false;
        ToggleColorAdjustments.IsChecked = false;
        ToggleSpeed.IsChecked = false;
        ToggleOpacity.IsChecked = false;
        ToggleTransitions.IsChecked = false;
        ToggleAudio.IsChecked = false;
        ToggleBlendMode.IsChecked = false;
        ToggleCrop.IsChecked = false;
    }

    private void OnPasteClicked(object sender, RoutedEventArgs e)
    {
        // An unchecked or indeterminate (null) checkbox counts as off.
        PasteEffects = ToggleEffects.IsChecked ?? false;
        PasteTransform = ToggleTransform.IsChecked ?? false;
        PasteColorAdjustments = ToggleColorAdjustments.IsChecked ?? false;
        PasteSpeed = ToggleSpeed.IsChecked ?? false;
        PasteOpacity = ToggleOpacity.IsChecked ?? false;
        PasteTransitions = ToggleTransitions.IsChecked ?? false;
        PasteAudio = ToggleAudio.IsChecked ?? false;
        PasteBlendMode = ToggleBlendMode.IsChecked ?? false;
        PasteCrop = ToggleCrop.IsChecked ?? false;

        // Soft guard: at least one toggle must be ON.
        bool anything = PasteEffects || PasteTransform || PasteColorAdjustments
                        || PasteSpeed || PasteOpacity || PasteTransitions || PasteAudio || PasteBlendMode
                        || PasteCrop;

        // When nothing is ticked, a notice is shown and the method returns without setting
        // DialogResult, so the dialog stays open. The properties already hold all false at this
        // point, but the caller never reads them unless the user pastes or cancels.
        if (!anything)
        {
            AppDialog.Show(this,
                q.ahb.ujr(),
                q.ahb.ujs(),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Setting DialogResult on a window shown with ShowDialog closes it, so no Close call is
        // needed here.
        DialogResult = true;
        // Window closes via DialogResult.
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        // Cancel leaves the Paste* properties at their defaults; the false result tells the caller
        // to skip pasting.
        DialogResult = false;
        Close();
    }
}
