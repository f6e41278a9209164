/*
 * Output of QuoteCalculator.Calculate that holds every intermediate figure in wan plus
 * ready-formatted text, which QuoteLetterGenerator reads to fill the template. BasePriceWan,
 * MarketPriceWan and DiscountedPriceWan are unrounded; only the quoted prices are rounded to two
 * decimals.
 */
namespace WelteRia.Core.Quote;

public sealed class QuoteCalculationResult
{
    public ConsultingServiceType ServiceType { get; set; }
    public string ServiceName { get; set; } = string.Empty;
    public decimal NormalizedInvestmentWan { get; set; }
    public string TierLabel { get; set; } = string.Empty;
    public decimal BasePriceWan { get; set; }
    public decimal IndustryCoefficient { get; set; }
    public decimal ComplexityCoefficient { get; set; }
    public decimal MarketPriceWan { get; set; }
    public decimal Discount { get; set; }
    public decimal DiscountedPriceWan { get; set; }
    public decimal QuotedPriceWan { get; set; }
    /// <summary>
    /// QuotedPriceWan × 10000; this is the amount spelled out in QuotedPriceRmbUpper and the
    /// introduction.
    /// </summary>
    public decimal QuotedPriceYuan { get; set; }
    public string QuotedPriceRmbUpper { get; set; } = string.Empty;
    public string MarketPriceFormula { get; set; } = string.Empty;
    /// <summary>
    /// Set only for the open-ended top tier.
    /// </summary>
    public string? Note { get; set; }
    public string DocumentTitle { get; set; } = string.Empty;
    public string ClientName { get; set; } = string.Empty;
    public string Introduction { get; set; } = string.Empty;
    public string QuotingUnit { get; set; } = string.Empty;
    public string FormattedDate { get; set; } = string.Empty;
}
