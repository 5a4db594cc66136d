/*
 * Builds small workbooks with the Open XML SDK and checks util's spreadsheet readers, writers and
 * cell editors against them. Book writes the fixture sheet "Data", whose expected contents are
 * Cells, and AssertWindow compares a returned array with a window of Cells. The writing tests read
 * their output back through ReadSheet. Results are indexed from 1, and a cell the sheet lacks
 * reads as null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Xunit;
using util = obnovik.entities.util;

namespace Enterprise.Tests
{
    public class ExcelTests : IDisposable
    {
        /// <summary>
        /// xUnit creates the class anew for each test, so each test gets its own folder, and
        /// Dispose deletes it with its contents.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "xlt" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() { Directory.Delete(dir, true); }

        // sheet "Data" of Book(): shared and inline strings, numbers, a built-in and a custom date format,
        // a formula in the calculation chain, and a missing row 5 ("@" marks a date serial)
        static readonly string[][] Cells = {
            new[] { "Name", "Amount", "Date" }, new[] { "apple", "12.5", "@45000" }, new[] { "pear", "7", "@45001" },
            new[] { null, null, "19.5" }, new string[3], new[] { "fig", null, null } };

        string Book()
        {
            string path = Path.Combine(dir, "in.xlsx");
            using (SpreadsheetDocument doc = SpreadsheetDocument.Create(path, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart wb = doc.AddWorkbookPart();
                wb.Workbook = new Workbook();
                wb.AddNewPart<SharedStringTablePart>().SharedStringTable = new SharedStringTable(
                    new[] { "Name", "Amount", "Date", "apple", "fig" }.Select(s => new SharedStringItem(new Text(s))));
                // StyleIndex picks a CellFormat by position: 0 is the default, 1 is the built-in
                // date format 14 and 2 is the custom format 164 declared in NumberingFormats, so
                // C2 and C3 cover both kinds of date.
                wb.AddNewPart<WorkbookStylesPart>().Stylesheet = new Stylesheet(
                    new NumberingFormats(new NumberingFormat { NumberFormatId = 164, FormatCode = "yyyy\\-mm\\-dd" }),
                    new CellFormats(new CellFormat(), new CellFormat { NumberFormatId = 14 }, new CellFormat { NumberFormatId = 164 }));
                WorksheetPart ws = wb.AddNewPart<WorksheetPart>();
                ws.Worksheet = new Worksheet(new SheetData(
                    R(1, S("A1", 0), S("B1", 1), S("C1", 2)),
                    R(2, S("A2", 3), N("B2", "12.5"), N("C2", "45000", 1)),
                    R(3, new Cell { CellReference = "A3", DataType = CellValues.InlineString, InlineString = new InlineString(new Text("pear")) },
                        N("B3", "7"), N("C3", "45001", 2)),
                    R(4, new Cell { CellReference = "C4", CellFormula = new CellFormula("B2+B3"), CellValue = new CellValue("19.5") }),
                    R(6, S("A6", 4))));
                wb.Workbook.AppendChild(new Sheets(new Sheet { Id = wb.GetIdOfPart(ws), SheetId = 1, Name = "Data" }));
                // SetsAndEmptiesCells expects setCellNullValue to remove this entry for C4 on
                // sheet 1.
                wb.AddNewPart<CalculationChainPart>().CalculationChain = new CalculationChain(new CalculationCell { CellReference = "C4", SheetId = 1 });
            }
            return path;
        }

        // numbers are written the same under a locale with a decimal comma
        static void InFrench(Action write)
        {
            // The culture is restored in finally, so a failing assertion inside write doesn't
            // leave later code running in fr-FR.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
            try { write(); } finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        static Row R(uint index, params Cell[] cells) => new Row(cells) { RowIndex = index };
        /// <summary>
        /// The cell value is a position in the shared string table, not the text.
        /// </summary>
        static Cell S(string r, int i) => new Cell { CellReference = r, DataType = CellValues.SharedString, CellValue = new CellValue(i.ToString()) };
        static Cell N(string r, string v, uint style = 0) => new Cell { CellReference = r, CellValue = new CellValue(v), StyleIndex = style };

        // d[i + 1, j + 1] holds Cells' cell of line firstLine + i, column firstCol + j, and d is just that window
        static void AssertWindow(string[,] d, int firstLine, int firstCol, int lines, int cols, bool dates)
        {
            // Both sizes are one larger than the window because index 0 of each dimension is
            // unused.
            Assert.Equal(lines + 1, d.GetLength(0));
            Assert.Equal(cols + 1, d.GetLength(1));
            for (int i = 0; i < lines; i++)
                for (int j = 0; j < cols; j++)
                {
                    string e = Cells[firstLine - 1 + i][firstCol - 1 + j], a = d[i + 1, j + 1];
                    // An "@" entry is a date serial. With dates on, the reader's text must parse
                    // to DateTime.FromOADate of the serial (45001 is 16 March 2023, as checked
                    // below). With dates off, it must be the bare serial. For firstLine 2 and
                    // firstCol 2, d[1, 1] is matched with Cells[1][1], "12.5".
                    if (e != null && e[0] == '@' && dates)
                        Assert.Equal(DateTime.FromOADate(double.Parse(e.Substring(1))), DateTime.Parse(a));
                    else
                        Assert.Equal(e?.TrimStart('@'), a);
                }
        }

        static string[,] ReadSheet(string path, string sheet, int lines, int cols)
        {
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, false))
                return util.readDataFromOpenXmlDom("x", doc, doc.WorkbookPart, sheet, 1, lines, cols, true);
        }

        [Fact]
        public void ReadsAWorkbookInEachForm()
        {
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(Book(), false))
            {
                WorkbookPart wb = doc.WorkbookPart;
                WorksheetPart ws = wb.WorksheetParts.First();
                SharedStringItem[] items = wb.SharedStringTablePart.SharedStringTable.Elements<SharedStringItem>().ToArray();
                CellFormats formats = wb.WorkbookStylesPart.Stylesheet.CellFormats;
                NumberingFormats numbering = wb.WorkbookStylesPart.Stylesheet.NumberingFormats;
                List<Row> rows = ws.Worksheet.Descendants<Row>().ToList();

                AssertWindow(util.readDataFromOpenXmlSax("x", doc, wb, "Data", 1, 1, 6, 3, true), 1, 1, 6, 3, true);
                AssertWindow(util.readDataFromOpenXmlSax("x", doc, wb, "Data", 2, 2, 3, 3, false), 2, 2, 2, 2, false);
                AssertWindow(util.readDataFromOpenXmlSax("x", "Data", items, formats, numbering, ws, 3, 1, 6, 2, true), 3, 1, 4, 2, true);
                // The three-number DOM forms start at column A and pass the first line, the last
                // line and the number of columns.
                AssertWindow(util.readDataFromOpenXmlDom("x", doc, wb, "Data", 1, 6, 3, true), 1, 1, 6, 3, true);
                AssertWindow(util.readDataFromOpenXmlDom("x", doc, wb, "Data", 2, 2, 4, 3, false), 2, 2, 3, 2, false);
                AssertWindow(util.readDataFromOpenXmlDom("x", wb.SharedStringTablePart, formats, numbering, rows, 1, 6, 2, false), 1, 1, 6, 2, false);
                AssertWindow(util.readDataFromOpenXmlDom("x", wb.SharedStringTablePart, formats, numbering, rows, 2, 3, 6, 3, true), 2, 3, 5, 1, true);

                ArrayList names = new ArrayList { "C", "A" };
                Hashtable values = new Hashtable();
                util.readSheetColumnsFromOpenXmlSax("x", "Data", items, formats, numbering, ws, 2, 6, names, values, true);
                string[,] a = (string[,])values["A"], c = (string[,])values["C"];
                Assert.Equal(new[] { null, "apple", "pear", null, null, "fig" }, Enumerable.Range(0, 6).Select(i => a[i, 1]));
                Assert.Equal(new DateTime(2023, 3, 16), DateTime.Parse(c[2, 1]));
                Assert.Equal("19.5", c[3, 1]);
                Assert.Null(c[5, 1]);
                Assert.Equal(2, values.Count);

                // refusals: no sheet name, unknown sheet, bounds out of range, no worksheet, lines past the last row
                Assert.Null(util.readDataFromOpenXmlSax("x", doc, wb, "", 1, 1, 6, 3, true));
                Assert.Null(util.readDataFromOpenXmlSax("x", doc, wb, "Nope", 1, 1, 6, 3, true));
                // The -1 here is the first column, which is out of range.
                Assert.Null(util.readDataFromOpenXmlSax("x", "Data", items, formats, numbering, ws, 1, -1, 6, 3, true));
                Assert.Null(util.readDataFromOpenXmlSax("x", "Data", items, formats, numbering, null, 1, 1, 6, 3, true));
                Assert.Null(util.readDataFromOpenXmlDom("x", doc, wb, "Nope", 1, 6, 3, true));
                // 16385 columns is one more than the 16384 (XFD) a sheet can have.
                Assert.Null(util.readDataFromOpenXmlDom("x", doc, wb, "Data", 1, 6, 16385, true));
                Assert.Null(util.readDataFromOpenXmlDom("x", wb.SharedStringTablePart, formats, numbering, rows, 7, 9, 3, true));
            }
        }

        [Fact]
        public void WritesNewFileAddsSheetAndRefusesAnExistingOne()
        {
            string path = Path.Combine(dir, "out.xlsx");
            // Under fr-FR the numbers must still be written with a decimal point, so 2.5 and the
            // decimal 1.25m read back as "2.5" and "1.25". Null entries read back as empty strings
            // rather than null, so the writer writes a cell for them.
            InFrench(() => Assert.True(util.writeDataToOpenXml("x", path, "One", new object[,] { { "Name", "Qty", null }, { "a", 3, 2.5 }, { null, "b", 1.25m } })));
            Assert.True(util.writeDataToOpenXml("x", path, "Two", new object[,] { { "H" }, { "v" } }));
            // A later call on an existing file adds a sheet, but not one whose name is already
            // there; null data is refused as well.
            Assert.False(util.writeDataToOpenXml("x", path, "One", new object[,] { { "H" } }));
            Assert.False(util.writeDataToOpenXml("x", path, "Three", null));

            string[,] one = ReadSheet(path, "One", 3, 3);
            Assert.Equal(new[] { "Name", "Qty", "", "a", "3", "2.5", "", "b", "1.25" },
                Enumerable.Range(1, 3).SelectMany(i => Enumerable.Range(1, 3).Select(j => one[i, j])));
            Assert.Equal("v", ReadSheet(path, "Two", 2, 1)[2, 1]);
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, false))
                Assert.Equal(new[] { "One:1", "Two:2" }, doc.WorkbookPart.Workbook.Descendants<Sheet>().Select(s => s.Name + ":" + s.SheetId));
        }

        [Fact]
        public void ReplacesASheetsDataKeepingItsHeader()
        {
            string path = Path.Combine(dir, "rep.xlsx");
            util.writeDataToOpenXml("x", path, "One", new object[,] { { "Name", "Qty", "Note" }, { "a", 1, "x" }, { "b", 2, "y" } });
            object[,] data = new object[5, 4]; // [line, column] from 1; lines 2 to 4, columns A to C
            for (int i = 2; i <= 4; i++) { data[i, 1] = "n" + i; data[i, 2] = i + 0.5; data[i, 3] = "c" + i; }
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, true))
            {
                doc.WorkbookPart.WorksheetParts.First().Worksheet.Descendants<Cell>().Single(c => c.CellReference == "B3").Remove(); // a sparse line
                Assert.False(util.replaceExcelSheet("x", doc, doc.WorkbookPart, "Nope", data, new ArrayList { 2 }));
                InFrench(() => Assert.True(util.replaceExcelSheet("x", doc, doc.WorkbookPart, "One", data, new ArrayList { 2 })));
            }
            string[,] d = ReadSheet(path, "One", 4, 4);
            Assert.Equal(new[] { "Name", "Qty", "Note", null, "n2", "2.5", "c2", null, "n3", "3.5", "c3", null, "n4", "4.5", "c4", null },
                Enumerable.Range(1, 4).SelectMany(i => Enumerable.Range(1, 4).Select(j => d[i, j])));
        }

        [Fact]
        public void SetsAndEmptiesCells()
        {
            string path = Book();
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, true))
            {
                WorkbookPart wb = doc.WorkbookPart;
                WorksheetPart ws = wb.WorksheetParts.First();
                util.setCellValue("new\ntext", CellValues.String, 1u, 2, "B", ws, wb);    // shared string
                util.setCellValue("3.5", CellValues.Number, 0u, 7, "B", ws, wb);          // adds line 7 after line 6
                util.setCellValue("9", CellValues.Number, 0u, 9, "A", ws, wb);            // no line 8 before it: refused
                util.setCellValue("hi", CellValues.String, 5, "C", ws, wb);               // adds line 5 after line 4
                util.setCellValue("42", CellValues.Number, 3, "B", ws, wb);
                util.setCellValue("7", CellValues.Number, 0u, 4, "A", ws, wb);           // A4, then B4, before C4
                util.setCellValue("8", CellValues.Number, 4, "B", ws, wb);
                // another sheet's entry at the same address; an entry without sheet id has the one before it
                wb.CalculationChainPart.CalculationChain.PrependChild(new CalculationCell { CellReference = "C4", SheetId = 2 });
                wb.CalculationChainPart.CalculationChain.AppendChild(new CalculationCell { CellReference = "B9" });
                // The chain now holds C4 on sheet 2, C4 on sheet 1, and B9 with no sheet id, which
                // belongs to sheet 1 through the entry before it. Emptying C4 must drop only the
                // sheet-1 entry, give B9 its id 1 explicitly so that it doesn't fall under sheet
                // 2, and remove C4's formula.
                util.setCellNullValue(4, "C", ws, wb);
                Assert.Equal(new[] { "C4:2", "B9:1" }, wb.CalculationChainPart.CalculationChain.Elements<CalculationCell>().Select(c => c.CellReference + ":" + c.SheetId));
                Assert.Equal(new[] { "A4", "B4", "C4" }, ws.Worksheet.Descendants<Row>().Single(r => r.RowIndex == 4).Elements<Cell>().Select(c => c.CellReference.Value));
            }
            string[,] d = ReadSheet(path, "Data", 9, 3);
            Assert.Equal("new\ntext", d[2, 2]);
            Assert.Equal("42", d[3, 2]);
            Assert.Equal(new[] { "7", "8" }, new[] { d[4, 1], d[4, 2] });
            Assert.Null(d[4, 3]);
            Assert.Equal("hi", d[5, 3]);
            Assert.Equal(new[] { "fig", null, null, "3.5", null }, new[] { d[6, 1], d[6, 2], d[7, 1], d[7, 2], d[9, 1] });
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, false))
                Assert.Null(doc.WorkbookPart.WorksheetParts.First().Worksheet.Descendants<Cell>().Single(c => c.CellReference == "C4").CellFormula);

            // a workbook without formulas has no calculation chain
            string plain = Path.Combine(dir, "plain.xlsx");
            util.writeDataToOpenXml("x", plain, "P", new object[,] { { "H" }, { 5 } });
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(plain, true))
                util.setCellNullValue(2, "A", doc.WorkbookPart.WorksheetParts.First(), doc.WorkbookPart);
            Assert.Null(ReadSheet(plain, "P", 2, 1)[2, 1]);
        }

        [Fact]
        public void ReadsANumbersOnlyWorkbookWithoutSharedStrings()
        {
            string path = Path.Combine(dir, "num.xlsx");
            using (SpreadsheetDocument doc = SpreadsheetDocument.Create(path, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart wb = doc.AddWorkbookPart();
                wb.Workbook = new Workbook();
                wb.AddNewPart<WorkbookStylesPart>().Stylesheet = new Stylesheet(new CellFormats(new CellFormat()));
                WorksheetPart ws = wb.AddNewPart<WorksheetPart>();
                ws.Worksheet = new Worksheet(new SheetData(R(1, N("A1", "1"), N("B1", "2.5")), R(2, N("A2", "3"))));
                wb.Workbook.AppendChild(new Sheets(new Sheet { Id = wb.GetIdOfPart(ws), SheetId = 1, Name = "N" }));
            }
            object[,] data = new object[3, 3];
            data[2, 1] = "text"; // the first string of the workbook
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, true))
            {
                string[,] d = util.readDataFromOpenXmlSax("x", doc, doc.WorkbookPart, "N", 1, 1, 2, 2, true);
                // B2 is absent, so it reads as null; reading numbers needs no shared string table.
                Assert.Equal(new[] { "1", "2.5", "3", null }, new[] { d[1, 1], d[1, 2], d[2, 1], d[2, 2] });
                Assert.True(util.replaceExcelSheet("x", doc, doc.WorkbookPart, "N", data, new ArrayList()));
            }
            // Reading "text" back shows that the replacement created the shared string table the
            // workbook lacked.
            Assert.Equal("text", ReadSheet(path, "N", 2, 2)[2, 1]);
        }

        [Fact]
        public void AddsASheetAfterADeletedOneWithAFreeId()
        {
            string path = Path.Combine(dir, "gap.xlsx");
            foreach (string name in new[] { "One", "Two", "Three" })
                Assert.True(util.writeDataToOpenXml("x", path, name, new object[,] { { name } }));
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, true))
            {
                Sheet two = doc.WorkbookPart.Workbook.Descendants<Sheet>().Single(s => s.Name == "Two");
                // Deleting the part and then the Sheet element leaves sheet ids 1 and 3.
                doc.WorkbookPart.DeletePart(two.Id);
                two.Remove();
            }
            Assert.True(util.writeDataToOpenXml("x", path, "Four", new object[,] { { "H" }, { "v" } }));
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, false))
                Assert.Equal(new[] { "One:1", "Three:3", "Four:4" }, doc.WorkbookPart.Workbook.Descendants<Sheet>().Select(s => s.Name + ":" + s.SheetId));
            Assert.Equal("v", ReadSheet(path, "Four", 2, 1)[2, 1]);
        }

        [Fact]
        public void ClosesTheFileWhenAddingASheetFails()
        {
            string path = Path.Combine(dir, "twice.xlsx");
            Assert.True(util.writeDataToOpenXml("x", path, "A", new object[,] { { "H" } }));
            // A second Sheet named "A" that points at the same part makes a lookup by that name
            // ambiguous.
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, true))
                doc.WorkbookPart.Workbook.Sheets.AppendChild(new Sheet { Id = doc.WorkbookPart.Workbook.Descendants<Sheet>().First().Id, SheetId = 2, Name = "A" });
            Assert.False(util.writeDataToOpenXml("x", path, "A", new object[,] { { "H" } })); // two sheets "A": the lookup throws
            // Opening with FileShare.None fails if writeDataToOpenXml left the document open after
            // its failure.
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        }

        [Fact]
        public void CleansNamesAndConvertsColumns()
        {
            // With a null replacement, a leading digit gets an "_" prefix, the space and the
            // hyphen stay, and each of "(", "€" and ")" becomes "_". With an empty replacement, ö
            // and ß are spelled out and the hyphen is dropped.
            Assert.Equal("_1st-price ___", util.removeSpecialCharacters("1st-price (€)", null));
            Assert.Equal("GroesseMass", util.removeSpecialCharacters("Größe-Maß", ""));
            // Slashes, the dot, the bar and the line break each become the given "_".
            Assert.Equal("path_to_file_csv_x_y", util.removeSpecialCharacters("path/to\\file.csv|x\ny", "_"));
            Assert.Equal("   ", util.removeSpecialCharacters("   ", null));
            Assert.Null(util.removeSpecialCharacters(null, null));
            // "&" is kept, while "<" and ">" each become "_".
            Assert.Equal("R&D _x_", util.removeSpecialCharacters("R&D <x>", null));

            // Each unsupported character becomes a letter followed by a number in parentheses, as
            // the expected strings give them.
            Assert.Equal("Vilnius a(186)", util.convertUnsupportedCharacters("Vilnius δ"));
            Assert.Equal("A(178)e(151)s(153)z(168)", util.convertUnsupportedCharacters("ąĘšž"));

            int[] numbers = { 1, 26, 27, 52, 702, 703, 16384 };
            string[] names = { "A", "Z", "AA", "AZ", "ZZ", "AAA", "XFD" };
            // Column names count in base 26 with no zero digit: 26 is Z, 27 is AA, 702 is ZZ, 703
            // is AAA and 16384 is XFD, the last column.
            Assert.Equal(names, numbers.Select(util.GetExcelColumnName));
            // ColumnIndex reads the letters of a cell reference in either case and ignores the row
            // number.
            Assert.Equal(numbers, names.Select(n => util.ColumnIndex(n.ToLower() + "12")));
            // LineIndex ignores the surrounding spaces; 1048576 is a sheet's last row.
            Assert.Equal(1048576, util.LineIndex(" XFD1048576 "));
        }
    }
}
