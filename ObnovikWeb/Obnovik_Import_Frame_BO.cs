/*
 * Imports one sheet of an .xlsx workbook into a database table, inserting or updating each row by
 * its key column. Upload resets the counters and log, then has Read_Sheet turn the sheet into a
 * 1-based string grid. It maps the header row to quoted column names and hands each non-empty data
 * row to Upload_Line, which checks whether the key exists and runs an INSERT or an UPDATE. All
 * rows share one connection and one transaction, committed after the loop. A failing row is
 * counted and logged without stopping the rest, while an unreadable file or missing sheet ends the
 * import with a single log line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Data.Sqlite;

using util = obnovik.entities.util;

namespace ObnovikWeb
{
    /// <summary>
    /// An import frame: the sheet it reads and the table and key column it fills
    /// </summary>
    public class Obnovik_Import_Frame_BO
    {
        /// <summary>
        /// The database Upload connects to, passed in by the constructor.
        /// </summary>
        private Obnovik_SQL sql;

        public string Code { get; private set; }
        public string Sheet_Name { get; private set; }
        public string Table_Name { get; private set; }
        public string Key_Column { get; private set; }

        /// <summary>
        /// Results of the last Upload: log lines separated by new lines, and the counts of rows
        /// inserted, updated and rejected.
        /// </summary>
        public string Import_Log_String { get; private set; }
        public int New_Object_Count { get; private set; }
        public int Updated_Object_Count { get; private set; }
        public int Error_Object_Count { get; private set; }

        internal Obnovik_Import_Frame_BO(Obnovik_SQL sql, string code, string sheetName, string tableName, string keyColumn)
        {
            this.sql = sql;
            Code = code;
            Sheet_Name = sheetName;
            Table_Name = tableName;
            Key_Column = keyColumn;
        }

        /// <summary>
        /// Stores the rows of the frame's sheet: the first row names the columns, each further row is inserted or
        /// updated by its key; the rows that can't be stored and a file that can't be read go to Import_Log_String
        /// </summary>
        public void Upload(string file)
        {
            // Reset first, so the figures describe this call only.
            Import_Log_String = "";
            New_Object_Count = 0;
            Updated_Object_Count = 0;
            Error_Object_Count = 0;
            try
            {
                string[,] data = Read_Sheet(file);
                if (data == null)
                {
                    // Thrown so that a missing sheet reaches the outer catch and is logged like a
                    // file that can't be opened.
                    throw new InvalidDataException("sheet '" + Sheet_Name + "' could not be read");
                }

                // data is 1-based: data[1, j] names column j
                List<int> columns = Enumerable.Range(1, data.GetLength(1) - 1).Where(j => !string.IsNullOrWhiteSpace(data[1, j])).ToList();
                // Kept in the same order as columns, so names[i] matches values[i] in Upload_Line;
                // for example, header cells "Code", blank, "Name" in columns 1 to 3 give columns
                // [1, 3] and names ["Code", "Name"] in quotes.
                List<string> names = columns.Select(j => Quote(data[1, j].Trim())).ToList();
                // No key column: 0, whose cells are empty
                int key = columns.FirstOrDefault(j => data[1, j].Trim().Equals(Key_Column, StringComparison.OrdinalIgnoreCase));

                // If an exception leaves this block before Commit, disposing the uncommitted
                // transaction rolls back the rows stored so far.
                using (Obnovik_SQL_Helper helper = sql.SafeConnect())
                using (SqliteTransaction transaction = helper.Connection.BeginTransaction())
                {
                    // line is the sheet's row number, so log messages point at the row as seen in
                    // the workbook.
                    for (int line = 2; line < data.GetLength(0); line++)
                    {
                        // Rows whose header columns are all null or empty are skipped without
                        // being counted or logged; whitespace-only cells still count as content.
                        if (columns.All(j => string.IsNullOrEmpty(data[line, j])))
                        {
                            continue;
                        }
                        try
                        {
                            Upload_Line(helper, names, data[line, key], columns.Select(j => data[line, j]).ToList());
                        }
                        catch (Exception e)
                        {
                            // The failed row is counted and logged, and the loop goes on; rows
                            // stored before it stay in the transaction that is committed later.
                            Error_Object_Count++;
                            Add_Log("Line " + line + ": " + e.Message);
                        }
                    }
                    // Committed even when some lines failed, so the good rows are kept.
                    transaction.Commit();
                }
            }
            catch (Exception e)
            {
                // Only the file name goes into the log, not its full path.
                Add_Log(Path.GetFileName(file) + " could not be imported: " + e.Message);
            }
        }

        private void Upload_Line(Obnovik_SQL_Helper helper, List<string> names, string key, List<string> values)
        {
            // Also catches a header with no key column, because key is then 0 and column 0 is
            // empty.
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new InvalidDataException("no value in key column '" + Key_Column + "'");
            }

            long count;
            // Table and column names are quoted into the text, while the key value is bound as
            // @p0.
            using (SqliteCommand command = helper.Command("SELECT COUNT(*) FROM " + Quote(Table_Name) + " WHERE " + Quote(Key_Column) + " = @p0", key))
            {
                count = (long)command.ExecuteScalar();
            }
            string text;
            if (count == 0)
            {
                // With names ["Code", "Name"] this gives INSERT INTO "T" ("Code", "Name") VALUES
                // (@p0, @p1), one parameter per value.
                text = "INSERT INTO " + Quote(Table_Name) + " (" + string.Join(", ", names) + ") VALUES (" + string.Join(", ", names.Select((n, i) => "@p" + i)) + ")";
            }
            else
            {
                // The key becomes the last parameter: with two names the statement ends WHERE
                // "Key" = @p2.
                values.Add(key);
                text = "UPDATE " + Quote(Table_Name) + " SET " + string.Join(", ", names.Select((n, i) => n + " = @p" + i)) + " WHERE " + Quote(Key_Column) + " = @p" + names.Count;
            }
            using (SqliteCommand command = helper.Command(text, values.ToArray()))
            {
                command.ExecuteNonQuery();
            }
            // Counted only after the statement has run without an exception.
            if (count == 0)
            {
                New_Object_Count++;
            }
            else
            {
                Updated_Object_Count++;
            }
        }

        private string[,] Read_Sheet(string file)
        {
            // Opened read-only; the false argument means not editable.
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(file, false))
            {
                WorkbookPart workbookPart = document.WorkbookPart;
                // The sheet is matched by its exact name; if none matches, null is returned and
                // Upload treats it as a failure.
                Sheet sheet = workbookPart.Workbook.Descendants<Sheet>().FirstOrDefault(s => s.Name == Sheet_Name);
                if (sheet == null)
                {
                    return null;
                }
                // The library reads up to the last line and column it is given
                List<Row> rows = ((WorksheetPart)workbookPart.GetPartById(sheet.Id)).Worksheet.Descendants<Row>().ToList();
                // The row number of the last Row element, not the number of rows: rows 1, 2 and 5
                // give 5.
                int maxLines = rows.Count == 0 ? 0 : (int)rows[rows.Count - 1].RowIndex.Value;
                // The highest column index of any cell, or 0 when the sheet has no cells.
                int maxCols = rows.SelectMany(r => r.Elements<Cell>()).Select(c => util.ColumnIndex(c.CellReference)).DefaultIfEmpty(0).Max();
                return util.readDataFromOpenXmlDom(Code, document, workbookPart, Sheet_Name, 1, maxLines, maxCols, false);
            }
        }

        private void Add_Log(string line)
        {
            // Adds a new line only between entries, so the log neither starts nor ends with one.
            Import_Log_String += (Import_Log_String.Length == 0 ? "" : Environment.NewLine) + line;
        }

        private static string Quote(string name)
        {
            // Doubles any embedded quote, so a"b becomes "a""b" and is read as one identifier.
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }
    }
}
