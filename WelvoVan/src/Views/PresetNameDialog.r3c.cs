using System;

namespace WelvoVan.Views;

public partial class PresetNameDialog
{
    /// <summary>
    /// The media pool's bin-name prompt, in its own argument names: isNameValid tells whether a
    /// name is already taken; acceptDisableWhenUnchanged marks a rename.
    /// </summary>
    public PresetNameDialog(string title, string subtitle, string acceptLabel, string initialValue,
        Func<string, bool> isNameValid, string placeholder, bool acceptDisableWhenUnchanged = false)
        : this(title, subtitle, acceptLabel, initialValue, isNameValid, acceptDisableWhenUnchanged, "bin")
    {
        NameBox.ToolTip = placeholder;
    }
}
