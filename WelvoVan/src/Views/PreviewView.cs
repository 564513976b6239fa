/*
 * Brings the shared Space3DService up on this view's host element on demand and reports whether it
 * is ready. A flag marks an initialization in progress, so a concurrent caller polls instead of
 * starting a second one.
 */
using System;
using System.Threading.Tasks;
using WelvoVan.Services;

namespace WelvoVan.Views
{
    public partial class PreviewView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
    {
        private struct POINT
        {
            public int X;
            public int Y;
        }

        private async Task<bool> EnsureSpace3DReadyAsync()
        {
            if (Space3DService.Instance.IsReady)
            {
                return true;
            }
            if (_space3DHost == null)
            {
                return false;
            }
            if (_isSpace3DInitializing)
            {
                int waited = 0;
                // Polls every 100 ms for at most 10000 ms (100 waits), then reports readiness even
                // if the other attempt is still running.
                while (_isSpace3DInitializing && waited < 10000)
                {
                    await Task.Delay(100);
                    waited += 100;
                }
                return Space3DService.Instance.IsReady;
            }
            _isSpace3DInitializing = true;
            try
            {
                await Space3DService.Instance.InitializeAsync(_space3DHost);
                return Space3DService.Instance.IsReady;
            }
            catch (Exception ex)
            {
                // Failures are logged and reported as false, not rethrown.
                AppLogger.LogError("Failed to initialize Space3D: " + ex.Message, "PreviewView", ex);
                return false;
            }
            finally
            {
                _isSpace3DInitializing = false;
            }
        }
    }
}
