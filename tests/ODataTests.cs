using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using obnovik.util;
using SpecialSettings;
using Xunit;
using util = obnovik.entities.util;

namespace Enterprise.Tests
{
    /// <summary>Temp folders, a session whose logged errors can be read back, and the encrypted files the library reads.</summary>
    internal static class ODataEnv
    {
        internal static string Dir()
        {
            string d = Path.Combine(Path.GetTempPath(), "odt" + Guid.NewGuid().ToString("N").Substring(0, 12));
            Directory.CreateDirectory(d);
            return d;
        }

        internal static string Session()
        {
            lock (typeof(ODataEnv)) { if (!Log.isOpen()) Log.Open(Dir(), null, 1); }
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>The messages shown for a session (info, warnings, errors).</summary>
        internal static string Logged(string sess) => Log.getMessages()?[sess] is Queue q ? string.Join("\n", q.ToArray()) : "";

        /// <summary>A users file as users.cs reads it (AES), holding only model privileges.</summary>
        internal static string UsersFile(string dir, string privileges)
        {
            string f = dir + "/users.xml";
            Aes aes = Aes.Create();
            using (var w = new StreamWriter(new CryptoStream(File.Create(f), aes.CreateEncryptor(Encoding.ASCII.GetBytes("KEY_PLACEHOLDER1"), Encoding.ASCII.GetBytes("IV_PLACEHOLDER01")), CryptoStreamMode.Write)))
                w.Write("<Users>" + privileges + "</Users>");
            return f;
        }

        internal static string Privileges(string model, string user, int mode) =>
            "<PrivilegeList><ModelName>" + model + "</ModelName><Privilege><UserName>" + user + "</UserName><Mode>" + mode + "</Mode></Privilege></PrivilegeList>";

        /// <summary>An OData data source description (type, id, data file, date, columns as attribute filters and as items) and its data file.</summary>
        internal static string Source(string dir, string name, string id, string date, params string[] attributes)
        {
            File.WriteAllText(dir + "/" + name + ".det", "c0\n" + name + "\n");
            string f = dir + "/" + name + ".xml", columns = string.Concat(attributes.Select((a, i) => "<name>c" + i + "</name><attribute>" + a + "</attribute>|"));
            File.WriteAllText(f, "<ds><type>odata</type><id>" + id + "</id><dataFile>" + name + ".det</dataFile><date>" + date + "</date>"
                + string.Concat(columns.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(a => "<attributeFilters>" + a + "</attributeFilters><item>" + a + "</item>")) + "</ds>");
            return f;
        }
    }

    [Collection("Log")]
    public class ODataTests
    {
        [Fact]
        public void StreamsConfig_DirectoriesCustomDirectoryAndStreams_SaveAndLoad()
        {
            string sess = ODataEnv.Session(), d = ODataEnv.Dir(), cf = d + "/odataStreamsConfig.xml";
            var c = new odataStreamsConfig(sess, cf, true);
            Assert.True(c.addOdataDirectory(d + "/a&b"));
            Assert.True(c.addOdataDirectory(d + "/x"));
            Assert.False(c.addOdataDirectory(d + "/x"));
            Assert.True(c.removeOdataDirectory(d + "/x"));
            Assert.False(c.removeOdataDirectory(d + "/x"));
            Assert.True(c.changeCustomOdataDirectory(d + "/custom"));
            Assert.True(c.addCustomOdataStream("s1", new ArrayList { d + "/m1.src.xml", d + "/am1.src.xml" }));
            Assert.False(c.addCustomOdataStream("s1", new ArrayList()));
            Assert.False(c.addCustomOdataStream("a/b", new ArrayList()));
            Assert.True(c.addCustomOdataStream("empty", new ArrayList()));
            Assert.True(c.renameModelIntoCustomOdataStream("m1", "m2"));
            c.checkOrphanedStreams();
            Assert.DoesNotContain("odataStreamDir", File.ReadAllText(cf));

            var back = new odataStreamsConfig(sess, cf);
            Assert.True(back.getStatus());
            Assert.Equal(new[] { d + "/a&b" }, back.getOdataDirectories().Cast<string>());
            Assert.Equal(d + "/custom", back.getCustomOdataDirectory());
            var s = Assert.Single(back.getCustomOdataStreams().Cast<customStreamConfig>());
            Assert.Equal("s1", s.getName());
            Assert.Equal(new[] { d + "/m2.src.xml", d + "/am1.src.xml" }, s.getFileList().Cast<string>());
            string logged = ODataEnv.Logged(sess);
            Assert.Contains("is already listed", logged);
            Assert.Contains("invalid character", logged);

            Assert.True(back.resetOdataDirectories());
            Assert.Empty(new odataStreamsConfig(sess, cf).getOdataDirectories());
            Assert.True(new odataStreamsConfig(sess, d + "/none.xml").getStatus());
            File.WriteAllText(cf, "<odataStreamsConfig/>");
            Assert.False(new odataStreamsConfig(sess, cf).getStatus());
        }

