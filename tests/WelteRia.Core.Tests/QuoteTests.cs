/*
 * The quote job from a calculation to a letter, then the pricing rules and the capital-numeral
 * amounts it rests on.
 */
using System;
using System.IO;
using System.IO.Compression;
using WelteRia.Core.Quote;
using Xunit;

namespace WelteRia.Core.Tests
{
    /// <summary>
    /// Money amounts are in units of ten thousand yuan (万元) unless a name says otherwise. Rounded
    /// values are compared as exact decimals.
    /// </summary>
    public class QuoteTests
    {
        /// <summary>
        /// Fixed coefficients are used so every expected price can be traced by hand: industry
        /// 1.10, complexity 0.90 and discount 0.80.
        /// </summary>
        private static QuoteInput Input(decimal investment, InvestmentUnit unit = InvestmentUnit.WanYuan) => new QuoteInput
        {
            ServiceType = ConsultingServiceType.FeasibilityStudyPreparation,
            InvestmentAmount = investment,
            InvestmentUnit = unit,
            IndustryCoefficient = 1.10m,
            ComplexityCoefficient = 0.90m,
            Discount = 0.80m,
            ProjectName = "城南污水处理厂",
            ClientName = "某某建设有限公司",
            QuotingUnit = "某某咨询有限公司",
            QuoteDate = new DateTime(2026, 3, 8)
        };

