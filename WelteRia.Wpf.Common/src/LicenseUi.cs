/*
 * Static entry points for hosts. They create a gate, show the activation window, and wrap exports
 * in a two-step flow. `RequestExportAsync` returns a ticket before the export, and
 * `CompleteExport` reports it after a successful export and builds the trial notice.
 */
using WelteRia.Core.Licensing;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;

namespace WelteRia.Wpf;

/// <summary>授权相关 UI 的便捷入口。</summary>
public static class LicenseUi
{
    /// <summary>为指定工具创建授权网关实例。</summary>
    public static LicenseGate CreateGate(string product)
    {
        // Every gate made here uses default options.
        return new LicenseGate(product, new LicenseGateOptions());
    }

    /// <summary>打开「激活 / 授权」窗口（模态）。</summary>
    public static void ShowActivationWindow(Window? owner, LicenseGate gate)
    {
        var window = new ActivationWindow(gate);
        // An owner is attached only while it is visible.
        if (owner != null && owner.IsVisible)
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        window.ShowDialog();
    }

    /// <summary>导出功能的完整入口：检查授权、必要时引导激活，返回可用准入或 null（已取消）。</summary>
    public static async Task<ExportTicket?> RequestExportAsync(Window? owner, LicenseGate gate)
    {
        // An allowed ticket is returned at once. Otherwise the user is asked whether to open the
        // activation window, and declining returns null.
        var ticket = await gate.BeginExportAsync();
        if (ticket.Allowed)
        {
            return ticket;
        }

        var result = System.Windows.MessageBox.Show(owner,
            (ticket.DenyMessage ?? "当前授权状态不允许导出。") + "\n\n是否现在打开「激活 / 授权管理」？",
            "需要激活", MessageBoxButton.YesNo, MessageBoxImage.Information);
        if (result != MessageBoxResult.Yes)
        {
            return null;
        }

        ShowActivationWindow(owner, gate);
        // The gate is checked once more after the window closes; a still-denied ticket becomes
        // null.
        var afterActivation = await gate.BeginExportAsync();
        return afterActivation.Allowed ? afterActivation : null;
    }

    /// <summary>
    /// 导出成功后调用，返回试用版剩余次数提示文本（不消耗试用次数时返回空字符串）。
    /// <para>失败时不抛出异常，只记日志并返回空字符串。</para>
    /// </summary>
    public static string CompleteExport(LicenseGate gate, ExportTicket ticket)
    {
        try
        {
            // The ticket is always reported to the gate, even when it does not consume a trial.
            // With 3 remaining the notice shows that count; with 0 or less it shows the exhausted
            // text.
            var remaining = gate.CompleteExport(ticket);
            if (!ticket.ConsumesTrial)
            {
                return string.Empty;
            }
            return remaining > 0
                ? $"\n\n（试用版：剩余 {remaining} 次免费导出）"
                : "\n\n（试用版：免费导出次数已用完，激活后可继续使用）";
        }
        catch (System.Exception ex)
        {
            // Any failure is traced and swallowed, so an export that already succeeded is never
            // undone by this step.
            Trace.WriteLine("[WelteRia.Licensing] CompleteExport 失败：" + ex.Message);
            return string.Empty;
        }
    }
}
