/*
 * WPF binding converters turn bound values into numbers, geometry, brushes, reversed lists or
 * bitmaps for XAML, and every ConvertBack throws, so all bindings using them must be one-way. Most
 * read only their inputs; the badge converters also read ThemeManager.CurrentTheme, and the accent
 * and row converters look up application resources with fixed fallback colors. The two thumbnail
 * converters keep static caches shared by all instances: a locked 50-entry most-recently-used
 * cache of full frames, and a concurrent cache of weak references keyed by path and decode width.
 * Brushes, geometry and bitmaps are frozen before return so they can be shared across bindings and
 * threads.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WelvoVan.Models;
using WelvoVan.Services;
using WelvoVan.ViewModels;

namespace WelvoVan.Converters
{
    /// <summary>
    /// Picks an overlay opacity from 0.0 to 0.85 for a preview layer, chosen by the first matching
    /// rule: named filters first, then Temperature, then Tint, then Brightness.
    /// </summary>
    public class LayerColorTintOpacityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value that is not a PreviewVisualLayer, including null, falls through to 0.0.
            if (value is PreviewVisualLayer pvl )
            {
                // Filter has default colors
                if (pvl.Filter == Models.FilterType.GlowSelection.AsComponentString()) // Glow Sel
                {
                    return 0.4;
                }
                else if (pvl.Filter == Models.FilterType.Glow.AsComponentString()) // Glow
                {
                    return 0.3;
                }
                else if (pvl.Filter == Models.FilterType.Glow2.AsComponentString()) // Glow2
                {
                    return 0.3;
                }
                else if (pvl.Filter == Models.FilterType.ThermalSelection.AsComponentString()) // Thermal Sel
                {
                    return 0.5;
                }
                // Threshold
                else if (pvl.Filter == Models.FilterType.Threshold.AsComponentString())
                {
                    return 0.7;
                }
                // Color Threshold
                else if (pvl.Filter == Models.FilterType.ColorThreshold.AsComponentString())
                {
                    return 0.85;
                }
                else if (pvl.Filter == Models.FilterType.MotionBlur.AsComponentString() || pvl.InvertColors)
                {
                    return 0.4;
                }
                // Temperature
                if (Math.Abs(pvl.Temperature) > 0.001)
                {
                    return Math.Clamp(Math.Abs(pvl.Temperature) / 250.0, 0.0, 0.45);
                }
                // Tint
                else if (Math.Abs(pvl.Tint) > 0.001)
                {
                    // Tint is only read when Temperature is zero, so a layer with both uses the
                    // temperature opacity alone.
                    return Math.Clamp(Math.Abs(pvl.Tint) / 250.0, 0.0, 0.45);
                }
                // Brightness
                else if (Math.Abs(pvl.Brightness) > 0.001)
                {
                    // Brightness uses a smaller divisor and a higher cap. Example: 60 gives 0.3,
                    // and 150 gives 0.75, clamped to 0.5.
                    return Math.Clamp(Math.Abs(pvl.Brightness) / 200.0, 0.0, 0.5);
                }
            }
            return 0.0;

        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    

    /// <summary>
    /// Builds an outline rectangle with an inset X across it, sized from a clip duration times a
    /// width per second. The bound values are a TimeSpan (checked only for type), the duration, the
    /// width per second and the height.
    /// </summary>
    public class CrossfadeOverlayConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value of the wrong type, or fewer than four values, gives Geometry.Empty instead
            // of throwing.
            if (values.Length >= 4 &&
                values[0] is TimeSpan && values[1] is TimeSpan duration &&
                values[2] is double widthPerSpan && values[3] is double height)
            {
                // Size must be meaningful before we draw segment boundaries.
                if (widthPerSpan <= 0 || duration.TotalSeconds <= 0)
                {
                    return Geometry.Empty;
                }
                // Example: a 2 s duration at 40 per second gives width 80.
                double width = duration.TotalSeconds * widthPerSpan;

                // Keep tiny clips clean and avoid degenerate geometry.
                if (width < 10 || height < 10)
                {
                    return Geometry.Empty;
                }

                GeometryGroup group = new GeometryGroup();

                RectangleGeometry rect = new RectangleGeometry(new Rect(0, 0, width, height));
                group.Children.Add(rect);

                // The same inset is used on both axes and depends only on width. With width 80 and
                // height 30, x is 12, so the lines run from (12,12) to (68,18) and from (68,12) to
                // (12,18).
                double x = width * 0.15; // 15% padding from each end
                var geom = new StreamGeometry();
// Both strokes are drawn as open, unfilled figures in one StreamGeometry, so only lines are drawn
// and no area is filled.
using (StreamGeometryContext ctx = geom.Open())
    {
        // Line 1: Top-Left to Bottom-Right
        ctx.BeginFigure(new Point(x, x), isFilled: false, isClosed: false);
        ctx.LineTo(new Point(width - x, height - x), isStroked: true, isSmoothJoin: false);

        // Line 2: Top-Right to Bottom-Left
        ctx.BeginFigure(new Point(width - x, x), isFilled: false, isClosed: false);
        ctx.LineTo(new Point(x, height - x), isStroked: true, isSmoothJoin: false);
    }
    geom.Freeze();

    group.Children.Add(geom);

                // The group is frozen too, so the returned geometry cannot be changed and can be
                // shared.
                group.Freeze();

                return group;
            }

            return Geometry.Empty;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class BoolToChevronConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or any non-bool value counts as collapsed.
            bool expanded = value is bool b && b;
            // When the binding target wants a Geometry, the string is parsed as path data. Any
            // other target type gets the string itself.
            if (targetType == typeof(Geometry))
                return expanded ? Geometry.Parse(0.013.doubleToStringType()) : Geometry.Parse(0.014.doubleToStringType());
            // Fallback: return string key so XAML can resolve manually
            return expanded ? 0.015.ToStringType() : 0.016.ToStringType();
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }

    public class BoolToAccentBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or any non-bool value is treated as inactive.
            bool active = value is bool b && b;
            if (active)
            {
                // Application.Current can be null, for example in a designer or test host, and the
                // resource may be missing. In either case a fixed light gray brush is used.
                var bright = Application.Current?.TryFindResource(0.017.ToStringType()) as Brush;
                return bright ?? new SolidColorBrush(Color.FromRgb(168, 168, 168));
            }
            else
            {
                // The inactive fallback is a darker gray than the active one.
                var fg = Application.Current?.TryFindResource(0.018.ToStringType()) as Brush;
                return fg ?? new SolidColorBrush(Color.FromRgb(112, 112, 112));
            }
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }

    // Converts true → active row background, false → inactive row background
    public class BoolToBgActiveBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Same pattern as the accent converter: a resource lookup with a fixed gray fallback,
            // here for row backgrounds.
            bool active = value is bool b && b;
            if (active)
            {
                var brush = Application.Current?.TryFindResource(0.019.ToStringType()) as Brush;
                return brush ?? new SolidColorBrush(Color.FromRgb(72, 72, 72));
            }
            else
            {
                var brush = Application.Current?.TryFindResource(0.020.ToStringType()) as Brush;
                return brush ?? new SolidColorBrush(Color.FromRgb(34, 34, 34));
            }
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }

    /// <summary>
    /// Under the Blue theme the badge background depends on the category: one category gets
    /// translucent purple and every other category gets translucent sky blue. Other themes always
    /// get a solid dark gray.
    /// </summary>
    public class CategoryToBadgeBgConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (ThemeManager.CurrentTheme == AppTheme.Blue)
            {
                // A null category is replaced by a default string, so the comparison below never
                // sees null.
                string cat = value?.ToString() ?? 0.021.ToStringType();
                // The comparison ignores case, so category names differing only in case get the
                // same color.
                if (string.Equals(cat, 0.022.ToStringType(), StringComparison.OrdinalIgnoreCase))
                    return new SolidColorBrush(System.Windows.Media.Color.FromArgb(64, 168, 85, 247));  // purple 25%
                return new SolidColorBrush(System.Windows.Media.Color.FromArgb(64, 14, 165, 233));      // sky blue 25%
            }
            return new SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 51, 51));
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }

    /// <summary>
    /// Text color paired with CategoryToBadgeBgConverter. It uses the same theme and category test,
    /// so background and foreground always switch together.
    /// </summary>
    public class CategoryToBadgeFgConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (ThemeManager.CurrentTheme == AppTheme.Blue)
            {
                string cat = value?.ToString() ?? 0.021.ToStringType();
                if (string.Equals(cat, 0.022.ToStringType(), StringComparison.OrdinalIgnoreCase))
                    return new SolidColorBrush(System.Windows.Media.Color.FromRgb(192, 132, 252));  // violet-400
                return new SolidColorBrush(System.Windows.Media.Color.FromRgb(56, 189, 248));       // sky-400
            }
            // Non-Blue themes use a fixed light gray text color, whatever the category.
            return new SolidColorBrush(System.Windows.Media.Color.FromRgb(212, 212, 212));
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }

    public class MultiplyConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Both values must already be boxed doubles. An int or a string input, or an unset
            // value, gives 0.0.
            if (values.Length >= 2 && values[0] is double a && values[1] is double b)
                return a * b;
            return 0.0;
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }

    public class ReverseCollectionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Copies the items into a new list and reverses that copy, so the source collection is
            // not changed. A string is also IEnumerable, so it becomes a list of its characters in
            // reverse order.
            if (value is System.Collections.IEnumerable enumerable)
            {
                var list = enumerable.Cast<object>().ToList();
                list.Reverse();
                return list;
            }
            // A null value becomes an empty array so ItemsSource bindings get an empty list
            // instead of null.
            return value ?? Array.Empty<object>();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }

    public class MultiplyByParamConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter is parsed with invariant culture, so "1.5" means one and a half under
            // any UI locale. Example: value 10 with parameter "1.5" gives 15.
            if (value is double d && parameter is string p &&
                double.TryParse(p, NumberStyles.Any, CultureInfo.InvariantCulture, out double m))
                return d * m;
            // If the value is not a double or the parameter does not parse, the value is returned
            // unchanged. A null value becomes 0.0.
            return value ?? 0.0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }

    /// <summary>
    /// Builds a frozen timeline-clip background brush from thumbnail images. Frames are read
    /// through a static cache shared by all instances, and the layout depends on the thumbnail mode
    /// and fill mode.
    /// </summary>
    public class ThumbnailStripBrushConverter : IMultiValueConverter
    {
        /// <summary>
        /// Cache capacity: when a new frame is added with 50 entries already stored, the least
        /// recently used one is dropped first.
        /// </summary>
        private const int frameCacheMax = 50;

        /// <summary>
        /// Recency order of cached paths: the first node is the most recently used and the last
        /// node is the one evicted.
        /// </summary>
        private static readonly LinkedList<string> frameCacheOrder = new();
        /// <summary>
        /// Maps each path to its node in frameCacheOrder and its decoded bitmap. The dictionary and
        /// the list must always hold the same paths, which is why both are changed only under
        /// frameCacheLock.
        /// </summary>
        private static readonly Dictionary<string, (LinkedListNode<string> Node, BitmapImage Bitmap)> frameCache = new();
        private static readonly object frameCacheLock = new();

        /// <summary>
        /// Returns a cached or freshly decoded frozen bitmap, or null for a blank path, a missing
        /// file or a decode error. Misses and errors are not cached, so they are retried on the
        /// next call.
        /// </summary>
        private static BitmapImage LoadFrame(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            lock (frameCacheLock)
            {
                // A hit moves the path to the front so it is evicted last. A cached bitmap is
                // returned even if the file has since changed on disk.
                if (frameCache.TryGetValue(path, out var entry))
                {
                    frameCacheOrder.Remove(entry.Node);
                    frameCacheOrder.AddFirst(entry.Node);
                    return entry.Bitmap;
                }
                if (!File.Exists(path)) return null;
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(path, UriKind.RelativeOrAbsolute);
                    // OnLoad reads the whole file during EndInit, so the file is not held open
                    // afterwards. Freeze then lets the bitmap be used from any thread.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    bmp.Freeze();
                    // Eviction runs before the insert, so the count never goes above 50.
                    if (frameCache.Count >= frameCacheMax)
                    {
                        LinkedListNode<string> oldest = frameCacheOrder.Last;
                        if (oldest != null)
                        {
                            frameCacheOrder.RemoveLast();
                            frameCache.Remove(oldest.Value);
                        }
                    }
                    LinkedListNode<string> node = frameCacheOrder.AddFirst(path);
                    frameCache[path] = (node, bmp);
                    return bmp;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Wraps one frame in a DrawingBrush laid out by the fill mode. Stretch fills the whole
        /// clip width with that one frame. CenterOnce draws it once at its own size, centered in a
        /// viewport at least one frame wide. The default, RepeatTile, repeats it every frameWidth.
        /// </summary>
        private static Brush BuildSingleFrameTiledBrush(BitmapImage frame, double frameWidth, double frameHeight, double totalWidth, ThumbnailFillMode fillMode = ThumbnailFillMode.RepeatTile)
        {
            DrawingGroup group = new DrawingGroup();
            group.Children.Add(new ImageDrawing(frame, new Rect(0, 0, frameWidth, frameHeight)));
            switch (fillMode)
            {
                case ThumbnailFillMode.Stretch:
                {
                    DrawingBrush stretchBrush = new DrawingBrush(group);
                    stretchBrush.Stretch = Stretch.Fill;
                    stretchBrush.AlignmentX = AlignmentX.Left;
                    stretchBrush.AlignmentY = AlignmentY.Top;
                    stretchBrush.ViewportUnits = BrushMappingMode.Absolute;
                    // The viewport covers the whole clip, or one frame if the clip is narrower, so
                    // Fill stretches the single image across it.
                    stretchBrush.Viewport = new Rect(0, 0, Math.Max(frameWidth, totalWidth), frameHeight);
                    stretchBrush.Freeze();
                    return stretchBrush;
                }
                case ThumbnailFillMode.CenterOnce:
                {
                    DrawingBrush centerBrush = new DrawingBrush(group);
                    centerBrush.Stretch = Stretch.None;
                    centerBrush.AlignmentX = AlignmentX.Center;
                    centerBrush.AlignmentY = AlignmentY.Center;
                    centerBrush.ViewportUnits = BrushMappingMode.Absolute;
                    centerBrush.Viewport = new Rect(0, 0, Math.Max(frameWidth, totalWidth), frameHeight);
                    centerBrush.Freeze();
                    return centerBrush;
                }
                default:
                {
                    DrawingBrush tileBrush = new DrawingBrush(group);
                    tileBrush.Stretch = Stretch.None;
                    tileBrush.TileMode = TileMode.Tile;
                    tileBrush.ViewportUnits = BrushMappingMode.Absolute;
                    // The viewport is one frame in size, so with TileMode.Tile the frame repeats
                    // side by side across any clip width.
                    tileBrush.Viewport = new Rect(0, 0, frameWidth, frameHeight);
                    tileBrush.Freeze();
                    return tileBrush;
                }
            }
        }

        // Inputs: path, track height, frame height ratio, pixels per second, clip duration, frame aspect ratio,
        // mode, head path, mid path, tail path, owning clip, and fill mode (a bool there hides the thumbnails when false).
        // Callers may pass fewer inputs; missing ones use defaults.
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The first two values, a non-blank path and a double track height, are required.
            // Without them the result is a transparent brush.
            if (values.Length >= 2 && values[0] is string p && !string.IsNullOrWhiteSpace(p) && values[1] is double trackHeight)
            {
                // Each optional input falls back to a default when it is absent, of the wrong type
                // or out of range: height ratio 0.7, 50 pixels per second, a 5 s clip and a 16:9
                // aspect ratio. Example: track height 60 gives frame height 42 and frame width
                // about 74.67.
                double heightRatio = values.Length < 3 || values[2] is not double hr || hr <= 0 ? 0.7 : hr;
                double frameHeight = trackHeight * heightRatio;
                if (frameHeight <= 1) return Brushes.Transparent;

                double pixelsPerSecond = values.Length < 4 || values[3] is not double pps || pps <= 0 ? 50.0 : pps;
                double clipSec   = values.Length < 5 || values[4] is not TimeSpan sp ? 5.0 : sp.TotalSeconds;
                // Example: a 5 s clip at 50 pixels per second gives a render width of 250.
                double renderWidth = clipSec * pixelsPerSecond;

                double aspectRatio = values.Length < 6 || values[5] is not double ar || ar <= 0.05 ? 1.7777777777777777 : ar;
                double frameWidth = frameHeight * aspectRatio;
                if (frameWidth <= 1) return Brushes.Transparent;

                // Index 11 is read twice: a false bool hides the thumbnails here, and a
                // ThumbnailFillMode value chooses the fill mode below.
                if (values.Length >= 12 && values[11] is bool showThumbnails && !showThumbnails)
                    return Brushes.Transparent;

                TimelineThumbnailMode mode = TimelineThumbnailMode.ThumbnailsStrip;
                // The mode may be bound as the enum or as its integer value. Any other type keeps
                // ThumbnailsStrip.
                if (values.Length >= 7 && values[6] is TimelineThumbnailMode tm)
                    mode = tm;
                else if (values.Length >= 7 && values[6] is int tmInt)
                    mode = (TimelineThumbnailMode)tmInt;

                string headPath = values.Length >= 8 && values[7] is string hp && !string.IsNullOrWhiteSpace(hp) ? hp : null;
                string midPath = values.Length >= 9 && values[8] is string mp && !string.IsNullOrWhiteSpace(mp) ? mp : null;
                string tailPath = values.Length >= 10 && values[9] is string tp && !string.IsNullOrWhiteSpace(tp) ? tp : null;
                TimelineClip ownerClip = values.Length >= 11 ? values[10] as TimelineClip : null;
                ThumbnailFillMode fillMode = ThumbnailFillMode.RepeatTile;
                if (values.Length >= 12 && values[11] is ThumbnailFillMode fm) fillMode = fm;

                try
                {
                    // The head path, when given, takes the place of the main path as the single
                    // frame for the head-based modes.
                    string basePath = !string.IsNullOrWhiteSpace(headPath) ? headPath : p;
                    switch (mode)
                    {
                        // HeadFrame and FullClipSingleFrame follow the same steps: one frame laid
                        // out by the fill mode.
                        case TimelineThumbnailMode.HeadFrame:
                        {
                            BitmapImage singleFrame = LoadFrame(basePath);
                            if (singleFrame == null) return Brushes.Transparent;
                            return BuildSingleFrameTiledBrush(singleFrame, frameWidth, frameHeight, renderWidth, fillMode);
                        }
                        case TimelineThumbnailMode.FullClipSingleFrame:
                        {
                            BitmapImage firstFrame = LoadFrame(basePath);
                            if (firstFrame == null) return Brushes.Transparent;
                            return BuildSingleFrameTiledBrush(firstFrame, frameWidth, frameHeight, renderWidth, fillMode);
                        }
                        case TimelineThumbnailMode.HeadMidTail:
                        {
                            // If the mid or tail path is missing, generation is started on the
                            // clip without awaiting it. This call still draws with the paths it
                            // received, using the head frame in place of any missing one.
                            if (ownerClip != null &&
                                (string.IsNullOrEmpty(midPath) || string.IsNullOrEmpty(tailPath)))
                            {
                                _ = ownerClip.EnsureMidAndTailThumbnailsAsync();
                            }

                            BitmapImage headFrame = LoadFrame(basePath);
                            if (headFrame == null) return Brushes.Transparent;
                            // LoadFrame can still return null for an existing mid or tail path,
                            // for example on a decode error. Those frames are then skipped below
                            // rather than replaced.
                            BitmapImage midFrame = !string.IsNullOrWhiteSpace(midPath) ? LoadFrame(midPath) : headFrame;
                            BitmapImage tailFrame = !string.IsNullOrWhiteSpace(tailPath) ? LoadFrame(tailPath) : headFrame;
                            DrawingGroup groupTrio = new DrawingGroup();
                            groupTrio.Children.Add(
                                new ImageDrawing(headFrame, new Rect(0, 0, frameWidth, frameHeight)));
                            // A clip no wider than one frame shows only the head frame, clipped to
                            // its viewport.
                            if (renderWidth <= frameWidth)
                            {
                                DrawingBrush brushHead = new DrawingBrush(groupTrio);
                                brushHead.Stretch = Stretch.None;
                                brushHead.AlignmentX = AlignmentX.Left;
                                brushHead.AlignmentY = AlignmentY.Top;
                                brushHead.ViewportUnits = BrushMappingMode.Absolute;
                                brushHead.Viewport = new Rect(0, 0, frameWidth, frameHeight);
                                brushHead.Freeze();
                                return brushHead;
                            }

                            // The tail is drawn flush against the right edge of the clip.
                            if (tailFrame != null)
                                groupTrio.Children.Add(new ImageDrawing(tailFrame,
                                    new Rect(renderWidth - frameWidth, 0, frameWidth, frameHeight)));
                            if (midFrame != null)
                            {
                                double midLeft = frameWidth;
                                double midRight = renderWidth - frameWidth;
                                // The mid frame repeats in whole columns between head and tail.
                                // Example: render width 250 and frame width 74.67 give a span of
                                // 100.67, so one column at 74.67 and a gap of about 26 units
                                // before the tail.
                                int midColumns = (int)Math.Floor((midRight - midLeft) / frameWidth);
                                for (int i = 0; i < midColumns; i++)
                                {
                                    double x = midLeft + i * frameWidth;
                                    groupTrio.Children.Add(new ImageDrawing(midFrame,
                                        new Rect(x, 0, frameWidth, frameHeight)));
                                }

                                // When the gap is at least 1 but less than one frame, one narrowed
                                // mid frame fills it. Example: render width 160 leaves 10.67. When
                                // head and tail overlap the span is negative, midColumns is below
                                // zero, and no mid frame is drawn.
                                if (midColumns == 0 && midRight - midLeft >= 1)
                                    groupTrio.Children.Add(new ImageDrawing(midFrame,
                                        new Rect(midLeft, 0, Math.Max(1.0, midRight - midLeft), frameHeight)));
                            }

                            DrawingBrush brushTrio = new DrawingBrush(groupTrio);
                            brushTrio.Stretch = Stretch.None;
                            brushTrio.AlignmentX = AlignmentX.Left;
                            brushTrio.AlignmentY = AlignmentY.Top;
                            brushTrio.ViewportUnits = BrushMappingMode.Absolute;
                            // The viewport spans the whole clip and the brush does not tile, so
                            // the drawing lines up with the clip from its left edge.
                            brushTrio.Viewport = new Rect(0, 0, renderWidth, frameHeight);
                            brushTrio.Freeze();
                            return brushTrio;
                        }
                        case TimelineThumbnailMode.ThumbnailsStrip:
                        default:
                        {
                            // Strip mode always reads the main path, not the head path, because
                            // that image holds several frames side by side.
                            BitmapImage singleImg = LoadFrame(p);
                            if (singleImg == null) return Brushes.Transparent;
                            // The number of baked frames is estimated from the image itself.
                            // Example: a 1280×90 strip at 16:9 gives a frame width of 160 and 8
                            // columns.
                            double stripFrameWidth = singleImg.PixelHeight * aspectRatio;
                            int columnCount = Math.Max(1,
                                (int)Math.Round(singleImg.PixelWidth /
                                                Math.Max(1.0, stripFrameWidth)));
                            if (columnCount > 1)
                            {
                                // The whole strip is stretched into a tile columnCount frames
                                // wide, so each baked frame lands at frameWidth. Example: 8 ×
                                // 74.67 gives a tile about 597 wide, which repeats beyond that.
                                double viewportW = columnCount * frameWidth;
                                var stripTile = new ImageBrush(singleImg);
                                stripTile.TileMode = TileMode.Tile;
                                stripTile.Stretch = Stretch.Fill;
                                stripTile.ViewportUnits = BrushMappingMode.Absolute;
                                stripTile.Viewport = new Rect(0, 0, viewportW, frameHeight);
                                stripTile.Freeze();
                                return stripTile;
                            }

                            // A single-frame image repeats every frameWidth; UniformToFill crops
                            // rather than distorts when its aspect ratio differs.
                            var fallbackTile = new ImageBrush(singleImg);
                            fallbackTile.TileMode = TileMode.Tile;
                            fallbackTile.Stretch = Stretch.UniformToFill;
                            fallbackTile.ViewportUnits = BrushMappingMode.Absolute;
                            fallbackTile.Viewport = new Rect(0, 0, frameWidth, frameHeight);
                            fallbackTile.Freeze();
                            return fallbackTile;
                        }
                    }
                }
                catch
                {
                    return Brushes.Transparent;
                }
            }

            return Brushes.Transparent;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
    }

    /// <summary>
    /// Decodes an image file to a frozen bitmap with a reduced pixel width for list thumbnails,
    /// returning null for non-string values, missing files or decode errors.
    /// </summary>
    public class PathToThumbnailBitmapConverter : IValueConverter
    {
        /// <summary>
        /// Weak references let unused thumbnails be garbage collected. A collected entry fails
        /// TryGetTarget and is decoded again and overwritten. Keys ignore case, so paths differing
        /// only in case share an entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, WeakReference<BitmapSource>> thumbWeakCache =
            new(StringComparer.OrdinalIgnoreCase);
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not string path) return null;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;

            // The width defaults to 240 and may come from an int parameter or a string parameter
            // with a positive integer. Zero, negative or unparsable values keep 240.
            int pixelWidth = 240;
            if (parameter is int evenInt && evenInt > 0) pixelWidth = evenInt;
            else if (parameter is string s && int.TryParse(s, out int v) && v > 0) pixelWidth = v;

            // The width is part of the key, so the same file at different decode widths is cached
            // separately.
            var cacheKey = $"{path}|w{pixelWidth}";
            if (thumbWeakCache.TryGetValue(cacheKey, out var wr) && wr.TryGetTarget(out var cached))
                return cached;

            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // UriKind.Absolute makes a relative path throw here; the catch below then returns
                // null.
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                // Only the width is set, so the height scales to keep the image's aspect ratio,
                // and decoding at this size uses less memory than the full image.
                bmp.DecodePixelWidth = pixelWidth;
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                // IgnoreImageCache skips WPF's own image cache, so each miss in thumbWeakCache
                // reads the file again.
                bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bmp.EndInit();
                bmp.Freeze();
                thumbWeakCache[cacheKey] = new WeakReference<BitmapSource>(bmp);
                return bmp;
            }
            catch { return null; }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
