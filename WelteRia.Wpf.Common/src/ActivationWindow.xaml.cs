/*
 * Drives the licensing dialog. On load, and after every operation, `RefreshAsync` asks the gate
 * for the current status and the machine code, then `ApplyStatus` chooses between the
 * activated-details panel and the activation tabs. Online activation, file import, pasted-text
 * install and unbind all run through `RunOperationAsync`. It locks the buttons, turns exceptions
 * into failed results, shows the outcome, and re-reads the status from the gate.
 * `_forceShowActivation` keeps the tabs visible for an already activated machine until an
 * operation succeeds.
 */
using WelteRia.Core.Licensing;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace WelteRia.Wpf;

public partial class ActivationWindow : Window
{
    private readonly LicenseGate _gate;
    /// <summary>
    /// Stays null until the first evaluation finishes, and `ApplyStatus` treats null as a trial
    /// status.
    /// </summary>
    private LicenseStatus? _status;
    /// <summary>
    /// Null whenever the fingerprint could not be read, which makes the copy handler do nothing.
    /// </summary>
    private string? _machineId;
    /// <summary>
    /// Set by the renew button and cleared after any successful operation.
    /// </summary>
    private bool _forceShowActivation;

    public ActivationWindow(LicenseGate gate)
    {
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        InitializeComponent();
        ProductTitle.Text = ProductCodes.DisplayName(gate.Product) + " · 激活 / 授权管理";
        OfflineUrlBox.Text = gate.Client.OfflinePageUri.ToString();
        ServerText.Text = "授权服务器：" + gate.Client.BaseUri;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        CardKeyBox.Focus();
        await RefreshAsync();
    }

    /// <summary>
    /// `ApplyStatus` runs only if both awaits complete. If either throws, the busy state is still
    /// cleared by `finally`, but the display keeps its previous content.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshAsync()
    {
        SetBusy(true);
        try
        {
            _status = await _gate.EvaluateAsync();
            await LoadMachineIdAsync();
        }
        finally
        {
            SetBusy(false);
        }

        ApplyStatus();
    }