        [Fact]
        public void StreamsConfig_FilesInAStream()
        {
            string sess = ODataEnv.Session(), d = ODataEnv.Dir();
            var c = new odataStreamsConfig(sess, d + "/cfg.xml", true);
            c.changeCustomOdataDirectory(d);
            string f1 = ODataEnv.Source(d, "f1", "ID", "2024-01-02", "int"), f2 = ODataEnv.Source(d, "f2", "ID", "2024-01-03", "int");
            c.addCustomOdataStream("s", new ArrayList { f1 });
            Directory.CreateDirectory(d + "/s");

            Assert.Equal("", c.addFileToCustomOdataStream("s", f2));
            Assert.False(Directory.Exists(d + "/s"));
            Assert.StartsWith("file:" + f2 + ":already in stream", c.addFileToCustomOdataStream("s", f2));
            Assert.Equal("Data stream t not found.", c.addFileToCustomOdataStream("t", f2));
            Assert.Contains("does not match id", c.addFileToCustomOdataStream("s", ODataEnv.Source(d, "f3", "OTHER", "2024-01-03", "int")));
            Assert.Equal(3, new odataStreamsConfig(sess, d + "/cfg.xml").getCustomOdataStreams().Cast<customStreamConfig>().Single().getFileList().Count);

            Assert.True(c.deleteFileFromCustomOdataStream("s", f2));
            Assert.True(c.deleteFileFromCustomOdataStream("s", f2));
            Assert.False(c.deleteFileFromCustomOdataStream("t", f2));
            Assert.Equal(new[] { f1, d + "/f3.xml" }, new odataStreamsConfig(sess, d + "/cfg.xml").getCustomOdataStreams().Cast<customStreamConfig>().Single().getFileList().Cast<string>());
            Assert.True(c.removeCustomOdataStream("s"));
            Assert.False(c.removeCustomOdataStream("s"));
            Assert.Contains("does not contain file", ODataEnv.Logged(sess));
        }

        [Fact]
        public void StreamsConfig_AttributeFilters()
        {
            string sess = ODataEnv.Session(), d = ODataEnv.Dir();
            var c = new odataStreamsConfig(sess, d + "/cfg.xml", true);
            c.changeCustomOdataDirectory(d);
            c.addCustomOdataStream("s", new ArrayList { d + "/f.xml" });
            Directory.CreateDirectory(d + "/s");
            File.WriteAllText(d + "/s/s-config.xml", "<c><attributeFilters><name>A</name></attributeFilters><attributeFilters><name>B</name><file>on</file></attributeFilters></c>");

            Hashtable h = c.getCustomStreamAttributes("s");
            Assert.Equal(new object[] { false, true }, new[] { h["A"], h["B"] });
            c.setCustomStreamAttributeFilter("s", new attributeFilter("A", true));
            c.setCustomStreamAttributeFilter("s", new attributeFilter("Z", true));
            h = c.getCustomStreamAttributes("s");
            Assert.Equal(new object[] { true, true }, new[] { h["A"], h["B"] });
            c.setCustomStreamAttributeFilters("s", new Hashtable { { "A", false } });
            h = c.getCustomStreamAttributes("s");
            Assert.Equal(new object[] { false, true }, new[] { h["A"], h["B"] });
            string logged = ODataEnv.Logged(sess);
            Assert.Contains("Attribute filter not found in stream configuration: Z.", logged);
            Assert.Contains("Attribute filter not found in stream configuration: B.", logged);

            Assert.Null(c.getCustomStreamAttributes("t"));
            File.WriteAllText(d + "/s/s-config.xml", "<c><attributeFilters><name>A</name><file>maybe</file></attributeFilters></c>");
            Assert.Null(c.getCustomStreamAttributes("s"));
            File.WriteAllText(d + "/s/s-config.xml", "<c><attributeFilters><name>A</name></attributeFilters><attributeFilters><name>A</name></attributeFilters></c>");
            Assert.Null(c.getCustomStreamAttributes("s"));
        }

