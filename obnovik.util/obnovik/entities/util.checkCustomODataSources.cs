/*
 * Checks each custom OData stream listed in OData.json under the install folder and, for streams
 * with newer data, prepares the files a background loader needs. For each stream, the stream's
 * existing data source under `path` gives a last-extract date and a list of table nodes. Each of
 * the stream's XML files is then loaded: the first becomes the merged template and supplies the
 * column names and types, and every later file must match its caption, column count and column
 * types. When any file is newer than the existing data source, it writes a Power Query file and a
 * Tableau WDC file, creates a marker file and starts a thread with the merged document and the
 * list of extract paths. Afterwards each folder under `path` that does not belong to a stream that
 * got through is either deleted or reported with a warning.
 */
using System;
using System.IO;

using System.Collections;
using System.Diagnostics.Eventing.Reader;
using System.Drawing.Imaging;
using DocumentFormat.OpenXml.Packaging;
using System.Resources;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;

using Excel = Microsoft.Office.Interop.Excel;
using Strings = YWmqU29TYyvGZqNMrc.ym1sSBEpuS9jsl998k;

using OtpNet;

namespace obnovik.entities
{
    public static partial class util
    {
        /// <summary>
        /// Returns false when OData.json is missing, when a stream name repeats, when an existing
        /// data source holds an unknown flag value, or when any exception escapes. Other per-stream
        /// problems only skip that stream, so true does not mean every stream was refreshed. Loader
        /// threads started before a failure keep running.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool checkCustomODataSources(string sessionId, string path, string vaInstallPath, string instanceName, string culture)
        {
            obnovik.util.odataStreamsConfig odSC;
            // Holds the customStreamConfig objects in configuration order. Each element is cast at
            // the top of the loop, so an element of another type throws and ends the method with
            // false.
            System.Collections.ArrayList myStreams;
            // Names of streams that passed every check, added at the end of each iteration. It
            // serves both the duplicate-name test and the folder cleanup after the loop.
            System.Collections.ArrayList processedStreams;
            int r;

            // Stays false unless the loop and the cleanup both finish without an exception.
            bool success = false;

            try
            {
                // Without the configuration file nothing can be checked, so the whole call fails
                // at once instead of skipping a stream.
                if (!System.IO.File.Exists(vaInstallPath + System.IO.Path.DirectorySeparatorChar + "OData.json"))
                {
                    // Each error is written twice: to the on-screen text box with the error level,
                    // and to the error log.
                    obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, Strings.R20MaikDqi(21960));
                    obnovik.util.Log.Error(sessionId, Strings.R20MaikDqi(25738));
                    return false;
                }

                // The reader is built from the same install folder that was just tested.
                odSC = new obnovik.util.odataStreamsConfig(sessionId, vaInstallPath + @"\OData.json");

                myStreams = odSC.getCustomOdataStreams();
                processedStreams = new System.Collections.ArrayList();

                // check all the streams
                for (r = 0; r < myStreams.Count; r++)
                {
                    obnovik.util.customStreamConfig myOData = (obnovik.util.customStreamConfig)myStreams[r];
                    string streamName = myOData.getName();

                    // a stream name may only be used once
                    if (processedStreams.Contains(streamName))
                    {
                        // Only names already added to processedStreams are seen here, so a name
                        // that repeats one skipped earlier is not caught.
                        obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, Strings.R20MaikDqi(25962) + streamName);
                        obnovik.util.Log.Error(sessionId, Strings.R20MaikDqi(26036) + streamName);
                        return false;
                    }

                    // An empty default lets a stream with a null file list pass through. Its file
                    // loop runs zero times, hasNewerData stays false, and the stream is counted as
                    // processed with no output.
                    string[] files = new string[0];
                    System.Collections.ArrayList fileList = myOData.getFileList();

                    if (fileList != null)
                    {
                        // Copies the ArrayList into an array. A non-string entry makes the cast
                        // throw, which ends the method with false.
                        files = new string[fileList.Count];
                        for (int i = 0; i < fileList.Count; i++)
                            files[i] = (string)fileList[i];
                    }

                    // Location of the stream's existing data source: the stream name appears
                    // twice, around fixed separators. The Power Query and WDC files below use the
                    // same pattern with other endings.
                    string tdsFile = path + Strings.R20MaikDqi(10266) + streamName + Strings.R20MaikDqi(25510) + streamName + Strings.R20MaikDqi(26170);
                    // An early default means that, when no data source exists yet, any file with a
                    // readable later date marks the stream as having newer data.
                    DateTime lastExtractDate = new DateTime(1900, 1, 1);
                    bool hasNewerData = false;
                    // Stays null when the data source file is absent. Later code reads it only
                    // after checking that the file exists.
                    XmlNodeList existingTables = null;

                    // read the date and tables of the existing data source
                    if (System.IO.File.Exists(tdsFile))
                    {
                        XmlDocument tdsDoc = new XmlDocument();
                        // With no resolver, references to external resources inside the XML are
                        // not fetched while loading.
                        tdsDoc.XmlResolver = null;
                        tdsDoc.Load(tdsFile);

                        XmlNodeList dateNodes = tdsDoc.GetElementsByTagName(Strings.R20MaikDqi(26194));
                        // Exactly one date element is required. Zero or several skip the stream
                        // through continue, so it is never added to processedStreams.
                        if (dateNodes.Count != 1)
                        {
                            obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, Strings.R20MaikDqi(9102) + tdsFile + Strings.R20MaikDqi(26366));
                            obnovik.util.Log.Error(sessionId, Strings.R20MaikDqi(26292) + tdsFile + Strings.R20MaikDqi(26366));
                            continue;
                        }

                        XmlNode dateNode = dateNodes[0];
                        try
                        {
                            // Parses with the current culture. A text that cannot be parsed
                            // throws, and the catch below skips the stream.
                            lastExtractDate = System.Convert.ToDateTime(dateNode.InnerText);
                        }
                        catch (System.Exception)
                        {
                            obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, Strings.R20MaikDqi(9102) + tdsFile + Strings.R20MaikDqi(26216) + dateNode.InnerText);
                            obnovik.util.Log.Error(sessionId, Strings.R20MaikDqi(26292) + tdsFile + Strings.R20MaikDqi(26216) + dateNode.InnerText);
                            continue;
                        }

