/*
 * Defines the transition kinds as plain string constants and classifies them: the group lists
 * collect related kinds, the Is* predicates sort a kind into wipe, soft, zoom-out or dip
 * categories, and ToXFadeName turns a kind into the transition name given to FFmpeg's xfade
 * filter. Several constants are aliases whose values equal another kind, so every switch and
 * comparison matches them exactly as it matches the kind they point to. All matching is ordinal
 * and case-sensitive, so a stored kind must have the exact spelling and spacing of its constant.
 */
namespace WelvoVan.Models
{
    /// <summary>
    /// The full set of editor-facing transition kinds, stored as plain strings.
    /// Wipes, slides and pushes are directional - each direction has its own kind.
    /// The FFmpeg xfade mapping is in <see cref="ToXFadeName"/>.
    /// </summary>
    public static class TransitionKind
    {
        /// <summary>
        /// None has no xfade name, since ToXFadeName returns null for it as for an empty string,
        /// and it appears in no group and not in All.
        /// </summary>
        public const string None = "None";
        public const string Fade = "Fade";
        public const string ZoomIn = "Zoom In";
        public const string ZoomOut = "Zoom Out";

        public const string WipeLeft = "Wipe Left";
        public const string WipeRight = "Wipe Right";
        public const string WipeUp = "Wipe Up";
        public const string WipeDown = "Wipe Down";

        /// <summary>
        /// The soft wipes share their xfade names with the hard wipes, so Wipe Left (Soft 30%)
        /// still yields wipeleft; only IsSoftTransition tells them apart.
        /// </summary>
        public const string WipeLeftSoft = "Wipe Left (Soft 30%)";
        public const string WipeRightSoft = "Wipe Right (Soft 30%)";
        public const string WipeUpSoft = "Wipe Up (Soft 30%)";
        public const string WipeDownSoft = "Wipe Down (Soft 30%)";

        public const string SlideLeft = "Slide Left";
        public const string SlideRight = "Slide Right";
        public const string SlideUp = "Slide Up";
        public const string SlideDown = "Slide Down";

        /// <summary>
        /// In ToXFadeName each push maps to the opposite slide name: Push Left becomes slideright
        /// and Push Up becomes slidedown.
        /// </summary>
        public const string PushLeft = "Push Left";
        public const string PushRight = "Push Right";
        public const string PushUp = "Push Up";
        public const string PushDown = "Push Down";

        /// <summary>
        /// Circle In and Circle Out both map to circlecrop, while Radial maps to radial.
        /// </summary>
        public const string CircleIn = "Circle In";
        public const string CircleOut = "Circle Out";
        public const string Radial = "Radial";

        // Diagonal wipes (hard-edged)
        public const string DiagTopLeft = "Diagonal Top Left";
        public const string DiagTopRight = "Diagonal Top Right";
        public const string DiagBottomLeft = "Diagonal Bottom Left";
        public const string DiagBottomRight = "Diagonal Bottom Right";

        // Soft diagonals
        public const string DiagTopLeftSoft = "Diagonal Top Left (Soft)";
        public const string DiagTopRightSoft = "Diagonal Top Right (Soft)";
        public const string DiagBottomLeftSoft = "Diagonal Bottom Left (Soft)";
        public const string DiagBottomRightSoft = "Diagonal Bottom Right (Soft)";

        // Further kinds, not part of the groups below.
        public const string FadeToBlack = "Fade to Black";
        public const string FadeToWhite = "Fade to White";

        // Names the preview and the timeline compare against; the Diagonal* and Fade* names are the
        // kinds above.
        public const string Crossfade = "Crossfade";
        /// <summary>
        /// Crossfade, Cross Dissolve, Cut, Fade from Black, Bezier, Rotate and Ease In Ease Out
        /// have no arm in ToXFadeName, so each falls back to fade; Fade from Black, for example,
        /// yields fade rather than fadeblack.
        /// </summary>
        public const string CrossDissolve = "Cross Dissolve";
        public const string Cut = "Cut";
        public const string MixPrefix = "Mix";
        public const string DissolvePrefix = "Dissolve";
        public const string FadeFromBlack = "Fade from Black";
        /// <summary>
        /// Aliases reuse existing values, so adding one as a separate arm in a switch below would
        /// be rejected by the compiler because that value is already handled.
        /// </summary>
        public const string FadeBlack = FadeToBlack;
        public const string FadeWhite = FadeToWhite;
        public const string Bezier = "Bezier";
        public const string Rotate = "Rotate";
        public const string EaseInEaseOut = "Ease In Ease Out";
        // The shape branches read the Shape group's kinds: Circle Out grows from the centre, Circle In closes from the corners.
        public const string ClockWipe = Radial;
        public const string IrisOpen = CircleOut;
        public const string IrisClose = CircleIn;
        /// <summary>
        /// Slide Iris Open and Slide Iris Close are matched by no predicate here, and ToXFadeName
        /// maps them to fade.
        /// </summary>
        public const string SlideIrisOpen = "Slide Iris Open";
        public const string SlideIrisClose = "Slide Iris Close";
        public const string DiagonalTopLeft = DiagTopLeft;
        public const string DiagonalTopRight = DiagTopRight;
        public const string DiagonalBottomLeft = DiagBottomLeft;
        public const string DiagonalBottomRight = DiagBottomRight;

