/*
 * Checks the ObnovikWeb import, connection and alert rules against the program's SQLite database.
 * AbstractProgram.Init_Obnovik_Db builds that database in a new temp folder for each test
 * instance, because xunit creates one instance per test. Xlsx builds small workbooks with the
 * OpenXML SDK for Import_Frame to upload, and Product reads single values back through
 * Obnovik_SQL. The alert test runs Check_Alerts in a second AppDomain, so the program reads a
 * config file written here that sends mail to a pickup folder.
 */
using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Data.Sqlite;
using ObnovikWeb;
using WindowsService_WELRATIX;
using Xunit;

namespace Enterprise.Tests
{
    // The ObnovikWeb rules the services rest on, on the program's own database written in a temp folder.
    // Obnovik_Object_List_BO.SQL is static: the tests that set it share this collection.
    [Collection("Obnovik_Object_List_BO.SQL")]
    public class ObnovikWebTests : IDisposable
    {
        /// <summary>
        /// A random folder name under the temp path, created when the field is initialised so that
        /// it exists before the constructor puts the database there.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private readonly Obnovik_SQL sql;

        public ObnovikWebTests()
        {
            // The database is set up in dir first, and only then is Obnovik_SQL given the path of
            // that folder's config file.
            AbstractProgram.Init_Obnovik_Db(dir);
            sql = new Obnovik_SQL(Path.Combine(dir, "Obnovik-Server-Config.exe.config"));
        }

        /// <summary>
        /// The delete is recursive because the folder also holds the workbooks and the "mails"
        /// subfolder that the tests write.
        /// </summary>
        public void Dispose() => Directory.Delete(dir, true);

