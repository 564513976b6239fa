using WelvoVan.Services.BackgroundRemoval;
using System.Windows;
using System.Windows.Input;

namespace WelvoVan.Views;

/// <summary>
/// ONNX background-removal model download dialog.
/// </summary>
public partial class ModelDownloadDialog : Window
{
    /// <summary>
    /// Created per download and disposed only by CancelAndClose; null until the first download
    /// starts and after a cancel.
    /// </summary>
    private CancellationTokenSource? downloadCancellation;
    private bool isDownloading;

    /// <summary>
    /// Set in every constructor path, so it is never unassigned when the dialog is read after
    /// closing.
    /// </summary>
    public ModelMetadata SelectedModel { get; private set; }
    /// <summary>
    /// Null unless the download completed; callers should only read it when ShowDialog returned
    /// true.
    /// </summary>
    public string? DownloadedFilePath { get; private set; }

    /// <summary>
    /// Show the RVM vs BiRefNet model picker.
    /// </summary>
    public ModelDownloadDialog(bool isImage, Window? owner = null)
    {
        InitializeComponent();

        if (owner != null)
            Owner = owner;

        // The model picker is shown for images only; both cases start on RVM.
        if (isImage)
        {
            ModelOptionsPanel.Visibility = Visibility.Visible;
            SelectedModel = ModelDownloadService.RvmModel;
            UpdateModelDisplay();
        }
        else
        {
            ModelOptionsPanel.Visibility = Visibility.Collapsed;
            SelectedModel = ModelDownloadService.RvmModel;
            UpdateModelDisplay();
        }
    }

    /// <summary>
    /// Update UI elements based on the selected model.
    /// </summary>
    private void UpdateModelDisplay()
    {
        ModelNameText.Text = SelectedModel.Name;
        ModelSizeText.Text = SelectedModel.FormattedSize;
        DestinationText.Text = ModelDownloadService.GetDestinationPath(SelectedModel.FileName);
    }

    /// <summary>
    /// Enable dragging the window from the custom title bar.
    /// </summary>
    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    /// <summary>
    /// Escape cancels the dialog (Esc-to-close requirement).
    /// </summary>
    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            CancelAndClose();
    }

    /// <summary>
    /// Toggle model selection.
    /// </summary>
    private void OnModelOptionChanged(object sender, RoutedEventArgs e)
    {
        // Radio changes during a download are ignored so the model being fetched and the one
        // reported back stay the same.
        if (isDownloading)
            return;

        if (BiRefNetRadio.IsChecked == true)
        {
            SelectedModel = ModelDownloadService.BiRefNetModel;
        }
        else
        {
            SelectedModel = ModelDownloadService.RvmModel;
        }

        UpdateModelDisplay();
    }

    /// <summary>
    /// Start downloading the model with progress + speed display.
    /// </summary>
    private async void OnDownloadClicked(object sender, RoutedEventArgs e)
    {
        if (isDownloading)
            return;

        isDownloading = true;

        // Switch from options to the progress panel.
        DownloadButton.IsEnabled = false;
        DownloadButton.Visibility = Visibility.Collapsed;
        CancelButton.Content = q.ahb.acnj();
        ProgressPanel.Visibility = Visibility.Visible;
        ModelOptionsPanel.IsEnabled = false;
        StatusText.Text = q.ahb.acnk();

        // A fresh source per attempt, so a retry after a failure is not started with an already
        // cancelled token.
        downloadCancellation = new CancellationTokenSource();

        // Progress<T> captures the UI synchronization context here, so the callback may touch
        // controls directly.
        var progress = new Progress<DownloadProgressInfo>(info =>
        {
            DownloadProgress.Value = info.ProgressPercent;
            ProgressText.Text = $"{info.ProgressPercent.ToString(q.ahb.ujd())}{q.ahb.uje()}";
            ProgressStatusText.Text = $"{q.ahb.ujf()}{info.DownloadedFormatted}";
            SpeedText.Text = info.SpeedFormatted ?? q.ahb.ujg();
        });

        try
        {
            string filePath = await ModelDownloadService.DownloadModelAsync(
                SelectedModel,
                progress,
                downloadCancellation.Token);

            DownloadedFilePath = filePath;

            ProgressStatusText.Text = q.ahb.acnl();
            ProgressText.Text = q.ahb.vpw();
            DownloadProgress.Value = 100;
            StatusText.Text = q.ahb.acnm();

            // Short pause so the finished state is visible before the window closes.
            await Task.Delay(400);

            // Setting DialogResult on a modal window already closes it; the explicit Close covers
            // the same path.
            DialogResult = true;
            Close();
        }
        catch (OperationCanceledException)
        {
            // Cancellation from CancelAndClose lands here after the window is already closing; the
            // reset only touches controls.
            ResetUiAfterCancel();
        }
        catch (Exception ex)
        {
            // Failure text is written before the reset, which collapses the progress panel, so the
            // detail lives on in the warning dialog.
            ProgressStatusText.Text = q.ahb.acnn();
            SpeedText.Text = ex.Message;
            ResetUiAfterCancel();

            AppDialog.Show(
                $"{q.ahb.acno()}{ex.Message}{q.ahb.acnp()}",
                q.ahb.acnq(),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Reset download UI to the initial state after a failure or cancel.
    /// </summary>
    private void ResetUiAfterCancel()
    {
        // Clears the guard that blocks a second download and model switching, so the user can
        // retry.
        isDownloading = false;
        DownloadButton.IsEnabled = true;
        DownloadButton.Visibility = Visibility.Visible;
        CancelButton.Content = q.ahb.uja();
        ProgressPanel.Visibility = Visibility.Collapsed;
        ModelOptionsPanel.IsEnabled = true;
        StatusText.Text = q.ahb.ujb();
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        CancelAndClose();
    }

    /// <summary>
    /// Cancel any in-progress download and close the dialog.
    /// </summary>
    private void CancelAndClose()
    {
        // Cancel is sent only while a download runs; before that the token source is null and only
        // the dialog closes.
        if (isDownloading && downloadCancellation != null)
        {
            downloadCancellation.Cancel();
            // Disposed right after Cancel; the awaiting download then ends through
            // OperationCanceledException.
            downloadCancellation.Dispose();
            downloadCancellation = null;
        }

        // Assigning DialogResult throws if the window was not shown modally.
        DialogResult = false;
        Close();
    }
}
