/*
 * Adds opt-in mouse and keyboard editing to WPF sliders and numeric text boxes through attached
 * properties. Each property's change callback subscribes or unsubscribes static handlers on the
 * element it is set on. Text boxes read and write their bound source property by reflection on the
 * resolved binding source, and GetMinMax supplies clamping bounds from a nearby slider or from
 * Min/Max-suffixed properties on that source. Scrub state lives in static fields shared by every
 * text box, so only one scrub can be in progress at a time. Dampened thumb dragging and the
 * DragStarted and DragEnded events run as class handlers on Thumb, so they depend on
 * RegisterDragHandlers having been called once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using WelvoVan.Models;

namespace WelvoVan.Services;

/// <summary>
/// Generic attached behaviors for sliders and numeric text boxes in the editor.
/// DoubleClickResets: when enabled, a double-click on the slider reverts the value to its resolved default.
/// </summary>
public static class SliderBehaviors
{
    /// <summary>
    /// Only Slider targets react. WPF runs the change callback only when the value actually
    /// changes, so setting true twice does not subscribe the handler twice.
    /// </summary>
    public static readonly DependencyProperty DoubleClickResetsProperty =
        DependencyProperty.RegisterAttached(
            "DoubleClickResets",
            typeof(bool),
            typeof(SliderBehaviors),
            new PropertyMetadata(false, OnDoubleClickResetsChanged));

    /// <summary>
    /// The 0.0 metadata default is never used as a reset value. ResolveResetValue reads this
    /// property only when it has a local value, and it treats a local NaN as unset.
    /// </summary>
    public static readonly DependencyProperty DefaultValueProperty =
        DependencyProperty.RegisterAttached(
            "DefaultValue",
            typeof(double),
            typeof(SliderBehaviors),
            new PropertyMetadata(0.0));

    /// <summary>
    /// Slider only. While the left button is held, the value follows the pointer without grabbing
    /// the thumb.
    /// </summary>
    public static readonly DependencyProperty EnableHoverValueProperty =
        DependencyProperty.RegisterAttached(
            "EnableHoverValue",
            typeof(bool),
            typeof(SliderBehaviors),
            new PropertyMetadata(false, OnEnableHoverValueChanged));

    /// <summary>
    /// TextBox only. Besides the wheel, it also wires up Enter, Escape and lost-focus commit
    /// handling.
    /// </summary>
    public static readonly DependencyProperty EnableNumericWheelProperty =
        DependencyProperty.RegisterAttached(
            "EnableNumericWheel",
            typeof(bool),
            typeof(SliderBehaviors),
            new PropertyMetadata(false, OnEnableNumericWheelChanged));

    public static readonly DependencyProperty EnableSliderWheelProperty =
        DependencyProperty.RegisterAttached(
            "EnableSliderWheel",
            typeof(bool),
            typeof(SliderBehaviors),
            new PropertyMetadata(false, OnEnableSliderWheelChanged));

    public static readonly DependencyProperty IsWheelDisabledProperty =
        DependencyProperty.RegisterAttached(
            "IsWheelDisabled",
            typeof(bool),
            typeof(SliderBehaviors),
            new PropertyMetadata(false));

    /// <summary>
    /// TextBox only. While enabled the cursor is a horizontal resize arrow, and it returns to the
    /// text I-beam when disabled.
    /// </summary>
    public static readonly DependencyProperty EnableScrubProperty =
        DependencyProperty.RegisterAttached(
            "EnableScrub",
            typeof(bool),
            typeof(SliderBehaviors),
            new PropertyMetadata(false, OnEnableScrubChanged));

    /// <summary>
    /// The amount added per wheel event and per pixel of horizontal scrub. Holding Shift during a
    /// scrub uses a tenth of it.
    /// </summary>
    public static readonly DependencyProperty NumericStepProperty =
        DependencyProperty.RegisterAttached(
            "NumericStep",
            typeof(double),
            typeof(SliderBehaviors),
            new PropertyMetadata(1.0));

    /// <summary>
    /// Read by the Thumb class handler on every drag delta. It therefore has no change callback and
    /// only takes effect after RegisterDragHandlers.
    /// </summary>
    public static readonly DependencyProperty EnableDampenedDragProperty =
        DependencyProperty.RegisterAttached(
            "EnableDampenedDrag",
            typeof(bool),
            typeof(SliderBehaviors),
            new PropertyMetadata(false));

    /// <summary>
    /// The fraction of the plain pointer-to-value mapping applied during a dampened drag. Values at
    /// or below 0, or above 5, fall back to 0.8.
    /// </summary>
    public static readonly DependencyProperty DragSensitivityProperty =
        DependencyProperty.RegisterAttached(
            "DragSensitivity",
            typeof(double),
            typeof(SliderBehaviors),
            new PropertyMetadata(0.8));

    public static bool GetDoubleClickResets(DependencyObject obj) => (bool)obj.GetValue(DoubleClickResetsProperty);
    public static void SetDoubleClickResets(DependencyObject obj, bool value) => obj.SetValue(DoubleClickResetsProperty, value);

    public static double GetDefaultValue(DependencyObject obj) => (double)obj.GetValue(DefaultValueProperty);
    public static void SetDefaultValue(DependencyObject obj, double value) => obj.SetValue(DefaultValueProperty, value);

    public static bool GetEnableHoverValue(DependencyObject obj) => (bool)obj.GetValue(EnableHoverValueProperty);
    public static void SetEnableHoverValue(DependencyObject obj, bool value) => obj.SetValue(EnableHoverValueProperty, value);

    public static bool GetEnableNumericWheel(DependencyObject obj) => (bool)obj.GetValue(EnableNumericWheelProperty);
    public static void SetEnableNumericWheel(DependencyObject obj, bool value) => obj.SetValue(EnableNumericWheelProperty, value);

    public static bool GetEnableSliderWheel(DependencyObject obj) => (bool)obj.GetValue(EnableSliderWheelProperty);
    public static void SetEnableSliderWheel(DependencyObject obj, bool value) => obj.SetValue(EnableSliderWheelProperty, value);

    public static bool GetIsWheelDisabled(DependencyObject obj) => (bool)obj.GetValue(IsWheelDisabledProperty);
    public static void SetIsWheelDisabled(DependencyObject obj, bool value) => obj.SetValue(IsWheelDisabledProperty, value);

    public static bool GetEnableScrub(DependencyObject obj) => (bool)obj.GetValue(EnableScrubProperty);
    public static void SetEnableScrub(DependencyObject obj, bool value) => obj.SetValue(EnableScrubProperty, value);

    private static void OnEnableScrubChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is TextBox textBox)
        {
            if ((bool)e.NewValue)
            {
                textBox.PreviewMouseLeftButtonDown += OnTextBoxScrubStart;
                textBox.PreviewMouseMove += OnTextBoxScrubMove;
                textBox.PreviewMouseLeftButtonUp += OnTextBoxScrubEnd;
                textBox.Cursor = Cursors.SizeWE;
            }
            else
            {
                textBox.PreviewMouseLeftButtonDown -= OnTextBoxScrubStart;
                textBox.PreviewMouseMove -= OnTextBoxScrubMove;
                textBox.PreviewMouseLeftButtonUp -= OnTextBoxScrubEnd;
                textBox.Cursor = Cursors.IBeam;
            }
        }
    }

    /// <summary>
    /// Shared by every text box with scrubbing enabled. _scrubStartPoint and _scrubStartValue are
    /// the anchor that every move is measured from.
    /// </summary>
    private static Point _scrubStartPoint;
    private static double _scrubStartValue;
    private static bool _scrubbing;
    private static bool _scrubMoved;

    /// <summary>
    /// A scrub starts only on a text box without keyboard focus, so once the box is focused, clicks
    /// place the caret normally. The start value comes from the bound property if it is a double or
    /// int, and otherwise from the text with unit marks trimmed. If neither yields a number, the
    /// start value left by the previous scrub remains. Scrubbing is armed only when the binding
    /// resolves to a readable property; otherwise the press is not handled and behaves as a normal
    /// click.
    /// </summary>
    private static void OnTextBoxScrubStart(object sender, MouseButtonEventArgs e)
    {
        if (sender is TextBox textBox && !textBox.IsKeyboardFocused)
        {
            _scrubStartPoint = e.GetPosition(textBox);
            _scrubMoved = false;

            var binding = textBox.GetBindingExpression(TextBox.TextProperty);
            if (binding?.ResolvedSource != null && !string.IsNullOrEmpty(binding.ResolvedSourcePropertyName))
            {
                var prop = binding.ResolvedSource.GetType().GetProperty(binding.ResolvedSourcePropertyName);
                if (prop != null && prop.CanRead)
                {
                    var val = prop.GetValue(binding.ResolvedSource);
                    if (val is double d) _scrubStartValue = d;
                    else if (val is int i) _scrubStartValue = i;
                    else
                    {
                        if (double.TryParse(textBox.Text.Trim().TrimEnd('%', '°', 'x', 'X', 's', ' '), out var parsed))
                            _scrubStartValue = parsed;
                    }
                    _scrubbing = true;
                    // Capture keeps move and release events coming to this box even after the
                    // pointer leaves it.
                    textBox.CaptureMouse();
                }
            }
        }
    }

    /// <summary>
    /// Each move recomputes the value from the anchor and the total horizontal distance, instead of
    /// adding increments, so rounding does not accumulate. With NumericStep 1, a pointer 25 px
    /// right of the start adds 25; holding Shift makes that 2.5.
    /// </summary>
    private static void OnTextBoxScrubMove(object sender, MouseEventArgs e)
    {
        if (!_scrubbing) return;
        if (sender is TextBox textBox && e.LeftButton == MouseButtonState.Pressed)
        {
            var p = e.GetPosition(textBox);
            var deltaX = p.X - _scrubStartPoint.X;

            // A 3 px dead zone separates a click from a scrub. Until it is crossed, nothing is
            // written and the release counts as a click.
            if (!_scrubMoved && Math.Abs(deltaX) > 3)
            {
                _scrubMoved = true;
            }

            if (_scrubMoved)
            {
                var binding = textBox.GetBindingExpression(TextBox.TextProperty);
                if (binding?.ResolvedSource != null && !string.IsNullOrEmpty(binding.ResolvedSourcePropertyName))
                {
                    var name = binding.ResolvedSourcePropertyName;
                    var source = binding.ResolvedSource;
                    var prop = source.GetType().GetProperty(name);
                    if (prop != null && prop.CanWrite)
                    {
                        // Bounds come from GetMinMax. When no bounds are found they are infinite,
                        // and Clamp leaves the value unchanged.
                        var (min, max) = GetMinMax(textBox, name, source);
                        var diff = GetNumericStep(textBox);
                        if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                            diff *= 0.1;

                        var newValue = Math.Clamp(_scrubStartValue + (deltaX * diff), min, max);

                        // Int properties get the rounded value. Other types get the value rounded
                        // to two decimals and converted to the property's type, with the
                        // underlying type used for nullable properties so Convert.ChangeType can
                        // handle them.
                        if (prop.PropertyType == typeof(int))
                            prop.SetValue(source, (int)Math.Round(newValue));
                        else
                            prop.SetValue(source, Convert.ChangeType(Math.Round(newValue, 2), Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType));

                        // Preview and bubbling mouse events share their arguments, so marking this
                        // handled also stops the text box's own MouseMove handlers.
                        e.Handled = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// A release without crossing the dead zone turns the press into a normal click: the box gets
    /// keyboard focus with all its text selected. After that, OnTextBoxScrubStart ignores presses
    /// on the box until it loses keyboard focus.
    /// </summary>
    private static void OnTextBoxScrubEnd(object sender, MouseButtonEventArgs e)
    {
        if (_scrubbing)
        {
            if (sender is TextBox textBox)
            {
                _scrubbing = false;
                textBox.ReleaseMouseCapture();
                if (!_scrubMoved)
                {
                    textBox.Focus();
                    textBox.SelectAll();
                }
                e.Handled = true;
            }
        }
    }

    private static void OnEnableSliderWheelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is Slider slider)
        {
            if ((bool)e.NewValue)
            {
                slider.PreviewMouseWheel += OnSliderPreviewMouseWheel;
            }
            else
            {
                slider.PreviewMouseWheel -= OnSliderPreviewMouseWheel;
            }
        }
    }

    /// <summary>
    /// Without Shift the slider value does not change. The event is swallowed and a new MouseWheel
    /// event is raised on the nearest ScrollViewer ancestor, so an enclosing list still scrolls.
    /// With Shift, the value moves one step per wheel event, whatever the size of Delta.
    /// </summary>
    private static void OnSliderPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not Slider { } slider) return;

        if ((Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.Shift)
        {
            e.Handled = true;
            var scrollViewer = FindVisualParent<ScrollViewer>(slider);
            if (scrollViewer != null)
            {
                // A new args object is raised because the original belongs to the
                // PreviewMouseWheel route and has just been marked handled. Source is set to the
                // slider as the originator.
                var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = UIElement.MouseWheelEvent,
                    Source = slider
                };
                scrollViewer.RaiseEvent(eventArg);
            }
            return;
        }

        // The step is EffectParameter.Step when it is positive, else SmallChange when positive,
        // else 1. For example, a slider with SmallChange 0 and no EffectParameter steps by 1.
        var step = slider.SmallChange > 0 ? slider.SmallChange : 1.0;
        if (slider.DataContext is EffectParameter param && param.Step > 0)
        {
            step = param.Step;
        }

        var change = e.Delta > 0 ? step : -step;
        slider.Value = Math.Clamp(slider.Value + change, slider.Minimum, slider.Maximum);
        e.Handled = true;
    }

    public static double GetNumericStep(DependencyObject obj) => (double)obj.GetValue(NumericStepProperty);
    public static void SetNumericStep(DependencyObject obj, double value) => obj.SetValue(NumericStepProperty, value);

    private static void OnDoubleClickResetsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Slider slider)
            return;
        if ((bool)e.NewValue)
        {
            slider.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
        }
        else
        {
            slider.PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
        }
    }

    /// <summary>
    /// Static events, so subscribers stay referenced by the class until they unsubscribe. They are
    /// raised for any thumb drag whose slider can be found, whether or not dampened drag is
    /// enabled.
    /// </summary>
    public static event Action<Slider>? DragStarted;
    public static event Action<Slider>? DragEnded;

    public static bool GetEnableDampenedDrag(DependencyObject obj) => (bool)obj.GetValue(EnableDampenedDragProperty);
    public static void SetEnableDampenedDrag(DependencyObject obj, bool value) => obj.SetValue(EnableDampenedDragProperty, value);

    public static double GetDragSensitivity(DependencyObject obj) => (double)obj.GetValue(DragSensitivityProperty);
    public static void SetDragSensitivity(DependencyObject obj, double value) => obj.SetValue(DragSensitivityProperty, value);

    /// <summary>
    /// A null slider, as for a thumb with no slider above it, raises nothing.
    /// </summary>
    internal static void RaiseDragStarted(Slider? s)
    {
        if (s != null)
            DragStarted?.Invoke(s);
    }

    internal static void RaiseDragEnded(Slider? s)
    {
        if (s != null)
            DragEnded?.Invoke(s);
    }

    /// <summary>
    /// Must run once before sliders rely on the drag events or dampened drag. WPF class handlers
    /// cannot be removed, so each further call adds another set and every drag would then be
    /// processed more than once.
    /// </summary>
    internal static void RegisterDragHandlers()
    {
        EventManager.RegisterClassHandler(typeof(Thumb), Thumb.DragStartedEvent, new DragStartedEventHandler(OnThumbDragStarted));
        EventManager.RegisterClassHandler(typeof(Thumb), Thumb.DragCompletedEvent, new DragCompletedEventHandler(OnThumbDragCompleted));
        EventManager.RegisterClassHandler(typeof(Thumb), Thumb.DragDeltaEvent, new DragDeltaEventHandler(OnThumbDragDelta));
    }

    private static void OnThumbDragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
    {
        RaiseDragStarted(GetParentSlider((Thumb)sender));
    }

    private static void OnThumbDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        RaiseDragEnded(GetParentSlider((Thumb)sender));
    }

    /// <summary>
    /// Takes over the thumb-to-value mapping when EnableDampenedDrag is set. The pointer's
    /// horizontal change is scaled by rail width, range and sensitivity, capped, and then added to
    /// the current value.
    /// </summary>
    private static void OnThumbDragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        if (sender is not Thumb thumb)
            return;
        var slider = GetParentSlider(thumb);
        if (slider == null || !GetEnableDampenedDrag(slider))
            return;

        var sensitivity = GetDragSensitivity(slider);
        if (sensitivity <= 0 || sensitivity > 5)
            sensitivity = 0.8;

        // The track's width is used as the rail width. When both it and the slider are 10 px or
        // narrower, for example before layout, a 100 px rail is assumed so the division stays
        // finite and sensible.
        var track = FindVisualChild<System.Windows.Controls.Primitives.Track>(slider);
        double railWidth = track != null && track.ActualWidth > 10
            ? track.ActualWidth
            : (slider.ActualWidth > 10 ? slider.ActualWidth : 100);

        double range = slider.Maximum - slider.Minimum;
        // A range of zero, or close to it, leaves nothing to move. The delta is still marked
        // handled so that other handlers do not move the value either.
        if (range <= 0.0001)
        {
            e.Handled = true;
            return;
        }

        // Scale the sensitivity down for very large ranges
        double halfRange = range / 2.0;
        double damping = sensitivity;
        // For a range wider than 10000, damping shrinks in proportion, but never below 0.08. For
        // example, range 20000 with sensitivity 0.8 gives scale 0.5 and damping 0.4.
        if (halfRange > 5000)
        {
            double scale = 5000.0 / halfRange;
            damping = Math.Max(0.08, sensitivity * scale);
        }

        // Example: moving 10 px over a 200 px rail on a 0 to 100 slider at 0.8 gives 10 / 200 *
        // 100 * 0.8 = 4. For the 20000 range above, the same move gives 400.
        double deltaValue = e.HorizontalChange / railWidth * range * damping;

        // Final safety clamp
        double safetyClamp = Math.Min(range * 0.05, 500);
        // A single delta moves at most 5% of the range and never more than 500. The 0 to 100
        // example is capped at 5, so 4 passes. The 20000 range is capped at 500, so 400 passes.
        deltaValue = Math.Clamp(deltaValue, -safetyClamp, safetyClamp);

        slider.Value = Math.Clamp(slider.Value + deltaValue, slider.Minimum, slider.Maximum);

        // Marked handled so that the bubbling DragDelta skips handlers that ignore handled events.
        // This leaves this computation as the one that sets the value.
        e.Handled = true;
    }

    /// <summary>
    /// A thumb inside a slider's template has that slider as its templated parent. The tree walk
    /// covers thumbs placed any other way, and yields null when no slider is above the thumb.
    /// </summary>
    private static Slider? GetParentSlider(Thumb thumb)
    {
        if (thumb.TemplatedParent is Slider slider)
            return slider;
        return FindVisualParent<Slider>(thumb);
    }

    /// <summary>
    /// Acts on the second press of a double-click. Capture is dropped first, from whatever element
    /// holds it, so a drag begun by the first press cannot keep changing the value after the reset.
    /// The press is marked handled so the slider does not process it further.
    /// </summary>
    private static void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2 && sender is Slider slider)
        {
            if (Mouse.Captured != null)
            {
                Mouse.Capture(null);
            }
            slider.ReleaseMouseCapture();
            ResetToDefault(slider);
            e.Handled = true;
        }
    }

    /// <summary>
    /// The resolved value is clamped into the slider's range, so a default outside Minimum to
    /// Maximum lands on the nearer end.
    /// </summary>
    public static void ResetToDefault(Slider slider)
    {
        slider.Value = Math.Clamp(
            ResolveResetValue(slider),
            slider.Minimum,
            slider.Maximum);
    }

    /// <summary>
    /// Sources are tried in order: an EffectParameter data context's DefaultValue; then a locally
    /// set, non-NaN DefaultValue attached property; then a double DefaultValue property found by
    /// reflection on any other data context; then 0 if in range, 1 if in range, and finally
    /// Minimum. A slider from 0.5 to 4 with none of these gets 1, and one from 10 to 20 gets 10.
    /// </summary>
    public static double ResolveResetValue(Slider slider)
    {
        if (slider.DataContext is EffectParameter param)
        {
            return param.DefaultValue;
        }

        // ReadLocalValue tells an explicit setting apart from the 0.0 metadata default, which
        // GetDefaultValue would otherwise return for every slider.
        if (slider.ReadLocalValue(DefaultValueProperty) != DependencyProperty.UnsetValue)
        {
            var explicitValue = GetDefaultValue(slider);
            if (!double.IsNaN(explicitValue))
                return explicitValue;
        }

        // Only a property declared exactly as double is used. A float or nullable DefaultValue
        // falls through to the range-based choices.
        var prop = slider.DataContext?.GetType().GetProperty("DefaultValue");
        if (prop != null && prop.PropertyType == typeof(double))
        {
            return (double)prop.GetValue(slider.DataContext)!;
        }

        if (IsInRange(slider, 0.0))
            return 0.0;
        if (IsInRange(slider, 1.0))
            return 1.0;
        return slider.Minimum;
    }

    private static bool IsInRange(Slider slider, double value) =>
        value >= slider.Minimum && value <= slider.Maximum;

    private static void OnEnableHoverValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is Slider slider)
        {
            if ((bool)e.NewValue)
            {
                slider.MouseEnter += OnSliderMouseEnter;
                slider.MouseLeave += OnSliderMouseLeave;
            }
            else
            {
                slider.MouseEnter -= OnSliderMouseEnter;
                slider.MouseLeave -= OnSliderMouseLeave;
            }
        }
    }

    /// <summary>
    /// MouseMove is subscribed only between MouseEnter and MouseLeave.
    /// </summary>
    private static void OnSliderMouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is Slider slider)
        {
            slider.MouseMove += OnSliderMouseMove;
        }
    }

    private static void OnSliderMouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is Slider slider)
        {
            slider.MouseMove -= OnSliderMouseMove;
        }
    }

    /// <summary>
    /// While the left button is held and nothing has mouse capture, the value follows the pointer
    /// across the slider's full width. Any capture, such as a thumb drag, makes this handler step
    /// aside. For example, width 200, X 50 and range 0 to 10 give 50 / 200 = 0.25 of the range, so
    /// the value is 2.5.
    /// </summary>
    private static void OnSliderMouseMove(object sender, MouseEventArgs e)
    {
        if (Mouse.Captured != null)
        {
            return;
        }

        if (sender is Slider slider && slider.IsMouseOver && e.LeftButton == MouseButtonState.Pressed)
        {
            var p = e.GetPosition(slider);
            double width = slider.ActualWidth;
            // A zero width, before layout, would divide by zero, and an empty range has nothing to
            // map, so in both cases nothing is written.
            if (width > 0 && slider.Minimum != slider.Maximum)
            {
                double percentage = p.X / width;
                double newValue = Math.Round(Math.Clamp(
                    slider.Minimum + (percentage * (slider.Maximum - slider.Minimum)),
                    slider.Minimum,
                    slider.Maximum) * 100) / 100;

                // The value is rounded to two decimals and written only when it differs by more
                // than 0.01, which avoids rewriting the same value on every small pointer move.
                if (Math.Abs(slider.Value - newValue) > 0.01)
                {
                    slider.Value = newValue;
                }
            }
        }
    }
    private static void OnEnableNumericWheelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is TextBox textBox)
        {
            if ((bool)e.NewValue)
            {
                textBox.PreviewMouseWheel += OnTextBoxPreviewMouseWheel;
                textBox.PreviewKeyDown += OnTextBoxPreviewKeyDown;
                textBox.LostFocus += OnTextBoxLostFocus;
            }
            else
            {
                textBox.PreviewMouseWheel -= OnTextBoxPreviewMouseWheel;
                textBox.PreviewKeyDown -= OnTextBoxPreviewKeyDown;
                textBox.LostFocus -= OnTextBoxLostFocus;
            }
        }
    }
    /// <summary>
    /// Commits the text to the bound property. Trailing unit marks are trimmed, so "12.5x" gives
    /// 12.5. Invariant culture is tried first, then the current culture: "1.5" is read as 1.5
    /// everywhere, while "1,5" parses only where the current culture uses a comma as its decimal
    /// separator.
    /// </summary>
    private static void UpdateTextBoxBinding(TextBox textBox)
    {
        var binding = textBox.GetBindingExpression(TextBox.TextProperty);
        if (binding != null)
        {
            // Clean the input string so "58%" or "-2706°" parses properly
            string cleanInput = textBox.Text.Trim().TrimEnd('%', '°', 'x', 'X', ' ');
            var propName = binding.ResolvedSourcePropertyName;
            var src = binding.ResolvedSource;
            if (src != null && !string.IsNullOrEmpty(propName))
            {
                var prop = src.GetType().GetProperty(propName);
                if (prop != null && prop.CanWrite)
                {
                    // Parse using invariant culture first, then current culture
                    if (double.TryParse(cleanInput, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsedValue) ||
                        double.TryParse(cleanInput, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out parsedValue))
                    {
                        // Ints take the rounded value, so 2.6 becomes 3. Other types go through
                        // Convert.ChangeType with the declared property type.
                        if (prop.PropertyType == typeof(int))
                        {
                            prop.SetValue(src, (int)Math.Round(parsedValue));
                        }
                        else
                        {
                            prop.SetValue(src, Convert.ChangeType(parsedValue, prop.PropertyType));
                        }
                    }
                    else
                    {
                        // If parsing failed (e.g. empty text), push the text through the binding
                        binding.UpdateSource();
                    }
                }
                else
                {
                    // When there is no writable property or no resolved source, the binding's own
                    // conversion and validation handle the raw text.
                    binding.UpdateSource();
                }
            }
            else
            {
                binding.UpdateSource();
            }
        }
    }

    private static void OnTextBoxLostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            UpdateTextBoxBinding(textBox);
        }
    }

    /// <summary>
    /// Enter commits the text and drops keyboard focus. Escape reloads the text from the source,
    /// discarding the edit, and also drops focus. Both keys are marked handled so they go no
    /// further.
    /// </summary>
    private static void OnTextBoxPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            if (e.Key == Key.Enter)
            {
                UpdateTextBoxBinding(textBox);
                System.Windows.Input.Keyboard.ClearFocus();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                System.Windows.Input.Keyboard.ClearFocus();
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// A wheel event over a text box that has a data context adds or subtracts one NumericStep on
    /// the bound source property, depending only on the sign of Delta.
    /// </summary>
    private static void OnTextBoxPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is TextBox { DataContext: not null } textBox)
        {
            var step = GetNumericStep(textBox);

            var change = e.Delta > 0 ? step : -step;
            var bindingExpr = textBox.GetBindingExpression(TextBox.TextProperty);

            if (bindingExpr != null)
            {
                var propNameParams = bindingExpr.ResolvedSourcePropertyName;
                var src2 = bindingExpr.ResolvedSource;
                if (src2 != null)
                {
                    var prop = src2.GetType().GetProperty(propNameParams);
                    if (prop != null && prop.CanRead && prop.CanWrite)
                    {
                        var currentObj = prop.GetValue(src2);
                        if (currentObj is double currentVal)
                        {
                            // Only double values are clamped, using the GetMinMax bounds.
                            var (min, max) = GetMinMax(textBox, propNameParams, src2);
                            var newValue = Math.Clamp(currentVal + change, min, max);
                            prop.SetValue(src2, newValue);
                            e.Handled = true;
                            return;
                        }
                        else if (currentObj is int currentInt)
                        {
                            // Int values are not clamped, and the step is truncated toward zero: a
                            // NumericStep of 2.7 adds 2, and a step below 1 adds nothing.
                            var newInt = currentInt + (int)change;
                            prop.SetValue(src2, newInt);
                            e.Handled = true;
                            return;
                        }
                    }
                }
            }
        }
        // Reached when the binding or property cannot be used. The wheel is still swallowed, so it
        // never scrolls an enclosing container from this box.
        e.Handled = true;
    }

    /// <summary>
    /// Bounds are chosen in order. Names ending in _Value, in any case, get a fixed 100 to 100000.
    /// Next come the Minimum and Maximum of a slider found under the text box's parent. Last are
    /// double properties on the source with Min and Max suffixes, so Gain looks for GainMin and
    /// GainMax. Any bound still missing stays infinite.
    /// </summary>
    private static (double Min, double Max) GetMinMax(TextBox textBox, string propName, object target)
    {
        double min = double.NegativeInfinity;
        double max = double.PositiveInfinity;

        if (propName.EndsWith("_Value", StringComparison.OrdinalIgnoreCase))
        {
            return (100.0, 100000.0);
        }

        // Parent is the logical parent. A text box with no parent, or with a parent that is not a
        // UIElement, skips the slider lookup.
        var parent = textBox.Parent as UIElement;
        if (parent != null)
        {
            var slider = FindUnderlyingSlider(parent);
            if (slider != null)
            {
                var sMin = slider.Minimum;
                var sMax = slider.Maximum;
                if (!double.IsNaN(sMin) && !double.IsNaN(sMax))
                    return (sMin, sMax);
            }
        }

        // Fallback checking for local properties
        var minProp = target.GetType().GetProperty(propName + "Min");
        var maxProp = target.GetType().GetProperty(propName + "Max");
        if (minProp != null)
        {
            var val = minProp.GetValue(target);
            if (val is double d) min = d;
        }
        if (maxProp != null)
        {
            var val = maxProp.GetValue(target);
            if (val is double d) max = d;
        }
        return (min, max);
    }

    /// <summary>
    /// Logical children are checked one level deep, and the first Slider wins. The visual search
    /// then goes depth-first through all descendants and returns the first Slider met in child
    /// order.
    /// </summary>
    private static Slider? FindUnderlyingSlider(DependencyObject parent)
    {
        // Search the logical children for a sibling Slider
        foreach (object child in LogicalTreeHelper.GetChildren(parent))
        {
            if (child is Slider slider) return slider;
        }

        // If not found in logical, check visual tree as fallback
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is Slider slider) return slider;
            var found = FindUnderlyingSlider(child);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Steps to the visual parent for Visual and Visual3D elements and to the logical parent
    /// otherwise, so it can climb out of non-visual content elements. It returns the nearest
    /// ancestor of type T and never the start element itself.
    /// </summary>
    public static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        if (child == null) return null;

        var isVisual = child is Visual or Visual3D;
        var parent = isVisual ? VisualTreeHelper.GetParent(child) : LogicalTreeHelper.GetParent(child);

        if (parent is null) return null;

        if (parent is T typedParent)
            return typedParent;

        return FindVisualParent<T>(parent);
    }

    /// <summary>
    /// Searches depth-first and returns the first match in child order. The start element itself is
    /// not tested.
    /// </summary>
    public static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
    {
        if (parent == null) return null;
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typedChild)
                return typedChild;
            var found = FindVisualChild<T>(child);
            if (found != null)
                return found;
        }
        return null;
    }
}
