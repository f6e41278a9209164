/*
 * Writes a non-negative yuan amount in Chinese capital numerals. ToUpperRmb rounds to whole cents,
 * splits the amount into yuan, jiao and fen, then appends the yuan part from ConvertInteger
 * followed by the jiao and fen tail or 整. ConvertInteger breaks the yuan into four-digit groups,
 * each spelled by ConvertSection and followed by its group unit, with one 零 wherever zeros
 * separate nonzero digits.
 */
using System;
using System.Text;

namespace WelteRia.Core.Quote;

/// <summary>人民币金额大写（如：壹万伍仟贰佰叁拾肆元伍角陆分）。</summary>
public static class RmbConverter
{
    private static readonly char[] Digits = { '零', '壹', '贰', '叁', '肆', '伍', '陆', '柒', '捌', '玖' };
    private static readonly string[] SmallUnits = { "", "拾", "佰", "仟" };
    /// <summary>
    /// Units for successive powers of 10^4; there are four, so ConvertInteger handles at most four
    /// groups.
    /// </summary>
    private static readonly string[] BigUnits = { "", "万", "亿", "兆" };

    public static string ToUpperRmb(decimal amountYuan)
    {
        if (amountYuan < 0m)
            throw new ArgumentOutOfRangeException(nameof(amountYuan), "金额不能为负数。");

        // Rounds to two places and then to whole cents, e.g. 1234.56 gives 123456.
        var cents = (long)Math.Round(Math.Round(amountYuan, 2, MidpointRounding.AwayFromZero) * 100m, 0, MidpointRounding.AwayFromZero);
        if (cents == 0)
            return "零元整";

        var yuan = cents / 100;
        // For 123456 cents: yuan = 1234, jiao = 5, fen = 6.
        var jiao = (int)(cents / 10 % 10);
        var fen = (int)(cents % 10);

        var sb = new StringBuilder();
        if (yuan > 0)
        {
            sb.Append(ConvertInteger(yuan));
            sb.Append('元');
        }

        if (jiao == 0 && fen == 0)
        {
            sb.Append('整');
            return sb.ToString();
        }

        if (jiao > 0 && fen == 0)
        {
            sb.Append(Digits[jiao]).Append("角整");
            return sb.ToString();
        }

        if (jiao == 0 && fen > 0)
        {
            // A zero jiao followed by a nonzero fen gets 零 only after a yuan part, so 3.05 gives
            // 叁元零伍分 and 0.05 gives 伍分.
            if (yuan > 0)
                sb.Append('零');
            sb.Append(Digits[fen]).Append('分');
            return sb.ToString();
        }

        sb.Append(Digits[jiao]).Append('角').Append(Digits[fen]).Append('分');
        return sb.ToString();
    }

    private static string ConvertInteger(long value)
    {
        var sections = new int[4];
        var count = 0;
        // Groups are stored lowest first: 120030005 gives [5, 2003, 1] and is spelled 壹亿贰仟零叁万零伍.
        while (value > 0 && count < sections.Length)
        {
            sections[count++] = (int)(value % 10000);
            value /= 10000;
        }

        var sb = new StringBuilder();
        var needZeroLeading = false;
        for (var i = count - 1; i >= 0; i--)
        {
            var section = sections[i];
            if (section == 0)
            {
                if (sb.Length > 0)
                    needZeroLeading = true;
                continue;
            }

            // One 零 is inserted after a skipped zero group, or before a group under 1000 that has
            // leading zeros; so 100000005 gives 壹亿零伍, and a zero group gets no unit of its own.
            if (needZeroLeading || (sb.Length > 0 && section < 1000))
                sb.Append('零');
            needZeroLeading = false;

            sb.Append(ConvertSection(section));
            sb.Append(BigUnits[i]);
        }

        return sb.ToString();
    }

    private static string ConvertSection(int section)
    {
        var sb = new StringBuilder();
        var digits = new[]
        {
            section / 1000 % 10,
            section / 100 % 10,
            section / 10 % 10,
            section % 10
        };

        // pendingZero is set only after a nonzero digit, so leading zeros are skipped and trailing
        // zeros emit nothing: 2003 gives 贰仟零叁, 2000 gives 贰仟 and 10 gives 壹拾.
        var pendingZero = false;
        for (var i = 0; i < 4; i++)
        {
            var digit = digits[i];
            var unitIndex = 3 - i;
            if (digit == 0)
            {
                if (sb.Length > 0)
                    pendingZero = true;
                continue;
            }

            if (pendingZero)
            {
                sb.Append('零');
                pendingZero = false;
            }

            sb.Append(Digits[digit]);
            sb.Append(SmallUnits[unitIndex]);
        }

        return sb.ToString();
    }
}
