/*
 * Shows a searchable list of effects and hands back the one the user picks. Construction builds a
 * catalog once from ClipEffectCatalog, drops entries matched by EditorStrings category or name
 * values, and tags each survivor with a display category. Every search keystroke then re-filters
 * that catalog into the list box. Choosing an item with the Add button, a double-click or Enter
 * goes through ApplyAndClose, which passes the name to the callback if one was given, otherwise to
 * the inspector view model, and closes the window with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelvoVan.Models;
using WelvoVan.ViewModels;

namespace WelvoVan.Views
{
    /// <summary>
    /// One row in the list. Its string members start empty, and LoadCatalog replaces null values
    /// with empty, so the search can call Contains on them without null checks.
    /// </summary>
    public class AddEffectCatalogItem
    {
        public string Name { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string SubCategory { get; set; } = string.Empty;
        public string CategoryTag { get; set; } = string.Empty;
        /// <summary>
        /// Rank of the CategoryTag group, set by LoadCatalog: 1 basic, 2 creative, 3 AI, 4 speed, 6
        /// any other category.
        /// </summary>
        public int CategoryOrder { get; set; }
        public string Description { get; set; } = string.Empty;
    }

    public partial class AddEffectDialog : Window
    {
        private readonly InspectorViewModel? inspectorViewModel;
        private readonly List<AddEffectCatalogItem> catalog = new List<AddEffectCatalogItem>();
        /// <summary>
        /// When set, this callback takes precedence over inspectorViewModel in ApplyAndClose, so
        /// the caller decides what adding an effect does.
        /// </summary>
        private readonly Action<string>? onEffectSelected;
        /// <summary>
        /// Stays false until the catalog is loaded, so FilterEffects ignores any search-box event
        /// raised before that.
        /// </summary>
        private bool isReady;

        /// <summary>
        /// Set only when an item is applied and left null on cancel, so callers can read it after
        /// ShowDialog returns.
        /// </summary>
        public string? SelectedEffectName { get; private set; }

        /// <summary>
        /// The order matters: the catalog must be filled before isReady turns true and before the
        /// first FilterEffects call, or the first filter would show an empty list.
        /// </summary>
        public AddEffectDialog(InspectorViewModel? inspectorViewModel = null, Action<string>? onEffectSelected = null)
        {
            this.InitializeComponent();
            this.inspectorViewModel = inspectorViewModel;
            this.onEffectSelected = onEffectSelected;
            this.LoadCatalog();
            this.isReady = true;
            this.FilterEffects();
            this.KeyDown += this.OnWindowKeyDown;
        }

        /// <summary>
        /// Rebuilds the catalog from scratch. Clearing first means a repeated call cannot duplicate
        /// rows.
        /// </summary>
        private void LoadCatalog()
        {
            this.catalog.Clear();

            List<ClipEffect> availableEffects;
            // Any exception from the catalog source yields an empty list. The dialog then opens on
            // its empty state instead of failing to open.
            try
            {
                availableEffects = ClipEffectCatalog.GetAllAvailableEffects();
            }
            catch
            {
                availableEffects = new List<ClipEffect>();
            }

            foreach (ClipEffect effect in availableEffects)
            {
                // Names are both the search key and the value handed back, so null effects and
                // blank names are skipped.
                if (effect == null || string.IsNullOrWhiteSpace(effect.Name))
                {
                    continue;
                }

                // Excludes an effect when its category is audio or transform, when its subcategory
                // is transform or visual, or when its name matches one of the listed names. All
                // comparisons ignore case, so catalog data that differs only in casing is still
                // excluded.
                if (string.Equals(effect.Category, EditorStrings.EffectCategoryAudio, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(effect.Category, EditorStrings.EffectCategoryTransform, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(effect.SubCategory, EditorStrings.EffectCategoryTransform, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(effect.SubCategory, EditorStrings.EffectCategoryVisual, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(effect.Name, EditorStrings.EffectNamePos, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(effect.Name, EditorStrings.EffectNameScale, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(effect.Name, EditorStrings.EffectNameRotation, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(effect.Name, EditorStrings.EffectNameZIndex, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(effect.Name, EditorStrings.ClipEffectAudioDelayName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(effect.Name, EditorStrings.ClipEffectAudioEqualizerName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(effect.Name, EditorStrings.ClipEffectAudioCompressorName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(effect.Name, EditorStrings.ClipEffectAudioFadeInOutName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(effect.Name, EditorStrings.ClipEffectCropName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(effect.Name, EditorStrings.ClipEffectRadialFadeName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(effect.Name, EditorStrings.ClipEffectLinearFadeName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(effect.Name, EditorStrings.ClipEffectDirectionalBlurName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(effect.Name, EditorStrings.ClipEffectZoomBlurName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(effect.Name, EditorStrings.ClipEffectChromaKeyName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(effect.Name, EditorStrings.AddEffectHiddenName1, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(effect.Name, EditorStrings.AddEffectHiddenName2, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(effect.Name, EditorStrings.AddEffectHiddenName3, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(effect.Name, EditorStrings.AddEffectHiddenName4, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(effect.Name, EditorStrings.AddEffectHiddenName5, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(effect.Name, EditorStrings.AddEffectHiddenName6, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(effect.Name, EditorStrings.AddEffectHiddenName7, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(effect.Name, EditorStrings.AddEffectHiddenName8, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(effect.Name, EditorStrings.AddEffectHiddenName9, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(effect.Name, EditorStrings.AddEffectHiddenName10, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(effect.Name, EditorStrings.AddEffectHiddenName11, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(effect.Name, EditorStrings.AddEffectHiddenName12, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A non-blank SubCategory takes precedence over Category. The speed effect is
                // forced into the speed category whatever its data says, so it always lands in the
                // group the chain below assigns to speed.
                string effectiveCategory = !string.IsNullOrWhiteSpace(effect.SubCategory) ? effect.SubCategory : effect.Category;
                if (string.Equals(effect.Name, EditorStrings.EffectNameSpeed, StringComparison.OrdinalIgnoreCase))
                {
                    effectiveCategory = EditorStrings.EffectCategorySpeed;
                }

                int order = 10;
                // Maps the raw category to a display tag and rank. For example, a blank
                // SubCategory with a Category equal to EffectCategoryCreative becomes
                // CategoryCreative with order 2, and both basic variants share CategoryBasic with
                // order 1.
                if (string.Equals(effectiveCategory, EditorStrings.EffectCategoryBasic, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(effectiveCategory, EditorStrings.EffectCategoryAudioBasic, StringComparison.OrdinalIgnoreCase))
                {
                    effectiveCategory = EditorStrings.CategoryBasic;
                    order = 1;
                }
                else if (string.Equals(effectiveCategory, EditorStrings.EffectCategoryCreative, StringComparison.OrdinalIgnoreCase))
                {
                    effectiveCategory = EditorStrings.CategoryCreative;
                    order = 2;
                }
                else if (string.Equals(effectiveCategory, EditorStrings.EffectCategoryAi, StringComparison.OrdinalIgnoreCase))
                {
                    effectiveCategory = EditorStrings.CategoryAi;
                    order = 3;
                }
                else if (string.Equals(effectiveCategory, EditorStrings.EffectCategorySpeed, StringComparison.OrdinalIgnoreCase))
                {
                    effectiveCategory = EditorStrings.CategoryOther;
                    order = 4;
                }
                else
                {
                    // Any category not matched above is shown upper-cased with rank 6, so a
                    // lower-case subcategory appears in capitals as its tag.
                    effectiveCategory = effectiveCategory.ToUpperInvariant();
                    order = 6;
                }

                // Category, SubCategory and Description are stored with null replaced by empty,
                // which the search relies on.
                this.catalog.Add(new AddEffectCatalogItem
                {
                    Name = effect.Name,
                    Category = effect.Category ?? string.Empty,
                    SubCategory = effect.SubCategory ?? string.Empty,
                    CategoryTag = effectiveCategory,
                    CategoryOrder = order,
                    Description = effect.Description ?? string.Empty
                });
            }
        }

        /// <summary>
        /// Rebuilds the list from the full catalog on each call rather than narrowing the previous
        /// result, so deleting characters widens the matches again.
        /// </summary>
        private void FilterEffects()
        {
            // The controls are checked because this can run from TextChanged before the named
            // controls exist.
            if (!this.isReady || this.EffectsListBox == null || this.ResultCountText == null || this.AddButton == null)
            {
                return;
            }

            // The keyword is trimmed, and a blank keyword skips filtering, so whitespace alone
            // shows every effect.
            string keyword = (this.SearchTextBox?.Text ?? string.Empty).Trim();
            IEnumerable<AddEffectCatalogItem> filtered = this.catalog.AsEnumerable();

            if (!string.IsNullOrWhiteSpace(keyword))
            {
                // Matches the name, description or display tag, so typing a group label shown in
                // the list finds the whole group.
                filtered = filtered.Where(e =>
                    e.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                    e.Description.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                    e.CategoryTag.Contains(keyword, StringComparison.OrdinalIgnoreCase));
            }

            // Sorts by name, ignoring case. Materialising the list means Count and ItemsSource
            // share one result instead of running the query twice.
            List<AddEffectCatalogItem> ordered = filtered
                .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            this.EffectsListBox.ItemsSource = ordered;
            this.ResultCountText.Text = $"{EditorStrings.DialogAddEffectCountPrefix}{ordered.Count} {EditorStrings.DialogAddEffectCount}";

            if (ordered.Count > 0)
            {
                this.EmptyStateBorder.Visibility = Visibility.Collapsed;
                // Selecting the first row raises SelectionChanged, and that handler is what
                // enables the Add button.
                this.EffectsListBox.SelectedIndex = 0;
            }
            else
            {
                this.EmptyStateBorder.Visibility = Visibility.Visible;
                // The button is disabled here directly because no item remains that could enable
                // it.
                this.AddButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// DragMove is called only while the left button is down, because WPF throws if it is
        /// called at any other time.
        /// </summary>
        private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        /// <summary>
        /// The clear button shows only for non-blank text, and the list is re-filtered on every
        /// change.
        /// </summary>
        private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.ClearSearchButton != null)
            {
                this.ClearSearchButton.Visibility = string.IsNullOrWhiteSpace(this.SearchTextBox?.Text) ? Visibility.Collapsed : Visibility.Visible;
            }
            this.FilterEffects();
        }

        private void OnClearSearchClicked(object sender, RoutedEventArgs e)
        {
            if (this.SearchTextBox != null)
            {
                // Setting Text raises TextChanged, which re-filters the list and hides the clear
                // button, so neither is done here.
                this.SearchTextBox.Text = string.Empty;
                this.SearchTextBox.Focus();
            }
        }

        /// <summary>
        /// Add is enabled exactly when the selection is a catalog row.
        /// </summary>
        private void OnEffectsListBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.AddButton != null && this.EffectsListBox != null)
            {
                this.AddButton.IsEnabled = this.EffectsListBox.SelectedItem is AddEffectCatalogItem;
            }
        }

        /// <summary>
        /// The double-click applies only if an item is selected.
        /// </summary>
        private void OnEffectsListBoxMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (this.EffectsListBox?.SelectedItem is AddEffectCatalogItem)
            {
                this.ApplyAndClose();
            }
        }

        private void OnAddEffectClicked(object sender, RoutedEventArgs e)
        {
            this.ApplyAndClose();
        }

        /// <summary>
        /// Does nothing without a selection. The window must have been opened with ShowDialog,
        /// because setting DialogResult on a window shown any other way throws in WPF.
        /// </summary>
        private void ApplyAndClose()
        {
            if (this.EffectsListBox?.SelectedItem is AddEffectCatalogItem selected)
            {
                this.SelectedEffectName = selected.Name;

                // Only one target receives the name: the callback if present, else the inspector.
                // With neither, only SelectedEffectName records the choice.
                if (this.onEffectSelected != null)
                {
                    this.onEffectSelected(selected.Name);
                }
                else if (this.inspectorViewModel != null)
                {
                    this.inspectorViewModel.AddEffectByName(selected.Name);
                }

                this.DialogResult = true;
                this.Close();
            }
        }

        private void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Escape cancels even with text in the search box. Enter applies only when a row is
        /// selected.
        /// </summary>
        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.DialogResult = false;
                this.Close();
            }
            else if (e.Key == Key.Enter && this.EffectsListBox?.SelectedItem is AddEffectCatalogItem)
            {
                this.ApplyAndClose();
            }
        }
    }
}
