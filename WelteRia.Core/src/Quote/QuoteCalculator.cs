/*
 * Turns a QuoteInput into a QuoteCalculationResult by validating the inputs, converting the
 * investment to wan, finding its tier in Tiers and interpolating a base price inside the matching
 * range of the service's price table. The base is multiplied by the industry and complexity
 * coefficients and then the discount. It is rounded to two decimals, converted to yuan and passed
 * to RmbConverter for the capital-numeral text. The formula text and letter wording built here are
 * later dropped into the template by QuoteLetterGenerator. Tiers and each price table are parallel
 * arrays: one tier index selects from both, so they must keep eight entries in the same order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace WelteRia.Core.Quote;

public static class QuoteCalculator
{
    /// <summary>
    /// A band of investment in wan; a null UpperWan marks the open-ended tier, which FindTierIndex
    /// and Calculate expect to be last.
    /// </summary>
    public sealed class InvestmentTier
    {
        public InvestmentTier(decimal lowerWan, decimal? upperWan, string label)
        {
            LowerWan = lowerWan;
            UpperWan = upperWan;
            Label = label;
        }

        public decimal LowerWan { get; }
        public decimal? UpperWan { get; }
        public string Label { get; }
    }

    /// <summary>
    /// Minimum and maximum reference fee in wan for one tier; Calculate interpolates between them.
    /// </summary>
    public readonly struct PriceRange
    {
        public PriceRange(decimal minWan, decimal maxWan)
        {
            MinWan = minWan;
            MaxWan = maxWan;
        }

        public decimal MinWan { get; }
        public decimal MaxWan { get; }
    }

    /// <summary>
    /// Ascending and contiguous, with each lower bound equal to the previous upper bound;
    /// FindTierIndex reads only upper bounds, so every entry except the last needs one.
    /// </summary>
    public static readonly IReadOnlyList<InvestmentTier> Tiers = new[]
    {
        new InvestmentTier(0m, 500m, "500万元以下"),
        new InvestmentTier(500m, 1000m, "500万元～1000万元"),
        new InvestmentTier(1000m, 3000m, "1000万元～3000万元"),
        new InvestmentTier(3000m, 10000m, "3000万元～1亿元"),
        new InvestmentTier(10000m, 50000m, "1亿元～5亿元"),
        new InvestmentTier(50000m, 100000m, "5亿元～10亿元"),
        new InvestmentTier(100000m, 500000m, "10亿元～50亿元"),
        new InvestmentTier(500000m, null, "50亿元以上")
    };

    private static readonly Dictionary<ConsultingServiceType, string> ServiceNames = new()
    {
        [ConsultingServiceType.ProjectProposalPreparation] = "编制项目建议书",
        [ConsultingServiceType.FeasibilityStudyPreparation] = "编制可行性研究报告",
        [ConsultingServiceType.ProjectProposalEvaluation] = "评估项目建议书",
        [ConsultingServiceType.FeasibilityStudyEvaluation] = "评估可行性研究报告",
        [ConsultingServiceType.PreliminaryDesignEvaluation] = "初步设计文件评估咨询"
    };

    /// <summary>
    /// Each array is indexed by tier index, so it must match Tiers in length and order; a service
    /// missing here or in ServiceNames makes the dictionary lookup throw KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<ConsultingServiceType, PriceRange[]> ServicePriceTables = new()
    {
        [ConsultingServiceType.ProjectProposalPreparation] = new[]
        {
            new PriceRange(0.8m, 1.2m),
            new PriceRange(1.2m, 2.0m),
            new PriceRange(2.0m, 4.8m),
            new PriceRange(4.8m, 11.2m),
            new PriceRange(11.2m, 29.6m),
            new PriceRange(29.6m, 44.0m),
            new PriceRange(44.0m, 80.0m),
            new PriceRange(80.0m, 100.0m)
        },
        [ConsultingServiceType.FeasibilityStudyPreparation] = new[]
        {
            new PriceRange(1.6m, 3.2m),
            new PriceRange(3.2m, 4.8m),
            new PriceRange(4.8m, 9.6m),
            new PriceRange(9.6m, 22.4m),
            new PriceRange(22.4m, 60.0m),
            new PriceRange(60.0m, 88.0m),
            new PriceRange(88.0m, 160.0m),
            new PriceRange(160.0m, 200.0m)
        },
        [ConsultingServiceType.ProjectProposalEvaluation] = new[]
        {
            new PriceRange(0.4m, 0.8m),
            new PriceRange(0.8m, 1.2m),
            new PriceRange(1.2m, 3.2m),
            new PriceRange(3.2m, 6.4m),
            new PriceRange(6.4m, 9.6m),
            new PriceRange(9.6m, 12.0m),
            new PriceRange(12.0m, 13.6m),
            new PriceRange(13.6m, 16.0m)
        },
        [ConsultingServiceType.FeasibilityStudyEvaluation] = new[]
        {
            new PriceRange(0.8m, 1.2m),
            new PriceRange(1.2m, 2.0m),
            new PriceRange(2.0m, 4.0m),
            new PriceRange(4.0m, 8.0m),
            new PriceRange(8.0m, 12.0m),
            new PriceRange(12.0m, 16.0m),
            new PriceRange(16.0m, 20.0m),
            new PriceRange(20.0m, 28.0m)
        },
        [ConsultingServiceType.PreliminaryDesignEvaluation] = new[] 
        {
            // 复用可研评估档位定价基准
            new PriceRange(0.8m, 1.2m),
            new PriceRange(1.2m, 2.0m),
            new PriceRange(2.0m, 4.0m),
            new PriceRange(4.0m, 8.0m),
            new PriceRange(8.0m, 12.0m),
            new PriceRange(12.0m, 16.0m),
            new PriceRange(16.0m, 20.0m),
            new PriceRange(20.0m, 28.0m)
        }
    };

    public static IReadOnlyList<ConsultingServiceType> AllServices { get; } = new[]
    {
        ConsultingServiceType.ProjectProposalPreparation,
        ConsultingServiceType.FeasibilityStudyPreparation,
        ConsultingServiceType.ProjectProposalEvaluation,
        ConsultingServiceType.FeasibilityStudyEvaluation,
        ConsultingServiceType.PreliminaryDesignEvaluation
    };

    /// <summary>
    /// Throws KeyNotFoundException for a service type that has no entry in ServiceNames.
    /// </summary>
    public static string GetServiceName(ConsultingServiceType serviceType) => ServiceNames[serviceType];

    public static QuoteCalculationResult Calculate(QuoteInput input)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));

        if (input.InvestmentAmount < 0m)
            throw new ArgumentException("请输入大于或等于 0 的投资额。");
        if (input.IndustryCoefficient <= 0m)
            throw new ArgumentException("请输入有效行业调整系数：请输入大于 0 的数值。");
        // Complexity is bounded to 0.80–1.20 inclusive, the industry coefficient only has to be
        // positive, and the discount must lie in (0, 1], so 1.00 means no discount.
        if (input.ComplexityCoefficient < 0.80m || input.ComplexityCoefficient > 1.20m)
            throw new ArgumentException("请输入有效项目复杂系数：请输入 0.80 到 1.20 之间的数值。");
        if (input.Discount <= 0m || input.Discount > 1.00m)
            throw new ArgumentException("请输入有效折扣：请输入 0 到 1 之间的数值，例如 0.80。");
        if (input.CustomQuotedPriceWan.HasValue && input.CustomQuotedPriceWan.Value < 0m)
            throw new ArgumentException("实际报价不能小于 0。");

        // 投资额统一折算为「万元」再选档。
        var investmentWan = input.InvestmentUnit == InvestmentUnit.YiYuan
            ? input.InvestmentAmount * 10000m
            : input.InvestmentAmount;

        var tierIndex = FindTierIndex(investmentWan);
        var tier = Tiers[tierIndex];
        // The same tierIndex that picked the label picks the price range, which is why the tables
        // must stay aligned with Tiers.
        var priceRange = ServicePriceTables[input.ServiceType][tierIndex];

        decimal basePriceWan;
        string? note = null;
        string basePriceSource;

        if (tier.UpperWan.HasValue)
        {
            var lowerWan = tier.LowerWan;
            var upperWan = tier.UpperWan.Value;
            // Linear position inside the tier, with inclusive upper bounds. Example: feasibility
            // study preparation at 2000 wan falls in 1000–3000, ratio = (2000−1000)÷(3000−1000) =
            // 0.5, base = 4.8+(9.6−4.8)×0.5 = 7.2; an amount of 0 gives the tier minimum 0.8 and
            // 500 gives the maximum 1.2.
            var ratio = (investmentWan - lowerWan) / (upperWan - lowerWan);
            basePriceWan = priceRange.MinWan + (priceRange.MaxWan - priceRange.MinWan) * ratio;
            basePriceSource =
                $"{FmtTrim(priceRange.MinWan)}+({FmtTrim(priceRange.MaxWan)}-{FmtTrim(priceRange.MinWan)})×({FmtTrim(investmentWan)}-{FmtTrim(lowerWan)})÷({FmtTrim(upperWan)}-{FmtTrim(lowerWan)})";
        }
        else
        {
            // The open tier has no upper bound to interpolate against, so any amount above 500000
            // wan gets the tier's maximum.
            basePriceWan = priceRange.MaxWan;
            note = "50亿元以上因表格未给出投资额上限，按该档最高参考价计算。";
            basePriceSource = FmtTrim(priceRange.MaxWan);
        }

        // 第二步：基准 × 行业系数 × 复杂系数。
        var marketPriceWan = basePriceWan * input.IndustryCoefficient * input.ComplexityCoefficient;

        // 第三步：× 折扣。
        var discountedPriceWan = marketPriceWan * input.Discount;

        // 实际报价：默认等于折扣后市场价，保留两位小数四舍五入。
        var quotedPriceWan = Math.Round(
            input.CustomQuotedPriceWan ?? discountedPriceWan,
            2,
            MidpointRounding.AwayFromZero);
        // 5.70 wan becomes 57000.00 yuan; this yuan value feeds both the capital text and the
        // lowercase amount in the introduction, so the two always agree.
        var quotedPriceYuan = Math.Round(quotedPriceWan * 10000m, 2, MidpointRounding.AwayFromZero);
        var upperRmb = RmbConverter.ToUpperRmb(quotedPriceYuan);

        // InvariantCulture keeps '.' as the decimal point; the bracketed base uses FmtTrim (up to
        // four decimals) while the coefficients and the result use two.
        var formula = string.Format(
            CultureInfo.InvariantCulture,
            "1. 市场参考价计算过程（{0}）：\n市场参考价=〔{1}〕×{2}×{3}={4}万元",
            tier.Label,
            basePriceSource,
            FmtCoeff(input.IndustryCoefficient),
            FmtCoeff(input.ComplexityCoefficient),
            FmtMoney(marketPriceWan));
        if (note is not null)
            formula += $"\n注：{note}";

        var serviceName = ServiceNames[input.ServiceType];
        // Blank names fall back to fixed default wording, so the letter never has empty slots.
        var projectName = string.IsNullOrWhiteSpace(input.ProjectName) ? "咨询评估项目" : input.ProjectName.Trim();
        var clientName = string.IsNullOrWhiteSpace(input.ClientName) ? "贵公司" : input.ClientName.Trim();
        var quotingUnit = string.IsNullOrWhiteSpace(input.QuotingUnit) ? "报价单位" : input.QuotingUnit.Trim();
        var documentTitle = $"{projectName}{serviceName}报价函";

        // "N2" adds thousands separators, giving "57,000.00" in the example.
        var quotedText = quotedPriceYuan.ToString("N2", CultureInfo.InvariantCulture);
        var introduction = $"非常感谢贵公司对我公司的信任。我公司全面知悉了贵公司{projectName}{serviceName}服务工作的相关内容及要求，经研究并结合本项目实际情况，现就贵公司{projectName}{serviceName}服务工作的最终报价为：人民币{upperRmb}（人民币小写：¥{quotedText}元）。";

        return new QuoteCalculationResult
        {
            ServiceType = input.ServiceType,
            ServiceName = serviceName,
            NormalizedInvestmentWan = investmentWan,
            TierLabel = tier.Label,
            BasePriceWan = basePriceWan,
            IndustryCoefficient = input.IndustryCoefficient,
            ComplexityCoefficient = input.ComplexityCoefficient,
            MarketPriceWan = marketPriceWan,
            Discount = input.Discount,
            DiscountedPriceWan = discountedPriceWan,
            QuotedPriceWan = quotedPriceWan,
            QuotedPriceYuan = quotedPriceYuan,
            QuotedPriceRmbUpper = upperRmb,
            MarketPriceFormula = formula,
            Note = note,
            DocumentTitle = documentTitle,
            ClientName = clientName,
            Introduction = introduction,
            QuotingUnit = quotingUnit,
            FormattedDate = input.QuoteDate.ToString("yyyy年M月d日", CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Returns the first tier whose upper bound is at least the amount, so a boundary belongs to
    /// the lower tier: 500 gives index 0 and 500.01 gives index 1; anything above 500000 falls
    /// through to the last tier.
    /// </summary>
    private static int FindTierIndex(decimal investmentWan)
    {
        for (var i = 0; i < Tiers.Count - 1; i++)
        {
            var upper = Tiers[i].UpperWan!.Value;
            if (investmentWan <= upper)
                return i;
        }

        return Tiers.Count - 1;
    }

    /// <summary>
    /// Rounds half away from zero to two places, e.g. 7.125 gives "7.13"; FmtCoeff below does the
    /// same.
    /// </summary>
    public static string FmtMoney(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);

    public static string FmtCoeff(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounds to four places and drops trailing zeros, e.g. 4.80 gives "4.8" and 2000 gives "2000".
    /// </summary>
    public static string FmtTrim(decimal value)
    {
        var rounded = Math.Round(value, 4, MidpointRounding.AwayFromZero);
        var text = rounded.ToString("0.####", CultureInfo.InvariantCulture);
        // A negative-zero result is shown as "0".
        return text == "-0" ? "0" : text;
    }
}
