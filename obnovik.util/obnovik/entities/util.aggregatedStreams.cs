/*
 * Builds connection files for aggregated-stream reports by resolving one data source address per
 * request and then either passing it to a separate writer or embedding it in a Power Query (M)
 * script written here. The address comes from a configured environment variable when that value is
 * non-empty. Otherwise it is built from a host name and a server value, both read from environment
 * variables. A licence check runs alongside and reports whether one module is enabled. Column type
 * steps for the M script are built by calling addTransformColumnType for each column and then
 * closeTansformColumnType once, and the result is passed in as transform.
 */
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

		/// <summary>
		/// Resolves the data source and the licence flag, and writes nothing when no data source is
		/// found, because the lookup has already logged the reason in that case.
		/// </summary>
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
			bool moduleEnabled;
			String dataSource = getAggregatedStreamsDataSource(sessionId, instanceName, vaAbcPath, out moduleEnabled);

			if (dataSource != null)
			{
				writeTableauWDCFile(sessionId, fileName, commandText, dataSource, customAttributeNames, customAttributeTypes, moduleEnabled);
			}
		}

		/* the data source of the aggregated streams' report files, and whether the licence module is enabled */
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static String getAggregatedStreamsDataSource(
				String sessionId, 
				String instanceName,
				String vaAbcPath,
				out bool moduleEnabled
				)
		{
			// Stays false unless the loop below finds a matching licence module, and it is set
			// whether or not a data source is found.
			moduleEnabled = false;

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
				// The keys are copied into a list so the table can be indexed by each key in turn.
				// Every module is checked, and a later match can only set the flag to true again,
				// never back to false.
				ArrayList moduleNames = new ArrayList(licenseModules.Keys);
				for (int i = 0; i < moduleNames.Count; i++)
				{
					licenseModule module = (licenseModule)licenseModules[moduleNames[i]];
					// Only the module stored under this exact key counts, and it must pass its
					// validity check and also list the option tested below.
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

			// Scans every environment variable for an exact, case-sensitive key match, and the
			// first match with a non-null value ends the loop.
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
				// The enumerator is disposed only if it implements IDisposable, and the finally
				// block runs even if casting a key or value to string throws.
				IDisposable disposable = en as IDisposable;
				if (disposable != null) disposable.Dispose();
			}

			// A configured value is used as is, with no host name added, while an empty value
			// falls through to the host-based lookup.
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

				// Without a server value no address can be built, so the message goes to both the
				// text box and the error log and callers get null.
				if (serverValue == null)
				{
					obnovik.util.Log.TextBox(sessionId, "Process description: " + variableName + " wasn't found from Obnovik Configuration and Siperian server.properties file.");
					obnovik.util.Log.Error(sessionId, "Process description: " + variableName + " wasn't found from Obnovik Configuration and Siperian server.properties file.");
					return null;
				}

				// The HOSTNAME environment variable takes precedence over DNS resolution.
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

				// The address is the host name followed by the server value, joined with the
				// literal pieces shown.
				dataSource = "" + hostname + "" + serverValue;
			}

			return dataSource;
		}

		/* adds a column and its Power Query type (Int64, Number, DateTime, ...) to the column type transformation */
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static String addTransformColumnType(String transform, String columnName, String columnType)
		{
			// A null transform starts a new call that wraps the Columns step, and any other value
			// gets a separating comma, so the first column must be added with null.
			if (transform == null)
			{
				transform = "Table.TransformColumnTypes(Columns, {";
			}
			else
			{
				transform = transform + ", ";
			}

			// For example, null with "Id" and "Int64" gives Table.TransformColumnTypes(Columns,
			// {{"Id", Int64.Type}, and then "Date" with "DateTime" appends , {"Date",
			// DateTime.Type}.
			return transform + "{\"" + columnName + "\", " + columnType + ".Type}";
		}

		/* closes the column type transformation with the culture of the values */
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static String closeTansformColumnType(String transform, String culture)
		{
			if (transform == null)
			{
				return null;
			}

			// Closing the example above with culture "en-US" appends }, "en-US") to end both the
			// list and the call. A null transform passes through, which
			// createPowerQueryFileForAggregatedStreams treats as having no type step.
			return transform + "}, \"" + culture + "\")";
		}

		/* writes the Power Query (M) file of an aggregated stream: its OData feed, the columns and their types */
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void createPowerQueryFileForAggregatedStreams(
				String sessionId, 
				String fileName,
				String commandText,
				String instanceName,
				String vaAbcPath,
				String columnList,
				String transform
				)
		{
			bool moduleEnabled;
			String dataSource = getAggregatedStreamsDataSource(sessionId, instanceName, vaAbcPath, out moduleEnabled);

			if (dataSource == null)
			{
				return;
			}

			// The command text is URL-encoded so it can sit as the last path segment of the data
			// service address.
			String feed = dataSource + "/share/webservices/Web.Entidad.Data.DataService.svc/" + System.Web.HttpUtility.UrlEncode(commandText);

			// Overwrites any existing file and writes UTF-8 without a byte order mark.
			System.IO.StreamWriter strmWriter = new System.IO.StreamWriter(fileName, false, new System.Text.UTF8Encoding(false));
			strmWriter.WriteLine("let");
			// Double quotes are doubled because M escapes a quote inside a string literal that
			// way.
			strmWriter.WriteLine("    Source = OData.Feed(\"" + feed.Replace("\"", "\"\"") + "\"),");

			// The step named after "in" is the query result, so the Columns line has no trailing
			// comma when it is the last step and one when the type step follows.
			if (transform == null)
			{
				strmWriter.WriteLine("    Columns = Table.SelectColumns(Source, {" + columnList + "})");
				strmWriter.WriteLine("in");
				strmWriter.WriteLine("    Columns");
			}
			else
			{
				strmWriter.WriteLine("    Columns = Table.SelectColumns(Source, {" + columnList + "}),");
				strmWriter.WriteLine("    #\"Changed Type\" = " + transform);
				strmWriter.WriteLine("in");
				strmWriter.WriteLine("    #\"Changed Type\"");
			}
			strmWriter.Close();
		}
	}
}