    /// <summary>
    /// Only `MachineFingerprintException` is handled here. Other exceptions propagate to the
    /// caller. Both the offline box and the activated panel show the same formatted value.
    /// </summary>
    private async System.Threading.Tasks.Task LoadMachineIdAsync()
    {
        try
        {
            _machineId = await _gate.GetMachineIdAsync();
            var display = MachineFingerprint.FormatForDisplay(_machineId);
            MachineIdBox.Text = display;
            ActivatedMachineIdText.Text = display;
            CopyMachineIdButton.IsEnabled = true;
            RetryMachineIdButton.Visibility = Visibility.Collapsed;
        }
        catch (MachineFingerprintException ex)
        {
            _machineId = null;
            MachineIdBox.Text = "读取失败：" + ex.Message;
            ActivatedMachineIdText.Text = "读取失败";
            CopyMachineIdButton.IsEnabled = false;
            RetryMachineIdButton.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// A machine counts as activated only when the kind is `Licensed` and a payload is present. For an
    /// activated machine with renew not forced, the tabs are hidden and the renew button is shown.
    /// Once renew is forced, the tabs appear and the renew button hides.
    /// </summary>
    private void ApplyStatus()
    {
        var status = _status ?? new LicenseStatus { Kind = LicenseStatusKind.Trial };
        StatusLine.Text = "当前状态：" + status.DisplayText
            + (string.IsNullOrEmpty(status.Message) ? string.Empty : "\n" + status.Message);

        var activated = status.Kind == LicenseStatusKind.Licensed && status.Payload != null;
        ActivatedPanel.Visibility = activated ? Visibility.Visible : Visibility.Collapsed;
        ActivationTabs.Visibility = (!activated || _forceShowActivation) ? Visibility.Visible : Visibility.Collapsed;
        RenewButton.Visibility = (activated && !_forceShowActivation) ? Visibility.Visible : Visibility.Collapsed;

        if (activated)
        {
            var payload = status.Payload!;
            LicenseIdText.Text = payload.LicenseId;
            LicenseProductText.Text = ProductCodes.DisplayName(payload.Product);
            LicenseTypeText.Text = LicenseTypes.DisplayName(payload.LicenseType);
            // An expiry of zero or less is shown as a permanent license rather than as a date.
            ExpiryText.Text = payload.ExpiresAt > 0
                ? LicenseStatus.FormatDate(payload.ExpiresAt) : "永久有效";
        }
        else
        {
            // Collapsing here means the unbind panel starts closed again the next time the machine
            // is activated.
            UnbindPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Only the five operation buttons are locked. Copy, retry, renew and the unbind toggle stay
    /// usable while busy. A null cursor returns to the default.
    /// </summary>
    private void SetBusy(bool busy)
    {
        BusyBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        ActivateOnlineButton.IsEnabled = !busy;
        PasteActivateButton.IsEnabled = !busy;
        ImportLicButton.IsEnabled = !busy;
        UnbindButton.IsEnabled = !busy;
        ExportLicButton.IsEnabled = !busy;
        Cursor = busy ? Cursors.Wait : null;
    }

    private void ShowMessage(bool success, string text)
    {
        MessageBorder.Visibility = Visibility.Visible;
        // The brush colour pair is chosen by `success`, and a new brush is built on every call.
        MessageBorder.Background = new System.Windows.Media.SolidColorBrush(success
            ? System.Windows.Media.Color.FromRgb(236, 253, 245)
            : System.Windows.Media.Color.FromRgb(254, 242, 242));
        MessageText.Foreground = new System.Windows.Media.SolidColorBrush(success
            ? System.Windows.Media.Color.FromRgb(4, 120, 87)
            : System.Windows.Media.Color.FromRgb(185, 28, 28));
        MessageText.Text = text;
    }

    /// <summary>
    /// Every license operation goes through here, so failures always appear as a message instead of
    /// an exception. On success the three input boxes are cleared and renew mode ends. The status
    /// is refreshed in both cases, so the panels follow whatever the gate now reports.
    /// </summary>
    private async System.Threading.Tasks.Task RunOperationAsync(
        Func<System.Threading.Tasks.Task<LicenseOperationResult>> operation)
    {
        SetBusy(true);
        LicenseOperationResult result;
        try
        {
            result = await operation();
        }
        catch (Exception ex)
        {
            result = new LicenseOperationResult(false, "操作失败：" + ex.Message, null, null);
        }
        finally
        {
            SetBusy(false);
        }

        ShowMessage(result.Success, result.Message);
        if (result.Success)
        {
            _forceShowActivation = false;
            CardKeyBox.Clear();
            PasteTokenBox.Clear();
            UnbindCardBox.Clear();
        }

        await RefreshAsync();
    }

    private async void ActivateOnlineButton_Click(object sender, RoutedEventArgs e)
    {
        // `Validate` checks the raw text, and only its normalized form is written back to the box
        // and sent to the gate.
        var raw = CardKeyBox.Text;
        var check = CardKeyUtility.Validate(raw);
        if (!check.IsValid)
        {
            ShowMessage(false, check.Error ?? "卡密无效。");
            CardKeyBox.Focus();
            return;
        }

        CardKeyBox.Text = check.Normalized;
        await RunOperationAsync(() => _gate.ActivateOnlineAsync(check.Normalized));
    }

    private void CardKeyBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            // Enter reuses the click handler; the key event is passed as its routed-event
            // argument.
            ActivateOnlineButton_Click(sender, e);
        }
    }

    private void CopyMachineIdButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_machineId))
        {
            return;
        }

