/*
 * Collects the inputs for a Tableau web data connector file and hands them to writeTableauWDCFile.
 * A license lookup sets a flag for the TABLEAU_WDC option, the path yields an app-relative data
 * path, environment variables yield a base URL, and the OData document yields paired head and body
 * names. A bad path or a missing port variable logs an error and returns without writing anything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Web;
using Microsoft.Office.Interop.Excel;
using System.Security.Cryptography;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.ExtendedProperties;
using DocumentFormat.OpenXml.Office2010.ExcelAc;
using DocumentFormat.OpenXml.Drawing.Diagrams;
using DocumentFormat.OpenXml.Office.SpreadSheetML;
using System.Drawing.Printing;
using DocumentFormat.OpenXml.Drawing.Charts;
using System.Xml;


namespace obnovik.entities
{
    public static partial class util
    {


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void createTableauWDCFile(string sessionId, string fileName,
            string path, string dataStream, string instanceName, string vaAbcPath, System.Xml.XmlDocument odataDoc)
        {
            // Records whether the license allows the WDC option; false does not stop the file from
            // being written, it is only passed on to writeTableauWDCFile.
            bool b = false;

            obnovik.util_lic.license licenseCID = new obnovik.util_lic.license(sessionId, vaAbcPath + @"\CUB.pgy");

            System.Collections.Hashtable l = licenseCID.getLicenseModules();

            // A null module table leaves the flag false.
            if (l != null)
            {
                System.Collections.ArrayList keys = new System.Collections.ArrayList(l.Keys);

                for (int ctr = 0; ctr < keys.Count; ctr++)
                {
                    obnovik.util_lic.licenseModule lm = (obnovik.util_lic.licenseModule)l[keys[ctr]];

                    // Only the module keyed exactly "TABLEAU" counts, and only if it is valid and
                    // its options contain "TABLEAU_WDC".
                    if (keys[ctr].Equals("TABLEAU"))
                    {
                        if (lm.checkValidity())
                        {
                            System.Collections.ArrayList options = lm.getOptions();

                            if (options.Contains("TABLEAU_WDC"))
                            {
                                b = true;
                            }
                        }
                    }
                }
            }

            // The path must contain \assets\json\, because the application folder name is taken
            // from just before it.
            if (path.IndexOf(@"\assets\json\") == -1)
            {
                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, @"Dictionary could not be updated at " + path);
                obnovik.util.Log.Error(sessionId, @"Dictionary could not be updated at " + path);
                return;
            }

            // LastIndexOf uses the last occurrence, e.g. C:\apps\sales\assets\json\x.json gives
            // C:\apps\sales.
            string appPath = path.Substring(0, path.LastIndexOf(@"\assets\json\"));

            // A backslash is needed to cut out the folder name; a path such as
            // sales\assets\json\x.json leaves "sales" with none and is rejected.
            if (appPath.IndexOf(@"\") == -1)
            {
                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, @"Dictionary could not be updated at " + path);
                obnovik.util.Log.Error(sessionId, @"Dictionary could not be updated at " + path);
                return;
            }

            // Keeps only the last folder, e.g. "sales", so wdcPath becomes "sales/" plus the data
            // stream.
            appPath = appPath.Substring(appPath.LastIndexOf(@"\") + 1);

            string wdcPath = appPath + "/" + dataStream;

            string host = null;
            string port = null;
            string url = null;
            string baseUrl = null;

            // The variable is ACTIVE_DB_NAME, or ACTIVE_DB_NAME_ followed by the instance name;
            // key matching is exact and case-sensitive.
            string envName = "ACTIVE_DB_NAME";

            if (instanceName != null)
            {
                envName += ("_" + instanceName);
            }

            foreach (System.Collections.DictionaryEntry de in System.Environment.GetEnvironmentVariables())
            {
                string key = (string)de.Key;
                string value = (string)de.Value;

                if (key.Equals(envName) && value != null)
                {
                    baseUrl = value;
                    break;
                }
            }

            // A non-empty value is used as the URL as it stands, with no host or port added.
            if (baseUrl != null && !baseUrl.Equals(""))
            {
                url = baseUrl;
            }
            else
            {
                // Fallback: the port comes from SF, or SF_ followed by the instance name.
                envName = "SF";

                if (instanceName != null)
                {
                    envName += ("_" + instanceName);
                }

                foreach (System.Collections.DictionaryEntry de in System.Environment.GetEnvironmentVariables())
                {
                    string key = (string)de.Key;
                    string value = (string)de.Value;

                    if (key.Equals(envName) && value != null)
                    {
                        port = value;
                        break;
                    }
                }

                // Without a port no URL can be built, so the method logs the variable name and
                // returns.
                if (port == null)
                {
                    obnovik.util.Log.TextBox(sessionId, @"Environment variable " + envName + @" is not set");
                    obnovik.util.Log.Error(sessionId, @"Environment variable " + envName + @" is not set");
                    return;
                }

                foreach (System.Collections.DictionaryEntry de in System.Environment.GetEnvironmentVariables())
                {
                    string key = (string)de.Key;
                    string value = (string)de.Value;

                    if (key.Equals("TABLEAU_WDC_HOST") && value != null)
                    {
                        host = value;
                        break;
                    }
                }

                // With no TABLEAU_WDC_HOST variable, the local machine's DNS host name is used.
                if (host == null)
                {
                    host = System.Net.Dns.GetHostEntry("").HostName;
                }

                url = "http://" + host + ":" + port;
            }

            System.Collections.ArrayList headTagNames = new System.Collections.ArrayList();
            System.Collections.ArrayList bodyTagNames = new System.Collections.ArrayList();

            // GetElementsByTagName finds "results" elements at any depth, not only at the top
            // level.
            System.Xml.XmlNodeList mainResultsList = odataDoc.GetElementsByTagName("results");

            if (mainResultsList.Count > 0)
            {
                for (int mainResultsCounter = 0; mainResultsCounter < mainResultsList.Count; mainResultsCounter++)
                {
                    System.Xml.XmlNode mainResults = mainResultsList[mainResultsCounter];

                    string headName = null;
                    string bodyName = null;

                    if (mainResults.HasChildNodes)
                    {
                        // If a results element has several head or body children, the last one of
                        // each wins.
                        for (int childCounter = 0; childCounter < mainResults.ChildNodes.Count; childCounter++)
                        {
                            if (mainResults.ChildNodes[childCounter].Name.Equals("head"))
                            {
                                headName = mainResults.ChildNodes[childCounter].InnerText;
                            }

                            if (mainResults.ChildNodes[childCounter].Name.Equals("body"))
                            {
                                bodyName = mainResults.ChildNodes[childCounter].InnerText;
                            }
                        }

                        // Both names are required, so the two lists stay index-aligned; a results
                        // element missing either one is skipped.
                        if (headName != null && bodyName != null)
                        {
                            headTagNames.Add(headName);
                            bodyTagNames.Add(bodyName);
                        }
                    }
                }
            }

            // The lists may be empty when no complete results pair was found.
            writeTableauWDCFile(sessionId, fileName,
                wdcPath, url, headTagNames, bodyTagNames,
                b);

            return;
        }
    }
}
