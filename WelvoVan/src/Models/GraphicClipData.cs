/*
 * Holds the editable settings of one graphic clip as observable properties generated by the MVVM
 * toolkit: text styling, outline, background, animation choices and shape geometry. Alongside
 * these it keeps a flat list of TextRun items and a tree of TextComponent items. Computed members
 * derive the typing mode, fade and animation flags from the animation strings, and the change
 * hooks keep TypingMode and the fade flags in step while raising extra notifications. Computed
 * members and in-place edits to runs or components raise nothing themselves, so code that mutates
 * them calls NotifyTextRunsChanged or NotifyBrokenComponentsChanged. Recursive helpers search,
 * flatten and rescale the component tree, and Clone copies the whole clip.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelvoVan.Models;

public partial class GraphicClipData : ObservableObject
{
    [ObservableProperty]
    private GraphicKind kind;

    [ObservableProperty]
    private string textContent = q.ahb.abxe();

    [ObservableProperty]
    private string fontFamily = q.ahb.uoi();

    /// <summary>
    /// Default size for new clips; EnsureTextRuns substitutes 64, not this value, when FontSize is
    /// zero or negative.
    /// </summary>
    [ObservableProperty]
    private double fontSize = 54;

    [ObservableProperty]
    private string fontColorHex = q.ahb.unt();

    [ObservableProperty]
    private bool isBold;

    [ObservableProperty]
    private bool isItalic;

    [ObservableProperty]
    private string textAlignment = q.ahb.uob();

    [ObservableProperty]
    private bool hasOutline;

    [ObservableProperty]
    private string outlineColorHex = q.ahb.unu();

    [ObservableProperty]
    private double outlineThickness = 4;

    [ObservableProperty]
    private double shadowOpacity = 1;

    [ObservableProperty]
    private bool hasTextOutline;

    [ObservableProperty]
    private string textOutlineColorHex = q.ahb.unu();

    [ObservableProperty]
    private double textOutlineThickness = 2;

    [ObservableProperty]
    private double tracking;

    [ObservableProperty]
    private double lineSpacing;

    /// <summary>
    /// Entry and exit animation names are compared case-insensitively against strings from q.ahb;
    /// the q.ahb.vex() value counts as no animation in IsAnimatedText and in the change hooks.
    /// </summary>
    [ObservableProperty]
    private string animationType = q.ahb.vex();

    [ObservableProperty]
    private string animationExitType = q.ahb.vex();

    [ObservableProperty]
    private double animationEndPercent = 25;

    [ObservableProperty]
    private double animationExitStartPercent = 75;

    [ObservableProperty]
    private string animationEasing = q.ahb.ygf();

    /// <summary>
    /// Stored choice only; EffectiveTypingMode overrides it whenever AnimationType matches one of
    /// its substring or prefix rules.
    /// </summary>
    [ObservableProperty]
    private string typingMode = q.ahb.vbm();

    /// <summary>
    /// A blank exit type falls back to the entry animation, so an exit of "" with entry X yields X.
    /// </summary>
    public string EffectiveExitAnimation =>
        string.IsNullOrWhiteSpace(AnimationExitType) ? AnimationType : AnimationExitType;

    /// <summary>
    /// True when either the entry or the exit name is non-empty and differs from the q.ahb.vex()
    /// value; both checks use IsNullOrEmpty, so a whitespace-only name counts as animated.
    /// </summary>
    public bool IsAnimatedText =>
        (!string.IsNullOrEmpty(AnimationType) && !AnimationType.Equals(q.ahb.vex(), StringComparison.OrdinalIgnoreCase)) ||
        (!string.IsNullOrEmpty(AnimationExitType) && !AnimationExitType.Equals(q.ahb.vex(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Rules are tried in order and the first match wins: containing the q.ahb.abws() string gives
    /// q.ahb.vbq(), then containing q.ahb.abwt() gives q.ahb.vbn(), then containing q.ahb.abwu() or
    /// starting with any of four prefixes gives q.ahb.vbm(). Only when none match is the stored
    /// TypingMode returned, with q.ahb.vbm() used in place of null. A name containing both the abws
    /// and abwt strings therefore resolves to q.ahb.vbq().
    /// </summary>
    public string EffectiveTypingMode
    {
        get
        {
            if (AnimationType.Contains(q.ahb.abws(), StringComparison.OrdinalIgnoreCase))
            {
                return q.ahb.vbq();
            }

            if (AnimationType.Contains(q.ahb.abwt(), StringComparison.OrdinalIgnoreCase))
            {
                return q.ahb.vbn();
            }

            if (AnimationType.Contains(q.ahb.abwu(), StringComparison.OrdinalIgnoreCase) ||
                AnimationType.StartsWith(q.ahb.vbv(), StringComparison.OrdinalIgnoreCase) ||
                AnimationType.StartsWith(q.ahb.vby(), StringComparison.OrdinalIgnoreCase) ||
                AnimationType.StartsWith(q.ahb.vbx(), StringComparison.OrdinalIgnoreCase) ||
                AnimationType.StartsWith(q.ahb.thj(), StringComparison.OrdinalIgnoreCase))
            {
                return q.ahb.vbm();
            }

            return TypingMode ?? q.ahb.vbm();
        }
    }

    /// <summary>
    /// Set to true by OnAnimationTypeChanged for any name other than q.ahb.vex(), but never cleared
    /// there, so switching back to that value leaves it on.
    /// </summary>
    [ObservableProperty]
    private bool animationFadeInOut;

    [ObservableProperty]
    private bool animationFadeOut;

    /// <summary>
    /// True when the explicit flag is set, when the entry name equals one of a fixed set of names,
    /// or when it starts with one of a longer list of prefixes, all compared ignoring case; the
    /// exit type plays no part here.
    /// </summary>
    public bool HasFadeInOut =>
        AnimationFadeInOut ||
        AnimationType.Equals(q.ahb.vbz(), StringComparison.OrdinalIgnoreCase) ||
        AnimationType.Equals(q.ahb.vew(), StringComparison.OrdinalIgnoreCase) ||
        AnimationType.Equals(q.ahb.vxt(), StringComparison.OrdinalIgnoreCase) ||
        AnimationType.Equals(q.ahb.vxn(), StringComparison.OrdinalIgnoreCase) ||
        AnimationType.Equals(q.ahb.vxv(), StringComparison.OrdinalIgnoreCase) ||
        AnimationType.StartsWith(q.ahb.vfc(), StringComparison.OrdinalIgnoreCase) ||
        AnimationType.StartsWith(q.ahb.vfd(), StringComparison.OrdinalIgnoreCase) ||
        AnimationType.StartsWith(q.ahb.ygh(), StringComparison.OrdinalIgnoreCase) ||
        AnimationType.StartsWith(q.ahb.ygi(), StringComparison.OrdinalIgnoreCase) ||
        AnimationType.StartsWith(q.ahb.abwv(), StringComparison.OrdinalIgnoreCase) ||
        AnimationType.StartsWith(q.ahb.tgr(), StringComparison.OrdinalIgnoreCase) ||
        AnimationType.StartsWith(q.ahb.abww(), StringComparison.OrdinalIgnoreCase) ||
        AnimationType.StartsWith(q.ahb.abwx(), StringComparison.OrdinalIgnoreCase) ||
        AnimationType.StartsWith(q.ahb.ygg(), StringComparison.OrdinalIgnoreCase) ||
        AnimationType.StartsWith(q.ahb.vij(), StringComparison.OrdinalIgnoreCase) ||
        AnimationType.StartsWith(q.ahb.vxp(), StringComparison.OrdinalIgnoreCase) ||
        AnimationType.StartsWith(q.ahb.vbr(), StringComparison.OrdinalIgnoreCase) ||
        AnimationType.StartsWith(q.ahb.vbs(), StringComparison.OrdinalIgnoreCase) ||
        AnimationType.StartsWith(q.ahb.vbx(), StringComparison.OrdinalIgnoreCase) ||
        AnimationType.StartsWith(q.ahb.thj(), StringComparison.OrdinalIgnoreCase) ||
        AnimationType.StartsWith(q.ahb.vby(), StringComparison.OrdinalIgnoreCase) ||
        AnimationType.StartsWith(q.ahb.vbv(), StringComparison.OrdinalIgnoreCase) ||
        AnimationType.StartsWith(q.ahb.vbt(), StringComparison.OrdinalIgnoreCase) ||
        AnimationType.StartsWith(q.ahb.vbu(), StringComparison.OrdinalIgnoreCase) ||
        AnimationType.StartsWith(q.ahb.abwy(), StringComparison.OrdinalIgnoreCase);

    [ObservableProperty]
    private bool hasBackground;

    [ObservableProperty]
    private string backgroundColorHex = q.ahb.unu();

    [ObservableProperty]
    private double backgroundOpacity = 0.6;

    [ObservableProperty]
    private double cornerRadius = 12;

    [ObservableProperty]
    private double padding = 20;

    /// <summary>
    /// Zero is the default; ScaleToResolution rescales these only when positive.
    /// </summary>
    [ObservableProperty]
    private double backgroundWidth = 0;

    [ObservableProperty]
    private double backgroundHeight = 0;

    /// <summary>
    /// GetDisplayText reads these runs only when no broken components exist, UseRichText is true
    /// and the list is not empty.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<TextRun> textRuns = new();

    [ObservableProperty]
    private bool useRichText = true;

    /// <summary>
    /// Top level of the component tree; a non-empty list makes IsBroken true and takes precedence
    /// over runs in GetDisplayText.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<TextComponent> brokenComponents = new();

    [ObservableProperty]
    private Guid? selectedComponentId;

    [ObservableProperty]
    private GraphicShapeType shapeType = GraphicShapeType.RoundedRectangle;

    [ObservableProperty]
    private double shapeWidth = 320;

    [ObservableProperty]
    private double shapeHeight = 200;

    [ObservableProperty]
    private string fillColorHex = q.ahb.unv();

    [ObservableProperty]
    private string strokeColorHex = q.ahb.unt();

    [ObservableProperty]
    private double strokeThickness;

    [ObservableProperty]
    private double shapeCornerRadius;

    public bool IsBroken => BrokenComponents != null && BrokenComponents.Count > 0;

    /// <summary>
    /// Runs after the generated AnimationType setter stores a changed value. The substring checks
    /// mirror the first three rules of EffectiveTypingMode but leave TypingMode untouched when none
    /// match. The three closing notifications are needed because the computed members that depend
    /// on AnimationType raise nothing on their own.
    /// </summary>
    partial void OnAnimationTypeChanged(string value)
    {
        if (value.Contains(q.ahb.abws(), StringComparison.OrdinalIgnoreCase))
        {
            TypingMode = q.ahb.vbq();
        }
        else if (value.Contains(q.ahb.abwt(), StringComparison.OrdinalIgnoreCase))
        {
            TypingMode = q.ahb.vbn();
        }
        else if (value.Contains(q.ahb.abwu(), StringComparison.OrdinalIgnoreCase))
        {
            TypingMode = q.ahb.vbm();
        }

        if (!value.Equals(q.ahb.vex(), StringComparison.OrdinalIgnoreCase))
        {
            AnimationFadeInOut = true;
        }

        OnPropertyChanged(q.ahb.abxa());
        OnPropertyChanged(q.ahb.abxb());
        OnPropertyChanged(q.ahb.abxc());
    }

    /// <summary>
    /// Unlike the entry hook, this sets AnimationFadeOut both ways: true for a non-blank exit name
    /// other than q.ahb.vex(), false otherwise, including for whitespace.
    /// </summary>
    partial void OnAnimationExitTypeChanged(string value)
    {
        bool hasExit = !string.IsNullOrWhiteSpace(value) && !value.Equals(q.ahb.vex(), StringComparison.OrdinalIgnoreCase);
        AnimationFadeOut = hasExit;
        OnPropertyChanged(q.ahb.abxa());
        OnPropertyChanged(q.ahb.abxd());
    }

    partial void OnAnimationEasingChanged(string value)
    {
        // Easing has no other side effect here; the change is only relayed under a second property
        // name.
        OnPropertyChanged(q.ahb.thp());
    }

    /// <summary>Finds a component by id anywhere in the hierarchy.</summary>
    public TextComponent? FindComponent(Guid? id)
    {
        // A null id or a missing tree yields null without searching.
        if (id is null || BrokenComponents is null)
        {
            return null;
        }

        return FindComponentInner(BrokenComponents, id.Value);
    }

    /// <summary>
    /// Depth-first, pre-order search in list order rather than OrderIndex: each item is tested
    /// before its descendants and the first hit ends the search, so with duplicate ids the one met
    /// first wins.
    /// </summary>
    private static TextComponent? FindComponentInner(IEnumerable<TextComponent> items, Guid id)
    {
        foreach (TextComponent item in items)
        {
            if (item.Id == id)
            {
                return item;
            }

            if (item.Children is { Count: > 0 })
            {
                TextComponent? match = FindComponentInner(item.Children, id);
                if (match is not null)
                {
                    return match;
                }
            }
        }

        return null;
    }

    /// <summary>Finds the direct parent component of the component with the given id, or null if top-level or not found.</summary>
    public TextComponent? FindParentComponent(Guid childId)
    {
        if (BrokenComponents is null)
        {
            return null;
        }

        // The top level is searched with a null parent, so a top-level match returns null, the
        // same result as an id that is not found.
        return FindParentComponentInner(BrokenComponents, childId, null);
    }

    /// <summary>
    /// Carries the owner of the list being scanned; when a child list yields null the loop moves on
    /// to the next sibling, so a match nested deeper elsewhere is still found.
    /// </summary>
    private static TextComponent? FindParentComponentInner(IEnumerable<TextComponent> list, Guid childId, TextComponent? currentParent)
    {
        foreach (TextComponent item in list)
        {
            if (item.Id == childId)
            {
                return currentParent;
            }

            if (item.Children is { Count: > 0 })
            {
                TextComponent? result = FindParentComponentInner(item.Children, childId, item);
                if (result is not null)
                {
                    return result;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns a new list, empty when there is no tree, holding only childless components.
    /// </summary>
    public IReadOnlyList<TextComponent> GetLeafComponents()
    {
        List<TextComponent> result = new();
        if (BrokenComponents is null)
        {
            return result;
        }

        CollectLeavesInner(BrokenComponents, result);
        return result;
    }

    /// <summary>
    /// Each level is sorted by OrderIndex before descending: for top-level D (index 0) and A (index
    /// 1) whose children are B (index 2) and C (index 1), the result is D, C, B. Components that
    /// have children never appear themselves.
    /// </summary>
    private static void CollectLeavesInner(IEnumerable<TextComponent> items, List<TextComponent> result)
    {
        foreach (TextComponent item in items.OrderBy(c => c.OrderIndex))
        {
            if (item.HasChildren)
            {
                CollectLeavesInner(item.Children, result);
            }
            else
            {
                result.Add(item);
            }
        }
    }

    public void NotifyBrokenComponentsChanged()
    {
        // IsBroken and the other dependent values are computed and this class does not watch edits
        // inside the tree, so call this after changing it to make bindings re-read five dependent
        // names.
        OnPropertyChanged(q.ahb.tib());
        OnPropertyChanged(q.ahb.abwz());
        OnPropertyChanged(q.ahb.tic());
        OnPropertyChanged(q.ahb.thz());
        OnPropertyChanged(q.ahb.tgv());
    }

    public string GetDisplayText()
    {
        // Picks one source in priority order: broken components, then rich runs, then plain
        // TextContent.
        if (IsBroken)
        {
            // Joins only the top-level components, sorted by OrderIndex, each followed by its
            // TrailingSeparator: "Hello" with separator " " then "World" with "" gives "Hello
            // World".
            return string.Concat(BrokenComponents
                .OrderBy(c => c.OrderIndex)
                .Select(c => c.GetDisplayText() + c.TrailingSeparator));
        }

        if (UseRichText && TextRuns.Count > 0)
        {
            return string.Concat(TextRuns.Select(r => r.Text));
        }

        // Reached also when UseRichText is on but no runs exist; a null TextContent yields an
        // empty string.
        return TextContent ?? string.Empty;
    }

    public void EnsureTextRuns()
    {
        // Seeds a single run from the flat style fields, only for Text clips whose run list is
        // null or empty, so calls after the first add nothing.
        if (Kind == GraphicKind.Text && (TextRuns == null || TextRuns.Count == 0))
        {
            TextRuns ??= new ObservableCollection<TextRun>();
            // An empty TextContent is replaced by the q.ahb.vze() text; blank font or colour and a
            // non-positive size fall back to fixed defaults below.
            string content = !string.IsNullOrEmpty(TextContent) ? TextContent : q.ahb.vze();
            TextRuns.Add(new TextRun
            {
                Text = content,
                FontFamily = string.IsNullOrWhiteSpace(FontFamily) ? q.ahb.uoi() : FontFamily,
                FontSize = FontSize > 0 ? FontSize : 64,
                FontColorHex = string.IsNullOrWhiteSpace(FontColorHex) ? q.ahb.unt() : FontColorHex,
                IsBold = IsBold,
                IsItalic = IsItalic,
                IsUnderline = false
            });
            // Switched on after seeding so GetDisplayText reads the new run instead of
            // TextContent.
            UseRichText = true;
        }
    }

    public void NotifyTextRunsChanged()
    {
        // Runs are edited in place, which raises nothing on this object; ScaleToResolution and
        // other callers invoke this afterwards to refresh two dependent names.
        OnPropertyChanged(q.ahb.thz());
        OnPropertyChanged(q.ahb.tgv());
    }

    /// <summary>
    /// Scale all pixel-based values proportionally for a resolution change.
    /// </summary>
    public void ScaleToResolution(double fx, double fy)
    {
        // A zero or negative factor would collapse or flip sizes, so such calls change nothing.
        if (fx <= 0 || fy <= 0)
        {
            return;
        }

        // Sizes not tied to one axis use the geometric mean of the factors: 1920x1080 to 3840x2160
        // gives fx = fy = 2 and s = 2, so FontSize 54 becomes 108, while fx = 2 with fy = 0.5
        // gives s = 1 and leaves fonts unchanged.
        double s = Math.Sqrt(fx * fy);
        FontSize *= s;
        OutlineThickness *= s;
        TextOutlineThickness *= s;
        Tracking *= s;
        LineSpacing *= s;
        CornerRadius *= s;
        Padding *= s;
        StrokeThickness *= s;
        ShapeCornerRadius *= s;
        // Extents scale per axis: with fx = 2 and fy = 0.5 a 320 by 200 shape becomes 640 by 100.
        ShapeWidth *= fx;
        ShapeHeight *= fy;
        // Only positive background sizes are scaled; zero or negative values are kept as they are.
        if (BackgroundWidth > 0)
        {
            BackgroundWidth *= fx;
        }

        if (BackgroundHeight > 0)
        {
            BackgroundHeight *= fy;
        }

        foreach (TextRun run in TextRuns)
        {
            run.FontSize *= s;
        }

        ScaleComponentTree(BrokenComponents, fx, fy, s);
        NotifyTextRunsChanged();
    }

    /// <summary>
    /// Positions and run offsets scale per axis and font sizes by the shared factor s, recursing
    /// into children; a null list at any level is skipped.
    /// </summary>
    private static void ScaleComponentTree(
        IEnumerable<TextComponent>? components, double fx, double fy, double s)
    {
        if (components is null)
        {
            return;
        }

        foreach (TextComponent component in components)
        {
            component.PositionX *= fx;
            component.PositionY *= fy;
            foreach (TextRun run in component.Runs)
            {
                run.FontSize *= s;
                run.OffsetX *= fx;
                run.OffsetY *= fy;
            }

            ScaleComponentTree(component.Children, fx, fy, s);
        }
    }

    /// <summary>
    /// Maps a raw progress value to the effective progress.
    /// </summary>
    public double MapProgress(double rawProgress)
    {
        // Clamps into the 0 to 1 range, so 1.3 maps to 1 and -0.2 to 0; the animation percent
        // fields are not applied here.
        return Math.Clamp(rawProgress, 0.0, 1.0);
    }

    public GraphicClipData Clone()
    {
        // Initializer order matters: assigning AnimationType and AnimationExitType fires the
        // change hooks on the new clip, which may rewrite TypingMode and the fade flags, so those
        // are assigned later to restore the source's values.
        GraphicClipData clone = new()
        {
            Kind = Kind,
            TextContent = TextContent,
            FontFamily = FontFamily,
            FontSize = FontSize,
            FontColorHex = FontColorHex,
            IsBold = IsBold,
            IsItalic = IsItalic,
            TextAlignment = TextAlignment,
            HasOutline = HasOutline,
            OutlineColorHex = OutlineColorHex,
            OutlineThickness = OutlineThickness,
            ShadowOpacity = ShadowOpacity,
            HasTextOutline = HasTextOutline,
            TextOutlineColorHex = TextOutlineColorHex,
            TextOutlineThickness = TextOutlineThickness,
            Tracking = Tracking,
            LineSpacing = LineSpacing,
            AnimationType = AnimationType,
            AnimationExitType = AnimationExitType,
            AnimationEndPercent = AnimationEndPercent,
            AnimationExitStartPercent = AnimationExitStartPercent,
            AnimationEasing = AnimationEasing,
            TypingMode = TypingMode,
            AnimationFadeInOut = AnimationFadeInOut,
            AnimationFadeOut = AnimationFadeOut,
            HasBackground = HasBackground,
            BackgroundColorHex = BackgroundColorHex,
            BackgroundOpacity = BackgroundOpacity,
            CornerRadius = CornerRadius,
            Padding = Padding,
            BackgroundWidth = BackgroundWidth,
            BackgroundHeight = BackgroundHeight,
            UseRichText = UseRichText,
            SelectedComponentId = SelectedComponentId,
            ShapeType = ShapeType,
            ShapeWidth = ShapeWidth,
            ShapeHeight = ShapeHeight,
            FillColorHex = FillColorHex,
            StrokeColorHex = StrokeColorHex,
            StrokeThickness = StrokeThickness,
            ShapeCornerRadius = ShapeCornerRadius
        };

        // The new clip starts with empty collections from its field initializers, so each item's
        // own Clone is appended rather than the collections being replaced.
        foreach (TextRun run in TextRuns)
        {
            clone.TextRuns.Add(run.Clone());
        }

        foreach (TextComponent component in BrokenComponents)
        {
            clone.BrokenComponents.Add(component.Clone());
        }

        return clone;
    }
}
