/*
 * Supporting types for the license gate. LicenseGateOptions gathers the license and state
 * directories, the verifier, the machine-id source, the clock, the server and the HTTP client,
 * with defaults filled in for each instance. ForIsolatedDirectory redirects all of these locations
 * under one folder. ExportTicket is what the gate hands back before a guarded action: it records
 * whether the action is allowed, whether it counts against the trial, and a lease that is released
 * on Dispose. LicenseOperationResult is a plain record of an operation's success, message, code
 * and status.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Reflection;
using System.Threading;

namespace WelteRia.Core.Licensing
{
    /// <summary>门控装配选项（可注入存储目录 / 服务器 / 机器码 / Clock，供测试）。</summary>
    public sealed class LicenseGateOptions
    {
        /// <summary>激活码文件目录。</summary>
        public string LicenseDirectory { get; set; } = LocalLicenseStore.DefaultLicenseDirectory;

        /// <summary>状态目录。</summary>
        public string StateDirectory { get; set; } = LocalLicenseStore.DefaultRootDirectory;

        public LicenseVerifier Verifier { get; set; } = LicenseVerifier.Default;

        public IMachineIdProvider MachineIdProvider { get; set; } = MachineFingerprint.Shared;

        public Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;

        /// <summary>
        /// Property initializers run for every new instance, so each instance reads the
        /// configuration and the environment again.
        /// </summary>
        public string ServerUrl { get; set; } = ResolveServerUrl();

        public HttpClient HttpClient { get; set; }

        /// <summary>注册表子键名；隔离目录模式下为空字符串。</summary>
        public string RegistrySubKey { get; set; }

        public string AppVersion { get; set; } = GetEntryVersion();

        /// <summary>把状态/凭证目录全部放到指定隔离目录下（测试用）。</summary>
        public static LicenseGateOptions ForIsolatedDirectory(string directory)
        {
            // A relative path resolves against the current directory at the time of the call, so
            // later directory changes do not affect the result.
            var root = System.IO.Path.GetFullPath(directory);
            return new LicenseGateOptions
            {
                LicenseDirectory = System.IO.Path.Combine(root, "licenses"),
                StateDirectory = root,
                RegistrySubKey = string.Empty
            };
        }

        /// <summary>
        /// 站点地址解析：
        /// 1) 宿主 app.config 的 appSettings.LicenseServerUrl
        /// 2) 环境变量 WELTERIA_LICENSE_SERVER_URL
        /// 3) 兜底默认站点
        /// 仅接受 http/https 绝对地址。
        /// </summary>
        public static string ResolveServerUrl()
        {
            string url = null;
            try
            {
                url = System.Configuration.ConfigurationManager.AppSettings["LicenseServerUrl"];
            }
            catch (ConfigurationErrorsException)
            {
                // 损坏的 app.config 不阻断许可门控，回退环境变量/兜底。
            }

            if (string.IsNullOrWhiteSpace(url))
            {
                url = Environment.GetEnvironmentVariable("WELTERIA_LICENSE_SERVER_URL");
            }

            if (!string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            {
                return uri.ToString();
            }

            return "https://license-server.example/";
        }

        private static string GetEntryVersion()
        {
            try
            {
                // GetEntryAssembly can return null when there is no managed entry point; the
                // null-conditional chain then yields null.
                return Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>导出门控的收据；释放时一并释放登记的租约。</summary>
    public sealed class ExportTicket : IDisposable
    {
        private IDisposable _lease;

        internal ExportTicket(bool allowed, bool consumesTrial, LicenseStatus status, string blockMessage = null)
        {
            Allowed = allowed;
            ConsumesTrial = consumesTrial;
            Status = status;
            DenyMessage = blockMessage;
        }

        public bool Allowed { get; }

        /// <summary>true=按试用次数计数。</summary>
        public bool ConsumesTrial { get; }

        public LicenseStatus Status { get; }

        public string DenyMessage { get; }

        internal bool Completed { get; set; }

        internal void SetLease(IDisposable lease)
        {
            _lease = lease;
        }

        public void Dispose()
        {
            // Exchange takes the lease and leaves null in its place, so repeated or concurrent
            // Dispose calls release the lease at most once.
            var lease = Interlocked.Exchange(ref _lease, null);
            lease?.Dispose();
        }
    }

    /// <summary>授权操作的结果。</summary>
    public sealed class LicenseOperationResult
    {
        public LicenseOperationResult(bool success, string message, string code = null, LicenseStatus status = null)
        {
            Success = success;
            Message = message;
            Code = code;
            Status = status;
        }

        public bool Success { get; }

        public string Message { get; }

        /// <summary>结果代码（展示与日志用）。</summary>
        public string Code { get; }

        public LicenseStatus Status { get; }
    }
}