        [Fact]
        public void Calculate_ThenGenerate_WritesEveryValueIntoTheLetter()
        {
            // 2000 falls in the 1000–3000 tier: 4.8+(9.6−4.8)×1000÷2000 = 7.2. Then 7.2×1.10×0.90
            // = 7.128, which rounds to 7.13. Finally 7.13×0.80 = 5.704, which rounds to 5.70, or
            // 57,000 yuan.
            var result = QuoteCalculator.Calculate(Input(2000m));
            Assert.Equal(7.2m, result.BasePriceWan);
            Assert.Equal(5.70m, result.QuotedPriceWan);
            Assert.Equal("伍万柒仟元整", result.QuotedPriceRmbUpper);

            // A unique temp name keeps parallel runs apart, and the finally block deletes the file
            // even when an assertion fails.
            var path = Path.Combine(Path.GetTempPath(), "welteria-quote-" + Guid.NewGuid().ToString("N") + ".docx");
            try
            {
                QuoteLetterGenerator.Generate(result, path);
                string xml;
                // A .docx is a zip archive, and the body text lives in word/document.xml.
                using (var zip = ZipFile.OpenRead(path))
                using (var reader = new StreamReader(zip.GetEntry("word/document.xml").Open()))
                    xml = reader.ReadToEnd();

                // Values wrapped in > and < must fill a whole text run, so 2000 cannot match
                // inside a longer number.
                foreach (var value in new[] { "城南污水处理厂编制可行性研究报告报价函", "某某建设有限公司", "人民币伍万柒仟元整（人民币小写：¥57,000.00元）",
                    ">2000<", ">1.10<", ">0.90<", ">7.13<", ">80%<", ">5.70<", "市场参考价=〔4.8+(9.6-4.8)×(2000-1000)÷(3000-1000)〕×1.10×0.90=7.13万元", "某某咨询有限公司", "2026年3月8日" })
                    Assert.Contains(value, xml);
                // No template placeholder may be left unreplaced.
                Assert.DoesNotContain("{{", xml);
                // The tier heading and the formula sit in one paragraph, split by a w:br line
                // break.
                Assert.Contains("（1000万元～3000万元）：</w:t><w:br/><w:t xml:space=\"preserve\">市场参考价=", xml);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void Tiers_SplitAtTheirUpperBound_ConvertYiYuan_AndCapTheOpenTopTier()
        {
            // Exactly 500 stays in the lower tier, so a tier's upper bound is inclusive, and it
            // gives that bound's price of 3.2.
            var atBound = QuoteCalculator.Calculate(Input(500m));
            Assert.Equal("500万元以下", atBound.TierLabel);
            Assert.Equal(3.2m, atBound.BasePriceWan);
            Assert.Null(atBound.Note);

            var aboveBound = QuoteCalculator.Calculate(Input(500.01m));
            Assert.Equal("500万元～1000万元", aboveBound.TierLabel);
            // Just past 500, the price interpolates from 3.2 toward 4.8 over the 500-wide tier.
            // The expected value is computed exactly, with no rounding.
            Assert.Equal(3.2m + 1.6m * 0.01m / 500m, aboveBound.BasePriceWan);

            // 0.2 亿元 is normalised to 2000 万元 and gives the same base price as the first test.
            var yi = QuoteCalculator.Calculate(Input(0.2m, InvestmentUnit.YiYuan));
            Assert.Equal(2000m, yi.NormalizedInvestmentWan);
            Assert.Equal(7.2m, yi.BasePriceWan);

            // 80 亿元 lands in the open top tier, whose price is capped at 200. Its note is also
            // appended to the formula text after 注：.
            var top = QuoteCalculator.Calculate(Input(80m, InvestmentUnit.YiYuan));
            Assert.Equal("50亿元以上", top.TierLabel);
            Assert.Equal(200m, top.BasePriceWan);
            Assert.NotNull(top.Note);
            Assert.Contains("注：" + top.Note, top.MarketPriceFormula);
        }

        [Fact]
        public void CustomQuotedPrice_IsRoundedAndSpelledOut()
        {
            // The custom price overrides the computed one and is rounded to two places: 3.14159
            // becomes 3.14, which is 31,400 yuan.
            var input = Input(2000m);
            input.CustomQuotedPriceWan = 3.14159m;
            var result = QuoteCalculator.Calculate(input);
            Assert.Equal(3.14m, result.QuotedPriceWan);
            Assert.Equal("叁万壹仟肆佰元整", result.QuotedPriceRmbUpper);
            Assert.Contains("¥31,400.00元", result.Introduction);
        }

        [Theory]
        [InlineData(-1, 1.0, 1.0, 1.0, null, "请输入大于或等于 0 的投资额。")]
        [InlineData(100, 0.0, 1.0, 1.0, null, "请输入有效行业调整系数：请输入大于 0 的数值。")]
        [InlineData(100, 1.0, 0.79, 1.0, null, "请输入有效项目复杂系数：请输入 0.80 到 1.20 之间的数值。")]
        [InlineData(100, 1.0, 1.21, 1.0, null, "请输入有效项目复杂系数：请输入 0.80 到 1.20 之间的数值。")]
        [InlineData(100, 1.0, 1.0, 1.01, null, "请输入有效折扣：请输入 0 到 1 之间的数值，例如 0.80。")]
        [InlineData(100, 1.0, 1.0, 1.0, -0.01, "实际报价不能小于 0。")]
        public void Calculate_RejectsEachInvalidInput(double investment, double industry, double complexity, double discount, double? custom, string message)
        {
            // Attribute arguments cannot be decimal, so the values arrive as doubles and are cast.
            // Each row breaks exactly one rule, and the message must match word for word.
            var input = new QuoteInput
            {
                InvestmentAmount = (decimal)investment,
                IndustryCoefficient = (decimal)industry,
                ComplexityCoefficient = (decimal)complexity,
                Discount = (decimal)discount,
                CustomQuotedPriceWan = (decimal?)custom
            };
            Assert.Equal(message, Assert.Throws<ArgumentException>(() => QuoteCalculator.Calculate(input)).Message);
        }

        [Theory]
        [InlineData(0, "零元整")]
        [InlineData(0.5, "伍角整")]
        [InlineData(0.05, "伍分")]
        [InlineData(3.05, "叁元零伍分")]
        [InlineData(1234.56, "壹仟贰佰叁拾肆元伍角陆分")]
        [InlineData(1010, "壹仟零壹拾元整")]
        [InlineData(100000005, "壹亿零伍元整")]
        [InlineData(120030005, "壹亿贰仟零叁万零伍元整")]
        [InlineData(10000000, "壹仟万元整")]
        public void RmbConverter_SpellsAmountsInCapitalNumerals(double yuan, string expected)
        {
            // The cases cover zero, fen with no 整 suffix, and 零 standing in for a zero jiao or
            // inner digits. They also include amounts that cross the 万 and 亿 group boundaries.
            Assert.Equal(expected, RmbConverter.ToUpperRmb((decimal)yuan));
        }

        [Fact]
        public void RmbConverter_RefusesNegativeAmounts()
        {
            // Even one fen below zero is refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => RmbConverter.ToUpperRmb(-0.01m));
        }
    }
}
