/*
 * Replaces the data below the first row of a named worksheet with values from a two-dimensional
 * array, and keeps the row and cell elements that are already in the sheet. First it reads the
 * sheet through readDataFromOpenXmlSax to count the existing data rows, then it blanks those rows
 * and strips their formulas. Next it walks the sheet's rows and writes each array value into the
 * matching cell, creating missing cells, and appends new rows where the array is longer than the
 * sheet. Columns listed in nonStringColumnList are written as numbers; every other value goes
 * through the shared string table via InsertSharedStringItem. The caller gets true only when every
 * step and both saves complete without an exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using System.Data;
using System.Web;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Web.Configuration;
using System.Linq;
using System.Reflection;

namespace obnovik.entities
{
    public static partial class util
    {
        /// <summary>
        /// NoInlining keeps MethodInfo.GetCurrentMethod in the catch block reporting this method
        /// rather than a caller it might be inlined into.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool replaceExcelSheet(string sessionId, SpreadsheetDocument spreadsheetDocument, WorkbookPart workbookPart, string sheetName, object[,] data, System.Collections.ArrayList nonStringColumnList)
        {
            bool ret = false;

            try
            {
                // 引数sheetName のシート名に対して、引数data でシートを置き換える。
                Int32 row;
                Int32 col;
                Int32 newCol = 0;
                // Array indices are used directly as sheet row and column numbers, so with rowSize
                // 5 the sheet rows 2 to 4 receive data[2..4] and data row 0 is never read.
                Int32 colSize = data.GetUpperBound(1) + 1;
                Int32 rowSize = data.GetUpperBound(0) + 1;
                Int32 existRowCount = 0;
                object[,] existingValues;

                existingValues = readDataFromOpenXmlSax(sessionId, spreadsheetDocument, workbookPart, sheetName, 1, 1, 1048576, 1, false);
                if (existingValues == null)
                {
                    obnovik.util.Log.Error(sessionId, "Sheet data can't read, Write failed.");
                    obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, "Sheet data can't read, Write failed.");
                    ret = false;
                    return ret;
                }

                // Counts consecutive non-null values in column 1 starting at index 2; with values
                // at 2, 3 and 4 and a null at 5, existRowCount becomes 3.
                for (row = 2; existingValues[row, 1] != null; row++)
                {
                    existRowCount++;
                }

                WorksheetPart worksheetPart = null;
                // SingleOrDefault throws when two sheets share the name, and the catch below turns
                // that into a false result.
                Sheet sheet = workbookPart.Workbook.Descendants<Sheet>().Where(s => s.Name == sheetName).SingleOrDefault();
                if (sheet == null)
                {
                    obnovik.util.Log.Error(sessionId, "Sheet [" + sheetName + "] Can't find, Write failed.");
                    obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, "Sheet [" + sheetName + "] Can't find, Write failed.");
                    ret = false;
                    return ret;
                }
                else
                {
                    worksheetPart = (WorksheetPart)workbookPart.GetPartById(sheet.Id);
                }

                // The chain is deleted because formulas are removed below, and a chain still
                // listing those cells would no longer match the sheet.
                CalculationChainPart calculationChainPart = workbookPart.CalculationChainPart;
                if (calculationChainPart != null)
                {
                    workbookPart.DeletePart(calculationChainPart);
                }

                #region 先にすべての既存セルのデータを消す。
                // Rows 2 to existRowCount+1 are blanked first, so old rows beyond the new data end
                // up with empty String-typed values instead of their previous contents.
                for (row = 2; row <= existRowCount + 1; row++)
                {
                    Row clearRow = worksheetPart.Worksheet.GetFirstChild<SheetData>().Elements<Row>().Where(r => r.RowIndex.Value == (uint)row).First();
                    if (clearRow != null)
                    {
                        foreach (OpenXmlElement element in clearRow)
                        {
                            Cell cell = (Cell)element;
                            cell.CellValue = new CellValue("");
                            cell.DataType = new EnumValue<CellValues>(CellValues.String);
                            if (cell.CellFormula != null)
                            {
                                cell.CellFormula.Remove();
                            }
                        }
                    }
                }
                #endregion

                #region シートにPOLを書き込む
                IEnumerable<Row> rows = worksheetPart.Worksheet.GetFirstChild<SheetData>().Elements<Row>();
                UInt32Value lastIndex = 0U;
                Row workRow = null;
                foreach (Row r in rows)
                {
                    workRow = r;
                    lastIndex = r.RowIndex;
                    UInt32Value index = r.RowIndex;
                    // The array has no row with index rowSize, so the walk stops here; lastIndex
                    // then equals rowSize, which prevents rows from being appended later.
                    if ((uint)index == rowSize)
                    {
                        break;
                    }
                    // Row 1 is the header and is neither cleared nor written.
                    if ((uint)index == 1)
                    {
                        continue;
                    }

                    Int32 dataRow = (Int32)(uint)index;
                    Int32 lastCol = 0;
                    IEnumerable<Cell> cells = r.Elements<Cell>();
                    if (cells != null)
                    {
                        // columns omitted before an existing cell get their cell first, to be written below
                        foreach (Cell cell in cells.ToList())
                        {
                            col = ColumnIndex(cell.CellReference.Value);
                            for (newCol = lastCol + 1; newCol < col && newCol < colSize; newCol++)
                            {
                                r.InsertBefore(new Cell() { CellReference = GetExcelColumnName(newCol) + index.ToString() }, cell);
                            }
                            lastCol = col;
                        }
                        // This loop enumerates the row again, so it also sees the cells inserted
                        // above and fills them. Cells at column colSize or beyond keep whatever
                        // the clearing step left.
                        foreach (Cell cell in cells)
                        {
                            col = ColumnIndex(cell.CellReference.Value);
                            lastCol = col;
                            if (col >= colSize)
                            {
                                continue;
                            }

                            if (cell.CellFormula != null)
                            {
                                cell.CellFormula.Remove();
                            }

                            // A value is stored as a number only when it is non-null and its
                            // column is listed. Invariant culture keeps '.' as the decimal
                            // separator whatever the thread culture is. A null value becomes an
                            // empty shared string.
                            if (data[dataRow, col] != null && nonStringColumnList.Contains(col))
                            {
                                cell.CellValue = new CellValue(Convert.ToString(data[dataRow, col], System.Globalization.CultureInfo.InvariantCulture).Replace("\r\n", "\n"));
                                cell.DataType = new EnumValue<CellValues>(CellValues.Number);
                            }
                            else
                            {
                                int sharedIndex = InsertSharedStringItem(workbookPart, data[dataRow, col] == null ? "" : data[dataRow, col].ToString());
                                cell.CellValue = new CellValue(sharedIndex.ToString());
                                cell.DataType = new EnumValue<CellValues>(CellValues.SharedString);
                            }
                        }
                    }

                    // Appends the columns missing after the last existing cell. With lastCol 3 and
                    // colSize 6, newCol runs over 5 and 6 and writes columns 4 and 5.
                    if (lastCol < colSize)
                    {
                        for (newCol = lastCol + 2; newCol < colSize + 1; newCol++)
                        {
                            Cell newCell = new Cell();
                            newCell.CellReference = GetExcelColumnName(newCol - 1) + index.ToString();

                            if (data[dataRow, newCol - 1] != null && nonStringColumnList.Contains(newCol - 1))
                            {
                                newCell.CellValue = new CellValue(Convert.ToString(data[dataRow, newCol - 1], System.Globalization.CultureInfo.InvariantCulture).Replace("\r\n", "\n"));
                                newCell.DataType = new EnumValue<CellValues>(CellValues.Number);
                            }
                            else
                            {
                                int sharedIndex = InsertSharedStringItem(workbookPart, data[dataRow, newCol - 1] == null ? "" : data[dataRow, newCol - 1].ToString());
                                newCell.CellValue = new CellValue(sharedIndex.ToString());
                                newCell.DataType = new EnumValue<CellValues>(CellValues.SharedString);
                            }
                            r.Append(newCell);
                        }
                    }
                }
                #endregion

                // lastIndex is the last row visited. When the array reaches further, rows
                // lastIndex+1 to rowSize-1 are created; with lastIndex 3 and rowSize 6 that gives
                // rows 4 and 5.
                UInt32 uRow = (uint)lastIndex;
                if (uRow < rowSize - 1)
                {
                    #region 行追加
                    SheetData sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>();
                    for (uint newRowIndex = uRow + 1; newRowIndex < rowSize; newRowIndex++)
                    {
                        Row newRow = new Row() { RowIndex = newRowIndex };
                        // Each new row goes after the previous one, which keeps the rows in
                        // SheetData ordered by RowIndex.
                        sheetData.InsertAfter(newRow, workRow);
                        workRow = newRow;

                        Int32 dataRow = (Int32)newRowIndex;
                        // Columns 1 to colSize-1 are written, matching the column range filled in
                        // existing rows.
                        for (col = 0; col < colSize - 1; col++)
                        {
                            Cell newCell = new Cell();
                            newCell.CellReference = GetExcelColumnName(col + 1) + newRowIndex.ToString();

                            if (data[dataRow, col + 1] != null && nonStringColumnList.Contains(col + 1))
                            {
                                newCell.CellValue = new CellValue(Convert.ToString(data[dataRow, col + 1], System.Globalization.CultureInfo.InvariantCulture).Replace("\r\n", "\n"));
                                newCell.DataType = new EnumValue<CellValues>(CellValues.Number);
                            }
                            else
                            {
                                int sharedIndex = InsertSharedStringItem(workbookPart, data[dataRow, col + 1] == null ? "" : data[dataRow, col + 1].ToString());
                                newCell.CellValue = new CellValue(sharedIndex.ToString());
                                newCell.DataType = new EnumValue<CellValues>(CellValues.SharedString);
                            }
                            newRow.Append(newCell);
                        }
                    }
                    #endregion
                }

                // The modified worksheet and workbook trees are written back to their parts in the
                // package.
                worksheetPart.Worksheet.Save();
                workbookPart.Workbook.Save();

                ret = true;
            }
            catch (System.Exception ex)
            {
                // Any exception, including a failed lookup or an array index out of range, is
                // logged with the method name, and the method reports false.
                obnovik.util.Log.Error(sessionId, System.Reflection.MethodInfo.GetCurrentMethod() + "." + ex.ToString());
                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, System.Reflection.MethodInfo.GetCurrentMethod() + "." + ex.ToString());
                ret = false;
            }

            return ret;
        }
    }
}
