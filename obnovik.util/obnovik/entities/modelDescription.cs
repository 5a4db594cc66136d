/*
 * Loads a model's XML configuration file in the constructor and exposes the values it finds
 * through getters. The constructor first checks that the configuration file and the model
 * directory exist. It then reads the first model, results, excel-interface, ODataPublishing and
 * solver elements, plus every worktable element, into fields. Each failure is logged through Log
 * and recorded in status, which callers read through getStatus. saveConfigFile writes the current
 * field values back over the same file. getSheetName resolves a sheet id against the worktables
 * read from the file first, then against a fixed table of names.
 */
using System;
using System.Xml;
using System.Windows.Forms;
using System.IO;
using obnovik.util;
using System.Collections;
using System.Runtime.Serialization;
using obnovik.entities;

namespace obnovik.entities
{
    [DataContract]
    public class modelDescription
    {
        /// <summary>
        /// Model name passed to the constructor, used in log messages; the name "test" suppresses
        /// the missing-results warning.
        /// </summary>
        string modelName;
        string modelFileName;
        string modelResultsFileName;
        string modelPath;
        string configFile;
        int traceLevel;
        string xlInterface;
        bool oDataPublishing;
        /// <summary>
        /// Maps worktable id to sheet name, both strings read from the file. It stays null if the
        /// constructor returns before the file has been parsed, so saveConfigFile and getSheetName
        /// depend on a construction that got past loading.
        /// </summary>
        Hashtable outRequestedWorktables;
        /// <summary>
        /// Starts true and is set false on any constructor failure: missing file or directory, XML
        /// parse error, or any exception caught while reading.
        /// </summary>
        bool status;
        /// <summary>
        /// Session value handed to every Log call so messages are tied to the caller's session.
        /// </summary>
        string sess;


        /// <summary>
        /// Returns whatever util.version() returns.
        /// </summary>
        public static string version()
        {
            return util.version();
        }