        [Theory]
        [InlineData("ID", "ID", "int", "2024-01-02", null, "")]
        [InlineData("000000000000a", "000000000000b", "int", "2024-01-02", "on", "")]
        [InlineData("ID", "OTHER", "int", "2024-01-02", null, "does not match id")]
        [InlineData("ID", "ID", "string", "2024-01-02", null, "Attribute 0 of")]
        [InlineData("ID", "ID", "int", "someday", null, "invalid date someday")]
        [InlineData("ID", "ID", "int,int", "2024-01-02", null, "has 2 attributes")]
        [InlineData("ID", "ID", "int", "2024-01-02", "maybe", "invalid attribute filter value")]
        public void CheckCustomStreamConfig_MatchingAndMismatchingFiles(string id1, string id2, string attributes2, string date2, string filter, string expected)
        {
            string sess = ODataEnv.Session(), d = ODataEnv.Dir();
            var c = new odataStreamsConfig(sess, d + "/cfg.xml", true);
            var csc = new customStreamConfig(sess, "s", new ArrayList { ODataEnv.Source(d, "f1", id1, "2024-01-01", "int"), ODataEnv.Source(d, "f2", id2, date2, attributes2.Split(',')) });
            if (filter != null)
            {
                Directory.CreateDirectory(d + "/s");
                File.WriteAllText(d + "/s/s-config.xml", "<c><attributeFilters><name>c0</name><file>" + filter + "</file></attributeFilters></c>");
            }

            string msg = c.checkCustomStreamConfig(d, csc);
            if (expected == "") Assert.Equal("", msg);
            else { Assert.Contains(expected, msg); Assert.Contains(expected, ODataEnv.Logged(sess)); }
        }

        [Fact]
        public void CheckCustomStreamConfig_MissingFiles()
        {
            string sess = ODataEnv.Session(), d = ODataEnv.Dir();
            var c = new odataStreamsConfig(sess, d + "/cfg.xml", true);
            string f = ODataEnv.Source(d, "f1", "ID", "2024-01-01");
            Assert.Contains("Internal configuration not loaded", c.checkCustomStreamConfig(d, new customStreamConfig(sess, "s", new ArrayList { d + "/nofile.xml" })));
            File.Delete(d + "/f1.det");
            Assert.Contains("f1.det: Internal configuration not loaded", c.checkCustomStreamConfig(d, new customStreamConfig(sess, "s", new ArrayList { f })));
        }