                        // Table nodes of the existing data source, in document order. Later files
                        // are matched to them by index.
                        existingTables = tdsDoc.GetElementsByTagName(Strings.R20MaikDqi(19310));
                    }

                    // Becomes a separate copy of the first file, edited below and handed to the
                    // loader thread. Later files are only read, never merged into it.
                    XmlDocument mergedDoc = new XmlDocument();
                    mergedDoc.XmlResolver = null;
                    string firstCaption = null;
                    string firstFile = null;
                    // columnNames and columnTypes are parallel lists taken from the first file,
                    // with one entry per table node that has child nodes. Later files are compared
                    // against them.
                    System.Collections.ArrayList columnNames = new System.Collections.ArrayList();
                    System.Collections.ArrayList columnTypes = new System.Collections.ArrayList();
                    // Receives one bool per table for each file, first and later, whenever the
                    // existing data source has a matching table with child nodes.
                    System.Collections.ArrayList columnFlags = new System.Collections.ArrayList();
                    string extractName = null;
                    // One path per file: the file's folder joined with the extract name read from
                    // that file, in file order. The loader thread receives it.
                    System.Collections.ArrayList extractFiles = new System.Collections.ArrayList();
                    bool isFirst = true;
                    // Cleared by any check that fails in the file loop. The stream is then skipped
                    // after the loop.
                    bool ok = true;

                    // loop through each file of the stream
                    for (int f = 0; f < files.Length; f++)
                    {
                        string fileName = files[f];

                        // A missing file ends the file loop for this stream.
                        if (!System.IO.File.Exists(fileName))
                        {
                            obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, Strings.R20MaikDqi(9102) + fileName + Strings.R20MaikDqi(2972));
                            obnovik.util.Log.Error(sessionId, Strings.R20MaikDqi(26292) + fileName + Strings.R20MaikDqi(2972));
                            ok = false;
                            break;
                        }

                        // load the file
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.XmlResolver = null;
                        // xmlDoc keeps the file unmodified for reading its tables. The first file
                        // is also loaded separately into mergedDoc, so edits there do not change
                        // what is read here.
                        xmlDoc.Load(fileName);

