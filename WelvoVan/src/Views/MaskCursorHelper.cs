using System.Windows.Input;

namespace WelvoVan.Views
{
    public static class MaskCursorHelper
    {
        /// <summary>The cursor over the preview while a drag there draws a new mask shape.</summary>
        public static Cursor GetMaskDrawCursor() => Cursors.Cross;
    }
}
