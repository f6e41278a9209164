/*
 * Lets the user pick a workbook by browse dialog, drag-and-drop or a startup path, then export it
 * to .docx. All three routes end in SetSourceFile, which fills the path box and enables export.
 * ExportButton_Click re-reads that box, asks the shared licence gate for a lease, asks for a
 * destination, and runs the conversion on a worker thread with the shared measurer. The export is
 * recorded against the lease only after the conversion succeeds. The saved path is then kept for
 * the open-document and open-folder buttons.
 */
using System;
using System.Diagnostics;
using System.IO;
using WelteRia.Core.ExcelToWord;
using Microsoft.Win32;
using WelteRia.Wpf;

namespace FeasibilityTableConverter.Wpf;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Set only after a successful conversion and kept across later selections; the two result
    /// buttons read it.
    /// </summary>
    private string? _lastOutputPath;
    // 进程内共享字体宽度计量器。
    private readonly WindowsFontWidthMeasurer _measurer = new();
    // 进程内共享授权门（GUI 持有）。
    private readonly WelteRia.Core.Licensing.LicenseGate _gate = LicenseUi.CreateGate("FTC");

    // 可选传入命令行文件：通过快捷方式 / "打开方式" 拖到 exe / 关联双击 xlsx 时预填，
    // 用户仍需点「导出 Word…」才落盘，不静默自动转换。
    public MainWindow(string? initialFile = null)
    {
        InitializeComponent();
        // 授权状态栏绑定授权门。
        LicenseBar.Gate = _gate;
        // 窗口加载后刷新授权状态栏。
        Loaded += async (_, _) => await LicenseBar.RefreshAsync();
        // App has already checked that the file exists, so only the extension is tested here,
        // ignoring case.
        if (!string.IsNullOrEmpty(initialFile)
            && string.Equals(Path.GetExtension(initialFile), ".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            SetSourceFile(initialFile);
        }
    }

    /// <summary>
    /// The result panel is hidden because _lastOutputPath still refers to the previous export, not
    /// to the newly chosen workbook.
    /// </summary>
    private void SetSourceFile(string path)
    {
        SourcePathBox.Text = path;
        StatusText.Text = "已选择文件，点击「导出 Word…」开始转换。";
        ExportButton.IsEnabled = true;
        ResultActionsPanel.Visibility = System.Windows.Visibility.Collapsed;
    }

    private void BrowseButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择 Excel 工作簿",
            Filter = "Excel 工作簿 (*.xlsx)|*.xlsx",
            CheckFileExists = true,
        };
        // ShowDialog returns bool?, and anything but true (cancel or close) leaves the current
        // selection unchanged.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        SetSourceFile(dialog.FileName);
    }

    private async void ExportButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The box is editable, so the path is taken from its current trimmed text rather than from
        // stored state, and its existence is checked before a lease is requested.
        var sourcePath = SourcePathBox.Text.Trim();
        if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath))
        {
            System.Windows.MessageBox.Show(this, "请先选择一个有效的 .xlsx 文件。", "提示",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        // 导出前申领令牌（至整次转换结束才释放）；null = 不继续导出。
        using var exportLease = await LicenseUi.RequestExportAsync(this, _gate);
        // The bar is refreshed before the null check, so it updates whether or not a lease came
        // back.
        await LicenseBar.RefreshAsync();
        if (exportLease is null)
        {
            return;
        }

        // From this point, every return, including a cancelled save dialog, disposes the lease
        // through the using declaration without it being recorded.
        var dialog = new SaveFileDialog
        {
            Title = "导出 Word 文档",
            InitialDirectory = Path.GetDirectoryName(sourcePath) ?? string.Empty,
            FileName = Path.GetFileNameWithoutExtension(sourcePath) + ".docx",
            DefaultExt = ".docx",
            Filter = "Word 文档 (*.docx)|*.docx",
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        var destinationPath = dialog.FileName;
        // Disables both buttons so a second export cannot start while this handler is awaiting.
        SetBusy(true, "正在转换，请稍候…");
        ResultActionsPanel.Visibility = System.Windows.Visibility.Collapsed;

        try
        {
            // The conversion runs off the UI thread so the window stays responsive, and it returns
            // the number of sheets converted.
            var converted = await System.Threading.Tasks.Task.Run(() =>
                ExcelToWordConverter.Convert(sourcePath, destinationPath, firstRowHeader: true, fontMeasurer: _measurer));
            _lastOutputPath = destinationPath;
            // 实际转换成功后方记账，返回附加说明。
            string licenseNote = LicenseUi.CompleteExport(_gate, exportLease);
            await LicenseBar.RefreshAsync();
            StatusText.Text = $"转换完成：已转换 {converted} 张工作表。";
            ResultActionsPanel.Visibility = System.Windows.Visibility.Visible;
            System.Windows.MessageBox.Show(this, $"已成功转换 {converted} 张工作表，保存到：\n{destinationPath}{licenseNote}",
                "转换完成", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            StatusText.Text = "转换失败。";
            System.Windows.MessageBox.Show(this, ex.Message, "无法转换",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            // No status is passed, so the completion or failure text set above stays visible.
            SetBusy(false);
        }
    }

    /// <summary>
    /// Export is re-enabled only when the path box is not blank, and a null status leaves the
    /// current text alone.
    /// </summary>
    private void SetBusy(bool busy, string? status = null)
    {
        BrowseButton.IsEnabled = !busy;
        ExportButton.IsEnabled = !busy && !string.IsNullOrWhiteSpace(SourcePathBox.Text);
        BusyBar.Visibility = busy ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        if (status is not null)
        {
            StatusText.Text = status;
        }
    }

    // ------------------------------------------------------------------
    // 拖放支持
    // ------------------------------------------------------------------
    private void Window_PreviewDragOver(object sender, System.Windows.DragEventArgs e)
    {
        // Handles both DragEnter and DragOver. Marking the preview event handled stops it from
        // tunnelling to the text box, so the window alone decides the drop effect.
        if (TryExtractXlsxPath(e.Data, out _))
        {
            e.Effects = System.Windows.DragDropEffects.Copy;
            SetDropHighlight(true);
        }
        else
        {
            e.Effects = System.Windows.DragDropEffects.None;
            SetDropHighlight(false);
        }
        e.Handled = true;
    }

    private void Window_PreviewDragLeave(object sender, System.Windows.DragEventArgs e)
    {
        SetDropHighlight(false);
    }

    private void Window_PreviewDrop(object sender, System.Windows.DragEventArgs e)
    {
        SetDropHighlight(false);
        // The null test only satisfies nullability, because a true result always sets the path.
        if (TryExtractXlsxPath(e.Data, out var xlsxPath) && xlsxPath is not null)
        {
            SetSourceFile(xlsxPath);
            e.Handled = true;
        }
        else if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
        {
            StatusText.Text = "仅支持拖入 .xlsx 格式的 Excel 文件。";
            e.Handled = true;
        }
    }

    /// <summary>
    /// The first dropped path that exists and ends in .xlsx (any case) wins; for example, dropping
    /// a.txt, b.xlsx and c.xlsx selects b.xlsx. Returns false for drops that are not files or for
    /// an empty list.
    /// </summary>
    private static bool TryExtractXlsxPath(System.Windows.IDataObject data, out string? xlsxPath)
    {
        xlsxPath = null;
        if (!data.GetDataPresent(System.Windows.DataFormats.FileDrop))
        {
            return false;
        }
        if (data.GetData(System.Windows.DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
        {
            return false;
        }
        foreach (var p in paths)
        {
            if (File.Exists(p) && string.Equals(Path.GetExtension(p), ".xlsx", StringComparison.OrdinalIgnoreCase))
            {
                xlsxPath = p;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The inactive values equal the card's initial border and background in the XAML.
    /// </summary>
    private void SetDropHighlight(bool active)
    {
        DropCard.BorderBrush = active
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x25, 0x63, 0xEB))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE2, 0xE8, 0xF0));
        DropCard.Background = active
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEF, 0xF6, 0xFF))
            : System.Windows.Media.Brushes.White;
    }

    private void OpenOutputButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The file may have been moved or deleted since the export, in which case the click does
        // nothing.
        if (string.IsNullOrEmpty(_lastOutputPath) || !File.Exists(_lastOutputPath))
        {
            return;
        }
        try
        {
            // Shell execution opens the document with whatever program is associated with .docx.
            Process.Start(new ProcessStartInfo(_lastOutputPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, "无法打开文件：" + ex.Message, "提示",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    private void OpenFolderButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_lastOutputPath))
        {
            return;
        }
        try
        {
            // The path is quoted so that spaces survive the /select, argument.
            Process.Start("explorer.exe", $"/select,\"{_lastOutputPath}\"");
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, "无法打开文件夹：" + ex.Message, "提示",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }
}
