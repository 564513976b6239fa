using System;
using System.Windows;

namespace WelvoVan.Services
{
    public static class UIHelper
    {
        /// <summary>Runs the action on the UI thread: at once when already there, else queued.</summary>
        public static void Run(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess()) action();
            else dispatcher.BeginInvoke(action);
        }
    }
}
