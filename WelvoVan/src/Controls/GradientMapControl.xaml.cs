/*
 * A WPF control that edits the gradient-map stops of the ClipEffect found in its DataContext:
 * round handles on a canvas, a preview brush, RGB sliders and number boxes, a hue bar, a strength
 * control and a blend-mode choice. User input changes the GradientMapStop objects on the effect
 * directly. The control then redraws the affected visuals and calls SyncGradientDataToParameter.
 * Effect and collection notifications trigger Rebuild, which refreshes every visual. The
 * _updatingValues flag stops this control's own writes to sliders and text boxes from being fed
 * back into the stops. A drag stores its stop in _dragStop, moves it live, and sorts and syncs the
 * stops when the button is released.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WelvoVan.Models;

namespace WelvoVan.Controls;

public partial class GradientMapControl : UserControl
{
    /// <summary>
    /// The effect being edited. Handlers are attached when it is taken from DataContext and
    /// detached when it is replaced, so only the current effect can trigger a rebuild.
    /// </summary>
    private ClipEffect? _effect;
    /// <summary>
    /// The stop being dragged. It is set by a press on a handle and cleared by release, by capture
    /// loss or by a move with the button up; the release handlers test it so the finishing steps
    /// run once per drag.
    /// </summary>
    private GradientMapStop? _dragStop;
    /// <summary>
    /// A re-entrancy guard set while code writes to sliders, text boxes or brushes. Change handlers
    /// and effect notifications return early while it is set, so those writes never reach the stops
    /// or start another rebuild.
    /// </summary>
    private bool _updatingValues;

    /// <summary>
    /// Win32 calls used only by OnSampleFromScreen to read a screen pixel under the pointer.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT p);
    [DllImport("gdi32.dll")]
    private static extern uint GetPixel(IntPtr dc, int x, int y);
    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr w);
    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr w, IntPtr dc);
    /// <summary>
    /// Matches the Win32 POINT layout: two 32-bit ints, X then Y.
    /// </summary>
    private struct POINT { public int X; public int Y; }

    public GradientMapControl()
    {
        InitializeComponent();
        HueBar.HueChanged += OnHueChanged;
        DataContextChanged += OnDataContextChanged;
        // RebuildTrack returns until the canvas is wider than one handle, so a rebuild after
        // layout is needed to place the handles.
        Loaded += (_, _) => Rebuild();
        GradientArea.PreviewMouseLeftButtonUp += OnGradientAreaLeftUp;
        // These tunneling handlers on the control run before those on the canvas and handles, so a
        // drag is finished even if the button is released away from the handle.
        PreviewMouseLeftButtonUp += OnControlMouseUp;
        PreviewMouseMove += OnControlMouseMove;
    }

    private void OnDataContextChanged(object _, DependencyPropertyChangedEventArgs __)
    {
        // Detach from the previous effect first, or its later notifications would still rebuild
        // this control against the new effect.
        if (_effect != null)
        {
            _effect.PropertyChanged -= OnEffectPropertyChanged;
            _effect.GradientStops.CollectionChanged -= OnStopsCollectionChanged;
        }

        _effect = DataContext as ClipEffect;
        if (_effect != null)
        {
            // Called before subscribing, so any notifications it raises reach no handler here; the
            // single Rebuild below covers its result.
            _effect.InitOrLoadGradientStops();
            _effect.PropertyChanged += OnEffectPropertyChanged;
            _effect.GradientStops.CollectionChanged += OnStopsCollectionChanged;
        }

        // When the new DataContext is not a ClipEffect, Rebuild returns at once and the old
        // visuals stay as they were.
        Rebuild();
    }

    private void OnEffectPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Notifications caused by this control's own writes during a guarded update are ignored.
        if (_updatingValues)
        {
            return;
        }
        if (e.PropertyName == nameof(ClipEffect.GradientData)
            || e.PropertyName == nameof(ClipEffect.GradientMapStrength)
            || e.PropertyName == nameof(ClipEffect.GradientMapBlendMode))
        {
            // Dispatcher.Invoke runs Rebuild on the UI thread, blocking until it finishes, so a
            // notification raised on another thread can still touch the controls.
            Dispatcher.Invoke(Rebuild);
        }
    }

    private void OnStopsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (_updatingValues)
        {
            return;
        }
        Dispatcher.Invoke(Rebuild);
    }

    /// <summary>
    /// A size change recreates every handle so that positions use the new canvas width.
    /// </summary>
    private void OnGradientSizeChanged(object _, SizeChangedEventArgs __) => RebuildTrack(true);

    private void Rebuild()
    {
        // Nothing is refreshed unless the effect is in gradient-map mode.
        if (_effect == null || !_effect.IsGradientMap)
        {
            return;
        }

        // The guard covers the whole refresh because it sets slider values and text whose change
        // handlers would otherwise write those values back into the selected stop.
        _updatingValues = true;
        try
        {
            RebuildGradientBrush();
            RebuildTrack();
            UpdateParameterBars();
            UpdateStrengthAndBlendControls();
        }
        finally
        {
            _updatingValues = false;
        }
    }

    private void RebuildGradientBrush()
    {
        if (_effect == null) return;
        GradientPreview.GradientStops.Clear();
        // Stops are sorted only for the brush and the collection order is left alone. Positions
        // are clamped, so a stop at 1.3 draws at 1.
        foreach (var stop in _effect.GradientStops.OrderBy(s => s.Position))
        {
            GradientPreview.GradientStops.Add(new GradientStop(stop.Color, Math.Clamp(stop.Position, 0, 1)));
        }
    }

    private void RebuildTrack(bool fullRebuild = false)
    {
        // Handles are 22 px wide, and a canvas no wider than that has no room for the track, for
        // instance before layout.
        if (_effect == null || GradientArea.ActualWidth <= 22)
        {
            return;
        }

        // The usable width excludes one handle, so a stop at 1 ends flush with the right edge. For
        // a width of 222 the usable width is 200, and a stop at 0.25 gets Left 50.
        double usableWidth = Math.Max(1, GradientArea.ActualWidth - 22);
        // When the counts match, the existing borders are reused by index and only retagged, moved
        // and relabelled; this keeps the elements and their handlers alive.
        if (!fullRebuild && GradientArea.Children.Count == _effect.GradientStops.Count)
        {
            for (int i = 0; i < _effect.GradientStops.Count; i++)
            {
                GradientMapStop stop = _effect.GradientStops[i];
                // A child that is not a Border breaks the index match, so the code falls back to a
                // full rebuild.
                if (GradientArea.Children[i] is not Border border)
                {
                    fullRebuild = true;
                    break;
                }

                // The tag is reassigned because after a sort or reverse the stop at index i can
                // differ from before.
                border.Tag = stop;
                double x = Math.Clamp(stop.Position * usableWidth, 0, usableWidth);
                Canvas.SetLeft(border, x);
                if (border.Child is TextBlock label)
                {
                    label.Text = stop.Number.ToString();
                }
            }

            if (!fullRebuild)
            {
                UpdateSelectedButtons();
                // Delete stays enabled only while more than two stops exist.
                DeleteButton.IsEnabled = _effect.GradientStops.Count > 2;
                return;
            }
        }

        // The full path recreates one border per stop in collection order, which gives the
        // child-to-stop index match that the reuse path depends on.
        GradientArea.Children.Clear();
        foreach (GradientMapStop stop in _effect.GradientStops)
        {
            // The styling values here must match those in UpdateSelectedButtons, which restyles
            // the handles without recreating them.
            var border = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(11),
                BorderThickness = new Thickness(stop.IsSelected ? 2 : 1.2),
                Background = stop.IsSelected
                    ? new SolidColorBrush(Color.FromRgb(2, 132, 199))
                    : new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                BorderBrush = stop.IsSelected
                    ? new SolidColorBrush(Color.FromRgb(56, 189, 248))
                    : new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                Cursor = Cursors.Hand,
                ToolTip = $"Stop {stop.Number} at {stop.Position * 100:0.#}% ({stop.Hex})",
                Tag = stop
            };

            var label = new TextBlock
            {
                Text = stop.Number.ToString(),
                FontSize = 9.5,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = stop.IsSelected ? Brushes.White : new SolidColorBrush(Color.FromRgb(15, 23, 42))
            };
            border.Child = label;

            double x = Math.Clamp(stop.Position * usableWidth, 0, usableWidth);
            Canvas.SetLeft(border, x);
            Canvas.SetTop(border, 5);
            // Each handle has its own drag handlers, and its Tag leads them back to the stop it
            // shows.
            border.PreviewMouseLeftButtonDown += OnThumbLeftDown;
            border.PreviewMouseMove += OnThumbMouseMove;
            border.PreviewMouseLeftButtonUp += OnThumbLeftUp;
            border.LostMouseCapture += OnThumbLostCapture;
            GradientArea.Children.Add(border);
        }

        DeleteButton.IsEnabled = _effect.GradientStops.Count > 2;
    }

    /// <summary>Updates border style when only the selected handle changes.</summary>
    private void UpdateSelectedButtons()
    {
        // Selection is read from each border's Tag, so the tags must be current, as both rebuild
        // paths make them.
        foreach (Border border in GradientArea.Children.OfType<Border>())
        {
            if (border.Tag is not GradientMapStop stop) continue;
            border.BorderThickness = new Thickness(stop.IsSelected ? 2 : 1.2);
            border.Background = stop.IsSelected
                ? new SolidColorBrush(Color.FromRgb(2, 132, 199))
                : new SolidColorBrush(Color.FromRgb(241, 245, 249));
            border.BorderBrush = stop.IsSelected
                ? new SolidColorBrush(Color.FromRgb(56, 189, 248))
                : new SolidColorBrush(Color.FromRgb(100, 116, 139));
            if (border.Child is TextBlock label)
            {
                label.Foreground = stop.IsSelected ? Brushes.White : new SolidColorBrush(Color.FromRgb(15, 23, 42));
            }
        }
    }

    private void OnThumbLeftDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || element.Tag is not GradientMapStop stop || _effect == null)
        {
            return;
        }

        // The stop is selected and becomes the drag target. Mouse capture keeps move and up events
        // on this handle after the pointer leaves it.
        _effect.SelectGradientStop(stop);
        _dragStop = stop;
        element.CaptureMouse();
        e.Handled = true;
        // Only the selection styling changes, so the handles are restyled rather than rebuilt. The
        // bars are then refreshed under the guard so the slider writes are not echoed back.
        UpdateSelectedButtons();

        _updatingValues = true;
        try
        {
            UpdateParameterBars();
        }
        finally
        {
            _updatingValues = false;
        }
    }

    private void OnThumbMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragStop == null) return;
        // A move with the button up means the release was not seen, so the drag is dropped and
        // capture released.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            (sender as FrameworkElement)?.ReleaseMouseCapture();
            _dragStop = null;
            return;
        }

        if (sender is not FrameworkElement element || _effect == null)
        {
            return;
        }

        double usableWidth = Math.Max(1, GradientArea.ActualWidth - 22);
        Point point = e.GetPosition(GradientArea);
        // Subtracting half a handle centres the handle on the pointer. With a usable width of 200
        // and pointer X 111, clampedX is 100 and the position is 0.5.
        double clampedX = Math.Clamp(point.X - 11, 0, usableWidth);
        double newPos = clampedX / usableWidth;
        _dragStop.Position = newPos;

        // Update the element position live while dragging
        double x = Math.Clamp(newPos * usableWidth, 0, usableWidth);
        Canvas.SetLeft(element, x);

        // The preview and the effect parameter update live. The collection is sorted only on
        // release, so stop indices do not shift mid-drag.
        RebuildGradientBrush();
        _effect.SyncGradientDataToParameter();
        e.Handled = true;
    }

    private void OnThumbLeftUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element)
        {
            element.ReleaseMouseCapture();
        }
        // Tunneling runs OnControlMouseUp, then the canvas handler, then this one. The first to
        // find _dragStop set sorts, syncs and rebuilds, and the rest find it cleared.
        if (_dragStop != null)
        {
            _dragStop = null;
            _effect?.SortGradientStops();
            _effect?.SyncGradientDataToParameter();
            Rebuild();
            e.Handled = true;
        }
    }

    private void OnThumbLostCapture(object sender, MouseEventArgs e)
    {
        // Losing capture ends the drag without sorting or syncing.
        _dragStop = null;
    }

    private void OnGradientAreaLeftUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragStop != null)
        {
            _dragStop = null;
            _effect?.SortGradientStops();
            _effect?.SyncGradientDataToParameter();
            Rebuild();
        }
    }

    private void OnControlMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragStop != null)
        {
            _dragStop = null;
            _effect?.SortGradientStops();
            _effect?.SyncGradientDataToParameter();
            Rebuild();
        }
    }

    private void OnControlMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragStop != null && e.LeftButton != MouseButtonState.Pressed)
        {
            _dragStop = null;
            _effect?.SortGradientStops();
            _effect?.SyncGradientDataToParameter();
            Rebuild();
        }
    }

    private void OnGradientAreaDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2 && _effect != null)
        {
            // Here the position uses the full canvas width, not width minus one handle. With a
            // width of 222, a double-click at 111 gives 0.5.
            double usableWidth = GradientArea.ActualWidth;
            if (usableWidth > 0)
            {
                double position = Math.Clamp(e.GetPosition(GradientArea).X / usableWidth, 0, 1);
                _effect.AddGradientStop(position, null);
                e.Handled = true;
                Rebuild();
            }
        }
    }

    private void OnGradientPreviewDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2 && _effect != null)
        {
            // Same as the canvas double-click, measured against the preview border's width.
            double usableWidth = GradientPreviewBorder.ActualWidth;
            if (usableWidth > 0)
            {
                double position = Math.Clamp(e.GetPosition(GradientPreviewBorder).X / usableWidth, 0, 1);
                _effect.AddGradientStop(position, null);
                e.Handled = true;
                Rebuild();
            }
        }
    }

    private void UpdateParameterBars()
    {
        // With no selected stop, the bars keep their last values. Callers set the guard first,
        // because the slider and text writes below fire their change handlers.
        if (_effect?.SelectedGradientStop == null)
        {
            return;
        }

        GradientMapStop stop = _effect.SelectedGradientStop;
        // Setting the sliders one at a time fires OnRgbSliderChanged, which reads all three
        // sliders while some still hold old values; the guard makes those calls return.
        RedSlider.Value = stop.R;
        GreenSlider.Value = stop.G;
        BlueSlider.Value = stop.B;

        // Gradients for parameter bars update dynamically
        RedGradient.GradientStops.Clear();
        // Each track runs one channel from 0 to 255 while holding the other two at the stop's
        // values. For a stop (200,50,10), red runs from (0,50,10) to (255,50,10).
        RedGradient.GradientStops.Add(new GradientStop(Color.FromRgb(0, stop.G, stop.B), 0));
        RedGradient.GradientStops.Add(new GradientStop(Color.FromRgb(255, stop.G, stop.B), 1));

        GreenGradient.GradientStops.Clear();
        GreenGradient.GradientStops.Add(new GradientStop(Color.FromRgb(stop.R, 0, stop.B), 0));
        GreenGradient.GradientStops.Add(new GradientStop(Color.FromRgb(stop.R, 255, stop.B), 1));

        BlueGradient.GradientStops.Clear();
        BlueGradient.GradientStops.Add(new GradientStop(Color.FromRgb(stop.R, stop.G, 0), 0));
        BlueGradient.GradientStops.Add(new GradientStop(Color.FromRgb(stop.R, stop.G, 255), 1));

        // Color Preview
        ColorPreview.Background = new SolidColorBrush(stop.Color);
        RedNumber.Text = stop.R.ToString();
        GreenNumber.Text = stop.G.ToString();
        BlueNumber.Text = stop.B.ToString();
        OpacityNumber.Text = stop.A.ToString();
    }

    private void UpdateStrengthAndBlendControls()
    {
        if (_effect == null)
        {
            return;
        }

        // The fraction parameter is preferred. The percentage is used only when the fraction is
        // absent: a percentage of 40 alone gives 0.4.
        double strength = Math.Clamp(_effect.GetParamValue(ClipEffectParams.gmapStrength, 1.0), 0.0, 1.0);
        if (_effect.HasParam(ClipEffectParams.gmapStrengthPct) && !_effect.HasParam(ClipEffectParams.gmapStrength))
        {
            strength = Math.Clamp(_effect.GetParamValue(ClipEffectParams.gmapStrengthPct, 100.0) / 100.0, 0.0, 1.0);
        }
        StrengthSlider.Value = strength;
        StrengthNumber.Text = strength.ToString("0.00", CultureInfo.InvariantCulture);

        double modeVal = _effect.GetParamValue(ClipEffectParams.gmapModeIdx, 0.0);
        // The mode index is preferred. Without it, a gmapBlend value of 12 or more maps to 1 and
        // anything lower maps to 0.
        if (_effect.HasParam(ClipEffectParams.gmapBlend) && !_effect.HasParam(ClipEffectParams.gmapModeIdx))
        {
            modeVal = _effect.GetParamValue(ClipEffectParams.gmapBlend, 0.0) >= 12.0 ? 1.0 : 0.0;
        }
        // Values of 0.5 and up check ScreenBlendRadio, so a non-integer index still selects one
        // radio.
        NormalBlendRadio.IsChecked = modeVal < 0.5;
        ScreenBlendRadio.IsChecked = modeVal >= 0.5;
    }

    private void OnAddColor(object sender, RoutedEventArgs e)
    {
        if (_effect == null) return;
        // The -1 position and null argument go to the effect as they stand. The explicit Rebuild
        // covers changes, such as selection, that raise no notification this control listens to.
        _effect.AddGradientStop(-1, null);
        Rebuild();
    }

    private void OnDeleteColor(object sender, RoutedEventArgs e)
    {
        if (_effect == null) return;
        _effect.RemoveGradientStop(null);
        Rebuild();
    }

    private void OnPrevColor(object sender, RoutedEventArgs e)
    {
        if (_effect == null) return;
        _effect.SelectPreviousGradientStop();
        Rebuild();
    }

    private void OnNextColor(object sender, RoutedEventArgs e)
    {
        if (_effect == null) return;
        _effect.SelectNextGradientStop();
        Rebuild();
    }

    private void OnDistributeEvenly(object sender, RoutedEventArgs e)
    {
        if (_effect == null) return;
        _effect.DistributeGradientStops();
        Rebuild();
    }

    private void OnReverseOrder(object sender, RoutedEventArgs e)
    {
        if (_effect == null) return;
        _effect.ReverseGradientStops();
        Rebuild();
    }

    // === Slider Handlers ===
    private void OnRgbSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // All three channels are read back from the sliders, rounded and clamped: a value of 127.6
        // becomes 128.
        if (_updatingValues || _effect?.SelectedGradientStop == null)
        {
            return;
        }

        var stop = _effect.SelectedGradientStop;
        stop.R = (byte)Math.Clamp(Math.Round(RedSlider.Value), 0, 255);
        stop.G = (byte)Math.Clamp(Math.Round(GreenSlider.Value), 0, 255);
        stop.B = (byte)Math.Clamp(Math.Round(BlueSlider.Value), 0, 255);

        _updatingValues = true;
        try
        {
            RebuildGradientBrush();
            UpdateParameterBars();
        }
        finally
        {
            _updatingValues = false;
        }
        // Syncing happens after the guard is cleared, so a notification it raises can rebuild the
        // control.
        _effect.SyncGradientDataToParameter();
    }

    private void OnHueChanged(object? sender, double hue)
    {
        if (_updatingValues || _effect?.SelectedGradientStop == null)
        {
            return;
        }

        // Only RGB comes from the hue, and the stop's alpha is kept.
        Color c = HueSpectrumBar.ColorFromHue(hue);
        var stop = _effect.SelectedGradientStop;
        stop.R = c.R;
        stop.G = c.G;
        stop.B = c.B;

        _updatingValues = true;
        try
        {
            RebuildGradientBrush();
            UpdateParameterBars();
        }
        finally
        {
            _updatingValues = false;
        }
        _effect.SyncGradientDataToParameter();
    }

    // === Numeric TextBox Handlers ===
    private void OnRedNumberChanged(object sender, TextChangedEventArgs e)
    {
        if (_updatingValues || _effect?.SelectedGradientStop == null)
        {
            return;
        }
        // byte.TryParse rejects empty text, partial input and values above 255, so "300" leaves
        // the stop unchanged. The bars are not refreshed here, so the box being typed in is not
        // rewritten.
        if (byte.TryParse(RedNumber.Text.Trim(), out byte r))
        {
            _effect.SelectedGradientStop.R = r;
            RebuildGradientBrush();
            _effect.SyncGradientDataToParameter();
        }
    }

    private void OnGreenNumberChanged(object sender, TextChangedEventArgs e)
    {
        if (_updatingValues || _effect?.SelectedGradientStop == null)
        {
            return;
        }
        if (byte.TryParse(GreenNumber.Text.Trim(), out byte g))
        {
            _effect.SelectedGradientStop.G = g;
            RebuildGradientBrush();
            _effect.SyncGradientDataToParameter();
        }
    }

    private void OnBlueNumberChanged(object sender, TextChangedEventArgs e)
    {
        if (_updatingValues || _effect?.SelectedGradientStop == null)
        {
            return;
        }
        if (byte.TryParse(BlueNumber.Text.Trim(), out byte b))
        {
            _effect.SelectedGradientStop.B = b;
            RebuildGradientBrush();
            _effect.SyncGradientDataToParameter();
        }
    }

    private void OnOpacityNumberChanged(object sender, TextChangedEventArgs e)
    {
        if (_updatingValues || _effect?.SelectedGradientStop == null)
        {
            return;
        }
        if (byte.TryParse(OpacityNumber.Text.Trim(), out byte a))
        {
            _effect.SelectedGradientStop.A = a;
            RebuildGradientBrush();
            _effect.SyncGradientDataToParameter();
        }
    }

    private void OnStrengthSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updatingValues || _effect == null)
        {
            return;
        }

        // The fraction and the percentage are both written, so either read path in
        // UpdateStrengthAndBlendControls sees the same value: 0.35 is also stored as 35.
        double val = Math.Clamp(StrengthSlider.Value, 0.0, 1.0);
        _effect.SetParamValue(ClipEffectParams.gmapStrength, val);
        _effect.SetParamValue(ClipEffectParams.gmapStrengthPct, val * 100.0);

        // Update text when the slider changes
        _updatingValues = true;
        try
        {
            StrengthNumber.Text = val.ToString("0.00", CultureInfo.InvariantCulture);
        }
        finally
        {
            _updatingValues = false;
        }
    }

    private void OnStrengthNumberChanged(object sender, TextChangedEventArgs e)
    {
        if (_updatingValues || _effect == null)
        {
            return;
        }

        // Invariant culture matches the "0.00" text written by this control, so "0.5" parses in
        // any locale. Out-of-range input is clamped for storage, but the text keeps what was
        // typed: "2" stores 1.
        if (double.TryParse(StrengthNumber.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
        {
            val = Math.Clamp(val, 0.0, 1.0);
            _effect.SetParamValue(ClipEffectParams.gmapStrength, val);
            _effect.SetParamValue(ClipEffectParams.gmapStrengthPct, val * 100.0);

            // Update slider
            _updatingValues = true;
            try
            {
                StrengthSlider.Value = val;
            }
            finally
            {
                _updatingValues = false;
            }
        }
    }

    private void OnBlendModeChanged(object sender, RoutedEventArgs e)
    {
        if (_updatingValues || _effect == null)
        {
            return;
        }
        // Both parameters are written with the same mapping that UpdateStrengthAndBlendControls
        // reads: Screen stores index 1 and blend 12, Normal stores 0 and 0.
        double modeVal = ScreenBlendRadio.IsChecked == true ? 1.0 : 0.0;
        _effect.SetParamValue(ClipEffectParams.gmapModeIdx, modeVal);
        _effect.SetParamValue(ClipEffectParams.gmapBlend, modeVal >= 0.5 ? 12.0 : 0.0);
    }

    private void OnSampleFromScreen(object sender, RoutedEventArgs e)
    {
        if (_effect?.SelectedGradientStop == null)
        {
            return;
        }

        // The sample is read at the pointer's screen position: where the left button is released
        // after a press on the button, which holds the mouse capture while pressed, so dragging
        // from it picks any point on screen; or where the pointer rests when the button is
        // pressed from the keyboard.
        if (GetCursorPos(out POINT pt))
        {
            // GetDC with a zero window handle returns a device context for the whole screen.
            // ReleaseDC in the finally block frees it even if an update throws.
            IntPtr screenDc = GetDC(IntPtr.Zero);
            if (screenDc != IntPtr.Zero)
            {
                try
                {
                    uint colorRaw = GetPixel(screenDc, pt.X, pt.Y);
                    // GetPixel returns a COLORREF, with red in the low byte, then green, then
                    // blue; 0x00336699 gives r 0x99, g 0x66 and b 0x33.
                    byte r = (byte)(colorRaw & 0xFF);
                    byte g = (byte)((colorRaw >> 8) & 0xFF);
                    byte b = (byte)((colorRaw >> 16) & 0xFF);

                    var stop = _effect.SelectedGradientStop;
                    stop.R = r;
                    stop.G = g;
                    stop.B = b;

                    // Rebuild refreshes the bars under the guard before the new color is synced to
                    // the effect parameter.
                    Rebuild();
                    _effect.SyncGradientDataToParameter();
                }
                finally
                {
                    ReleaseDC(IntPtr.Zero, screenDc);
                }
            }
        }
    }
}
