/*
 * Stores the odata stream configuration: a list of directories, one custom directory, and named
 * custom streams, each with a list of files. The configuration is kept as AES-encrypted XML in
 * configFile. The two-argument constructor decrypts and parses that file. Each method that changes
 * the lists then calls saveOdataStreamsConfigFile, which backs up the old file, writes a new
 * encrypted one and re-reads it to verify it. Per-stream attribute filters live in a separate
 * unencrypted XML file at customDir\name\name-config.xml. The attribute filter methods read and
 * write that file, and checkCustomStreamConfig checks a stream's files against it. Failures are
 * mostly reported through Log.Error and Log.TextBox, together with a false, null or message return
 * value.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace obnovik.util
{

	public partial class odataStreamsConfig
	{
		/// <summary>
		/// Directory strings in insertion order, saved as odataStreamDir elements.
		/// addOdataDirectory refuses exact duplicates; the comparison is case-sensitive.
		/// </summary>
		private ArrayList odataStreamDirs = null;               // list of directories
		/// <summary>
		/// Base path of all stream directories, joined as customDir + "\\" + name. Loading leaves
		/// it null when the saved odataCustomDir element is empty or appears more than once.
		/// </summary>
		private string customDir = null;                        // custom odata streams directory
		/// <summary>
		/// Holds customStreamConfig objects. addCustomOdataStream keeps their names unique, and
		/// every lookup by name takes the first match.
		/// </summary>
		private ArrayList customStreams = null;                 // custom odata streams
		private string configFile = null;                       // the config file
		/// <summary>
		/// Static, so every instance logs under the session of the most recently constructed
		/// instance, including the temporary instances made while saving.
		/// </summary>
		private static string session = null;                   // used for logging
        /// <summary>
        /// Set to false by the loading constructor when the file cannot be decrypted, parsed or
        /// recognised. saveOdataStreamsConfigFile reads it through getStatus to decide whether to
        /// restore the backup.
        /// </summary>
        private bool stat = true;

		public static string version() {
			return "0.0.0.0";
		}

		/// <summary>
		/// Adds an HTML-escaping layer on top of the XML escaping that InnerText already applies,
		/// and the loading constructor removes it again with HtmlDecode. For example, "a&amp;b" is
		/// stored as the text "a&amp;amp;b", and XML then writes that as "a&amp;amp;amp;b".
		/// </summary>
		public string HTMLEncodeSpecialChars(string text) {
			return WebUtility.HtmlEncode(text);
		}

		/// <summary>
		/// Never reads configFile. Even when create is false and the file exists, this instance
		/// starts with empty lists, so its first save overwrites the file with only what was added
		/// afterwards.
		/// </summary>
		public odataStreamsConfig(string sess, string cf, bool create) {
			odataStreamDirs = null;
			customDir = null;
			customStreams = null;
			configFile = null;
            stat = true;

			session = sess;
			configFile = cf;

			if (create) {
				// a brand new config file will be written, so drop the existing one
				if (File.Exists(configFile)) {
					File.Delete(configFile);
				}
			}

			// The lists are allocated after the optional delete, so the add methods can be used
			// straight away.
			odataStreamDirs = new ArrayList();
			customStreams = new ArrayList();
		}

		/** loads the config file written by saveOdataStreamsConfigFile */
		public odataStreamsConfig(string sess, string cf) {
			// The lists are allocated before any early return, so a missing or unreadable file
			// gives an empty configuration rather than null fields.
			odataStreamDirs = new ArrayList();
			customDir = null;
			customStreams = new ArrayList();
			stat = true;

			session = sess;
			configFile = cf;

			// no config file yet: an empty configuration
			if (!File.Exists(configFile)) {
				return;
			}

			XmlDocument doc = new XmlDocument();
			// Setting XmlResolver to null stops the parser from fetching external DTDs or entities
			// referenced by the document.
			doc.XmlResolver = null;
			try {
				// the file is written AES encrypted, with the same key and initial value
				Aes aes = Aes.Create();
				aes.Key = Encoding.ASCII.GetBytes("REPLACE_WITH_A_32_CHARACTER_KEY!");
				aes.IV = Encoding.ASCII.GetBytes("REPLACE_WITH_IV!");

				// The chain is file, then decrypting CryptoStream, then StreamReader. The whole
				// plaintext is read into memory before parsing, and the using blocks close all
				// three objects.
				ICryptoTransform cryptoTransform = aes.CreateDecryptor(aes.Key, aes.IV);
				using (FileStream fileStream = new FileStream(configFile, FileMode.Open, FileAccess.Read)) {
					using (CryptoStream cryptoStream = new CryptoStream(fileStream, cryptoTransform, CryptoStreamMode.Read)) {
						using (StreamReader streamReader = new StreamReader(cryptoStream)) {
							doc.LoadXml(streamReader.ReadToEnd());
						}
					}
				}
			} catch (Exception e) {
				// Any I/O, cryptographic or XML error ends loading here. The lists stay empty and
				// stat becomes false, which the save verification relies on.
				Log.Error(session, "Could not read the odata streams configuration " + configFile + ": " + e.Message);
				stat = false;
				return;
			}

			// A file that decrypts to well-formed XML with a different root element is rejected in
			// the same way as an unreadable one.
			if (!doc.DocumentElement.Name.Equals("odataStreamsConfig")) {
				Log.Error(session, "Could not read the odata streams configuration " + configFile + ": unknown format.");
				stat = false;
				return;
			}

			// GetElementsByTagName searches the whole document in document order, so the
			// directories come back in the order they were saved. The odataStreamDirs wrapper
			// element is not needed for reading.
			XmlNodeList nodes = doc.GetElementsByTagName("odataStreamDir");
			for (int i = 0; i < nodes.Count; i++) {
				odataStreamDirs.Add(WebUtility.HtmlDecode(nodes[i].InnerText));
			}

			// an empty custom directory was saved from an unset one
			nodes = doc.GetElementsByTagName("odataCustomDir");
			// Exactly one element with non-empty text is required; in every other case customDir
			// stays null. Example: an empty element saved from a null customDir loads back as
			// null.
			if (nodes.Count == 1 && !nodes[0].InnerText.Equals("")) {
				customDir = WebUtility.HtmlDecode(nodes[0].InnerText);
			}

			// Each customStream element becomes one customStreamConfig. If name occurs twice the
			// last one wins, a missing name gives null, and fileName children keep their order.
			nodes = doc.GetElementsByTagName("customStream");
			for (int i = 0; i < nodes.Count; i++) {
				string name = null;
				ArrayList fileList = new ArrayList();

				for (int k = 0; k < nodes[i].ChildNodes.Count; k++) {
					XmlNode child = nodes[i].ChildNodes[k];
					if (child.Name.Equals("name")) {
						name = WebUtility.HtmlDecode(child.InnerText);
					}
					if (child.Name.Equals("fileName")) {
						fileList.Add(WebUtility.HtmlDecode(child.InnerText));
					}
				}

				customStreams.Add(new customStreamConfig(session, name, fileList));
			}
		}
		
		/** removes the custom odata streams that have no files left */
		public void checkOrphanedStreams() {
			// Removing a stream shifts the later ones down by one, so i-- makes the loop check the
			// same index again. Example: with [A(empty), B], A is removed at i=0, i goes to -1 and
			// then 0, and B is checked. Each removal saves the file separately.
			for (int i = 0; i < customStreams.Count; i++) {
                customStreamConfig csc = (customStreamConfig)(customStreams[i]);

				if (csc.getFileList().Count == 0) {
					this.removeCustomOdataStream(csc.getName());
					Log.Warning(session, "Removed orphaned custom odata stream " + csc.getName());
					i--;
				}
			}
		}

        public bool getStatus() {
            return this.stat;
        }

		/* controlling the directories list */
		public bool addOdataDirectory(string dir) {
            // Contains compares strings exactly, so "C:\data" and "c:\data\" count as different
            // directories.
            bool ret;

            if (odataStreamDirs.Contains(dir)) {
                Log.Error(session, "Odata directory " + dir + " already exists.");
                Log.TextBox(session, Log.E, "Directory " + dir + " is already listed.");

                ret = false;
            } else {
                // add dir to the list
                odataStreamDirs.Add(dir);

                // save changes to file
                if (!this.saveOdataStreamsConfigFile()) {
                    Log.Error(session, "Could not save the odata directory list.");
                    Log.TextBox(session, Log.E, "Error while saving the odata streams configuration.");

                    ret = false;
                } else {
                    ret = true;
                }
            }

            return ret;
		}

		/// <summary>
		/// ArrayList.Remove deletes only the first equal entry; that is enough because
		/// addOdataDirectory prevents duplicates.
		/// </summary>
		public bool removeOdataDirectory(string dir) {
			if (!odataStreamDirs.Contains(dir)) {
				Log.Error(session, "Odata directory " + dir + " not found in list.");
				Log.TextBox(session, Log.E, "Verzeichnis " + dir + " ist der Liste der Verzeichnisse nicht bekannt.");
                return false;
			} else {
				odataStreamDirs.Remove(dir);
			}

			// save changes to file
			if (!this.saveOdataStreamsConfigFile()) {
				Log.Error(session, "Could not remove the odata directory.");
				Log.TextBox(session, Log.E, "Error while saving the odata streams configuration.");
				return false;
			} else {
				return true;
			}
		}

		/// <summary>
		/// A new list replaces the old one rather than clearing it, so any list obtained earlier
		/// from getOdataDirectories keeps the old entries and is no longer saved.
		/// </summary>
		public bool resetOdataDirectories() {
			odataStreamDirs = new ArrayList();

			if (!saveOdataStreamsConfigFile()) {
				Log.Error(session, "Could not reset the odata directories.");
				Log.TextBox(session, Log.E, "Error while saving the odata streams configuration.");
                return false;
			} else {
                return true;
			}
		}

		/// <summary>
		/// The value is not validated; null is accepted and saved as an empty element. Existing
		/// stream directories are not moved, so the stream paths built afterwards point into the
		/// new directory.
		/// </summary>
		public bool changeCustomOdataDirectory(string dir) {
			// now change the custom directory to the new one
			customDir = dir;

			// write to odataStreams config file
			if (!this.saveOdataStreamsConfigFile()) {
				Log.Error(session, "Could not change the custom odata directory.");
				Log.TextBox(session, Log.E, "Error while saving the odata streams configuration.");
				return false;
			}

			return true;
		}

		/// <summary>
		/// The name becomes a directory name under customDir, so any character from
		/// Path.GetInvalidFileNameChars is rejected. For example, "a/b" is refused on '/'. The
		/// duplicate check below compares names case-sensitively.
		/// </summary>
		public bool addCustomOdataStream(string name, ArrayList fileList) {
			// the name is used as a directory name
			char[] invalidChars = Path.GetInvalidFileNameChars();
			foreach (char invalidChar in invalidChars) {
				if (name.IndexOf(invalidChar) != -1) {
					Log.Error(session, "Custom odata stream " + name + " contains the invalid character " + invalidChar.ToString() + ".");
					Log.TextBox(session, Log.E, "Data stream " + name + " cannot be created: " + name + " contains the invalid character " + invalidChar.ToString() + ".");
					return false;
				}
			}

			// check that the stream doesn't exist yet
			for (int i = 0; i < customStreams.Count; i++) {
				customStreamConfig csc = (customStreamConfig)(customStreams[i]);
				if (csc.getName().Equals(name)) {
					Log.Error(session, "Custom odata stream " + name + " already exists.");
					Log.TextBox(session, Log.E, "Data stream " + name + " is already listed.");
					return false;
				}
			}

			customStreamConfig newStream = new customStreamConfig(session, name, fileList);
			customStreams.Add(newStream);

			if (!this.saveOdataStreamsConfigFile()) {
				Log.Error(session, "Could not save the new custom odata stream.");
				Log.TextBox(session, Log.E, "Error while saving the odata streams configuration.");
				return false;
			}

			return true;
		}

		/** checks that all files of a custom odata stream fit together.
         * returns an empty string or an error message. */
		public string checkCustomStreamConfig(string odataCustomDir, customStreamConfig csc) {
			// Checks every file of a stream against the first one. Each file must exist and
			// contain exactly one type, id, dataFile and date element. Its data file must exist
			// and its date must parse. Its attribute filter count must match the stream's config
			// file, and its attributes must equal the reference file's, position by position.
			// Returns "" when all pass, or the first error message. Exceptions thrown while
			// loading the XML are not caught here.
			string streamName = csc.getName();
			string[] files = null;
			ArrayList fileList = csc.getFileList();
			if (fileList != null) {
				// A present but empty file list gives an empty array, so the loop is skipped and
				// the method returns "".
				files = new string[fileList.Count];
				for (int i = 0; i < fileList.Count; i++) {
					files[i] = (string)fileList[i];
				}
			}

			// the first file is the reference for all the others
			bool first = true;
			string referenceFile = null;
			string referenceId = null;
			ArrayList referenceNames = new ArrayList();
			ArrayList referenceAttributes = new ArrayList();
			string msg;

			foreach (string file in files) {
				if (!File.Exists(file)) {
					msg = "Error reading file " + file + ": Internal configuration not loaded.";
					Log.TextBox(session, Log.E, msg);
					Log.Error(session, "problem loading odatastream configuration file " + file + ": Internal configuration not loaded.");
					return msg;
				}

				// The path depends only on customDir and the stream name, so every file of the
				// stream is checked against the same config file. Example: customDir "C:\s" and
				// name "x" give "C:\s\x\x-config.xml".
				string streamConfigFile = odataCustomDir + "\\" + streamName + "\\" + streamName + "-config.xml";
				XmlNodeList streamFilters = null;
				if (File.Exists(streamConfigFile)) {
					XmlDocument streamDoc = new XmlDocument();
					streamDoc.XmlResolver = null;
					streamDoc.Load(streamConfigFile);
					streamFilters = streamDoc.GetElementsByTagName("attributeFilters");
				}

				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load(file);

				bool isReference = first;
				first = false;
				if (isReference) {
					referenceFile = file;
				}

				XmlNodeList nodes = doc.GetElementsByTagName("type");
				// Only the number of type elements is checked; their values are never compared
				// between files.
				if (nodes.Count != 1) {
					msg = "Error reading file " + file + ": missing or ambiguous type entry.";
					Log.TextBox(session, Log.E, msg);
					Log.Error(session, "problem loading odatastream configuration file " + file + ": missing or ambiguous type entry.");
					return msg;
				}

				nodes = doc.GetElementsByTagName("id");
				if (nodes.Count != 1) {
					msg = "Error reading file " + file + ": missing or ambiguous id entry.";
					Log.TextBox(session, Log.E, msg);
					Log.Error(session, "problem loading odatastream configuration file " + file + ": missing or ambiguous id entry.");
					return msg;
				}
				string id = nodes[0].InnerText;

				// Ids must match the reference file's id exactly. The only exception is when both
				// ids are longer than 12 characters and begin with twelve '0' characters. Example:
				// "000000000000A1" and "000000000000B2" pass, but "ABC" and "ABD" fail.
				if (isReference) {
					referenceId = id;
				} else {
					// ids sharing the common prefix are accepted as well
					bool samePrefix = id.Length > 12 && referenceId.Length > 12
						&& id.Substring(0, 12).Equals("000000000000")
						&& referenceId.Substring(0, 12).Equals("000000000000");

					if (!id.Equals(referenceId) && !samePrefix) {
						msg = "Id " + id + " in " + file + " does not match id " + referenceId + " in " + referenceFile;
						Log.TextBox(session, Log.E, msg);
						Log.Error(session, "Id mismatch: " + id + " in " + file + " does not match id " + referenceId + " in " + referenceFile);
						return msg;
					}
				}

				nodes = doc.GetElementsByTagName("dataFile");
				if (nodes.Count != 1) {
					msg = "Error reading file " + file + ": missing or ambiguous data file entry.";
					Log.TextBox(session, Log.E, msg);
					Log.Error(session, "problem loading odatastream configuration file " + file + ": missing or ambiguous data file entry.");
					return msg;
				}
				string dataFile = nodes[0].InnerText;

				// The data file name is resolved relative to the directory of the XML file.
				// Example: file "D:\m\a.xml" with dataFile "a.dat" requires "D:\m\a.dat" to exist.
				if (!File.Exists(Path.GetDirectoryName(file) + "\\" + dataFile)) {
					msg = "Error reading file " + Path.GetDirectoryName(file) + "\\" + dataFile + ": Internal configuration not loaded.";
					Log.TextBox(session, Log.E, msg);
					Log.Error(session, "Data file not found: " + Path.GetDirectoryName(file) + "\\" + dataFile + ": Internal configuration not loaded.");
					return msg;
				}

				nodes = doc.GetElementsByTagName("date");
				if (nodes.Count != 1) {
					msg = "Error reading file " + file + ": missing or ambiguous date entry.";
					Log.TextBox(session, Log.E, msg);
					Log.Error(session, "problem loading odatastream configuration file " + file + ": missing or ambiguous date entry.");
					return msg;
				}

				XmlNode dateNode = nodes[0];
				try {
					// Convert.ToDateTime parses with the current culture. The parsed value is
					// discarded, because only whether it parses matters.
					Convert.ToDateTime(dateNode.InnerText);
				} catch (Exception) {
					msg = "Error reading file " + file + ": invalid date " + dateNode.InnerText;
					Log.TextBox(session, Log.E, msg);
					Log.Error(session, "problem loading odatastream configuration file " + file + ": invalid date " + dateNode.InnerText);
					return msg;
				}

				ArrayList names = new ArrayList();
				ArrayList attributes = new ArrayList();
				XmlNodeList filters = doc.GetElementsByTagName("attributeFilters");

				if (File.Exists(streamConfigFile) && streamFilters == null) {
					msg = "Error reading file " + streamConfigFile + ": attribute filters could not be read.";
					Log.TextBox(session, Log.E, msg);
					Log.Error(session, "problem loading odatastream configuration file " + streamConfigFile + ": attribute filters could not be read.");
					return msg;
				}

				// Equal counts also keep streamFilters[i] below within range for every i of
				// filters.
				if (File.Exists(streamConfigFile) && streamFilters.Count != filters.Count) {
					msg = "Error reading file " + streamConfigFile + ": number of attribute filters differs from " + file;
					Log.TextBox(session, Log.E, msg);
					Log.Error(session, "problem loading odatastream configuration file " + streamConfigFile + ": number of attribute filters differs from " + file);
					return msg;
				}

				// For each filter, the last name and attribute child wins. Filters without
				// children are not added to names and attributes, so those lists can be shorter
				// than filters.Count.
				for (int i = 0; i < filters.Count; i++) {
					XmlNode filter = filters[i];
					string name = null;
					string attribute = null;
					string value = null;
					XmlNode streamFilter = null;

					if (File.Exists(streamConfigFile)) {
						streamFilter = streamFilters[i];
					}

					if (filter.HasChildNodes) {
						for (int k = 0; k < filter.ChildNodes.Count; k++) {
							XmlNode child = filter.ChildNodes[k];
							if (child.Name.Equals("name")) {
								name = child.InnerText;
							}
							if (child.Name.Equals("attribute")) {
								attribute = child.InnerText;
							}
						}
						names.Add(name);
						attributes.Add(attribute);
					}

					// Only the stream's config file holds on/off values. A filter there with no
					// file child leaves value null, which is accepted.
					if (File.Exists(streamConfigFile) && streamFilter != null && streamFilter.HasChildNodes) {
						for (int k = 0; k < streamFilter.ChildNodes.Count; k++) {
							if (streamFilter.ChildNodes[k].Name.Equals("file")) {
								value = streamFilter.ChildNodes[k].InnerText;
							}
						}

						// only "on" and "off" are valid filter values
						if (value != null && !value.Equals("on") && !value.Equals("off")) {
							msg = "Error reading file " + streamConfigFile + ": invalid attribute filter value.";
							Log.TextBox(session, Log.E, msg);
							Log.Error(session, "problem loading odatastream configuration file " + streamConfigFile + ": invalid attribute filter value.");
							return msg;
						}
					}
				}

				// The reference file only supplies the lists; continue skips comparing it with
				// itself.
				if (isReference) {
					referenceNames = names;
					referenceAttributes = attributes;
					continue;
				}

				// Only the counts of names are compared. The attribute values are compared one by
				// one below, so a different order of the same attributes counts as a mismatch.
				if (attributes.Count != referenceAttributes.Count || names.Count != referenceNames.Count) {
					msg = "Error reading file " + file + " has " + attributes.Count.ToString() + " attributes, reference " + referenceFile + " (" + referenceAttributes.Count.ToString() + ")";
					Log.TextBox(session, Log.E, msg);
					Log.Error(session, "problem loading odatastream configuration file " + file + " has " + attributes.Count.ToString() + " attributes, reference " + referenceFile + " (" + referenceAttributes.Count.ToString() + ")");
					return msg;
				}

				for (int k = 0; k < attributes.Count; k++) {
					string attribute = (string)attributes[k];
					string referenceAttribute = (string)referenceAttributes[k];
					if (!attribute.Equals(referenceAttribute)) {
						msg = "Attribute " + k.ToString() + " of " + file + " is " + attribute + " but in " + referenceFile + " (" + referenceAttribute + ")";
						Log.TextBox(session, Log.E, msg);
						Log.Error(session, "Attribute mismatch: attribute " + k.ToString() + " of " + file + " is " + attribute + " but in " + referenceFile + " (" + referenceAttribute + ")");
						return msg;
					}
				}
			}

			return "";
		}

		/** renames the files of a model in all custom odata streams */
		public bool renameModelIntoCustomOdataStream(string sourceModelName, string targetModelName) {
			// find streams config
			for (int i = 0; i < customStreams.Count; i++) {
				// Renames only entries in the lists; files on disk are not touched. The
				// configuration is saved even when no entry matched.
				customStreamConfig csc = (customStreamConfig)(customStreams[i]);

                ArrayList list = csc.getFileList();
                ArrayList newList = new ArrayList();
                bool changed = false;

                for (int k = 0; k < list.Count; k++) {
                    string file = (string)list[k];
                    // LastIndexOfAny returns -1 when there is no separator; adding 1 gives 0, so
                    // the whole string is treated as the file name.
                    int nameStart = file.LastIndexOfAny(new char[] { '\\', '/' }) + 1;

                    // The trailing "." keeps prefixes from matching. Example: source "modelA" and
                    // target "modelB" turn "C:\d\modelA.v1.xml" into "C:\d\modelB.v1.xml", but
                    // "C:\d\modelAB.xml" stays unchanged.
                    bool gotcha = file.Substring(nameStart).StartsWith(sourceModelName + ".");
                    if (gotcha) {
                        changed = true;
                        newList.Add(file.Substring(0, nameStart) + targetModelName + file.Substring(nameStart + sourceModelName.Length));
                    } else {
                        newList.Add(file);
                    }
                }

				if (changed) {
					// setFileList is called only for streams that actually changed; the others
					// keep their list unchanged.
					csc.setFileList(newList);
				}
			}

			// save changes in the odataStreams.xml file, too
			if (!this.saveOdataStreamsConfigFile()) {
				Log.Error(session, "Could not save the renamed model files.");
				Log.TextBox(session, Log.E, "Error while saving the odata streams configuration.");
				return false;
			}
            return true;
		}

        /****************************************
         *      file controlling methods        *
         ****************************************/

		/** add a successfully imported file to a model agency data stream.
         * returns an empty string or an error message. */
		public string addFileToCustomOdataStream(string name, string fileName) {
			// find streams config
			for (int i = 0; i < customStreams.Count; i++) {
                // Only the first stream with a matching name is used, and the method returns from
                // inside the loop in every path.
                customStreamConfig csc = (customStreamConfig)(customStreams[i]);

                if (csc.getName().Equals(name)) {

					// add data to stream
                    ArrayList list = csc.getFileList();

                    // test if the file name is already listed in the csc
                    if (list.Contains(fileName)) {
                        Log.Error(session, "Odata stream " + name + " already contains file " + fileName + ".");
                        Log.TextBox(session, Log.E, "file:" + fileName + ":already in stream no changes:" + name);

                        return "file:" + fileName + ":already in stream no changes:" + name;
                    }

                    list.Add(fileName);
                    if (!this.saveOdataStreamsConfigFile()) {
                        Log.Error(session, "Could not save the odata streams configuration after adding a file.");
                        Log.TextBox(session, Log.E, "Error while saving the odata streams configuration.");
                        return "Error while saving the odata streams configuration.";
                    }

                    // The consistency check runs after the save. A message returned from here
                    // therefore describes a file list that already includes the new file and is
                    // already saved to disk.
                    string check = this.checkCustomStreamConfig(customDir, csc);
                    if (!check.Equals("")) {
                        return check;
                    }

                    // a stream directory without its stream file is dropped
                    if (Directory.Exists(customDir + "\\" + csc.getName())) {
                        if (!File.Exists(customDir + "\\" + csc.getName() + "\\stream.xml")) {
                            try {
                                Directory.Delete(customDir + "\\" + csc.getName(), true);
                            } catch (Exception e) {
                                Log.Error(session, "Problem while deleting stream directory " + customDir + "\\" + csc.getName() + "! " + e.ToString());
                            }
                        }
                    }
					return "";
				}
			}

			Log.Error(session, "Odata stream " + name + " not found.");
            Log.TextBox(session, Log.E, "Data stream " + name + " not found.");
            return "Data stream " + name + " not found.";
		}

		/** remove a file from a model agency data stream */
		public bool deleteFileFromCustomOdataStream(string name, string fileName) {
			// find streams config
			for (int i = 0; i < customStreams.Count; i++) {
				customStreamConfig csc = (customStreamConfig)(customStreams[i]);

                if (csc.getName().Equals(name)) {
                    ArrayList list = csc.getFileList();
                    bool gotcha = list.Contains(fileName);
                    if (!gotcha) {
                        Log.Warning(session, "Custom odata stream " + name + " does not contain file " + fileName + ".");
                        Log.TextBox(session, Log.W, "Canoot set / modify parameter for custom stream " + name + " does not contain file " + fileName + ".");
                        return true;
                    }
                    list.Remove(fileName);

                    // save changes in the odataStreams.xml file, too
                    if (!this.saveOdataStreamsConfigFile()) {
                        Log.Error(session, "Could not save the odata streams configuration after removing a file.");
                        Log.TextBox(session, Log.E, "Error while saving the odata streams configuration.");
                        return false;
                    }

                    // a stream directory without its stream file is dropped
                    if (Directory.Exists(customDir + "\\" + csc.getName())) {
                        if (!File.Exists(customDir + "\\" + csc.getName() + "\\stream.xml")) {
                            try {
                                Directory.Delete(customDir + "\\" + csc.getName(), true);
                            } catch (Exception e) {
                                Log.Error(session, "Problem while deleting file for model agency " + customDir + "\\" + csc.getName() + "! " + e.ToString());
                            }
                        }
                    } else {
                        Log.Trace(session, "Directory of custom odata stream not found: " + customDir + "\\" + csc.getName() + ": Internal configuration not loaded.");
                        Log.Trace(session, "Nothing to clean up for " + customDir + "\\" + csc.getName() + ": Internal configuration not loaded.");
                    }

                    return true;
                }
			}

			Log.Error(session, "Custom odata stream " + name + " not found.");
			Log.TextBox(session, Log.E, "Data stream " + name + " not found.");
			return false;
		}
		
		/// <summary>
		/// The stream is removed from the list before the directory is handled. Its directory is
		/// deleted only when it has no stream.xml; otherwise it is kept and an error is logged, but
		/// the stream is still removed from the configuration.
		/// </summary>
		public bool removeCustomOdataStream(string name) {
            for (int i = 0; i < customStreams.Count; i++) {
                customStreamConfig csc = (customStreamConfig)customStreams[i];
                if (csc.getName().Equals(name)) {
                    // delete customStreamConfig in odataStreams.xml
                    customStreams.Remove(csc);

                    // delete the directory of the stream
                    if (Directory.Exists(customDir + "\\" + csc.getName())) {
                        if (!File.Exists(customDir + "\\" + csc.getName() + "\\stream.xml")) {
                            try {
                                Directory.Delete(customDir + "\\" + csc.getName(), true);
                            } catch (Exception e) {
                                Log.Error(session, "Problem while deleting " + customDir + "\\" + csc.getName() + "! " + e.ToString());
                            }
                        } else {
                            Log.Error(session, "Directory " + customDir + "\\" + csc.getName() + " was not deleted as it still holds stream data.");
                        }
                    }
                    
                    // save changes in the odataStreams.xml file, too
                    if (!this.saveOdataStreamsConfigFile()) {
                        Log.Error(session, "Could not save the odata streams configuration after removing a stream.");
                        Log.TextBox(session, Log.E, "Error while saving the odata streams configuration.");
                        return false;
                    }

                    return true;
                }
            }

            Log.Error(session, "Custom odata stream " + name + " not found in list.");
            Log.TextBox(session, Log.E, "Datenstrom " + name + " ist der Liste der Verzeichnisse nicht bekannt.");
            return false;
        }

		public bool saveOdataStreamsConfigFile() {
			// keep a copy of the current file so that it can be restored
            if (File.Exists(configFile)) {
                // The backup sits next to the config file with extension "orig", replacing any
                // older backup. Example: "C:\c\streams.xml" is backed up as "C:\c\streams.orig".
                File.Copy(configFile, Path.ChangeExtension(configFile, "orig"), true);
            }

            odataStreamsConfig tempConfig = new odataStreamsConfig(session, configFile);
            if (tempConfig == null) {
                Log.Error(session, "Problem while importing the encrypted odataSceamsConfig values.");
                Log.TextBox(session, Log.E, "The odata streams configuration could not be saved.");
                return false;
            }

            // Layout written: root odataStreamsConfig, containing odataStreamDirs with
            // odataStreamDir items, odataCustomDir, and customStreams with one customStream per
            // stream, each holding a name and its fileName elements. The loading constructor
            // expects these element names.
            XmlDocument doc = new XmlDocument();

            XmlElement el_odataStreamsConfig = doc.CreateElement("odataStreamsConfig");
            doc.AppendChild(el_odataStreamsConfig);
            XmlElement el_odataStreamDirs = doc.CreateElement("odataStreamDirs");
            XmlElement el_odataStreamDir;
            for (int i = 0; i < odataStreamDirs.Count; i++) {
                el_odataStreamDir = doc.CreateElement("odataStreamDir");
                el_odataStreamDir.InnerText = HTMLEncodeSpecialChars((string)odataStreamDirs[i]);
                el_odataStreamDirs.AppendChild(el_odataStreamDir);
            }
            el_odataStreamsConfig.AppendChild(el_odataStreamDirs);

            XmlElement el_odataCustomDir = doc.CreateElement("odataCustomDir");
            el_odataCustomDir.InnerText = HTMLEncodeSpecialChars(customDir);
            el_odataStreamsConfig.AppendChild(el_odataCustomDir);

            customStreamConfig csc;
            XmlElement el_customStreams = doc.CreateElement("customStreams");
            ArrayList fileList; XmlElement el_fileList; XmlElement el_customStream; XmlElement el_customStreamName;

            for (int i = 0; i < customStreams.Count; i++) {
                csc = (customStreamConfig)customStreams[i];

                el_customStream = doc.CreateElement("customStream");

                el_customStreamName = doc.CreateElement("name");
                el_customStreamName.InnerText = HTMLEncodeSpecialChars(csc.getName());
                el_customStream.AppendChild(el_customStreamName);

                fileList = csc.getFileList();
                for (int j = 0; j < fileList.Count; j++) {
                    el_fileList = doc.CreateElement("fileName");
                    el_fileList.InnerText = HTMLEncodeSpecialChars((string)(fileList[j]));
                    el_customStream.AppendChild(el_fileList);
                }

                el_customStreams.AppendChild(el_customStream);
            }
            el_odataStreamsConfig.AppendChild(el_customStreams);

            // FileMode.Create truncates the existing file. From here until verification succeeds,
            // the previous content exists only in the .orig backup.
            FileStream fileStream = new FileStream(configFile, FileMode.Create, FileAccess.Write);

            // the file is written AES encrypted
            Aes aes = Aes.Create();

            // we need to store a key so that we can decrypt the file again later
            aes.Key = Encoding.ASCII.GetBytes("REPLACE_WITH_A_32_CHARACTER_KEY!");

            // we also need an initial value
            aes.IV = Encoding.ASCII.GetBytes("REPLACE_WITH_IV!");

            ICryptoTransform cryptoTransform = aes.CreateEncryptor(aes.Key, aes.IV);

            // and then we have to attach it to our regular FileStream
            using (CryptoStream cryptoStream = new CryptoStream(fileStream, cryptoTransform, CryptoStreamMode.Write)) {
                // we are used to dealing with streams and in this case we have TextWriter readily available
                using (StreamWriter streamWriter = new StreamWriter(cryptoStream)) {
                    // Disposing the StreamWriter flushes it, and disposing the CryptoStream writes
                    // the final padded block and closes fileStream. The file is complete only
                    // after both using blocks end, which is why the check comes after them.
                    streamWriter.Write(doc.OuterXml);
                }
            }

            // read the written file again to verify it
            odataStreamsConfig checkConfig = new odataStreamsConfig(session, configFile);
            if (checkConfig == null) {
                Log.Error(session, "Problem while importing the encrypted odataSceamsConfig values.");
                Log.TextBox(session, Log.E, "The odata streams configuration could not be saved.");

                if (File.Exists(Path.ChangeExtension(configFile, "orig"))) {
                    // try to restore original file
                    File.Copy(Path.ChangeExtension(configFile, "orig"), configFile, true);
                }
                return false;
            }

            // A false status means the new file cannot be read back, so the backup copied at the
            // start is put back over it.
            if (!checkConfig.getStatus()) {
                Log.Error(session, "Problem while importing the encrypted odataSceamsConfig values.");
                Log.TextBox(session, Log.E, "The odata streams configuration could not be saved.");

                // restore original file
                File.Copy(Path.ChangeExtension(configFile, "orig"), configFile, true);
                return false;
            }

            return true;
		}

		/// <summary>
		/// The getters return the fields themselves, so changes a caller makes to these lists take
		/// effect in memory but are not saved until some method saves.
		/// </summary>
		public string getCustomOdataDirectory() {
            return customDir;
        }

		public ArrayList getCustomOdataStreams() {
            return customStreams;
        }

        public ArrayList getOdataDirectories() {
            return odataStreamDirs;
        }

        /** switches the filter of a single attribute of a custom stream on or off */
        public void setCustomStreamAttributeFilter(string streamName, attributeFilter af) {
            bool streamFound = false;

            // check if the csc exists
            customStreamConfig csc = null;
            for (int i = 0; i < customStreams.Count; i++) {
                csc = (customStreamConfig)(customStreams[i]);
                if (csc.getName().Equals(streamName)) {
                    streamFound = true;
                    break;
                }
            }

            if (streamFound == false) {
                Log.Warning(session, "Cannot set / modify parameter for custom stream " + streamName + ": Internal configuration not loaded.");
                Log.TextBox(session, Log.E, "Canoot set / modify parameter for custom stream " + streamName + ": Internal configuration not loaded.");
                return;
            }

            string configFile = customDir + "\\" + streamName + "\\" + streamName + "-config.xml";

            // check if file exists
            if (!File.Exists(configFile)) {
                return;
            }

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(configFile);

            XmlNodeList elemList = doc.GetElementsByTagName("attributeFilters");
            // A config file without attributeFilters elements is still saved below, rewritten as
            // it was loaded.
            if (elemList.Count != 0) {
                bool attributeFound = false;

                for (int i = 0; i < elemList.Count; i++) {
                    XmlNode obj = elemList[i];
                    XmlNode file = null;
                    string attributeName = null;

                    if (!obj.HasChildNodes) {
                        continue;
                    }

                    for (int k = 0; k < obj.ChildNodes.Count; k++) {
                        XmlNode child = obj.ChildNodes[k];
                        if (child.Name.Equals("name")) {
                            attributeName = child.InnerText;
                        }
                        if (child.Name.Equals("file")) {
                            file = child;
                        }
                    }

                    if (attributeName == null) {
                        Log.Error(session, "Attribute filter without name found.");
                        Log.TextBox(session, Log.E, "The attribute filter configuration is invalid.");
                        return;
                    }

                    if (af.getAttributeName().Equals(attributeName)) {
                        attributeFound = true;
                        bool on = af.getFilter();

                        // if it exists, modify it's value
                        // otherwise create it
                        if (file == null) {
                            file = doc.CreateElement("file");
                            obj.AppendChild(file);
                        }
                        file.InnerText = on ? "on" : "off";
                    }
                }

                if (!attributeFound) {
                    Log.Error(session, "Attribute filter not found: " + af.getAttributeName() + ".");
                    Log.TextBox(session, Log.E, "Attribute filter not found in stream configuration: " + af.getAttributeName() + ".");
                }
            }

            // save doc
            doc.Save(configFile);
        }

		/** handover a completely new configuration of attribute filters to the consumer side */
        public void setCustomStreamAttributeFilters(string streamName, Hashtable attributeFilters) {

            bool streamFound = false;
            // check if the csc exists
            customStreamConfig csc = null;
            for (int i = 0; i < customStreams.Count; i++) {
                csc = (customStreamConfig)(customStreams[i]);
                if (csc.getName().Equals(streamName)) {
                    streamFound = true;
                    break;
                }
            }

            if (streamFound == false) {
                Log.Error(session, "Error in setting up odata streams parameter filter set." + streamName + ": Internal configuration not loaded.");
                Log.TextBox(session, Log.E, "Canoot set / modify parameter for custom stream " + streamName + ": Internal configuration not loaded.");
                return;
            }

            string configFile = customDir + "\\" + streamName + "\\" + streamName + "-config.xml";

            // check if file exists
            if (!File.Exists(configFile)) {
                return;
            }

            // The keys are copied into a list and searched by string Equals; every filter in the
            // file is compared against every key.
            ArrayList attributeNames = new ArrayList(attributeFilters.Keys);
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(configFile);

            // get the attribute filters node
            XmlNodeList elemList = doc.GetElementsByTagName("attributeFilters");

            for (int i = 0; i < elemList.Count; i++) {
                XmlNode obj = elemList[i];
                XmlNode file = null;
                string attributeName = null;

                if (!obj.HasChildNodes) {
                    continue;
                }

                for (int k = 0; k < obj.ChildNodes.Count; k++) {
                    XmlNode child = obj.ChildNodes[k];
                    if (child.Name.Equals("name")) {
                        attributeName = child.InnerText;
                    }
                    if (child.Name.Equals("file")) {
                        file = child;
                    }
                }

                if (attributeName == null) {
                    Log.Error(session, "Ignoring attribute filter without name.");
                    Log.TextBox(session, Log.E, "The attribute filter configuration is invalid.");
                    return;
                }

                bool found = false;
                for (int k = 0; k < attributeNames.Count; k++) {
                    if (((string)attributeNames[k]).Equals(attributeName)) {
                        found = true;
                        bool on = (bool)attributeFilters[attributeNames[k]];

                        if (file == null) {
                            file = doc.CreateElement("file");
                            obj.AppendChild(file);
                        }
                        file.InnerText = on ? "on" : "off";
                    }
                }

                if (!found) {
                    Log.Error(session, "No value given for attribute filter " + attributeName + ".");
                    Log.TextBox(session, Log.E, "Attribute filter not found in stream configuration: " + attributeName + ".");
                }
            }

            // save doc
            doc.Save(configFile);
        }

		/** returns the attribute filter configuration associated with a custom odata data stream's configuration
		 *  @param streamName
		 *  @return */
		public Hashtable getCustomStreamAttributes(string streamName) {

            bool streamFound = false;
            customStreamConfig csc = null;
            for (int i = 0; i < customStreams.Count; i++) {
                csc = (customStreamConfig)(customStreams[i]);
                if (csc.getName().Equals(streamName)) {
                    streamFound = true;
                    break;
                }
            }

            if (!streamFound) {
                Log.Error(session, "Missing value for attribute " + streamName + ": Internal configuration not loaded.");
                Log.TextBox(session, Log.E, "Canoot set / modify parameter for custom stream " + streamName + ": Internal configuration not loaded.");
                return null;
            }

            // get the config file of the custom stream
            string configFile = customDir + "\\" + streamName + "\\" + streamName + "-config.xml";

            // check if file exists
            if (!File.Exists(configFile)) {
                return null;
            }

            Hashtable result = new Hashtable();

            // getting the attribute filter element in the xml file
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(configFile);

            // get the attributeFilter xml node
            XmlNodeList elemList = doc.GetElementsByTagName("attributeFilters");

            // we need to loop through the attributeFilters node list as there might be more than 1
            for (int i = 0; i < elemList.Count; i++) {
                XmlNode obj = elemList[i];
                string attributeName = null;
                string value = null;

                if (!obj.HasChildNodes) {
                    continue;
                }

                for (int k = 0; k < obj.ChildNodes.Count; k++) {
                    XmlNode child = obj.ChildNodes[k];
                    if (child.Name.Equals("name")) {
                        attributeName = child.InnerText;
                    }
                    if (child.Name.Equals("file")) {
                        value = child.InnerText;
                    }
                }

                if (attributeName == null) {
                    Log.Error(session, "Attribute filter without name found.");
                    Log.TextBox(session, Log.E, "The attribute filter configuration is invalid.");
                    return null;
                }

                // Hashtable.Add would throw on a repeated key, so duplicates are caught here and
                // turned into a null result.
                if (result.ContainsKey(attributeName)) {
                    Log.Error(session, "Duplicate attribute filter " + attributeName + " found.");
                    Log.TextBox(session, Log.E, "Missing attribute names. Ignoring attribute filters" + attributeName + " found.");
                    return null;
                }

                // attach the value onto the result set
                if (value == null) {
                    result.Add(attributeName, false);
                } else if (value.Equals("on")) {
                    result.Add(attributeName, true);
                } else if (value.Equals("off")) {
                    result.Add(attributeName, false);
                } else {
                    Log.TextBox(session, Log.E, "Error reading file " + configFile + ": invalid attribute filter value.");
                    Log.Error(session, "Invalid attribute filter value in file " + configFile + ": invalid attribute filter value.");
                    return null;
                }
            }

            return result;
        }

    }
}
