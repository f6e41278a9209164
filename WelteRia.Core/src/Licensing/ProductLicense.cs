/*
 * Defines the fixed product and license-type codes shared with the server, the payload decoded
 * from a license token, and the status record that LicenseGate builds. ProductCodes decides which
 * tokens apply to which tool. LicensePayload is read under DataContract rules, so any missing
 * field fails. LicenseStatus turns a kind plus a payload into export permission and a status-bar
 * line.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace WelteRia.Core.Licensing
{
    /// <summary>产品代码常量（与卡密系统的 product 字段一一对应）。</summary>
    public static class ProductCodes
    {
        /// <summary>
        /// These strings are also file names: LocalLicenseStore keeps each code's token in the code
        /// plus ".lic".
        /// </summary>
        public const string FeasibilityTableConverter = "FTC";
        public const string QuoteLetterGenerator = "QLG";
        public const string All = "ALL";

        /// <summary>
        /// IsValid accepts ALL as a license product while IsSingleProduct rejects it; the store
        /// uses the first check, the gate constructor the second.
        /// </summary>
        public static bool IsValid(string code) =>
            code == FeasibilityTableConverter || code == QuoteLetterGenerator || code == All;

        /// <summary>FTC / QLG 之一。</summary>
        public static bool IsSingleProduct(string code) =>
            code == FeasibilityTableConverter || code == QuoteLetterGenerator;

        /// <summary>凭证产品是否覆盖本工具（ALL 覆盖 FTC 与 QLG）。</summary>
        public static bool Covers(string licenseProduct, string requestedProduct) =>
            licenseProduct == All || licenseProduct == requestedProduct;

        /// <summary>
        /// Unknown codes display as themselves, and null displays as an empty string.
        /// </summary>
        public static string DisplayName(string code)
        {
            switch (code)
            {
                case FeasibilityTableConverter: return "可研附表转换器";
                case QuoteLetterGenerator: return "报价函生成器";
                case All: return "双工具组合授权";
                default: return code ?? string.Empty;
            }
        }
    }

    /// <summary>授权类型常量。</summary>
    public static class LicenseTypes
    {
        public const string Perpetual = "perpetual";
        public const string Subscription = "subscription";

        /// <summary>
        /// Only the two exact lowercase strings count; the comparison is case-sensitive.
        /// </summary>
        public static bool IsValid(string type) => type == Perpetual || type == Subscription;

        public static string DisplayName(string type)
        {
            switch (type)
            {
                case Perpetual: return "永久版";
                case Subscription: return "订阅版";
                default: return type ?? string.Empty;
            }
        }
    }

    /// <summary>
    /// 授权凭证的载荷（已验签后的业务字段）。
    /// JSON 字段名由 DataContract Name 固定，不受本类属性命名影响。
    /// </summary>
    [DataContract]
    public sealed class LicensePayload
    {
        /// <summary>
        /// IsRequired on every member makes deserialization throw when any of these keys is missing
        /// from the JSON, so the initial values apply only to objects built in code.
        /// </summary>
        [DataMember(Name = "v", Order = 1, IsRequired = true)]
        public int Version { get; set; } = 1;

        [DataMember(Name = "kid", Order = 2, IsRequired = true)]
        public string KeyId { get; set; } = string.Empty;

        [DataMember(Name = "lid", Order = 3, IsRequired = true)]
        public string LicenseId { get; set; } = string.Empty;

        /// <summary>FTC / QLG / ALL。</summary>
        [DataMember(Name = "prod", Order = 4, IsRequired = true)]
        public string Product { get; set; } = string.Empty;

        /// <summary>永久版 / 订阅版。</summary>
        [DataMember(Name = "type", Order = 5, IsRequired = true)]
        public string LicenseType { get; set; } = string.Empty;

        /// <summary>绑定的本机机器码。</summary>
        [DataMember(Name = "mid", Order = 6, IsRequired = true)]
        public string MachineId { get; set; } = string.Empty;

        /// <summary>
        /// Unix seconds, like ExpiresAt.
        /// </summary>
        [DataMember(Name = "iat", Order = 7, IsRequired = true)]
        public long IssuedAt { get; set; }

        /// <summary>exp=0 表示永久；订阅版为到期的 Unix 秒时间。</summary>
        [DataMember(Name = "exp", Order = 8, IsRequired = true)]
        public long ExpiresAt { get; set; }

        /// <summary>
        /// Derived from ExpiresAt rather than LicenseType, and it has no DataMember, so it is never
        /// written to or read from JSON.
        /// </summary>
        public bool IsSubscription => ExpiresAt > 0;
    }

    /// <summary>授权状态评估结果。</summary>
    public sealed class LicenseStatus
    {
        /// <summary>
        /// Kind decides what every other member means; Payload and Token are also filled for
        /// Expired and ClockTampered.
        /// </summary>
        public LicenseStatusKind Kind { get; set; }

        /// <summary>Licensed 时为已验签且机器/产品匹配的载荷。</summary>
        public LicensePayload Payload { get; set; }

        /// <summary>Licensed 时的原始凭证（用于备份导出）。</summary>
        public string Token { get; set; }

        /// <summary>试用剩余次数（Trial / TrialExhausted 时有意义）。</summary>
        public int TrialRemaining { get; set; }

        /// <summary>
        /// Null when the machine ID could not be read.
        /// </summary>
        public string MachineId { get; set; }

        /// <summary>给用户看的说明。</summary>
        public string Message { get; set; }

        /// <summary>正式版：仅 Licensed。</summary>
        public bool IsLicensed => Kind == LicenseStatusKind.Licensed;

        /// <summary>当前是否允许导出（Licensed 永远可导出；Trial 需剩余次数 > 0）。</summary>
        public bool CanExport => Kind == LicenseStatusKind.Licensed || (Kind == LicenseStatusKind.Trial && TrialRemaining > 0);

        /// <summary>状态栏展示用的一行文本。</summary>
        public string DisplayText
        {
            get
            {
                switch (Kind)
                {
                    case LicenseStatusKind.Licensed:
                        // A Licensed status without a payload shows as permanent.
                        if (Payload != null && Payload.ExpiresAt > 0)
                            return "已激活 · 到期 " + FormatDate(Payload.ExpiresAt);
                        return "已激活 · 永久版";
                    case LicenseStatusKind.Trial:
                        return $"试用版 · 剩余 {TrialRemaining} 次导出";
                    case LicenseStatusKind.TrialExhausted:
                        return "试用版 · 免费导出次数已用完，请激活";
                    case LicenseStatusKind.Expired:
                        return "订阅已到期" + (Payload != null ? "（" + FormatDate(Payload.ExpiresAt) + "）" : string.Empty) + " · 请续费激活";
                    case LicenseStatusKind.ClockTampered:
                        return "系统时间异常 · 请校准时间或在线重新激活";
                    case LicenseStatusKind.MachineIdUnavailable:
                        return "无法读取机器码 · 请重试";
                    default:
                        return string.Empty;
                }
            }
        }

        public static string FormatDate(long unixSeconds)
        {
            // The time is converted to the machine's local zone before formatting, so an expiry
            // near UTC midnight can show the neighbouring day.
            var dt = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToLocalTime();
            return dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}
