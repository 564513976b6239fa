using System;
using System.Windows;
using System.Windows.Input;

namespace WelvoVan.Views;

/// <summary>
/// Dark WelvoVan-themed prompt for naming a preset. The name field gets
/// keyboard focus when the dialog loads, and when the name collides with an
/// existing preset the dialog asks for confirmation instead of silently
/// overwriting.
/// </summary>
public partial class PresetNameDialog : Window
{
    private readonly string _originalName;
    private readonly Func<string, bool> _isNameTaken;
    private readonly string _confirmText;
    private readonly string _confirmRepeatText;
    private readonly string _entityNoun;
    /// <summary>
    /// Name the user was last warned about, or null when no conflict warning is showing. A second
    /// OK on the same name, compared ignoring case, goes ahead with the overwrite.
    /// </summary>
    private string? _overwriteArmedFor;

    /// <summary>The trimmed name the user entered (valid once <see cref="Window.ShowDialog"/> returns true).</summary>
    public string NameText => NameBox.Text.Trim();

    /// <param name="entityNoun">What is being named, for the error copy
    /// ("preset", "sequence", "toolbar") — the caller passes its own word
    /// rather than the dialog hard-coding one.</param>
    public PresetNameDialog(
        string title,
        string prompt,
        string confirmText,
        string initialName,
        Func<string, bool> isNameTaken,
        bool isRename = false,
        string entityNoun = "preset")
    {
        InitializeComponent();

        // A null initial name becomes empty so the case-insensitive comparison with the original
        // name below still has a string to compare.
        _originalName = initialName ?? string.Empty;
        _isNameTaken = isNameTaken;
        _confirmText = confirmText;
        // The label OK switches to while a conflict is armed. Rename and create use different
        // wording.
        _confirmRepeatText = isRename ? Strings.PresetName_ConfirmRenameRepeat : Strings.PresetName_ConfirmTextRepeat;
        _entityNoun = entityNoun;

        TitleText.Text = title;
        PromptText.Text = prompt;
        OkButton.Content = confirmText;

        NameBox.Text = _originalName;
        // Selecting the whole suggestion lets the first keystroke replace it.
        NameBox.SelectAll();

        // Typing again after a conflict returns to the plain confirm state.
        NameBox.TextChanged += (_, _) => ClearOverwriteWarning();

        // Focus is set on Loaded because the window has to be shown before the box can take
        // keyboard focus.
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.CaretIndex = NameBox.Text.Length;
        };
    }

    /// <summary>
    /// Returns at once when nothing is armed, so the per-keystroke TextChanged call costs nothing
    /// in the usual case.
    /// </summary>
    private void ClearOverwriteWarning()
    {
        if (_overwriteArmedFor is null) return;
        _overwriteArmedFor = null;
        ConflictBlock.Visibility = Visibility.Collapsed;
        OkButton.Content = _confirmText;
    }

    private void OnOkClicked(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        if (name.Length == 0) return; // nothing sensible to confirm

        var taken = _isNameTaken(name);
        // Keeping the entry's own name is not a conflict, even with only the case changed. For
        // example, renaming "Intro" to "intro" closes straight away.
        var isOriginal = string.Equals(name, _originalName, StringComparison.OrdinalIgnoreCase);

        // A taken name arms on the first press and goes ahead on the second. Any edit in between
        // disarms through TextChanged, so the user must confirm again.
        if (taken && !isOriginal && !string.Equals(_overwriteArmedFor, name, StringComparison.OrdinalIgnoreCase))
        {
            // First click on a colliding name: ask instead of overwriting.
            _overwriteArmedFor = name;
            ConflictBlock.Text = string.Format(Strings.PresetName_ConflictMessageFormat, _entityNoun, name);
            ConflictBlock.Visibility = Visibility.Visible;
            OkButton.Content = _confirmRepeatText;
            NameBox.Focus();
            NameBox.SelectAll();
            return;
        }

        DialogResult = true;
        Close();
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is only valid while the left button is held, so it is called only for a press.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // Escape cancels the same way as the Cancel button.
        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            Close();
        }
    }
}
