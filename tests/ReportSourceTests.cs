/*
 * Checks the report-source helpers of obnovik.util and obnovik.entities. modelDescription reads
 * and writes a model's XML config. util writes web data connector HTML and JS pages and ODC files,
 * taking their URLs from environment variables or locale.xml. newJsonReportSource and
 * createJsonReportSources fill a Hashtable keyed "model.schema". ODataEnv gives each test a
 * session, a fresh folder and the text logged for that session, which the tests search for
 * messages. Environment variable names carry a new GUID, so one test never sees another's values.
 * The "Log" collection keeps these tests from running in parallel with other tests in that
 * collection.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using obnovik.entities;
using obnovik.util;
using Xunit;

namespace Enterprise.Tests
{
    [Collection("Log")]
    public class ReportSourceTests
    {
        [Fact]
        public void ModelDescription_ReadSheetNamesAndSave()
        {
            string sess = ODataEnv.Session(), d = ODataEnv.Dir(), cf = d + "/model.xml";
            File.WriteAllText(cf, "<configuration><excel-interface><value>sax</value></excel-interface><ODataPublishing><value>FALSE</value></ODataPublishing>"
                + "<model><name>m.xlsx</name></model><results><name>r.xlsx</name></results><solver><trace-level>2</trace-level></solver>"
                + "<outputs><worktable><id>t1</id><name>Sheet One</name></worktable></outputs></configuration>");
            var md = new modelDescription(sess, "m", d, cf, null);
            Assert.True(md.getStatus());
            // The text "2" is read as the integer 2, and "FALSE" as the bool false.
            Assert.Equal(new object[] { "m.xlsx", "r.xlsx", "sax", false, 2 }, new object[] { md.getModelFileName(), md.getModelResultsFileName(), md.getXLInterface(), md.getODataPublishing(), md.getTraceLevel() });
            // "t1" resolves through its worktable to "Sheet One". "control" gives "Control" with
            // no worktable entry, and the unknown id "t9" gives null.
            Assert.Equal(new[] { "Sheet One", "Control", null }, new[] { md.getSheetName("t1"), md.getSheetName("control"), md.getSheetName("t9") });

            // After the setter and a save, a fresh modelDescription read from disk shows the new
            // flag, and every other value is unchanged.
            md.setODataPublishing(true);
            Assert.True(md.saveConfigFile());
            var back = new modelDescription(sess, "m", d, cf, null);
            Assert.Equal(new object[] { "m.xlsx", "r.xlsx", "sax", true, 2, "Sheet One" }, new object[] { back.getModelFileName(), back.getModelResultsFileName(), back.getXLInterface(), back.getODataPublishing(), back.getTraceLevel(), back.getSheetName("t1") });

            // This file never closes its configuration element and its trace level is not a
            // number. Its status is expected to be false.
            File.WriteAllText(cf, "<configuration><solver><trace-level>x</trace-level></solver>");
            Assert.False(new modelDescription(sess, "m", d, cf, null).getStatus());
            // The first case names a model folder that does not exist and the second a config file
            // that does not exist. Both give a false status, and the log contains "does not
            // exist".
            Assert.False(new modelDescription(sess, "m", d + "/none", d + "/model.xml", null).getStatus());
            Assert.False(new modelDescription(sess, "m", d, d + "/none.xml", null).getStatus());
            Assert.Contains("does not exist", ODataEnv.Logged(sess));
        }

        [Fact]
        public void ModelDescription_SaveAgainAfterAFailedSave()
        {
            string sess = ODataEnv.Session(), d = ODataEnv.Dir(), cf = d + "/model.xml";
            File.WriteAllText(cf, "<configuration><model><name>m.xlsx</name></model></configuration>");
            var md = new modelDescription(sess, "m", d, cf, null);
            md.setModelFileName("Umsatz \uD83D");   // a name cut inside a surrogate pair: the save fails while writing
            Assert.Throws<ArgumentException>(() => md.saveConfigFile());
            // The failed save leaves the object usable: a valid name saves, and the file read back
            // holds it.
            md.setModelFileName("m2.xlsx");
            Assert.True(md.saveConfigFile());
            Assert.Equal("m2.xlsx", new modelDescription(sess, "m", d, cf, null).getModelFileName());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void WriteTableauWDCFile(bool secured)
        {
            string d = ODataEnv.Dir();
            // The session is null here. The four .NET type names map to float, datetime, string
            // and int.
            util.writeTableauWDCFile(null, d + "/w.html", "Sales Q1", "http://wdc.test:8080",
                new ArrayList { "Amount", "When", "Name", "Qty" }, new ArrayList { "System.Double", "System.DateTime", "System.String", "System.Int32" }, secured);
            string html = File.ReadAllText(d + "/w.html");
            Assert.Contains("{ id: \"Amount\", alias: \"Amount\", dataType: tableau.dataTypeEnum.float },", html);
            Assert.Contains("{ id: \"When\", alias: \"When\", dataType: tableau.dataTypeEnum.datetime },", html);
            Assert.Contains("{ id: \"Name\", alias: \"Name\", dataType: tableau.dataTypeEnum.string },", html);
            // Field entries are separated by commas, and the last one ends with a newline instead.
            Assert.Contains("{ id: \"Qty\", alias: \"Qty\", dataType: tableau.dataTypeEnum.int }" + Environment.NewLine, html);
            // The service name "Sales Q1" appears in the script URL with its space encoded as "+".
            Assert.Contains("<script src=\"http://wdc.test:8080/share/webservices/Web.Entidad.Data.DataService.svc/Sales+Q1/js\">", html);
            // Only a secured page sets basic authentication, and only its w.js, written beside
            // w.html, has an init function.
            Assert.Equal(secured, html.Contains("tableau.authType = tableau.authTypeEnum.basic"));
            string js = File.ReadAllText(d + "/w.js");
            Assert.Contains("description: \"Sales Q1\"", js);
            Assert.Equal(secured, js.Contains("init: function"));
        }

        [Fact]
        public void CreateTableauWDCFile_UrlFromEnvironment_WithoutLicenceNoAuthentication()
        {
            // The path uses backslashes, and its top folder "app1" becomes part of the service
            // name in the URL.
            string sess = ODataEnv.Session(), d = ODataEnv.Dir(), inst = "I" + Guid.NewGuid().ToString("N"), path = d + "\\app1\\assets\\json\\stream.json";
            // The license folder exists but is empty, so "No license file found" is logged and the
            // page gets no authentication.
            Directory.CreateDirectory(d + "/CUB.pgy/license");
            var doc = new XmlDocument();
            doc.LoadXml("<r><results><head>Qty</head><body>System.Int32</body></results><results><head>Name</head></results></r>");
            // The path "d\no\json" logs "Dictionary could not be updated at" that path.
            util.createTableauWDCFile(sess, d + "/a.html", d + "\\no\\json", "orders", inst, d, doc);
            // Without SF_<inst>, no page is written, and the missing variable is logged.
            util.createTableauWDCFile(sess, d + "/a.html", path, "orders", inst, d, doc);
            Assert.False(File.Exists(d + "/a.html"));

            Environment.SetEnvironmentVariable("SF_" + inst, "8080");
            Environment.SetEnvironmentVariable("TABLEAU_WDC_HOST", "wdc.test");
            util.createTableauWDCFile(sess, d + "/b.html", path, "orders", inst, d, doc);
            Environment.SetEnvironmentVariable("TABLEAU_WDC_HOST", null);
            Environment.SetEnvironmentVariable("ACTIVE_DB_NAME_" + inst, "http://db.test");
            util.createTableauWDCFile(sess, d + "/c.html", path, "orders", inst, d, doc);
            string b = File.ReadAllText(d + "/b.html");
            // "app1/orders" is URL-encoded, so the slash appears as %2f.
            Assert.Contains("http://wdc.test:8080/share/webservices/Web.Entidad.Data.DataService.svc/app1%2forders/js", b);
            Assert.Contains("{ id: \"Qty\", alias: \"Qty\", dataType: tableau.dataTypeEnum.int }" + Environment.NewLine, b);
            // A results entry with no body element has no type and is left out of the page.
            Assert.DoesNotContain("\"Name\"", b);
            Assert.DoesNotContain("authType", b);
            Assert.Contains("http://db.test/share/webservices/", File.ReadAllText(d + "/c.html"));
            string logged = ODataEnv.Logged(sess);
            Assert.Contains("Dictionary could not be updated at " + d + "\\no\\json", logged);
            Assert.Contains("No license file found", logged);
            Assert.Contains("Environment variable SF_" + inst + " is not set", logged);
        }

        [Fact]
        public void CreateTableauWDCFileForAggregatedStreams_DataSourceFromEnvironment()
        {
            string sess = ODataEnv.Session(), d = ODataEnv.Dir(), inst = "A" + Guid.NewGuid().ToString("N");
            // Aggregated streams look for the license folder directly under d.
            Directory.CreateDirectory(d + "/license");
            var names = new ArrayList { "Qty" };
            var types = new ArrayList { "System.Int32" };
            // The process description comes from an environment variable named exactly inst.
            // Without it, nothing is written and the log says so.
            util.createTableauWDCFileForAggregatedStreams(sess, d + "/a.html", "s1.det", inst, d, names, types);
            Assert.False(File.Exists(d + "/a.html"));
            Assert.Contains("Process description: " + inst + " wasn't found", ODataEnv.Logged(sess));
            Environment.SetEnvironmentVariable(inst, "http://agg.test");
            util.createTableauWDCFileForAggregatedStreams(sess, d + "/a.html", "s1.det", inst, d, names, types);
            string html = File.ReadAllText(d + "/a.html");
            // The stream name "s1.det" is used unchanged in the URL.
            Assert.Contains("http://agg.test/share/webservices/Web.Entidad.Data.DataService.svc/s1.det/js", html);
            Assert.DoesNotContain("authType", html);
        }

        [Fact]
        public void CreateOdcFile_ConnectionFromEnvironmentOrLocale()
        {
            string sess = ODataEnv.Session(), d = ODataEnv.Dir(), inst = "O" + Guid.NewGuid().ToString("N"), path = d + "\\dsn1\\stream.xml";
            // With no DataSource or Connection variable, the first call logs the missing alias.
            // The "nopath" call logs "Invalid path: nopath". Neither writes a file.
            util.createOdcFile(sess, d + "/a.odc", path, "Orders", inst, d);
            util.createOdcFile(sess, d + "/a.odc", "nopath", "Orders", inst, d);
            Assert.False(File.Exists(d + "/a.odc"));
            Environment.SetEnvironmentVariable("Obnovik/Abc/DataSource/" + inst, "alias1");
            File.WriteAllText(d + "/locale.xml", "ODataEntityHost=odata.test\n");
            util.createOdcFile(sess, d + "/b.odc", path, "Orders", inst, d);
            // Once the Connection variable is set, c.odc uses it unchanged as both Source and
            // Alias.
            Environment.SetEnvironmentVariable("Obnovik/Abc/Connection/" + inst, "http://conn.test/svc");
            util.createOdcFile(sess, d + "/c.odc", path, "Orders", inst, d);

            var b = new XmlDocument();
            b.Load(d + "/b.odc");
            var c = new XmlDocument();
            c.Load(d + "/c.odc");
            // The title joins the folder that holds stream.xml, "dsn1", with the report name.
            Assert.Equal("dsn1/Orders", b.GetElementsByTagName("m_Title")[0].InnerText);
            Assert.Equal("Source=http://odata.test/alias1;Alias=http://odata.test/alias1", b.GetElementsByTagName("va:SEGVALUE")[0].InnerText);
            Assert.Equal("Source=http://conn.test/svc;Alias=http://conn.test/svc", c.GetElementsByTagName("va:SEGVALUE")[0].InnerText);
            string logged = ODataEnv.Logged(sess);
            Assert.Contains("Value for alias Obnovik/Abc/DataSource/" + inst + " not found", logged);
            Assert.Contains("Invalid path: nopath", logged);
        }

        /// <summary>A report source description as newJsonReportSource reads it.</summary>
        private static string JsonDesc(string file, string schema, string dataFile)
        {
            // A null schema leaves out the Schema element. The two Property entries give the
            // labels and Edm types the source stores.
            File.WriteAllText(file, "<Edmx>" + (schema == null ? "" : "<Schema>" + schema + "</Schema>") + "<EntityType>Orders</EntityType><DataFile>" + dataFile + "</DataFile>"
                + "<Property><Label>Qty</Label><Type>Edm.Int32</Type></Property><Property><Label>Name</Label><Type>Edm.String</Type></Property></Edmx>");
            return file;
        }

        [Fact]
        public void NewJsonReportSource()
        {
            string d = ODataEnv.Dir();
            Directory.CreateDirectory(d + "/m1");
            File.WriteAllText(d + "/m1/orders.json", "[]");
            var tab = new Hashtable();
            string desc = JsonDesc(d + "/a.json", "sales%20eu", "orders.json");
            // The schema "sales%20eu" is percent-decoded into the key "m1.sales eu", and the data
            // file is resolved inside the model folder d/m1.
            Assert.True(util.newJsonReportSource(d, "m1", desc, tab));
            var s = (obnovik.entities.jsonReportSource)tab["m1.sales eu"];
            Assert.Equal(new object[] { "m1", "Orders", d + "/m1/orders.json", "Qty,Name", "Edm.Int32,Edm.String" },
                new object[] { s.modelName, s.sourceType, s.fileName, string.Join(",", s.attributeLabels.ToArray()), string.Join(",", s.attributeTypes.ToArray()) });
            // The same description again gives false, since its key is already in the table.
            Assert.False(util.newJsonReportSource(d, "m1", desc, tab));
            Assert.True(util.newJsonReportSource(d, "m1", d + "/none.json", tab));
            // Without a Schema the call gives false. With a missing data file the call also gives
            // false and adds no entry.
            Assert.False(util.newJsonReportSource(d, "m1", JsonDesc(d + "/b.json", null, "orders.json"), tab));
            Assert.False(util.newJsonReportSource(d, "m1", JsonDesc(d + "/c.json", "other", "none.json"), tab));
            Assert.False(tab.ContainsKey("m1.other"));
        }

        [Fact]
        public void NewJsonReportSource_RetryOnceTheDataFileIsThere()
        {
            string d = ODataEnv.Dir();
            Directory.CreateDirectory(d + "/m1");
            var tab = new Hashtable();
            string desc = JsonDesc(d + "/a.json", "s", "orders.json");
            // The first call fails because orders.json is missing and stores nothing, so once the
            // file exists the same description is accepted.
            Assert.False(util.newJsonReportSource(d, "m1", desc, tab));
            File.WriteAllText(d + "/m1/orders.json", "[]");
            Assert.True(util.newJsonReportSource(d, "m1", desc, tab));
            Assert.Equal(d + "/m1/orders.json", ((obnovik.entities.jsonReportSource)tab["m1.s"]).fileName);
        }

        [Fact]
        public void CreateJsonReportSources_PublishedAndUnpublishedStreams()
        {
            string sess = ODataEnv.Session(), d = ODataEnv.Dir(), home = d + "/home", inst = "J" + Guid.NewGuid().ToString("N");
            // EADHOME_<inst> names the root under which client/modeles and client/odataConfig are
            // found.
            Environment.SetEnvironmentVariable("EADHOME_" + inst, d);
            Directory.CreateDirectory(d + "/client/modeles/reporting/rs/jsonReportSource");
            Directory.CreateDirectory(d + "/client/odataConfig");
            File.Copy(ODataEnv.UsersFile(d, ODataEnv.Privileges("pub", "bob", 2)), d + "/client/modeles/reporting/rs/jsonReportSource/instancesConfig.xml");
            // Registers home as an OData directory, so each of its subfolders, "pub" and "unpub",
            // is read as a stream.
            new odataStreamsConfig(sess, d + "/client/odataConfig/odataStreamsConfig.xml", true).addOdataDirectory(home);
            foreach (var stream in new[] { "pub", "unpub" })
            {
                Directory.CreateDirectory(home + "/" + stream + "/config");
                Directory.CreateDirectory(home + "/" + stream + "/reportingUrl/modeledatasources");
                File.WriteAllText(home + "/" + stream + "/config/instanceConfig.xml", "<configuration><ODataPublishing><value>" + (stream == "pub" ? "TRUE" : "FALSE") + "</value></ODataPublishing></configuration>");
                File.WriteAllText(home + "/" + stream + "/orders.json", "[]");
                JsonDesc(home + "/" + stream + "/reportingUrl/modeledatasources/a.json", "ns", "orders.json");
            }

            var tab = new Hashtable();
            // Unsecured, only the stream whose ODataPublishing is TRUE is kept, under the key
            // "pub.ns".
            Assert.True(util.createJsonReportSources(inst, tab, false, null, "en-US"));
            Assert.Equal(new[] { "pub.ns" }, new ArrayList(tab.Keys).ToArray());
            tab.Clear();
            // Secured, with the privileges file copied above, user "bob" gets no source at all.
            Assert.True(util.createJsonReportSources(inst, tab, true, "bob", "en-US"));
            Assert.Empty(tab);
            // An instance with no EADHOME variable gives false.
            Assert.False(util.createJsonReportSources("none" + inst, tab, false, null, "en-US"));
        }
    }
}
