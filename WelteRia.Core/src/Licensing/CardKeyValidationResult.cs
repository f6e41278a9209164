/*
 * Immutable outcome of a card-key check, created only through the internal Success and Fail
 * factories, so a valid result always has Normalized set and Error null, and a failed one the
 * reverse.
 */
namespace WelteRia.Core.Licensing;

public sealed class CardKeyValidationResult
{
    private CardKeyValidationResult(bool isValid, string? normalized, string? error)
    {
        IsValid = isValid;
        Normalized = normalized;
        Error = error;
    }

    public bool IsValid { get; }

    /// <summary>验证通过时为归一化卡密，否则为 null。</summary>
    public string? Normalized { get; }

    /// <summary>验证失败时的原因，中文，可直接展示给终端用户。</summary>
    public string? Error { get; }

    internal static CardKeyValidationResult Success(string normalized) => new(true, normalized, null);

    internal static CardKeyValidationResult Fail(string error) => new(false, null, error);
}
