using System;
using System.Collections;
using System.IO;
using System.Web;
using System.Xml;
using Microsoft.Win32;
using System.DirectoryServices;
using obnovik.util;
using System.Security.Cryptography;

namespace obnovik.entities
{
    public static partial class util
    {

        /// <summary>
        /// Builds an XML connection description for an OData stream and saves it to fileName. The
        /// path's parent folder name gives the source name. The connection string comes either from
        /// an environment variable, or from a data source name plus a host. It returns early, after
        /// logging, without writing anything when the path is malformed or no data source can be
        /// found. No value is returned; failures are reported only through Log.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void createOdcFile(String sessionId, String fileName, String path, String oDataStream, String instanceName, String vaAbcPath)
        {
            // Every local starts as null so that the later null checks can tell which lookup, if
            // any, supplied a value.
            String urlDsn = null;
            String sourceName = null;
            String odataHost = null;
            String aliasValue = null;
            String connectionString = null;
            String connectionValue = null;
            String aliasKey = null;
            RegistryKey mruKey = null;
            XmlDocument daoDoc = null;

            XmlElement vaDataSource = null;
            XmlElement vaPackage = null;
            XmlElement vaProperties = null;
            XmlElement vaTitle = null;
            XmlElement vaObjects = null;
            XmlElement vaProtocolProperties = null;
            XmlElement vaImplicitIde = null;
            XmlElement vaClD = null;
            XmlElement vaClClass = null;
            XmlElement vaSegvalue = null;
            XmlElement vaClColumnWidths = null;
            XmlElement vaImpliciteRowIdentifiers = null;

            // get dsn or file name
            if (path.IndexOf(@"\") == -1)
            {
                // A path with no backslash at all has no folder part to take a source name from,
                // so nothing is written.
                Log.TextBox(sessionId, Log.E, "Invalid path: " + path);
                Log.Error(sessionId, "Invalid path: " + path);
                return;
            }

            // Strips the last segment: for C:\data\sales\report.odc this leaves C:\data\sales.
            urlDsn = path.Substring(0, path.LastIndexOf(@"\"));

            if (urlDsn.IndexOf("\\") == -1)
            {
                // Reached when only one backslash exists, e.g. C:\report.odc leaves C:, which has
                // no parent folder name to extract.
                Log.TextBox(sessionId, Log.E, "Invalid path: " + path);
                Log.Error(sessionId, "Invalid path: " + path);
                return;
            }

            // Keeps only the last folder name, so C:\data\sales becomes sales and sourceName
            // becomes sales/ plus the stream name.
            urlDsn = urlDsn.Substring(urlDsn.LastIndexOf("\\") + 1);
            sourceName = urlDsn + "/" + oDataStream;

            // find a connection given for the instance
            aliasKey = "Obnovik/Abc/Connection";
            if (instanceName != null)
            {
                // For instance prod the key becomes Obnovik/Abc/Connection/prod; with a null
                // instance the bare key is used and there is no fallback between the two.
                aliasKey = aliasKey + "/" + instanceName;
            }

            // Linear scan with an exact, case-sensitive key comparison; the first matching
            // non-null value ends the search.
            foreach (DictionaryEntry en in Environment.GetEnvironmentVariables())
            {
                String key = (String)en.Key;
                String value = (String)en.Value;
                if (key.Equals(aliasKey) && value != null)
                {
                    connectionValue = value;
                    break;
                }
            }

            // An empty variable counts as absent, so the registry, data-source and host lookups
            // still run.
            if (connectionValue != null && !connectionValue.Equals(""))
            {
                // A configured connection is used verbatim and skips all host and alias resolution
                // below.
                connectionString = connectionValue;
            }
            else
            {
                // check for data source in registry
                mruKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\14.0\Excel\Workspace MRU", true);

                if (mruKey != null)
                {
                    String[] names = mruKey.GetValueNames();
                    for (int i = 0; i < names.Length; i++)
                    {
                        String n = names[i];
                        if (n.Equals("MaximizedItem"))
                        {
                            // The MaximizedItem value under this current-user registry key becomes
                            // the alias and takes priority over the DataSource environment
                            // variable.
                            aliasValue = (String)mruKey.GetValue(n);
                        }
                    }
                }

                if (mruKey != null)
                {
                    // The key is closed once the single value has been read; nothing below uses
                    // it.
                    mruKey.Close();
                }

                // find instance data source
                aliasKey = "Obnovik/Abc/DataSource";
                if (instanceName != null)
                {
                    aliasKey = aliasKey + "/" + instanceName;
                }

                // The DataSource environment variable is consulted only when the registry supplied
                // no alias.
                if (aliasValue == null)
                {
                    foreach (DictionaryEntry en in Environment.GetEnvironmentVariables())
                    {
                        String key = (String)en.Key;
                        String value = (String)en.Value;
                        if (key.Equals(aliasKey) && value != null)
                        {
                            aliasValue = value;
                            break;
                        }
                    }
                }

                if (aliasValue == null)
                {
                    // Without an alias no URL can be formed, so the method logs and returns before
                    // any XML is built or saved.
                    Log.TextBox(sessionId, "Value for alias " + aliasKey + " not found");
                    Log.Error(sessionId, "Value for alias " + aliasKey + " not found");
                    return;
                }

                // find odata host
                foreach (DictionaryEntry en in Environment.GetEnvironmentVariables())
                {
                    String key = (String)en.Key;
                    String value = (String)en.Value;
                    if (key.Equals("ODataEntityHost") && value != null)
                    {
                        odataHost = value;
                        break;
                    }
                }

                // locale.xml is read as plain name=value text lines, not parsed as XML. A matching
                // line overrides the environment host, and a later matching line overrides an
                // earlier one.
                if (System.IO.File.Exists(vaAbcPath + @"\locale.xml"))
                {
                    using (StreamReader localeReader = new StreamReader(vaAbcPath + @"\locale.xml"))
                    {
                        String line;
                        while ((line = localeReader.ReadLine()) != null)
                        {
                            if (line.IndexOf("=") != -1)
                            {
                                String name = line.Substring(0, line.IndexOf("="));
                                if (name.Equals("ODataEntityHost"))
                                {
                                    // The value is taken after the last '=', so a line
                                    // ODataEntityHost=a=b yields b.
                                    odataHost = line.Substring(line.LastIndexOf("=") + 1);
                                }
                            }
                        }
                    }
                }

                if (odataHost == null)
                {
                    // Passing an empty string to GetHostEntry resolves the local machine, so its
                    // host name is the final fallback.
                    odataHost = System.Net.Dns.GetHostEntry("").HostName;
                }

                connectionString = "http://" + odataHost + "/" + aliasValue;
            }

            // build XML dao
            daoDoc = new XmlDocument();

            // The namespace declarations are written as ordinary attributes on the root so they
            // appear literally in the saved file.
            vaDataSource = daoDoc.CreateElement("m_DataSource");
            vaDataSource.SetAttribute("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
            vaDataSource.SetAttribute("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
            daoDoc.AppendChild(vaDataSource);

            vaPackage = daoDoc.CreateElement("m_Package");
            vaDataSource.AppendChild(vaPackage);

            vaProperties = daoDoc.CreateElement("m_Properties");
            vaProperties.SetAttribute("CREATEMETHOD", "NORMAL");
            vaProperties.SetAttribute("TYPE", "LONG");
            vaPackage.AppendChild(vaProperties);

            // vaProperties is reused; each CreateElement yields a new sibling under m_Package
            // rather than replacing the previous one.
            vaProperties = daoDoc.CreateElement("m_Properties");
            vaProperties.SetAttribute("SEGNAME", "VA_DATA_SOURCE");
            vaProperties.SetAttribute("TYPE", "UNSIGNED");
            vaPackage.AppendChild(vaProperties);

            vaProperties = daoDoc.CreateElement("m_Properties");
            vaProperties.SetAttribute("SEGNAME", "SEGVALUE");
            vaProperties.SetAttribute("TYPE", "VASTRING");
            vaPackage.AppendChild(vaProperties);

            vaTitle = daoDoc.CreateElement("m_Title");
            vaPackage.AppendChild(vaTitle);
            vaTitle.InnerText = sourceName;

            vaObjects = daoDoc.CreateElement("SEGMENT");
            vaObjects.SetAttribute("SEGTYPE", "U");
            vaPackage.AppendChild(vaObjects);

            // Created with the xsi prefix bound to the XML Schema instance namespace, and the
            // declarations are repeated as attributes on this element.
            vaProtocolProperties = daoDoc.CreateElement("xsi", "m_ProtocolProperties", "http://www.w3.org/2001/XMLSchema-instance");
            vaProtocolProperties.SetAttribute("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
            vaProtocolProperties.SetAttribute("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
            vaObjects.AppendChild(vaProtocolProperties);

            vaImplicitIde = daoDoc.CreateElement("xsi", "m_ImplicitRowIdentifiers", "http://www.w3.org/2001/XMLSchema-instance");
            vaProtocolProperties.AppendChild(vaImplicitIde);
            vaImplicitIde.InnerText = sourceName;

            // vaObjects is reassigned to a second SEGMENT; the first one stays attached to
            // m_Package with its children.
            vaObjects = daoDoc.CreateElement("SEGMENT");
            vaObjects.SetAttribute("SEGTYPE", "S");
            vaPackage.AppendChild(vaObjects);

            // The va elements below are placed in the urn:schemas-dao namespace under the va
            // prefix.
            vaClD = daoDoc.CreateElement("va", "VA_CL_D", "urn:schemas-dao");
            vaClD.SetAttribute("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
            vaObjects.AppendChild(vaClD);

            vaClClass = daoDoc.CreateElement("va", "VA_CL_Class", "urn:schemas-dao");
            vaClClass.SetAttribute("FTYPE", "VASTRING");
            vaClD.AppendChild(vaClClass);

            vaSegvalue = daoDoc.CreateElement("va", "SEGVALUE", "urn:schemas-dao");
            vaClClass.AppendChild(vaSegvalue);
            vaSegvalue.InnerText = "Source=" + connectionString + ";Alias=" + connectionString;

            vaClColumnWidths = daoDoc.CreateElement("va", "CL_ColumnWidths", "urn:schemas-dao");
            vaClClass.AppendChild(vaClColumnWidths);
            // Column widths are a fixed string and do not depend on the stream or connection.
            vaClColumnWidths.InnerText = "Customers:185, CustomerDemographics: 170, EmployeeTerritories: 80, Territories: 80";

            vaImpliciteRowIdentifiers = daoDoc.CreateElement("va", "m_ImpliciteRowIdentifiers", "urn:schemas-dao");
            vaClClass.AppendChild(vaImpliciteRowIdentifiers);
            // sourceName appears three times in the document: as the title and in both
            // row-identifier elements. The finished document is then saved to fileName.
            vaImpliciteRowIdentifiers.InnerText = sourceName;

            // save to the odc file
            daoDoc.Save(fileName);
        }

        /// <summary>
        /// Replaces characters listed in one table with ASCII sequences from a second table,
        /// matched by position, and returns the rewritten string.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static String convertUnsupportedCharacters(String s)
        {
            // The one index walks both tables, so the i-th character of csets pairs with the i-th
            // entry of epairs.
            int i = 0;
            String csets = @"ąĄęĘėĖîĮįĮūŪŲųųšŠčČłŁž";
            String ecsets = @"A(178)a(186)E(159)e(151)E(142)e(134)i(45)I(44)i(190)I(188)U(157)u(101)U(224)u(213)U(147)s(153)S(217)c(208)C(330)l(197)L(196)z(168)";
            char[] rpairs = csets.ToCharArray();
            // Splitting on ')' removes every closing parenthesis, and RemoveEmptyEntries drops the
            // empty piece after the final one.
            String[] epairs = ecsets.Split(new char[] { ')' }, StringSplitOptions.RemoveEmptyEntries);
            while (i < csets.Length)
            {
                // The ')' lost in the split is appended back. Each pass replaces every occurrence
                // of that character in the whole string.
                s = s.Replace(rpairs[i].ToString(), epairs[i] + ")");
                i++;
            }
            // One more character is replaced outside the tables, after the table loop has
            // finished.
            s = s.Replace(@"δ", @"a(186)");

            return s;
        }
    }
}
