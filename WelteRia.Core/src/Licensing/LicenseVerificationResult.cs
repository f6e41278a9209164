/*
 * Immutable outcome of a token check, built only through Ok and Fail. A failure may still carry
 * the decoded payload when the signature was good, so callers can show which product or expiry the
 * token had.
 */
namespace WelteRia.Core.Licensing
{
    /// <summary>凭证校验结果：Reason 为 None 即有效。</summary>
    public sealed class LicenseVerificationResult
    {
        private LicenseVerificationResult(LicenseFailureReason reason, string message, LicensePayload payload)
        {
            Reason = reason;
            Message = message;
            Payload = payload;
        }

        /// <summary>
        /// Validity depends only on Reason, never on whether Payload is set.
        /// </summary>
        public bool IsValid => Reason == LicenseFailureReason.None;

        public LicenseFailureReason Reason { get; }

        public string Message { get; }

        public LicensePayload Payload { get; }

        internal static LicenseVerificationResult Ok(LicensePayload payload)
        {
            return new LicenseVerificationResult(LicenseFailureReason.None, null, payload);
        }

        internal static LicenseVerificationResult Fail(LicenseFailureReason reason, string message, LicensePayload payload = null)
        {
            return new LicenseVerificationResult(reason, message, payload);
        }
    }
}
