/*
 * One isolated licence directory for a test, with a fixed machine id, a settable clock and a key
 * pair generated at run time whose public half is handed to the gate through the options. No key
 * is stored anywhere.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using WelteRia.Core.Licensing;

namespace WelteRia.Core.Tests
{
    internal sealed class LicenseTestKit : IDisposable
    {
        public const string MachineId = "0123456789ABCDEF";
        private readonly ECParameters _key = LicenseCrypto.GenerateKeyPair();

        public string Directory { get; } = Path.Combine(Path.GetTempPath(), "welteria-" + Guid.NewGuid().ToString("N"));

        public DateTimeOffset Now { get; set; } = new DateTimeOffset(2026, 6, 1, 0, 0, 0, TimeSpan.Zero);

        public LicenseGateOptions Options(HttpMessageHandler handler = null)
        {
            var options = LicenseGateOptions.ForIsolatedDirectory(Directory);
            options.Verifier = new LicenseVerifier(new[] { LicenseCrypto.ToPublicKey("t1", _key) });
            options.MachineIdProvider = new FixedMachineIdProvider(MachineId);
            options.Clock = () => Now;
            options.ServerUrl = "http://127.0.0.1:9/";
            if (handler != null) options.HttpClient = new HttpClient(handler);
            return options;
        }

        public LicenseGate Gate(string product = ProductCodes.FeasibilityTableConverter, HttpMessageHandler handler = null) =>
            new LicenseGate(product, Options(handler));

        /// <summary>A token for this machine; a subscription when expiresAt is given.</summary>
        public string Token(string product = ProductCodes.FeasibilityTableConverter, string machineId = MachineId, DateTimeOffset? expiresAt = null, string licenseId = "L-1")
        {
            return LicenseCrypto.Sign(new LicensePayload
            {
                KeyId = "t1",
                LicenseId = licenseId,
                Product = product,
                LicenseType = expiresAt.HasValue ? LicenseTypes.Subscription : LicenseTypes.Perpetual,
                MachineId = machineId,
                IssuedAt = Now.AddDays(-30).ToUnixTimeSeconds(),
                ExpiresAt = expiresAt?.ToUnixTimeSeconds() ?? 0
            }, _key);
        }

        public void Dispose()
        {
            try { System.IO.Directory.Delete(Directory, true); } catch (DirectoryNotFoundException) { }
        }
    }
}