        /// <summary>
        /// n is the model name, pa the model directory and cf the path of the XML configuration
        /// file that is read here and later overwritten by saveConfigFile.
        /// </summary>
        public modelDescription(string sess, string n, string pa, string cf, obnovik.util.users curUsers)
        {
            modelName = null;
            modelFileName = null;
            modelResultsFileName = null;
            modelPath = null;
            configFile = null;
            traceLevel = 0;
            xlInterface = null;
            oDataPublishing = true;
            modelName = n;
            modelFileName = null;
            modelResultsFileName = null;
            modelPath = pa;
            configFile = cf;
            // Defaults that stand when the file has no excel-interface or ODataPublishing value:
            // "default" and publishing on.
            xlInterface = "default";
            oDataPublishing = true;
            status = true;
            this.sess = sess;
            // Both existence checks run before any parsing. Each failure logs to the text box and
            // the error log, sets status false and returns, leaving every parsed field at its
            // default.
            if (!File.Exists(configFile))
            {
                Log.TextBox(sess, Log.E, "Model configuration file: " + configFile + " does not exist.");
                Log.Error(sess, "Configuration file " + configFile + " was not found for model " + n);
                status = false;
                return;
            }
            if (!Directory.Exists(modelPath))
            {
                Log.TextBox(sess, Log.E, "Directory for Model directory: " + modelPath + " does not exist.");
                Log.Error(sess, "Model directory " + modelPath + " does not exist.");
                status = false;
                return;
            }
            Log.Trace(sess, "Reading model configuration");
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, Load does not fetch external resources such as DTDs referenced
                // by the file.
                doc.XmlResolver = null;
                // XmlException is caught on its own so the message can report line and position.
                // Other exceptions reach the outer catch.
                try
                {
                    doc.Load(configFile);
                }
                catch (System.Xml.XmlException ex)
                {
                    Log.TextBox(sess, Log.E, "Exception parsing " + configFile + " Line=" + ex.LineNumber + " Position=" + ex.LinePosition + " " + ex.Message);
                    Log.Error(sess, "Exception " + ex.ToString());
                    status = false;
                    return;
                }
                outRequestedWorktables = new Hashtable();
                XmlNodeList nodes;
                XmlNode modelNode;
                int i;

                // GetElementsByTagName matches at any depth, and only the first match is used. The
                // loop keeps overwriting, so the last name child wins:
                // <model><name>a</name><name>b</name></model> yields "b".
                nodes = doc.GetElementsByTagName("model");
                if (nodes.Count != 0)
                {
                    modelNode = nodes[0];

                    if (modelNode.HasChildNodes)
                    {

                        for (i = 0; i < modelNode.ChildNodes.Count; i++)
                        {
                            if (modelNode.ChildNodes[i].Name.Equals("name"))
                            {
                                modelFileName = modelNode.ChildNodes[i].InnerText;
                            }
                        }
                    }
                }
                // A missing model name is only a warning; status stays true and modelFileName
                // stays null.
                if (modelFileName == null)
                {
                    Log.Warning(sess, "WARNING: OBNOVIK produces no modelins for the input file " + modelName);
                }

                nodes = doc.GetElementsByTagName("results");
                if (nodes.Count != 0)
                {
                    XmlNode resultsNode = nodes[0];
                    if (resultsNode.HasChildNodes)
                    {
                        for (i = 0; i < resultsNode.ChildNodes.Count; i++)
                        {
                            if (resultsNode.ChildNodes[i].Name.Equals("name"))
                            {
                                modelResultsFileName = resultsNode.ChildNodes[i].InnerText;
                            }
                        }
                    }
                }
                // A missing results name is logged unless the model is named exactly "test".
                if (modelResultsFileName == null && !modelName.Equals("test"))
                {
                    Log.Warning(sess, "No results file is defined for model " + modelName);
                }

                nodes = doc.GetElementsByTagName("excel-interface");
                if (nodes.Count != 0)
                {
                    XmlNode interfaceNode = nodes[0];
                    if (interfaceNode.HasChildNodes)
                    {
                        for (i = 0; i < interfaceNode.ChildNodes.Count; i++)
                        {
                            if (interfaceNode.ChildNodes[i].Name.Equals("value"))
                            {
                                xlInterface = interfaceNode.ChildNodes[i].InnerText;
                            }
                        }
                    }
                }

                nodes = doc.GetElementsByTagName("ODataPublishing");
                if (nodes.Count != 0)
                {
                    XmlNode publishingNode = nodes[0];
                    if (publishingNode.HasChildNodes)
                    {
                        for (i = 0; i < publishingNode.ChildNodes.Count; i++)
                        {
                            if (publishingNode.ChildNodes[i].Name.Equals("value"))
                            {
                                string publishing = publishingNode.ChildNodes[i].InnerText;
                                // The comparison is case-sensitive, so only the exact text "FALSE"
                                // turns publishing off. "false", "False" or any other text leaves
                                // it true.
                                if (publishing.Equals("TRUE"))
                                {
                                    oDataPublishing = true;
                                }
                                else if (publishing.Equals("FALSE"))
                                {
                                    oDataPublishing = false;
                                }
                                else
                                {
                                    oDataPublishing = true;
                                }
                            }
                        }
                    }
                }

                nodes = doc.GetElementsByTagName("solver");
                if (nodes.Count != 0)
                {
                    XmlNode solverNode = nodes[0];
                    int j;
                    if (solverNode.HasChildNodes)
                    {

                        for (j = 0; j < solverNode.ChildNodes.Count; j++)
                        {
                            if (solverNode.ChildNodes[j].Name.Equals("trace-level"))
                            {
                                // Text that is not an integer is logged and traceLevel keeps its
                                // earlier value. A number too large for int raises
                                // OverflowException instead, which is not caught here: it reaches
                                // the outer catch and sets status false.
                                try
                                {
                                    traceLevel = System.Convert.ToInt32(solverNode.ChildNodes[j].InnerText);
                                }
                                catch (System.FormatException ex)
                                {
                                    Log.Error(sess, "Unable to convert " + solverNode.ChildNodes[j].InnerText + " to an integer : " + ex.ToString());
                                }
                            }
                        }
                    }
                }

                // Every worktable element in the document is read, wherever it sits.
                // saveConfigFile writes them all under outputs, so a saved file reloads with the
                // same set.
                nodes = doc.GetElementsByTagName("worktable");
                if (nodes.Count != 0)
                {
                    int jj;
                    int k;
                    for (jj = 0; jj < nodes.Count; jj++)
                    {
                        XmlNode outPut = nodes[jj];
                        string name = null;
                        string id = null;
                        if (outPut.HasChildNodes)
                        {
                            for (k = 0; k < outPut.ChildNodes.Count; k++)
                            {
                                if (outPut.ChildNodes[k].Name.Equals("id"))
                                {
                                    id = outPut.ChildNodes[k].InnerText;
                                }
                                if (outPut.ChildNodes[k].Name.Equals("name"))
                                {
                                    name = outPut.ChildNodes[k].InnerText;
                                }
                            }
                            // A worktable without both an id and a name child is skipped without
                            // logging.
                            if (name != null && id != null)
                            {
                                // Hashtable.Add throws on a duplicate id. The outer catch then
                                // sets status false, and any later worktables are not read.
                                outRequestedWorktables.Add(id, name);
                            }
                        }
                    }
                }
            }
            catch (System.Exception exc)
            {
                Log.TextBox(sess, Log.E, "Exception " + exc.ToString());
                Log.Error(sess, "Exception " + exc.ToString());
                status = false;
            }
        }