        [Fact]
        public void GetCustomStreamCfg_ModelsLowestPrivilegeAndInvalidFilesDropped()
        {
            string sess = ODataEnv.Session(), d = ODataEnv.Dir(), models = d + "/models", custom = d + "/custom";
            char s = (char)customODataSpecialSettings.S;
            Directory.CreateDirectory(models);
            Directory.CreateDirectory(custom + "/st");
            var files = new ArrayList();
            foreach (var m in new[] { "m1", "m2", "m3" })
            {
                Directory.CreateDirectory(d + "/" + m + "/OData");
                if (m != "m3") File.WriteAllText(models + "/" + m + customODataSpecialSettings.TRC, "");
                File.WriteAllText(d + "/" + m + "/OData/c.xml", "<c><" + customODataSpecialSettings.MODELS + ">sales</" + customODataSpecialSettings.MODELS + "><"
                    + customODataSpecialSettings.MODEL + ">" + m + "-label</" + customODataSpecialSettings.MODEL + "></c>");
                files.Add(d + s + m + s + "OData" + s + "c.xml");
            }
            files.Add(d + "/m1/c.xml");
            users u = new users(ODataEnv.UsersFile(d, ODataEnv.Privileges("m1", "bob", 6) + ODataEnv.Privileges("m2", "bob", 4)), null);
            var csc = new customStreamConfig(sess, "st", files);
            var save = new ArrayList();

            customStreamCfg cfg = csc.getCustomStreamCfg(models, "bob", u, custom, save);
            Assert.Equal(new[] { "m1:m1-label", "m2:m2-label" }, cfg.getModelInstanceList().Select(mi => mi.getModelName() + ":" + mi.getModelLabel()));
            Assert.Equal(4, cfg.getPrivilegeLevel());
            Assert.Equal("sales", cfg.getDataType());
            Assert.Equal("new", cfg.getStatus());
            Assert.Equal(2, csc.getFileList().Count);
            Assert.Equal(true, save[0]);
            Assert.False(Directory.Exists(custom + "/st"));
            Assert.Contains("is not in a model directory", ODataEnv.Logged(sess));

            File.WriteAllText(custom + "/st.xml", "");
            Assert.Equal("saved", csc.getCustomStreamCfg(models, "root", u, custom, null).getStatus());
            Assert.Equal(7, csc.getCustomStreamCfg(models, "root", u, custom, null).getPrivilegeLevel());
            File.WriteAllText(d + "/m2/OData/c.xml", "<c><" + customODataSpecialSettings.MODELS + ">other</" + customODataSpecialSettings.MODELS + "></c>");
            Assert.Null(csc.getCustomStreamCfg(models, "bob", u, custom, null));
        }

        [Fact]
        public void AggregatedStreamFiles_SplitFile_DumpMessages()
        {
            string sess = ODataEnv.Session(), d = ODataEnv.Dir();
            Directory.CreateDirectory(d + "/src");
            File.WriteAllText(d + "/a.det", "H1;H2\n1;2\n");
            File.WriteAllText(d + "/b.det", "H1;H2\n3;4\n5;6\n");
            File.WriteAllText(d + "/src.tmp", "");
            var doc = new XmlDocument();
            doc.LoadXml("<datasource/>");
            util.createAggregatedStreamFiles_th(sess, "src", d, new ArrayList { d + "/a.det", d + "/missing.det", d + "/b.det" }, doc, d + "/src/src.tds");
            Assert.Equal(new[] { "H1;H2", "1;2", "3;4", "5;6" }, File.ReadAllLines(d + "/src/src.det"));
            Assert.Contains("<datasource />", File.ReadAllText(d + "/src/src.tds"));
            Assert.False(File.Exists(d + "/src.tmp"));
            Assert.Contains("Could not locate data file: " + d + "/missing.det", ODataEnv.Logged(sess));

            Directory.CreateDirectory(d + "/rep/files");
            File.WriteAllText(d + "/rep/files/globalset.9.xml", "stale");
            File.WriteAllLines(d + "/globalset.xml", Enumerable.Range(0, 12001).Select(i => "l" + i));
            util.splitFile(sess, d + "/rep", d + "/globalset.xml");
            Assert.Equal(new[] { 5001, 5000, 2000 }, new[] { 1, 2, 3 }.Select(n => File.ReadAllLines(d + "/rep/files/globalset." + n + ".xml").Length));
            Assert.Equal("l5001", File.ReadAllLines(d + "/rep/files/globalset.2.xml")[0]);
            Assert.False(File.Exists(d + "/rep/files/globalset.9.xml"));
            util.splitFile(sess, d + "/norep", d + "/globalset.xml");

            util.dumpMessages(sess, new List<string> { "one", "two" }, d);
            Assert.Equal(new[] { "one", "two" }, File.ReadAllLines(d + "/web.messages.txt"));
            util.dumpMessages(sess, new List<string> { "one" }, d + "/nolog");
            string logged = ODataEnv.Logged(sess);
            Assert.Contains("Could not locate directory: " + d + "/norep", logged);
            Assert.Contains("Could not locate log directory: " + d + "/nolog", logged);
        }

