/*
 * Builds a jsonReportSource from an XML description document and registers it in jsonReportTable
 * under a key made from the model name and the Schema text. The document must hold exactly one
 * Schema, one EntityType and one DataFile element, and the DataFile text names a file under
 * path/modelName that must exist. Property elements then fill the entry's label and type lists.
 * Failed checks and exceptions are logged and return false.
 */
using System;
using System.Collections;
using System.IO;

namespace obnovik.entities {
	public static partial class util {
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static bool newJsonReportSource(string path, string modelName, string odataDescDocFileName, System.Collections.Hashtable jsonReportTable) {
			try {
				if (!File.Exists(odataDescDocFileName)) {
					obnovik.util.Log.Error(null, "radajbmw\n" + odataDescDocFileName + "\n");
					obnovik.util.Log.TextBox(null, obnovik.util.Log.E, "File " + odataDescDocFileName + "\n");
					return true;
				}

				string	namespaceName = null;
				string	sourceType = null;
				string	targetSource = null;
				string	entityTypeName = null;

				System.Xml.XmlDocument			xDoc = new System.Xml.XmlDocument();
				System.Xml.XmlNodeList			nodes;

				xDoc.Load(odataDescDocFileName);

				nodes = xDoc.GetElementsByTagName("Schema");

				if (nodes.Count != 1) {
					obnovik.util.Log.TextBox(null, obnovik.util.Log.E, "File " + odataDescDocFileName + " does not identifie an OData source.\n");
					obnovik.util.Log.Error(null, "Unbale to exctract information from file: " + odataDescDocFileName + " does not identifie an OData source.\n");
					return false;
				}

				// InnerText gathers all text beneath the Schema element, not just an attribute.
				namespaceName = nodes[0].InnerText;

				nodes = xDoc.GetElementsByTagName("EntityType");

				if (nodes.Count != 1) {
					obnovik.util.Log.TextBox(null, obnovik.util.Log.E, "File " + odataDescDocFileName + " is not a valide OData Description file.\n");
					obnovik.util.Log.Error(null, "Unbale to exctract information from file: " + odataDescDocFileName + " is not a valide OData Description file.\n");
					return false;
				}

				sourceType = nodes[0].InnerText;

				// For example, modelName "sales" and Schema text "orders%20v" give "sales.orders
				// v" after the decode below.
				targetSource = modelName + "." + namespaceName;

				targetSource = System.Web.HttpUtility.UrlDecode(targetSource);

				// The key is checked before anything is added, so a second source resolving to the
				// same key is rejected and the first entry is kept.
				if (jsonReportTable.ContainsKey(targetSource)) {
					obnovik.util.Log.Error(null, "radajbmw\n" + targetSource + "pagitlhy\n");
					obnovik.util.Log.Trace(null, "radajbmw\n" + targetSource + "pagitlhy\n");
					return false;
				}

				jsonReportSource	reportSource = new jsonReportSource();

				reportSource.targetSource = targetSource;
				reportSource.modelName = modelName;

				reportSource.sourceType = sourceType;

				ArrayList	attributeLabels = new ArrayList();

				ArrayList	attributeTypes = new ArrayList();

				reportSource.attributeLabels = attributeLabels;

				reportSource.attributeTypes = attributeTypes;

				nodes = xDoc.GetElementsByTagName("DataFile");

				if (nodes.Count != 1) {
					obnovik.util.Log.TextBox(null, obnovik.util.Log.E, "File " + odataDescDocFileName + " does not identifie a data file.\n");
					obnovik.util.Log.Error(null, "Unbale to exctract information from file: " + odataDescDocFileName + " does not identifie a data file.\n");
					return false;
				}

				entityTypeName = nodes[0].InnerText;

				// Joined with "/", so "data", "sales" and "o.json" give "data/sales/o.json".
				string		jsonFileName = path + "/" + modelName + "/" + entityTypeName;

				if (!File.Exists(jsonFileName)) {
					obnovik.util.Log.TextBox(null, obnovik.util.Log.E, "File " + jsonFileName + " not found.\n");
					obnovik.util.Log.Error(null, "radajbmw\n" + jsonFileName + " not found.\n");
					return false;
				}

				reportSource.fileName = jsonFileName;

				// The entry is stored before properties are read; because it shares these list
				// objects, the loop below still fills the stored entry.
				jsonReportTable.Add(targetSource, reportSource);

				nodes = xDoc.GetElementsByTagName("Property");

				for (int i = 0; i < nodes.Count; i++) {
					System.Xml.XmlNode	node = nodes[i];

					string				attributeLabel = null;
					string				attributeType = null;

					// Properties without child elements add nothing to either list.
					if (!node.HasChildNodes) {
						continue;
					}

					// If several Label or Type children exist, the last one wins.
					for (int j = 0; j < node.ChildNodes.Count; j++) {
						if (node.ChildNodes[j].Name.Equals("Label")) {
							attributeLabel = node.ChildNodes[j].InnerText;
						}

						if (node.ChildNodes[j].Name.Equals("Type")) {
							attributeType = node.ChildNodes[j].InnerText;
						}
					}

					// A missing Label or Type still adds null, keeping both lists the same length
					// and aligned by index.
					attributeLabels.Add(attributeLabel);

					attributeTypes.Add(attributeType);
				}
			} catch (Exception e) {
				obnovik.util.Log.Error(null, "oewpgbse\n" + modelName + "objttrsgde\n" + odataDescDocFileName + "pt\n" + e.ToString());
				return false;
			}

			return true;
		}
	}
}
