/*
 * Produces the quote letter as .docx bytes by loading the embedded template, opening it as a zip
 * in memory and replacing {{...}} placeholders in word/document.xml with values from a
 * QuoteCalculationResult. Generate adds the save step through AtomicFileWriter, so a failed save
 * does not leave a half-written letter at the destination. Values are XML-escaped, and multi-line
 * values are split into text runs joined by w:br line breaks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Text;

namespace WelteRia.Core.Quote;

public static class QuoteLetterGenerator
{
    /// <summary>
    /// The manifest name is the assembly's default namespace plus the folder path of the embedded
    /// template; if it does not match, GenerateBytes throws InvalidOperationException.
    /// </summary>
    private const string TemplateResourceName = "WelteRia.Core.Templates.QuoteLetterTemplate.docx";

    public static void Generate(QuoteCalculationResult result, string destinationPath)
    {
        if (result == null) throw new ArgumentNullException(nameof(result));
        if (string.IsNullOrWhiteSpace(destinationPath)) throw new ArgumentException("请指定有效的保存路径。", nameof(destinationPath));

        var bytes = GenerateBytes(result);
        AtomicFileWriter.WriteBytes(destinationPath, bytes);
    }

    public static byte[] GenerateBytes(QuoteCalculationResult result)
    {
        if (result == null) throw new ArgumentNullException(nameof(result));

        // 从嵌入资源加载 Word 模板
        using var resourceStream = typeof(QuoteLetterGenerator).Assembly.GetManifestResourceStream(TemplateResourceName);
        if (resourceStream == null)
        {
            throw new InvalidOperationException("未找到内置报价函模板。");
        }

        // 复制到内存流（ZipArchive 需要可写流）
        using var ms = new MemoryStream();
        // The manifest stream is copied because Update mode needs a seekable, writable stream, and
        // the position is reset so the archive reads from the start.
        resourceStream.CopyTo(ms);
        ms.Position = 0;

        // 构建字段替换字典（占位符 → 实际值）
        var replacements = BuildReplacements(result);

        // leaveOpen keeps ms alive after the archive is disposed; the archive only writes its
        // changes on dispose, so ToArray must run after this block.
        using (var archive = new ZipArchive(ms, ZipArchiveMode.Update, leaveOpen: true))
        {
            var documentEntry = archive.GetEntry("word/document.xml");
            if (documentEntry == null)
            {
                throw new InvalidOperationException("报价函模板结构损坏：缺少 word/document.xml。");
            }

            // 读取 document.xml
            string documentXml;
            using (var reader = new StreamReader(documentEntry.Open(), Encoding.UTF8))
            {
                documentXml = reader.ReadToEnd();
            }

            // 替换所有占位符
            foreach (var kvp in replacements)
            {
                // Matching is plain text, so a placeholder is found only where its characters
                // appear contiguously in document.xml; each value is escaped before it is
                // inserted.
                documentXml = documentXml.Replace(kvp.Key, EscapeXmlWithLineBreaks(kvp.Value));
            }

            // 写回 document.xml（先删再建，避免 Update 模式下覆盖异常）
            documentEntry.Delete();
            var newEntry = archive.CreateEntry("word/document.xml", CompressionLevel.Optimal);
            // The new entry is written as UTF-8 without a byte-order mark.
            using (var writer = new StreamWriter(newEntry.Open(), new UTF8Encoding(false)))
            {
                writer.Write(documentXml);
            }
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Maps each template placeholder to display text; the discount is shown as a percentage with
    /// up to two decimals, e.g. 0.80 gives "80%" and 0.855 gives "85.5%".
    /// </summary>
    private static Dictionary<string, string> BuildReplacements(QuoteCalculationResult result)
    {
        // 包含所有需要替换的标记（占位符 → 数值）
        return new Dictionary<string, string>
        {
            ["{{TITLE}}"] = result.DocumentTitle,
            ["{{CLIENT_NAME}}"] = result.ClientName,
            ["{{INTRODUCTION}}"] = result.Introduction,
            ["{{INVESTMENT}}"] = QuoteCalculator.FmtTrim(result.NormalizedInvestmentWan),
            ["{{INDUSTRY_COEFFICIENT}}"] = QuoteCalculator.FmtCoeff(result.IndustryCoefficient),
            ["{{COMPLEXITY_COEFFICIENT}}"] = QuoteCalculator.FmtCoeff(result.ComplexityCoefficient),
            ["{{MARKET_PRICE}}"] = QuoteCalculator.FmtMoney(result.MarketPriceWan),
            // 折扣百分比格式化（去尾零）
            ["{{DISCOUNT}}"] = (result.Discount * 100m).ToString("0.##", CultureInfo.InvariantCulture) + "%",
            ["{{DISCOUNTED_PRICE}}"] = QuoteCalculator.FmtMoney(result.DiscountedPriceWan),
            ["{{QUOTED_PRICE}}"] = QuoteCalculator.FmtMoney(result.QuotedPriceWan),
            ["{{MARKET_FORMULA}}"] = result.MarketPriceFormula,
            ["{{QUOTING_UNIT}}"] = result.QuotingUnit,
            ["{{DATE}}"] = result.FormattedDate
        };
    }

    /// <summary>
    /// XML 转义，同时将换行符转换为 Word 的换行（w:br）。
    /// </summary>
    private static string EscapeXmlWithLineBreaks(string value)
    {
        // Null or empty values become empty text, so the placeholder disappears from the letter.
        if (string.IsNullOrEmpty(value)) return string.Empty;

        // 先统一换行符
        var normalized = value.Replace("\r\n", "\n").Replace("\r", "\n");
        var lines = normalized.Split('\n');

        if (lines.Length == 1)
            return SecurityElement.Escape(lines[0]) ?? string.Empty;

        // 多行：每行作为独立 w:t，用 w:br 分隔
        var sb = new StringBuilder();
        for (var i = 0; i < lines.Length; i++)
        {
            if (i > 0)
                sb.Append("</w:t><w:br/><w:t xml:space=\"preserve\">");
            sb.Append(SecurityElement.Escape(lines[i]) ?? string.Empty);
        }

        return sb.ToString();
    }
}
