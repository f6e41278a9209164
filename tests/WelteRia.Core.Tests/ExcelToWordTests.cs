/*
 * The conversion job from a workbook made in the test to a landscape .docx, then the rules it
 * rests on: refusals, number formats and text measuring.
 */
using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using WelteRia.Core.ExcelToWord;
using Xunit;

namespace WelteRia.Core.Tests
{
    public sealed class ExcelToWordTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own temporary
        /// directory, and Dispose deletes it with everything the test wrote.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("welteria-xlsx-").FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// A table starts with 序号 in its top-left cell, which is the cell the converter looks for.
        /// The total row leaves 名称 and 日期 empty so that its first two cells can be merged.
        /// </summary>
        private static object[][] Table(string name, double amount) => new[]
        {
            new object[] { "序号", "名称", "金额", "日期" },
            new object[] { 1, name, amount, new DateTime(2024, 1, 31) },
            new object[] { "合计", null, amount, null }
        };

        [Fact]
        public void Convert_WritesOneLandscapeTablePerSheet_WithMergesNumbersAndPageBreaks()
        {
            var xlsx = Path.Combine(_dir, "附表.xlsx");
            TestWorkbook.Create(xlsx, w =>
            {
                // The A4:B4 merge covers the 合计 row. The 说明 sheet holds a full table but must
                // still be skipped, so a count of 2 shows the sheet filter is not simply whether a
                // table is present.
                w.AddSheet("表1 投资估算", "单位：万元", Table("甲项目", 1234.5), "A4:B4");
                w.AddSheet("说明", null, Table("不应出现", 1));
                w.AddSheet("表2 资金筹措", null, Table("乙项目", 0.5));
            });
            var docx = Path.Combine(_dir, "附表.docx");

            Assert.Equal(2, ExcelToWordConverter.Convert(xlsx, docx));

            using var document = WordprocessingDocument.Open(docx, false);
            var body = document.MainDocumentPart.Document.Body;
            var tables = body.Elements<Table>().ToList();
            Assert.Equal(2, tables.Count);
            // There are 11 cells, not 12, because the merged 合计 cell counts once: 4 header + 4
            // data + 3 total. An empty date cell comes out as "", 1234.5 as "1,234.50" and the
            // date as "2024-01-31".
            Assert.Equal(new[] { "序号", "名称", "金额", "日期", "1", "甲项目", "1,234.50", "2024-01-31", "合计", "1,234.50", "" },
                tables[0].Descendants<TableCell>().Select(c => c.InnerText));
            // Index 6 is the 金额 cell of the data row (indexes 4–7), where 0.5 comes out as "0.50".
            Assert.Equal("0.50", tables[1].Descendants<TableCell>().ElementAt(6).InnerText);
            Assert.DoesNotContain("不应出现", body.InnerText);

            var mergedCell = tables[0].Elements<TableRow>().Last().Elements<TableCell>().First();
            Assert.Equal(2, mergedCell.TableCellProperties.GridSpan.Val.Value);
            Assert.NotNull(tables[0].Elements<TableRow>().First().Descendants<Bold>().FirstOrDefault());
            Assert.Contains("单位：万元", body.Elements<Paragraph>().Select(p => p.InnerText));

            var page = body.Elements<SectionProperties>().Last().GetFirstChild<PageSize>();
            Assert.Equal(PageOrientationValues.Landscape, page.Orient.Value);
            Assert.True(page.Width.Value > page.Height.Value);
            // With two tables there must be exactly one page break, and its paragraph has to
            // follow the first table in body order.
            var pageBreak = body.Descendants<Break>().Single(b => b.Type != null && b.Type.Value == BreakValues.Page);
            Assert.True(body.ChildElements.ToList().IndexOf(pageBreak.Ancestors<Paragraph>().First()) > body.ChildElements.ToList().IndexOf(tables[0]));
        }

        [Fact]
        public void Convert_RefusesWrongExtensionsAndWorkbooksWithoutATable()
        {
            // The .xls path is refused by extension alone; no file is read.
            var wrong = Assert.Throws<ArgumentException>(() => ExcelToWordConverter.Convert(Path.Combine(_dir, "a.xls"), Path.Combine(_dir, "a.docx")));
            Assert.Equal("请选择 .xlsx 源文件和 .docx 保存路径。", wrong.Message);

            var xlsx = Path.Combine(_dir, "plain.xlsx");
            // A sheet with only a caption and no rows has no table to find, and the failed run
            // must leave no .docx behind.
            TestWorkbook.Create(xlsx, w => w.AddSheet("Sheet1", "没有表格", Array.Empty<object[]>()));
            var none = Assert.Throws<InvalidOperationException>(() => ExcelToWordConverter.Convert(xlsx, Path.Combine(_dir, "plain.docx")));
            Assert.StartsWith("符合筛选条件的工作表中，未找到以「序号」为左上角", none.Message);
            Assert.False(File.Exists(Path.Combine(_dir, "plain.docx")));
        }

