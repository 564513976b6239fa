// Readable string table WelvoVan.Resources.L10nManager.Loc: the text-animation names that
// TextAnimationThumbnailControl matches its AnimationName against, and the sample text it draws.
namespace WelvoVan.Resources;

/// <summary>
/// Loc is nested here, so callers write L10nManager.Loc.Name; it is a different type from
/// WelvoVan.Loc, which sits in another namespace.
/// </summary>
public static class L10nManager
{
    public static class Loc
    {
        /// <summary>
        /// NoneLiteral holds the same text as CreativeLookCatalog.None and
        /// LocalizedStrings.MediaFilterNone, so they compare equal across the tables.
        /// </summary>
        public const string NoneLiteral = "None";
        /// <summary>
        /// MotionTextKeyword holds the same "Text" that i18n.Text_1() returns.
        /// </summary>
        public const string MotionTextKeyword = "Text";
        public const string TypingCursorUnderscore = "_";
        /// <summary>
        /// The character pool, in this order: 26 capital letters, 10 digits and four symbols, 40
        /// characters in all.
        /// </summary>
        public const string CipherScrambleAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789#$%&";

        public const string TextFxFamily = "TextFx";
        public const string TextFxDeal = "Deal";
        public const string TextFxWipe = "Wipe";

        /// <summary>
        /// Matching is on exact text, so capitals and spaces count; a new name has to be spelt
        /// exactly as the animation names it is matched against.
        /// </summary>
        public const string PremierePreview_Typewriter = "Typewriter";
        public const string PremierePreview_Scrambler = "Scrambler";
        public const string PremierePreview_CharTrack = "Character Track";
        public const string PremierePreview_Stretch = "Stretch";
        public const string PremierePreview_FadeScale = "Fade Scale";
        public const string PremierePreview_CharFade = "Character Fade";
        public const string PremierePreview_Tracking = "Tracking";
        public const string PremierePreview_SlideFromLeft = "Slide from Left";
        public const string PremierePreview_SlideFromRight = "Slide from Right";
        public const string PremierePreview_SlideFromBottom = "Slide from Bottom";
        public const string PremierePreview_SlideFromTop = "Slide from Top";
        public const string PremierePreview_ScaleSlideLeft = "Scale Slide Left";
        public const string PremierePreview_ScaleSlideRight = "Scale Slide Right";
        public const string PremierePreview_Push = "Push";
        public const string PremierePreview_PushDirectionToken = "Right";
        /// <summary>
        /// "Right" also appears inside "Slide from Right" and "Scale Slide Right", so a substring
        /// search for this token matches those names as well.
        /// </summary>
        public const string PremierePreview_Drop = "Drop";
        public const string PremierePreview_PopScale = "Pop Scale";
        public const string PremierePreview_ScaleUp = "Scale Up";
        /// <summary>
        /// The percentages are written only in the values, "Scale X 200%" and "Scale Y 50%"; the
        /// member names do not spell them out.
        /// </summary>
        public const string PremierePreview_ScaleX20 = "Scale X 200%";
        public const string PremierePreview_RotateZoom = "Rotate Zoom";
        public const string PremierePreview_Spin = "Spin";
        public const string PremierePreview_Jitter = "Jitter";
        public const string PremierePreview_ScaleY05 = "Scale Y 50%";
        public const string PremierePreview_CornerGlow = "Corner Glow";
        /// <summary>
        /// FadeIn/FadeInAlt and Zoom/ZoomAlt are pairs of spellings in which the shorter is a
        /// prefix of the longer, so a StartsWith check for "Fade" or "Zoom" also accepts "Fade In"
        /// or "Zoom In".
        /// </summary>
        public const string PremierePreview_FadeIn = "Fade In";
        public const string PremierePreview_FadeInAlt = "Fade";
        public const string PremierePreview_PopIn = "Pop In";
        public const string PremierePreview_Blink = "Blink";
        public const string PremierePreview_Zoom = "Zoom In";
        public const string PremierePreview_ZoomAlt = "Zoom";
        public const string PremierePreview_Shake = "Shake";
        public const string PremierePreview_SlideUp = "Slide Up";
        public const string PremierePreview_SlideDown = "Slide Down";
    }
}
