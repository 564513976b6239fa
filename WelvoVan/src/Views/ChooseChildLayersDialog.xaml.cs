using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

// Aliases resolve the WPF/WinForms type ambiguity created by UseWindowsForms
using WpfApplication    = System.Windows.Application;
using WpfWindow         = System.Windows.Window;
using WpfMessageBox     = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfCheckBox       = System.Windows.Controls.CheckBox;

namespace WelvoVan.Views;

/// <summary>
/// A dialog that lets the user tick/un-tick which layers belong to a grouped clip.
/// Callers can pass in the full set of candidate layers and an initial selection.
/// </summary>
public partial class ChooseChildLayersDialog : WpfWindow
{
    private readonly System.Collections.ObjectModel.ObservableCollection<ChildLayerItem> _items = new();

    /// <summary>
    /// All items displayed in the list, with their checked state.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<ChildLayerItem> Items => _items;

    /// <summary>
    /// The layer IDs that are checked after the user clicks Update.
    /// Left empty if they cancel.
    /// </summary>
    public List<Guid> SelectedIds { get; private set; } = new();

    /// <summary>
    /// Raised when the user hovers or stops hovering over a layer row.
    /// Consumers use this to highlight/unhighlight the corresponding layer in the layer bar.
    /// </summary>
    public event Action<Guid, bool>? LayerHoverChanged;

    public ChooseChildLayersDialog(
        List<(Guid LayerId, string LayerName)> layers,
        IEnumerable<Guid>? initialSelectedIds = null)
    {
        InitializeComponent();

        // The list binds to the same collection exposed through Items, so rows added below appear
        // without rebinding.
        _itemsControl.ItemsSource = _items;

        // Seed selection
        var initiallyChecked = initialSelectedIds is not null
            ? new HashSet<Guid>(initialSelectedIds)
            : new HashSet<Guid>();

        // With no initial selection, the first layer is pre-checked so Update never starts from an
        // empty list; an empty layers list leaves nothing checked.
        if (initiallyChecked.Count == 0 && layers.Count > 0)
            initiallyChecked.Add(layers[0].LayerId);

        // Rows follow the order of the layers list, and duplicate IDs in the initial selection
        // collapse into the set.
        foreach (var (layerId, layerName) in layers)
        {
            _items.Add(new ChildLayerItem
            {
                LayerId = layerId,
                LayerName = layerName,
                IsChecked = initiallyChecked.Contains(layerId)
            });
        }
    }

    // MARK: - Event Handling

    /// <summary>Mouse entered a layer row — notify layer bar to highlight.</summary>
    private void OnItemMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Only rows whose DataContext is a ChildLayerItem raise the event; other elements under
        // the pointer are ignored.
        if (sender is FrameworkElement fe && fe.DataContext is ChildLayerItem cli)
        {
            LayerHoverChanged?.Invoke(cli.LayerId, true);
        }
    }

    /// <summary>Mouse left a layer row — notify layer bar to remove highlight.</summary>
    private void OnItemMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is ChildLayerItem cli)
        {
            LayerHoverChanged?.Invoke(cli.LayerId, false);
        }
    }

    /// <summary>Clear highlight when dialog closes.</summary>
    protected override void OnClosed(EventArgs e)
    {
        // Guid.Empty with false is sent after close so a consumer can clear any highlight left
        // when the pointer never raised MouseLeave.
        base.OnClosed(e);
        // Remove highlight from the active hover layer if still set
        LayerHoverChanged?.Invoke(Guid.Empty, false);
    }

    // MARK: - Button Handlers

    private void OnOkClicked(object sender, RoutedEventArgs e)
    {
        // A fresh list is built on every confirm, so a caller holding the previous SelectedIds
        // never sees it change; Cancel leaves it empty.
        SelectedIds = new List<Guid>();
        foreach (var item in _items)
        {
            if (item.IsChecked)
                SelectedIds.Add(item.LayerId);
        }
        DialogResult = true;
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}

/// <summary>
/// View-model representing a single row in the ChooseChildLayersDialog list.
/// Holds a layer ID alongside its display name and a checked state.
/// </summary>
public class ChildLayerItem : INotifyPropertyChanged
{
    /// <summary>
    /// The track/layer this row represents.
    /// </summary>
    public Guid LayerId { get; set; }

    /// <summary>
    /// The human-readable name shown in the dialog.
    /// </summary>
    public string LayerName { get; set; } = string.Empty;

    /// <summary>
    /// Whether the user has this layer checked as a child of the grouped clip.
    /// </summary>
    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            // Raising only on a real change keeps the two-way CheckBox binding from echoing
            // redundant notifications.
            if (_isChecked != value)
            {
                _isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the property name when none is passed.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private bool _isChecked;
}
