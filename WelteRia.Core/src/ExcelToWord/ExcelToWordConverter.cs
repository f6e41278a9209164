/*
 * Converts the table data read from a workbook into a landscape .docx built on an embedded
 * template, returning either a saved file or the raw package bytes. Convert checks the paths,
 * reads the eligible sheets through ExcelReader and passes them to BuildDocxBytes. BuildDocxBytes
 * rewrites the template's styles and page setup, clears the body and calls AppendSheet once per
 * sheet, with page breaks between. AppendSheet works in passes: it indexes merged ranges, derives
 * column weights from measured text, picks one shrunken font size for the whole table, resolves
 * which cell supplies each merged block's text, then emits the rows. One font measurer is shared
 * by all sheets and defaults to DefaultFontWidthMeasurer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace WelteRia.Core.ExcelToWord
{
    /// <summary>
    /// 将 Excel 表格主体转换为横向打印的 Word 文档。
    /// </summary>
    public static class ExcelToWordConverter
    {
        /// <summary>
        /// Manifest resource name of the template .docx embedded in this assembly; BuildDocxBytes
        /// throws if no resource has this name.
        /// </summary>
        private const string DefaultDocxResourceName = "WelteRia.Core.Templates.default.docx";
        /// <summary>
        /// Starting font size in points, written into the Normal and Heading1 styles and used as
        /// the upper bound when shrinking table text. The 24.0 factor in the shrinking formula is
        /// twice this value, so measured widths are treated as widths at this size.
        /// </summary>
        private const double BaseSize = 12.0;
        /// <summary>
        /// Points reserved for cell margins: subtracted from a cell's width before fitting text,
        /// and added to the measured width when weighting columns.
        /// </summary>
        private const double CellPadding = 8.0;
        /// <summary>
        /// Margin in twips; twice this is removed from the landscape page width to get the content
        /// width.
        /// </summary>
        private const int MarginTwips = 1080;
        /// <summary>
        /// OOXML unit conversions: 914400 EMU per inch divided by 1440 twips gives 635, and divided
        /// by 72 points gives 12700.
        /// </summary>
        private const int EmusPerTwip = 635;
        private const double EmusPerPt = 12700.0;
        /// <summary>
        /// Each run of CR, LF and tab becomes a single space, so every cell is measured and written
        /// as one line of text; for example "a\r\n\tb" becomes "a b".
        /// </summary>
        private static readonly Regex WhitespaceCollapseRegex =
            new Regex(@"[\r\n\t]+", RegexOptions.Compiled);

        /// <summary>
        /// Matches any whitespace or a character in the U+3400–U+9FFF CJK ideograph range; a match
        /// means Word has a point where it could break the line, one of the conditions for treating
        /// a cell as prose.
        /// </summary>
        private static readonly Regex ProseBreakHintRegex =
            new Regex(@"[\s\u3400-\u9fff]", RegexOptions.Compiled);

        /// <summary>
        /// 读取源工作簿中各工作表的数据并生成一个横向 .docx 文件。
        /// </summary>
        public static int Convert(string sourceXlsxPath, string destinationDocxPath, bool firstRowHeader = true,
            IFontWidthMeasurer fontMeasurer = null)
        {
            // Both paths must be non-blank and carry the expected extension, compared
            // case-insensitively, so "Report.XLSX" is accepted; nothing is read before this check
            // passes.
            if (string.IsNullOrWhiteSpace(sourceXlsxPath) || string.IsNullOrWhiteSpace(destinationDocxPath)
                || !string.Equals(Path.GetExtension(sourceXlsxPath), ".xlsx", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Path.GetExtension(destinationDocxPath), ".docx", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("请选择 .xlsx 源文件和 .docx 保存路径。");
            }

            // BuildDocxBytes runs before any write, so when no eligible sheet is found its
            // exception is thrown and WriteBytes is never called.
            List<SheetTableData> sheets = ExcelReader.ReadEligibleSheets(sourceXlsxPath);
            byte[] docxBytes = BuildDocxBytes(sheets, firstRowHeader, fontMeasurer ?? new DefaultFontWidthMeasurer());
            AtomicFileWriter.WriteBytes(destinationDocxPath, docxBytes);
            // The returned count equals the number of tables written to the document.
            return sheets.Count;
        }

        /// <summary>
        /// Builds the whole package in memory. A null or empty list throws, so a document is never
        /// produced without at least one table.
        /// </summary>
        public static byte[] BuildDocxBytes(IReadOnlyList<SheetTableData> sheets, bool firstRowHeader = true,
            IFontWidthMeasurer fontMeasurer = null)
        {
            if (sheets == null || sheets.Count == 0)
            {
                throw new InvalidOperationException("符合筛选条件的工作表中，未找到以「序号」为左上角、具有完整实线外框的表格。");
            }

            // The measurer defaults here as well, so callers of this public method can also omit
            // it.
            IFontWidthMeasurer measurer = fontMeasurer ?? new DefaultFontWidthMeasurer();
            using Stream templateStream = typeof(ExcelToWordConverter).Assembly.GetManifestResourceStream(DefaultDocxResourceName)
                ?? throw new InvalidOperationException("未找到内置 Word 基础模板。");
            // The template is copied into a MemoryStream because Open with editing enabled needs a
            // writable stream; working on the copy leaves the embedded resource unchanged.
            using var memoryStream = new MemoryStream();
            templateStream.CopyTo(memoryStream);
            memoryStream.Position = 0;

            using (WordprocessingDocument document = WordprocessingDocument.Open(memoryStream, true))
            {
                MainDocumentPart mainPart = document.MainDocumentPart ?? throw new InvalidOperationException("Word 模板缺少主文档部分。");
                // A missing Document or Body is created so the later steps can always append to a
                // body.
                Document docx = mainPart.Document ?? (mainPart.Document = new Document(new Body()));
                Body body = docx.Body ?? (docx.Body = new Body());
                ConfigureStyles(mainPart);
                // Must run before the body is cleared because it reads and edits the template's
                // own section properties; it returns the usable text width in EMU.
                long contentWidthEmu = ConfigureLandscapeSection(body);
                // The last section properties are captured before RemoveAllChildren and
                // re-appended after the tables, because Word expects them as the body's final
                // child; without this the landscape size and margins would be lost.
                SectionProperties sectionProperties = body.Elements<SectionProperties>().LastOrDefault();
                body.RemoveAllChildren();

                for (int index = 0; index < sheets.Count; index++)
                {
                    if (index > 0)
                    {
                        // A page-break paragraph goes before every sheet except the first, so each
                        // table starts on a new page and no blank page trails the last one.
                        body.AppendChild(new Paragraph(new Run(new Break { Type = BreakValues.Page })));
                    }

                    AppendSheet(body, sheets[index], firstRowHeader, contentWidthEmu, measurer);
                }

                if (sectionProperties != null)
                {
                    body.AppendChild(sectionProperties);
                }

                docx.Save();
            }
            // ToArray runs only after the using block has disposed the document, which is when the
            // edited parts are written back into the stream.
            return memoryStream.ToArray();
        }

        /// <summary>
        /// Overrides Normal and Heading1 in the template's style part, matching style ids
        /// case-insensitively. It does nothing when the template has no style part and skips either
        /// style if it is absent.
        /// </summary>
        private static void ConfigureStyles(MainDocumentPart mainPart)
        {
            Styles styles = mainPart.StyleDefinitionsPart?.Styles;
            if (styles == null)
            {
                return;
            }

            foreach (string styleId in new[] { "Normal", "Heading1" })
            {
                Style style = styles.Elements<Style>().FirstOrDefault(s => string.Equals(s.StyleId?.Value, styleId, StringComparison.OrdinalIgnoreCase));
                if (style == null)
                {
                    continue;
                }

                if (styleId == "Normal")
                {
                    StyleParagraphProperties paragraphProperties = style.StyleParagraphProperties ?? style.AppendChild(new StyleParagraphProperties());
                    SpacingBetweenLines spacing = paragraphProperties.SpacingBetweenLines ?? paragraphProperties.AppendChild(new SpacingBetweenLines());
                    // Only Normal loses its space after paragraphs; Heading1 keeps the template's
                    // spacing.
                    spacing.After = "0";
                }

                StyleRunProperties runProperties = style.StyleRunProperties ?? style.AppendChild(new StyleRunProperties());
                // A new rFonts element is inserted at position 0 because the schema requires it to
                // be the first child of the run properties.
                RunFonts fonts = runProperties.RunFonts ?? runProperties.InsertAt(new RunFonts(), 0);
                fonts.Ascii = "Times New Roman";
                fonts.HighAnsi = "Times New Roman";
                fonts.EastAsia = "宋体";
                // Word gives theme font attributes precedence over explicit font names, so they
                // are cleared for the explicit Times New Roman / 宋体 pair to take effect.
                fonts.EastAsiaTheme = null;
                fonts.AsciiTheme = null;
                fonts.HighAnsiTheme = null;
                runProperties.Color = new Color { Val = "000000" };

                // Sizes are stored in half-points, so 12 pt becomes "24".
                string halfPointSize = ((int)BaseSize * 2).ToString(CultureInfo.InvariantCulture);
                runProperties.FontSize = new FontSize { Val = halfPointSize };
                runProperties.FontSizeComplexScript = new FontSizeComplexScript { Val = halfPointSize };
                Languages languages = runProperties.Languages ?? runProperties.AppendChild(new Languages());
                languages.EastAsia = "zh-CN";
            }

            styles.Save();
        }

        /// <summary>
        /// 将模板页面转为横向，并设置 0.75 英寸的左右页边距。
        /// </summary>
        private static long ConfigureLandscapeSection(Body body)
        {
            // Works on the last section properties, creating them when missing; absent page
            // dimensions default to 12240 × 15840 twips.
            SectionProperties section = body.Elements<SectionProperties>().LastOrDefault() ?? body.AppendChild(new SectionProperties());

            PageSize pageSize = section.GetFirstChild<PageSize>() ?? section.AppendChild(new PageSize());
            uint pageWidth = pageSize.Width?.Value ?? 12240;
            uint pageHeight = pageSize.Height?.Value ?? 15840;
            // Taking max and min instead of swapping means a template already in landscape keeps
            // its size. Example: 12240 × 15840 becomes 15840 wide and 12240 high.
            uint landscapeWidth = Math.Max(pageWidth, pageHeight);
            uint landscapeHeight = Math.Min(pageWidth, pageHeight);

            pageSize.Width = landscapeWidth;
            pageSize.Height = landscapeHeight;
            pageSize.Orient = PageOrientationValues.Landscape;

            PageMargin margin = section.GetFirstChild<PageMargin>() ?? section.AppendChild(new PageMargin());
            margin.Left = MarginTwips;
            margin.Right = MarginTwips;

            // Example: 15840 − 2160 = 13680 twips × 635 = 8,686,800 EMU. Only the left and right
            // margins are set; top and bottom keep the template's values.
            return (long)((landscapeWidth - MarginTwips * 2L) * EmusPerTwip);
        }

        /// <summary>
        /// Writes the sheet's heading, the optional preceding row and then the table. Top, Left,
        /// Bottom and Right are treated as inclusive bounds, and every row and column index below
        /// is relative to Top and Left.
        /// </summary>
        private static void AppendSheet(Body body, SheetTableData data, bool firstRowHeader, long contentWidthEmu, IFontWidthMeasurer measurer)
        {
            body.AppendChild(new Paragraph(
                new ParagraphProperties(
                    new ParagraphStyleId { Val = "Heading1" },
                    new Justification { Val = JustificationValues.Left }),
                new Run(new Text(data.Title) { Space = SpaceProcessingModeValues.Preserve })));

            if (data.PrecedingRow.Count > 0)
            {
                // The preceding row's cells share one right-aligned paragraph, separated by two
                // spaces; KeepNext keeps it on the same page as the table below.
                var precedingParagraph = new Paragraph(new ParagraphProperties(
                    new KeepNext(),
                    new SpacingBetweenLines { After = "60" },
                    new Justification { Val = JustificationValues.Right }));
                for (int index = 0; index < data.PrecedingRow.Count; index++)
                {
                    if (index > 0)
                    {
                        precedingParagraph.AppendChild(new Run(new Text("  ") { Space = SpaceProcessingModeValues.Preserve }));
                    }

                    ParsedCell cell = data.PrecedingRow[index];
                    var run = new Run();
                    if (cell.IsBold)
                    {
                        run.AppendChild(new RunProperties(new Bold()));
                    }

                    run.AppendChild(new Text(cell.DisplayValue) { Space = SpaceProcessingModeValues.Preserve });
                    precedingParagraph.AppendChild(run);
                }

                body.AppendChild(precedingParagraph);
            }

            int totalRows = data.Bottom - data.Top + 1;
            int totalCols = data.Right - data.Left + 1;
            // Repeating the header and bolding the top row both require firstRowHeader and no
            // merged range that starts in the top row and extends further down; one such merge
            // turns both off for the sheet.
            bool repeatHeader = firstRowHeader && !data.Merges.Any(m => m.MinRow == data.Top && m.MaxRow > data.Top);

            // mergeByStart is keyed by a range's relative top-left cell and mergeByCoverage by
            // every cell inside it; where ranges overlap, the one later in data.Merges wins.
            var mergeByStart = new Dictionary<(int, int), MergedRange>();
            var mergeByCoverage = new Dictionary<(int, int), MergedRange>();
            foreach (MergedRange merge in data.Merges)
            {
                int relativeStartRow = merge.MinRow - data.Top;
                int relativeStartColumn = merge.MinCol - data.Left;
                int relativeEndRow = merge.MaxRow - data.Top;
                int relativeEndColumn = merge.MaxCol - data.Left;

                mergeByStart[(relativeStartRow, relativeStartColumn)] = merge;
                for (int row = relativeStartRow; row <= relativeEndRow; row++)
                {
                    for (int column = relativeStartColumn; column <= relativeEndColumn; column++)
                    {
                        mergeByCoverage[(row, column)] = merge;
                    }
                }
            }

            // Single-column cells set the column weights (capped at 8), which are then
            // normalized to the content width.
            var columnWeights = new double[totalCols];
            for (int column = 0; column < totalCols; column++)
            {
                columnWeights[column] = 1.0;
            }

            var entries = new List<CellEntry>(data.Populated.Count);
            foreach (ParsedCell cell in data.Populated)
            {
                string text = WhitespaceCollapseRegex.Replace(cell.DisplayValue, " ");
                // Top-row cells are measured as bold when the header applies, because bold text is
                // wider.
                bool bold = cell.IsBold || (repeatHeader && cell.Row == data.Top);
                double measuredWidth = measurer.MeasureLineWidth(text, bold);
                int relativeRow = cell.Row - data.Top;
                int relativeColumn = cell.Col - data.Left;
                int colSpan = 1;
                if (mergeByStart.TryGetValue((relativeRow, relativeColumn), out MergedRange merge))
                {
                    colSpan = merge.MaxCol - merge.MinCol + 1;
                }

                // Only single-column cells within the table bounds set weights; cells spanning
                // several columns are fitted later against the sum of their columns.
                if (colSpan == 1 && relativeColumn >= 0 && relativeColumn < totalCols)
                {
                    // Example: a cell measuring 64 pt gives (64 + 8) / 24 = 3, and 3^0.8 ≈ 2.41.
                    // The exponent damps long text, and the cap of 8 is reached at about 323 pt. A
                    // column keeps its largest weight and never drops below 1.
                    double columnWeight = Math.Min(8.0, Math.Pow((measuredWidth + CellPadding) / 24.0, 0.8));
                    if (columnWeight > columnWeights[relativeColumn])
                    {
                        columnWeights[relativeColumn] = columnWeight;
                    }
                }

                entries.Add(new CellEntry
                {
                    Source = cell,
                    Text = text,
                    Bold = bold,
                    MeasuredPt = measuredWidth,
                    RelRow = relativeRow,
                    RelCol = relativeColumn,
                    ColSpan = colSpan
                });
            }

            double totalWeight = columnWeights.Sum();
            long[] widthsEmu = new long[totalCols];
            int[] widthsTwips = new int[totalCols];
            for (int column = 0; column < totalCols; column++)
            {
                // Each column gets its share of the content width: EMU are truncated and twips
                // rounded, with a minimum of 1 twip, so the table total can differ slightly from
                // the content width. Example: with weights summing to 8, a weight of 2.41 gets
                // about 2,616,898 EMU, or 4121 twips.
                widthsEmu[column] = (long)(contentWidthEmu * columnWeights[column] / totalWeight);
                widthsTwips[column] = Math.Max(1, (int)Math.Round(widthsEmu[column] / (double)EmusPerTwip));
            }

            // One font size is used for the whole table: each non-prose cell can lower it, and it
            // never rises above BaseSize.
            double fontSize = BaseSize;
            var proseKeys = new HashSet<string>();
            var fitTextKeys = new HashSet<string>();
            foreach (CellEntry entry in entries)
            {
                long widthEmu = 0;
                for (int column = entry.RelCol; column < Math.Min(totalCols, entry.RelCol + entry.ColSpan); column++)
                {
                    widthEmu += widthsEmu[column];
                }

                // The usable width in points is the width of the spanned columns minus padding,
                // never below 1; a span is clipped at the table's last column.
                double availableWidth = Math.Max(1.0, widthEmu / EmusPerPt - CellPadding);
                // Prose means a string of 24 or more characters that has a break point and would
                // not fit on one line with a 6% margin. Such cells are left free to wrap and
                // skipped in the font-size fitting, so long text cannot shrink the whole table.
                bool likelyProse = entry.Source.IsStringValue
                    && entry.Text.Length >= 24
                    && ProseBreakHintRegex.IsMatch(entry.Text)
                    && entry.MeasuredPt * 1.06 > availableWidth;
                if (likelyProse)
                {
                    proseKeys.Add(entry.Source.Coordinate);
                    continue;
                }

                // Solves for the size at which the text fits on one line, rounded down to a half
                // point. Example: 100 pt available and 150 pt measured give floor(2400 / 159) / 2
                // = 7.5 pt. The table font stays at least 1 pt, and a cell needing less is also
                // marked to have Word squeeze its text into the cell.
                double requiredSize = Math.Floor((24.0 * availableWidth) / Math.Max(1.0, entry.MeasuredPt * 1.06)) / 2.0;
                fontSize = Math.Min(fontSize, Math.Max(1.0, requiredSize));
                if (requiredSize < 1.0)
                {
                    fitTextKeys.Add(entry.Source.Coordinate);
                }
            }

            // Pre-resolve the span anchor for each logical cell.
            var anchorByRelativeCell = new Dictionary<(int, int), CellEntry>();
            // A cell outside any merge anchors itself. Inside a merge, the first populated cell in
            // data.Populated order claims the range's top-left key, so a merged block still shows
            // a value when the value is not stored in its top-left cell.
            foreach (CellEntry entry in entries)
            {
                var key = (entry.RelRow, entry.RelCol);
                if (!mergeByCoverage.TryGetValue(key, out MergedRange coveringMerge))
                {
                    anchorByRelativeCell[key] = entry;
                    continue;
                }

                var anchorKey = (coveringMerge.MinRow - data.Top, coveringMerge.MinCol - data.Left);
                if (!anchorByRelativeCell.ContainsKey(anchorKey))
                {
                    anchorByRelativeCell[anchorKey] = entry;
                }
            }

            // Fixed layout with explicit grid widths keeps Word from resizing columns away from
            // the computed widths; the table width is the sum of the column twips.
            var table = new Table(
                new TableProperties(
                    new TableStyle { Val = "TableGrid" },
                    new TableWidth { Width = widthsTwips.Sum().ToString(CultureInfo.InvariantCulture), Type = TableWidthUnitValues.Dxa },
                    new TableJustification { Val = TableRowAlignmentValues.Center },
                    new TableBorders(
                        MakeSolidBorder<TopBorder>(),
                        MakeSolidBorder<LeftBorder>(),
                        MakeSolidBorder<BottomBorder>(),
                        MakeSolidBorder<RightBorder>(),
                        MakeSolidBorder<InsideHorizontalBorder>(),
                        MakeSolidBorder<InsideVerticalBorder>()),
                    new TableLayout { Type = TableLayoutValues.Fixed }));

            var grid = new TableGrid();
            for (int column = 0; column < totalCols; column++)
            {
                grid.AppendChild(new GridColumn { Width = widthsTwips[column].ToString(CultureInfo.InvariantCulture) });
            }

            table.AppendChild(grid);
            // fontSize is either 12 or a multiple of 0.5, so doubling it always gives a whole
            // half-point count.
            string halfPointSize = ((int)Math.Round(fontSize * 2.0)).ToString(CultureInfo.InvariantCulture);

            for (int row = 0; row < totalRows; row++)
            {
                var tableRow = new TableRow();
                if (repeatHeader && row == 0)
                {
                    // Row 0 is marked as the header repeated at the top of every page the table
                    // spans.
                    tableRow.AppendChild(new TableRowProperties(new TableHeader()));
                }

                int column = 0;
                while (column < totalCols)
                {
                    int currentSpan = 1;
                    MergedCellValues? verticalMerge = null;
                    if (mergeByCoverage.TryGetValue((row, column), out MergedRange merge))
                    {
                        int mergeStartRow = merge.MinRow - data.Top;
                        int mergeEndRow = merge.MaxRow - data.Top;
                        int mergeStartColumn = merge.MinCol - data.Left;
                        int mergeEndColumn = merge.MaxCol - data.Left;

                        // Columns after the first column of a merged range emit nothing, because
                        // the grid span of the starting cell already covers them.
                        if (column > mergeStartColumn)
                        {
                            column++;
                            continue;
                        }

                        currentSpan = mergeEndColumn - mergeStartColumn + 1;
                        // A range spanning several rows gets restart on its first row and continue
                        // on the rest; the continuing cells are still emitted with the same span,
                        // so every row's grid stays complete.
                        if (mergeEndRow > mergeStartRow)
                        {
                            verticalMerge = row == mergeStartRow
                                ? MergedCellValues.Restart
                                : MergedCellValues.Continue;
                        }
                    }

                    int cellWidth = 0;
                    for (int widthIndex = column; widthIndex < Math.Min(totalCols, column + currentSpan); widthIndex++)
                    {
                        cellWidth += widthsTwips[widthIndex];
                    }

                    CellEntry entry = null;
                    // Continuing cells of a vertical merge never look up text, so a merged block's
                    // value appears only once.
                    if (verticalMerge != MergedCellValues.Continue)
                    {
                        anchorByRelativeCell.TryGetValue((row, column), out entry);
                    }

                    var tcProperties = new TableCellProperties();
                    tcProperties.AppendChild(new TableCellWidth
                    {
                        Width = cellWidth.ToString(CultureInfo.InvariantCulture),
                        Type = TableWidthUnitValues.Dxa
                    });
                    if (currentSpan > 1)
                    {
                        tcProperties.AppendChild(new GridSpan { Val = currentSpan });
                    }

                    if (verticalMerge.HasValue)
                    {
                        tcProperties.AppendChild(new VerticalMerge { Val = verticalMerge.Value });
                    }

                    // Every cell with text gets NoWrap except the prose cells in proseKeys, so
                    // short labels and numbers stay on one line at the shrunken size.
                    if (entry != null && !proseKeys.Contains(entry.Source.Coordinate))
                    {
                        tcProperties.AppendChild(new NoWrap());
                    }

                    if (entry != null && fitTextKeys.Contains(entry.Source.Coordinate))
                    {
                        tcProperties.AppendChild(new TableCellFitText());
                    }

                    tcProperties.AppendChild(new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center });

                    // Every cell gets a paragraph, even an empty or continuing one, because a
                    // table cell must contain at least one.
                    var paragraph = new Paragraph(
                        new ParagraphProperties(
                            new SpacingBetweenLines { Before = "60", After = "60" }));

                    if (entry != null)
                    {
                        // "center" centers the text; "right", or a numeric value with empty or
                        // general alignment, aligns right; anything else keeps the default left.
                        // Because && binds tighter than ||, the numeric test applies only to the
                        // empty/general case.
                        string alignment = entry.Source.HorizontalAlignment;
                        if (alignment == "center")
                        {
                            paragraph.ParagraphProperties
                                .AppendChild(new Justification { Val = JustificationValues.Center });
                        }
                        else if (alignment == "right" || (string.IsNullOrEmpty(alignment) || alignment == "general") && entry.Source.IsNumericValue)
                        {
                            paragraph.ParagraphProperties
                                .AppendChild(new Justification { Val = JustificationValues.Right });
                        }

                        var runProperties = new RunProperties();
                        if (entry.Bold)
                        {
                            runProperties.AppendChild(new Bold());
                        }

                        // Table runs carry the computed size explicitly, overriding the 12 pt set
                        // in the Normal style.
                        runProperties.AppendChild(new FontSize { Val = halfPointSize });
                        runProperties.AppendChild(new FontSizeComplexScript { Val = halfPointSize });
                        var run = new Run(
                            runProperties,
                            new Text(entry.Text) { Space = SpaceProcessingModeValues.Preserve });
                        paragraph.AppendChild(run);
                    }

                    tableRow.AppendChild(new TableCell(tcProperties, paragraph));
                    column += currentSpan;
                }

                table.AppendChild(tableRow);
            }

            body.AppendChild(table);
        }

        /// <summary>
        /// Border sizes are in eighths of a point, so 4 gives a black half-point single line; the
        /// table uses it for its outer and inner edges alike.
        /// </summary>
        private static T MakeSolidBorder<T>() where T : BorderType, new()
        {
            return new T
            {
                Val = BorderValues.Single,
                Size = 4,
                Color = "000000"
            };
        }

        /// <summary>
        /// Per-cell values computed once in AppendSheet and reused by the font fitting, the anchor
        /// resolution and row output: the collapsed text, the effective bold flag, the measured
        /// width in points, the position relative to the table's top-left and the column span of a
        /// merge starting at that cell (1 otherwise).
        /// </summary>
        private sealed class CellEntry
        {
            public ParsedCell Source { get; set; }
            public string Text { get; set; } = string.Empty;
            public bool Bold { get; set; }
            public double MeasuredPt { get; set; }
            public int RelRow { get; set; }
            public int RelCol { get; set; }
            public int ColSpan { get; set; }

        }
    }
}