        /// <summary>
        /// Callers should check this before relying on the other getters, since a failed
        /// constructor leaves most fields null or default.
        /// </summary>
        public bool getStatus() { return status; }
        public string getModelPath() { return modelPath; }



        /// <summary>
        /// Builds a new document from the fields rather than editing the loaded one, so elements
        /// and layout that were not read are not kept, and inputs is always written empty. The root
        /// element is named configuration; loading matches tag names at any depth, so the root name
        /// does not matter when reading back. It returns true whenever it finishes; write errors
        /// surface as exceptions.
        /// </summary>
        public bool saveConfigFile()
        {
            XmlDocument configDoc = new XmlDocument();
            XmlElement element1 = configDoc.CreateElement("configuration");
            XmlElement element2, element3, element4, element5, element6, element7, element8, element9, element10, element11, element12, element13, element14, element15, element16;
            configDoc.AppendChild(element1);
            element2 = configDoc.CreateElement("excel-interface");
            element1.AppendChild(element2);
            element3 = configDoc.CreateElement("value");
            element2.AppendChild(element3);
            element3.InnerText = xlInterface;
            element4 = configDoc.CreateElement("ODataPublishing");
            element1.AppendChild(element4);
            element5 = configDoc.CreateElement("value");
            element4.AppendChild(element5);
            if (oDataPublishing)
            {
                element5.InnerText = "TRUE";
            }
            else
            {
                element5.InnerText = "FALSE";
            }
            element6 = configDoc.CreateElement("model");
            element1.AppendChild(element6);
            element7 = configDoc.CreateElement("name");
            element6.AppendChild(element7);
            element7.InnerText = modelFileName;
            element8 = configDoc.CreateElement("results");
            element1.AppendChild(element8);
            element9 = configDoc.CreateElement("name");
            element8.AppendChild(element9);
            element9.InnerText = modelResultsFileName;
            element10 = configDoc.CreateElement("solver");
            element1.AppendChild(element10);
            element11 = configDoc.CreateElement("trace-level");
            element10.AppendChild(element11);
            element11.InnerText = System.Convert.ToString(traceLevel);
            element12 = configDoc.CreateElement("inputs");
            element1.AppendChild(element12);
            element13 = configDoc.CreateElement("outputs");
            element1.AppendChild(element13);
            // Keys are sorted with the default comparer so the output order does not depend on
            // Hashtable ordering; ids "b" and "a" are written as "a" then "b".
            ArrayList order = new ArrayList(outRequestedWorktables.Keys);
            order.Sort();
            for (int counter = 0; counter < order.Count; counter++)
            {
                element14 = configDoc.CreateElement("worktable");
                element13.AppendChild(element14);
                element15 = configDoc.CreateElement("id");
                element14.AppendChild(element15);
                element15.InnerText = (string)order[counter];
                element16 = configDoc.CreateElement("name");
                element14.AppendChild(element16);
                element16.InnerText = (string)outRequestedWorktables[order[counter]];
            }
            // Opens configFile for writing, replacing its contents. A null encoding makes
            // XmlTextWriter write UTF-8.
            XmlWriter writer = new XmlTextWriter(configFile, null);
            try
            {
                configDoc.Save(writer);
            }
            finally
            {
                // Closing in finally releases the file even if Save throws.
                writer.Close();
            }

            return true;
        }
        public string getModelFileName() { return modelFileName; }
        public string getModelResultsFileName() { return modelResultsFileName; }
        public string getXLInterface() { return xlInterface; }

