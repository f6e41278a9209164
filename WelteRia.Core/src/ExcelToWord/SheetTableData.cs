/*
 * Holds one worksheet prepared for a word-processing table: its title, bounds, populated cells,
 * merged ranges and a separate list of cells. ParsedCell carries a cell's position, display text
 * and style flags, and MergedRange is an immutable set of four bounds.
 */
using System.Collections.Generic;

namespace WelteRia.Core.ExcelToWord
{
    /// <summary>
    /// A parsed cell carrying its display value plus the presentation facts needed to rebuild
    /// the sheet in Word.
    /// </summary>
    public sealed class ParsedCell
    {
        public string Coordinate { get; set; } = string.Empty;
        public int Row { get; set; }
        public int Col { get; set; }
        public string DisplayValue { get; set; } = string.Empty;
        public bool IsStringValue { get; set; }
        public bool IsNumericValue { get; set; }
        public bool IsBold { get; set; }
        /// <summary>
        /// Unlike the string properties above, this one has no initializer, so it is null unless
        /// set.
        /// </summary>
        public string HorizontalAlignment { get; set; }
    }

    public readonly struct MergedRange
    {
        public MergedRange(int minRow, int minCol, int maxRow, int maxCol)
        {
            MinRow = minRow;
            MinCol = minCol;
            MaxRow = maxRow;
            MaxCol = maxCol;
        }

        public int MinRow { get; }
        public int MinCol { get; }
        public int MaxRow { get; }
        public int MaxCol { get; }
    }

    /// <summary>
    /// Intermediate snapshot of one worksheet: its bounds, populated cells and merged ranges.
    /// </summary>
    public sealed class SheetTableData
    {
        public string Title { get; set; } = string.Empty;
        public int Top { get; set; }
        public int Left { get; set; }
        public int Bottom { get; set; }
        public int Right { get; set; }
        /// <summary>
        /// The lists start empty rather than null, but their setters allow them to be replaced,
        /// including with null.
        /// </summary>
        public List<ParsedCell> Populated { get; set; } = new List<ParsedCell>();
        public List<MergedRange> Merges { get; set; } = new List<MergedRange>();
        public List<ParsedCell> PrecedingRow { get; set; } = new List<ParsedCell>();
    }
}
