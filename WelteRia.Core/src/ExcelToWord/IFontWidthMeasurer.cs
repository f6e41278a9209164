/*
 * The width measure that ExcelToWordConverter uses to weight columns and fit the table font. The
 * library's DefaultFontWidthMeasurer works everywhere; a host may plug in real font metrics.
 */
namespace WelteRia.Core.ExcelToWord
{
    /// <summary>单行文本宽度计量。</summary>
    public interface IFontWidthMeasurer
    {
        /// <summary>文本在 12pt 下排成一行的宽度（磅）。</summary>
        double MeasureLineWidth(string text, bool bold);
    }
}
