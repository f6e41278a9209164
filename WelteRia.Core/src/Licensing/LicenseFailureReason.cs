/*
 * Why LicenseVerifier rejected a token, one value per check in the order the checks run; None
 * means the token passed.
 */
namespace WelteRia.Core.Licensing
{
    /// <summary>凭证校验失败原因。</summary>
    public enum LicenseFailureReason
    {
        None,
        Empty,
        TooLong,
        Malformed,
        BadSignature,
        InvalidPayload,
        UnknownKey,
        ProductMismatch,
        MachineMismatch,
        Expired
    }
}
