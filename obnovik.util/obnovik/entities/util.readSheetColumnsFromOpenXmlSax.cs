/*
 * Copies cell text from an OpenXML worksheet into plain string arrays, in two ways. The streaming
 * reader fills one preallocated 1-based array per requested column name, stored in the caller's
 * Hashtable under that name. The DOM variant takes rows that are already loaded and returns one
 * 1-based grid covering a rectangle of rows and columns. Both take cell positions from ColumnIndex
 * and LineIndex (or the row's RowIndex) and get each cell's text from GetOpenXmlValue, passing it
 * the shared strings, cell formats, numbering formats and the canBeDate flag. Exceptions inside
 * their try blocks are logged to the session's text box and error log instead of being rethrown.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

#endregion

namespace obnovik.entities {
    public static partial class util {
        /// <summary>
        /// Streams the worksheet with OpenXmlReader so only one row element is loaded at a time,
        /// and writes into columnValues rather than returning a result. Each entry is a string[n,
        /// 2] where sheet row r lands at index r - firstLine + 1 in column 1; index 0 and column 0
        /// are never written here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void readSheetColumnsFromOpenXmlSax(string sessionId, string sheetName, SharedStringItem[] stpList,
            CellFormats cellFormats, NumberingFormats numberingFormats, WorksheetPart worksheetPart, int firstLine,
            int maxLines, ArrayList columnNames, Hashtable columnValues, bool canBeDate) {
            // firstLine must lie within Excel's 1,048,576-row limit; on failure nothing is
            // allocated and columnValues stays untouched.
            if (firstLine < 0 || firstLine > 1048576) {
                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E,
                    "Ошибка [firstLine] при чтении OpenXML" + firstLine);
                obnovik.util.Log.Error(sessionId, "Ошибка [firstLine] при чтении OpenXML" + firstLine);
                return;
            }

            //create arrays where we ll "gather" values
            int nameIx = 0;
            while (nameIx < columnNames.Count) {
                // The size maxLines - firstLine + 2 leaves room for a 1-based index up to
                // maxLines: for firstLine 2 and maxLines 10 the array has 10 rows, and sheet row
                // 10 goes to index 9.
                string[,] colData = new string[maxLines - firstLine + 2, 2];
                // Hashtable.Add throws on a duplicate column name, and this runs before the try
                // block, so such an exception reaches the caller.
                columnValues.Add((string) columnNames[nameIx], colData);
                nameIx++;
            }

            Hashtable shColAddress = new Hashtable();
            // The smallest and largest requested column numbers bound which cells are worth
            // examining in each row.
            int firstColNum = ColumnIndex((string) columnNames[0]);
            int lastColNum = 1;
            nameIx = 0;
            while (nameIx < columnNames.Count) {
                if (firstColNum > ColumnIndex((string) columnNames[nameIx])) {
                    firstColNum = ColumnIndex((string) columnNames[nameIx]);
                }

                if (lastColNum < ColumnIndex((string) columnNames[nameIx])) {
                    lastColNum = ColumnIndex((string) columnNames[nameIx]);
                }

                // Maps a column number back to its name so a cell can find its output array; two
                // names giving the same column number make this Add throw outside the try.
                shColAddress.Add(ColumnIndex((string) columnNames[nameIx]),
                    (string) columnNames[nameIx]);
                nameIx++;
            }

            try {
                //Use the OpenXmlReader class to iterate through 
                //the lage number of worksheet.
                if (worksheetPart != null) {
                    using (var reader = OpenXmlReader.Create(worksheetPart)) {
                        //track if the rows after the last needed line are reached
                        bool isDone = false;
                        //track if a row was left before its end
                        bool rowSkipped = false;
                        // Read moves forward until the first Row element; from there
                        // ReadNextSibling steps row by row, and the break after the do-loop ends
                        // reading once that run of rows runs out.
                        while (reader.Read()) {
                            if (isDone)
                                break; // End method gracefully
                            if (reader.ElementType ==
                                typeof(DocumentFormat.OpenXml.Spreadsheet.Row)) {
                                do {
                                    // Rows without attributes are passed over without loading
                                    // their cells.
                                    if (reader.HasAttributes) {
                                        // LoadCurrentElement builds only this row and its cells as
                                        // objects.
                                        Row currRow = (Row) reader.LoadCurrentElement();
                                        using (
                                            var childReader =
                                                currRow.ChildElements.GetEnumerator()) {
                                            while (childReader.MoveNext()) {
                                                Cell currCell =
                                                    (Cell) childReader.Current;

                                                // Both the column and the row number come from the
                                                // cell's own reference, not from the row element.
                                                int curCellCol =
                                                    ColumnIndex(currCell.CellReference);

                                                int curRow =
                                                    LineIndex(currCell.CellReference);

                                                // Worksheet rows follow in ascending order, so the
                                                // first cell in a row past maxLines marks the end of
                                                // the wanted range.
                                                if (curRow > maxLines) {
                                                    isDone = true;
                                                    break;
                                                }

                                                // Rows above firstLine are left at their first cell.
                                                if (curRow < firstLine) {
                                                    rowSkipped = true;
                                                    break;
                                                }

                                                if (curCellCol < firstColNum) {
                                                    continue;
                                                }

                                                // Cells within a row are in column order, so once a
                                                // cell passes the last requested column the rest of
                                                // the row can be skipped.
                                                if (curCellCol > lastColNum) {
                                                    rowSkipped = true;
                                                    break;
                                                }

                                                // Columns between the requested ones are visited but
                                                // ignored; requesting A and C still steps over B.
                                                if (shColAddress.ContainsKey(curCellCol)) {
                                                    string curValue = GetOpenXmlValue(sessionId,
                                                        sheetName,
                                                        curRow, curCellCol, currCell,
                                                        stpList, cellFormats, numberingFormats,
                                                        canBeDate);
                                                    string[,] colData =
                                                        (string[,]) columnValues[(string) shColAddress[curCellCol]];
                                                    // Example: firstLine 3 and cell C5 give index 5 - 3
                                                    // + 1 = 3 in the array stored under C's name.
                                                    colData[curRow - firstLine + 1, 1] = curValue;
                                                }
                                            }
                                        }

                                        // isDone ends the row loop only if no row was left early
                                        // before; otherwise reading continues, and each later row
                                        // stops again at its first cell.
                                        if (!rowSkipped && isDone)
                                            break;
                                    }
                                } while (reader.ReadNextSibling());

                                break;
                            }
                        }
                    }
                } else {
                    obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E,
                        "Ошибка при чтении OpenXML: нет листа");
                    obnovik.util.Log.Error(sessionId, "Ошибка при чтении OpenXML: нет листа");
                }
            } catch (System.Exception ex) {
                // The exception text is logged in full, and columnValues keeps whatever was filled
                // before the failure.
                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, "Ошибка при вытаскивании данных xls " + ex);
                obnovik.util.Log.Error(sessionId, "Ошибка при вытаскивании данных xls " + ex);
            }

            return;
        }

        /// <summary>
        /// Builds a 1-based grid for sheet rows firstLine..maxLines and columns firstCol..maxCols
        /// from a loaded row list. It returns null on out-of-range bounds, a null list, a start
        /// past the last row, firstCol above maxCols, or any exception during the read. Gaps in
        /// RowIndex are filled with empty rows so grid rows stay aligned with sheet rows.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string[,] readDataFromOpenXmlDom(string sessionId, SharedStringTablePart stringTablePart,
            CellFormats cellFormats, NumberingFormats numberingFormats,
            List<Row> rows,
            int firstLine, int firstCol, int maxLines, int maxCols, bool canBeDate) {
            if (firstLine < 0 || firstLine > 1048576) {
                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E,
                    "Ошибка [firstLine] при чтении OpenXML DOM" + firstLine);
                obnovik.util.Log.Error(sessionId, "Ошибка [firstLine] при чтении OpenXML DOM" + firstLine);
                return null;
            }

            // Column bounds are checked against Excel's 16,384-column limit.
            if (firstCol < 0 || firstCol > 16384) {
                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E,
                    "Ошибка [firstCol] при чтении OpenXML DOM" + firstCol);
                obnovik.util.Log.Error(sessionId, "Ошибка [firstCol] при чтении OpenXML DOM" + firstCol);
                return null;
            }

            if (maxCols < 0 || maxCols > 16384) {
                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E,
                    "Ошибка [maxCols] при чтении OpenXML DOM" + maxCols);
                obnovik.util.Log.Error(sessionId, "Ошибка [maxCols] при чтении OpenXML DOM" + maxCols);
                return null;
            }

            List<string[]> retValues = null;
            try {
                if (rows != null) {
                    // The last list element gives the highest row index; an empty list makes this
                    // indexing throw, and the catch turns that into null.
                    Row lastRow = rows[rows.Count - 1];
                    if (lastRow != null) {
                        if (firstLine > lastRow.RowIndex) {
                            return null;
                        }

                        if (firstCol > maxCols) {
                            return null;
                        }

                        retValues = new List<string[]>();

                        // curRowIndex is the next sheet row expected; any gap between it and a
                        // row's RowIndex is padded with empty arrays.
                        UInt32 curRowIndex = (UInt32) firstLine;
                        foreach (Row row in rows) {
                            if (row != null) {
                                if (row.RowIndex < firstLine) {
                                    continue;
                                }

                                // Rows past maxLines or past the last element's index end the
                                // walk.
                                if (row.RowIndex > lastRow.RowIndex || row.RowIndex > maxLines) {
                                    break;
                                }

                                //добавить конец пустых строк
                                for (int curLine = 0; curLine < row.RowIndex - curRowIndex; curLine++) {
                                    // Example: firstLine 3 and a first listed row with RowIndex 5
                                    // give two empty arrays, standing for rows 3 and 4.
                                    string[] emptyValues = new string[maxCols - firstCol + 1];
                                    retValues.Add(emptyValues);
                                }

                                //строка со значениями
                                string[] values = new string[maxCols - firstCol + 1];
                                foreach (Cell cell in row.ChildElements) {
                                    int curCellCol =
                                        ColumnIndex(cell.CellReference);
                                    // Cells come in column order, so the first cell past maxCols
                                    // ends this row.
                                    if (curCellCol > maxCols) {
                                        break;
                                    }

                                    //--------> обработать колонки раньше шапки
                                    if (curCellCol < firstCol) {
                                        continue;
                                    }

                                    int curRow = Convert.ToInt32(row.RowIndex.Value);
                                    string curValue = GetOpenXmlValue(sessionId, "",
                                        curRow, curCellCol, cell,
                                        stringTablePart, cellFormats, numberingFormats, canBeDate);
                                    // values[0] holds column firstCol; columns with no cell
                                    // element stay null.
                                    values[curCellCol - firstCol] = curValue;
                                }

                                retValues.Add(values);
                                // Advances past this row so the next gap count starts from the
                                // following sheet row.
                                curRowIndex = row.RowIndex + 1;
                            } else {
                                // A null list entry still takes a grid row but does not advance
                                // curRowIndex.
                                string[] values = new string[maxCols - firstCol + 1];
                                retValues.Add(values);
                            }
                        }
                    }
                }
            } catch (Exception ex)
            {
                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, "Ошибка при чтении OpenXML DOM" + ex);
                obnovik.util.Log.Error(sessionId, "Ошибка при чтении OpenXML DOM" + ex);
                return null;
            }

            if (retValues != null) {
                int outRow = 1;
                // The extra row and column keep the grid 1-based, leaving index 0 null. Example:
                // firstLine 2, maxLines 10, firstCol 1 and maxCols 3 give a 10 x 4 grid, and the
                // value from C2 ends up at data[1,3].
                string[,] data = new string[maxLines - firstLine + 2, maxCols - firstCol + 2];
                foreach (string[] sourceRow in retValues) {
                    int outCol;
                    for (outCol = 1; outCol <= maxCols - firstCol + 1; outCol++) {
                        data[outRow, outCol] = sourceRow[outCol - 1];
                    }

                    outRow++;
                }
                return data;
            } else {
                // Reached when the row list was null, so nothing was collected.
                return null;
            }
        }
    }
}
