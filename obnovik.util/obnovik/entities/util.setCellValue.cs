/*
 * Writes a value into one cell of a worksheet's in-memory Open XML tree, or clears it. The cell is
 * addressed by a row number and a column name. Both methods first make sure the row exists by
 * adding it right after the row above it. They then fill in the target cell and the cells before
 * it in that row, saving the worksheet part after each such change. setCellValue stores text
 * through the shared string table and other types inline. setCellNullValue removes the cell's
 * formula, its value and its calculation chain entry. Errors are logged and swallowed, so callers
 * never see an exception.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using obnovik.util;
using static obnovik.util.Log;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Security.Cryptography;
using System.Web;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using System.Security.Policy;
using System.DirectoryServices;
using System.Dynamic;
using System.Net.NetworkInformation;
using Obnovik.Share.Password;
using OtpNet;
using System.DirectoryServices.Protocols;
using static System.Net.Mime.MediaTypeNames;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.TrackBar;
using System.Runtime.ConstrainedExecution;
using DocumentFormat.OpenXml.Office.CustomUI;
using System.Drawing.Printing;
using System.Collections.Generic;

namespace obnovik.entities
{
    public static partial class util
    {
        /// <summary>
        /// Writes value into the cell columnName plus line, for example "C" and 5 give C5. The
        /// final value assignment changes only the in-memory tree, with no Save after it here, so
        /// the worksheet part must be saved later for the value to persist.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void setCellValue(string value, CellValues dataType, int line, string columnName, WorksheetPart worksheetPart, WorkbookPart workbookPart)
        {
            try
            {

                //変更する行の有無を確認
                bool isNotHasRow = line > 1 && worksheetPart.Worksheet.GetFirstChild<SheetData>().Elements<Row>().Where(r => { return r.RowIndex == line; }).Count() == 0;

                // A missing row is created only when line is above 1 and row line-1 exists. Row 1
                // is never created, so if a sheet has no row 1 the First call below throws and the
                // catch logs it.
                if (isNotHasRow)
                {

                    SheetData sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>();
                    bool isNotHasRefRow = sheetData.Elements<Row>().Where(r => { return r.RowIndex == line - 1; }).Count() == 0;
                    if (isNotHasRefRow)
                    {
                        // If the row above is also absent, nothing is written and the method
                        // returns after logging.
                        Log.TextBox(Log.E, "セルの行目:" + (line - 1).ToString());
                        Log.Error("セルの行目:" + (line - 1).ToString());
                        return;
                    }
                    Row refRow = sheetData.Elements<Row>().Where(r => { return r.RowIndex == line - 1; }).First();
                    Row newRow = new Row { RowIndex = (UInt32)line };
                    // Inserting right after row line-1 keeps the rows in RowIndex order, as the
                    // file format requires.
                    sheetData.InsertAfter(newRow, refRow);
                    worksheetPart.Worksheet.Save();
                }

                //変更する行を取得
                var row = worksheetPart.Worksheet.Descendants<Row>().Where(r => { return r.RowIndex == line; }).First();

                if (row == null)
                {
                    Log.TextBox(Log.E, "セルの行目:" + line.ToString());
                    Log.Error("セルの行目:" + line.ToString());
                }

                //変更する列を取得
                var isNotHasCell = row.Elements<Cell>().Where(c => { return c.CellReference == columnName + line.ToString(); }).Count() == 0;

                if (isNotHasCell)
                {
                    for (int i = 0; i < ColumnIndex(columnName); i++)
                    {
                        bool isNotHasPrevCell = row.Elements<Cell>().Where(c => { return c.CellReference == GetExcelColumnName(i + 1) + line.ToString(); }).Count() == 0;

                        if (isNotHasPrevCell)
                        {
                            Cell newCell = new Cell();
                            newCell.CellReference = GetExcelColumnName(i + 1) + line.ToString();
                            // The new cell goes before the first existing cell with a higher
                            // column number, so cells stay in column order. When there is no such
                            // cell, FirstOrDefault gives null and the cell is appended at the end.
                            row.InsertBefore(newCell, row.Elements<Cell>().FirstOrDefault(c => ColumnIndex(c.CellReference) > i + 1));
                        }
                    }
                    worksheetPart.Worksheet.Save();
                }
                Cell cell = row.Elements<Cell>().Where(c => { return c.CellReference == columnName + line.ToString(); }).First();



                if (cell == null)
                {
                    Log.TextBox(Log.E, "セルが取得できません" + columnName + line.ToString());
                    Log.Error("セルが取得できません" + columnName + line.ToString());
                }

                if (dataType == CellValues.String)
                {

                    // Text is not stored inline. It goes into the workbook's shared string table,
                    // and the cell holds only the item's index with type SharedString.
                    var index = InsertSharedStringItem(workbookPart, value);

                    cell.CellValue = new CellValue(index.ToString());
                    cell.DataType = new EnumValue<CellValues>(CellValues.SharedString);
                }
                else
                {
                    // Line feeds in non-string values are turned into carriage returns before
                    // storing. The caller's dataType, such as Number or Boolean, is written as
                    // given with no check that value fits it.
                    cell.CellValue = new CellValue(value.Replace("\n", "\r"));

                    //列の型を変更
                    cell.DataType = new EnumValue<CellValues>(dataType);
                }
            }
            catch (Exception e)
            {
                // Any failure, including a missing row or cell thrown by First, is only logged.
                // The cell may then be left partly changed.
                Log.TextBox(Log.E, "セルの解析に失敗しました" + e.ToString());
                Log.Error("セルの解析に失敗しました" + e.ToString());
            }
        }

        /// <summary>
        /// Clears the cell columnName plus line after creating its row and cells the same way
        /// setCellValue does. It also removes the cell's entry from the workbook calculation chain
        /// so no dangling chain reference remains. A workbook without a calculation chain gives an
        /// empty list, and only the cell itself is cleared.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void setCellNullValue(int line, string columnName, WorksheetPart worksheetPart, WorkbookPart workbookPart)
        {

            try
            {
                // Get the CalculationChainpart
                CalculationChainPart calcChainPart = workbookPart.CalculationChainPart;

                // Get the 'calcChain.xml' Root element 
                CalculationChain xCalcChain = calcChainPart?.CalculationChain;

                // Lets create a list of CalculationCells (none without a calculation chain)
                List<CalculationCell> calcCellArray = xCalcChain == null ? new List<CalculationCell>() : xCalcChain.Elements<CalculationCell>().ToList();

                Cell refCell = null;
                CalculationCell calculationCell = null;

                bool isNotHasRow = line > 1 && worksheetPart.Worksheet.GetFirstChild<SheetData>().Elements<Row>().Where(r => { return r.RowIndex == line; }).Count() == 0;

                if (isNotHasRow)
                {
                    SheetData sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>();
                    bool isNotHasRefRow = worksheetPart.Worksheet.GetFirstChild<SheetData>().Elements<Row>().Where(r => { return r.RowIndex == line - 1; }).Count() == 0;
                    if (isNotHasRefRow)
                    {
                        Log.TextBox(Log.E, "セルの行目:" + (line - 1).ToString());
                        Log.Error("セルの行目:" + (line - 1).ToString());
                        return;
                    }
                    Row refRow = worksheetPart.Worksheet.GetFirstChild<SheetData>().Elements<Row>().Where(r => { return r.RowIndex == line - 1; }).First();
                    Row newRow = new Row { RowIndex = (UInt32)line };
                    sheetData.InsertAfter(newRow, refRow);
                    worksheetPart.Worksheet.Save();
                }

                //変更する行を取得
                var row = worksheetPart.Worksheet.GetFirstChild<SheetData>().Descendants<Row>().Where(r => { return r.RowIndex == line; }).First();

                if (row == null)
                {
                    Log.TextBox(Log.E, "セルの行目:" + line.ToString());
                    Log.Error("セルの行目:" + line.ToString());
                }

                //変更する列を取得
                var isNotHasCell = row.Elements<Cell>().Where(c => { return c.CellReference == columnName + line.ToString(); }).Count() == 0;

                if (isNotHasCell)
                {
                    for (int i = 0; i < ColumnIndex(columnName); i++)
                    {
                        bool isNotHasPrevCell = row.Elements<Cell>().Where(c => { return c.CellReference == GetExcelColumnName(i + 1) + line.ToString(); }).Count() == 0;

                        if (isNotHasPrevCell)
                        {
                            Cell newCell = new Cell();

                            newCell.CellReference = GetExcelColumnName(i + 1) + line.ToString();
                            row.InsertBefore(newCell, row.Elements<Cell>().FirstOrDefault(c => ColumnIndex(c.CellReference) > i + 1));
                        }
                    }
                    worksheetPart.Worksheet.Save();
                }

                refCell = row.Elements<Cell>().Where(c => { return c.CellReference == columnName + line.ToString(); }).First();

                if (refCell == null)
                {
                    Log.TextBox(Log.E, "セルが取得できません" + columnName + line.ToString());
                    Log.Error("セルが取得できません" + columnName + line.ToString());
                }

                string refCellReference = refCell.CellReference;

                // the entry of this sheet: an entry without sheet id has the one of the entry before it
                uint sheetId = workbookPart.Workbook.Descendants<Sheet>().First(s => s.Id == workbookPart.GetIdOfPart(worksheetPart)).SheetId;
                int chainSheetId = 0;
                // In calcChain an entry without SheetId belongs to the same sheet as the entry
                // before it. The lambda carries the last seen id in chainSheetId as Where walks
                // the list in order, and FirstOrDefault stops at the match. For entries (sheet 1,
                // A1), (no id, B2), (sheet 2, B2), clearing B2 on sheet 1 matches the second entry
                // with chainSheetId 1.
                calculationCell = calcCellArray.Where(x => (chainSheetId = x.SheetId != null ? x.SheetId.Value : chainSheetId) == sheetId && x.CellReference == refCellReference).FirstOrDefault();

                if (calculationCell != null)
                {
                    // the next entry keeps its sheet
                    CalculationCell nextCell = calculationCell.NextSibling<CalculationCell>();
                    // The following entry may have relied on the removed one for its sheet. It is
                    // given chainSheetId explicitly before the removal so it stays on the right
                    // sheet.
                    if (nextCell != null && nextCell.SheetId == null)
                        nextCell.SheetId = chainSheetId;
                    calculationCell.Remove();
                    calcCellArray.Remove(calculationCell);
                }

                // Only the formula and the value are removed. The cell element, its DataType and
                // its style stay in place, and as in setCellValue the caller must save the
                // worksheet part for this to persist.
                if (refCell.CellFormula != null)
                {
                    refCell.CellFormula.Remove();
                }
                if (refCell.CellValue != null)
                {
                    refCell.CellValue.Remove();
                }
            }
            catch (Exception e)
            {
                Log.TextBox(Log.E, "セルの解析に失敗しました" + e.ToString());
                Log.Error("セルの解析に失敗しました" + e.ToString());
            }
        }
    }
}
