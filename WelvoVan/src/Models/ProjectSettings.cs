using System.Collections.Generic;
using System.Linq;

namespace WelvoVan.Models;

/// <summary>
/// Project-level settings for timeline and export.
/// </summary>
public class ProjectSettings
{
    public const string ProjectFileExtension = WelvoVan.Localization.AppResources.ProjectFileExtension;

    /// <summary>
    /// Left null for new projects; callers must assign name and location before use.
    /// </summary>
    private string projectName;
    private string projectLocation;
    private int width = 1920;
    private int height = 1080;
    private double frameRate = 25;
    /// <summary>
    /// Track counts start at zero, and LayerCount starts at one so every track has at least its
    /// base layer.
    /// </summary>
    private int videoTrackCount = 0;
    private int audioTrackCount = 0;
    private int layerCount = 1;
    private PreviewQualityMode previewQuality;

    public string ProjectName { get => projectName; set => projectName = value; }
    public string ProjectLocation { get => projectLocation; set => projectLocation = value; }

    /// <summary>Resolution width. New projects default to 1920.</summary>
    public int Width { get => width; set => width = value; }

    /// <summary>Resolution height. New projects default to 1080.</summary>
    public int Height { get => height; set => height = value; }

    /// <summary>
    /// Frame rate. New projects default to 25 fps.
    /// </summary>
    public double FrameRate { get => frameRate; set => frameRate = value; }
    public int VideoTrackCount { get => videoTrackCount; set => videoTrackCount = value; }
    public int AudioTrackCount { get => audioTrackCount; set => audioTrackCount = value; }
    /// <summary>
    /// Number of overlay sub-layers per video and image track. New projects start with one layer.
    /// </summary>
    public int LayerCount { get => layerCount; set => layerCount = value; }
    /// <summary>
    /// Preview / render quality preset.
    /// </summary>
    public PreviewQualityMode PreviewQuality { get => previewQuality; set => previewQuality = value; }

    /// <summary>
    /// Common professional and short-form delivery frame-rate options, in fps.
    /// </summary>
    public static readonly List<double> FrameRateOptions = new()
    {
        24, 25, 29.97, 30, 50, 59.94, 60
    };
}

/// <summary>
/// A project template: a named combination of resolution and frame rate commonly
/// used for a specific delivery target. Templates only populate the form; the user
/// can still override the resulting resolution by choosing <see cref="CustomName"/>.
/// </summary>
public class ProjectTemplate
{
    /// <summary>Display name of the template. Use <see cref="CustomName"/> for the open-form entry.</summary>
    public string Name { get; set; } = string.Empty;
    public int Width { get; set; }
    public int Height { get; set; }
    public double FrameRate { get; set; } = 25;
    /// <summary>Category label, used to group templates in the picker UI.</summary>
    public string Category { get; set; } = string.Empty;
    /// <summary>Optional longer description shown below the template name.</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>Sentinel name for the "no template" open-form entry.</summary>
    public const string CustomName = "Custom";

    /// <summary>Display title combining name, resolution, and frame rate.</summary>
    public string Display => $"{Name}  {Width} x {Height} / {FrameRate:0.###} fps";

    /// <summary>Secondary text shown under the title — description if present, otherwise category.</summary>
    public string Detail => string.IsNullOrWhiteSpace(Description) ? Category : Description;

