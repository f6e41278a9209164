/*
 * Defines the failure type for machine ID collection and a provider that always returns one given
 * ID. LicenseGate catches MachineFingerprintException from any provider and reports a machine ID
 * error instead of failing.
 */
using System;
using System.Security.Cryptography;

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