        try
        {
            // The formatted display form is copied, not the raw value held in `_machineId`.
            System.Windows.Clipboard.SetText(MachineFingerprint.FormatForDisplay(_machineId));
            ShowMessage(true, "机器码已复制到剪贴板。");
        }
        catch (Exception ex)
        {
            ShowMessage(false, "复制失败，请手动选择文本复制：" + ex.Message);
        }
    }

    /// <summary>
    /// Re-reads only the machine code, without re-evaluating the license status.
    /// </summary>
    private async void RetryMachineIdButton_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        try
        {
            await LoadMachineIdAsync();
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void OpenOfflinePageButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // With `UseShellExecute` set, the shell opens the address from the read-only box in
            // the default browser.
            Process.Start(new ProcessStartInfo(OfflineUrlBox.Text) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowMessage(false, "无法打开浏览器，请手动访问上面的地址：" + ex.Message);
        }
    }

    private async void ImportLicButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "导入授权文件",
            Filter = "授权文件 (*.lic)|*.lic|所有文件 (*.*)|*.*",
            CheckFileExists = true,
        };
        // `ShowDialog` returns a nullable bool, so both false and null count as cancelled.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        await RunOperationAsync(() => _gate.ImportLicenseFileAsync(dialog.FileName));
    }

    private async void PasteActivateButton_Click(object sender, RoutedEventArgs e)
    {
        // `CompactToken` reduces the pasted text first, so text that compacts to nothing is
        // rejected without calling the gate.
        var token = LicenseGate.CompactToken(PasteTokenBox.Text);
        if (token.Length == 0)
        {
            ShowMessage(false, "请先粘贴激活码。");
            return;
        }
        await RunOperationAsync(() => _gate.InstallTokenAsync(token));
    }

    private void ExportLicButton_Click(object sender, RoutedEventArgs e)
    {
        // Export needs both the token and the payload from the last evaluated status.
        if (_status?.Token == null || _status.Payload == null)
        {
            return;
        }
        var dialog = new SaveFileDialog
        {
            Title = "导出授权备份",
            FileName = _status.Payload.Product + "-" + _status.Payload.LicenseId + ".lic",
            DefaultExt = ".lic",
            Filter = "授权文件 (*.lic)|*.lic",
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            // Runs synchronously outside `RunOperationAsync`, so no busy state or refresh follows.
            // Only the three listed exception types become messages.
            _gate.ExportBackup(_status, dialog.FileName);
            ShowMessage(true, "授权已备份到：" + dialog.FileName
                + "\n重装系统后可在「离线激活」页导入该文件（仅限本机使用）。");
        }
        catch (Exception ex) when (ex is System.IO.IOException
                                   || ex is UnauthorizedAccessException
                                   || ex is InvalidOperationException)
        {
            ShowMessage(false, ex.Message);
        }
    }

    private void ShowUnbindButton_Click(object sender, RoutedEventArgs e)
    {
        UnbindPanel.Visibility = UnbindPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;
        // Focus moves to the card box only when the toggle has just opened the panel.
        if (UnbindPanel.Visibility == Visibility.Visible)
        {
            UnbindCardBox.Focus();
        }
    }

    private async void UnbindButton_Click(object sender, RoutedEventArgs e)
    {
        // The card key is validated before the confirmation box, so a malformed key never prompts.
        var check = CardKeyUtility.Validate(UnbindCardBox.Text);
        if (!check.IsValid)
        {
            ShowMessage(false, check.Error ?? "卡密无效。");
            return;
        }

        // Cancel is the default result, so dismissing the box does not unbind.
        var confirm = System.Windows.MessageBox.Show(this,
            "确定要解绑本机吗？\n\n解绑后本机将恢复为未激活状态，并消耗 1 次解绑次数。",
            "确认解绑", System.Windows.MessageBoxButton.OKCancel,
            System.Windows.MessageBoxImage.Exclamation, System.Windows.MessageBoxResult.Cancel);
        if (confirm != System.Windows.MessageBoxResult.OK)
        {
            return;
        }

        await RunOperationAsync(() => _gate.UnbindAsync(check.Normalized));
    }

    private void RenewButton_Click(object sender, RoutedEventArgs e)
    {
        // Re-applies the cached status without asking the gate again.
        _forceShowActivation = true;
        ApplyStatus();
        CardKeyBox.Focus();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
