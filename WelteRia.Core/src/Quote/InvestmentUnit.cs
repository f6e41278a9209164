/*
 * The unit in which QuoteInput.InvestmentAmount is entered. The default, WanYuan, is taken as it
 * is; QuoteCalculator multiplies an amount in YiYuan by 10000 to get wan.
 */
namespace WelteRia.Core.Quote;

/// <summary>投资额单位。</summary>
public enum InvestmentUnit
{
    /// <summary>万元（默认）。</summary>
    WanYuan,

    /// <summary>亿元。</summary>
    YiYuan
}
