#pragma warning disable 108
using System;
using System.Collections;

namespace obnovik.entities {
	 public static partial class util {
		  // Tableau WDC导出方法
		  public static void writeTableauWDCFile(string sessionId, string fileName, string commandText, string url, ArrayList itemNames, ArrayList itemTypes, bool isDataIntegrationSecured) {
				System.IO.StreamWriter strmWriter;
				System.IO.StreamWriter strmWriter2;
				string dataType;
				string columnLine;
				string rowLine;
				int i;
				int i2;
				bool password        = isDataIntegrationSecured;
				strmWriter           = new System.IO.StreamWriter(fileName, false, System.Text.Encoding.Default);

				if (password) {
					 strmWriter.WriteLine("<!-- Basic authentication -->");
					 strmWriter.WriteLine("<script>");
					 strmWriter.WriteLine("   authtype='Basic';  ");
					 strmWriter.WriteLine("   loginRequired=true;  ");
					 strmWriter.WriteLine("   loginMessage='Usuario o Contraseña invalido';  ");
					 strmWriter.WriteLine("</script>");
					 strmWriter.WriteLine("<!-- end of authentication -->");
					 strmWriter.Write("");
				}

				strmWriter.WriteLine("<html>");
				strmWriter.Write("<head>");
				strmWriter.WriteLine("<meta charset=\"utf-8\" />");
				strmWriter.Write("<title>");
				strmWriter.WriteLine("Tableau Web Data Connector</title>");
				strmWriter.WriteLine("<script src=\"https://code.jquery.com/jquery-3.3.1.min.js\"></script>");
				strmWriter.WriteLine("<script src=\"https://connectors.tableau.com/libs/tableauwdc-2.3.latest.js\">");
				strmWriter.Write("</script>");
				strmWriter.WriteLine("<script> ");
				strmWriter.WriteLine("var connector = tableau.makeConnector();");
				strmWriter.WriteLine("var wstmtid=0;");
				strmWriter.WriteLine("// schema definition");
				strmWriter.WriteLine("connector.getSchema = function (schemaCallback) {");

				if (password) {
					 strmWriter.WriteLine("    if (!tableau.username || !tableau.password) {");
					 strmWriter.WriteLine("        tableau.abortForAuth(loginMessage);");
					 strmWriter.WriteLine("        return;");
					 strmWriter.Write("    }");
					 strmWriter.Write("\r\n");
				}

				strmWriter.WriteLine("    var cols = [");
				strmWriter.Write("        // columns\r\n");
				for (i = 0; i < itemNames.Count; i++) {
					 dataType = "tableau.dataTypeEnum.string";
					 if (itemTypes[i].Equals("System.Int32")) {
						  dataType = "tableau.dataTypeEnum.int";
					 }
					 if (itemTypes[i].Equals("System.Double")) {
						  dataType = "tableau.dataTypeEnum.float";
					 }
					 if (itemTypes[i].Equals("System.DateTime")) {
						  dataType = "tableau.dataTypeEnum.datetime";
					 }
					 columnLine = "{ id: \"" + convertUnsupportedCharacters((string)itemNames[i]) + "\", alias: \"" + System.Web.HttpUtility.JavaScriptStringEncode((string)itemNames[i]) + "\", dataType: " + dataType + " }";
					 if (i < itemNames.Count - 1) {
						  columnLine = columnLine + ",";
					 }
					 strmWriter.WriteLine("        " + columnLine);
				}
				strmWriter.Write("    ];\r\n");
				strmWriter.Write("    var tableSchema = {\r\n");
				strmWriter.WriteLine("        id: \"" + convertUnsupportedCharacters(commandText) + "\",");
				strmWriter.WriteLine("        alias: \"" + convertUnsupportedCharacters(commandText) + "\",");
				strmWriter.WriteLine("        columns: cols");
				strmWriter.WriteLine("    };");
				strmWriter.WriteLine("    schemaCallback([tableSchema]);");
				strmWriter.WriteLine("};");
				strmWriter.WriteLine("");
				strmWriter.WriteLine("</script>");

				if (password) {
					 strmWriter.WriteLine("<script>");
					 strmWriter.WriteLine("connector.init = function (initCallback) {");
					 strmWriter.WriteLine("    tableau.authType = tableau.authTypeEnum.basic;");
					 strmWriter.WriteLine("    initCallback();");
					 strmWriter.Write("};\r\n");
					 strmWriter.WriteLine("</script>");
				}

				strmWriter.WriteLine("<script src=\"" + System.Web.HttpUtility.HtmlAttributeEncode(url) + "/share/webservices/Web.Entidad.Data.DataService.svc/" + System.Web.HttpUtility.UrlEncode(commandText) + "/js\"></script>");
				strmWriter.WriteLine("<script>");
				strmWriter.WriteLine("connector.getData = function (table, doneCallback) {");
				strmWriter.WriteLine("    var headers = {};");
				strmWriter.WriteLine("    if (tableau.username) { headers['Authorization'] = 'Basic ' + btoa(tableau.username + ':' + tableau.password); }");
				strmWriter.WriteLine("    var dataUrl = '" + System.Web.HttpUtility.JavaScriptStringEncode(url) + "/share/webservices/Web.Entidad.Data.DataService.svc/" + System.Web.HttpUtility.UrlEncode(commandText) + "/json';");
				strmWriter.WriteLine("    $.ajax({ url: dataUrl, headers: headers, dataType: 'json', success: function (resp) {");
				strmWriter.WriteLine("        var tableData = [];");
				strmWriter.WriteLine("        for (var i = 0; i < resp.length; i++) {");
				strmWriter.Write("            tableData.push({\r\n");
				for (i2 = 0; i2 < itemNames.Count; i2++) {
					 rowLine = "\"" + convertUnsupportedCharacters((string)itemNames[i2]) + "\": resp[i][\"" + System.Web.HttpUtility.JavaScriptStringEncode((string)itemNames[i2]) + "\"]";
					 if (i2 < itemNames.Count - 1) {
						  rowLine += ",";
					 }
					 strmWriter.WriteLine("                " + rowLine);
				}
				strmWriter.WriteLine("            });");
				strmWriter.Write("        }\r\n");
				strmWriter.Write("        table.appendRows(tableData);\r\n");
				strmWriter.WriteLine("        doneCallback();");
				strmWriter.WriteLine("    }, error: function (request, error) { tableau.abortWithError('Error de red: ' + request.status); } });");
				strmWriter.WriteLine("};");
				strmWriter.WriteLine("tableau.registerConnector(connector);");
				strmWriter.WriteLine("$(document).ready(function () {");
				strmWriter.WriteLine("    $('#submitButton').click(function () {");
				strmWriter.WriteLine("        tableau.connectionName = \"" + convertUnsupportedCharacters(commandText) + "\";");
				strmWriter.WriteLine("        tableau.submit();");
				strmWriter.Write("    });\r\n});\r\n");
				strmWriter.Write("</script>");
				strmWriter.WriteLine("\r\n</head>\r\n<body>\r\n<button id=\"submitButton\">Get Data</button>\r\n</body>\r\n</html>");
				strmWriter.Close();

				strmWriter2          = new System.IO.StreamWriter(fileName.Replace(".html", ".js"), false, new System.Text.UTF8Encoding(false));
				strmWriter2.WriteLine("// Contoso to Tableau WDC ");
				strmWriter2.Write("// Generated By ");
				strmWriter2.Write("Obnovik Data Integration");
				strmWriter2.WriteLine("  ");
				strmWriter2.WriteLine("var obnovikWDC = {  ");
				strmWriter2.WriteLine("  getSchema: function (schemaCallback) {");
				strmWriter2.WriteLine("    wstmtid=0;");
				strmWriter2.WriteLine("    var tableSchema = { id: \"obnovikWDC\",");
				strmWriter2.Write("      alias: \"Obnovik_WDC_" + System.IO.Path.GetFileName(fileName) + "\",");
				strmWriter2.WriteLine("");
				strmWriter2.WriteLine("      columns: []");
				strmWriter2.WriteLine("    };");
				strmWriter2.Write("    schemaCallback([tableSchema]);\r\n");
				strmWriter2.WriteLine("  },");
				strmWriter2.WriteLine("");
				strmWriter2.WriteLine("  description: \"" + System.Net.WebUtility.HtmlEncode(commandText) + "\",");
				strmWriter2.WriteLine("");

				if (password) {
					 strmWriter2.WriteLine("  init: function (initCallback) {");
					 strmWriter2.WriteLine("    tableau.authType = tableau.authTypeEnum.basic;");
					 strmWriter2.WriteLine("    initCallback();");
					 strmWriter2.Write("  },\r\n");
				}

				strmWriter2.WriteLine("};");
				strmWriter2.WriteLine("");
				strmWriter2.WriteLine("");
				strmWriter2.WriteLine("");
				strmWriter2.WriteLine("// end of connector definition");
				strmWriter2.Write("\r\n");
				strmWriter2.Close();
		  }
	 }
}
