/*
 * Keeps the two local figures behind the license gate for one product: how many free exports the
 * trial has used, and the latest time this machine is known to have reached (the time anchor).
 * Both live in a small JSON file per product in the state directory, written through
 * AtomicFileWriter, and, on Windows, in a second copy under a registry key of the current user. A
 * reading takes the larger used count and the later anchor of the two copies, and every change is
 * written to both. CheckClock compares the clock with the anchor and with the token's issue time
 * for subscriptions, whose expiry a clock set back would otherwise dodge.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace WelteRia.Core.Licensing
{
    /// <summary>试用计数与时间锚（防系统时间回拨）。</summary>
    public sealed class TrialAndClockGuard
    {
        /// <summary>每个工具的免费导出次数。</summary>
        public const int TrialExports = 3;

        /// <summary>
        /// How far the clock may read before the anchor or the issue time without counting as set
        /// back: one day, the same slack LicenseCrypto allows between issue and expiry.
        /// </summary>
        public const long ClockToleranceSeconds = 86400;

        /// <summary>RegistrySubKey 为 null 时使用的 HKEY_CURRENT_USER 子键。</summary>
        public const string DefaultRegistrySubKey = @"Software\WelteRia\Licensing";

        private readonly string _product;
        private readonly string _statePath;
        private readonly string _registrySubKey;
        private readonly Func<DateTimeOffset> _clock;

        private TrialAndClockGuard(string product, string statePath, string registrySubKey, Func<DateTimeOffset> clock)
        {
            _product = product;
            _statePath = statePath;
            _registrySubKey = registrySubKey;
            _clock = clock;
        }

        /// <summary>
        /// registrySubKey: null 为默认键，空字符串为不使用注册表（隔离目录模式）。
        /// </summary>
        public static TrialAndClockGuard Create(string product, string stateDirectory, string registrySubKey, Func<DateTimeOffset> clock)
        {
            if (!ProductCodes.IsValid(product)) throw new ArgumentException("无效的产品标识。", nameof(product));
            if (string.IsNullOrWhiteSpace(stateDirectory)) throw new ArgumentException("状态目录不能为空。", nameof(stateDirectory));
            var statePath = Path.Combine(Path.GetFullPath(stateDirectory), "state_" + product + ".json");
            return new TrialAndClockGuard(product, statePath, registrySubKey ?? DefaultRegistrySubKey, clock ?? (() => DateTimeOffset.UtcNow));
        }

        /// <summary>剩余免费导出次数（不小于 0）。</summary>
        public int GetRemaining() => Math.Max(0, TrialExports - Read().Used);

        /// <summary>扣减一次试用；已用完时返回 false。remaining 为扣减后的剩余次数。</summary>
        public bool TryConsumeTrial(out int remaining)
        {
            var state = Read();
            if (state.Used >= TrialExports)
            {
                remaining = 0;
                return false;
            }

            state.Used++;
            Write(state);
            remaining = TrialExports - state.Used;
            return true;
        }

        /// <summary>
        /// 订阅授权的时间校验：当前时间早于时间锚或签发时间超过容差即判为回拨；永久授权不校验。
        /// </summary>
        public ClockCheckResult CheckClock(LicensePayload payload)
        {
            if (payload == null || payload.ExpiresAt == 0) return ClockCheckResult.Ok;

            var now = _clock().ToUnixTimeSeconds();
            if (now < Read().LastSeen - ClockToleranceSeconds)
                return ClockCheckResult.Fail("系统时间早于本机上次使用授权的时间，请校准系统时间，或在线重新激活。");
            if (now < payload.IssuedAt - ClockToleranceSeconds)
                return ClockCheckResult.Fail("系统时间早于授权签发时间，请校准系统时间，或在线重新激活。");
            return ClockCheckResult.Ok;
        }

        /// <summary>授权导出成功后把时间锚前移到当前时间（只前移不后退）。</summary>
        public void RecordSeen(LicensePayload payload)
        {
            var state = Read();
            var now = _clock().ToUnixTimeSeconds();
            if (now <= state.LastSeen) return;
            state.LastSeen = now;
            Write(state);
        }

        /// <summary>以服务端时间（Unix 秒）重置时间锚。</summary>
        public void ResetLastSeen(long serverTimeUnix)
        {
            var state = Read();
            state.LastSeen = serverTimeUnix;
            Write(state);
        }

        private GuardState Read()
        {
            var state = new GuardState();
            if (File.Exists(_statePath))
                state = LicenseJson.Deserialize<GuardState>(File.ReadAllBytes(_statePath));

            var copy = ReadRegistry();
            if (copy != null)
            {
                state.Used = Math.Max(state.Used, copy.Used);
                state.LastSeen = Math.Max(state.LastSeen, copy.LastSeen);
            }

            return state;
        }

        /// <summary>
        /// Writes the file and the registry copy. Every caller read the state first, so it already
        /// holds the larger figures of both copies, and a reset's anchor is written as given.
        /// </summary>
        private void Write(GuardState state)
        {
            AtomicFileWriter.WriteBytes(_statePath, LicenseJson.SerializeToUtf8(state), ".statetmp", false);
            WriteRegistry(state);
        }

        private GuardState ReadRegistry()
        {
            if (_registrySubKey.Length == 0 || !OperatingSystem.IsWindows()) return null;
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(_registrySubKey))
                {
                    if (key == null) return null;
                    return new GuardState
                    {
                        Used = key.GetValue(_product + ".Used") is int used ? used : 0,
                        LastSeen = key.GetValue(_product + ".LastSeen") is long seen ? seen : 0
                    };
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                return null;
            }
        }

        private void WriteRegistry(GuardState state)
        {
            if (_registrySubKey.Length == 0 || !OperatingSystem.IsWindows()) return;
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(_registrySubKey))
                {
                    key.SetValue(_product + ".Used", state.Used, Microsoft.Win32.RegistryValueKind.DWord);
                    key.SetValue(_product + ".LastSeen", state.LastSeen, Microsoft.Win32.RegistryValueKind.QWord);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                // 注册表副本只是备份；写不进时以状态文件为准。
            }
        }

        [DataContract]
        internal sealed class GuardState
        {
            [DataMember(Name = "used", Order = 1)]
            public int Used { get; set; }

            /// <summary>时间锚（Unix 秒）；0 表示尚无记录。</summary>
            [DataMember(Name = "lastSeen", Order = 2)]
            public long LastSeen { get; set; }
        }
    }

    /// <summary>时间校验结果。</summary>
    public sealed class ClockCheckResult
    {
        private ClockCheckResult(bool isOk, string message)
        {
            IsOk = isOk;
            Message = message;
        }

        internal static readonly ClockCheckResult Ok = new ClockCheckResult(true, null);

        public bool IsOk { get; }

        public string Message { get; }

        internal static ClockCheckResult Fail(string message) => new ClockCheckResult(false, message);
    }
}
