using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;

namespace obnovik.entities
{
    public static partial class util
    {

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool CheckDirectoryExists(object path)
        {
            return Directory.Exists((string)path);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void StartThread(object thread) => ((Thread)thread).Start();

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SaveXml(object document, object fileName) => ((XmlDocument)document).Save((string)fileName);

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RunSplitFile(object first, object second, object third)
        {
            splitFile((string)first, (string)second, (string)third);

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RemoveFile(object path)
        {
            File.Delete((string)path);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ExceptionMessageOf(object exception) => ((Exception)exception).Message;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object FileNameWithoutExtensionOf(object path)
        {
            return Path.GetFileNameWithoutExtension((string)path);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ExtensionOf(object path)
        {
            return (System.IO.Path.GetExtension((string)path));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object LowerCaseOf(object text) => ((string)text).ToLower();

        private sealed class NumberingFormatFilter
        {

            public uint formatId;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsMatch(NumberingFormat format) => format.NumberFormatId.Value == formatId;
        }

        private sealed class NumberingFormatSearch
        {

            public uint formatId;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsMatch(NumberingFormat format) => format.NumberFormatId.Value == formatId;
        }

        private sealed class SheetNameFilter
        {

            public string sheetName;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsMatch(Sheet sheet) => NamesEqual(NameText(sheet.Name), sheetName);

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

        private sealed class RowIndexFilter
        {

            public int rowIndex;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsMatch(Row row) => (long)(ulong)IndexValue(row.RowIndex) == rowIndex;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static uint IndexValue(object value)
            {
                return (uint)(UInt32Value)value;
            }
        }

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

        private sealed class CellPosition
        {

            public int rowIndex;

            public string columnName;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsRow(Row row) => (long)(ulong)(uint)(UInt32Value)RowIndexOf(row) == rowIndex;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsRowBefore(Row row) => (long)(ulong)(uint)row.RowIndex == rowIndex - 1;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsPreviousRow(Row row) => (long)(ulong)(uint)row.RowIndex == rowIndex - 1;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsSameRow(Row row) => (long)(ulong)(uint)row.RowIndex == rowIndex;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsCell(Cell cell) => string.Compare(cell.CellReference.Value, columnName + rowIndex.ToString(), true) == 0;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsSameCell(Cell cell) => string.Compare(cell.CellReference.Value, columnName + rowIndex.ToString(), true) == 0;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static object RowIndexOf(object row) => ((Row)row).RowIndex;
        }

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

        private sealed class CellLocation
        {

            public int rowIndex;

            public string columnName;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsRow(Row row) => (long)(ulong)(uint)row.RowIndex == rowIndex;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsRowBefore(Row row) => (long)(ulong)IndexValue(RowIndexOf(row)) == rowIndex - 1;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsPreviousRow(Row row) => (long)(ulong)IndexValue(row.RowIndex) == rowIndex - 1;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsSameRow(Row row) => (long)(ulong)(uint)row.RowIndex == rowIndex;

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

        private sealed class ColumnCellSearch
        {

            public int columnIndex;

            public util.CellLocation location;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsMatch(Cell cell) => string.Compare((string)ReferenceText(cell.CellReference), (string)JoinText(ColumnNameOf(columnIndex + 1), location.rowIndex.ToString()), true) == 0;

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

        private sealed class CellAddress
        {

            public int rowIndex;

            public string columnName;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsRow(Row row) => (long)(ulong)(uint)row.RowIndex == rowIndex;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsRowBefore(Row row) => (long)(ulong)(uint)row.RowIndex == rowIndex - 1;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsPreviousRow(Row row) => (long)(ulong)(uint)row.RowIndex == rowIndex - 1;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsSameRow(Row row) => (long)(ulong)(uint)row.RowIndex == rowIndex;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsCell(Cell cell) => string.Compare(cell.CellReference.Value, columnName + rowIndex.ToString(), true) == 0;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsSameCell(Cell cell) => string.Compare(cell.CellReference.Value, columnName + rowIndex.ToString(), true) == 0;
        }

        private sealed partial class CellTextContext
        {

            public string text;

            public util.CellAddress address;
        }
    }
}