                        if (isFirst)
                        {
                            isFirst = false;
                            // Loaded a second time so that mergedDoc and xmlDoc are independent
                            // documents built from the same file.
                            mergedDoc.Load(fileName);
                            firstFile = fileName;

                            XmlNodeList list = mergedDoc.GetElementsByTagName(Strings.R20MaikDqi(25118));
                            // Each required element must occur exactly once in the file, otherwise
                            // the stream is skipped.
                            if (list.Count != 1)
                            {
                                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, Strings.R20MaikDqi(9102) + fileName + Strings.R20MaikDqi(25142));
                                obnovik.util.Log.Error(sessionId, Strings.R20MaikDqi(26292) + fileName + Strings.R20MaikDqi(25142));
                                ok = false;
                                break;
                            }
                            // The merged document gets fixed text in this element in place of the
                            // first file's value.
                            list[0].InnerText = Strings.R20MaikDqi(26432);

                            list = mergedDoc.GetElementsByTagName(Strings.R20MaikDqi(25276));
                            if (list.Count != 1)
                            {
                                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, Strings.R20MaikDqi(9102) + fileName + Strings.R20MaikDqi(25300));
                                obnovik.util.Log.Error(sessionId, Strings.R20MaikDqi(26292) + fileName + Strings.R20MaikDqi(25300));
                                ok = false;
                                break;
                            }
                            // Saved so each later file's caption can be compared to it.
                            firstCaption = list[0].InnerText;

                            list = mergedDoc.GetElementsByTagName(Strings.R20MaikDqi(25426));
                            if (list.Count != 1)
                            {
                                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, Strings.R20MaikDqi(9102) + fileName + Strings.R20MaikDqi(25446));
                                obnovik.util.Log.Error(sessionId, Strings.R20MaikDqi(26292) + fileName + Strings.R20MaikDqi(25446));
                                ok = false;
                                break;
                            }

                            XmlNode extractNode = list[0];
                            extractName = extractNode.InnerText;
                            // The original extract path is recorded before the node is rewritten.
                            // That way extractFiles points at the real extract, while the merged
                            // document names the stream's combined extract.
                            extractFiles.Add(System.IO.Path.GetDirectoryName(fileName) + Strings.R20MaikDqi(10266) + extractName);
                            extractNode.InnerText = streamName + Strings.R20MaikDqi(26448);

                            // The path is already in extractFiles, but a missing extract sets ok
                            // to false, so the list is never used for this stream.
                            if (!System.IO.File.Exists(System.IO.Path.GetDirectoryName(fileName) + Strings.R20MaikDqi(10266) + extractName))
                            {
                                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, Strings.R20MaikDqi(9102) + System.IO.Path.GetDirectoryName(fileName) + Strings.R20MaikDqi(10266) + extractName + Strings.R20MaikDqi(2972));
                                obnovik.util.Log.Error(sessionId, Strings.R20MaikDqi(26460) + System.IO.Path.GetDirectoryName(fileName) + Strings.R20MaikDqi(10266) + extractName + Strings.R20MaikDqi(2972));
                                ok = false;
                                break;
                            }

                            list = mergedDoc.GetElementsByTagName(Strings.R20MaikDqi(26194));
                            if (list.Count != 1)
                            {
                                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, Strings.R20MaikDqi(9102) + fileName + Strings.R20MaikDqi(26366));
                                obnovik.util.Log.Error(sessionId, Strings.R20MaikDqi(26292) + fileName + Strings.R20MaikDqi(26366));
                                ok = false;
                                break;
                            }

                            XmlNode dateNode = list[0];
                            DateTime fileDate;
                            try
                            {
                                fileDate = System.Convert.ToDateTime(dateNode.InnerText);
                            }
                            catch (System.Exception)
                            {
                                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, Strings.R20MaikDqi(9102) + fileName + Strings.R20MaikDqi(26534) + dateNode.InnerText);
                                obnovik.util.Log.Error(sessionId, Strings.R20MaikDqi(26292) + fileName + Strings.R20MaikDqi(26534) + dateNode.InnerText);
                                ok = false;
                                break;
                            }

                            // One file newer than the existing data source is enough to rebuild
                            // the whole stream. For example, if the data source records an earlier
                            // time than this file's date, hasNewerData becomes true.
                            if (fileDate > lastExtractDate)
                                hasNewerData = true;

                            // The merged document carries the current local time in place of the
                            // first file's date.
                            dateNode.InnerText = DateTime.Now.ToString();

                            // Both lists come from the same file, so they have the same count and
                            // order, and mergedTables[tableIndex] is the copy of
                            // fileTables[tableIndex].
                            XmlNodeList fileTables = xmlDoc.GetElementsByTagName(Strings.R20MaikDqi(19310));
                            XmlNodeList mergedTables = mergedDoc.GetElementsByTagName(Strings.R20MaikDqi(19310));

                            // existingTables is null here only if the data source file was absent
                            // when it was read at the top of this iteration.
                            if (System.IO.File.Exists(tdsFile) && existingTables == null)
                            {
                                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, Strings.R20MaikDqi(9102) + tdsFile + Strings.R20MaikDqi(26612));
                                obnovik.util.Log.Error(sessionId, Strings.R20MaikDqi(26292) + tdsFile + Strings.R20MaikDqi(26612));
                                ok = false;
                                break;
                            }

                            // Counts must match because flags are taken from the existing data
                            // source by table index.
                            if (System.IO.File.Exists(tdsFile) && existingTables.Count != fileTables.Count)
                            {
                                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, Strings.R20MaikDqi(9102) + tdsFile + Strings.R20MaikDqi(26670) + fileName);
                                obnovik.util.Log.Error(sessionId, Strings.R20MaikDqi(26292) + tdsFile + Strings.R20MaikDqi(26670) + fileName);
                                ok = false;
                                break;
                            }

                            // loop through each table and collect its columns
                            for (int tableIndex = 0; tableIndex < fileTables.Count; tableIndex++)
                            {
                                XmlNode tableNode = fileTables[tableIndex];
                                string columnName = null;
                                string columnType = null;
                                string flag = null;
                                XmlNode existingNode = null;

                                if (System.IO.File.Exists(tdsFile))
                                    existingNode = existingTables[tableIndex];

                                XmlNode mergedNode = mergedTables[tableIndex];

                                if (tableNode.HasChildNodes)
                                {
                                    for (int x = 0; x < tableNode.ChildNodes.Count; x++)
                                    {
                                        // The last child with each of the two fixed names wins. A
                                        // table whose children include neither still adds null
                                        // entries.
                                        if (tableNode.ChildNodes[x].Name.Equals(Strings.R20MaikDqi(468)))
                                            columnName = tableNode.ChildNodes[x].InnerText;

                                        if (tableNode.ChildNodes[x].Name.Equals(Strings.R20MaikDqi(19322)))
                                            columnType = tableNode.ChildNodes[x].InnerText;
                                    }

                                    // Entries are added only for tables with child nodes, so
                                    // columnNames can be shorter than the number of tables.
                                    columnNames.Add(columnName);
                                    columnTypes.Add(columnType);
                                }

                                if (System.IO.File.Exists(tdsFile) && existingNode != null && existingNode.HasChildNodes)
                                {
                                    for (int x = 0; x < existingNode.ChildNodes.Count; x++)
                                    {
                                        // The flag comes from the existing data source's table at
                                        // the same index, not from the file being merged.
                                        if (existingNode.ChildNodes[x].Name.Equals(Strings.R20MaikDqi(25536)))
                                            flag = existingNode.ChildNodes[x].InnerText;
                                    }

                                    if (flag != null)
                                    {
                                        // Only two fixed texts are accepted, mapping to true and
                                        // false. Any other text fails the whole method, not just
                                        // this stream. A table with no flag element adds false.
                                        if (flag.Equals(Strings.R20MaikDqi(3960)))
                                            columnFlags.Add(true);
                                        else if (flag.Equals(Strings.R20MaikDqi(3972)))
                                            columnFlags.Add(false);
                                        else
                                        {
                                            obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, Strings.R20MaikDqi(9102) + tdsFile + Strings.R20MaikDqi(26774));
                                            obnovik.util.Log.Error(sessionId, Strings.R20MaikDqi(26292) + tdsFile + Strings.R20MaikDqi(26774));
                                            return false;
                                        }
                                    }
                                    else
                                        columnFlags.Add(false);
                                }

                                // keep the setting of the existing data source
                                if (flag != null)
                                {
                                    // The flag text from the existing data source is copied into
                                    // the merged table, so the merged document keeps that setting.
                                    // Tables without a flag get no element.
                                    XmlNode flagNode = mergedDoc.CreateElement(Strings.R20MaikDqi(25536));
                                    mergedNode.AppendChild(flagNode);
                                    flagNode.InnerText = flag;
                                }
                            }
                        }
                        else
                        {
                            // Later files go through the same single-element checks as the first,
                            // but on xmlDoc, and the merged document is left unchanged.
                            xmlDoc.Load(fileName);

                            XmlNodeList list = xmlDoc.GetElementsByTagName(Strings.R20MaikDqi(25118));
                            if (list.Count != 1)
                            {
                                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, Strings.R20MaikDqi(9102) + fileName + Strings.R20MaikDqi(25142));
                                obnovik.util.Log.Error(sessionId, Strings.R20MaikDqi(26292) + fileName + Strings.R20MaikDqi(25142));
                                ok = false;
                                break;
                            }

                            list = xmlDoc.GetElementsByTagName(Strings.R20MaikDqi(25276));
                            if (list.Count != 1)
                            {
                                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, Strings.R20MaikDqi(9102) + fileName + Strings.R20MaikDqi(25300));
                                obnovik.util.Log.Error(sessionId, Strings.R20MaikDqi(26292) + fileName + Strings.R20MaikDqi(25300));
                                ok = false;
                                break;
                            }

                            string fileCaption = list[0].InnerText;
                            bool sameSource = false;

                            // Captions longer than 12 characters that both start with the same
                            // fixed 12-character prefix count as the same source even when the
                            // rest differs. Otherwise the captions must be equal.
                            if (fileCaption.Length > 12 && firstCaption.Length > 12)
                            {
                                if (fileCaption.Substring(0, 12).Equals(Strings.R20MaikDqi(26840)) && firstCaption.Substring(0, 12).Equals(Strings.R20MaikDqi(26840)))
                                    sameSource = true;
                            }

                            // all files must come from the same source
                            if (!fileCaption.Equals(firstCaption) && !sameSource)
                            {
                                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, Strings.R20MaikDqi(26868) + fileCaption + Strings.R20MaikDqi(26896) + fileName + Strings.R20MaikDqi(26918) + firstCaption + Strings.R20MaikDqi(26896) + firstFile);
                                obnovik.util.Log.Error(sessionId, Strings.R20MaikDqi(26986) + fileCaption + Strings.R20MaikDqi(26896) + fileName + Strings.R20MaikDqi(26918) + firstCaption + Strings.R20MaikDqi(26896) + firstFile);
                                ok = false;
                                break;
                            }

                            list = xmlDoc.GetElementsByTagName(Strings.R20MaikDqi(25426));
                            if (list.Count != 1)
                            {
                                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, Strings.R20MaikDqi(9102) + fileName + Strings.R20MaikDqi(25446));
                                obnovik.util.Log.Error(sessionId, Strings.R20MaikDqi(26292) + fileName + Strings.R20MaikDqi(25446));
                                ok = false;
                                break;
                            }

                            string fileExtract = list[0].InnerText;
                            // Appended in file order, so the first file's extract path stays at
                            // index 0.
                            extractFiles.Add(System.IO.Path.GetDirectoryName(fileName) + Strings.R20MaikDqi(10266) + fileExtract);

                            if (!System.IO.File.Exists(System.IO.Path.GetDirectoryName(fileName) + Strings.R20MaikDqi(10266) + fileExtract))
                            {
                                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, Strings.R20MaikDqi(9102) + System.IO.Path.GetDirectoryName(fileName) + Strings.R20MaikDqi(10266) + fileExtract + Strings.R20MaikDqi(2972));
                                obnovik.util.Log.Error(sessionId, Strings.R20MaikDqi(26460) + System.IO.Path.GetDirectoryName(fileName) + Strings.R20MaikDqi(10266) + fileExtract + Strings.R20MaikDqi(2972));
                                ok = false;
                                break;
                            }

                            list = xmlDoc.GetElementsByTagName(Strings.R20MaikDqi(26194));
                            if (list.Count != 1)
                            {
                                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, Strings.R20MaikDqi(9102) + fileName + Strings.R20MaikDqi(26366));
                                obnovik.util.Log.Error(sessionId, Strings.R20MaikDqi(26292) + fileName + Strings.R20MaikDqi(26366));
                                ok = false;
                                break;
                            }

                            XmlNode dateNode = list[0];
                            DateTime fileDate;
                            try
                            {
                                fileDate = System.Convert.ToDateTime(dateNode.InnerText);
                            }
                            catch (System.Exception)
                            {
                                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, Strings.R20MaikDqi(9102) + fileName + Strings.R20MaikDqi(26534) + dateNode.InnerText);
                                obnovik.util.Log.Error(sessionId, Strings.R20MaikDqi(26292) + fileName + Strings.R20MaikDqi(26534) + dateNode.InnerText);
                                ok = false;
                                break;
                            }

                            // A later file can also mark the stream as newer, even when the first
                            // file is not.
                            if (fileDate > lastExtractDate)
                                hasNewerData = true;

                            // Collected per file and compared with the first file's lists after
                            // the table loop.
                            System.Collections.ArrayList fileColumnNames = new System.Collections.ArrayList();
                            System.Collections.ArrayList fileColumnTypes = new System.Collections.ArrayList();
                            XmlNodeList fileTables = xmlDoc.GetElementsByTagName(Strings.R20MaikDqi(19310));

                            if (System.IO.File.Exists(tdsFile) && existingTables == null)
                            {
                                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, Strings.R20MaikDqi(9102) + tdsFile + Strings.R20MaikDqi(26612));
                                obnovik.util.Log.Error(sessionId, Strings.R20MaikDqi(26292) + tdsFile + Strings.R20MaikDqi(26612));
                                ok = false;
                                break;
                            }

                            if (System.IO.File.Exists(tdsFile) && existingTables.Count != fileTables.Count)
                            {
                                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, Strings.R20MaikDqi(9102) + tdsFile + Strings.R20MaikDqi(26670) + fileName);
                                obnovik.util.Log.Error(sessionId, Strings.R20MaikDqi(26292) + tdsFile + Strings.R20MaikDqi(26670) + fileName);
                                ok = false;
                                break;
                            }

                            // loop through each table and collect its columns
                            for (int tableIndex = 0; tableIndex < fileTables.Count; tableIndex++)
                            {
                                XmlNode tableNode = fileTables[tableIndex];
                                string columnName = null;
                                string columnType = null;
                                string flag = null;
                                XmlNode existingNode = null;

                                if (System.IO.File.Exists(tdsFile))
                                    existingNode = existingTables[tableIndex];

                                if (tableNode.HasChildNodes)
                                {
                                    for (int x = 0; x < tableNode.ChildNodes.Count; x++)
                                    {
                                        if (tableNode.ChildNodes[x].Name.Equals(Strings.R20MaikDqi(468)))
                                            columnName = tableNode.ChildNodes[x].InnerText;

                                        if (tableNode.ChildNodes[x].Name.Equals(Strings.R20MaikDqi(19322)))
                                            columnType = tableNode.ChildNodes[x].InnerText;
                                    }

                                    fileColumnNames.Add(columnName);
                                    fileColumnTypes.Add(columnType);
                                }

                                // Flags for later files are also appended to columnFlags, so that
                                // list grows by one entry per matching table for every file.
                                if (System.IO.File.Exists(tdsFile) && existingNode != null && existingNode.HasChildNodes)
                                {
                                    for (int x = 0; x < existingNode.ChildNodes.Count; x++)
                                    {
                                        if (existingNode.ChildNodes[x].Name.Equals(Strings.R20MaikDqi(25536)))
                                            flag = existingNode.ChildNodes[x].InnerText;
                                    }

                                    if (flag != null)
                                    {
                                        if (flag.Equals(Strings.R20MaikDqi(3960)))
                                            columnFlags.Add(true);
                                        else if (flag.Equals(Strings.R20MaikDqi(3972)))
                                            columnFlags.Add(false);
                                        else
                                        {
                                            obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, Strings.R20MaikDqi(9102) + tdsFile + Strings.R20MaikDqi(26774));
                                            obnovik.util.Log.Error(sessionId, Strings.R20MaikDqi(26292) + tdsFile + Strings.R20MaikDqi(26774));
                                            return false;
                                        }
                                    }
                                    else
                                        columnFlags.Add(false);
                                }
                            }

                            // the columns must match the first file
                            if (fileColumnTypes.Count != columnTypes.Count || fileColumnNames.Count != columnNames.Count)
                            {
                                // Names are compared only by count. The message reports both
                                // column counts and both file names.
                                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, Strings.R20MaikDqi(9102) + fileName + Strings.R20MaikDqi(27074) + fileColumnTypes.Count.ToString() + Strings.R20MaikDqi(27174) + firstFile + Strings.R20MaikDqi(21674) + columnTypes.Count.ToString() + Strings.R20MaikDqi(21680));
                                obnovik.util.Log.Error(sessionId, Strings.R20MaikDqi(26292) + fileName + Strings.R20MaikDqi(27074) + fileColumnTypes.Count.ToString() + Strings.R20MaikDqi(27174) + firstFile + Strings.R20MaikDqi(21674) + columnTypes.Count.ToString() + Strings.R20MaikDqi(21680));
                                ok = false;
                                break;
                            }

                            // Types are compared by position. For example, types A,B against A,C
                            // fail at index 1.
                            for (int i = 0; i < fileColumnTypes.Count; i++)
                            {
                                string fileType = (string)fileColumnTypes[i];
                                string firstType = (string)columnTypes[i];

                                if (!fileType.Equals(firstType))
                                {
                                    obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, Strings.R20MaikDqi(27202) + i.ToString() + Strings.R20MaikDqi(27262) + fileName + Strings.R20MaikDqi(27292) + fileType + Strings.R20MaikDqi(27300) + firstFile + Strings.R20MaikDqi(21674) + firstType + Strings.R20MaikDqi(21680));
                                    obnovik.util.Log.Error(sessionId, Strings.R20MaikDqi(27326) + i.ToString() + Strings.R20MaikDqi(27262) + fileName + Strings.R20MaikDqi(27292) + fileType + Strings.R20MaikDqi(27300) + firstFile + Strings.R20MaikDqi(21674) + firstType + Strings.R20MaikDqi(21680));
                                    ok = false;
                                    // This break leaves only the comparison loop. The file loop
                                    // goes on with the next file, but ok stays false, so the
                                    // stream is still skipped after the file loop.
                                    break;
                                }
                            }
                        }
                    }

                    // A skipped stream is not added to processedStreams, so the cleanup below
                    // treats its folder like the folder of an unconfigured stream.
                    if (!ok)
                        continue;

                    // Without newer data, nothing is written or started, but the stream still
                    // counts as processed and its folder is kept.
                    if (hasNewerData)
                    {
                        // Output folder under the stream's folder. If it cannot be created, the
                        // stream is skipped.
                        string targetFolder = path + Strings.R20MaikDqi(10266) + streamName + Strings.R20MaikDqi(23598);

                        if (!System.IO.Directory.Exists(targetFolder))
                        {
                            try
                            {
                                System.IO.Directory.CreateDirectory(targetFolder);
                            }
                            catch (System.Exception)
                            {
                                obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, Strings.R20MaikDqi(27446) + path + Strings.R20MaikDqi(10266) + streamName + Strings.R20MaikDqi(27478));
                                obnovik.util.Log.Error(sessionId, Strings.R20MaikDqi(27524) + path + Strings.R20MaikDqi(10266) + streamName + Strings.R20MaikDqi(27478));
                                continue;
                            }
                        }

                        // build the column list and the column type transformation
                        string columnList = Strings.R20MaikDqi(16174);
                        // Starts as null. addTransformColumnType receives the text built so far
                        // and returns the extended text.
                        string transform = null;

                        for (int i = 0; i < columnNames.Count; i++)
                        {
                            if (i > 0)
                                columnList = columnList + Strings.R20MaikDqi(21504);

                            columnList += ((string)columnNames[i]).Replace(Strings.R20MaikDqi(12182), Strings.R20MaikDqi(12188)).Replace(Strings.R20MaikDqi(15452), Strings.R20MaikDqi(12188));

                            // Three fixed column types each map to their own type argument, and
                            // any other type adds nothing. For example, columns typed as the
                            // first, an unmatched and the first value lead to two calls.
                            if (((string)columnTypes[i]).Equals(Strings.R20MaikDqi(14368)))
                                transform = addTransformColumnType(transform, ((string)columnNames[i]).Replace(Strings.R20MaikDqi(12182), Strings.R20MaikDqi(12188)), Strings.R20MaikDqi(21466));

                            if (((string)columnTypes[i]).Equals(Strings.R20MaikDqi(14296)))
                                transform = addTransformColumnType(transform, ((string)columnNames[i]).Replace(Strings.R20MaikDqi(12182), Strings.R20MaikDqi(12188)), Strings.R20MaikDqi(27616));

                            if (((string)columnTypes[i]).Equals(Strings.R20MaikDqi(14430)))
                                transform = addTransformColumnType(transform, ((string)columnNames[i]).Replace(Strings.R20MaikDqi(12182), Strings.R20MaikDqi(12188)), Strings.R20MaikDqi(27632));
                        }

                        columnList = columnList + Strings.R20MaikDqi(16174);
                        // Finishes the transform text using the caller's culture. It runs even
                        // when no column added a type.
                        transform = closeTansformColumnType(transform, culture);

                        // The Power Query file receives the joined column list and the transform
                        // text. The Tableau WDC file below receives the raw name and type lists.
                        createPowerQueryFileForAggregatedStreams(sessionId, path + Strings.R20MaikDqi(10266) + streamName + Strings.R20MaikDqi(25510) + streamName + Strings.R20MaikDqi(27652), streamName + Strings.R20MaikDqi(27684), instanceName, vaInstallPath, columnList, transform);
                        createTableauWDCFileForAggregatedStreams(sessionId, path + Strings.R20MaikDqi(10266) + streamName + Strings.R20MaikDqi(25510) + streamName + Strings.R20MaikDqi(27702), streamName + Strings.R20MaikDqi(27684), instanceName, vaInstallPath, columnNames, columnTypes);

                        // The marker's existence means a loader for this stream is running, so no
                        // second one starts. This method creates the marker but never removes it.
                        string runningFile = path + Strings.R20MaikDqi(10266) + streamName + Strings.R20MaikDqi(23810);

                        // start the loader unless one is already running
                        if (!System.IO.File.Exists(runningFile))
                        {
                            // The marker is written empty before the thread starts, so a later
                            // call sees it even if the thread has not begun.
                            System.IO.StreamWriter sw = new System.IO.StreamWriter(runningFile, false, System.Text.Encoding.Unicode);
                            sw.Close();

                            // The lambda captures variables declared inside this iteration, so
                            // each thread gets its own stream's extract list, merged document and
                            // data source path. The method does not wait for the thread.
                            Thread loaderThread = new Thread(new ThreadStart(() => createAggregatedStreamFiles_th(sessionId, streamName, path, extractFiles, mergedDoc, tdsFile)));
                            loaderThread.Start();
                        }
                    }

                    // Reached only by streams that passed every check.
                    processedStreams.Add(streamName);
                }

                // clean up the folders of streams that are no longer configured
                string[] folders = System.IO.Directory.GetDirectories(path);

                for (int i = 0; i < folders.Length; i++)
                {
                    string folderName = new System.IO.DirectoryInfo(folders[i]).Name;

                    // The comparison is case-sensitive, because ArrayList.Contains uses string
                    // equality.
                    if (processedStreams.Contains(folderName))
                        continue;

                    // True only if at least one subfolder exists and every subfolder has the one
                    // fixed name. For example, a single subfolder with that name gives true, that
                    // name plus another gives false, and no subfolders at all give false.
                    bool onlyPlaceholders = false;
                    string[] subFolders = System.IO.Directory.GetDirectories(path + Strings.R20MaikDqi(10266) + folderName);

                    for (int j = 0; j < subFolders.Length; j++)
                    {
                        string subFolderName = new System.IO.DirectoryInfo(subFolders[j]).Name;

                        if (subFolderName.Equals(Strings.R20MaikDqi(27734)))
                            onlyPlaceholders = true;

                        if (!subFolderName.Equals(Strings.R20MaikDqi(27734)))
                        {
                            onlyPlaceholders = false;
                            break;
                        }
                    }

                    if (onlyPlaceholders)
                    {
                        obnovik.util.Log.TextBox(sessionId, Strings.R20MaikDqi(27756) + folderName + Strings.R20MaikDqi(27786));
                        obnovik.util.Log.Trace(sessionId, Strings.R20MaikDqi(27830) + folderName + Strings.R20MaikDqi(27786));
                        // Deletes recursively: the folder and everything in it are removed.
                        System.IO.Directory.Delete(path + Strings.R20MaikDqi(10266) + folderName, true);
                    }
                    else
                    {
                        // Any other content is only reported with a warning, and the folder is
                        // kept.
                        obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.W, Strings.R20MaikDqi(27920) + folderName + Strings.R20MaikDqi(27944));
                        obnovik.util.Log.Warning(sessionId, Strings.R20MaikDqi(28106) + folderName + Strings.R20MaikDqi(27944));
                    }
                }

                // Reached only after every stream and every folder has been handled.
                success = true;
            }
            catch (System.Exception ex)
            {
                // Any exception, such as an XML file that fails to load or a delete that fails, is
                // logged in full and makes the call return false.
                obnovik.util.Log.Error(sessionId, Strings.R20MaikDqi(28190) + ex.ToString());
                success = false;
            }

            return success;
        }
    }
}