        /// <summary>
        /// IsWipeKind recognises these directional names through identical string literals, and
        /// ToXFadeName maps each to an xfade wipe, for example Wipe Diagonal TL-BR to diagbr.
        /// </summary>
        public const string WipeLeftToRight = "Wipe Left to Right";
        public const string WipeRightToLeft = "Wipe Right to Left";
        public const string WipeTopToBottom = "Wipe Top to Bottom";
        public const string WipeBottomToTop = "Wipe Bottom to Top";
        public const string WipeDiagTLBR = "Wipe Diagonal TL-BR";
        public const string WipeDiagTRBL = "Wipe Diagonal TR-BL";

        /// <summary>
        /// Circle Open and Circle Close count as wipe kinds and map to circlecrop, but they are in
        /// no group and not in All.
        /// </summary>
        public const string CircleOpen = "Circle Open";
        public const string CircleClose = "Circle Close";

        /// <summary>
        /// Holds the four hard wipes and then the four soft ones, both in the direction order Left,
        /// Right, Up, Down.
        /// </summary>
        public static IReadOnlyList<string> WipeGroup { get; } = new[]
        {
            WipeLeft, WipeRight, WipeUp, WipeDown,
            WipeLeftSoft, WipeRightSoft, WipeUpSoft, WipeDownSoft
        };

        public static IReadOnlyList<string> SlideGroup { get; } = new[]
        {
            SlideLeft, SlideRight, SlideUp, SlideDown
        };

        public static IReadOnlyList<string> PushGroup { get; } = new[]
        {
            PushLeft, PushRight, PushUp, PushDown
        };

        public static IReadOnlyList<string> ShapeGroup { get; } = new[]
        {
            CircleIn, CircleOut, Radial
        };

        public static IReadOnlyList<string> BasicGroup { get; } = new[]
        {
            Fade, ZoomIn, ZoomOut
        };

        /// <summary>
        /// Holds the four hard diagonals and then the four soft ones, both in the order Top Left,
        /// Top Right, Bottom Left, Bottom Right.
        /// </summary>
        public static IReadOnlyList<string> DiagonalGroup { get; } = new[]
        {
            DiagTopLeft, DiagTopRight, DiagBottomLeft, DiagBottomRight,
            DiagTopLeftSoft, DiagTopRightSoft, DiagBottomLeftSoft, DiagBottomRightSoft
        };

        /// <summary>
        /// Joins the six groups in the order Basic, Wipe, Slide, Push, Shape, Diagonal, for 30
        /// kinds in total; a kind added to a group must also be added here, because neither list is
        /// derived from the other.
        /// </summary>
        public static IReadOnlyList<string> All { get; } = new[]
        {
            Fade, ZoomIn, ZoomOut,
            WipeLeft, WipeRight, WipeUp, WipeDown,
            WipeLeftSoft, WipeRightSoft, WipeUpSoft, WipeDownSoft,
            SlideLeft, SlideRight, SlideUp, SlideDown,
            PushLeft, PushRight, PushUp, PushDown,
            CircleIn, CircleOut, Radial,
            DiagTopLeft, DiagTopRight, DiagBottomLeft, DiagBottomRight,
            DiagTopLeftSoft, DiagTopRightSoft, DiagBottomLeftSoft, DiagBottomRightSoft
        };