        public bool getODataPublishing() { return oDataPublishing; }

        /// <summary>
        /// The setters change only the in-memory value; saveConfigFile must be called to persist
        /// it.
        /// </summary>
        public void setODataPublishing(bool b)
        {
            oDataPublishing = b;
        }
        public void setModelFileName(string fileName)
        {
            modelFileName = fileName;
        }
        public void setModelResultsFileName(string resultsFileName)
        {
            modelResultsFileName = resultsFileName;
        }
        public int getTraceLevel() { return traceLevel; }
        public string getModelName() { return modelName; }
        /// <summary>
        /// Ids from the configuration file take priority over the fixed table. A worktable with id
        /// "control" and name "Main" returns "Main", not "Control". All comparisons are exact and
        /// case-sensitive.
        /// </summary>
        public string getSheetName(string sheetId)
        {
            string outString;
            if (outRequestedWorktables.ContainsKey(sheetId))
            {
                outString = (string)outRequestedWorktables[sheetId];
                return outString;
            }


            if (sheetId.Equals("autodetect"))
            {
                outString = "AutoDetect";
            }
            else if (sheetId.Equals("selector1"))
            {
                outString = "Selector1";
            }
            else if (sheetId.Equals("ls?"))
            {
                outString = "LS";
            }
            else if (sheetId.Equals("control"))
            {
                outString = "Control";
            }
            else if (sheetId.Equals("_new_"))
            {
                outString = "NEW versions";
            }
            else if (sheetId.Equals("act_model_"))
            {
                outString = "Activation Model Selections";
            }
            else if (sheetId.Equals("act_flag_"))
            {
                outString = "Activation Flags";
            }
            else if (sheetId.Equals("act_list_"))
            {
                outString = "Activation Selections";
            }
            else if (sheetId.Equals("dash_alg"))
            {
                outString = "Artificial";
            }
            else if (sheetId.Equals("choose_"))
            {
                outString = "Selections";
            }
            else if (sheetId.Equals("cmb_state"))
            {
                outString = "Cases";
            }
            else if (sheetId.Equals("cmb_pick_"))
            {
                outString = "Choose";
            }
            else if (sheetId.Equals("color_"))
            {
                outString = "Colors";
            }
            else if (sheetId.Equals("conjoint_scales"))
            {
                outString = "Conjoint Scales";
            }
            else if (sheetId.Equals("plot_param_list"))
            {
                outString = "Plotting";
            }
            else if (sheetId.Equals("cur_user"))
            {
                outString = "User Login";
            }
            else if (sheetId.Equals("file_open"))
            {
                outString = "File Open";
            }
            else if (sheetId.Equals("thelp"))
            {
                outString = "Help";
            }
            else if (sheetId.Equals("tz_ae"))
            {
                outString = "Adjustments";
            }
            else if (sheetId.Equals("records"))
            {
                outString = "Records";
            }
            else
            {
                // Unknown ids are only traced, and null is returned, so callers must handle a null
                // sheet name.
                Log.Trace(sess, "Parsing outputs failed to identify a sheet name for Table ID = " + sheetId + " does not exist.");
                return null;
            }
            return outString;
        }
    }
}
