/*
 * Defines the JSON shapes exchanged with the license server and the fixed set of result codes.
 * Requests are serialized from ActivationRequest or UnbindRequest. Replies are read as
 * ActivationResponse, whose optional members stay null or zero when the server omits them.
 * ActivationCodes maps a reply's code to the message shown when the server sends none.
 */
using System.Runtime.Serialization;

namespace WelteRia.Core.Licensing
{
    // =============================================================
    //  在线激活协议 DTO。
    //  DataContract 的 [DataMember(Name=...)] 固定 JSON 字段名，
    //  无论这些类如何重命名都不影响线上协议。
    // =============================================================

    [DataContract]
    public sealed class ActivationRequest
    {
        /// <summary>
        /// Filled with the card key after CardKeyUtility has normalized it.
        /// </summary>
        [DataMember(Name = "cardKey", Order = 1)]
        public string CardKey { get; set; } = string.Empty;

        /// <summary>FTC / QLG。</summary>
        [DataMember(Name = "product", Order = 2)]
        public string Product { get; set; } = string.Empty;

        [DataMember(Name = "machineId", Order = 3)]
        public string MachineId { get; set; } = string.Empty;

        /// <summary>
        /// EmitDefaultValue false drops the key entirely when AppVersion is null.
        /// </summary>
        [DataMember(Name = "appVersion", Order = 4, EmitDefaultValue = false)]
        public string AppVersion { get; set; }
    }

    /// <summary>解绑请求。</summary>
    [DataContract]
    public sealed class UnbindRequest
    {
        [DataMember(Name = "cardKey", Order = 1)]
        public string CardKey { get; set; } = string.Empty;

        /// <summary>
        /// Both optional IDs are left out of the JSON when they are null.
        /// </summary>
        [DataMember(Name = "machineId", Order = 2, EmitDefaultValue = false)]
        public string MachineId { get; set; }

        [DataMember(Name = "licenseId", Order = 3, EmitDefaultValue = false)]
        public string LicenseId { get; set; }
    }

    /// <summary>
    /// 授权服务器响应。成功时 License 为签名的授权凭证；
    /// 失败时 Ok=false，Code 取自 <see cref="ActivationCodes"/>，Message 为面向用户的说明。
    /// </summary>
    [DataContract]
    public sealed class ActivationResponse
    {
        /// <summary>
        /// When the key is missing from a reply, Ok stays false, so an incomplete reply counts as a
        /// failure.
        /// </summary>
        [DataMember(Name = "ok", Order = 1)]
        public bool Ok { get; set; }

        /// <summary>
        /// DataContract deserialization does not run property initializers, so a reply without this
        /// key leaves Code null, which ToChineseMessage renders as "unknown".
        /// </summary>
        [DataMember(Name = "code", Order = 2)]
        public string Code { get; set; } = string.Empty;

        /// <summary>
        /// When present, this text is shown instead of ToChineseMessage.
        /// </summary>
        [DataMember(Name = "message", Order = 3, EmitDefaultValue = false)]
        public string Message { get; set; }

        /// <summary>激活成功时下发的授权凭证。</summary>
        [DataMember(Name = "license", Order = 4, EmitDefaultValue = false)]
        public string License { get; set; }

        /// <summary>
        /// The unbind path uses this ID to choose which local files to delete; when it is absent,
        /// every file with a valid signature is deleted.
        /// </summary>
        [DataMember(Name = "licenseId", Order = 5, EmitDefaultValue = false)]
        public string LicenseId { get; set; }

        [DataMember(Name = "product", Order = 6, EmitDefaultValue = false)]
        public string Product { get; set; }

        [DataMember(Name = "licenseType", Order = 7, EmitDefaultValue = false)]
        public string LicenseType { get; set; }

        /// <summary>0 = 永久授权。</summary>
        [DataMember(Name = "expiresAt", Order = 8)]
        public long ExpiresAt { get; set; }

