/*
 * Turns one spreadsheet cell from an Open XML workbook into display text, and adds thin wrappers
 * that take object arguments for file, path, thread and XML calls. The overload that takes the
 * shared string table part resolves shared strings itself and hands every other cell to the array
 * overload. That overload resolves shared and inline strings through StringItemText, spells out
 * booleans, and turns date-formatted serial numbers into dates by looking up the cell format and
 * then any custom numbering format. The small nested classes each hold a format id, a sheet name,
 * a row number or a cell reference whose IsMatch-style methods serve as query predicates.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace obnovik.entities
{
    public static partial class util
    {

        /// <summary>
        /// The cast throws InvalidCastException for a non-string argument, while Directory.Exists
        /// itself answers false for a null or malformed path instead of throwing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool CheckDirectoryExists(object path)
        {
            return Directory.Exists((string)path);
        }

        /// <summary>
        /// Thread.Start throws ThreadStateException if the same thread object has already been
        /// started.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void StartThread(object thread) => ((Thread)thread).Start();

        /// <summary>
        /// XmlDocument.Save(string) replaces an existing file at that path.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SaveXml(object document, object fileName) => ((XmlDocument)document).Save((string)fileName);

        /// <summary>
        /// Casts the three arguments to strings and passes them to splitFile in the same order.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RunSplitFile(object first, object second, object third)
        {
            splitFile((string)first, (string)second, (string)third);

        }

        /// <summary>
        /// File.Delete does not treat an already missing file as an error, but it throws when the
        /// directory in the path does not exist.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RemoveFile(object path)
        {
            File.Delete((string)path);
        }

        /// <summary>
        /// Returns the exception's Message typed as object, so callers cast it back to string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ExceptionMessageOf(object exception) => ((Exception)exception).Message;

        /// <summary>
        /// Drops both the directory and the last extension, so a path ending in "book.xlsx" gives
        /// "book".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object FileNameWithoutExtensionOf(object path)
        {
            return Path.GetFileNameWithoutExtension((string)path);
        }

        /// <summary>
        /// The result keeps the leading dot, as in ".xlsx", and is an empty string when the name
        /// has no extension.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ExtensionOf(object path)
        {
            return (System.IO.Path.GetExtension((string)path));
        }

        /// <summary>
        /// ToLower uses the current culture, so ".XLSX" becomes ".xlsx".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object LowerCaseOf(object text) => ((string)text).ToLower();

        /* the text of a cell: shared and inline strings resolved, booleans as FALSE / TRUE, other values as stored;
         * with canBeDate a number whose cell format is a date comes back as a date */
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetOpenXmlValue(string sessionId, string sheetName, int row, int column, Cell cell,
            SharedStringItem[] stpList, CellFormats cellFormats, NumberingFormats numberingFormats, bool canBeDate)
        {
            // For a shared string the stored value is a zero-based index into stpList, so "3"
            // selects the fourth item. A non-numeric value makes int.Parse throw, and an index
            // past the end throws as well.
            if (cell.DataType != null && cell.DataType.Value == CellValues.SharedString)
            {
                return StringItemText(stpList[int.Parse(cell.CellValue.Text)]);
            }

            // Inline text lives in the InlineString element rather than CellValue, so this has to
            // run before the null CellValue check below.
            if (cell.DataType != null && cell.DataType.Value == CellValues.InlineString)
            {
                return StringItemText(cell.InlineString);
            }

            // A cell with no stored value that is not a string type yields null, not an empty
            // string.
            if (cell.CellValue == null)
            {
                return null;
            }

            string value = cell.CellValue.Text;

            // Only the exact text "0" gives FALSE; "1" and any other text give TRUE.
            if (cell.DataType != null && cell.DataType.Value == CellValues.Boolean)
            {
                return value.Equals("0") ? "FALSE" : "TRUE";
            }

            // Cells with no DataType are treated as numbers. Other typed values, such as formula
            // strings or errors, come back raw, and so does every value when canBeDate is false or
            // no style information is available.
            if ((cell.DataType != null && cell.DataType.Value != CellValues.Number) || !canBeDate || cell.StyleIndex == null || cellFormats == null)
            {
                return value;
            }

            // StyleIndex is a zero-based position among the cellFormats children.
            // ElementAtOrDefault returns null past the end, so a dangling index yields the raw
            // value rather than an exception.
            CellFormat cellFormat = cellFormats.Elements<CellFormat>().ElementAtOrDefault((int)cell.StyleIndex.Value);
            if (cellFormat == null || cellFormat.NumberFormatId == null)
            {
                return value;
            }

            // built-in date and time formats
            uint formatId = cellFormat.NumberFormatId.Value;
            // For example, format id 14 counts as a date, while 23 falls between the ranges and
            // does not.
            bool isDate = (formatId >= 14 && formatId <= 22) || (formatId >= 27 && formatId <= 36)
                || (formatId >= 45 && formatId <= 47) || (formatId >= 50 && formatId <= 58);

            // custom formats: date codes outside quoted text, escaped characters and [...] sections
            if (!isDate && numberingFormats != null)
            {
                // The filter object captures formatId so its IsMatch can be passed to Where. If
                // several numbering formats share the id, the first one wins.
                NumberingFormat numberingFormat = numberingFormats.Elements<NumberingFormat>().Where(new NumberingFormatFilter { formatId = formatId }.IsMatch).FirstOrDefault();
                if (numberingFormat != null && numberingFormat.FormatCode != null)
                {
                    // The pattern strips quoted literals, a backslash, underscore or asterisk
                    // together with the character after it, and bracketed sections. So yyyy-mm-dd
                    // keeps its y, 0.00" days" shrinks to 0.00 with no date letters, and [Red]0
                    // loses the d inside the brackets.
                    string code = Regex.Replace(numberingFormat.FormatCode.Value, "\"[^\"]*\"|[\\\\_*].|\\[[^\\]]*\\]", "");
                    isDate = code.IndexOfAny("dmyhsDMYHS".ToCharArray()) != -1;
                }
            }

            double number;
            // The invariant culture makes "45000.5" parse the same way on every machine. A value
            // that does not parse is returned unchanged even when the format is a date.
            if (isDate && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                // The whole part of the serial counts days and the fraction is the time of day, so
                // .5 is noon. ToString formats the result with the current culture, and FromOADate
                // throws ArgumentException for serials outside its supported range.
                return DateTime.FromOADate(number).ToString();
            }

            return value;
        }

        /// <summary>
        /// Shared strings are resolved here by enumerating the table's items up to the parsed index
        /// on each call; ElementAt throws when the index is past the end.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetOpenXmlValue(string sessionId, string sheetName, int row, int column, Cell cell,
            SharedStringTablePart stringTablePart, CellFormats cellFormats, NumberingFormats numberingFormats, bool canBeDate)
        {
            if (cell.DataType != null && cell.DataType.Value == CellValues.SharedString)
            {
                return StringItemText(stringTablePart.SharedStringTable.Elements<SharedStringItem>().ElementAt(int.Parse(cell.CellValue.Text)));
            }

            // The cast picks the array overload, since a bare null would match both overloads. The
            // null array is never indexed there, because shared string cells were handled above.
            return GetOpenXmlValue(sessionId, sheetName, row, column, cell, (SharedStringItem[])null, cellFormats, numberingFormats, canBeDate);
        }

        /* the text of a string item, its runs joined, without the phonetic runs */
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string StringItemText(RstType item)
        {
            // A plain item carries a single Text element, which is returned as is without looking
            // at any runs.
            if (item.Text != null)
            {
                return item.Text.Text;
            }

            // Rich text is rebuilt by joining the Run texts in document order. Runs without text
            // add nothing, and an item with neither text nor runs gives "".
            string text = "";
            foreach (Run run in item.Elements<Run>())
            {
                if (run.Text != null)
                {
                    text += run.Text.Text;
                }
            }
            return text;
        }

        /// <summary>
        /// Holds the numbering format id that GetOpenXmlValue searches for; IsMatch compares it
        /// with each format's NumberFormatId.
        /// </summary>
        private sealed class NumberingFormatFilter
        {

            public uint formatId;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsMatch(NumberingFormat format) => format.NumberFormatId.Value == formatId;
        }

        /// <summary>
        /// Applies the same id comparison as NumberingFormatFilter.
        /// </summary>
        private sealed class NumberingFormatSearch
        {

            public uint formatId;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsMatch(NumberingFormat format) => format.NumberFormatId.Value == formatId;
        }

        /// <summary>
        /// Matches a sheet by its Name attribute with string ==, which is ordinal and
        /// case-sensitive, so "Sheet1" does not match "sheet1".
        /// </summary>
        private sealed class SheetNameFilter
        {

            public string sheetName;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsMatch(Sheet sheet) => NamesEqual(NameText(sheet.Name), sheetName);

            /// <summary>
            /// Unwraps the StringValue to a plain string; an argument of any other type makes the
            /// cast throw.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static object NameText(object value)
            {
                return (string)(StringValue)value;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static bool NamesEqual(object first, object second)
            {
                return (string)first == (string)second;
            }
        }

        /// <summary>
        /// Applies the same case-sensitive name test as SheetNameFilter, reaching the Name
        /// attribute through NameOf.
        /// </summary>
        private sealed class SheetNameSearch
        {

            public string sheetName;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsMatch(Sheet sheet) => (string)NameText(NameOf(sheet)) == sheetName;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static object NameOf(object sheet) => ((Sheet)sheet).Name;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static object NameText(object value)
            {
                return (string)(StringValue)value;
            }
        }

        /// <summary>
        /// Identical in behaviour to SheetNameSearch.
        /// </summary>
        private sealed class SheetNameQuery
        {

            public string sheetName;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsMatch(Sheet sheet) => (string)NameText(NameOf(sheet)) == sheetName;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static object NameOf(object sheet) => ((Sheet)sheet).Name;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static object NameText(object value)
            {
                return (string)(StringValue)value;
            }
        }

        /// <summary>
        /// Compares the row's RowIndex attribute with rowIndex. The uint and int are widened to
        /// long before comparing, so a negative rowIndex matches no row.
        /// </summary>
        private sealed class RowIndexFilter
        {

            public int rowIndex;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsMatch(Row row) => IndexValue(row.RowIndex) == rowIndex;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static uint IndexValue(object value)
            {
                return (uint)(UInt32Value)value;
            }
        }

        /// <summary>
        /// Applies the same exact name comparison as the other sheet-name classes, calling NameText
        /// on sheet.Name directly.
        /// </summary>
        private sealed class SheetNameLookup
        {

            public string sheetName;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsMatch(Sheet sheet) => (string)NameText(sheet.Name) == sheetName;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static object NameText(object value)
            {
                return (string)(StringValue)value;
            }
        }

        /// <summary>
        /// Holds a row number and column letters. IsRowBefore and IsPreviousRow match row rowIndex
        /// - 1. IsCell and IsSameCell build a reference such as "B" plus 7, giving "B7", and
        /// compare it ignoring case, so a stored "b7" also matches.
        /// </summary>
        private sealed class CellPosition
        {

            public int rowIndex;

            public string columnName;

            /// <summary>
            /// Same test as IsSameRow, but the index is read through RowIndexOf and unboxed.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsRow(Row row) => (uint)(UInt32Value)RowIndexOf(row) == rowIndex;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsRowBefore(Row row) => (uint)row.RowIndex == rowIndex - 1;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsPreviousRow(Row row) => (uint)row.RowIndex == rowIndex - 1;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsSameRow(Row row) => (uint)row.RowIndex == rowIndex;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsCell(Cell cell) => string.Compare(cell.CellReference.Value, columnName + rowIndex.ToString(), true) == 0;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsSameCell(Cell cell) => string.Compare(cell.CellReference.Value, columnName + rowIndex.ToString(), true) == 0;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static object RowIndexOf(object row) => ((Row)row).RowIndex;
        }

        /// <summary>
        /// Builds the reference from GetExcelColumnName(columnIndex + 1) and the row number held by
        /// the shared position object. That object must be assigned before IsMatch runs, or the
        /// call throws NullReferenceException.
        /// </summary>
        private sealed class ColumnCellFilter
        {

            public int columnIndex;

            public util.CellPosition position;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsMatch(Cell cell) => CompareText(cell.CellReference.Value, util.GetExcelColumnName(columnIndex + 1) + position.rowIndex.ToString(), true) == 0;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static int CompareText(object first, object second, bool ignoreCase)
            {
                return string.Compare((string)first, (string)second, ignoreCase);
            }
        }

        /// <summary>
        /// Applies the same row and cell tests as CellPosition, with some of them routed through
        /// the static helpers below.
        /// </summary>
        private sealed class CellLocation
        {

            public int rowIndex;

            public string columnName;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsRow(Row row) => (uint)row.RowIndex == rowIndex;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsRowBefore(Row row) => IndexValue(RowIndexOf(row)) == rowIndex - 1;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsPreviousRow(Row row) => IndexValue(row.RowIndex) == rowIndex - 1;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsSameRow(Row row) => (uint)row.RowIndex == rowIndex;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsCell(Cell cell) => string.Compare(cell.CellReference.Value, (string)JoinText(columnName, rowIndex.ToString()), true) == 0;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsSameCell(Cell cell) => CompareText(cell.CellReference.Value, columnName + rowIndex.ToString(), true) == 0;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static object RowIndexOf(object row) => ((Row)row).RowIndex;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static uint IndexValue(object value)
            {
                return (uint)(UInt32Value)value;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static object JoinText(object first, object second)
            {
                return string.Concat((string)first, (string)second);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static int CompareText(object first, object second, bool ignoreCase)
            {
                return string.Compare((string)first, (string)second, ignoreCase);
            }
        }

        /// <summary>
        /// Works like ColumnCellFilter but takes its row from a CellLocation, and it builds and
        /// unwraps the reference through the static helpers.
        /// </summary>
        private sealed class ColumnCellSearch
        {

            public int columnIndex;

            public util.CellLocation location;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsMatch(Cell cell) => string.Compare((string)ReferenceText(cell.CellReference), (string)JoinText(ColumnNameOf(columnIndex + 1), location.rowIndex.ToString()), true) == 0;

            /// <summary>
            /// Returns the plain string inside the cell's CellReference attribute.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static object ReferenceText(object value) => ((StringValue)value).Value;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static object ColumnNameOf(int columnNumber)
            {
                return GetExcelColumnName(columnNumber);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static object JoinText(object first, object second)
            {
                return string.Concat((string)first, (string)second);
            }
        }

        /// <summary>
        /// Applies the same row and case-insensitive cell-reference tests as CellPosition, written
        /// inline.
        /// </summary>
        private sealed class CellAddress
        {

            public int rowIndex;

            public string columnName;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsRow(Row row) => (uint)row.RowIndex == rowIndex;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsRowBefore(Row row) => (uint)row.RowIndex == rowIndex - 1;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsPreviousRow(Row row) => (uint)row.RowIndex == rowIndex - 1;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsSameRow(Row row) => (uint)row.RowIndex == rowIndex;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsCell(Cell cell) => string.Compare(cell.CellReference.Value, columnName + rowIndex.ToString(), true) == 0;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsSameCell(Cell cell) => string.Compare(cell.CellReference.Value, columnName + rowIndex.ToString(), true) == 0;
        }

        private sealed partial class CellTextContext
        {

            /// <summary>
            /// A piece of text kept together with the CellAddress in the field below.
            /// </summary>
            public string text;

            public util.CellAddress address;
        }
    }
}
