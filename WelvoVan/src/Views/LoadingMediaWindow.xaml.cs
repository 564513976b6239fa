using System;
using System.Windows;

namespace WelvoVan.Views
{
    public partial class LoadingMediaWindow : Window
    {
        public LoadingMediaWindow()
        {
            InitializeComponent();
        }

        public void UpdateProgress(int percent, string? status = null)
        {
            // A null or empty status keeps the previously shown text, so callers can update only
            // the percentage.
            if (!string.IsNullOrEmpty(status))
            {
                StatusText.Text = status;
            }

            if (ProgressBar != null)
            {
                // Out-of-range input is clamped, e.g. 150 shows as 100 and -5 as 0.
                ProgressBar.Value = Math.Clamp(percent, 0, 100);
            }
        }
    }
}
