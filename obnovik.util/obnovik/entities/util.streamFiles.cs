/*
 * Holds file-handling helpers that share no state and log most failures through Log instead of
 * throwing. createAggregatedStreamFiles_th concatenates a list of tab files into one .det file,
 * keeping only the first file's header line. It then saves an XML document, passes two .det paths
 * to copyFile and removes a .tmp file. splitFile cuts a file into numbered .xml chunks under a
 * files subfolder, getExternalSourceType maps a source name to one of Log's type constants by URL
 * host and extension, and dumpMessages writes a message list to a text file.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.IO;
using System.Xml;
using System.Security;
using System.Security.Cryptography;
using System.Diagnostics;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Win32;
using OtpNet;
using obnovik.util;



namespace obnovik.entities
{
    public static partial class util
    {
        /// <summary>
        /// NoInlining keeps this method as its own stack frame, so it is never merged into its
        /// caller by the JIT.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void createAggregatedStreamFiles_th(String sessionId, String sourceName, String path, ArrayList tabFilesList, XmlDocument customOdataDesDoc, string existingCustomDescFileName)
        {
            Log.TextBox(sessionId, "Aggregating Stream Files For Source " + sourceName + Environment.NewLine);
            Log.Trace(sessionId, "Started aggregating stream files for source " + sourceName + Environment.NewLine);

            // The writer is opened before the try block, so a failure here, such as a missing
            // source subfolder, escapes the method unlogged; the file is overwritten, not appended
            // to.
            StreamWriter sW = new StreamWriter(path + "\\" + sourceName + "\\" + sourceName + ".det", false, System.Text.Encoding.Default);

            // Counts lines written across all input files, so progress is reported on the running
            // total and not per file.
            int streamwriterCounter = 0;
            int fIndx;
            try
            {
                for (fIndx = 0; fIndx < tabFilesList.Count; ++fIndx)
                {
                    string srcFileName = (string)tabFilesList[fIndx];
                    // A missing input file is logged and skipped, and aggregation goes on with the
                    // next one.
                    if (!File.Exists(srcFileName))
                    {
                        Log.TextBox(sessionId, Log.E, "Could not locate data file: " + srcFileName + Environment.NewLine);
                        Log.Error(sessionId, "Could not locate data file: " + srcFileName + Environment.NewLine);
                        continue;
                    }

                    StreamReader detFile = new StreamReader(srcFileName, System.Text.Encoding.Default);
                    try
                    {
                        int writtenRecs = 0;
                        string line = null;
                        while ((line = detFile.ReadLine()) != null)
                        {
                            // the header line is only taken from the first file
                            if (fIndx > 0 && writtenRecs == 0)
                            {
                                // Counting the dropped header keeps the check above true only for
                                // the first line, e.g. a second file with a header and two records
                                // adds just those two records.
                                ++writtenRecs;
                                continue;
                            }

                            streamwriterCounter = streamwriterCounter + 1;
                            sW.WriteLine(line);
                            ++writtenRecs;

                            // Reports progress after the 500,000th, 1,000,000th and every further
                            // multiple of 500,000 lines written.
                            if (streamwriterCounter % 500000 == 0)
                            {
                                Log.TextBox(sessionId, "Number of lines aggregated: " + streamwriterCounter.ToString() + Environment.NewLine);
                                Log.Trace(sessionId, "Number of lines written to stream: " + streamwriterCounter.ToString() + Environment.NewLine);
                            }
                        }
                    }
                    finally
                    {
                        // Each reader is disposed before the next file is opened, so only one
                        // input is held open at a time.
                        if (detFile != null) detFile.Dispose();
                    }
                }
                // The writer must be closed, flushing its buffer, before the file is copied, or
                // the copy could be truncated.
                sW.Close();
                SaveXml(customOdataDesDoc, existingCustomDescFileName);
                copyFile(sessionId, path + "\\" + sourceName + ".det", path + "\\" + sourceName + "\\" + sourceName + ".det");

                // A failure to delete the .tmp file is only logged and does not undo the
                // aggregation.
                try
                {
                    if (File.Exists(path + "\\" + sourceName + ".tmp"))
                    {
                        File.Delete(path + "\\" + sourceName + ".tmp");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(sessionId, "Error deleting incompelete data file: " + ex.Message);
                }
            }
            catch (Exception e)
            {
                Log.TextBox(sessionId, Log.E, "Error aggregating data files w/hard error: " + e.ToString());
                Log.Error(sessionId, "Error aggregating data files w/hard error: " + e.ToString());
                sW.Close();

                try
                {
                    if (File.Exists(path + "\\" + sourceName + ".tmp"))
                    {
                        File.Delete(path + "\\" + sourceName + ".tmp");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(sessionId, "Error deleting incompelete data file: " + ex.Message);
                    Log.TextBox(sessionId, Log.E, "Error deleting incompelete data file: " + ex.Message);
                }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void splitFile(String sessionId, String reportingDir, String fileName)
        {
            try
            {
                // The chunk size in lines; the first chunk holds one line more, as checked below.
                int linesPerFile = 5000;
                int filenr = 1;
                if (!Directory.Exists(reportingDir))
                {
                    Log.TextBox(sessionId, Log.E, "Could not locate directory: " + reportingDir + Environment.NewLine);
                    Log.Error(sessionId, "Could not locate directory: " + reportingDir + Environment.NewLine);
                    return;
                }

                if (!Directory.Exists(reportingDir + "\\files"))
                {
                    Directory.CreateDirectory(reportingDir + "\\files");
                }

                if (!File.Exists(fileName))
                {
                    Log.TextBox(sessionId, Log.E, "Could not locate file: " + fileName + Environment.NewLine);
                    Log.Error(sessionId, "Could not locate file: " + fileName + Environment.NewLine);
                    return;
                }

                // Deletes earlier chunks of the same input, e.g. for C:\x\globalset.xml the base
                // name is "globalset", so "globalset.3.xml" gives "globalset.3", which starts with
                // "globalset." and is removed.
                string[] files = Directory.GetFiles(reportingDir + "\\files\\", "globalset.*");
                foreach (string file in files)
                {
                    if (System.IO.Path.GetFileNameWithoutExtension(file).IndexOf(System.IO.Path.GetFileNameWithoutExtension(fileName) + ".") == 0)
                    {
                        File.Delete(file);
                    }
                }

                StreamReader metadataFile = new StreamReader(fileName, System.Text.Encoding.Default);
                try
                {
                    // Chunks are named base.N.xml starting at N = 1, written with the system
                    // default encoding.
                    StreamWriter swBuf = new System.IO.StreamWriter(reportingDir + "\\files\\" + System.IO.Path.GetFileNameWithoutExtension(fileName) + "." + filenr.ToString() + ".xml", false, System.Text.Encoding.Default);

                    int i = 0;
                    for (; ; )
                    {
                        String line = metadataFile.ReadLine();

                        if (line == null)
                            break;
                        else
                            swBuf.WriteLine(line);

                        ++i;

                        // the first file takes one line more than the following ones
                        if ((filenr == 1 && i == linesPerFile + 1) || (filenr > 1 && i == linesPerFile))
                        {
                            swBuf.Close();
                            i = 0;
                            filenr++;
                            swBuf = new System.IO.StreamWriter(reportingDir + "\\files\\" + System.IO.Path.GetFileNameWithoutExtension(fileName) + "." + filenr.ToString() + ".xml", false, System.Text.Encoding.Default);
                        }
                    }
                    swBuf.Close();
                }
                finally
                {
                    if (metadataFile != null) metadataFile.Dispose();
                }
            }
            catch (Exception e)
            {
                // Errors here go only to the error log, not to the text box.
                Log.Error(sessionId, "Exception caught while splitting utilMetadata.xml file: " + e.ToString());
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string getExternalSourceType(String sessionId, String sourceName)
        {
            string sourceType = null;
            try
            {
                // The name is upper-cased before its start is compared with Log.HTTP and
                // Log.HTTPS, so the scheme test ignores case.
                bool isHyperlink = sourceName.ToUpper().IndexOf(Log.HTTP) == 0 || sourceName.ToUpper().IndexOf(Log.HTTPS) == 0;

                if (isHyperlink)
                {
                    // Files stored on SharePoint are recognised by their host
                    Uri uri = new Uri(sourceName);
                    bool isSharePoint = uri.Host.EndsWith("sp.local");

                    if (isSharePoint)
                    {
                        return Log.HTTP_DIR_SHAREPOINT;
                    }
                }

                // GetExtension keeps the leading dot and returns an empty string when there is
                // none, which matches none of the extension constants.
                string extension = System.IO.Path.GetExtension(sourceName).ToUpper();

                bool isCsv = extension.Equals(Log.CSV_EXTENTION) || extension.Equals(Log.TXT_EXTENTION) || extension.Equals(Log.TSV_EXTENTION) || extension.Equals(Log.DAT_EXTENTION);
                if (isCsv) return Log.CSV_DIR;

                bool isJson = extension.Equals(Log.JSON_EXTENTION) || extension.Equals(Log.JS_EXTENTION);
                if (isJson) return Log.JSON_DIR;

                // A lowercase name starting with "?$filter" is treated as a lookup set rather than
                // a file.
                bool isLookupSet = sourceName.ToLower().IndexOf("?$filter") == 0;
                if (isLookupSet) return Log.GLOBAL_SET_TYPE;

                // Specific type of XML file to identify for dumping
                bool isExternalSpSourceXml = sourceName.ToUpper().IndexOf(Log.EXTERNAL_SP_SOURCE_XML) == 0;
                // Only names starting with Log.EXTERNAL_SP_SOURCE_XML, compared upper-cased,
                // become XML_DIR.
                if (isExternalSpSourceXml) return Log.XML_DIR;

                // Whatever is left becomes HTTP_DIR for a hyperlink or GLOBAL_ENTITY_TYPE
                // otherwise.
                if (isHyperlink)
                {
                    sourceType = Log.HTTP_DIR;
                }
                else
                {
                    sourceType = Log.GLOBAL_ENTITY_TYPE;
                }
            }
            catch (Exception e)
            {
                Log.TextBox(sessionId, Log.E, "Error determining external source type w/error: " + e.ToString());
                Log.Error(sessionId, "Error determining external source type w/error: " + e.ToString());
                sourceType = null;
            }
            return sourceType;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void dumpMessages(String sessionId, List<String> msgList, String logDirectory)
        {
            try
            {
                // Unlike splitFile's files subfolder, a missing log directory is not created; the
                // call just logs and returns.
                if (!Directory.Exists(logDirectory))
                {
                    Log.TextBox(sessionId, Log.E, "Could not locate log directory: " + logDirectory + Environment.NewLine);
                    Log.Error(sessionId, "Could not locate log directory: " + logDirectory + Environment.NewLine);
                    return;
                }

                // The file is overwritten on each call and gets one message per line in list
                // order.
                StreamWriter logFile = new System.IO.StreamWriter(logDirectory + "\\web.messages.txt", false, System.Text.Encoding.Default);
                for (int i = 0; i < msgList.Count; ++i)
                {
                    logFile.WriteLine(msgList[i]);
                }
                logFile.Close();
            }
            catch (Exception ee)
            {
                Log.Error(sessionId, "Error dumping web context messages to log with error: " + ee.ToString());
            }

        }
    }
}