        /// <summary>
        /// The cases cover section choice, thousands scaling, mantissa rounding and literal text.
        /// In section choice, "0;(0);-" formats -5 with its second section, with no minus sign, and
        /// zero uses its third section. In thousands scaling, a trailing comma divides by 1000:
        /// 1234567 becomes 1234.567, shown as "1,235". In mantissa rounding, 9.996 becomes 10.00
        /// and is renormalised to "1.00E+01". In literal text, "[Red]" and "[$-409]" add nothing,
        /// "[$¥-804]" keeps ¥, and "_)" leaves a space as wide as ")".
        /// </summary>
        [Theory]
        [InlineData(-5, "0;(0);-", "(5)")]
        [InlineData(0, "0;(0);\"-\"", "-")]
        [InlineData(-1234.5, "#,##0.00", "-1,234.50")]
        [InlineData(0.125, "0.0%", "12.5%")]
        [InlineData(1234567, "#,##0,", "1,235")]
        [InlineData(0.0000123, "0.00E+00", "1.23E-05")]
        [InlineData(9.996, "0.00E+00", "1.00E+01")]
        [InlineData(12, "\"第\"0\"号\"", "第12号")]
        [InlineData(3.5, "[Red][$¥-804]#,##0.0_);\\(0\\)", "¥3.5 ")]
        [InlineData(1.5, "0.0#", "1.5")]
        [InlineData(0.000012, "General", "1.2e-05")]
        [InlineData(42, "General", "42")]
        [InlineData(-1.5, "[$-409]General", "-1.5")]
        [InlineData(-5, "General;(General)", "(5)")]
        [InlineData(7, "@", "7")]
        public void NumberFormatter_FollowsTheExcelPattern(double value, string pattern, string expected)
        {
            Assert.Equal(expected, ExcelNumberFormatter.FormatNumber(value, pattern));
        }

        [Fact]
        public void Reader_ShowsTimeOnlyFormatsAsTheTimeTheSheetShows()
        {
            var xlsx = Path.Combine(_dir, "工期.xlsx");
            // One day, 6 hours and 15 seconds is 30 elapsed hours, so the hours run past 24
            // instead of wrapping.
            TestWorkbook.Create(xlsx, w => w.AddSheet("表1", null, new[]
            {
                new object[] { "序号", "开始", "工期" },
                new object[] { 1, new TimeSpan(12, 30, 0), new TimeSpan(1, 6, 0, 15) }
            }));

            // Skip(4) passes over the three header cells and the 序号 cell of the data row, which
            // leaves the two time cells.
            Assert.Equal(new[] { "12:30", "30:00:15" },
                ExcelReader.ReadEligibleSheets(xlsx)[0].Populated.Skip(4).Select(c => c.DisplayValue));
        }

        [Fact]
        public void DefaultMeasurer_CountsWideAndNarrowRuns_AndFallsBackWhenTheFontIsMissing()
        {
            var heuristic = new DefaultFontWidthMeasurer();
            // Two wide characters at 12.0, three narrow at 7.2 and the fullwidth comma at 12.0
            // give 57.6.
            Assert.Equal(12.0 * 2 + 7.2 * 3 + 12.0, heuristic.MeasureLineWidth("合计abc，", false), 6);
            Assert.True(heuristic.MeasureLineWidth("合计abc", true) > heuristic.MeasureLineWidth("合计abc", false));
            Assert.True(DefaultFontWidthMeasurer.IsWideOrFullwidth('ア') && DefaultFontWidthMeasurer.IsWideOrFullwidth('한') && DefaultFontWidthMeasurer.IsWideOrFullwidth('Ａ'));
            Assert.False(DefaultFontWidthMeasurer.IsWideOrFullwidth('a'));

            var runs = new System.Collections.Generic.List<string>();
            // The callback sees only the wide runs "合计" and "表"; the narrow "a" keeps its fixed
            // 7.2, so 10 + 7.2 + 10.
            var measured = new DefaultFontWidthMeasurer((run, bold) => { runs.Add(run); return 10.0; });
            Assert.Equal(10.0 + 7.2 + 10.0, measured.MeasureLineWidth("合计a表", false), 6);
            Assert.Equal(new[] { "合计", "表" }, runs);

            // A callback that returns null makes the measurer use the same heuristic widths as the
            // parameterless one.
            var noFont = new DefaultFontWidthMeasurer((run, bold) => null);
            Assert.Equal(heuristic.MeasureLineWidth("合计a", false), noFont.MeasureLineWidth("合计a", false), 6);
        }
    }
}
