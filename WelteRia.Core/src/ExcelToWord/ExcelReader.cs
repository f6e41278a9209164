/*
 * Opens an xlsx package read-only, turns every cell of each qualifying sheet into display text
 * plus style facts, then finds one bordered table per sheet anchored at the first 序号 cell. The
 * path-based entry copies the file into memory and passes it to the stream-based entry. That entry
 * builds the shared string list and a style lookup once and passes both to ExtractSheetTable for
 * each sheet. ExtractSheetTable uses TryReadCellValue for text and the border flags from
 * ReadStyles to grow the rectangle, then clips merged ranges to it. Style, font and border indices
 * are all positional, so those lists must be filled in document order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace WelteRia.Core.ExcelToWord
{
    /// <summary>
    /// 读取 xlsx 文件中符合条件的工作表，识别其中以「序号」为左上角、具有实线外框的表格。
    /// </summary>
    public static class ExcelReader
    {
        /// <summary>
        /// 打开 xlsx 并返回所有可见且名称以“表”开头的工作表中识别出的表格。
        /// </summary>
        /// <param name="xlsxPath">源 Excel 文件绝对路径</param>
        /// <returns>按工作簿顺序排列的表格数据列表</returns>
        public static List<SheetTableData> ReadEligibleSheets(string xlsxPath)
        {
            // 复制到内存再交给 Open XML SDK：
            // 1. 源文件即使被 WPS 锁定也能读，不会因 FileShare 不足导致 Open 失败；
            // 2. 调用方的文件流不会被顺带关闭。
            using (MemoryStream copy = new MemoryStream())
            {
                try
                {
                    using (FileStream source = new FileStream(
                        xlsxPath, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete))
                    {
                        source.CopyTo(copy);
                    }
                }
                catch (FileNotFoundException ex)
                {
                    // FileNotFoundException derives from IOException, so this handler must stay
                    // before the IOException one; other IO failures, such as a missing directory
                    // or a sharing violation, fall to the next handler. Both rethrow with only the
                    // file name and keep the original exception as the inner one.
                    throw new FileNotFoundException(
                        "找不到源文件「" + Path.GetFileName(xlsxPath) + "」。", ex);
                }
                catch (IOException ex)
                {
                    throw new IOException(
                        "无法读取源文件「" + Path.GetFileName(xlsxPath) + "」：" + ex.Message, ex);
                }
                // CopyTo leaves the position at the end; without rewinding, the package reader
                // would see no data.
                copy.Position = 0;
                // The MemoryStream is disposed when this using block ends, after the stream
                // overload has read it completely and returned plain lists.
                return ReadEligibleSheets(copy);
            }
        }

        /// <summary>
        /// 从可读且可寻址的流读取 xlsx，并返回所有可见且名称以“表”开头的工作表中识别出的表格。
        /// </summary>
        public static List<SheetTableData> ReadEligibleSheets(Stream xlsxStream)
        {
            // Opened read-only; the stream must stay readable and seekable until this method
            // returns, since every part is read inside the using block.
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(xlsxStream, false))
            {
                WorkbookPart workbookPart = document.WorkbookPart;
                if (workbookPart?.Workbook?.Sheets == null)
                {
                    throw new InvalidOperationException("工作簿结构无效或为空。");
                }

                // The 1904 flag only changes the base date used for numeric cells with date
                // formats; a missing property means the 1900 system.
                bool isDate1904 = workbookPart.Workbook.WorkbookProperties?.Date1904?.Value ?? false;
                // Shared strings and styles are read once per workbook and reused for every sheet,
                // since cells refer to them by index.
                List<string> sharedStrings = ReadSharedStrings(workbookPart.SharedStringTablePart);
                StyleLookup styles = ReadStyles(workbookPart.WorkbookStylesPart);

                List<Sheet> allSheets = workbookPart.Workbook.Sheets.Elements<Sheet>().ToList();
                // A sheet with no state attribute counts as visible; hidden and very hidden sheets
                // are dropped.
                List<Sheet> eligible = allSheets.Where(s => s.State == null ||
                    s.State.Value == SheetStateValues.Visible).ToList();
                // The name-prefix rule applies only when the workbook has more than one sheet,
                // hidden ones included. A lone sheet is accepted whatever its name, but if it is
                // hidden the list stays empty and the later no-table error is raised instead.
                if (allSheets.Count > 1)
                {
                    eligible = eligible.Where(s => (s.Name?.Value ?? string.Empty)
                        .StartsWith("表", StringComparison.Ordinal)).ToList();
                    if (eligible.Count == 0)
                    {
                        throw new InvalidOperationException("没有找到名称以「表」开头的可见工作表。");
                    }
                }

                List<SheetTableData> results = new List<SheetTableData>();
                foreach (Sheet sheet in eligible)
                {
                    string relationshipId = sheet.Id?.Value;
                    if (string.IsNullOrEmpty(relationshipId))
                    {
                        continue;
                    }

                    // A relationship that does not resolve to a worksheet part gives null here,
                    // and that sheet is skipped instead of failing the whole read.
                    WorksheetPart worksheetPart = workbookPart.GetPartById(relationshipId) as WorksheetPart;
                    if (worksheetPart?.Worksheet == null)
                    {
                        continue;
                    }

                    // Returns null when the sheet has no 序号 anchor or no bordered rectangle can be
                    // grown from it; such sheets add nothing to the results.
                    SheetTableData table = ExtractSheetTable(
                        sheet.Name?.Value ?? string.Empty,
                        worksheetPart.Worksheet,
                        sharedStrings,
                        styles,
                        isDate1904);
                    if (table != null)
                    {
                        results.Add(table);
                    }
                }

                // An error is raised only when no sheet at all yields a table; single sheets
                // without a table are tolerated.
                if (results.Count == 0)
                {
                    throw new InvalidOperationException(
                        "符合筛选条件的工作表中，未找到以「序号」为左上角、具有完整实线外框的表格。");
                }

                foreach (SheetTableData table in results)
                {
                    // Computed as long so that rows times columns cannot overflow int. For
                    // example, A1:D20000 gives 4 columns and 80000 cells and fails the cell limit,
                    // while 64 columns fail at any height. The check runs after every sheet has
                    // been extracted, so one oversized table rejects the whole workbook.
                    long columns = table.Right - table.Left + 1;
                    long rows = table.Bottom - table.Top + 1;
                    if (columns > 63 || rows * columns > 50_000)
                    {
                        throw new InvalidOperationException(
                            "「" + table.Title + "」范围过大，请拆分后转换（最多 63 列、5 万个单元格）。");
                    }
                }

                return results;
            }
        }

        private static SheetTableData ExtractSheetTable(
            string title,
            Worksheet worksheet,
            List<string> sharedStrings,
            StyleLookup styles,
            bool isDate1904)
        {
            // Holds every cell element keyed by (row, column), including styled cells with no
            // value, because border tests need the style of empty bordered cells. maxRow and
            // maxCol track the furthest coordinates seen and bound the header scans.
            Dictionary<(int Row, int Col), RawCellInfo> cellMap = new Dictionary<(int Row, int Col), RawCellInfo>();
            int maxRow = 0;
            int maxCol = 0;

            SheetData sheetData = worksheet.GetFirstChild<SheetData>();
            if (sheetData == null)
            {
                return null;
            }

            foreach (Row row in sheetData.Elements<Row>())
            {
                // A row without RowIndex is placed just below the largest row seen so far; within
                // a row, a cell without a reference goes one column right of the previous cell.
                int fallbackRow = (row.RowIndex != null) ? (int)row.RowIndex.Value : maxRow + 1;
                int fallbackCol = 1;
                foreach (Cell cell in row.Elements<Cell>())
                {
                    int r = fallbackRow;
                    int c = fallbackCol;
                    string reference = cell.CellReference?.Value ?? string.Empty;
                    // A parsed reference wins over the fallback, and the next fallback column
                    // continues from it: a row holding A1, an unreferenced cell, then D1 yields
                    // columns 1, 2 and 4.
                    if (!string.IsNullOrEmpty(reference) && TryParseCoordinate(reference, out int parsedRow, out int parsedCol))
                    {
                        r = parsedRow;
                        c = parsedCol;
                    }
                    else
                    {
                        // A made-up coordinate is stored so that every cell carries a reference
                        // for the output.
                        reference = ToCoordinate(r, c);
                    }

                    fallbackCol = c + 1;
                    if (r > maxRow)
                    {
                        maxRow = r;
                    }
                    if (c > maxCol)
                    {
                        maxCol = c;
                    }

                    // A missing style index means style 0; an index outside the lookup gives the
                    // default style, which has no borders.
                    uint styleIndex = cell.StyleIndex?.Value ?? 0;
                    CellStyleInfo styleInfo = styles.GetStyle(styleIndex);

                    bool hasValue = TryReadCellValue(
                        cell, sharedStrings, styleInfo, isDate1904,
                        out string displayValue, out bool isString, out bool isNumeric);

                    // If two cell elements resolve to the same coordinate, the later one
                    // overwrites the earlier.
                    cellMap[(r, c)] = new RawCellInfo
                    {
                        Row = r,
                        Col = c,
                        Coordinate = reference,
                        HasValue = hasValue,
                        DisplayValue = displayValue,
                        IsStringValue = isString,
                        IsNumericValue = isNumeric,
                        Style = styleInfo
                    };
                }
            }

            // 指定单元格某一侧是否为实线边框：0 上，1 左，2 下，3 右。
            bool HasSolidBorder(int rowIndex, int colIndex, int side)
            {
                // A coordinate with no cell element has no style, so it counts as unbordered on
                // every side; gaps in the sheet XML therefore break the frame.
                if (!cellMap.TryGetValue((rowIndex, colIndex), out RawCellInfo info))
                {
                    return false;
                }
                switch (side)
                {
                    case 0:
                        return info.Style.TopSolid;
                    case 1:
                        return info.Style.LeftSolid;
                    case 2:
                        return info.Style.BottomSolid;
                    case 3:
                        return info.Style.RightSolid;
                    default:
                        return false;
                }
            }

            // Only cells for which TryReadCellValue found content are searched for anchors and
            // returned; empty styled cells serve only the border tests.
            List<RawCellInfo> occupied = cellMap.Values.Where(c => c.HasValue).ToList();
            // Sorting by row, then column makes index 0 the topmost, leftmost 序号, which becomes
            // the table corner; surrounding whitespace is ignored in the match.
            List<(int Row, int Col)> headerStarts = occupied
                .Where(c => c.DisplayValue.Trim() == "序号")
                .Select(c => (c.Row, c.Col))
                .OrderBy(t => t.Row)
                .ThenBy(t => t.Col)
                .ToList();
            if (headerStarts.Count == 0)
            {
                return null;
            }

            // 表格定位：以第一个「序号」单元格为左上角，向右延伸到同一行下一个「序号」之前。
            int top = headerStarts[0].Row;
            int left = headerStarts[0].Col;

            // Bounds the header scan at the leftmost other 序号 on the same row, or one past maxCol
            // when there is none; with anchors at B3 and F3 the scan covers columns 2 to 5 only.
            int nextHeaderCol = maxCol + 1;
            for (int i = 1; i < headerStarts.Count; i++)
            {
                if (headerStarts[i].Row == top && headerStarts[i].Col < nextHeaderCol)
                {
                    nextHeaderCol = headerStarts[i].Col;
                }
            }

            List<int> rightEdgeCandidates = new List<int>();
            // Columns join the header while their top-row cell has a solid top border, and the
            // first gap ends it: top borders on B3:E3 and none on F3 give columns 2 to 5.
            for (int c = left; c < nextHeaderCol; c++)
            {
                if (!HasSolidBorder(top, c, 0))
                {
                    break;
                }
                rightEdgeCandidates.Add(c);
            }
            // If the 序号 cell itself lacks a top border, the sheet yields no table, even when later
            // anchors exist.
            if (rightEdgeCandidates.Count == 0)
            {
                return null;
            }

            int headerRight = rightEdgeCandidates[rightEdgeCandidates.Count - 1];
            // Stops the downward scan at the first later 序号 whose column lies inside the header
            // span, so a second table stacked below ends this one; anchors outside the span do not
            // limit it.
            int nextHeaderRow = maxRow + 1;
            for (int i = 1; i < headerStarts.Count; i++)
            {
                if (headerStarts[i].Row > top &&
                    headerStarts[i].Col >= left &&
                    headerStarts[i].Col <= headerRight &&
                    headerStarts[i].Row < nextHeaderRow)
                {
                    nextHeaderRow = headerStarts[i].Row;
                }
            }

            // 逐行向下，保留右侧仍为实线的列，选取行×列面积最大的矩形。
            (int Row, int Col)? bestBottomRight = null;
            int bestArea = 0;
            // Every row must keep a solid left border on the left column, otherwise the scan ends
            // and only the corners found on earlier rows count.
            for (int r = top; r < nextHeaderRow; r++)
            {
                if (rightEdgeCandidates.Count == 0 || !HasSolidBorder(r, left, 1))
                {
                    break;
                }

                // Candidate right edges only shrink: a column stays only while every row so far
                // has a solid right border in it.
                rightEdgeCandidates = rightEdgeCandidates.Where(c => HasSolidBorder(r, c, 3)).ToList();
                if (rightEdgeCandidates.Count == 0)
                {
                    break;
                }

                HashSet<int> activeColumns = new HashSet<int>(rightEdgeCandidates);
                int rightBoundary = rightEdgeCandidates[rightEdgeCandidates.Count - 1];
                // The bottom line is walked from the left column and stops at its first gap. A
                // column can be a bottom-right corner only if every cell from the left column to
                // it has a solid bottom border on this row and it is still a right-edge candidate.
                for (int c = left; c <= rightBoundary; c++)
                {
                    if (!HasSolidBorder(r, c, 2))
                    {
                        break;
                    }
                    if (!activeColumns.Contains(c))
                    {
                        continue;
                    }

                    // Area is rows times columns measured from the anchor: an anchor at B3 with a
                    // corner at E10 gives 8 rows by 4 columns, area 32. The strict comparison
                    // keeps the earlier corner on ties, so the upper one wins, or the left one
                    // within a row.
                    int area = (r - top + 1) * (c - left + 1);
                    if (area > bestArea)
                    {
                        bestBottomRight = (r, c);
                        bestArea = area;
                    }
                }
            }
            // No row closed off a frame with a qualifying bottom-right corner, so the sheet yields
            // no table.
            if (!bestBottomRight.HasValue)
            {
                return null;
            }

            int bottom = bestBottomRight.Value.Row;
            int right = bestBottomRight.Value.Col;

            // 收集范围内的单元格（保留所有带值单元格，包括无边框的备注）。
            List<RawCellInfo> inside = occupied
                .Where(c => c.Row >= top && c.Row <= bottom && c.Col >= left && c.Col <= right)
                .ToList();

            // Cells are chosen by position only, so valued cells inside the rectangle are kept
            // even without borders, ordered row by row, left to right. Empty cells are left out.
            // The preceding-row list below is empty when the table starts on row 1.
            List<ParsedCell> populated = inside
                .OrderBy(c => c.Row)
                .ThenBy(c => c.Col)
                .Select(ToParsedCell)
                .ToList();

            // 上方标题行：紧邻表格上方的一行；更上方的数据可能是报表主标题。
            List<ParsedCell> precedingRow = occupied
                .Where(c => c.Row == top - 1)
                .OrderBy(c => c.Col)
                .Select(ToParsedCell)
                .ToList();

            // 合并区域：收集并裁剪到表格范围内。
            List<MergedRange> merges = new List<MergedRange>();
            // A sheet without merge cells gives an empty merge list.
            MergeCells mergeCells = worksheet.GetFirstChild<MergeCells>();
            if (mergeCells != null)
            {
                foreach (MergeCell mergeCell in mergeCells.Elements<MergeCell>())
                {
                    string reference = mergeCell.Reference?.Value;
                    if (string.IsNullOrEmpty(reference))
                    {
                        continue;
                    }

                    // A reference must split into exactly two valid coordinates; malformed or
                    // single-coordinate references are skipped.
                    string[] parts = reference.Split(':');
                    if (parts.Length != 2)
                    {
                        continue;
                    }
                    if (!TryParseCoordinate(parts[0], out int r1, out int c1) ||
                        !TryParseCoordinate(parts[1], out int r2, out int c2))
                    {
                        continue;
                    }

                    // Each merge is intersected with the table rectangle: A1:C3 against a table
                    // B2:E9 becomes B2:C3, while a merge wholly outside ends up with a start past
                    // its end and is dropped.
                    int ar1 = Math.Max(r1, top);
                    int ac1 = Math.Max(c1, left);
                    int ar2 = Math.Min(r2, bottom);
                    int ac2 = Math.Min(c2, right);
                    if (ar1 > ar2 || ac1 > ac2)
                    {
                        continue;
                    }

                    // A merge clipped down to one cell no longer spans anything in the table, so
                    // it is not reported.
                    if (ar1 == ar2 && ac1 == ac2)
                    {
                        continue;
                    }
                    merges.Add(new MergedRange(ar1, ac1, ar2, ac2));
                }
            }

            return new SheetTableData
            {
                Title = title,
                Top = top,
                Left = left,
                Bottom = bottom,
                Right = right,
                Populated = populated,
                Merges = merges,
                PrecedingRow = precedingRow
            };
        }

        /// <summary>
        /// Copies position, text and value kind, and keeps only the two style facts consumers
        /// receive, bold and horizontal alignment; border and number-format data stay behind.
        /// </summary>
        private static ParsedCell ToParsedCell(RawCellInfo c)
        {
            return new ParsedCell
            {
                Row = c.Row,
                Col = c.Col,
                Coordinate = c.Coordinate,
                DisplayValue = c.DisplayValue,
                IsStringValue = c.IsStringValue,
                IsNumericValue = c.IsNumericValue,
                IsBold = c.Style.IsBold,
                HorizontalAlignment = c.Style.HorizontalAlignment
            };
        }

        /// <summary>
        /// Turns one cell into display text and reports whether it holds content. isString and
        /// isNumeric describe its kind, and both stay false for booleans, errors and values shown
        /// as dates.
        /// </summary>
        private static bool TryReadCellValue(
            Cell cell,
            List<string> sharedStrings,
            CellStyleInfo styleInfo,
            bool isDate1904,
            out string display,
            out bool isString,
            out bool isNumeric)
        {
            display = string.Empty;
            isString = false;
            isNumeric = false;

            bool hasFormula = cell.CellFormula != null;
            string raw = cell.CellValue?.Text;
            CellValues? dataType = cell.DataType?.Value;

            // Inline strings are tested first because their text lives in the inline string
            // element, not in CellValue, and the null check below would otherwise treat them as
            // empty.
            if (dataType == CellValues.InlineString)
            {
                display = cell.InlineString?.InnerText ?? string.Empty;
                isString = true;
                return true;
            }

            // With no cached value, a plain empty cell reports no content, while a formula cell
            // shows its formula text after an equals sign, or a placeholder if the formula text is
            // empty.
            if (raw == null)
            {
                if (!hasFormula)
                {
                    return false;
                }

                string formula = cell.CellFormula?.Text ?? string.Empty;
                display = string.IsNullOrEmpty(formula) ? "［公式无缓存结果］" : "=" + formula;
                isString = true;
                return true;
            }

            if (dataType == CellValues.SharedString)
            {
                // An index that is not a number or lies outside the shared string list falls back
                // to the raw text instead of throwing.
                if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index) &&
                    index >= 0 && index < sharedStrings.Count)
                {
                    display = sharedStrings[index];
                }
                else
                {
                    display = raw;
                }
                isString = true;
                return true;
            }

            if (dataType == CellValues.String)
            {
                display = raw;
                isString = true;
                return true;
            }

            if (dataType == CellValues.Boolean)
            {
                // Booleans become TRUE or FALSE; any value other than 1 or true, such as 0, reads
                // as FALSE.
                display = (raw == "1" || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase))
                    ? "TRUE"
                    : "FALSE";
                return true;
            }

            if (dataType == CellValues.Error)
            {
                display = raw;
                return true;
            }

            if (dataType == CellValues.Date)
            {
                // ISO 日期：直接格式化
                if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime dt))
                {
                    display = FormatDateTime(dt);
                    return true;
                }
                // A date value that does not parse is kept as raw text and marked as a string.
                display = raw;
                isString = true;
                return true;
            }

            // 数值（含日期序列化数）
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
            {
                // A number is shown as a date only when the style's format is a date format and
                // the serial converts; a time-only format shows just the time. Otherwise,
                // including a failed conversion, it goes through the number formatter with the
                // style's format code.
                if (styleInfo.IsDateFormat)
                {
                    DateTime? dt = FromExcelSerialDate(number, isDate1904);
                    if (dt != null)
                    {
                        display = styleInfo.IsTimeOnlyFormat
                            ? FormatTime(number, styleInfo.NumberFormat)
                            : FormatDateTime(dt.Value);
                        return true;
                    }
                }

                display = ExcelNumberFormatter.FormatNumber(number, styleInfo.NumberFormat);
                isNumeric = true;
                return true;
            }

            // Non-numeric text with no recognized data type ends up here and is kept as it is.
            display = raw;
            isString = true;
            return true;
        }

        /// <summary>
        /// Returns null for NaN, infinity, negative serials and serials above the upper bound, and
        /// also when the date arithmetic leaves the DateTime range.
        /// </summary>
        private static DateTime? FromExcelSerialDate(double serial, bool isDate1904)
        {
            if (double.IsNaN(serial) || double.IsInfinity(serial) || serial < 0 || serial > 2_958_465.9999)
            {
                return null;
            }

            try
            {
                if (isDate1904)
                {
                    // In the 1904 system serial 0 is 1904-01-01, and the fractional part adds time
                    // of day.
                    return new DateTime(1904, 1, 1).AddDays(serial);
                }

                // 1900 日期系统的等价基准：1899-12-30（已包含 Excel 的 1900 闰年虚设）。
                DateTime @base = serial < 60 ? new DateTime(1899, 12, 31) : new DateTime(1899, 12, 30);
                // Worked values: serial 1 uses base 1899-12-31 and gives 1900-01-01; serial 61
                // uses base 1899-12-30 and gives 1900-03-01; 61.5 gives 1900-03-01 12:00.
                return @base.AddDays(serial);
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }

        private static string FormatDateTime(DateTime dt)
        {
            // Midnight values print as a date only; any nonzero time, even just milliseconds,
            // selects the date-time pattern, which drops milliseconds.
            if (dt.Hour == 0 && dt.Minute == 0 && dt.Second == 0 && dt.Millisecond == 0)
            {
                return dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            return dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rounds to whole seconds and shows HH:mm, with :ss when the format has seconds; an
        /// elapsed format such as [h]:mm:ss counts whole days into the hours, so 1.25 gives 30:00:00.
        /// </summary>
        private static string FormatTime(double serial, string numFmt)
        {
            TimeSpan time = TimeSpan.FromSeconds(Math.Round(serial * 86400));
            long hours = ElapsedTimeRegex.IsMatch(numFmt) ? (long)time.TotalHours : time.Hours;
            bool seconds = StripQuotesAndBracketsRegex.Replace(numFmt, string.Empty).IndexOfAny(new[] { 's', 'S' }) >= 0;
            string rest = time.ToString(seconds ? "\\:mm\\:ss" : "\\:mm", CultureInfo.InvariantCulture);
            return hours.ToString("00", CultureInfo.InvariantCulture) + rest;
        }

        /// <summary>
        /// List positions must match the shared string indices that cells use, so every item adds
        /// exactly one entry, empty if it has no text. Plain items use their single text element;
        /// rich-text items join the text of their runs in order.
        /// </summary>
        private static List<string> ReadSharedStrings(SharedStringTablePart part)
        {
            List<string> list = new List<string>();
            SharedStringTable table = part?.SharedStringTable;
            if (table == null)
            {
                return list;
            }

            foreach (SharedStringItem item in table.Elements<SharedStringItem>())
            {
                if (item.Text != null)
                {
                    list.Add(item.Text.Text ?? string.Empty);
                }
                else
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (Run run in item.Elements<Run>())
                    {
                        if (run.Text != null)
                        {
                            sb.Append(run.Text.Text);
                        }
                    }
                    list.Add(sb.ToString());
                }
            }
            return list;
        }

        /// <summary>
        /// Builds one CellStyleInfo per cell format in order, so a cell's style index picks the
        /// matching entry. Fonts and borders are collected first into positional lists because cell
        /// formats refer to them by index. A missing stylesheet leaves the lookup empty, and every
        /// cell then gets the default style.
        /// </summary>
        private static StyleLookup ReadStyles(WorkbookStylesPart part)
        {
            StyleLookup lookup = new StyleLookup();
            Stylesheet stylesheet = part?.Stylesheet;
            if (stylesheet == null)
            {
                return lookup;
            }

            Dictionary<uint, string> customFormats = new Dictionary<uint, string>();
            if (stylesheet.NumberingFormats != null)
            {
                foreach (NumberingFormat nf in stylesheet.NumberingFormats.Elements<NumberingFormat>())
                {
                    if (nf.NumberFormatId != null && nf.FormatCode?.Value != null)
                    {
                        // Custom formats are keyed by id; a later duplicate id replaces the
                        // earlier one.
                        customFormats[nf.NumberFormatId.Value] = nf.FormatCode.Value;
                    }
                }
            }

            List<bool> fontBold = new List<bool>();
            if (stylesheet.Fonts != null)
            {
                foreach (Font font in stylesheet.Fonts.Elements<Font>())
                {
                    // <b/> 元素存在且未设置 val 时视为加粗；<b val="0"/> 不加粗。
                    bool bold = font.Bold != null && (font.Bold.Val == null || font.Bold.Val.Value);
                    fontBold.Add(bold);
                }
            }

            List<(bool Top, bool Left, bool Bottom, bool Right)> borders =
                new List<(bool Top, bool Left, bool Bottom, bool Right)>();
            if (stylesheet.Borders != null)
            {
                foreach (Border border in stylesheet.Borders.Elements<Border>())
                {
                    // Only the styles in SolidStyles count as solid; dashed, dotted and other
                    // styles, or no style at all, count as no border.
                    bool top = border.TopBorder?.Style != null && SolidStyles.Contains(border.TopBorder.Style.Value);
                    bool left = border.LeftBorder?.Style != null && SolidStyles.Contains(border.LeftBorder.Style.Value);
                    bool bottom = border.BottomBorder?.Style != null && SolidStyles.Contains(border.BottomBorder.Style.Value);
                    bool right = border.RightBorder?.Style != null && SolidStyles.Contains(border.RightBorder.Style.Value);
                    borders.Add((top, left, bottom, right));
                }
            }

            if (stylesheet.CellFormats != null)
            {
                foreach (CellFormat cf in stylesheet.CellFormats.Elements<CellFormat>())
                {
                    uint numFmtId = cf.NumberFormatId?.Value ?? 0;
                    string numFmt;
                    // A custom code for the id wins, then the built-in table, then General; for
                    // example, id 14 with no custom entry resolves to mm-dd-yy.
                    if (customFormats.TryGetValue(numFmtId, out string custom))
                    {
                        numFmt = custom;
                    }
                    else if (BuiltInNumFmts.TryGetValue(numFmtId, out string builtIn))
                    {
                        numFmt = builtIn;
                    }
                    else
                    {
                        numFmt = "General";
                    }

                    // Ids in the date set count as dates even when they are missing from
                    // BuiltInNumFmts and their code resolved to General; other codes count as
                    // dates only if their tokens look like dates.
                    bool isDateFormat = BuiltInDateFmtIds.Contains(numFmtId) || IsCustomDateFormat(numFmt);

                    int fontId = (int)(cf.FontId?.Value ?? 0);
                    // Font or border ids outside the collected lists fall back to not bold and no
                    // borders instead of failing.
                    bool isBold = fontId >= 0 && fontId < fontBold.Count && fontBold[fontId];

                    int borderId = (int)(cf.BorderId?.Value ?? 0);
                    (bool Top, bool Left, bool Bottom, bool Right) b =
                        (borderId >= 0 && borderId < borders.Count) ? borders[borderId] : (false, false, false, false);

                    // Kept as a lowercase name, or null when the format sets no horizontal
                    // alignment.
                    string hAlign = cf.Alignment?.Horizontal?.Value.ToString()?.ToLowerInvariant();
                    // CenterContinuous 视觉上居中，按 center 处理
                    if (hAlign == "centercontinuous")
                    {
                        hAlign = "center";
                    }

                    lookup.Styles.Add(new CellStyleInfo
                    {
                        NumberFormat = numFmt,
                        IsDateFormat = isDateFormat,
                        IsTimeOnlyFormat = isDateFormat && IsTimeOnlyFormat(numFmt),
                        IsBold = isBold,
                        TopSolid = b.Top,
                        LeftSolid = b.Left,
                        BottomSolid = b.Bottom,
                        RightSolid = b.Right,
                        HorizontalAlignment = hAlign
                    });
                }
            }

            return lookup;
        }

        /// <summary>
        /// Border styles treated as solid frame lines; Double is included, dashed and dotted kinds
        /// are not.
        /// </summary>
        private static readonly HashSet<BorderStyleValues> SolidStyles = new HashSet<BorderStyleValues>
        {
            BorderStyleValues.Hair, BorderStyleValues.Thin, BorderStyleValues.Medium,
            BorderStyleValues.Thick, BorderStyleValues.Double
        };

        /// <summary>
        /// Format codes for built-in ids that have no numFmt entry in the stylesheet; ids absent
        /// here resolve to General.
        /// </summary>
        private static readonly Dictionary<uint, string> BuiltInNumFmts = new Dictionary<uint, string>
        {
            {0, "General"}, {1, "0"}, {2, "0.00"}, {3, "#,##0"}, {4, "#,##0.00"},
            {9, "0%"}, {10, "0.00%"}, {11, "0.00E+00"}, {12, "# ?/?"}, {13, "# ??/??"},
            {14, "mm-dd-yy"}, {15, "d-mmm-yy"}, {16, "d-mmm"}, {17, "mmm-yy"},
            {18, "h:mm AM/PM"}, {19, "h:mm:ss AM/PM"}, {20, "h:mm"}, {21, "h:mm:ss"},
            {22, "m/d/yy h:mm"}, {37, "#,##0 ;(#,##0)"}, {38, "#,##0 ;[Red](#,##0)"},
            {39, "#,##0.00;(#,##0.00)"}, {40, "#,##0.00;[Red](#,##0.00)"},
            {45, "mm:ss"}, {46, "[h]:mm:ss"}, {47, "mmss.0"}, {48, "##0.0E+0"}, {49, "@"}
        };

        /// <summary>
        /// Built-in ids treated as date or time formats regardless of their resolved code.
        /// </summary>
        private static readonly HashSet<uint> BuiltInDateFmtIds = new HashSet<uint>
        {
            14, 15, 16, 17, 18, 19, 20, 21, 22,
            27, 28, 29, 30, 31, 32, 33, 34, 35, 36,
            45, 46, 47, 50, 51, 52, 53, 54, 55, 56, 57, 58
        };

        /// <summary>
        /// Removes double-quoted literals, bracketed sections such as colors or elapsed-time
        /// markers, and backslash-escaped characters before the token search.
        /// </summary>
        private static readonly Regex StripQuotesAndBracketsRegex = new Regex(
            "\"[^\"]*\"|\\[[^\\]]*\\]|\\\\.", RegexOptions.Compiled);
        private static readonly Regex DateTokenRegex = new Regex(
            "[ymdhs]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// 自定义数字格式是否为日期格式：去除引号文本、方括号段和转义字符后仍含日期时间令牌。
        /// </summary>
        private static bool IsCustomDateFormat(string numFmt)
        {
            // Example: 0.00"d" strips to 0.00 and is not a date, while yyyy/mm/dd keeps y, m and d
            // and is; any remaining y, m, d, h or s, in either case, counts.
            if (string.IsNullOrEmpty(numFmt) ||
                string.Equals(numFmt, "General", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string stripped = StripQuotesAndBracketsRegex.Replace(numFmt, string.Empty);
            return DateTokenRegex.IsMatch(stripped);
        }

        private static readonly Regex ElapsedTimeRegex = new Regex(
            "\\[[hms]+\\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex DayOrYearTokenRegex = new Regex(
            "[yd]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// A date format with no year or day token that shows hours, seconds or elapsed time is
        /// time-only: h:mm, mm:ss and [h]:mm are, while yyyy/mm/dd and mmm-yy are not.
        /// </summary>
        private static bool IsTimeOnlyFormat(string numFmt)
        {
            string stripped = StripQuotesAndBracketsRegex.Replace(numFmt, string.Empty);
            return !DayOrYearTokenRegex.IsMatch(stripped) &&
                (stripped.IndexOfAny(new[] { 'h', 'H', 's', 'S' }) >= 0 || ElapsedTimeRegex.IsMatch(numFmt));
        }

        private static readonly Regex CellRefRegex = new Regex(
            "\\A([A-Za-z]+)(\\d+)\\z", RegexOptions.Compiled);

        /// <summary>
        /// Accepts only letters followed by digits, in any letter case, after trimming whitespace,
        /// so absolute markers such as $ fail the match. Example: ab12 gives column 1*26+2 = 28 and
        /// row 12.
        /// </summary>
        private static bool TryParseCoordinate(string coord, out int row, out int col)
        {
            row = 0;
            col = 0;
            Match match = CellRefRegex.Match(coord.Trim());
            if (!match.Success)
            {
                return false;
            }

            string letters = match.Groups[1].Value.ToUpperInvariant();
            int c = 0;
            for (int i = 0; i < letters.Length; i++)
            {
                c = c * 26 + (letters[i] - 'A' + 1);
            }
            // Row digits beyond the int range make the parse fail.
            if (!int.TryParse(match.Groups[2].Value, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int r))
            {
                return false;
            }

            row = r;
            col = c;
            return true;
        }

        /// <summary>
        /// Reverses the letter decoding in bijective base 26: for column 28, (28-1)%26 = 1 gives B,
        /// then (28-1)/26 = 1 gives A, so row 5 yields AB5. A column of 0 or less produces no
        /// letters.
        /// </summary>
        private static string ToCoordinate(int row, int col)
        {
            StringBuilder sb = new StringBuilder();
            int c = col;
            while (c > 0)
            {
                int rem = (c - 1) % 26;
                sb.Insert(0, (char)('A' + rem));
                c = (c - 1) / 26;
            }
            sb.Append(row.ToString(CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        /// <summary>
        /// 由 styles.xml 构建的样式查找表，供读取过程使用。
        /// </summary>
        private sealed class StyleLookup
        {
            private static readonly CellStyleInfo DefaultStyle = new CellStyleInfo();
            public List<CellStyleInfo> Styles { get; } = new List<CellStyleInfo>();

            /// <summary>
            /// The cast turns indices above int.MaxValue into negatives, which the range check also
            /// catches; any unknown index returns the shared default, with General format, no bold
            /// and no borders.
            /// </summary>
            public CellStyleInfo GetStyle(uint index)
            {
                int idx = (int)index;
                if (idx < 0 || idx >= Styles.Count)
                {
                    return DefaultStyle;
                }
                return Styles[idx];
            }
        }

        /// <summary>
        /// 单元格样式摘要：影响显示文本与排版判断。
        /// </summary>
        private sealed class CellStyleInfo
        {
            /// <summary>
            /// General is the default, so cells without a resolved style are formatted as general
            /// numbers.
            /// </summary>
            public string NumberFormat { get; set; } = "General";
            public bool IsDateFormat { get; set; }
            public bool IsTimeOnlyFormat { get; set; }
            public bool IsBold { get; set; }
            /// <summary>
            /// The per-side solid flags are what ExtractSheetTable tests to find the table frame.
            /// </summary>
            public bool TopSolid { get; set; }
            public bool LeftSolid { get; set; }
            public bool BottomSolid { get; set; }
            public bool RightSolid { get; set; }
            /// <summary>
            /// Lowercase alignment name, or null when unset.
            /// </summary>
            public string HorizontalAlignment { get; set; }
        }

        /// <summary>
        /// 单个单元格的原始解析信息（尚未裁剪到表格范围）。
        /// </summary>
        private sealed class RawCellInfo
        {
            public int Row { get; set; }
            public int Col { get; set; }
            public string Coordinate { get; set; } = string.Empty;
            /// <summary>
            /// True only when TryReadCellValue found content; cells with false still keep their
            /// style for the border tests.
            /// </summary>
            public bool HasValue { get; set; }
            public string DisplayValue { get; set; } = string.Empty;
            public bool IsStringValue { get; set; }
            public bool IsNumericValue { get; set; }
            public CellStyleInfo Style { get; set; } = new CellStyleInfo();
        }
    }
}
