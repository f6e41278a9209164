/*
 * The states a license evaluation can end in. LicenseGate.EvaluateAsync produces all of them but
 * Error, which the WPF status bar uses for an evaluation that threw.
 */
namespace WelteRia.Core.Licensing
{
    /// <summary>授权状态类别。</summary>
    public enum LicenseStatusKind
    {
        /// <summary>试用中，仍有免费导出次数。</summary>
        Trial,

        /// <summary>试用次数已用完。</summary>
        TrialExhausted,

        /// <summary>已激活（正式版）。</summary>
        Licensed,

        /// <summary>订阅已到期。</summary>
        Expired,

        /// <summary>系统时间早于时间锚，疑似回拨。</summary>
        ClockTampered,

        /// <summary>有授权文件但读不到本机机器码。</summary>
        MachineIdUnavailable,

        /// <summary>状态评估失败。</summary>
        Error
    }
}
