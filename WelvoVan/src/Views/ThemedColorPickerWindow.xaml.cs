/*
 * A modal colour picker that keeps a hex text box, a preview rectangle, a colour wheel and a
 * brightness slider showing the same colour, and exposes the result as SelectedHex when OK
 * succeeds. Every update goes through ApplyColor, which raises _suppressEvents while it writes to
 * the controls, so the wheel, text-box and slider handlers fired by those writes return early
 * instead of re-entering. Swatch clicks, the initial value and the eyedropper all go through
 * SetColorFromHex, which accepts only six hex digits. The eyedropper uses the owner MainWindow's
 * Inspector and is hidden when that is unavailable.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WelvoVan.Views
{
    public partial class ThemedColorPickerWindow : Window
    {
        /// <summary>
        /// Stays null unless OK is clicked while the text box holds a valid colour; it is then set
        /// to the prefix plus uppercase RRGGBB.
        /// </summary>
        public string SelectedHex { get; private set; }

        public static readonly string[] PresetRow1 = HexPickerConstants.PresetRow1;
        public static readonly string[] PresetRow2 = HexPickerConstants.PresetRow2;

        /// <summary>
        /// True only while ApplyColor runs, and reset in its finally block, so an exception cannot
        /// leave the controls deaf to user input.
        /// </summary>
        private bool _suppressEvents;

        public ThemedColorPickerWindow(string? initialHex = null)
        {
            InitializeComponent();

            PopulateSwatchRow(SwatchRow1, PresetRow1);
            PopulateSwatchRow(SwatchRow2, PresetRow2);

            // A wheel change updates the preview and text but passes updateWheel false, so the
            // wheel is not written back to while it is reporting.
            ColorWheel.ColorChanged += (_, color) =>
            {
                if (!_suppressEvents)
                    ApplyColor(color, updateWheel: false);
            };

            // Only a null argument falls back to white; a non-null string that fails to parse is
            // ignored, leaving the controls at their XAML defaults.
            SetColorFromHex(initialHex ?? HexPickerConstants.White);
            HexTextBox.SelectAll();
            HexTextBox.Focus();

            // Checked on Loaded rather than in the constructor, because Owner can be assigned
            // after the window is constructed.
            Loaded += (_, _) =>
            {
                if (DialogEyedropperButton is null) return;
                DialogEyedropperButton.Visibility =
                    Owner is MainWindow { DataContext: ViewModels.MainViewModel { Inspector: not null } }
                        ? Visibility.Visible
                        : Visibility.Collapsed;
            };
        }

        private void OnDialogEyedropperClicked(object sender, RoutedEventArgs e)
        {
            if (Owner is not MainWindow { DataContext: ViewModels.MainViewModel vm } ||
                vm.Inspector is null) return;

            // The dialog minimizes so it does not cover the screen area being sampled while its
            // modal loop keeps running. That loop disables the owner, so the owner is enabled for
            // the pick; both the pick and the cancel callbacks must disable it again and restore
            // the dialog, or it stays minimized.
            var ownerHandle = new System.Windows.Interop.WindowInteropHelper(Owner).Handle;
            // The IsVisible check skips the restore if the dialog was closed while the pick was in
            // progress.
            void Restore()
            {
                if (!IsVisible) return;
                EnableWindow(ownerHandle, false);
                WindowState = WindowState.Normal;
                Activate();
            }
            // The dialog is minimised before the owner is enabled. The owner is enabled so the
            // pick can run on it.
            WindowState = WindowState.Minimized;
            EnableWindow(ownerHandle, true);
            vm.Inspector.StartGenericEyedropper(HexPickerConstants.EyedropperContext, Hex =>
            {
                SetColorFromHex(Hex);
                Restore();
            }, Restore);
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool EnableWindow(IntPtr hWnd, bool bEnable);

        /// <summary>
        /// Each button's click sets the colour from its own hex, because the foreach variable is
        /// captured fresh on each iteration.
        /// </summary>
        private void PopulateSwatchRow(ItemsControl container, string[] colors)
        {
            foreach (var hex in colors)
            {
                var btn = new Button
                {
                    Style      = (Style)FindResource("DefaultButton"),
                    Background = BrushFromHex(hex),
                    Tag        = hex,
                    ToolTip    = hex
                };
                btn.Click += (_, _) => SetColorFromHex(hex);
                container.Items.Add(btn);
            }
        }

        private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// Any string ColorConverter accepts can colour a swatch, and an unparsable one shows as
        /// white. Clicking the swatch still goes through TryParseHex, so only six-digit values take
        /// effect.
        /// </summary>
        private static SolidColorBrush BrushFromHex(string hex)
        {
            try
            {
                var c = (Color)ColorConverter.ConvertFromString(hex);
                return new SolidColorBrush(c);
            }
            catch
            {
                return new SolidColorBrush(Colors.White);
            }
        }

        /// <summary>
        /// Accepts optional surrounding whitespace and leading '#' characters, then exactly six hex
        /// digits. For example, " #1a2B3c " becomes "1a2B3c", which gives R=0x1A, G=0x2B and
        /// B=0x3C. Three- or eight-digit forms return false, with color set to white.
        /// </summary>
        private static bool TryParseHex(string? text, out Color color)
        {
            color = Colors.White;
            if (string.IsNullOrWhiteSpace(text)) return false;
            var s = text.Trim().TrimStart('#');
            if (s.Length != 6) return false;

            foreach (var c in s)
                if (!Uri.IsHexDigit(c)) return false;

            byte r = byte.Parse(s[..2], System.Globalization.NumberStyles.HexNumber);
            byte g = byte.Parse(s[2..4], System.Globalization.NumberStyles.HexNumber);
            byte b = byte.Parse(s[4..6], System.Globalization.NumberStyles.HexNumber);
            color = Color.FromRgb(r, g, b);
            return true;
        }

        private void SetColorFromHex(string hex)
        {
            if (!TryParseHex(hex, out var color)) return;
            ApplyColor(color, updateWheel: true);
        }

        private void ApplyColor(Color color, bool updateWheel)
        {
            _suppressEvents = true;
            try
            {
                PreviewRect.Color = color;
                // For example, R=26, G=43 and B=60 give the prefix followed by "1A2B3C".
                var canonicalHex = $"{HexPickerConstants.HexPrefix}{color.R:X2}{color.G:X2}{color.B:X2}";

                // The text box is written only when it differs, so matching text and its caret are
                // left alone. Lowercase or differently prefixed input is replaced with the
                // canonical form.
                if (HexTextBox.Text.Trim() != canonicalHex)
                    HexTextBox.Text = canonicalHex;
                HexPreviewText.Text = canonicalHex;

                if (updateWheel)
                {
                    ColorWheel.SelectedColor  = color;
                    // The slider is taken from the wheel's brightness for the new colour. The
                    // label truncates, so 0.756 shows as 75.
                    BrightnessSlider.Value    = ColorWheel.Brightness;
                    BrightnessValueText.Text  = $"{(int)(ColorWheel.Brightness * 100)}{HexPickerConstants.BrightnessPercentSuffix}";
                }
            }
            finally
            {
                _suppressEvents = false;
            }
        }

        private void OnHexTextBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressEvents) return;
            if (TryParseHex(HexTextBox.Text, out var color))
            {
                ApplyColor(color, updateWheel: true);
                return;
            }

            // Invalid text leaves the preview and wheel on the last valid colour; only the hex
            // preview label changes.
            HexPreviewText.Text = HexPickerConstants.PreviewInvalidValue;
        }

        private void OnBrightnessSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_suppressEvents) return;
            // The slider drives the wheel's brightness, and the preview is then recoloured from
            // the wheel's resulting SelectedColor without writing back to the wheel.
            ColorWheel.Brightness = e.NewValue;
            BrightnessValueText.Text = $"{(int)(e.NewValue * 100)}{HexPickerConstants.BrightnessPercentSuffix}";
            ApplyColor(ColorWheel.SelectedColor, updateWheel: false);
        }

        private void OnOkClicked(object sender, RoutedEventArgs e)
        {
            // OK re-parses the text box, so unfinished or invalid text blocks closing instead of
            // returning the last valid colour.
            if (TryParseHex(HexTextBox.Text, out var color))
            {
                SelectedHex = $"{HexPickerConstants.HexPrefix}{color.R:X2}{color.G:X2}{color.B:X2}";
                DialogResult = true;
            }
            else
            {
                HexPreviewText.Text = HexPickerConstants.PreviewAcceptValue;
            }
        }

        private void OnCancelClicked(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
            }
        }
    }
}
