// Readable string table Loc: the texts that its callers look up by section and key.
// A key without an entry comes back as it is.
namespace WelvoVan;

/// <summary>
/// Lookups key on the pair of section and key, with ordinal string equality, so one key can carry
/// different texts under two sections; on a miss T returns only the key, without the section.
/// </summary>
public static class Loc
{
    /// <summary>
    /// This constant sits outside the table, so T cannot reach it; its trailing space leaves room
    /// for a marker position to be appended.
    /// </summary>
    public const string RULER_MARKER_DELETE = "Delete marker at ";

    /// <summary>
    /// Filter_Media is a file-dialog filter made of label|patterns pairs, with patterns separated
    /// by ";", so the parts split on "|" have to stay even in number: each label needs its pattern
    /// list.
    /// </summary>
    private static readonly Dictionary<(string Section, string Key), string> Table = new()
    {
        [("Dialogs", "Title_ImportMedia")] = "Import media",
        [("Dialogs", "Title_BrowseMedia")] = "Browse media",
        // Every extension that import accepts (MediaItem.SupportedExtensions).
        [("Dialogs", "Filter_Media")] = "All supported media|*.mp4;*.mov;*.mkv;*.avi;*.webm;*.m4v;*.mxf;*.mts;*.m2ts;*.wmv;*.flv;*.mpg;*.mpeg;*.ts;*.mp3;*.wav;*.aac;*.m4a;*.flac;*.ogg;*.wma;*.opus;*.aiff;*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp|Video files|*.mp4;*.mov;*.mkv;*.avi;*.webm;*.m4v;*.mxf;*.mts;*.m2ts;*.wmv;*.flv;*.mpg;*.mpeg;*.ts|Audio files|*.mp3;*.wav;*.aac;*.m4a;*.flac;*.ogg;*.wma;*.opus;*.aiff|Image files|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp|All files|*.*",
        [("Fonts", "Item_Arial")] = "Arial",
        [("Fonts", "Item_Segoe_UI")] = "Segoe UI",
        [("Fonts", "Item_Calibri")] = "Calibri",
        [("Fonts", "Item_Tahoma")] = "Tahoma",
        [("Fonts", "Item_Georgia")] = "Georgia",
        [("Fonts", "Item_Times_New_Roman")] = "Times New Roman",
        [("Fonts", "Item_Verdana")] = "Verdana",
        [("Fonts", "Item_Trebuchet_MS")] = "Trebuchet MS",
        [("Fonts", "Item_Comic_Sans_MS")] = "Comic Sans MS",
        [("Fonts", "Item_Consolas")] = "Consolas",
        [("Fonts", "Item_Courier_New")] = "Courier New",
        [("Fonts", "Item_Impact")] = "Impact",
        [("Services", "Log_Fonts")] = "Fonts",
        [("Services", "Log_Fonts_LoadFailed")] = "Loading the font list failed.",
        [("Undo/redo", "UndoRedoFailedUndoFormat")] = "Undo of '{0}' failed: {1}",
        [("Undo/redo", "UndoRedoFailedRedoFormat")] = "Redo of '{0}' failed: {1}",
        [("Undo/redo", "UndoRedoLog")] = "UndoRedo",
    };

    /// <summary>
    /// For example, T("Fonts", "Item_Arial") gives "Arial", and T("Fonts", "Item_Unknown") gives
    /// "Item_Unknown".
    /// </summary>
    public static string T(string section, string key) => Table.TryGetValue((section, key), out var text) ? text : key;

    /// <summary>
    /// The text is looked up first and then formatted, so a missing key is used as the format
    /// itself; Format("Undo/redo", "UndoRedoFailedUndoFormat", "Trim", "disk full") gives "Undo of
    /// 'Trim' failed: disk full".
    /// </summary>
    public static string Format(string section, string key, params object?[] args) => string.Format(T(section, key), args);
}
