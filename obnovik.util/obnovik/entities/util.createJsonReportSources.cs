using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.Collections;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Security.Principal;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using OtpNet;
using System.Collections.Generic;
using obnovik.util;

namespace obnovik.entities
{
	public static partial class util
	{
		/// <summary>
		/// This function create all reports sources.
		/// </summary>
		/// <param name="instanceName">The name of the instance.</param>
		/// <param name="jsonReportSourceTab">List of report sources (json file).</param>
		/// <returns>return true if all report sources are created sucessfully and false otherwise.</returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool createJsonReportSources(string instanceName, Hashtable jsonReportSourceTab, bool isDataIntegrationSecured, String userName, String culture)
		{
			try
			{
				string envVariableName = "EADHOME";
				if (instanceName != null)
				{
					envVariableName = envVariableName + "_" + instanceName;
				}

				string EADHOME = null;
				// The key must match the variable name exactly, including case, e.g.
				// "EADHOME_prod" for instance "prod".
				foreach (DictionaryEntry de in Environment.GetEnvironmentVariables())
				{
					string key = (string)de.Key;
					string value = (string)de.Value;
					if (key.Equals(envVariableName) && value != null)
					{
						EADHOME = value;
						break;
					}
				}

				string odataStreamsConfigFilename;
				// Without the variable, the parent of the startup directory serves as home, but
				// only if it holds the OData streams configuration.
				if (EADHOME == null)
				{
					EADHOME = Application.StartupPath + "/..";
					odataStreamsConfigFilename = EADHOME + "/client/odataConfig/odataStreamsConfig.xml";
					if (!File.Exists(odataStreamsConfigFilename))
					{
						Log.TextBox(null, Log.E, "OData streams configuration file not found");
						Log.Error(null, "EADHOME not found");
						return false;
					}
				}

				envVariableName = "EASYREPORTING_DATAHOMES";
				if (instanceName != null)
				{
					envVariableName = envVariableName + "_" + instanceName;
				}

				// May stay null; it is only needed for custom streams, which are then skipped with
				// a warning.
				string datasourceHome = null;
				foreach (DictionaryEntry de in Environment.GetEnvironmentVariables())
				{
					string key = (string)de.Key;
					string value = (string)de.Value;
					if (key.Equals(envVariableName) && value != null)
					{
						datasourceHome = value;
						break;
					}
				}

				// Required, because its ACL list decides stream access when data integration is
				// secured.
				string instancesConfigFilename = EADHOME + "/client/modeles/reporting/rs/jsonReportSource/instancesConfig.xml";
				if (!File.Exists(instancesConfigFilename))
				{
					Log.Error(null, "Instances configuration file not found");
					Log.TextBox(null, Log.E, "Instances configuration file not found");
					return false;
				}

				users instanceConfig = new users(instancesConfigFilename, instanceName);
				Hashtable instancesAclList = instanceConfig.getModelAclList();

				// Set here for both branches, since the fallback branch above is the only one that
				// assigned it.
				odataStreamsConfigFilename = EADHOME + "/client/odataConfig/odataStreamsConfig.xml";
				if (!File.Exists(odataStreamsConfigFilename))
				{
					Log.TextBox(null, Log.E, "OData streams configuration file not found");
					Log.Error(null, "EADHOME not found");
					return false;
				}

				odataStreamsConfig odataStreamsConfig = new odataStreamsConfig(null, odataStreamsConfigFilename);
				string[] streams = null;
				ArrayList odataStreamsList = odataStreamsConfig.getOdataDirectories();
				if (odataStreamsList != null)
				{
					streams = new String[odataStreamsList.Count];
					for (int i = 0; i < odataStreamsList.Count; i++)
					{
						streams[i] = (String)odataStreamsList[i];
					}
				}
				String odataStreamsHomeDirectory = odataStreamsConfig.getCustomOdataDirectory();

				// At least one of the configured stream directories or the custom directory is
				// needed, or nothing can be scanned.
				if (streams == null && odataStreamsHomeDirectory == null)
				{
					Log.TextBox(null, Log.E, "Datahome not found");
					Log.Error(null, "No OData streams configured");
					return false;
				}

				ArrayList homeDirectories = new ArrayList();
				if (streams != null)
				{
					foreach (String stream in streams)
					{
						homeDirectories.Add(stream);
					}
				}

				if (odataStreamsHomeDirectory != null)
				{
					// An invalid custom directory is logged and left out, but the regular stream
					// directories are still processed.
					if (!checkCustomODataSources(null, odataStreamsHomeDirectory, EADHOME, instanceName, culture))
					{
						Log.TextBox(null, Log.E, "OData streams home directory is not valid");
						Log.Error(null, "OData streams home directory is not valid");
					}
					else
					{
						homeDirectories.Add(odataStreamsHomeDirectory);
					}
				}

				for (int h = 0; h < homeDirectories.Count; h++)
				{
					String homeDirectory = (String)homeDirectories[h];

					// A missing home directory skips only that directory.
					if (!System.IO.Directory.Exists(homeDirectory))
					{
						Log.TextBox(null, Log.E, "Directory " + homeDirectory + " not found");
						Log.Error(null, "Directory " + homeDirectory + " not found");
						continue;
					}

					foreach (String streamDirectory in System.IO.Directory.GetDirectories(homeDirectory))
					{
						String streamName = new DirectoryInfo(streamDirectory).Name;
						if (streamName.Equals(""))
						{
							continue;
						}

						String streamPath = homeDirectory + "/" + streamName;

						// Streams without a config directory or instance file are not checked for
						// publication and are processed.
						if (System.IO.Directory.Exists(streamPath + "/config"))
						{
							String instanceConfigFile = streamPath + "/config/instanceConfig.xml";
							if (File.Exists(instanceConfigFile))
							{
								modelDescription odataStreamPublicationConfig = new modelDescription(null, streamName, streamPath, instanceConfigFile, null);
								Boolean isStreamPublicationEnable = odataStreamPublicationConfig.getODataPublishing();
								if (!isStreamPublicationEnable)
								{
									Log.TextBox(null, "Stream " + streamName + " is not published");
									Log.Trace(null, "Skipping stream " + streamName + " is not published");
									continue;
								}
							}
						}

						String modeledatasources = streamPath + "/reportingUrl/modeledatasources";

						if (!System.IO.Directory.Exists(modeledatasources))
						{
							Log.TextBox(null, Log.E, "Any report source in " + streamPath + ". Please publish the stream first");
							Log.Error(null, "Any report source in " + streamPath + ". Please publish the stream first");
							continue;
						}

						// This marker file turns off report sources for one stream.
						if (File.Exists(streamPath + "/reportingUrl/noJsonReportSource"))
						{
							Log.TextBox(null, "Report sources are disabled for " + streamPath);
							Log.Trace(null, "Skipping disabled report sources for " + streamPath);
							continue;
						}

						// Access is filtered only for a known user on a secured instance; the
						// "public" stream is never filtered.
						if (userName != null && isDataIntegrationSecured && streamName != "public")
						{
							// Ordinal string comparison of paths, so the custom directory is
							// recognised only when spelt the same way as in the configuration.
							if (!String.Equals(odataStreamsHomeDirectory, homeDirectory))
							{
								if (!instancesAclList.ContainsKey(streamName))
								{
									continue;
								}

								Hashtable privilegeslist = (Hashtable)instancesAclList[streamName];
								if (!privilegeslist.ContainsKey(userName))
								{
									continue;
								}

								userPrivilege userPrivilege = (userPrivilege)privilegeslist[userName];
								// Streams with a privilege mode below 4 are skipped for this user.
								if (userPrivilege.getMode() < 4)
								{
									continue;
								}
							}
							else
							{
								ArrayList customOdataStreams = odataStreamsConfig.getCustomOdataStreams();
								customStreamConfig customStream = null;
								Boolean isCustomStreamFound = false;
								for (int j = 0; j < customOdataStreams.Count; j++)
								{
									customStream = (customStreamConfig)customOdataStreams[j];
									if (String.Equals(customStream.getName(), streamName))
									{
										isCustomStreamFound = true;
										break;
									}
								}

								if (!isCustomStreamFound)
								{
									continue;
								}

								if (datasourceHome == null)
								{
									Log.TextBox(null, Log.W, "Datahome not found for custom stream " + streamName);
									Log.Warning(null, "Datahome not found for custom stream " + streamName);
									continue;
								}

								ArrayList saveRequired = new ArrayList();
								// The call may set the first element of saveRequired to true when
								// the streams configuration changed and must be written back.
								customStreamCfg customStreamCfg = customStream.getCustomStreamCfg(datasourceHome, userName, instanceConfig, odataStreamsHomeDirectory, saveRequired);
								if (customStreamCfg == null)
								{
									Log.Warning(null, "No configuration for custom stream " + streamName);
									continue;
								}

								if (saveRequired.Count > 0 && (bool)saveRequired[0])
								{
									// A failed save is only logged; the stream is still processed.
									if (!odataStreamsConfig.saveOdataStreamsConfigFile())
									{
										Log.Error(null, "Unable to save OData streams configuration");
										Log.TextBox(null, "Unable to save OData streams configuration");
									}
								}

								if (customStreamCfg.getPrivilegeLevel() < 4)
								{
									continue;
								}
							}
						}

						String[] reportSourceFiles = System.IO.Directory.GetFiles(modeledatasources, "*.json");
						foreach (String reportSourceFile in reportSourceFiles)
						{
							// A failed report source is logged and the rest continue, so true can
							// be returned despite individual failures.
							if (!newJsonReportSource(homeDirectory, streamName, reportSourceFile, jsonReportSourceTab))
							{
								Log.TextBox(null, Log.E, "Unable to create report source " + reportSourceFile);
								Log.Error(null, "Unable to create report source " + reportSourceFile);
							}
						}
					}
				}
				return true;
			}
			catch (Exception e)
			{
				// Entries already added to jsonReportSourceTab before the exception remain there.
				Log.Error(null, "Exception caught: " + e.ToString() );
				return false;
			}
		}
	}
}
