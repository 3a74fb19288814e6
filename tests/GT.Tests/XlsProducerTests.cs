/*
 * Checks that XlsProducer fills an Excel template with tables of rows. Each test builds a
 * two-sheet template with NPOI in its own temporary folder, runs Produce with a list of
 * XLProdItem, and reopens the output to check cells, sheets and formulas. Between them the tests
 * cover both the binary .xls and the .xlsx formats, adding a sheet the template lacks, refusing
 * two tables aimed at one sheet, and the optional PDF copy. The folder is deleted in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Soldebex.GT;
using Soldebex.GT.XLCal;
using Xunit;
using XLProdItem = Soldebex.GT.XLCal.XlsProducer.XLProdItem;

namespace GT.Tests
{
    public class XlsProducerTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder, and no
        /// output file is shared between tests.
        /// </summary>
        readonly string m_Dir = Path.Combine(Path.GetTempPath(), "GTXlsProducer" + Guid.NewGuid().ToString("N"));

        public XlsProducerTests()
        {
            Directory.CreateDirectory(m_Dir);
            // As in the server, where mail and message HTML is sanitized (AngleSharp) before a
            // restitution: on Mono that used to break every later .xlsx.
            HTMLSanitizer.Sanitize("<p>x</p>");
        }

        public void Dispose()
        {
            // Errors while deleting are swallowed, so that cleanup never makes a test fail.
            try { Directory.Delete(m_Dir, true); } catch { }
        }

        /// <summary>
        /// Two sheets: "Ventes" holds old data in A:B (to be replaced), a note in D1 (to be kept)
        /// and a total of column B in E1; "Stocks" is empty.
        /// </summary>
        string MakeTemplate(string AExt)
        {
            // The extension picks the format: HSSF for binary .xls and XSSF for .xlsx.
            IWorkbook wb = AExt == ".xls" ? (IWorkbook)new HSSFWorkbook() : new XSSFWorkbook();
            ISheet ventes = wb.CreateSheet("Ventes");
            // Rows 0 to 5 get "old0" to "old5" in A and 1000 in B. So SUM(B:B) over the template
            // alone would be 6000, and a later total of 42.5 shows that the old values were
            // replaced.
            for (int r = 0; r < 6; r++)
            {
                IRow row = ventes.CreateRow(r);
                row.CreateCell(0).SetCellValue("old" + r);
                row.CreateCell(1).SetCellValue(1000);
            }
            ventes.GetRow(0).CreateCell(3).SetCellValue("note");
            ventes.GetRow(0).CreateCell(4).SetCellFormula("SUM(B:B)");
            wb.CreateSheet("Stocks");

            string file = Path.Combine(m_Dir, "template" + AExt);
            using (FileStream fs = File.Create(file))
                wb.Write(fs, false);
            wb.Close();
            return file;
        }

        static List<XLProdItem> MakeItems()
        {
            CsvLineOrganized<object> ventes = new CsvLineOrganized<object>(new List<string> { "Region", "Montant", "Date" }, true);
            ventes.AddLine(new List<object> { "Nord", 12.5m, new DateTime(2024, 3, 1) }, "");
            // A plain int and an empty string are used here, so the test can see that the int
            // becomes a numeric cell and the empty string a blank cell.
            ventes.AddLine(new List<object> { "Sud", 30, "" }, "");

            CsvLineOrganized<object> stocks = new CsvLineOrganized<object>(new List<string> { "Article", "Qte" }, true);
            // A table without rows for the combination gets a single "0" line (GTActionXlCalSimple).
            stocks.AddLine("0");

            // The sheet name is matched without regard to case, as in Excel.
            return new List<XLProdItem>
            {
                new XLProdItem("T_VENTES", "Ventes", ventes),
                new XLProdItem("T_STOCKS", "stocks", stocks)
            };
        }

        static IWorkbook Open(string AFile)
        {
            // WorkbookFactory finds the format from the file's content, so the type check in the
            // test shows whether the producer kept the template's format.
            using (FileStream fs = File.OpenRead(AFile))
                return WorkbookFactory.Create(fs);
        }

        [Theory]
        [InlineData(".xls")]
        [InlineData(".xlsx")]
        public void FillsTheTemplateSheets(string AExt)
        {
            string template = MakeTemplate(AExt);
            // The template's bytes are kept so the test can prove that Produce writes only to the
            // output file.
            byte[] templateBytes = File.ReadAllBytes(template);
            string outFile = Path.Combine(m_Dir, "out" + AExt);

            using (XlsProducer producer = new XlsProducer())
                producer.Produce(template, outFile, MakeItems(), true, RestitFormat.XLS);

            Assert.Equal(templateBytes, File.ReadAllBytes(template));
            // With the XLS format, no PDF copy may appear beside the output.
            Assert.False(File.Exists(Path.ChangeExtension(outFile, ".pdf")));

            IWorkbook wb = Open(outFile);
            Assert.Equal(AExt == ".xls" ? typeof(HSSFWorkbook) : typeof(XSSFWorkbook), wb.GetType());
            Assert.Equal(2, wb.NumberOfSheets);

            ISheet ventes = wb.GetSheet("Ventes");
            Assert.Equal("Region", ventes.GetRow(0).GetCell(0).StringCellValue);
            Assert.Equal("Montant", ventes.GetRow(0).GetCell(1).StringCellValue);
            Assert.Equal("Date", ventes.GetRow(0).GetCell(2).StringCellValue);
            Assert.Equal("Nord", ventes.GetRow(1).GetCell(0).StringCellValue);
            // The decimal 12.5 is read back as the double 12.5.
            Assert.Equal(12.5, ventes.GetRow(1).GetCell(1).NumericCellValue);
            Assert.Equal(new DateTime(2024, 3, 1), ventes.GetRow(1).GetCell(2).DateCellValue);
            // The DateTime must be written with a date format, not as a bare serial number.
            Assert.True(DateUtil.IsCellDateFormatted(ventes.GetRow(1).GetCell(2)));
            Assert.Equal("Sud", ventes.GetRow(2).GetCell(0).StringCellValue);
            Assert.Equal(CellType.Numeric, ventes.GetRow(2).GetCell(1).CellType);
            Assert.Equal(30, ventes.GetRow(2).GetCell(1).NumericCellValue);
            Assert.Equal(CellType.Blank, ventes.GetRow(2).GetCell(2).CellType);
            // The old rows below the table are gone from its columns, the rest of the sheet stays.
            for (int r = 3; r < 6; r++)
            {
                IRow row = ventes.GetRow(r);
                Assert.True(row == null || (row.GetCell(0) == null && row.GetCell(1) == null));
            }
            Assert.Equal("note", ventes.GetRow(0).GetCell(3).StringCellValue);
            // The formula is kept and its result is the new total.
            ICell total = ventes.GetRow(0).GetCell(4);
            Assert.Equal(CellType.Formula, total.CellType);
            Assert.Equal("SUM(B:B)", total.CellFormula);
            // 12.5 + 30 = 42.5. The header text and the blank cells add nothing to the sum, so the
            // formula was recalculated after the fill.
            Assert.Equal(42.5, total.NumericCellValue);

            ISheet stocks = wb.GetSheet("Stocks");
            Assert.Equal("Article", stocks.GetRow(0).GetCell(0).StringCellValue);
            Assert.Equal("Qte", stocks.GetRow(0).GetCell(1).StringCellValue);
            // The single "0" line puts the text "0" in each header column, here both of them.
            Assert.Equal("0", stocks.GetRow(1).GetCell(0).StringCellValue);
            Assert.Equal("0", stocks.GetRow(1).GetCell(1).StringCellValue);
            // LastRowNum counts from zero, so 1 means the header plus the single "0" line.
            Assert.Equal(1, stocks.LastRowNum);
        }

        [Fact]
        public void SheetMissingFromTheTemplateIsAdded()
        {
            string template = MakeTemplate(".xls");
            string outFile = Path.Combine(m_Dir, "out.xls");
            CsvLineOrganized<object> csv = new CsvLineOrganized<object>(new List<string> { "A" }, true);
            csv.AddLine(new List<object> { 7 }, "");

            // An empty sheet name means the table's name.
            using (XlsProducer producer = new XlsProducer())
                producer.Produce(template, outFile, new List<XLProdItem> { new XLProdItem("T_NEW", "", csv) }, true, RestitFormat.XLS);

            IWorkbook wb = Open(outFile);
            // The template's two sheets plus one new sheet named after the table, T_NEW.
            Assert.Equal(3, wb.NumberOfSheets);
            // Row 0 holds the header "A", so the value 7 is in row 1.
            Assert.Equal(7, wb.GetSheet("T_NEW").GetRow(1).GetCell(0).NumericCellValue);
        }

        [Fact]
        public void TwoTablesOnOneSheetAreRefused()
        {
            string template = MakeTemplate(".xlsx");
            List<XLProdItem> items = MakeItems();
            // "VENTES" matches the "Ventes" sheet when case is ignored, so two tables now target
            // one sheet.
            items.Add(new XLProdItem("T_OTHER", "VENTES", new CsvLineOrganized<object>(new List<string> { "X" }, true)));

            using (XlsProducer producer = new XlsProducer())
            {
                Exception e = Assert.ThrowsAny<Exception>(() =>
                    producer.Produce(template, Path.Combine(m_Dir, "out.xlsx"), items, true, RestitFormat.XLS));
                // Only the exception's type name is checked.
                Assert.Equal("EGtXlsDuplicateSheetName", e.GetType().Name);
            }
        }

        [Fact]
        public void PdfIsRenderedBesideTheWorkbook()
        {
            string template = MakeTemplate(".xlsx");
            string outFile = Path.Combine(m_Dir, "out.xlsx");
            string pdfFile = Path.ChangeExtension(outFile, ".pdf");

            using (XlsProducer producer = new XlsProducer())
            {
                // Whether PDF output is possible is checked at run time, and either branch lets
                // the test pass.
                if (!XlsProducer.IsPDFAvailable())
                {
                    // Without LibreOffice the PDF format is refused before anything is written.
                    Exception e = Assert.ThrowsAny<Exception>(() =>
                        producer.Produce(template, outFile, MakeItems(), true, RestitFormat.PDF));
                    Assert.Equal("EGtXlsNoPDFAvailable", e.GetType().Name);
                    // The refusal comes before the workbook is written, so no output file may
                    // exist.
                    Assert.False(File.Exists(outFile));
                    return;
                }

                producer.Produce(template, outFile, MakeItems(), true, RestitFormat.PDF);
            }

            Assert.True(File.Exists(outFile));
            // The PDF takes the output path with its extension changed to .pdf, and it must begin
            // with the "%PDF" header that PDF files start with.
            byte[] pdf = File.ReadAllBytes(pdfFile);
            Assert.True(pdf.Length > 4);
            Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        }
    }
}
