/*
 * Writes a two-dimensional object array as a new named worksheet into an .xlsx file, either
 * creating the workbook (with a stylesheet) or opening an existing one and appending the sheet.
 * Row 0 of the array becomes a header row and the remaining rows become data rows, with each cell
 * built by ConstructCell. ConstructCell chooses between a shared-string cell and an inline value
 * based only on the style index. InsertSharedStringItem deduplicates text in the workbook's shared
 * string table and returns the item's position, which the cell stores as its value.
 */
using System;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace obnovik.entities
{
    public static partial class util
    {

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool writeDataToOpenXml(string sessionId, string fileName, string sheetName, object[,] data)
        {
            bool res = false;
            SpreadsheetDocument document = null;
            DocumentFormat.OpenXml.Packaging.WorkbookPart workbookpart = null;
            UInt32Value sheetId = 0;

            // A null array returns false before any file is opened or created.
            if (data == null)
            {
                return false;
            }

            int columnCount = data.GetLength(1);
            int rowCount = data.GetLength(0);

            if (System.IO.File.Exists(fileName))
            {
                try
                {
                    document = SpreadsheetDocument.Open(fileName, true);
                    workbookpart = document.WorkbookPart;

                    // SingleOrDefault throws if two sheets already share this name; the catch
                    // below then logs and returns false.
                    Sheet existingSheet = workbookpart.Workbook.Descendants<Sheet>().Where(a => a.Name == sheetName).SingleOrDefault();
                    // New sheets are numbered one past the highest existing SheetId, not past the
                    // sheet count: with existing ids 1 and 3, sheetId is 3 and the new sheet gets
                    // 4. An existing workbook with no sheets yields 0.
                    sheetId = workbookpart.Workbook.Descendants<Sheet>().Select(s => s.SheetId.Value).DefaultIfEmpty(0u).Max();
                    if (existingSheet != null)
                    {
                        obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, String.Concat(new string[] { "Sheet already exists in document: ", fileName, " sheetName: ", sheetName, "." }));
                        obnovik.util.Log.Error(sessionId, String.Concat(new string[] { "Not able to add sheet to document: ", fileName, " sheetName: ", sheetName, "." }));
                        // The opened package is closed before the early return so the file is not
                        // left open.
                        document.Close();
                        return false;
                    }
                }
                catch (Exception)
                {
                    obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, String.Concat("Something gone wrong with creation/open of: ", fileName, "."));
                    obnovik.util.Log.Error(sessionId, String.Concat("Not able to open updated document: ", fileName, "."));
                    document?.Close();
                    return false;
                }
            }
            else
            {
                // create a spreadsheet document by supplying the filepath.
                // By default, AutoSave = true, Editable = true, and Type = xlsx.
                document = SpreadsheetDocument.Create(fileName, SpreadsheetDocumentType.Workbook);
                workbookpart = document.AddWorkbookPart();
                workbookpart.Workbook = new Workbook();

                // A new workbook gets a stylesheet from GenerateStylesheet. The style indexes 1 to
                // 4 used below refer to entries in that stylesheet.
                WorkbookStylesPart stylesPart = workbookpart.AddNewPart<WorkbookStylesPart>();
                stylesPart.Stylesheet = GenerateStylesheet();
                stylesPart.Stylesheet.Save();
            }

            // An existing shared string table is reused, so strings already in the file can be
            // matched and shared by the new sheet.
            SharedStringTablePart shareStringPart = workbookpart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();
            if (shareStringPart == null)
            {
                shareStringPart = workbookpart.AddNewPart<SharedStringTablePart>();
                shareStringPart.SharedStringTable = new SharedStringTable();
            }
            else if (shareStringPart.SharedStringTable == null)
            {
                shareStringPart.SharedStringTable = new SharedStringTable();
            }

            WorksheetPart worksheetpart = workbookpart.AddNewPart<WorksheetPart>();
            worksheetpart.Worksheet = new Worksheet();

            // Each Column element covers exactly one column (Min equals Max) at width 40. Columns
            // is appended before SheetData because the spreadsheet schema requires cols to precede
            // sheetData.
            Columns columns = new Columns();
            for (int i = 0; i < columnCount; i++)
            {
                columns.Append(new DocumentFormat.OpenXml.Spreadsheet.Column() { Min = Convert.ToUInt32(i + 1), Max = Convert.ToUInt32(i + 1), Width = 40, CustomWidth = true });
            }
            worksheetpart.Worksheet.AppendChild<Columns>(columns);

            DocumentFormat.OpenXml.Spreadsheet.Sheets sheets;
            // A sheetId of 0 means there is no Sheets element to reuse: the workbook is new or had
            // no sheets, so a fresh Sheets container is appended. Otherwise the existing one
            // receives the sheet.
            if ((uint)sheetId == 0)
            {
                sheets = workbookpart.Workbook.AppendChild<DocumentFormat.OpenXml.Spreadsheet.Sheets>(new DocumentFormat.OpenXml.Spreadsheet.Sheets());
            }
            else
            {
                sheets = workbookpart.Workbook.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.Sheets>();
            }

            // Id is the relationship id linking this sheet entry to the worksheet part added
            // above.
            DocumentFormat.OpenXml.Spreadsheet.Sheet sheet = new DocumentFormat.OpenXml.Spreadsheet.Sheet()
            {
                Id = workbookpart.GetIdOfPart(worksheetpart),
                SheetId = (uint)sheetId + 1,
                Name = sheetName
            };
            sheets.Append(sheet);
            workbookpart.Workbook.Save();

            SheetData sheetData = worksheetpart.Worksheet.AppendChild<SheetData>(new SheetData());

            DocumentFormat.OpenXml.Spreadsheet.Row row;
            DocumentFormat.OpenXml.Spreadsheet.Cell cell;

            // Header cells use style 4. This is not 1, so ConstructCell writes them as inline
            // values typed String rather than shared strings. Null headers become empty text.
            row = new Row() { RowIndex = 1 };
            for (int j = 0; j < columnCount; j++)
            {
                string header;
                if (data[0, j] != null)
                {
                    header = data[0, j].ToString();
                }
                else
                {
                    header = "";
                }

                cell = ConstructCell(header, CellValues.String, 4, workbookpart, 1, j + 1);
                row.Append(cell);
            }
            sheetData.AppendChild(row);

            // Array row i becomes spreadsheet row i + 1, because the header occupies row 1. For
            // example, data[1, 0] lands in cell reference row 2, column 1.
            for (int i = 1; i < rowCount; i++)
            {
                row = new Row() { RowIndex = (uint)i + 1 };

                for (int j = 0; j < columnCount; j++)
                {
                    String text = "";
                    if (data[i, j] != null)
                    {
                        text = data[i, j].ToString();
                    }
                    else
                    {
                        text = "";
                    }

                    // Double and decimal values are formatted with the invariant culture so the
                    // number text uses a period separator, and they get style 2. Int32 gets style
                    // 3. Every other type, including float, long and null, becomes a style 1
                    // shared-string cell holding its ToString text.
                    if (data[i, j] is double ||
                        data[i, j] is decimal)
                        cell = ConstructCell(Convert.ToString(data[i, j], System.Globalization.CultureInfo.InvariantCulture), CellValues.Number, 2, workbookpart, i + 1, j + 1);
                    else if (data[i, j] is Int32)
                        cell = ConstructCell(text, CellValues.Number, 3, workbookpart, i + 1, j + 1);
                    else
                        cell = ConstructCell(text, CellValues.String, 1, workbookpart, i + 1, j + 1);

                    row.Append(cell);
                }
                sheetData.AppendChild(row);
            }

            // The worksheet is saved before the document is closed. Reaching this point is the
            // only path that returns true.
            worksheetpart.Worksheet.Save();

            // Close the document.
            document.Close();
            res = true;

            return res;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int InsertSharedStringItem(WorkbookPart wb, string value)
        {
            // Get the SharedStringTablePart. If it does not exist, create a new one.
            SharedStringTablePart shareStringPart;
            // A shared string part is created if the workbook has none. writeDataToOpenXml has
            // normally created one already.
            if (wb.GetPartsOfType<SharedStringTablePart>().Count() > 0)
            {
                shareStringPart = wb.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();
            }
            else
            {
                shareStringPart = wb.AddNewPart<SharedStringTablePart>();
            }

            // Insert the text into the SharedStringTablePart.
            int index = 0;
            SharedStringTable shareStringTab;
            bool found = false;
            if ((value == null) || (value == ""))
                value = "";

            if (shareStringPart.SharedStringTable == null)
                shareStringTab = shareStringPart.SharedStringTable = new SharedStringTable();
            else
                shareStringTab = shareStringPart.SharedStringTable;

            // try and find same string
            foreach (SharedStringItem item in shareStringTab.Elements<SharedStringItem>())
            {
                // The search is linear over existing items and compares InnerText. On a match,
                // index is that item's zero-based position.
                if (item.InnerText == value)
                {
                    found = true;
                    break;
                }
                index++;
            }

            // When nothing matched, index equals the number of existing items, which is exactly
            // the position of the item appended here. For example, with 3 non-matching items it
            // returns 3.
            if (found == false)
            {
                shareStringTab.AppendChild(new SharedStringItem(new DocumentFormat.OpenXml.Spreadsheet.Text(value)));
                shareStringTab.Save();
            }

            return index;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DocumentFormat.OpenXml.Spreadsheet.Cell ConstructCell(string value, DocumentFormat.OpenXml.Spreadsheet.CellValues dataType, uint styleIndex, DocumentFormat.OpenXml.Packaging.WorkbookPart workbookPart, Int32 line, Int32 column)
        {
            // Only style index 1 produces a shared-string cell. The dataType argument is ignored
            // on this path and the cell is typed SharedString, with the table position as its
            // value.
            if (styleIndex == 1)
            {
                int index = InsertSharedStringItem(workbookPart, value);

                DocumentFormat.OpenXml.Spreadsheet.Cell c = new DocumentFormat.OpenXml.Spreadsheet.Cell();
                // The cell reference is the result of GetExcelColumnName for the 1-based column,
                // followed by the 1-based row number.
                c.CellReference = GetExcelColumnName(column) + line.ToString();
                c.CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(index.ToString());
                c.DataType =
                    new EnumValue<DocumentFormat.OpenXml.Spreadsheet.CellValues>(DocumentFormat.OpenXml.Spreadsheet.CellValues.SharedString);
                c.StyleIndex = styleIndex;
                return c;
            }
            else
            {
                // For any other style, the value text is stored directly in the cell, and the
                // caller's dataType decides how it is read: Number for styles 2 and 3, String for
                // the header's style 4.
                DocumentFormat.OpenXml.Spreadsheet.Cell c = new DocumentFormat.OpenXml.Spreadsheet.Cell();
                c.CellReference = GetExcelColumnName(column) + line.ToString();
                c.CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(value.Replace("OLD_VALUE", "NEW_VALUE"));
                c.DataType = new EnumValue<DocumentFormat.OpenXml.Spreadsheet.CellValues>(dataType);
                c.StyleIndex = styleIndex;
                return c;
            }
        }
    }
}
