/*
 * A short console example of the core library. "convert" does what the program's --convert mode
 * does, with the library's DefaultFontWidthMeasurer in place of the WPF one; "quote" computes a
 * quote for an investment in 万元 and writes the letter. Both run inside the licence gate through
 * LicenseCli, so they follow its exit codes and output lines, and stop once the trial is used up.
 */
using System;
using System.Globalization;
using WelteRia.Core.ExcelToWord;
using WelteRia.Core.Licensing;
using WelteRia.Core.Quote;

namespace WelteRia.Core.Example;

public static class Program
{
    private const string Usage =
        "用法：convert <in.xlsx> <out.docx> [--license-dir <dir>]\n" +
        "      quote <out.docx> <投资额（万元）> [--license-dir <dir>]";

    public static int Main(string[] args)
    {
        var command = args.Length > 0 ? args[0] : string.Empty;
        if (string.Equals(command, "convert", StringComparison.OrdinalIgnoreCase)
            && LicenseCli.TryParse(args, "convert", 2, out var files, out var licenseDir, out _))
        {
            return LicenseCli.RunGated(ProductCodes.FeasibilityTableConverter, licenseDir, () =>
            {
                var count = ExcelToWordConverter.Convert(files[0], files[1], firstRowHeader: true, fontMeasurer: new DefaultFontWidthMeasurer());
                return count.ToString(CultureInfo.InvariantCulture);
            }, Console.Out, Console.Error);
        }

        if (string.Equals(command, "quote", StringComparison.OrdinalIgnoreCase)
            && LicenseCli.TryParse(args, "quote", 2, out var values, out licenseDir, out _)
            && decimal.TryParse(values[1], NumberStyles.Number, CultureInfo.InvariantCulture, out var investmentWan))
        {
            return LicenseCli.RunGated(ProductCodes.QuoteLetterGenerator, licenseDir, () =>
            {
                var result = QuoteCalculator.Calculate(new QuoteInput { InvestmentAmount = investmentWan });
                QuoteLetterGenerator.Generate(result, values[0]);
                return QuoteCalculator.FmtMoney(result.QuotedPriceWan) + "万元";
            }, Console.Out, Console.Error);
        }

        Console.Error.WriteLine("ERR:" + Usage);
        return LicenseCli.ExitUsage;
    }
}