        [Fact]
        public void GetExternalSourceType()
        {
            string sess = ODataEnv.Session();
            var cases = new[]
            {
                ("https://team.sp.local/sites/x", Log.HTTP_DIR_SHAREPOINT), ("http://files.example/data.csv", Log.CSV_DIR),
                ("c:\\data\\a.txt", Log.CSV_DIR), ("a.TSV", Log.CSV_DIR), ("a.dat", Log.CSV_DIR), ("a.json", Log.JSON_DIR), ("a.js", Log.JSON_DIR),
                ("?$filter=x eq 1", Log.GLOBAL_SET_TYPE), (Log.EXTERNAL_SP_SOURCE_XML + "list", Log.XML_DIR),
                ("http://host.test/odata/Orders", Log.HTTP_DIR), ("Orders", Log.GLOBAL_ENTITY_TYPE), ("http://", null),
            };
            Assert.Equal(cases.Select(c => c.Item2), cases.Select(c => util.getExternalSourceType(sess, c.Item1)));
            Assert.Contains("Error determining external source type", ODataEnv.Logged(sess));
        }

        [Fact]
        public void CheckCustomODataSources_MergesMatchingFilesAndRefusesMismatch()
        {
            string sess = ODataEnv.Session(), d = ODataEnv.Dir(), va = d + "/va", path = d + "/out", inst = "C" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(va);
            Directory.CreateDirectory(path + "/old/Sources");
            Directory.CreateDirectory(path + "/keep/data");
            var c = new odataStreamsConfig(sess, va + "/OData.json", true);
            c.addCustomOdataStream("s", new ArrayList { ODataEnv.Source(d, "f1", "ID", "2024-01-02", "System.Int32", "System.Double"), ODataEnv.Source(d, "f2", "ID", "2024-01-03", "System.Int32", "System.Double") });
            c.addCustomOdataStream("bad", new ArrayList { ODataEnv.Source(d, "f3", "ID", "2024-01-02", "System.Int32"), ODataEnv.Source(d, "f4", "OTHER", "2024-01-02", "System.Int32") });
            Environment.SetEnvironmentVariable(inst, "http://agg.test");

            Assert.True(util.checkCustomODataSources(sess, path, va, inst, "de-DE"));
            for (int i = 0; i < 100 && File.Exists(path + "/s.tmp"); i++) Thread.Sleep(100);
            Assert.Equal(new[] { "c0", "f1", "f2" }, File.ReadAllLines(path + "/s/s.det"));
            var tds = new XmlDocument();
            tds.Load(path + "/s/Sources/s.tds");
            Assert.Equal(new[] { "custom", "s.det", "ID" }, new[] { "type", "dataFile", "id" }.Select(t => tds.GetElementsByTagName(t)[0].InnerText));
            string pq = File.ReadAllText(path + "/s/Sources/s.pq");
            Assert.Contains("OData.Feed(\"http://agg.test/share/webservices/Web.Entidad.Data.DataService.svc/s_custom\")", pq);
            Assert.Contains("Table.SelectColumns(Source, {\"c0\", \"c1\"})", pq);
            Assert.Contains("Table.TransformColumnTypes(Columns, {{\"c0\", Int64.Type}, {\"c1\", Number.Type}}, \"de-DE\")", pq);
            Assert.Contains("/s_custom/js", File.ReadAllText(path + "/s/Sources/s.html"));
            Assert.False(Directory.Exists(path + "/bad"));
            Assert.False(Directory.Exists(path + "/old"));
            Assert.True(Directory.Exists(path + "/keep"));
            string logged = ODataEnv.Logged(sess);
            Assert.Contains("Id OTHER in " + d + "/f4.xml does not match id ID in " + d + "/f3.xml", logged);
            Assert.Contains("Folder keep holds other data and is kept.", logged);

            // the merged data source is newer than the files: nothing is rebuilt
            File.Delete(path + "/s/Sources/s.pq");
            Assert.True(util.checkCustomODataSources(sess, path, va, inst, "de-DE"));
            Assert.False(File.Exists(path + "/s/Sources/s.pq"));
            Assert.False(util.checkCustomODataSources(sess, path, d, inst, "de-DE"));
        }
    }
}
