/*
 * Drives the service program's import and alert jobs through its own classes. Each test works in a
 * new temp folder, which the constructor creates and Dispose deletes. Configure writes an import
 * configuration XML into that folder's Config subfolder and reads it back through AbstractProgram,
 * picking the entry by the database key that Init_Obnovik_Db returns. Services are started and
 * stopped by calling ServiceBase's protected OnStart and OnStop through reflection. The tests then
 * check moved files, database rows, log text and, for alerts, mail files written into a folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using ObnovikWeb;
using WindowsService_WELRATIX;
using Xunit;

namespace Enterprise.Tests
{
    // The service program's jobs through its own classes. Its Config folder is written in a temp folder and
    // named as Program names it (Windows separators); the log goes where ChangeLogFile points the program's log4net.
    [Collection("Obnovik_Object_List_BO.SQL")]
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// The program's own config next to the test binaries: the static constructor loads log4net
        /// settings from it, and the alert test copies it with the mail folder replaced.
        /// </summary>
        private static readonly string programConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WindowsService_WELRATIX.exe.config");
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own random folder; the
        /// field initializer creates it before the constructor body runs.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private readonly string config;
        private readonly string log;

        static ServiceTests()
        {
            log4net.Config.XmlConfigurator.Configure(new FileInfo(programConfig));
        }

        public ServiceTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "Config"));
            // Built with backslashes and a trailing separator, because the code appends file names
            // straight onto it, as in config + "WELRATIX_Import-Config.xml".
            config = dir + "\\Config\\";
            log = Path.Combine(dir, "service.log");
            // Points the program's log at a file inside this test's folder, so the log assertions
            // read what this test produced.
            AbstractProgram.ChangeLogFile(log);
        }

        /// <summary>
        /// The recursive delete removes the Config folder, the database, the moved import files and
        /// the log together.
        /// </summary>
        public void Dispose() => Directory.Delete(dir, true);

        // What mono-service calls
        private static void Call(ServiceBase service, string method) =>
            typeof(ServiceBase).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, method == "OnStart" ? new object[] { null } : null);

        /// <summary>
        /// Writes the array as a sheet named "Product" and fails the test at once if the writer
        /// reports failure; in every use below the first row is the header.
        /// </summary>
        private static void Xlsx(string folder, string name, object[,] data) =>
            Assert.True(obnovik.entities.util.writeDataToOpenXml("", Path.Combine(folder, name), "Product", data));

        // The program's database and a configuration of these elements, read as the program reads it
        private Obnovik_Service_Configuration Configure(string elements)
        {
            // Each call replaces the whole file; the elements go inside the single Configuration
            // named Obnovik-Server.dll.
            File.WriteAllText(Path.Combine(dir, "Config", "WELRATIX_Import-Config.xml"), "<Configurations><Configuration name=\"Obnovik-Server.dll\">" + elements + "</Configuration></Configurations>");
            // Init_Obnovik_Db sets up the database in the Config folder and returns the key that
            // selects this configuration from the parsed list, so it must run before the lookup.
            return AbstractProgram.Get_Configuration_List(config + "WELRATIX_Import-Config.xml")[AbstractProgram.Init_Obnovik_Db(config)];
        }

        [Fact]
        public void Start_WritesTheConfigFolder_ReadsTheConfiguration_AndNamesBothServices()
        {
            // Together, these two calls leave exactly the three files listed in the assertion
            // below.
            string database = AbstractProgram.Init_Obnovik_Db(config);
            Obnovik_Service_Configuration configuration = AbstractProgram.Init_Obnovik_Config(config)[database];

            Assert.Equal(new[] { "Obnovik-Server-Config.exe.config", "Obnovik-Server.dll", "WELRATIX_Import-Config.xml" },
                Directory.GetFiles(Path.Combine(dir, "Config")).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
            // The file these calls write has no timer elements, so both timers come out as 60000
            // and the cron pattern is null.
            Assert.Equal(("60000", "60000", null), (configuration.alertTimer, configuration.importTimer, configuration.importCronTimer));
            Assert.Equal(new Dictionary<string, string> { { "Import_Product", "Import/Product" } }, configuration.importMappings);
            Assert.Equal("WELRATIX_Import_Service", new Service_WELRATIX_Import("", configuration, config).ServiceName);
            Assert.Equal("Service_WELRATIX", new Service_WELRATIX(config).ServiceName);
            Assert.Contains("Este é o caminho do config: " + config, File.ReadAllText(log));
        }

        [Fact]
        public void Init_Obnovik_Db_LogsWhyTheDatabaseCouldNotBeWritten()
        {
            // The Missing folder does not exist, so the database cannot be written; the log must
            // show the folder, then the exception type on the next line.
            AbstractProgram.Init_Obnovik_Db(dir + "\\Missing\\");
            Assert.Contains("Init_Obnovik_Db - workingDirectory: " + dir + "\\Missing\\" + Environment.NewLine + "System.IO.DirectoryNotFoundException", File.ReadAllText(log));
        }

        // The program itself, started with a service name of its own (it logs the name beside the exe)
        [Fact]
        public void Program_TakesTheNameOfItsServiceNameOption()
        {
            // A fresh name per run, because the log file next to the exe is not removed between
            // runs and an old line could otherwise match.
            string bin = AppDomain.CurrentDomain.BaseDirectory, name = "Named" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(bin, "Config"));
            // The name is appended directly after /ServiceName with no separator; the process must
            // exit within 60 seconds.
            using (Process program = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "WindowsService_WELRATIX.exe") + "\" /ServiceName" + name) { UseShellExecute = false }))
                Assert.True(program.WaitForExit(60000));
            Assert.Contains("Load Success: " + name + Environment.NewLine, File.ReadAllText(Path.Combine(bin, "Obnovik-Service_WELRATIX_Import-Log.log")));
        }

        [Fact]
        public void Import_SendsFilesToDoneOrError_SavesAnAlertForImportErrors_AndRefusesAFolderWithoutFrame()
        {
            string product = Directory.CreateDirectory(Path.Combine(dir, "Product")).FullName;
            string other = Directory.CreateDirectory(Path.Combine(dir, "Other")).FullName;
            // Two import entries: Import_Product has a matching import frame and Import_Other has
            // none, which makes the service refuse that folder (see the last log assertion).
            Obnovik_Service_Configuration configuration = Configure("<IMPORT_NAME>Import_Product</IMPORT_NAME><IMPORT_PATH>" + product + "</IMPORT_PATH><IMPORT_NAME>Import_Other</IMPORT_NAME><IMPORT_PATH>" + other + "</IMPORT_PATH>");
            Xlsx(product, "good.xlsx", new object[,] { { "code", "name", "price" }, { "P1", "Pen", 1.5 }, { "P2", "Ink", 2.0 } });
            Xlsx(product, "bad.xlsx", new object[,] { { "code", "name" }, { "P3", "Red pen" }, { null, "Lost" } });
            Xlsx(other, "any.xlsx", new object[,] { { "code" }, { "X1" } });

            // Runs one pass of the scheduler loop directly, without starting the service.
            new Service_WELRATIX_Import("", configuration, config).RunSchedulerLoop();

            Assert.True(File.Exists(Path.Combine(product, "Done", "good.xlsx")));
            Assert.True(File.Exists(Path.Combine(product, "Error", "bad.xlsx")));
            Assert.True(File.Exists(Path.Combine(other, "Error", "any.xlsx")));
            // GetFiles would throw on a missing folder, so the Archive folder must exist but stay
            // empty.
            Assert.Empty(Directory.GetFiles(Path.Combine(product, "Archive")));
            Obnovik_SQL sql = Obnovik_Object_List_BO.SQL;
            // Three products in all come from the Product files, while the log reports 2 new
            // records for good.xlsx.
            Assert.Equal(3L, sql.Read("SELECT COUNT(*) FROM product")[0][0]);
            // Exactly one alert row, joined to its file row through object_code, names bad.xlsx
            // with the line-3 message.
            Assert.Equal(new object[] { "Import_Error", "bad.xlsx", "Import error: a file could not be imported: Line 3: no value in key column 'code'" },
                sql.Read("SELECT alert.alert_type, file.name, alert.description FROM alert JOIN file ON file.code = alert.object_code").Single());
            string text = File.ReadAllText(log);
            Assert.Contains("Done processing 2 new record(s)", text);
            Assert.Contains("Unallowed attempt to read Import_Other, no import frame found.", text);
        }

        [Theory]
        [InlineData("IMPORT_CRON_PATTERN", "0/1 * * * * ?")]
        [InlineData("IMPORT_TIMER", "200")]
        public void Import_RunsOnItsCronOrTimer_UntilStopped(string schedule, string value)
        {
            // No frame has this folder's key: each file it imports goes to Error
            string folder = Directory.CreateDirectory(Path.Combine(dir, schedule)).FullName;
            // Each case sets a single schedule element, either a cron pattern firing every second
            // or a 200 ms timer, and uses its own folder and import name.
            Service_WELRATIX_Import service = new Service_WELRATIX_Import("", Configure("<" + schedule + ">" + value + "</" + schedule + "><IMPORT_NAME>" + schedule + "</IMPORT_NAME><IMPORT_PATH>" + folder + "</IMPORT_PATH>"), config);

            // Starting the service arms the schedule; a.xlsx is empty and no frame matches this
            // import name, so a tick moves it to Error within the 5 seconds allowed.
            Call(service, "OnStart");
            File.WriteAllText(Path.Combine(folder, "a.xlsx"), "");
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(folder, "Error", "a.xlsx")), 5000));
            Call(service, "OnStop");
            // The pause lets a tick already under way finish before b.xlsx appears.
            Thread.Sleep(500);
            File.WriteAllText(Path.Combine(folder, "b.xlsx"), "");
            // 1500 ms spans more than one cron second or seven 200 ms ticks, so b.xlsx still being
            // in place shows that no tick ran after OnStop.
            Thread.Sleep(1500);
            Assert.True(File.Exists(Path.Combine(folder, "b.xlsx")));
        }

        /// <summary>
        /// Statics belong to each AppDomain, so this field is set and read inside the service
        /// domain by the two DoCallBack methods.
        /// </summary>
        private static ServiceBase alertService;

        // In a domain whose config file is the program's own (mail settings), the services are made as Program makes them
        private static void Start_Alert_Service()
        {
            // DoCallBack passes no arguments, so the Config folder path travels as domain data.
            string config = (string)AppDomain.CurrentDomain.GetData("config");
            // The import service object is built but not kept; only the alert service is started.
            new Service_WELRATIX_Import("", AbstractProgram.Get_Configuration_List(config + "WELRATIX_Import-Config.xml")[Path.Combine(config, "Obnovik-Server.dll")], config);
            alertService = new Service_WELRATIX(config);
            Call(alertService, "OnStart");
        }

        private static void Stop_Alert_Service() => Call(alertService, "OnStop");

        [Fact]
        public void Alerts_AreMailedAtStartAndOnTheTimer_EachOnce()
        {
            // A 200 ms alert timer; Configure also creates the database that the alerts are saved
            // into.
            Configure("<ALERT_TIMER>200</ALERT_TIMER>");
            Obnovik_SQL sql = new Obnovik_SQL(Path.Combine(dir, "Config", "Obnovik-Server-Config.exe.config"));
            // Alerts saved this way differ only in their code and creation time.
            Action<string> save = code => sql.Execute("INSERT INTO alert (code, description, alert_type, object_code, creation_date) VALUES (@p0, 'Import error', 'Import_Error', 'File_1', @p1)", code, DateTime.Now);
            string mails = Directory.CreateDirectory(Path.Combine(dir, "mails")).FullName;
            // A copy of the program's config with its mail folder replaced by this test's folder,
            // so sent mails land there as files.
            File.WriteAllText(Path.Combine(dir, "program.config"), File.ReadAllText(programConfig).Replace("/tmp/Obnovik-Mails", mails));
            // A domain's configuration file is fixed when the domain is created, so the program's
            // mail settings need a new domain.
            AppDomain domain = AppDomain.CreateDomain("service", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = Path.Combine(dir, "program.config") });
            domain.SetData("config", config);
            try
            {
                save("Alert_1");
                // Alert_1 is saved before start, and the single mail is read right after OnStart
                // returns, so starting mails pending alerts.
                domain.DoCallBack(Start_Alert_Service);
                Assert.Contains("To: alerts@localhost", File.ReadAllText(Directory.GetFiles(mails).Single()));

                save("Alert_2");
                // Alert_2 is saved after start, so a timer tick must produce the second mail.
                Assert.True(SpinWait.SpinUntil(() => Directory.GetFiles(mails).Length == 2, 5000));
                // After another second of ticks there are still two mails, exactly one of them for
                // Alert_2: each alert is mailed once.
                Thread.Sleep(1000);
                Assert.Single(Directory.GetFiles(mails), m => File.ReadAllText(m).Contains("Obnovik alert Alert_2:"));
                Assert.Equal(2, Directory.GetFiles(mails).Length);
                domain.DoCallBack(Stop_Alert_Service);
            }
            finally
            {
                // In finally, so the domain is unloaded even when an assertion fails.
                AppDomain.Unload(domain);
            }
        }
    }
}
