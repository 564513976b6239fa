// Readable string table EditorStrings: the editor texts that its callers use.
namespace WelvoVan;

/// <summary>
/// Many values are the member name spelt out as words rather than finished wording, e.g.
/// CategoryBasic holds "Category basic" and UndoLabelEdit holds "Undo label edit".
/// </summary>
public static class EditorStrings
{
    /// <summary>
    /// The twelve hidden names are listed in text order, 1, 10, 11, 12, 2 … 9, not numeric order;
    /// each value carries its own number, so no two are equal.
    /// </summary>
    public const string AddEffectHiddenName1 = "Add effect hidden name 1";
    public const string AddEffectHiddenName10 = "Add effect hidden name 10";
    public const string AddEffectHiddenName11 = "Add effect hidden name 11";
    public const string AddEffectHiddenName12 = "Add effect hidden name 12";
    public const string AddEffectHiddenName2 = "Add effect hidden name 2";
    public const string AddEffectHiddenName3 = "Add effect hidden name 3";
    public const string AddEffectHiddenName4 = "Add effect hidden name 4";
    public const string AddEffectHiddenName5 = "Add effect hidden name 5";
    public const string AddEffectHiddenName6 = "Add effect hidden name 6";
    public const string AddEffectHiddenName7 = "Add effect hidden name 7";
    public const string AddEffectHiddenName8 = "Add effect hidden name 8";
    public const string AddEffectHiddenName9 = "Add effect hidden name 9";
    /// <summary>
    /// CategoryAi and EffectCategoryAi both hold "AI", so any code that compares the two category
    /// sets by value treats them as the same category.
    /// </summary>
    public const string CategoryAi = "AI";
    public const string CategoryBasic = "Category basic";
    public const string CategoryCreative = "Category creative";
    public const string CategoryOther = "Category other";
    public const string ClipEffectAudioCompressorName = "Clip effect audio compressor name";
    public const string ClipEffectAudioDelayName = "Clip effect audio delay name";
    public const string ClipEffectAudioEqualizerName = "Clip effect audio equalizer name";
    public const string ClipEffectAudioFadeInOutName = "Clip effect audio fade in out name";
    /// <summary>
    /// Only Chroma Key and Crop carry finished wording among the clip effect names; the others
    /// spell out their member names.
    /// </summary>
    public const string ClipEffectChromaKeyName = "Chroma Key";
    public const string ClipEffectCropName = "Crop";
    public const string ClipEffectDirectionalBlurName = "Clip effect directional blur name";
    public const string ClipEffectLinearFadeName = "Clip effect linear fade name";
    public const string ClipEffectRadialFadeName = "Clip effect radial fade name";
    public const string ClipEffectZoomBlurName = "Clip effect zoom blur name";
    /// <summary>
    /// DialogAddEffectCount is just the plural noun "effects", with no number or placeholder in it,
    /// so any count has to be joined to it separately.
    /// </summary>
    public const string DialogAddEffectCount = "effects";
    public const string DialogAddEffectCountPrefix = "";
    public const string DialogButtonNo = "Dialog button no";
    public const string DialogButtonOk = "OK";
    public const string DialogButtonYes = "Dialog button yes";
    /// <summary>
    /// A single "!" character, not an image or resource name.
    /// </summary>
    public const string DialogIconExclamation = "!";
    /// <summary>
    /// These two titles differ only in case, so they are not equal under ordinal comparison; use
    /// the one whose casing the caller needs.
    /// </summary>
    public const string DialogTitleWarning = "Warning";
    public const string DialogTitleWarningLower = "warning";
    public const string EffectCategoryAi = "AI";
    public const string EffectCategoryAudio = "Audio";
    public const string EffectCategoryAudioBasic = "Effect category audio basic";
    public const string EffectCategoryBasic = "Effect category basic";
    public const string EffectCategoryCreative = "Effect category creative";
    public const string EffectCategorySpeed = "Effect category speed";
    public const string EffectCategoryTransform = "Transform";
    public const string EffectCategoryVisual = "Effect category visual";
    public const string EffectNamePos = "Position";
    public const string EffectNameRotation = "Effect name rotation";
    public const string EffectNameScale = "Effect name scale";
    public const string EffectNameSpeed = "Effect name speed";
    /// <summary>
    /// EffectNamePos ("Position") and EffectNameZIndex ("Z Index") carry finished wording, while
    /// the rotation, scale and speed names spell out their member names.
    /// </summary>
    public const string EffectNameZIndex = "Z Index";
    /// <summary>
    /// The undo labels also spell out their member names, e.g. UndoLabelJoinText is "Undo label
    /// join text".
    /// </summary>
    public const string UndoLabelBreakText = "Undo label break text";
    public const string UndoLabelEdit = "Undo label edit";
    public const string UndoLabelJoinText = "Undo label join text";
    public const string UndoLabelResetTextLayout = "Undo label reset text layout";
}
