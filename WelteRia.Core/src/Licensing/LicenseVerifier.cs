/*
 * Checks activation tokens offline against a fixed set of public keys. VerifySignature handles
 * everything that depends only on the token: size, three-part shape, Base64Url decoding, signature
 * length, a signature match against each key in order, payload parsing, field rules and the key
 * id. Verify builds on it and adds the checks that depend on the caller: product, machine id and
 * current time. Each step returns its own failure reason, and the first failure ends the check.
 * The key list is copied at construction and not changed afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace WelteRia.Core.Licensing
{
    /// <summary>
    /// 纯离线凭证校验：格式 → 信封大小 → 逐个公钥 ECDsa.VerifyData(SHA-256，P1363 64 字节)
    /// → 载荷解析与字段合法性 → kid 比对 → 产品 → 机器码 → 到期。
    /// 每一步失败返回独立原因。
    /// </summary>
    public sealed class LicenseVerifier
    {
        private readonly LicensePublicKey[] _keys;

        public LicenseVerifier(IEnumerable<LicensePublicKey> keys)
        {
            _keys = (keys ?? throw new ArgumentNullException(nameof(keys))).ToArray();
            if (_keys.Length == 0)
            {
                throw new ArgumentException("至少需要一个公钥。", nameof(keys));
            }
        }

        /// <summary>
        /// Built once from the built-in keys the first time the type is used. LicenseGateOptions
        /// uses it unless another verifier is assigned.
        /// </summary>
        public static LicenseVerifier Default { get; } = new LicenseVerifier(LicenseCrypto.BuiltInPublicKeys);

        public IReadOnlyList<LicensePublicKey> Keys => _keys;

        /// <summary>仅验签与载荷合法性（不比对机器码、不看到期）。</summary>
        public LicenseVerificationResult VerifySignature(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return LicenseVerificationResult.Fail(LicenseFailureReason.Empty, "激活码为空。");
            }

            // Counts the UTF-8 bytes of the untrimmed input, so surrounding whitespace counts
            // toward the limit.
            if (Encoding.UTF8.GetByteCount(token) > LicenseCrypto.MaxTokenLength)
            {
                return LicenseVerificationResult.Fail(LicenseFailureReason.TooLong, "激活码长度超出限制。");
            }

            // Trimming lets pasted tokens with stray spaces or newlines through. The signed bytes
            // below are rebuilt from the trimmed payload part, so outer whitespace never reaches
            // the signature check.
            var parts = token.Trim().Split('.');
            if (parts.Length != 3 || parts[0] != LicenseCrypto.TokenPrefix || parts[1].Length == 0 || parts[2].Length == 0)
            {
                return LicenseVerificationResult.Fail(LicenseFailureReason.Malformed, "激活码格式不正确。");
            }

            if (!Base64Url.TryDecode(parts[1], out var json) || !Base64Url.TryDecode(parts[2], out var signature))
            {
                return LicenseVerificationResult.Fail(LicenseFailureReason.Malformed, "激活码包含无效字符。");
            }

            if (signature.Length != LicenseCrypto.SignatureLength)
            {
                return LicenseVerificationResult.Fail(LicenseFailureReason.Malformed, "激活码签名长度无效。");
            }

            // This must rebuild exactly what Sign signed: the prefix, a dot and the payload part
            // as received, not a re-encoding of the decoded JSON.
            var signed = Encoding.UTF8.GetBytes(LicenseCrypto.TokenPrefix + "." + parts[1]);

            LicensePublicKey matched = null;
            foreach (var key in _keys)
            {
                // Keys are tried in list order and the first one that verifies wins. A key whose
                // parameters ECDsa rejects counts as a non-match instead of aborting the loop.
                if (VerifyWithKey(key, signed, signature))
                {
                    matched = key;
                    break;
                }
            }

            if (matched == null)
            {
                return LicenseVerificationResult.Fail(
                    LicenseFailureReason.BadSignature,
                    "激活码签名校验失败，可能已被篡改或不属于本软件。");
            }

            LicensePayload payload;
            try
            {
                payload = LicenseJson.Deserialize<LicensePayload>(json);
            }
            catch (Exception)
            {
                return LicenseVerificationResult.Fail(LicenseFailureReason.InvalidPayload, "激活码内容无法解析。");
            }

            var fieldsError = LicenseCrypto.ValidatePayloadFields(payload);
            if (fieldsError != null)
            {
                return LicenseVerificationResult.Fail(LicenseFailureReason.InvalidPayload, "激活码内容无效：" + fieldsError + "。");
            }

            // A valid signature is not enough. The kid inside the payload must name the same key
            // that verified it, so a token signed with one key cannot claim another key's id.
            if (!string.Equals(payload.KeyId, matched.KeyId, StringComparison.Ordinal))
            {
                return LicenseVerificationResult.Fail(LicenseFailureReason.UnknownKey, "激活码密钥标识不匹配。");
            }

            return LicenseVerificationResult.Ok(payload);
        }

        public LicenseVerificationResult Verify(string token, string requestedProduct, string machineId, DateTimeOffset now)
        {
            var signatureResult = VerifySignature(token);
            if (!signatureResult.IsValid)
            {
                return signatureResult;
            }

            var payload = signatureResult.Payload;

            if (!ProductCodes.Covers(payload.Product, requestedProduct))
            {
                return LicenseVerificationResult.Fail(
                    LicenseFailureReason.ProductMismatch,
                    "该激活码适用于「" + ProductCodes.DisplayName(payload.Product) + "」，不适用于「" + ProductCodes.DisplayName(requestedProduct) + "」。",
                    payload);
            }

            if (!string.Equals(payload.MachineId, machineId, StringComparison.Ordinal))
            {
                return LicenseVerificationResult.Fail(
                    LicenseFailureReason.MachineMismatch,
                    "该激活码属于其他电脑（机器码不一致），请使用本机机器码重新获取。",
                    payload);
            }

            // Zero means no expiry. The comparison is strict, so a token is still valid during the
            // exact second of ExpiresAt.
            if (payload.ExpiresAt > 0 && now.ToUnixTimeSeconds() > payload.ExpiresAt)
            {
                return LicenseVerificationResult.Fail(
                    LicenseFailureReason.Expired,
                    "授权已于 " + LicenseStatus.FormatDate(payload.ExpiresAt) + " 到期。",
                    payload);
            }

            // Returns the same success object that VerifySignature produced, payload included.
            return signatureResult;
        }

        private static bool VerifyWithKey(LicensePublicKey key, byte[] data, byte[] signature)
        {
            try
            {
                using (var ecdsa = ECDsa.Create(key.ToParameters()))
                {
                    return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
                }
            }
            catch (CryptographicException)
            {
                return false;
            }
        }
    }
}
