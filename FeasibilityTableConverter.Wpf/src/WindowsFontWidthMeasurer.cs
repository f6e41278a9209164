/*
 * Gives the converter a width measurer by wrapping DefaultFontWidthMeasurer and plugging
 * MeasureCjkRun into it as the callback for measuring CJK runs. The font is loaded once in the
 * constructor, and every later measurement reads that field.
 */
using System;
using System.IO;
using WelteRia.Core.ExcelToWord;

namespace FeasibilityTableConverter.Wpf;

/// <summary>
/// 在 WPF 下从 SimSun 的 GlyphTypeface 取字形 advance 宽度，按 12pt 计量。
/// 加载不到字体时返回 null，由 DefaultFontWidthMeasurer 回落启发式宽度
/// （缺字形时全角字 1.0 / 其他 0.6）。
/// </summary>
public sealed class WindowsFontWidthMeasurer : IFontWidthMeasurer
{
    // 通用逻辑留在 DefaultFontWidthMeasurer；
    // 此类只实现「取 CJK 字形宽度」这一平台相关部分。
    private readonly DefaultFontWidthMeasurer _inner;
    private readonly System.Windows.Media.GlyphTypeface? _simSun;

    public WindowsFontWidthMeasurer()
    {
        _simSun = TryLoadSimSun();
        _inner = new DefaultFontWidthMeasurer(MeasureCjkRun);
    }

    public double MeasureLineWidth(string text, bool bold) => _inner.MeasureLineWidth(text, bold);

    /// <summary>
    /// Sums each character's advance in em units and ignores bold. For example, "中a" with advances
    /// 1.0 and 0.5 gives 1.5 × 12 = 18 points. Characters with no glyph use the fallback widths.
    /// </summary>
    private double? MeasureCjkRun(string text, bool bold)
    {
        if (_simSun is null)
        {
            return null;
        }
        double widthSum = 0;
        foreach (var ch in text)
        {
            if (_simSun.CharacterToGlyphMap.TryGetValue(ch, out var glyph)
                && _simSun.AdvanceWidths.TryGetValue(glyph, out var adv))
            {
                widthSum += adv; // 字号 1em 下的 advance（0~1）
            }
            else
            {
                widthSum += DefaultFontWidthMeasurer.IsWideOrFullwidth(ch) ? 1.0 : 0.6;
            }
        }
        // Scales the em sum to a 12pt font size.
        return widthSum * 12.0;
    }

    private static System.Windows.Media.GlyphTypeface? TryLoadSimSun()
    {
        try
        {
            var fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            var path = Path.Combine(fonts, "simsun.ttc");
            // Only the font collection file's existence is checked; a missing file yields null
            // without throwing.
            if (!File.Exists(path))
            {
                return null;
            }
            return new System.Windows.Media.GlyphTypeface(new Uri(path));
        }
        catch
        {
            // Any load failure is treated the same as a missing file.
            return null; // 度量不可用 ⇒ 回落启发式宽度
        }
    }
}
