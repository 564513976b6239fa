/*
 * Holds the strings that the timeline's transition menu compares and shows. Most transition names
 * come from TransitionKind, and the easing values come from TimelineFlatAssetKind and
 * TimelineEditConstants, so the menu uses the same text those types store.
 */
using WelvoVan.Models;

namespace WelvoVan.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// Names the timeline's transition menu uses: menu modes, crossfade edge tags, transition
        /// and easing names, menu headers and undo descriptions.
        /// </summary>
        public static class L
        {
            // Menu modes; TimelineView compares the same mode against these zh names.
            public const string ModeCrossfade = nameof(WelvoVan.UI.Strings.zh.OverlapInTransition);
            /// <summary>
            /// As with ModeCrossfade, nameof yields the member's name as text, here
            /// "OverlapInEasingOut", not any value held by that member.
            /// </summary>
            public const string ModeFadeOut = nameof(WelvoVan.UI.Strings.zh.OverlapInEasingOut);
            public const string ModeFadeIn = "OverlapInStep";

            // Crossfade edges; the aliases are the Tag values of the edge handles in TimelineView.xaml.
            public const string EdgeHead = "Head";
            public const string EdgeTail = "Tail";
            public const string EdgeHeadAlias = "StartEdge";
            public const string EdgeTailAlias = "EndEdge";

            public const string TransitionNone = TransitionKind.None;
            public const string TransitionFade = TransitionKind.Fade;
            /// <summary>
            /// These two hold the ZoomIn and ZoomOut kinds, whatever their names say.
            /// </summary>
            public const string TransitionFadeAlternate1 = TransitionKind.ZoomIn;
            public const string TransitionFadeAlternate2 = TransitionKind.ZoomOut;
            public const string TransitionExtraFirst = TransitionKind.FadeToBlack;
            public const string TransitionExtraSecond = TransitionKind.FadeToWhite;
            /// <summary>
            /// The group names are plain literals, not TransitionKind members.
            /// </summary>
            public const string TransitionGroupWipe = "Wipe";
            public const string TransitionGroupSlide = "Slide";
            public const string TransitionGroupPush = "Push";
            public const string TransitionGroupExtra = "Dip";
            public const string TransitionGroupDiagonal = "Diagonal";
            public const string TransitionGroupShape = "Shape";

            /// <summary>
            /// Easing "none" reuses the flat asset kind's None value, so both compare equal.
            /// </summary>
            public const string EasingNone = TimelineClip.TimelineFlatAssetKind.None;
            public const string EasingDefault = WelvoVan.ViewModels.TimelineEditConstants.DefaultTransitionEasing;
            public const string EasingMenuHeader = "Easing";

            public const string OpacityDrag = "Opacity";
            /// <summary>
            /// Names of the edge being changed, shown in menus and undo descriptions.
            /// </summary>
            public const string TransitionEdgeFadeIn = "Fade In";
            public const string TransitionEdgeFadeOut = "Fade Out";
            public const string TransitionEdgeCrossfadeHead = "Crossfade Head";
            public const string TransitionEdgeCrossfadeTail = "Crossfade Tail";
            /// <summary>
            /// These pieces are joined into an undo description; with a count of 3, the count
            /// prefix and suffix give " (3 clips)".
            /// </summary>
            public const string TransitionUndoPrefix = "Transition ";
            public const string TransitionUndoSeparator = ": ";
            public const string TransitionUndoCountPrefix = " (";
            public const string TransitionUndoCountSuffix = " clips)";
        }
    }
}
