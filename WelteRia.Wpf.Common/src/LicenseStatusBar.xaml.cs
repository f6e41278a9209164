/*
 * Shows a compact license indicator. The host sets `Gate` and then calls `RefreshAsync`, which
 * evaluates the status, turns failures into an error status, recolours the strip and raises
 * `StatusChanged`. The manage button opens the modal activation window and refreshes after it
 * closes.
 */
using WelteRia.Core.Licensing;
using System;
using System.Windows;
using System.Windows.Media;

namespace WelteRia.Wpf;

public partial class LicenseStatusBar : System.Windows.Controls.UserControl
{
    public LicenseStatusBar()
    {
        InitializeComponent();
    }

    /// <summary>本栏绑定的授权网关。</summary>
    public LicenseGate? Gate { get; set; }

    /// <summary>当前显示的授权状态。</summary>
    public LicenseStatus? CurrentStatus { get; private set; }

    /// <summary>状态发生变化（刷新 / 激活成功）后触发。</summary>
    public event EventHandler? StatusChanged;

    /// <summary>后台重新检查授权状态并刷新显示。</summary>
    public async System.Threading.Tasks.Task RefreshAsync()
    {
        // With no gate set, nothing is updated and no event is raised.
        if (Gate == null)
        {
            return;
        }
        try
        {
            CurrentStatus = await Gate.EvaluateAsync();
        }
        catch (Exception ex)
        {
            // An evaluation failure is shown as an error status with the exception message as its
            // tooltip.
            CurrentStatus = new LicenseStatus { Kind = LicenseStatusKind.Error, Message = ex.Message };
        }

        Apply(CurrentStatus);
        // Raised after every completed refresh, including ones that produced an error status.
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Apply(LicenseStatus status)
    {
        StatusText.Text = status.DisplayText;
        StatusText.ToolTip = status.Message;
        string bg, border, fg, dot;
        // `Licensed` and `Trial` each get their own palette, and every other kind falls back to the
        // error palette.
        switch (status.Kind)
        {
            case LicenseStatusKind.Licensed:
                bg = "#ECFDF5"; border = "#A7F3D0"; fg = "#047857"; dot = "#10B981";
                break;
            case LicenseStatusKind.Trial:
                bg = "#EFF6FF"; border = "#BFDBFE"; fg = "#1D4ED8"; dot = "#3B82F6";
                break;
            default:
                bg = "#FEF2F2"; border = "#FECACA"; fg = "#B91C1C"; dot = "#EF4444";
                break;
        }

        Root.Background = Brush(bg);
        Root.BorderBrush = Brush(border);
        StatusText.Foreground = Brush(fg);
        Dot.Fill = Brush(dot);
    }

    private async void ManageButton_Click(object sender, RoutedEventArgs e)
    {
        if (Gate == null)
        {
            return;
        }
        var owner = Window.GetWindow(this);
        // The window is shown modally, so the refresh below waits until the user closes it.
        LicenseUi.ShowActivationWindow(owner, Gate);
        await RefreshAsync();
    }

    private static SolidColorBrush Brush(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // Freezing makes the brush immutable, so WPF can skip change tracking for it.
        brush.Freeze();
        return brush;
    }
}
