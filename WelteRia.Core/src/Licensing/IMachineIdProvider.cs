/*
 * The source of this machine's ID that LicenseGate binds licenses to. MachineFingerprint reads the
 * real one; FixedMachineIdProvider returns a given one.
 */
using System.Threading;
using System.Threading.Tasks;

namespace WelteRia.Core.Licensing
{
    /// <summary>机器码来源。</summary>
    public interface IMachineIdProvider
    {
        /// <summary>返回 16 位大写十六进制机器码；读取失败抛 <see cref="MachineFingerprintException"/>。</summary>
        Task<string> GetMachineIdAsync(CancellationToken cancellationToken = default);
    }
}