        // An .xlsx with the sheet "Product"; strings go to the shared string table, numbers stay numbers.
        private string Xlsx(string name, params object[][] rows)
        {
            // Each row i gets RowIndex i+1, and each cell gets a reference made of one letter and
            // the row number. For example, the third value of the first row gets "C1". Only 26
            // columns can be written this way.
            string file = Path.Combine(dir, name);
            using (SpreadsheetDocument document = SpreadsheetDocument.Create(file, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbook = document.AddWorkbookPart();
                // Sheet.Id "rId1" must match the relationship id given to the worksheet part
                // below, or the sheet "Product" has no data behind it.
                workbook.Workbook = new Workbook(new Sheets(new Sheet { Name = "Product", SheetId = 1, Id = "rId1" }));
                workbook.AddNewPart<WorkbookStylesPart>().Stylesheet = new Stylesheet(new CellFormats(new CellFormat()));
                SharedStringTable strings = new SharedStringTable();
                workbook.AddNewPart<SharedStringTablePart>().SharedStringTable = strings;
                SheetData data = new SheetData(rows.Select((cells, i) => new Row(cells.Select((value, j) =>
                {
                    Cell cell = new Cell { CellReference = (char)('A' + j) + (i + 1).ToString() };
                    if (value is string)
                    {
                        // Every string is appended, duplicates included, so its index is the count
                        // minus one. For example, the third string gets the value "2".
                        strings.AppendChild(new SharedStringItem(new Text((string)value)));
                        cell.DataType = CellValues.SharedString;
                        cell.CellValue = new CellValue((strings.Count() - 1).ToString());
                    }
                    else if (value != null)
                    {
                        // Numbers are written with the invariant culture, so 1.5 is stored as
                        // "1.5" on every locale. A null value still gets a cell, but with no
                        // value. An empty row array gives a row with no cells at all.
                        cell.CellValue = new CellValue(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                    }
                    return cell;
                })) { RowIndex = (uint)(i + 1) }));
                workbook.AddNewPart<WorksheetPart>("rId1").Worksheet = new Worksheet(data);
            }
            return file;
        }

        private object Product(string code, string column) => sql.Read("SELECT " + column + " FROM product WHERE code = @p0", code).Single()[0];

        [Fact]
        public void Upload_InsertsNewRows_UpdatesByKey_AndLogsRowsItCannotStore()
        {
            // Get_Object finds the import frame through this static connection, so it must point
            // at this test's database before the lookup.
            Obnovik_Object_List_BO.SQL = sql;
            var frame = (Obnovik_Import_Frame_BO)Obnovik_Object_List_BO.Get_Object(Obnovik_Type.Import_Frame, "Import_Product");

            frame.Upload(Xlsx("first.xlsx", new object[] { "code", "name", "price" }, new object[] { "P1", "Pen", 1.5 }));
            Assert.Equal((1, 0, 0, ""), (frame.New_Object_Count, frame.Updated_Object_Count, frame.Error_Object_Count, frame.Import_Log_String));

            // updated P1, new P2, a blank row skipped, a row without key
            frame.Upload(Xlsx("second.xlsx", new object[] { "code", "name", "price" }, new object[] { "P1", "Red pen", 2 },
                new object[] { "P2", "Ink", null }, new object[0], new object[] { null, "Lost", 3 }));
            // The counts cover only this upload. P1 is updated, P2 is new, the blank sheet row 4
            // is not counted, and row 5 (header on row 1) has no code, so it is the one error.
            Assert.Equal((1, 1, 1), (frame.New_Object_Count, frame.Updated_Object_Count, frame.Error_Object_Count));
            Assert.StartsWith("Line 5: no value in key column 'code'", frame.Import_Log_String);
            // The price written as the integer 2 reads back as the double 2.0, and P2's missing
            // price leaves its name still stored.
            Assert.Equal(new object[] { "Red pen", 2.0, "Ink" }, new[] { Product("P1", "name"), Product("P1", "price"), Product("P2", "name") });
            // SQLite returns COUNT(*) as an Int64, hence 2L.
            Assert.Equal(2L, sql.Read("SELECT COUNT(*) FROM product")[0][0]);

            // a column the table hasn't: each row is an error
            frame.Upload(Xlsx("third.xlsx", new object[] { "code", "colour" }, new object[] { "P1", "red" }, new object[] { "P3", "blue" }));
            // An unknown column turns every row into an error, even the row whose key P1 already
            // exists. The log holds one line per failed row.
            Assert.Equal((0, 0, 2), (frame.New_Object_Count, frame.Updated_Object_Count, frame.Error_Object_Count));
            Assert.Equal(2, frame.Import_Log_String.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Length);
            Assert.Contains("colour", frame.Import_Log_String);

            // a file that is not a workbook leaves its reason
            File.WriteAllText(Path.Combine(dir, "bad.xlsx"), "not a workbook");
            // The file is plain text, not a zip package. The counts go back to zero and the log
            // names the file and the reason.
            frame.Upload(Path.Combine(dir, "bad.xlsx"));
            Assert.Equal((0, 0, 0), (frame.New_Object_Count, frame.Updated_Object_Count, frame.Error_Object_Count));
            Assert.StartsWith("bad.xlsx could not be imported: ", frame.Import_Log_String);
        }

        [Fact]
        public void SafeConnect_IsFalse_WhenTheDatabaseDoesNotOpen()
        {
            // SafeConnect reports failure through connectionState instead of throwing, and the
            // helper is disposed after each check.
            using (Obnovik_SQL_Helper helper = sql.SafeConnect())
                Assert.True(helper.connectionState);

            // The database file is overwritten with text, so opening it is expected to fail.
            File.WriteAllText(Path.Combine(dir, "Obnovik-Server.dll"), "not a database");
            using (Obnovik_SQL_Helper helper = sql.SafeConnect())
                Assert.False(helper.connectionState);

            File.Delete(Path.Combine(dir, "Obnovik-Server.dll"));
            using (Obnovik_SQL_Helper helper = sql.SafeConnect())
                Assert.False(helper.connectionState);
            // With the file gone, SafeConnect still reports false and leaves no new database file
            // behind.
            Assert.False(File.Exists(Path.Combine(dir, "Obnovik-Server.dll")));
        }

        [Fact]
        public void Read_And_Execute_ThrowTheOpenError_WhenTheDatabaseDoesNotOpen()
        {
            File.Delete(Path.Combine(dir, "Obnovik-Server.dll"));
            // Unlike SafeConnect, Read and Execute throw the SqliteException of the failed open.
            Assert.Contains("unable to open database file", Assert.Throws<SqliteException>(() => sql.Read("SELECT 1")).Message);
            Assert.Contains("unable to open database file", Assert.Throws<SqliteException>(() => sql.Execute("DELETE FROM file")).Message);
        }

        // Runs in a domain whose config file is the program's: database and mail settings (pickup folder).
        private static void Check_Alerts()
        {
            // The calling domain sets "save"; when it is false, this pass stores no new alert and
            // only sends what is pending.
            if ((bool)AppDomain.CurrentDomain.GetData("save"))
            {
                // Statics belong to each AppDomain, so this reads the new domain's own
                // Obnovik_Object_List_BO.SQL, not the value the other tests assign.
                Obnovik_SQL sql = Obnovik_Object_List_BO.SQL;
                Obnovik_Alert_BO alert = new Obnovik_Alert_BO(sql.Get_New_Object_Code(Obnovik_Type.Alert), "Import error");
                alert.Alert_Type = (Obnovik_Alert_Type_BO)Obnovik_Object_List_BO.Get_Object(Obnovik_Type.Alert_Type, "Import_Error");
                alert.Object_Code = "File_1";
                alert.Creation_Date = DateTime.Now;
                sql.Save(alert);
            }
            // Update_Alerts runs before Send_Alert_Emails, which then mails what the update
            // collected.
            ASP_Window_Alerts alerts = new ASP_Window_Alerts("", "", "", null, null);
            alerts.Update_Alerts();
            alerts.Send_Alert_Emails();
        }

        [Fact]
        public void Alerts_AreMailedToTheirTypesAddress_Once()
        {
            string mails = Directory.CreateDirectory(Path.Combine(dir, "mails")).FullName;
            string config = Path.Combine(dir, "program.config");
            // With the SpecifiedPickupDirectory delivery method, each mail is written as a file
            // into the mails folder instead of being sent over SMTP.
            File.WriteAllText(config, "<configuration><connectionStrings><add name=\"Obnovik\" connectionString=\"Data Source=Obnovik-Server.dll\" /></connectionStrings>"
                + "<system.net><mailSettings><smtp deliveryMethod=\"SpecifiedPickupDirectory\" from=\"obnovik@localhost\"><specifiedPickupDirectory pickupDirectoryLocation=\""
                + mails + "\" /></smtp></mailSettings></system.net></configuration>");
            // ApplicationBase stays the test folder so the same assemblies load, while
            // ConfigurationFile swaps in the config written above.
            AppDomain domain = AppDomain.CreateDomain("alerts", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                domain.SetData("save", true);
                domain.DoCallBack(Check_Alerts);
                // After the first pass, Single requires exactly one mail file.
                string mail = File.ReadAllText(Directory.GetFiles(mails).Single());
                Assert.Contains("To: alerts@localhost", mail);
                Assert.Contains("Import error", mail);

                domain.SetData("save", false);
                domain.DoCallBack(Check_Alerts);
                // The second pass stores nothing new, and the folder still holds one file, so an
                // alert already mailed is not sent again.
                Assert.Single(Directory.GetFiles(mails));
            }
            finally
            {
                // The domain is unloaded in finally, so a failed assertion does not leave it
                // loaded.
                AppDomain.Unload(domain);
            }
        }
    }
}