    /// <summary>True when this entry is the open-form (no-template) sentinel.</summary>
    public bool IsCustom => Name.Equals(CustomName, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>Format a frame rate for display, adding a conventional label for standard rates.</summary>
    public static string FormatFps(double fps)
    {
        // Matching is exact double equality, so 29.97 or 59.94 only get a label when the value is
        // that exact literal; a computed 30000/1001 falls through to no label.
        var label = fps switch
        {
            24 => "Film",
            25 => "PAL",
            29.97 => "NTSC",
            30 => "Web",
            50 => "PAL high frame rate",
            59.94 => "NTSC high frame rate",
            60 => "High frame rate",
            _ => string.Empty,
        };
        // Unknown rates still print, just without the parenthesised label, e.g. 48 becomes "48
        // fps".
        if (!string.IsNullOrEmpty(label))
            return $"{fps:0.###} fps ({label})";
        return $"{fps:0.###} fps";
    }

    /// <summary>
    /// Match a template against an arbitrary resolution and frame rate.
    /// Returns null when neither a matching template nor a "Custom" entry exists.
    /// </summary>
    public static ProjectTemplate? MatchTemplate(IEnumerable<ProjectTemplate>? templates, int width, int height, double frameRate)
    {
        // A null list yields null rather than the Custom entry, since there is nothing to fall
        // back to.
        if (templates is null)
            return null;
        // Exact match first.
        var exact = templates.FirstOrDefault(t => !t.IsCustom && t.Width == width && t.Height == height && System.Math.Abs(t.FrameRate - frameRate) < 0.01);
        // The 0.01 tolerance lets a stored 29.97 match an incoming 29.970029 (30000/1001), but
        // keeps 29.97 and 30 apart.
        if (exact != null)
            return exact;
        // Resolution-only match — frame rate may differ.
        var resolutionOnly = templates.FirstOrDefault(t => !t.IsCustom && t.Width == width && t.Height == height);
        // Resolution-only matching returns the first template in list order, so for 1920 x 1080 at
        // 30 fps this is "Video 1080p25", not the 29.97 entry.
        if (resolutionOnly != null)
            return resolutionOnly;
        // No match — fall back to Custom.
        return templates.FirstOrDefault(t => t.IsCustom);
    }

    /// <summary>
    /// The picker shows Display as the item text when it binds the object without a template.
    /// </summary>
    public override string ToString() => Display;

    /// <summary>
    /// Built-in templates; the last entry is the open-form "Custom" entry seeded
    /// with the current resolution and frame rate.
    /// </summary>
    public static List<ProjectTemplate> Build(int currentWidth = 1920, int currentHeight = 1080, double currentFps = 25) =>
    [
        new() { Name = "Video 1080p25", Category = "Standard Video", Description = "Full HD at 25 fps", Width = 1920, Height = 1080, FrameRate = 25 },
        new() { Name = "Video 1080p29.97", Category = "Standard Video", Description = "Full HD at 29.97 fps", Width = 1920, Height = 1080, FrameRate = 29.97 },
        new() { Name = "Video 720p25", Category = "Standard Video", Description = "HD for the web at 25 fps", Width = 1280, Height = 720, FrameRate = 25 },
        new() { Name = "Video 4K25", Category = "Standard Video", Description = "UHD at 25 fps", Width = 3840, Height = 2160, FrameRate = 25 },
        new() { Name = "Video 2K25", Category = "Standard Video", Description = "QHD at 25 fps", Width = 2560, Height = 1440, FrameRate = 25 },
        new() { Name = "WeChat Channels Video", Category = "Social", Description = "Vertical default for WeChat Channels", Width = 1080, Height = 1920, FrameRate = 30 },
        new() { Name = "Moments 4:5", Category = "Social", Description = "4:5 feed frame", Width = 1080, Height = 1350, FrameRate = 30 },
        new() { Name = "Moments Square", Category = "Social", Description = "Square feed frame", Width = 1080, Height = 1080, FrameRate = 30 },
        new() { Name = "Film 24p", Category = "Cinema", Description = "Cinema look at 24 fps", Width = 1280, Height = 720, FrameRate = 24 },
        new() { Name = "Film 4K 24p", Category = "Cinema", Description = "DCI 4K at 24 fps", Width = 4096, Height = 2160, FrameRate = 24 },
        new() { Name = "DCP 2K Scope", Category = "Cinema", Description = "Wide scope frame", Width = 2560, Height = 1080, FrameRate = 25 },
        new() { Name = CustomName, Category = CustomName, Description = "Instead of using a template, confirm width, height and frame rate.", Width = currentWidth, Height = currentHeight, FrameRate = currentFps }
    ];
}
