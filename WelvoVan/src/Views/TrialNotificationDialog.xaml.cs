/*
 * Shows the license prompt in one of three modes fixed at construction: forced activation, expired
 * trial, or running trial with a count of days left. Each mode restyles the header, icon, texts
 * and buttons. Activation passes the trimmed key to LicenseManager.TryActivate. On success the
 * dialog sets IsSuccessfullyActivated, disables its inputs, pauses briefly and closes with
 * DialogResult true. The close button, the close-application button and Escape all route through
 * HandleCloseOrCancel, which shuts the whole application down except in forced mode. OnClosing
 * adds a final shutdown for an expired, unactivated trial.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace WelvoVan.Views;

public partial class TrialNotificationDialog : Window
{
    private readonly bool _isExpired;
    private readonly int _daysLeft;
    /// <summary>
    /// Takes priority over _isExpired when texts and buttons are chosen, but in HandleCloseOrCancel
    /// the expired check runs first.
    /// </summary>
    private readonly bool _forceActivationMode;
    /// <summary>
    /// Set only after LicenseManager.TryActivate succeeds. It suppresses the shutdown in OnClosing
    /// and keeps the success banner from being hidden when the text changes.
    /// </summary>
    private bool _isSuccessfullyActivated = false;

    public bool IsSuccessfullyActivated => _isSuccessfullyActivated;

    public TrialNotificationDialog(bool isExpired, int daysLeft, bool forceActivationMode = false)
    {
        InitializeComponent();
        _isExpired = isExpired;
        _daysLeft = daysLeft;
        _forceActivationMode = forceActivationMode;

        ApplyModeConfiguration();

        // Focus moves to the key box once the window has loaded, so the user can type or paste the
        // key straight away.
        this.Loaded += (s, e) =>
        {
            KeyTextBox.Focus();
        };
    }

    /// <summary>
    /// FindResource throws when a key is missing, so every geometry and brush key used here must
    /// exist in the window's resources. The status helpers use TryFindResource instead.
    /// </summary>
    private void ApplyModeConfiguration()
    {
        if (_forceActivationMode)
        {
            TitleText.Text = "激活请求与解锁";
            HeaderSubText.Text = "请提供有效的商用授权密钥，以解锁全功能，支持离线正式解锁。";
            DaysLeftText.Text = "未检测到商用许可激活状态，请输入以下密钥完成解锁。";
            
            HeaderBorder.Background = new SolidColorBrush(Color.FromRgb(35, 39, 46));
            HeaderBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(74, 101, 114));
            IconPath.Data = (Geometry)FindResource("LockIconGeometry");
            IconPath.Fill = (Brush)FindResource("InfoBlueBrush");
            // Forced mode hides the trial banner and the continue button, so the only ways out are
            // activation or the close buttons.
            TrialInfoBanner.Visibility = Visibility.Collapsed;
            ContinueTrialBtn.Visibility = Visibility.Collapsed;
            CloseApplicationBtn.Content = "退出程序";
            ActivateBtn.Content = "立即联网激活";
        }
        else if (_isExpired)
        {
            TitleText.Text = "试用期已到期 · Trial Expired";
            HeaderSubText.Text = "您的 7 天评估期已结束，现有项目设计已安全备份与加密。";
            DaysLeftText.Text = "7 天独立体验期已完整到期，程序已被锁定。";
            
            HeaderBorder.Background = new SolidColorBrush(Color.FromRgb(69, 26, 26));
            HeaderBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(127, 29, 29));
            IconPath.Data = (Geometry)FindResource("WarningLockIconPath");
            IconPath.Fill = new SolidColorBrush(Color.FromRgb(239, 68, 68));
            
            TrialWarningIcon.Data = (Geometry)FindResource("WarningLockIconPath");
            TrialWarningIcon.Fill = new SolidColorBrush(Color.FromRgb(239, 68, 68));
            DaysBadgeText.Text = "已到期";
            DaysBadgeText.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
            BottomAlertText.Text = "为了保障您的工程资产安全（项目文件等数据依然处于完好加密状态），您必须输入正式商用授权码进行离线或联网激活后方能解锁。";

            ContinueTrialBtn.Visibility = Visibility.Collapsed;
            CloseApplicationBtn.Visibility = Visibility.Visible;
            CloseApplicationBtn.Content = "关闭程序";
            ActivateBtn.Content = "立即联网离线本机激活";
        }
        else
        {
            TitleText.Text = "免费体验提示 · Trial Notification";
            HeaderSubText.Text = "欢迎使用 WelvoVan 视频编辑工作台";
            // _daysLeft is shown exactly as passed in, with no range check.
            DaysLeftText.Text = $"您的 7 天商业级全功能免费体验期还剩 {_daysLeft} 天";
            
            HeaderBorder.Background = new SolidColorBrush(Color.FromRgb(45, 34, 16));
            HeaderBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(120, 78, 16));
            IconPath.Data = (Geometry)FindResource("WarningTriangleIconPath");
            IconPath.Fill = (Brush)FindResource("WarningOrangeBrush");
            
            TrialWarningIcon.Data = (Geometry)FindResource("WarningTriangleIconPath");
            TrialWarningIcon.Fill = (Brush)FindResource("WarningOrangeBrush");
            DaysBadgeText.Text = $"{_daysLeft}天";
            DaysBadgeText.Foreground = (Brush)FindResource("WarningOrangeBrush");
            BottomAlertText.Text = $"您当前处于 7 天免费试用（{_daysLeft} 天剩余）。试用期满后需激活方能继续导出或保存。您可随时点击本对话框右侧按钮输入商用授权码进行解锁。";

            ContinueTrialBtn.Visibility = Visibility.Visible;
            ContinueTrialBtn.Content = $"立即继续试用编辑 ({_daysLeft} 天剩余)";
            CloseApplicationBtn.Visibility = Visibility.Visible;
            CloseApplicationBtn.Content = "稍后再走";
            ActivateBtn.Content = "执行激活解锁";
        }
    }

    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    private void OnCloseButtonClicked(object sender, RoutedEventArgs e)
    {
        HandleCloseOrCancel();
    }

    private void OnCloseApplicationClicked(object sender, RoutedEventArgs e)
    {
        HandleCloseOrCancel();
    }

    private void OnContinueTrialClicked(object sender, RoutedEventArgs e)
    {
        // When the trial has expired this shows an error and keeps the dialog open; otherwise it
        // closes with DialogResult true.
        if (_isExpired)
        {
            ShowErrorStatus("试用期限已超出，请输入激活码登录解锁。");
        }
        else
        {
            DialogResult = true;
            Close();
        }
    }

    private async void OnActivateClicked(object sender, RoutedEventArgs e)
    {
        var inputKey = KeyTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(inputKey))
        {
            ShowErrorStatus("请粘贴或者输入您有效的授权密钥内容以激活。");
            KeyTextBox.Focus();
            return;
        }

        // Only the trimmed key is passed; what counts as valid is decided by LicenseManager alone.
        bool success = Services.LicenseManager.TryActivate(inputKey);
        
        if (success)
        {
            _isSuccessfullyActivated = true;
            ShowSuccessStatus("许可证验证成功！即将打开主编辑器...");
            
            // The inputs are disabled so that no second activation or close can start during the
            // delay below.
            KeyTextBox.IsEnabled = false;
            ActivateBtn.IsEnabled = false;
            CloseApplicationBtn.IsEnabled = false;
            ContinueTrialBtn.IsEnabled = false;

            // The pause lets the success message show before the dialog closes with DialogResult
            // true.
            await Task.Delay(700);
            DialogResult = true;
            Close();
        }
        else
        {
            // On failure the dialog stays open and the key is selected, so the next paste or
            // typing replaces it.
            ShowErrorStatus("您输入的授权码无效、被篡改或不匹配当前设备指纹，请核对重试。");
            KeyTextBox.Focus();
            KeyTextBox.SelectAll();
        }
    }

    private void OnPasteClicked(object sender, RoutedEventArgs e)
    {
        // Clipboard access can throw when another process holds the clipboard. Any exception is
        // swallowed and the key box keeps its text.
        try
        {
            if (Clipboard.ContainsText())
            {
                KeyTextBox.Text = Clipboard.GetText().Trim();
                KeyTextBox.CaretIndex = KeyTextBox.Text.Length;
                KeyTextBox.Focus();
            }
        }
        catch
        {
            // ignore
        }
    }

    private void OnKeyTextBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marked handled so the Enter key routes no further, then activation runs as if the
            // button had been clicked.
            e.Handled = true;
            OnActivateClicked(sender, e);
        }
    }
    
    private void OnKeyTextBoxTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Any edit clears a stale error banner; after a successful activation the banner stays.
        if (StatusInfoBorder.Visibility == Visibility.Visible && !_isSuccessfullyActivated)
        {
            StatusInfoBorder.Visibility = Visibility.Collapsed;
        }
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            HandleCloseOrCancel();
        }
    }

    /// <summary>
    /// Outcomes: an expired trial that is not activated shuts the application down. Forced mode
    /// otherwise closes with DialogResult false. Every remaining case also shuts the application
    /// down.
    /// </summary>
    private void HandleCloseOrCancel()
    {
        if (_isExpired && !_isSuccessfullyActivated)
        {
            Application.Current.Shutdown();
            return;
        }

        if (_forceActivationMode)
        {
            DialogResult = false;
            Close();
        }
        else if (_isExpired)
        {
            Application.Current.Shutdown();
        }
        else
        {
            Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// Runs on every close, including those that follow setting DialogResult. An expired,
    /// unactivated dialog that closes without a true result shuts the application down.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_isExpired && !_isSuccessfullyActivated)
        {
            if (this.DialogResult != true)
            {
                Application.Current.Shutdown();
            }
        }
    }

    /// <summary>
    /// The error and success banners share StatusInfoBorder and differ only in colors, icon key and
    /// message. A missing icon resource leaves the previous icon in place.
    /// </summary>
    private void ShowErrorStatus(string message)
    {
        StatusInfoBorder.Background = new SolidColorBrush(Color.FromRgb(45, 18, 21));
        StatusInfoBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(127, 29, 29));
        var crossIcon = TryFindResource("CrossIconGeometry") as System.Windows.Media.Geometry;
        if (crossIcon != null) StatusIcon.Data = crossIcon;
        StatusIcon.Fill = new SolidColorBrush(Color.FromRgb(239, 68, 68));
        StatusText.Text = message;
        StatusText.Foreground = new SolidColorBrush(Color.FromRgb(252, 165, 165));
        StatusInfoBorder.Visibility = Visibility.Visible;
    }

    private void ShowSuccessStatus(string message)
    {
        StatusInfoBorder.Background = new SolidColorBrush(Color.FromRgb(14, 42, 24));
        StatusInfoBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(4, 120, 87));
        var checkIcon = TryFindResource("CheckIconGeometry") as System.Windows.Media.Geometry;
        if (checkIcon != null) StatusIcon.Data = checkIcon;
        StatusIcon.Fill = new SolidColorBrush(Color.FromRgb(16, 185, 129));
        StatusText.Text = message;
        StatusText.Foreground = new SolidColorBrush(Color.FromRgb(110, 231, 183));
        StatusInfoBorder.Visibility = Visibility.Visible;
    }
}
