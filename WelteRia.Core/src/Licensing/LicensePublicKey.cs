/*
 * Holds one named P-256 verification key as two 32-byte coordinates. The arrays are copied when
 * the key is created and again in ToParameters, so the ECParameters handed to ECDsa never share
 * storage with the stored key.
 */
using System;
using System.Security.Cryptography;

namespace WelteRia.Core.Licensing
{
    /// <summary>P-256 校验公钥：kid 与 32 字节的 X/Y 坐标。</summary>
    public sealed class LicensePublicKey
    {
        public LicensePublicKey(string keyId, byte[] x, byte[] y)
        {
            if (string.IsNullOrWhiteSpace(keyId))
            {
                throw new ArgumentException("kid 不能为空。", nameof(keyId));
            }

            // Each coordinate must be exactly 32 bytes; shorter exported coordinates have to go
            // through PadTo32 first.
            if (x == null || x.Length != 32 || y == null || y.Length != 32)
            {
                throw new ArgumentException("P-256 公钥坐标必须为 32 字节。");
            }

            KeyId = keyId;
            X = (byte[])x.Clone();
            Y = (byte[])y.Clone();
        }

        public string KeyId { get; }

        public byte[] X { get; }

        public byte[] Y { get; }

        public ECParameters ToParameters()
        {
            return new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint
                {
                    X = (byte[])X.Clone(),
                    Y = (byte[])Y.Clone()
                }
            };
        }
    }
}