        /// <summary>服务端当前时间（Unix 秒）；安装订阅授权时用于重置本机时间锚。</summary>
        [DataMember(Name = "serverTime", Order = 9)]
        public long ServerTime { get; set; }

        /// <summary>
        /// Nullable, so an absent count stays null and LicenseGate leaves out the remaining-unbinds
        /// suffix.
        /// </summary>
        [DataMember(Name = "unbindsRemaining", Order = 10, EmitDefaultValue = false)]
        public int? UnbindsRemaining { get; set; }

        /// <summary>
        /// Each entry identifies a device only by the end of its machine ID.
        /// </summary>
        [DataMember(Name = "bindings", Order = 11, EmitDefaultValue = false)]
        public BindingInfo[] Bindings { get; set; }
    }

    /// <summary>激活响应中返回的绑定摘要（已绑定设备，机器码仅带后缀）。</summary>
    [DataContract]
    public sealed class BindingInfo
    {
        [DataMember(Name = "machineIdSuffix", Order = 1)]
        public string MachineIdSuffix { get; set; } = string.Empty;

        [DataMember(Name = "licenseId", Order = 2)]
        public string LicenseId { get; set; } = string.Empty;

        [DataMember(Name = "lastActivatedAt", Order = 3)]
        public long LastActivatedAt { get; set; }
    }

    /// <summary>激活/授权相关错误码。</summary>
    public static class ActivationCodes
    {
        /// <summary>
        /// These strings must match the codes the server sends. LicenseGate also uses the
        /// local-only codes "machine_id" and "io_error", which have no entry here.
        /// </summary>
        public const string Ok = "ok";
        public const string InvalidKey = "invalid_key";
        public const string Revoked = "revoked";
        public const string ProductMismatch = "product_mismatch";
        public const string DeviceLimit = "device_limit";
        public const string Expired = "expired";
        public const string UnbindLimit = "unbind_limit";
        public const string UnbindCooldown = "unbind_cooldown";
        public const string NotBound = "not_bound";
        public const string RateLimited = "rate_limited";
        public const string InvalidRequest = "invalid_request";
        public const string ServerError = "server_error";
        public const string NetworkError = "network_error";
        public const string InvalidLicense = "invalid_license";

        /// <summary>把错误码映射为面向用户的中文说明。</summary>
        public static string ToChineseMessage(string code)
        {
            // Null and unlisted codes fall to the default text, which shows the code or "unknown".
            switch (code)
            {
                case Ok: return "激活成功。";
                case InvalidKey: return "卡密无效，请核对后重试（卡密格式：PONY-XXXX-XXXX-XXXX）。";
                case Revoked: return "该卡密已被停用，请联系客服。";
                case ProductMismatch: return "该卡密不适用于本软件，请确认购买的产品。";
                case DeviceLimit: return "该卡密已绑定的设备数已达上限。如已更换电脑，请先在原电脑「解绑本机」，或通过离线页面解绑旧设备。";
                case Expired: return "该卡密的订阅已到期，请续费后重试。";
                case UnbindLimit: return "该卡密的解绑次数已用完，请联系客服。";
                case UnbindCooldown: return "解绑过于频繁，请在冷却期结束后再试。";
                case NotBound: return "本机未绑定该卡密，无需解绑。";
                case RateLimited: return "操作过于频繁，请 1 分钟后再试。";
                case InvalidRequest: return "请求参数无效，请检查卡密与机器码。";
                case ServerError: return "授权服务器暂时异常，请稍后重试或使用离线激活。";
                case NetworkError: return "无法连接授权服务器，请检查网络或代理设置，也可使用「离线激活」。";
                case InvalidLicense: return "授权服务器返回的凭证无法通过本机校验，请联系客服。";
                default: return "激活失败（" + (code ?? "unknown") + "），请稍后重试或联系客服。";
            }
        }
    }
}
