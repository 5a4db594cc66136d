/*
 * Writes a small table to a fresh temporary workbook, reopens the file read-only and prints the
 * rows separated by tabs.
 */
using System;
using System.IO;
using DocumentFormat.OpenXml.Packaging;
using obnovik.entities;

namespace Example
{
    // writes a sheet with writeDataToOpenXml, reads it back with readDataFromOpenXmlDom and prints it
    class Program
    {
        static void Main(string[] args)
        {
            string fileName = Path.Combine(Path.GetTempPath(), "obnovik_example.xlsx");
            // File.Delete does nothing when the file is missing; starting fresh matters because
            // writeDataToOpenXml refuses a sheet name already in the file.
            File.Delete(fileName);

            object[,] data = { { "Item", "Price", "Count" }, { "apple", 1.5, 3 }, { "pear", 2.25, 7 } };
            Console.WriteLine("written: " + util.writeDataToOpenXml(null, fileName, "Fruits", data) + " (" + fileName + ")");

            using (SpreadsheetDocument document = SpreadsheetDocument.Open(fileName, false))
            {
                string[,] read = util.readDataFromOpenXmlDom(null, document, document.WorkbookPart, "Fruits", 1, 3, 3, true);
                // Index 0 is unused, so i from 1 to 3 prints the header and both fruits.
                for (int i = 1; i < read.GetLength(0); i++)
                {
                    Console.WriteLine(read[i, 1] + "\t" + read[i, 2] + "\t" + read[i, 3]);
                }
            }
        }
    }
}
