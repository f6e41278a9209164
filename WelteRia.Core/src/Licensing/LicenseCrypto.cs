/*
 * Defines the signed activation token format and the helpers shared by the issuing side and the
 * verifier. A token is the prefix, a Base64Url JSON payload and a Base64Url 64-byte ECDSA P-256
 * signature, joined by dots. The signature covers the UTF-8 bytes of the prefix, a dot and the
 * encoded payload. Sign checks the payload with ValidatePayloadFields before signing, and
 * LicenseVerifier calls the same method after verifying, so both ends enforce one set of field
 * rules. PadTo32 and ToPublicKey turn exported key parameters into the fixed 32-byte coordinates
 * that LicensePublicKey requires.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace WelteRia.Core.Licensing
{
    /// <summary>
    /// 授权凭证的密钥、签发与校验常量（凭证 v1）。
    /// 纯逻辑、不依赖服务器：校验链是 逐个内置公钥 ECDsa.VerifyData(SHA-256，P1363) → 载荷 kid 比对 → 机器码。
    /// </summary>
    public static class LicenseCrypto
    {
        public const string TokenPrefix = "PTL1";
        public const int MaxTokenLength = 2048;
        /// <summary>
        /// Two 32-byte integers, r and s, side by side: the IEEE P1363 layout that ECDsa.SignData
        /// produces.
        /// </summary>
        public const int SignatureLength = 64;

        /// <summary>内置校验公钥（P-256，32 字节 X/Y 坐标）。</summary>
        public static readonly IReadOnlyList<LicensePublicKey> BuiltInPublicKeys = new[]
        {
            new LicensePublicKey(
                "k1",
                new byte[32] /* PUBLIC_KEY_X_PLACEHOLDER */,
                new byte[32] /* PUBLIC_KEY_Y_PLACEHOLDER */)
        };

        /// <summary>
        /// Exactly 16 uppercase hexadecimal characters. \A and \z anchor the whole string, so a
        /// trailing newline is also rejected.
        /// </summary>
        private static readonly Regex MachineIdRegex = new Regex(@"\A[0-9A-F]{16}\z", RegexOptions.CultureInvariant);
        private static readonly Regex KeyIdRegex = new Regex(@"\A[A-Za-z0-9_-]{1,16}\z", RegexOptions.CultureInvariant);

        public static bool IsValidMachineId(string mid)
        {
            return mid != null && MachineIdRegex.IsMatch(mid);
        }

        public static bool IsValidKeyId(string kid)
        {
            return kid != null && KeyIdRegex.IsMatch(kid);
        }

        /// <summary>生成新的 P-256 密钥对（仅供签发端本地离线使用；私钥绝不随代码发布）。</summary>
        public static ECParameters GenerateKeyPair()
        {
            using (var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                // Includes the private scalar D, which Sign requires.
                return ecdsa.ExportParameters(includePrivateParameters: true);
            }
        }

        public static LicensePublicKey ToPublicKey(string keyId, ECParameters parameters)
        {
            return new LicensePublicKey(keyId, PadTo32(parameters.Q.X), PadTo32(parameters.Q.Y));
        }

        /// <summary>签发端用：对载荷签名，返回完整 PTL1 凭证。</summary>
        public static string Sign(LicensePayload payload, ECParameters privateKey)
        {
            if (payload == null)
            {
                throw new ArgumentNullException(nameof(payload));
            }

            // A parameter set that holds only Q cannot sign, so this case is rejected before
            // ECDsa.Create.
            if (privateKey.D == null || privateKey.D.Length == 0)
            {
                throw new ArgumentException("签发凭证需要私钥。", nameof(privateKey));
            }

            var fieldsError = ValidatePayloadFields(payload);
            if (fieldsError != null)
            {
                throw new ArgumentException("凭证载荷无效：" + fieldsError, nameof(payload));
            }

            var json = LicenseJson.SerializeToUtf8(payload);
            var b64 = Base64Url.Encode(json);
            var signed = Encoding.UTF8.GetBytes(TokenPrefix + "." + b64);

            byte[] signature;
            using (var ecdsa = ECDsa.Create(privateKey))
            {
                signature = ecdsa.SignData(signed, HashAlgorithmName.SHA256);
            }

            // Enforces the fixed length the verifier demands. A signature in any other encoding
            // would be a different length and would be rejected there.
            if (signature.Length != SignatureLength)
            {
                throw new CryptographicException("签名长度异常（期望 IEEE P1363 64 字节）。");
            }

            var token = TokenPrefix + "." + b64 + "." + Base64Url.Encode(signature);
            // The length is checked after the token is assembled, so a token longer than the
            // verifier accepts is never returned.
            if (token.Length > MaxTokenLength)
            {
                throw new InvalidOperationException("凭证长度超出上限。");
            }

            return token;
        }

        /// <summary>载荷字段校验；返回问题描述，合法返回 null。</summary>
        public static string ValidatePayloadFields(LicensePayload payload)
        {
            if (payload.Version != 1)
            {
                return "版本号不受支持";
            }

            if (!IsValidKeyId(payload.KeyId))
            {
                return "kid 无效";
            }

            if (string.IsNullOrWhiteSpace(payload.LicenseId) || payload.LicenseId.Length > 64)
            {
                return "授权编号无效";
            }

            if (!ProductCodes.IsValid(payload.Product))
            {
                return "产品标识无效";
            }

            if (!LicenseTypes.IsValid(payload.LicenseType))
            {
                return "授权类型无效";
            }

            if (!IsValidMachineId(payload.MachineId))
            {
                return "机器码格式无效";
            }

            // Times are Unix seconds, matching the verifier's use of ToUnixTimeSeconds. Zero or a
            // negative value is rejected.
            if (payload.IssuedAt <= 0 || payload.IssuedAt > 253402300799L)
            {
                return "签发时间无效";
            }

            if (payload.LicenseType == "perpetual" && payload.ExpiresAt != 0)
            {
                return "永久授权不应包含到期时间";
            }

            if (payload.LicenseType == "subscription")
            {
                if (payload.ExpiresAt <= 0 || payload.ExpiresAt > 253402300799L)
                {
                    return "订阅到期时间无效";
                }

                // Expiry may fall up to one day (86400 s) before issue, but no earlier. With
                // IssuedAt 1000000, ExpiresAt 913600 is rejected and 913601 is accepted. License
                // types other than perpetual and subscription get no expiry check here.
                if (payload.ExpiresAt <= payload.IssuedAt - 86400)
                {
                    return "订阅到期时间无效";
                }
            }

            return null;
        }

        public static byte[] PadTo32(byte[] value)
        {
            if (value == null)
            {
                throw new ArgumentException("坐标为空。");
            }

            if (value.Length == 32)
            {
                return (byte[])value.Clone();
            }

            if (value.Length > 32)
            {
                throw new ArgumentException("坐标长度超过 32 字节。");
            }

            var padded = new byte[32];
            // Right-aligns a big-endian coordinate and fills the leading bytes with zeros. For
            // example, a 31-byte X is copied to offset 1, leaving byte 0 as zero.
            Buffer.BlockCopy(value, 0, padded, 32 - value.Length, value.Length);
            return padded;
        }
    }
}
