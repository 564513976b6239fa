using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace WelvoVan.Models;

/// <summary>
/// A text component — either a leaf node with runs or a parent grouping children.
/// </summary>
public partial class TextComponent : ObservableObject
{
    /// <summary>
    /// Unique identifier for this component.
    /// </summary>
    [ObservableProperty]
    private Guid _id = Guid.NewGuid();

    /// <summary>
    /// Parent component id, or null if this is a root.
    /// </summary>
    [ObservableProperty]
    private Guid? _parentId;

    /// <summary>
    /// Hierarchical level that this text represents.
    /// </summary>
    [ObservableProperty]
    private TextBreakLevel _level = TextBreakLevel.Line;

    /// <summary>
    /// Display order within parent.
    /// </summary>
    [ObservableProperty]
    private int _orderIndex;

    /// <summary>
    /// Raw text for leaf nodes.
    /// </summary>
    [ObservableProperty]
    private string _text = string.Empty;

    /// <summary>
    /// Styled runs for leaf nodes.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<TextRun> _runs = [];

    /// <summary>
    /// Horizontal position offset relative to parent.
    /// </summary>
    [ObservableProperty]
    private double _positionX;

    /// <summary>
    /// Vertical position offset relative to parent.
    /// </summary>
    [ObservableProperty]
    private double _positionY;

    /// <summary>
    /// Scale multiplier applied to nested text.
    /// </summary>
    [ObservableProperty]
    private double _scale = 1.0;

    /// <summary>
    /// Rotation in degrees applied to nested text.
    /// </summary>
    [ObservableProperty]
    private double _rotation;

    /// <summary>
    /// Separator string appended after this component's text (e.g. ", ").
    /// </summary>
    [ObservableProperty]
    private string _trailingSeparator = string.Empty;

    /// <summary>
    /// Child components (for parent-level nodes).
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<TextComponent> _children = [];

    // ── Computed properties ───────────────────────────────────────────────────

    /// <summary>
    /// Whether this component has children.
    /// </summary>
    public bool HasChildren => Children != null && Children.Count > 0;

    // ── Public methods ────────────────────────────────────────────────────────

    /// <summary>
    /// Build text string from this component and its children recursively.
    /// Uses TrailingSeparator to determine what comes after each component.
    /// </summary>
    public string GetDisplayText()
    {
        // Children take precedence, so a node with any children ignores its own Runs and Text
        // here.
        if (HasChildren)
        {
            // Order comes from OrderIndex, not collection position; equal indexes keep collection
            // order because OrderBy is stable. Every child's separator is appended, including the
            // last one's: children "A" and "B" each with ", " give "A, B, ". This node's own
            // TrailingSeparator is not added; its parent adds it.
            return string.Join("", Children
                .OrderBy(c => c.OrderIndex)
                .Select(c => c.GetDisplayText() + c.TrailingSeparator));
        }

        // Non-empty Runs win over Text, so Text is ignored once any run exists. The pattern also
        // treats a null Runs as empty.
        if (Runs is { Count: > 0 })
        {
            // Only run text is joined, with nothing between runs; formatting, offsets and scale do
            // not affect the result.
            return string.Join("", Runs.Select(r => r.Text));
        }

        // Text can be set to null through its property, so null yields an empty string.
        return Text ?? string.Empty;
    }

    /// <summary>
    /// Create a deep copy of this component and all children.
    /// </summary>
    public TextComponent Clone()
    {
        // Id is copied, so the clone shares its identity with the source and the children's
        // ParentId values still match the clone. Runs and Children start as fresh empty
        // collections and are filled below, so nothing is shared.
        TextComponent clone = new()
        {
            Id = Id,
            ParentId = ParentId,
            Level = Level,
            OrderIndex = OrderIndex,
            Text = Text,
            PositionX = PositionX,
            PositionY = PositionY,
            Scale = Scale,
            Rotation = Rotation,
            TrailingSeparator = TrailingSeparator,
        };

        // Runs and Children must not be null here, since both are enumerated directly.
        foreach (TextRun run in Runs)
        {
            clone.Runs.Add(run.Clone());
        }

        // Children are copied in collection order along with their OrderIndex, so the clone's
        // display text matches the source. Recursion depth equals tree depth.
        foreach (TextComponent child in Children)
        {
            clone.Children.Add(child.Clone());
        }

        return clone;
    }
}

// ── TextRun: a styled span of text ─────────────────────────────────────────

/// <summary>
/// A styled run of text with formatting.
/// </summary>
public class TextRun
{
    /// <summary>
    /// Plain text content of this run.
    /// </summary>
    public string Text { get; set; } = "This is a run of text.";

    /// <summary>
    /// Font family name (e.g., "Arial", "Times New Roman").
    /// </summary>
    public string FontFamily { get; set; } = "Arial";

    /// <summary>
    /// Font size in typographic points.
    /// </summary>
    public double FontSize { get; set; } = 54.0;

    /// <summary>
    /// Font color as hex string (e.g., "#FFFFFF").
    /// </summary>
    public string FontColorHex { get; set; } = "#FFFFFF";

    /// <summary>
    /// Whether the text is rendered bold.
    /// </summary>
    public bool IsBold { get; set; }

    /// <summary>
    /// Whether the text is rendered italic.
    /// </summary>
    public bool IsItalic { get; set; }

    /// <summary>
    /// Whether the text is underlined.
    /// </summary>
    public bool IsUnderline { get; set; }

    /// <summary>
    /// Scale multiplier applied to this run.
    /// </summary>
    public double Scale { get; set; } = 1.0;

    /// <summary>
    /// Horizontal offset for this run position.
    /// </summary>
    public double OffsetX { get; set; }

    /// <summary>
    /// Vertical offset for this run position.
    /// </summary>
    public double OffsetY { get; set; }

    /// <summary>
    /// Rotation in degrees applied to this run.
    /// </summary>
    public double Rotation { get; set; }

    /// <summary>
    /// Create a deep copy of this run.
    /// </summary>
    public TextRun Clone()
    {
        // All members are value types or immutable strings, so copying them gives an independent
        // run.
        return new()
        {
            Text = Text,
            FontFamily = FontFamily,
            FontSize = FontSize,
            FontColorHex = FontColorHex,
            IsBold = IsBold,
            IsItalic = IsItalic,
            IsUnderline = IsUnderline,
            Scale = Scale,
            OffsetX = OffsetX,
            OffsetY = OffsetY,
            Rotation = Rotation,
        };
    }
}
