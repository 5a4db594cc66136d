/*
 * Reads a rectangular block of one worksheet into a string grid by streaming its rows with
 * OpenXmlReader, so only one row at a time is built as an element tree. Both overloads run the
 * same row walk. The first finds the sheet, shared strings and styles from a WorkbookPart by name.
 * The second takes those already resolved. Cells are placed by their cell reference and turned
 * into text by GetOpenXmlValue. Each value is stored one place further along in both dimensions,
 * so index 0 of the grid is never written here. Rejected arguments and caught exceptions are
 * logged through Log.TextBox and Log.Error and give null.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace obnovik.entities {
    public static partial class util {
        /// <summary>
        /// Finds the sheet named sheetName and gathers its shared string items, cell formats and
        /// numbering formats, then runs the row walk. maxLines is not range-checked: a value below
        /// firstLine - 1 gives a negative array size, whose OverflowException lands in the catch
        /// and returns null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string[,] readDataFromOpenXmlSax(string sessionId, SpreadsheetDocument spreadsheetDocument, WorkbookPart workbookPart, string sheetName, int firstLine, int firstCol, int maxLines, int maxCols, bool canBeDate) {
            string[,] ret = null;
            // Checked first because the sheet lookup below compares each sheet's Name against this
            // value.
            if (sheetName == null || string.Equals(sheetName, "")) {
                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, "makeRstFromExcel - sheetNameが指定されていません。");
                obnovik.util.Log.Error(sessionId, "makeRstFromExcel - sheetNameが指定されていません。");
                return ret;
            };
            // The upper bounds are the worksheet limits of 1048576 rows and 16384 columns, and
            // zero is accepted by all three checks.
            if (firstLine < 0 || firstLine > 1048576) {
                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, "makeRstFromExcel - 行インデックスは０以上、Worksheet中の行の最大値以下で指定してください。  firstLine = " + firstLine);
                obnovik.util.Log.Error(sessionId, "makeRstFromExcel - 行インデックスは０以上、Worksheet中の行の最大値以下で指定してください。  firstLine = " + firstLine);
                return ret;
            };
            if (firstCol < 0 || firstCol > 16384) {
                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, "makeRstFromExcel - コラムインデックスは０以上、Worksheet中のコラムの最大数以下で指定してください。  firstCol = " + firstCol);
                obnovik.util.Log.Error(sessionId, "makeRstFromExcel - コラムインデックスは０以上、Worksheet中のコラムの最大数以下で指定してください。  firstCol = " + firstCol);
                return ret;
            };
            if (maxCols < 0 || maxCols > 16384) {
                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, "makeRstFromExcel - コラムの最大値は０以上、Worksheet中のコラムの最大数以下で指定してください。  maxCol = " + maxCols);
                obnovik.util.Log.Error(sessionId, "makeRstFromExcel - コラムの最大値は０以上、Worksheet中のコラムの最大数以下で指定してください。  maxCol = " + maxCols);
                return ret;
            };
            try {
                // SingleOrDefault gives null when no sheet has this name and throws when two do;
                // the catch turns the throw into a null result.
                Sheet worksheet = workbookPart.Workbook.Descendants<Sheet>().Where(s => (s.Name == sheetName)).SingleOrDefault();
                if (worksheet == null) {
                    obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, "Worksheetが存在しません。sheetName = " + sheetName);
                    obnovik.util.Log.Error(sessionId, "Worksheetが存在しません。sheetName = " + sheetName);
                    return null;
                };
                WorksheetPart part = (WorksheetPart)(workbookPart.GetPartById(worksheet.Id));
                SharedStringTablePart sharedStringTablePart = workbookPart.SharedStringTablePart;
                // The styles part is read without a null check, so a workbook without one also
                // ends in the catch.
                CellFormats cellFormats = workbookPart.WorkbookStylesPart.Stylesheet.CellFormats;
                NumberingFormats numberingFormats = workbookPart.WorkbookStylesPart.Stylesheet.NumberingFormats;
                // stpList stays null when the workbook has no shared string table and is passed to
                // GetOpenXmlValue as is.
                SharedStringItem[] stpList = sharedStringTablePart?.SharedStringTable.Elements<SharedStringItem>().ToArray();
                if (part != null) {
                    // Sized so that ret[lineIndex - firstLine + 1, columnIndex - firstCol + 1]
                    // fits. With firstLine 2, maxLines 10, firstCol 1 and maxCols 5 the grid is 10
                    // by 6. Row 2 lands at index 1, row 10 at index 9 and column 5 at index 5.
                    ret = new string[(maxLines - firstLine) + 2, (maxCols + 1) - firstCol + 1];
                    using OpenXmlReader reader = OpenXmlReader.Create(part);
                    bool overLine = false;
                    bool skipRow = false;
                    // Forward-only pass: elements are skipped until the reader reaches the first
                    // Row, and the inner loop then walks that Row and its siblings.
                    while (reader.Read()) {
                        if (overLine) {
                            break;
                        };
                        if (reader.ElementType != typeof(Row)) {
                            continue;
                        };
                        do {
                            // Inside a do-while, continue jumps to ReadNextSibling, so end tags
                            // are stepped over without loading anything.
                            if (!reader.IsStartElement) {
                                continue;
                            };
                            // LoadCurrentElement builds only this row as an element, not the whole
                            // sheet.
                            Row row = (Row)reader.LoadCurrentElement();
                            foreach (OpenXmlElement element in row.ChildElements) {
                                Cell cell = (Cell)element;
                                // Both indexes come from the A1-style CellReference, so cells are
                                // placed by reference and not by position in the row. Slots for
                                // cells the file omits stay null.
                                int columnIndex = ColumnIndex(cell.CellReference);
                                int lineIndex = LineIndex(cell.CellReference);
                                // A cell past maxLines marks the end of the wanted block, and the
                                // rest of this row is abandoned.
                                if (lineIndex > maxLines) {
                                    overLine = true;
                                    break;
                                };
                                // A row above firstLine is dropped at its first cell, since in a
                                // well-formed sheet every cell of a row has the same line number.
                                if (lineIndex < firstLine) {
                                    skipRow = true;
                                    break;
                                };
                                // Cells left of the block are skipped one by one, because later
                                // cells of the same row may still fall inside it.
                                if (columnIndex < firstCol) {
                                    continue;
                                };
                                // A column beyond maxCols ends this row, and its remaining cells
                                // are not read.
                                if (columnIndex > maxCols) {
                                    skipRow = true;
                                    break;
                                };
                                // GetOpenXmlValue receives the sheet name, the cell coordinates,
                                // the shared strings and both format tables, and canBeDate is
                                // passed through unchanged.
                                ret[lineIndex - firstLine + 1, columnIndex - firstCol + 1] = GetOpenXmlValue(sessionId, sheetName, lineIndex, columnIndex, cell, stpList, cellFormats, numberingFormats, canBeDate);
                            };
                            // The row walk ends early only when overLine is set and skipRow is
                            // still false. skipRow is never cleared between rows.
                            if (!skipRow && overLine) {
                                break;
                            };
                        } while (reader.ReadNextSibling());
                        // Only the first run of Row siblings is read. The outer loop is left here,
                        // and the using statement disposes the reader.
                        break;
                    };
                };
            } catch (Exception error) {
                // Any failure is logged with its full text and drops the partial grid, including a
                // child element that cannot be cast to Cell.
                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, "Unhandle Exception : " + error.ToString());
                obnovik.util.Log.Error(sessionId, "Unhandle Exception : " + error.ToString());
                ret = null;
            };
            // Still null when part was null; that case writes no log entry.
            return ret;
        }
        /// <summary>
        /// Runs the same walk for callers that already hold the WorksheetPart, shared string items
        /// and formats. sheetName is not checked here and only reaches GetOpenXmlValue.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string[,] readDataFromOpenXmlSax(string sessionId, string sheetName, SharedStringItem[] stpList, CellFormats cellFormats, NumberingFormats numberingFormats, WorksheetPart worksheetPart, int firstLine, int firstCol, int maxLines, int maxCols, bool canBeDate) {
            string[,] ret = null;
            if (firstLine < 0 || firstLine > 1048576) {
                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, "makeRstFromExcel - 行インデックスは０以上、Worksheet中の行の最大値以下で指定してください。  firstLine = " + firstLine);
                obnovik.util.Log.Error(sessionId, "makeRstFromExcel - 行インデックスは０以上、Worksheet中の行の最大値以下で指定してください。  firstLine = " + firstLine);
                return ret;
            };
            if (firstCol < 0 || firstCol > 16384) {
                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, "makeRstFromExcel - コラムインデックスは０以上、Worksheet中のコラムの最大数以下で指定してください。  firstCol = " + firstCol);
                obnovik.util.Log.Error(sessionId, "makeRstFromExcel - コラムインデックスは０以上、Worksheet中のコラムの最大数以下で指定してください。  firstCol = " + firstCol);
                return ret;
            };
            if (maxCols < 0 || maxCols > 16384) {
                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, "makeRstFromExcel - コラムの最大値は０以上、Worksheet中のコラムの最大数以下で指定してください。  maxCol = " + maxCols);
                obnovik.util.Log.Error(sessionId, "makeRstFromExcel - コラムの最大値は０以上、Worksheet中のコラムの最大数以下で指定してください。  maxCol = " + maxCols);
                return ret;
            };
            try {
                if (worksheetPart != null) {
                    // Same sizing and the same +1 offset as in the first overload.
                    ret = new string[(maxLines - firstLine) + 2, (maxCols + 1) - firstCol + 1];
                    using OpenXmlReader reader = OpenXmlReader.Create(worksheetPart);
                    bool overLine = false;
                    bool skipRow = false;
                    while (reader.Read()) {
                        if (overLine) {
                            break;
                        };
                        if (reader.ElementType != typeof(Row)) {
                            continue;
                        };
                        do {
                            if (!reader.IsStartElement) {
                                continue;
                            };
                            Row row = (Row)reader.LoadCurrentElement();
                            foreach (OpenXmlElement element in row.ChildElements) {
                                Cell cell = (Cell)element;
                                int columnIndex = ColumnIndex(cell.CellReference);
                                int lineIndex = LineIndex(cell.CellReference);
                                if (lineIndex > maxLines) {
                                    overLine = true;
                                    break;
                                };
                                if (lineIndex < firstLine) {
                                    skipRow = true;
                                    break;
                                };
                                if (columnIndex < firstCol) {
                                    continue;
                                };
                                if (columnIndex > maxCols) {
                                    skipRow = true;
                                    break;
                                };
                                ret[lineIndex - firstLine + 1, columnIndex - firstCol + 1] = GetOpenXmlValue(sessionId, sheetName, lineIndex, columnIndex, cell, stpList, cellFormats, numberingFormats, canBeDate);
                            };
                            if (!skipRow && overLine) {
                                break;
                            };
                        } while (reader.ReadNextSibling());
                        break;
                    };
                    // Returned from inside the try, so the log lines below run only when
                    // worksheetPart is null.
                    return ret;
                };
                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, "givenSheet no WorksheetPart");
                obnovik.util.Log.Error(sessionId, "givenSheet no WorksheetPart");
                return null;
            } catch (Exception error) {
                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, "Unhandle Exception : " + error.ToString());
                obnovik.util.Log.Error(sessionId, "Unhandle Exception : " + error.ToString());
                return null;
            };
        }
    }
}
