/*
 * Builds small .xlsx workbooks for the tests with the Open XML SDK: each sheet gets an optional
 * line above its table and a fully bordered table whose first row is bold. Strings are inline,
 * ints use General, doubles the #,##0.00 format, DateTimes the built-in date format 14 and TimeSpans
 * h:mm, or [h]:mm:ss from a day up.
 */
using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace WelteRia.Core.Tests
{
    /// <summary>
    /// The constructor is private, so instances exist only inside Create's callback.
    /// </summary>
    internal sealed class TestWorkbook
    {
        /// <summary>
        /// These values are positions in the CellFormats list built in the constructor and must
        /// stay in the same order.
        /// </summary>
        private const uint Bordered = 1, BoldBordered = 2, Money = 3, Date = 4, Time = 5, Elapsed = 6;

        private readonly SpreadsheetDocument _document;
        private readonly Sheets _sheets;

        private TestWorkbook(string path)
        {
            // The package is written to path only when Create disposes it.
            _document = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
            var workbookPart = _document.AddWorkbookPart();
            workbookPart.Workbook = new Workbook(_sheets = new Sheets());
            // The custom money format takes id 164 because lower ids are built-in. Ids 14, 20 and
            // 46 are the built-in date, h:mm and [h]:mm:ss formats. Font 1 is bold and border 1 is
            // thin on all four sides.
            workbookPart.AddNewPart<WorkbookStylesPart>().Stylesheet = new Stylesheet(
                new NumberingFormats(new NumberingFormat { NumberFormatId = 164, FormatCode = "#,##0.00" }),
                new Fonts(new Font(), new Font(new Bold())),
                new Fills(new Fill(new PatternFill { PatternType = PatternValues.None })),
                new Borders(new Border(), new Border(
                    new LeftBorder { Style = BorderStyleValues.Thin }, new RightBorder { Style = BorderStyleValues.Thin },
                    new TopBorder { Style = BorderStyleValues.Thin }, new BottomBorder { Style = BorderStyleValues.Thin })),
                new CellFormats(
                    new CellFormat(),
                    new CellFormat { BorderId = 1 },
                    new CellFormat { BorderId = 1, FontId = 1 },
                    new CellFormat { BorderId = 1, NumberFormatId = 164 },
                    new CellFormat { BorderId = 1, NumberFormatId = 14 },
                    new CellFormat { BorderId = 1, NumberFormatId = 20 },
                    new CellFormat { BorderId = 1, NumberFormatId = 46 }));
        }

        /// <summary>
        /// Sheets appear in the workbook in the order build adds them. Disposing the document is
        /// what saves and closes the file.
        /// </summary>
        public static void Create(string path, Action<TestWorkbook> build)
        {
            var workbook = new TestWorkbook(path);
            build(workbook);
            workbook._document.Dispose();
        }

        /// <summary>Row 1 holds <paramref name="above"/> when given; the table starts on row 2 at column A.</summary>
        public void AddSheet(string name, string above, object[][] table, params string[] merges)
        {
            var sheetData = new SheetData();
            if (above != null) sheetData.Append(new Row(TextCell("A1", above, 0)) { RowIndex = 1 });
            for (var r = 0; r < table.Length; r++)
            {
                // Table rows always start on row 2, so row 1 is left empty when there is no line
                // above.
                var rowIndex = (uint)(r + 2);
                var row = new Row { RowIndex = rowIndex };
                for (var c = 0; c < table[r].Length; c++)
                {
                    // The column is a single letter, so references stay valid for up to 26
                    // columns.
                    var reference = (char)('A' + c) + rowIndex.ToString();
                    var value = table[r][c];
                    // DateTimes become day counts from 1899-12-30, so 1900-03-01 gives 61. A
                    // TimeSpan of 26 hours uses the elapsed format and shows 26:00:00 instead of
                    // 2:00. Null cells stay bordered so the grid has no gaps.
                    row.Append(value switch
                    {
                        int number => NumberCell(reference, number, Bordered),
                        double number => NumberCell(reference, number, Money),
                        DateTime date => NumberCell(reference, (date - new DateTime(1899, 12, 30)).TotalDays, Date),
                        TimeSpan time => NumberCell(reference, time.TotalDays, time.Days > 0 ? Elapsed : Time),
                        string text => TextCell(reference, text, r == 0 ? BoldBordered : Bordered),
                        _ => new Cell { CellReference = reference, StyleIndex = Bordered }
                    });
                }
                sheetData.Append(row);
            }

            var worksheet = new Worksheet(sheetData);
            // Merge ranges such as A1:C1 go after SheetData, as the worksheet schema requires.
            if (merges.Length > 0) worksheet.Append(new MergeCells(merges.Select(m => new MergeCell { Reference = m })));
            var part = _document.WorkbookPart.AddNewPart<WorksheetPart>();
            part.Worksheet = worksheet;
            // SheetId counts up from 1, and Id links the sheet entry to its worksheet part.
            _sheets.Append(new Sheet { Name = name, SheetId = (uint)_sheets.ChildElements.Count + 1, Id = _document.WorkbookPart.GetIdOfPart(part) });
        }

        /// <summary>
        /// Inline strings avoid needing a shared string table.
        /// </summary>
        private static Cell TextCell(string reference, string text, uint style) =>
            new Cell(new InlineString(new Text(text))) { CellReference = reference, DataType = CellValues.InlineString, StyleIndex = style };

        /// <summary>
        /// With no DataType set, the cell is read as a number.
        /// </summary>
        private static Cell NumberCell(string reference, double value, uint style) =>
            new Cell(new CellValue(value)) { CellReference = reference, StyleIndex = style };
    }
}
