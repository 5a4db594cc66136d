using System;
using System.Collections;
using System.Runtime.CompilerServices;
using obnovik.util_lic;

namespace obnovik.entities
{
	/// <summary>
	/// Common utility methods for Obnovik
	/// </summary>
	public static partial class util
	{

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void createTableauWDCFileForAggregatedStreams(
				String sessionId, 
				String fileName,
				String commandText,
				String instanceName,
				String vaAbcPath,
				ArrayList customAttributeNames,
				ArrayList customAttributeTypes
				)
		{
			bool moduleEnabled = false;

			// create hashtable with license modules
			Hashtable licenseModules;

			license lic = new license(sessionId, vaAbcPath + "");
			licenseModules = lic.getLicenseModules();

			String hostname = null;
			String serverValue = null;
			String dataSource = null;
			String configuredDataSource = null;
			String variableName;

			if (licenseModules != null)
			{
				ArrayList moduleNames = new ArrayList(licenseModules.Keys);
				for (int i = 0; i < moduleNames.Count; i++)
				{
					licenseModule module = (licenseModule)licenseModules[moduleNames[i]];
					if (moduleNames[i].Equals(""))
					{
						if (module.checkValidity())
						{
							if (module.getOptions().Contains(""))
							{
								moduleEnabled = true;
							}
						}
					}
				}
			}

			variableName = "";

			// if instance name is defined then add it to the variable name
			if (instanceName != null)
			{
				variableName = variableName + "" + instanceName;
			}

			IDictionaryEnumerator en = Environment.GetEnvironmentVariables().GetEnumerator();
			try {
				while ( en.MoveNext() )
				{
					DictionaryEntry entry = (DictionaryEntry)en.Current;

					string key = (string)entry.Key;
					string value = (string)entry.Value;

					if (key.Equals(variableName) && value != null)
					{
						configuredDataSource = value;
						break;
					}
				}
			}
			finally {
				IDisposable disposable = en as IDisposable;
				if (disposable != null) disposable.Dispose();
			}

			if (configuredDataSource != null && !configuredDataSource.Equals(""))
			{
				dataSource = configuredDataSource;
			}
			else
			{
				variableName = "";

				if (instanceName != null)
				{
					variableName = variableName + "" + instanceName;
				}

				en = Environment.GetEnvironmentVariables().GetEnumerator();
				try {
					while ( en.MoveNext() )
					{
						DictionaryEntry entry = (DictionaryEntry)en.Current;

						string key = (string)entry.Key;
						string value = (string)entry.Value;

						if (key.Equals(variableName) && value != null)
						{
							serverValue = value;
							break;
						}
					}
				}
				finally {
					IDisposable disposable = en as IDisposable;
					if (disposable != null) disposable.Dispose();
				}

				if (serverValue == null)
				{
					obnovik.util.Log.TextBox(sessionId, "Process description: " + variableName + " wasn't found from Obnovik Configuration and Siperian server.properties file.");
					obnovik.util.Log.Error(sessionId, "Process description: " + variableName + " wasn't found from Obnovik Configuration and Siperian server.properties file.");
					return;
				}

				en = Environment.GetEnvironmentVariables().GetEnumerator();
				try {
					while ( en.MoveNext() )
					{
						DictionaryEntry entry = (DictionaryEntry)en.Current;

						string key = (string)entry.Key;
						string value = (string)entry.Value;

						// add host name
						if (key.Equals("HOSTNAME") && value != null)
						{
							hostname = value;
							break;
						}
					}
				}
				finally {
					IDisposable disposable = en as IDisposable;
					if (disposable != null) disposable.Dispose();
				}

				// if host name is not defined then use the local host name
				if (hostname == null)
				{
					hostname = System.Net.Dns.GetHostEntry("").HostName;
				}

				dataSource = "" + hostname + "" + serverValue;
			}

			writeTableauWDCFile(sessionId, fileName, commandText, dataSource, customAttributeNames, customAttributeTypes, moduleEnabled);

		}
	}
}
