/*
 * Builds the workbook stylesheet and writes one value into a worksheet cell, first creating the
 * target row and any missing cells to its left. setCellValue finds or inserts the row directly
 * after its predecessor, fills gaps so cells stay in column order, then stores either an inline
 * value or a shared-string index chosen by the style index. Failures are logged to both the text
 * box and the error log instead of being thrown.
 */
namespace obnovik.entities {
    using System;
    using System.Linq;
    using DocumentFormat.OpenXml;
    using DocumentFormat.OpenXml.Packaging;
    using DocumentFormat.OpenXml.Spreadsheet;
    using obnovik.util;

    public static partial class util {
        /// <summary>
        /// Every collection is positional: a CellFormat's FontId, FillId and BorderId are indexes
        /// into the lists built here, so reordering any list changes every style that refers to it.
        /// </summary>
        private static Stylesheet GenerateStylesheet() {
            Fonts fonts = new Fonts(
                new Font(
                    new FontSize() { Val = 10d }),
                new Font(
                    new FontSize() { Val = 10d },
                    new Bold(),
                    new Color() { Rgb = "" }));

            // The first two fills, None and Gray125, are the reserved entries the spreadsheet
            // format expects; the solid fill is therefore index 2.
            Fills fills = new Fills(
                new Fill(
                    new PatternFill() { PatternType = PatternValues.None }),
                new Fill(
                    new PatternFill() { PatternType = PatternValues.Gray125 }),
                new Fill(
                    new PatternFill(
                        new ForegroundColor() { Rgb = new HexBinaryValue() { Value = "" } }) { PatternType = PatternValues.Solid }));

            Borders borders = new Borders(
                new Border(),
                new Border(
                    new LeftBorder(new Color() { Auto = true }) { Style = BorderStyleValues.Thin },
                    new RightBorder(new Color() { Auto = true }) { Style = BorderStyleValues.Thin },
                    new TopBorder(new Color() { Auto = true }) { Style = BorderStyleValues.Thin },
                    new BottomBorder(new Color() { Auto = true }) { Style = BorderStyleValues.Thin },
                    new DiagonalBorder()));

            // The position of each CellFormat is the StyleIndex callers pass: 0 and 1 are plain, 2
            // and 3 apply built-in number format ids 4 and 1, and 4 combines font 1 (bold) with
            // fill 2 (solid).
            CellFormats cellFormats = new CellFormats(
                new CellFormat(),
                new CellFormat() { FontId = 0u, FillId = 0u, BorderId = 0u, ApplyBorder = false },
                new CellFormat() { NumberFormatId = 4u, FontId = 0u, FillId = 0u, BorderId = 0u, ApplyNumberFormat = true },
                new CellFormat() { NumberFormatId = 1u, FontId = 0u, FillId = 0u, BorderId = 0u, ApplyNumberFormat = true },
                new CellFormat() { FontId = 1u, FillId = 2u, BorderId = 0u, ApplyFill = true });

            return new Stylesheet(fonts, fills, borders, cellFormats);
        }

        public static void setCellValue(string value, CellValues dataType, uint styleIndex, int line, string columnName, WorksheetPart worksheetPart, WorkbookPart workbookPart) {
            try {
                // Row 1 is never created here and must already exist; only later rows may be
                // missing.
                bool rowMissing = line > 1 && worksheetPart.Worksheet.GetFirstChild<SheetData>().Elements<Row>().Where(rw => rw.RowIndex == line).Count() == 0;

                if (rowMissing) {
                    SheetData sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>();

                    // A missing row is only added when the row just above it exists, so with rows
                    // 1 to 4 present, writing to row 5 works but writing to row 7 logs and returns
                    // without writing anything.
                    if (sheetData.Elements<Row>().Where(rw => rw.RowIndex == line - 1).Count() == 0) {
                        Log.TextBox(null, Log.E, "set cell value error, unknown line: " + (line - 1).ToString());
                        Log.Error(null, "set cell value error, unknown line: " + (line - 1).ToString());
                        return;
                    }

                    Row previousRow = worksheetPart.Worksheet.GetFirstChild<SheetData>().Elements<Row>().Where(rw => rw.RowIndex == line - 1).First();
                    Row newRow = new Row() {
                        RowIndex = (uint)line
                    };
                    // Inserting right after row line - 1 keeps the rows in RowIndex order within
                    // SheetData.
                    sheetData.InsertAfter(newRow, previousRow);
                    worksheetPart.Worksheet.Save();
                }

                Row row = worksheetPart.Worksheet.GetFirstChild<SheetData>().Elements<Row>().Where(rw => rw.RowIndex == line).First();

                if (row == null) {
                    Log.TextBox(null, Log.E, "set cell value error, unknown row: " + line.ToString());
                    Log.Error(null, "set cell value error, unknown row: " + line.ToString());
                }

                if (row.Elements<Cell>().Where(cell => cell.CellReference == columnName + line.ToString()).Count() == 0) {
                    // Walks every column from GetExcelColumnName(1) up to the target column. Each
                    // absent cell goes before the first existing cell with a higher column index,
                    // or at the end when there is none. Example: target C3 in a row holding only
                    // A3 appends B3 and then C3, leaving no gaps.
                    for (int columnIndex = 0; columnIndex < ColumnIndex(columnName); columnIndex++) {
                        if (row.Elements<Cell>().Where(cell => cell.CellReference == GetExcelColumnName(columnIndex + 1) + line.ToString()).Count() == 0) {
                            row.InsertBefore(new Cell() {
                                CellReference = GetExcelColumnName(columnIndex + 1) + line.ToString()
                            }, row.Elements<Cell>().FirstOrDefault(cell => ColumnIndex(cell.CellReference) > columnIndex + 1));
                        }
                    }

                    worksheetPart.Worksheet.Save();
                }

                Cell targetCell = row.Elements<Cell>().Where(cell => cell.CellReference == columnName + line.ToString()).First();

                if (targetCell == null) {
                    Log.TextBox(null, Log.E, "set cell value error, unknown cell: " + columnName + line.ToString());
                    Log.Error(null, "set cell value error, unknown cell: " + columnName + line.ToString());
                }

                // Any style other than 1 stores the text directly with the caller's data type,
                // converting line feeds to CR LF. Style 1 instead adds the text to the shared
                // string table and stores only its index.
                if (styleIndex != 1u) {
                    targetCell.CellValue = new CellValue(value.Replace("\n", "\r\n"));
                    targetCell.DataType = new EnumValue<CellValues>(dataType);
                    targetCell.StyleIndex = styleIndex;
                }
                else {
                    int sharedStringIndex = InsertSharedStringItem(workbookPart, value);
                    targetCell.CellValue = new CellValue(sharedStringIndex.ToString());
                    targetCell.DataType = new EnumValue<CellValues>(CellValues.SharedString);
                    targetCell.StyleIndex = styleIndex;
                }
            } catch (Exception ex) {
                Log.TextBox(null, Log.E, "set cell value error, exception: " + ex.ToString());
                Log.Error(null, "set cell value error, exception: " + ex.ToString());
            }
        }
    }
}
