/*
 * Validates the files of one custom OData stream and builds a customStreamCfg that describes it.
 * getCustomStreamCfg walks fileList and drops each file that is missing or not under a model's
 * OData folder. Each drop deletes the stream's config directory and sets a flag in needToSaveCfg.
 * For every remaining file it reads the stream info and the model label from the file's XML, and
 * all kept files must carry the same stream info. The result also holds the lowest user privilege
 * across the models and whether a saved name.xml exists.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using SpecialSettings;

namespace obnovik.util
{
    public class customStreamConfig
	{
        public string name;
        public string sessionId;
        /// <summary>
        /// Holds the caller's list reference, so when getCustomStreamCfg removes invalid paths, the
        /// list the caller passed in changes too.
        /// </summary>
        public ArrayList fileList;

        public customStreamConfig(string sess, string _name, ArrayList _fileList)
		{
            sessionId = sess;
            name = _name;
			fileList = _fileList;
		}

		public string getName() { return name; }
		public ArrayList getFileList() { return fileList; }
		public void setFileList(ArrayList fl) { fileList = fl; }

		/// <summary>
		/// Returns null on the first kept file whose XML lacks exactly one models element,
		/// disagrees on stream info, or yields no model label; invalid paths are removed and
		/// skipped instead.
		/// </summary>
		public customStreamCfg getCustomStreamCfg(string vaAbcModelsPath, string curUser, users usersList, string customOdataDirectory, ArrayList needToSaveCfg)
		{
			List<modelInstance> cfgModels = new List<modelInstance>();

			string streamInfo = null;
			string cfgState = null;
			// Starts at 7 and keeps the minimum privilege over valid files; e.g. privileges 5 and
			// 3 give 3, and a list with no valid files returns 7.
			int userPriv = 7;

			for(int i = 0; i < fileList.Count; i++)
			{
                string path = (string)fileList[i];
				string modelLabel = null;
				string modelName = null;
				bool valid = true;

				if (!File.Exists(path))
				{
					Log.TextBox(sessionId, Log.E, path + " not exist");
					valid = false;
				}

				if (path.IndexOf("\\OData") == -1)
				{
					Log.Error(sessionId, "Custom OData configuration " + path + " is not in a model directory");
					Log.TextBox(sessionId, Log.E, path + " is not in a model directory");
					valid = false;
				}

				if (valid)
				{
					// The model directory is the path up to the last "\OData". Its last segment
					// after the S character becomes the model name, which must also have a TRC
					// file under vaAbcModelsPath.
					string modelDir = path.Substring(0, path.LastIndexOf("\\OData"));

					if (modelDir.IndexOf((char) customODataSpecialSettings.S) == -1)
					{
						Log.Error(sessionId, "Custom OData configuration " + path + " is not in a model directory");
						Log.TextBox(sessionId, Log.E, path + " is not in a model directory");
						valid = false;
					}

					if (valid)
					{
						modelName = modelDir.Substring(modelDir.LastIndexOf((char) customODataSpecialSettings.S) + 1);

						if (!File.Exists(vaAbcModelsPath + (char) customODataSpecialSettings.S + modelName + customODataSpecialSettings.TRC))
						{
							Log.Error(sessionId, "Custom OData configuration " + vaAbcModelsPath + (char) customODataSpecialSettings.S + modelName + " not exist");
							Log.TextBox(sessionId, Log.E, vaAbcModelsPath + (char) customODataSpecialSettings.S + modelName + " not exist");
							valid = false;
						}
					}
				}

				if (!valid)
				{
					fileList.Remove(path);
					// Stepping i back stops the next file, which shifts into this index, from
					// being skipped. It also makes i == 0 below mean the first valid file: if file
					// 0 is removed, the old file 1 is then checked at i = 0.
					i--;

					if (needToSaveCfg != null)
					{
						if (needToSaveCfg.Count == 0)
							needToSaveCfg.Add(true);
						else
							needToSaveCfg[0] = true;
					}

					// Any invalid file deletes the whole directory named after this stream under
					// customOdataDirectory; a failed delete is only logged.
					string cfgDir = customOdataDirectory + (char) customODataSpecialSettings.S + name;

					if (Directory.Exists(cfgDir))
					{
						try
						{
							Directory.Delete(cfgDir, true);
						}
						catch (Exception ex)
						{
							Log.Error(sessionId, "Cannot delete " + cfgDir + ": " + ex.ToString());
						}
					}
					else
					{
						Log.Error(sessionId, "Custom OData directory " + cfgDir + " not exist");
						Log.Trace(sessionId, "Custom OData directory " + cfgDir + " not exist");
					}
					continue;
				}

				int priv = usersList.getUserPrivilege(modelName, curUser);
				if (priv < userPriv)
					userPriv = priv;

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(path);

                XmlNodeList xmlNodeList = xmlDoc.GetElementsByTagName(customODataSpecialSettings.MODELS);

                if (xmlNodeList.Count != 1)
                {
					Log.Error(sessionId, "Custom OData configuration " + path + " - no models");
					Log.TextBox(sessionId, Log.E, path + " - no models");
					return null;
                }

				XmlNode xmlNode = xmlNodeList[0];

				// The first valid file sets the stream info; every later one must match it
				// exactly, or the call returns null.
				if (i == 0)
				{
					streamInfo = xmlNode.InnerText;
				}
				else if (streamInfo == null || !streamInfo.Equals(xmlNode.InnerText))
				{
					Log.Error(sessionId, "Custom OData configuration: " + streamInfo + " differs from " + xmlNode.InnerText + " in stream " + name);
					Log.TextBox(sessionId, Log.E, "Configuration " + streamInfo + " differs from " + xmlNode.InnerText + " in stream " + name);
					return null;
				}

                XmlNodeList xmlModelNodeList = xmlDoc.GetElementsByTagName(customODataSpecialSettings.MODEL);

                if (xmlModelNodeList.Count == 1)
                {
                    XmlNode xmlModelNode = xmlModelNodeList[0];
                    modelLabel = xmlModelNode.InnerText;
				}

				// Without a single model element, the label comes from a filter that must contain
				// "*". That filter is matched against file names in the model's OData directory.
				if (modelLabel == null)
				{
					XmlNodeList xmlFilterNodeList = xmlDoc.GetElementsByTagName("filter");

					if (xmlFilterNodeList.Count != 1)
					{
						Log.Error(sessionId, "Custom OData configuration " + path + " - no model filter");
						Log.TextBox(sessionId, Log.E, path + " - no model filter");
						return null;
					}

					string filter = xmlFilterNodeList[0].InnerText;

					if (filter.IndexOf("*") == -1)
					{
						Log.Error(sessionId, "Custom OData configuration " + path + " - invalid model filter");
						Log.TextBox(sessionId, Log.E, path + " - invalid model filter");
						return null;
					}

					string dataDir = vaAbcModelsPath + (char) customODataSpecialSettings.S + modelName + "\\OData";

					if (!Directory.Exists(dataDir))
					{
						Log.Error(sessionId, "Model data directory " + vaAbcModelsPath + (char) customODataSpecialSettings.S + modelName + " not exist");
						Log.TextBox(sessionId, Log.E, "Model data directory " + vaAbcModelsPath + (char) customODataSpecialSettings.S + modelName + " not exist");
						return null;
					}

					string[] files = Directory.GetFiles(vaAbcModelsPath + (char) customODataSpecialSettings.S + modelName + "\\OData");

					for (int j = 0; j < files.Length; j++)
					{
						string fileName = files[j];
						fileName = fileName.Substring(fileName.LastIndexOf((char) customODataSpecialSettings.S) + 1);

						int ind = fileName.ToUpper().LastIndexOf(".TRC");

						// A file matches when ".TRC" (any case) starts exactly 21 characters
						// before the end of its name and the part before it is a prefix of the
						// filter. For example, filter "abc*" matches a name "abc.trc" plus 17 more
						// characters, giving label "abc". Only the first match in GetFiles order
						// is used.
						if (ind != -1 && ind == fileName.Length - 21 && filter.IndexOf(fileName.Substring(0, ind)) == 0)
						{
							modelLabel = fileName.Substring(0, ind);
							break;
						}
					}

					if (modelLabel == null)
					{
						Log.Error(sessionId, "Custom OData model not found");
						Log.TextBox(sessionId, Log.E, "Model not found");
						return null;
					}
				}

				cfgModels.Add(new modelInstance(modelName, modelLabel));
			}

			// Marks the stream "saved" when name.xml already exists in customOdataDirectory,
			// otherwise "new".
			if (File.Exists(customOdataDirectory + (char) customODataSpecialSettings.S + name + ".xml"))
				cfgState = "saved";
			else
				cfgState = "new";

            return new customStreamCfg(name, streamInfo, cfgModels, userPriv, cfgState);
		}
	}
}
