/*
 * Defines the failure type for machine ID collection, the real provider that derives the ID from
 * this machine's stable identifier, and a provider that always returns one given ID. LicenseGate
 * catches MachineFingerprintException from any provider and reports a machine ID error instead of
 * failing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace WelteRia.Core.Licensing
{
    /// <summary>机器码采集失败（无法读取稳定硬件标识等）。</summary>
    public sealed class MachineFingerprintException : Exception
    {
        /// <summary>
        /// The optional inner exception keeps the underlying cause.
        /// </summary>
        public MachineFingerprintException(string message, Exception inner = null) : base(message, inner) { }
    }

    /// <summary>
    /// 本机机器码：取系统稳定标识（Windows 为 HKLM\SOFTWARE\Microsoft\Cryptography 的 MachineGuid，
    /// 其他系统为 /etc/machine-id），SHA-256 后取前 8 字节，写成 16 位大写十六进制。
    /// </summary>
    public sealed class MachineFingerprint : IMachineIdProvider
    {
        public static MachineFingerprint Shared { get; } = new MachineFingerprint();

        public System.Threading.Tasks.Task<string> GetMachineIdAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var identifier = ReadStableIdentifier();
            if (string.IsNullOrWhiteSpace(identifier))
                throw new MachineFingerprintException("未能读取本机硬件标识，无法生成机器码。");

            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(identifier.Trim().ToUpperInvariant()));
                return System.Threading.Tasks.Task.FromResult(Convert.ToHexString(hash, 0, 8));
            }
        }

        /// <summary>
        /// 去掉空白与连字符并转大写；结果不是 16 位十六进制时返回 null。
        /// </summary>
        public static string NormalizeMachineId(string machineId)
        {
            if (machineId == null) return null;
            var sb = new StringBuilder(machineId.Length);
            foreach (var ch in machineId)
                if (!char.IsWhiteSpace(ch) && ch != '-') sb.Append(char.ToUpperInvariant(ch));
            var normalized = sb.ToString();
            return LicenseCrypto.IsValidMachineId(normalized) ? normalized : null;
        }

        /// <summary>展示用：XXXX-XXXX-XXXX-XXXX；无法规范化的输入原样返回。</summary>
        public static string FormatForDisplay(string machineId)
        {
            var id = NormalizeMachineId(machineId);
            if (id == null) return machineId ?? string.Empty;
            return id.Substring(0, 4) + "-" + id.Substring(4, 4) + "-" + id.Substring(8, 4) + "-" + id.Substring(12, 4);
        }

        /// <summary>
        /// Windows reads the 64-bit registry view so a 32-bit process sees the same value; a
        /// missing value, key or file gives a MachineFingerprintException with the cause inside.
        /// </summary>
        private static string ReadStableIdentifier()
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                    using (var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        return key?.GetValue("MachineGuid") as string;
                    }
                }

                return File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id") : null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                throw new MachineFingerprintException("读取本机硬件标识失败：" + ex.Message, ex);
            }
        }
    }

    /// <summary>返回构造时给定的机器码（已规范化）。</summary>
    public sealed class FixedMachineIdProvider : IMachineIdProvider
    {
        private readonly string _machineId;
        public FixedMachineIdProvider(string machineId)
        {
            // Normalized once at construction; a null result means the input was rejected.
            var normalized = MachineFingerprint.NormalizeMachineId(machineId);
            if (normalized == null) throw new ArgumentException("机器码必须为 16 位十六进制。", nameof(machineId));
            _machineId = normalized;
        }

        /// <summary>
        /// Returns an already-completed task and ignores the cancellation token.
        /// </summary>
        public System.Threading.Tasks.Task<string> GetMachineIdAsync(System.Threading.CancellationToken cancellationToken = default) =>
            System.Threading.Tasks.Task.FromResult(_machineId);
    }
}