        /// <summary>
        /// Besides plain wipes, this counts slides, pushes, circles, Radial and diagonals as wipe
        /// kinds; Fade, the zooms, the dips and any unknown string return false.
        /// </summary>
        public static bool IsWipeKind(string kind) => kind switch
        {
            WipeLeft or WipeRight or WipeUp or WipeDown or
            WipeLeftSoft or WipeRightSoft or WipeUpSoft or WipeDownSoft or
            SlideLeft or SlideRight or SlideUp or SlideDown or
            PushLeft or PushRight or PushUp or PushDown or
            CircleIn or CircleOut or Radial or CircleOpen or CircleClose or
            "Wipe Left to Right" or "Wipe Right to Left" or "Wipe Top to Bottom" or "Wipe Bottom to Top" or
            "Wipe Diagonal TL-BR" or "Wipe Diagonal TR-BL" or
            DiagTopLeft or DiagTopRight or DiagBottomLeft or DiagBottomRight or
            DiagTopLeftSoft or DiagTopRightSoft or DiagBottomLeftSoft or DiagBottomRightSoft
                => true,
            _ => false
        };

        /// <summary>
        /// Covers the four soft straight wipes plus the four soft diagonals, eight kinds in all,
        /// whereas IsSoftDiagonal covers only the diagonals.
        /// </summary>
        public static bool IsSoftTransition(string kind) => kind switch
        {
            WipeLeftSoft or WipeRightSoft or WipeUpSoft or WipeDownSoft or
            DiagTopLeftSoft or DiagTopRightSoft or DiagBottomLeftSoft or DiagBottomRightSoft
                => true,
            _ => false
        };

        /// <summary>
        /// ToXFadeName gives Zoom In and Zoom Out the same name, zoomin, so only this check can
        /// tell a zoom-out apart from a zoom-in.
        /// </summary>
        public static bool IsZoomOut(string kind) => kind == ZoomOut;

        /// <summary>
        /// True for Fade to White and Fade to Black, and so also for their aliases FadeWhite and
        /// FadeBlack; Fade from Black returns false.
        /// </summary>
        public static bool IsDipToColour(string kind) =>
            IsDipToWhite(kind) || kind == FadeToBlack;

        public static bool IsDipToWhite(string kind) => kind == FadeToWhite;

        /// <summary>
        /// True for the four soft diagonal kinds.
        /// </summary>
        public static bool IsSoftDiagonal(string kind) =>
            kind == DiagTopLeftSoft ||
            kind == DiagTopRightSoft ||
            kind == DiagBottomLeftSoft ||
            kind == DiagBottomRightSoft;

        /// <summary>
        /// Map an editor-facing kind to an FFmpeg xfade transition name. Returns
        /// null for None or an empty kind; unknown kinds fall back to a plain fade.
        /// </summary>
        public static string? ToXFadeName(string kind) => kind switch
        {
            null or ""                 => null,
            None                       => null,
            Fade                       => "fade",
            FadeToBlack                => "fadeblack",
            FadeToWhite                => "fadewhite",
            ZoomIn                     => "zoomin",
            ZoomOut                    => "zoomin",
            WipeLeft                   => "wipeleft",
            WipeRight                  => "wiperight",
            WipeUp                     => "wipeup",
            WipeDown                   => "wipedown",
            WipeLeftSoft               => "wipeleft",
            WipeRightSoft              => "wiperight",
            WipeUpSoft                 => "wipeup",
            WipeDownSoft               => "wipedown",
            SlideLeft                  => "slideleft",
            SlideRight                 => "slideright",
            SlideUp                    => "slideup",
            SlideDown                  => "slidedown",
            PushLeft                   => "slideright",
            PushRight                  => "slideleft",
            PushUp                     => "slidedown",
            PushDown                   => "slideup",
            WipeLeftToRight            => "wiperight",
            WipeRightToLeft            => "wipeleft",
            WipeTopToBottom            => "wipedown",
            WipeBottomToTop            => "wipeup",
            WipeDiagTLBR               => "diagbr",
            WipeDiagTRBL               => "diagbl",
            DiagTopLeft                => "diagtl",
            DiagTopRight               => "diagtr",
            DiagBottomLeft             => "diagbl",
            DiagBottomRight            => "diagbr",
            DiagTopLeftSoft            => "diagtl",
            DiagTopRightSoft           => "diagtr",
            DiagBottomLeftSoft         => "diagbl",
            DiagBottomRightSoft        => "diagbr",
            CircleIn                   => "circlecrop",
            CircleOut                  => "circlecrop",
            CircleOpen                 => "circlecrop",
            CircleClose                => "circlecrop",
            Radial                     => "radial",
            _                          => "fade"
        };

        /// <summary>
        /// The seven easing names; the key's Easing property defaults to Ease In-Out, the second
        /// entry, and a stored name must match an entry's exact spelling and case to compare equal.
        /// </summary>
        public static readonly string[] Easings =
        {
            "Linear", "Ease In-Out", "Hold", "Ease In", "Ease Out", "Bounce", "Elastic"
        };
    }
}
