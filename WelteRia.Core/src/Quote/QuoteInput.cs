/*
 * Mutable input for QuoteCalculator.Calculate whose defaults pass its validation: coefficients and
 * a discount of 1.00 leave the base price unchanged, and blank names fall back to default wording
 * there.
 */
using System;

namespace WelteRia.Core.Quote;

public sealed class QuoteInput
{
    public ConsultingServiceType ServiceType { get; set; } = ConsultingServiceType.FeasibilityStudyPreparation;

    /// <summary>输入的投资额数值（配合 <see cref="InvestmentUnit"/> 解释单位）。</summary>
    public decimal InvestmentAmount { get; set; }

    /// <summary>
    /// Only YiYuan is treated specially, being multiplied by 10000; any other value is read as wan.
    /// </summary>
    public InvestmentUnit InvestmentUnit { get; set; }

    public decimal IndustryCoefficient { get; set; } = 1.00m;

    public decimal ComplexityCoefficient { get; set; } = 1.00m;

    public decimal Discount { get; set; } = 1.00m;

    /// <summary>
    /// 实际报价（万元）。为 null 时实际报价默认等于折扣后的市场参考价。
    /// </summary>
    public decimal? CustomQuotedPriceWan { get; set; }

    public string ProjectName { get; set; } = string.Empty;
    public string ClientName { get; set; } = string.Empty;
    public string QuotingUnit { get; set; } = string.Empty;
    public DateTime QuoteDate { get; set; } = DateTime.Today;
}
