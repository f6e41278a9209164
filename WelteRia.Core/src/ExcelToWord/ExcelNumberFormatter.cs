/*
 * Renders a double as text by following an Excel number-format pattern. FormatNumber picks the
 * section for the value's sign and drops color tags. It then swaps each literal token for a
 * private-use placeholder character so that digits or symbols inside literals are not read as
 * placeholders. Next it matches the remaining section against one numeric shape and builds the
 * number in decimal arithmetic, putting the literals back at the end. "General" and "@" patterns,
 * and a General token among literals, go to FormatGeneral. Any shape, parse or overflow it cannot
 * handle falls back to FormatShortestFloat.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace WelteRia.Core.ExcelToWord
{
    /// <summary>
    /// Renders a number using an Excel number-format pattern, so the Word output reads the way the
    /// source sheet displays the value (e.g. "General" -> 1.2e-05, "0.00E+00" -> 1.20E-05). Handles
    /// multi-section formats (positive;negative;zero), literals, bracketed colors/[$...] tokens,
    /// percent, digit grouping and exponents.
    /// </summary>
    public static class ExcelNumberFormatter
    {
        /// <summary>
        /// Splits only on semicolons followed by an even number of quotes, so a ';' inside a quoted
        /// literal stays part of its section.
        /// </summary>
        private static readonly Regex SectionSplitter = new Regex(
            @";(?=(?:[^""]*""[^""]*"")*[^""]*$)", RegexOptions.Compiled);

        private static readonly Regex ColorTagRegex = new Regex(
            @"\[(?:Black|Blue|Cyan|Green|Magenta|Red|White|Yellow|Color\d+)\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Alternation order: quoted literals | escaped char | underscore-space | star-fill | [$...] token.
        private static readonly Regex ProtectLiteralRegex = new Regex(
            @"""[^""]*""|\\.|_.|\*.|\[\$[^\]]*\]", RegexOptions.Compiled);

        /// <summary>
        /// Groups are prefix, integer placeholders with commas, optional fraction placeholders,
        /// optional exponent, and suffix; prefix and suffix can hold no '0', '#' or '?', so
        /// literals must already be replaced by placeholders.
        /// </summary>
        private static readonly Regex NumericFormatRegex = new Regex(
            @"\A([^0#?]*)([0#,?]+)(?:\.([0#?]+))?([eE][+-]0+)?([^0#?]*)\z", RegexOptions.Compiled);

        public static string FormatNumber(double value, string pattern)
        {
            // A null or empty pattern is treated as General.
            var normalized = string.IsNullOrEmpty(pattern) ? "General" : pattern;
            // The text format "@" shows a number as General does.
            if (string.Equals(normalized, "general", StringComparison.OrdinalIgnoreCase) || normalized == "@")
            {
                return FormatGeneral(value);
            }

            var sections = SectionSplitter.Split(normalized);
            // A negative value uses the second section if there is one, and zero uses the third;
            // otherwise the first is used. For example, -5 with "0;(0);-" picks "(0)" and gets no
            // added minus sign, because the minus is only prepended for section 0.
            var sectionIndex = value < 0 && sections.Length > 1 ? 1 : (value == 0 && sections.Length > 2 ? 2 : 0);
            var section = sections[sectionIndex];
            // An empty chosen section renders nothing; for example, -3 with "0;;" returns an empty
            // string.
            if (string.IsNullOrEmpty(section))
            {
                return string.Empty;
            }

            section = ColorTagRegex.Replace(section, string.Empty);

            var literals = new List<string>();
            // Each protected token becomes the single character U+E000 plus its list index; the
            // loop after formatting swaps these back in the same order.
            section = ProtectLiteralRegex.Replace(section, match =>
            {
                var token = match.Value;
                string literal;
                if (token.StartsWith("\"", StringComparison.Ordinal))
                {
                    literal = token.Substring(1, token.Length - 2);
                }
                else if (token.StartsWith("[$", StringComparison.Ordinal))
                {
                    // Only the text before the first '-' inside a [$...] token is kept as the
                    // literal.
                    var inner = token.Substring(2, token.Length - 3);
                    var dash = inner.IndexOf('-');
                    literal = dash >= 0 ? inner.Substring(0, dash) : inner;
                }
                else
                {
                    switch (token[0])
                    {
                        case '\\': literal = token.Substring(1); break;
                        // An underscore pair reserves one character's width, so it renders as a
                        // single space; a star fill renders as nothing.
                        case '_': literal = " "; break;
                        case '*': literal = string.Empty; break;
                        default: literal = token; break;
                    }
                }

                literals.Add(literal);
                return ((char)(0xE000 + literals.Count - 1)).ToString();
            });

            var numeric = NumericFormatRegex.Match(section);
            string result;
            if (!numeric.Success)
            {
                // Leftover placeholders or a '[' mean the section holds a shape this parser does
                // not cover, such as an unrecognized bracket tag. A section with neither is
                // treated as literal text, in which a General token shows the number; only
                // section 0 keeps the value's sign, as with numeric sections.
                if (section.IndexOfAny(new[] { '0', '#', '?', '[' }) >= 0)
                {
                    return FormatShortestFloat(value); // unrecognized numeric shape; return unquoted shortest representation
                }

                result = section; // pure-literal section
                var general = result.IndexOf("General", StringComparison.OrdinalIgnoreCase);
                if (general >= 0)
                {
                    result = result.Remove(general, "General".Length).Insert(general, FormatGeneral(sectionIndex == 0 ? value : Math.Abs(value)));
                }
            }
            else
            {
                var prefix = numeric.Groups[1].Value;
                var intPart = numeric.Groups[2].Value;
                var decPart = numeric.Groups[3].Success ? numeric.Groups[3].Value : string.Empty;
                var expPart = numeric.Groups[4].Success ? numeric.Groups[4].Value : string.Empty;
                var suffix = numeric.Groups[5].Value;

                // The decimal comes from the shortest round-trip text of the double, so it carries
                // exactly the digits that text shows. If that text will not parse as a decimal, or
                // the decimal cannot hold all its digits, the shortest float text is returned instead.
                if (!TryParseShortestDecimal(value, out var numericValue))
                {
                    return FormatShortestFloat(value); // exponent out of decimal range; exact shortest representation
                }

                // The sign is dropped here; only the first section gets a '-' added below, while
                // the other sections supply their own sign text.
                numericValue = Math.Abs(numericValue);

                try
                {
                    // Each '%' left after literal protection multiplies by 100, so a quoted '%'
                    // does not scale. For example, 0.125 with "0.0%" becomes 12.5 and renders as
                    // "12.5%".
                    for (var p = CountChar(section, '%'); p-- > 0;)
                    {
                        numericValue *= 100m;
                    }

                    // Each trailing comma after the last placeholder divides by 1000. For example,
                    // 1234567 with "#,##0," has one trailing comma, so it becomes 1234.567, which
                    // rounds to 1235 and renders as "1,235".
                    var scaleDown = intPart.TrimEnd(',');
                    for (var i = intPart.Length - scaleDown.Length; i-- > 0;)
                    {
                        numericValue /= 1000m;
                    }
                    intPart = scaleDown;

                    var exponent = 0;
                    // Normalizes the mantissa into [1,10). For example, 0.0000123 with "0.00E+00"
                    // gets exponent -5 and mantissa 1.23, giving "1.23E-05".
                    if (numericValue != 0m && !string.IsNullOrEmpty(expPart))
                    {
                        exponent = GetDecimalExponent(numericValue);
                        numericValue = ScaleDecimal(numericValue, -exponent);
                    }

                    numericValue = Math.Round(numericValue, decPart.Length, MidpointRounding.AwayFromZero);
                    // Rounding can carry the mantissa up to 10. For example, 9.996 rounded to two
                    // places becomes 10.00, which is shifted back to 1.00 with the exponent raised
                    // by one.
                    if (!string.IsNullOrEmpty(expPart) && numericValue >= 10m)
                    {
                        numericValue /= 10m;
                        exponent++;
                    }

                    // Invariant "F" output gives a '.' separator and no grouping, so the split on
                    // '.' below is reliable.
                    var numStr = numericValue.ToString("F" + decPart.Length, CultureInfo.InvariantCulture);
                    var dotIdx = numStr.IndexOf('.');
                    string intStr;
                    string fracStr;
                    if (dotIdx >= 0)
                    {
                        intStr = numStr.Substring(0, dotIdx);
                        fracStr = numStr.Substring(dotIdx + 1);
                    }
                    else
                    {
                        intStr = numStr;
                        fracStr = string.Empty;
                    }

                    // The minimum integer digit count is the number of '0' placeholders; '#' and
                    // '?' add no padding.
                    var minInt = CountChar(intPart, '0');
                    if (intStr.Length < minInt)
                    {
                        intStr = intStr.PadLeft(minInt, '0');
                    }

                    // A zero integer part is suppressed unless an explicit zero placeholder
                    // anchors the integer part.
                    if (intStr == "0" && intPart.IndexOf('0') < 0)
                    {
                        intStr = string.Empty;
                    }

                    if (intPart.IndexOf(',') >= 0 && !string.IsNullOrEmpty(intStr))
                    {
                        intStr = InsertThousandsSeparators(intStr);
                    }

                    // The fraction keeps digits up to the last '0' placeholder, and trailing zeros
                    // past it are dropped. For example, 1.5 with "0.0#" gives fracStr "50",
                    // minFrac 1 and trimmed "5", so the result is "1.5".
                    var minFrac = decPart.LastIndexOf('0') + 1;
                    var trimmedFrac = fracStr.TrimEnd('0');
                    var keepFrac = Math.Max(minFrac, trimmedFrac.Length);
                    fracStr = keepFrac <= fracStr.Length ? fracStr.Substring(0, keepFrac) : fracStr;

                    var sb = new StringBuilder();
                    // This adds a minus only when a negative value fell into section 0, which
                    // happens when the pattern has a single section.
                    if (value < 0 && sectionIndex == 0)
                    {
                        sb.Append('-');
                    }

                    sb.Append(prefix);
                    sb.Append(intStr);
                    if (!string.IsNullOrEmpty(fracStr))
                    {
                        sb.Append('.');
                        sb.Append(fracStr);
                    }

                    if (!string.IsNullOrEmpty(expPart))
                    {
                        // A negative exponent always shows '-'. A positive one shows '+' only when
                        // the pattern has "E+". The digit count is the number of zeros after the
                        // sign, so "E+00" gives two digits.
                        var sign = exponent < 0 ? "-" : (expPart[1] == '+' ? "+" : string.Empty);
                        var expDigits = Math.Max(1, expPart.Length - 2);
                        sb.Append(expPart[0]);
                        sb.Append(sign);
                        sb.Append(Math.Abs(exponent).ToString(CultureInfo.InvariantCulture).PadLeft(expDigits, '0'));
                    }

                    sb.Append(suffix);
                    result = sb.ToString();
                }
                catch (OverflowException)
                {
                    return FormatShortestFloat(value); // magnitude beyond decimal range
                }
            }

            // Placeholders are restored in index order, for numeric and pure-literal sections
            // alike.
            for (var i = 0; i < literals.Count; i++)
            {
                result = result.Replace(((char)(0xE000 + i)).ToString(), literals[i]);
            }

            return result;
        }

        /// <summary>
        /// Whole numbers below 1e15 in magnitude print as plain integer digits via long. Everything
        /// else, including NaN and infinities, uses G15 with a lowercase 'e', so 0.000012 gives
        /// "1.2e-05".
        /// </summary>
        public static string FormatGeneral(double value)
        {
            if (Math.Abs(value) < 1e15 && Math.Floor(value) == value && !double.IsInfinity(value) && !double.IsNaN(value))
            {
                return ((long)value).ToString(CultureInfo.InvariantCulture);
            }

            return value.ToString("G15", CultureInfo.InvariantCulture).Replace('E', 'e');
        }

        /// <summary>
        /// Tries G15, G16 and then G17, returning the first text that parses back to the same
        /// double.
        /// </summary>
        private static string FormatShortestFloat(double value)
        {
            // Start from G15 (what Excel "General" uses) and only widen to G16/G17 when G15
            // loses precision, so 4.05E-05 formats as "4.05e-05".
            var g15 = value.ToString("G15", CultureInfo.InvariantCulture);
            if (double.TryParse(g15, NumberStyles.Float, CultureInfo.InvariantCulture, out var g15Parsed) && g15Parsed == value)
            {
                return g15.Replace('E', 'e');
            }

            var g16 = value.ToString("G16", CultureInfo.InvariantCulture);
            if (double.TryParse(g16, NumberStyles.Float, CultureInfo.InvariantCulture, out var g16Parsed) && g16Parsed == value)
            {
                return g16.Replace('E', 'e');
            }

            return value.ToString("G17", CultureInfo.InvariantCulture).Replace('E', 'e');
        }

        private static bool TryParseShortestDecimal(double value, out decimal dec)
        {
            // Digits past the 28th decimal place are rounded away, or all of them for a tiny value,
            // so the decimal must read back as the same double.
            return decimal.TryParse(FormatShortestFloat(value), NumberStyles.Float, CultureInfo.InvariantCulture, out dec) &&
                double.Parse(dec.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture) == value;
        }

        /// <summary>
        /// Returns how many times the magnitude must be divided or multiplied by 10 to land in
        /// [1,10), so 0.0000123 gives -5. Zero returns early because the second loop would never
        /// end for it.
        /// </summary>
        private static int GetDecimalExponent(decimal value)
        {
            if (value == 0m)
            {
                return 0;
            }

            var magnitude = Math.Abs(value);
            var exponent = 0;
            while (magnitude >= 10m)
            {
                magnitude /= 10m;
                exponent++;
            }

            while (magnitude < 1m)
            {
                magnitude *= 10m;
                exponent--;
            }

            return exponent;
        }

        /// <summary>
        /// Scales by repeated multiplication or division by 10, staying in decimal arithmetic; a
        /// multiply can throw OverflowException, which FormatNumber catches.
        /// </summary>
        private static decimal ScaleDecimal(decimal value, int powerOfTen)
        {
            var result = value;
            if (powerOfTen > 0)
            {
                for (var i = 0; i < powerOfTen; i++)
                {
                    result *= 10m;
                }
            }
            else if (powerOfTen < 0)
            {
                for (var i = 0; i < -powerOfTen; i++)
                {
                    result /= 10m;
                }
            }

            return result;
        }

        /// <summary>
        /// Expects a string of digits only; callers pass the integer part of an absolute value. For
        /// example, "1234567" has a first group of 1, giving "1," then "234" and ",567", for
        /// "1,234,567"; "123456" has no partial group and gives "123,456".
        /// </summary>
        private static string InsertThousandsSeparators(string digits)
        {
            var length = digits.Length;
            if (length <= 3)
            {
                return digits;
            }

            var sb = new StringBuilder(length + length / 3);
            var firstGroup = length % 3;
            if (firstGroup > 0)
            {
                sb.Append(digits, 0, firstGroup);
                sb.Append(',');
            }

            for (var i = firstGroup; i < length; i += 3)
            {
                if (i > firstGroup)
                {
                    sb.Append(',');
                }

                sb.Append(digits, i, 3);
            }

            return sb.ToString();
        }

        private static int CountChar(string s, char c)
        {
            var count = 0;
            for (var i = 0; i < s.Length; i++)
            {
                if (s[i] == c)
                {
                    count++;
                }
            }

            return count;
        }
    }
}
