/*
 * Measures a line of text at 12 pt without any font files. The text is split into runs of wide
 * (CJK and full-width) and narrow characters. A wide run goes to the optional callback, which a
 * host uses for real glyph widths, and falls back to 1.0 em a character when there is no callback
 * or it answers null; a narrow character counts 0.6 em. Bold text is widened by a fixed factor.
 */
using System;
using System.Text;

namespace WelteRia.Core.ExcelToWord
{
    /// <summary>
    /// 默认字宽计量：全角字 1.0em、其他 0.6em，按 12pt 计；可注入 CJK 连续段的实测函数。
    /// </summary>
    public sealed class DefaultFontWidthMeasurer : IFontWidthMeasurer
    {
        private const double FontSize = 12.0;
        private const double WideEm = 1.0;
        private const double NarrowEm = 0.6;
        /// <summary>
        /// Bold glyphs are set wider; 5% more keeps bold headers from being squeezed.
        /// </summary>
        private const double BoldFactor = 1.05;

        private readonly Func<string, bool, double?> _measureCjkRun;

        public DefaultFontWidthMeasurer()
        {
        }

        /// <summary>measureCjkRun：返回全角连续段在 12pt 下的宽度（磅），null 表示无字体可用。</summary>
        public DefaultFontWidthMeasurer(Func<string, bool, double?> measureCjkRun)
        {
            _measureCjkRun = measureCjkRun;
        }

        public double MeasureLineWidth(string text, bool bold)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0.0;
            }

            double width = 0.0;
            var run = new StringBuilder();
            var runIsWide = IsWideOrFullwidth(text[0]);
            foreach (var ch in text)
            {
                var wide = IsWideOrFullwidth(ch);
                if (wide != runIsWide)
                {
                    width += MeasureRun(run.ToString(), runIsWide, bold);
                    run.Clear();
                    runIsWide = wide;
                }

                run.Append(ch);
            }

            width += MeasureRun(run.ToString(), runIsWide, bold);
            return bold ? width * BoldFactor : width;
        }

        private double MeasureRun(string run, bool wide, bool bold)
        {
            if (wide)
            {
                var measured = _measureCjkRun?.Invoke(run, bold);
                return measured ?? run.Length * WideEm * FontSize;
            }

            return run.Length * NarrowEm * FontSize;
        }

        /// <summary>东亚宽字符或全角字符（CJK 表意文字与标点、假名、谚文、全角形式）。</summary>
        public static bool IsWideOrFullwidth(char ch)
        {
            return (ch >= '\u1100' && ch <= '\u115F')      // Hangul Jamo 声母
                || (ch >= '\u2E80' && ch <= '\u303E')      // CJK 部首、康熙部首、CJK 符号和标点
                || (ch >= '\u3041' && ch <= '\u33FF')      // 假名、注音、谚文兼容字母、CJK 兼容
                || (ch >= '\u3400' && ch <= '\u4DBF')      // CJK 扩展 A
                || (ch >= '\u4E00' && ch <= '\u9FFF')      // CJK 统一表意文字
                || (ch >= '\uA960' && ch <= '\uA97F')      // 谚文扩展 A
                || (ch >= '\uAC00' && ch <= '\uD7A3')      // 谚文音节
                || (ch >= '\uF900' && ch <= '\uFAFF')      // CJK 兼容表意文字
                || (ch >= '\uFE30' && ch <= '\uFE4F')      // CJK 兼容形式
                || (ch >= '\uFF01' && ch <= '\uFF60')      // 全角 ASCII 与括号
                || (ch >= '\uFFE0' && ch <= '\uFFE6');     // 全角符号（￥ 等）
        }
    }
}
