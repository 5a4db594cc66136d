/*
 * Writes a Tableau Web Data Connector as two UTF-8 files without a byte-order mark: an HTML page
 * at fileName and a companion script at the same path with .html replaced by .js. The HTML page's
 * getSchema declares one column per entry of the parallel itemNames/itemTypes lists. Its getData
 * fetches JSON rows for commandText from a data service under url and maps each row onto those
 * columns. When isDataIntegrationSecured is true, both files gain Basic authentication pieces. The
 * HTML writer is closed before the script writer is opened.
 */
#pragma warning disable 108
using System;
using System.Collections;

namespace obnovik.entities {
	 public static partial class util {
		  // Tableau WDC导出方法
		  public static void writeTableauWDCFile(string sessionId, string fileName, string commandText, string url, ArrayList itemNames, ArrayList itemTypes, bool isDataIntegrationSecured) {
				System.IO.StreamWriter htmlWriter;
				System.IO.StreamWriter jsWriter;
				string dataType;
				string columnLine;
				string rowLine;
				int i;
				int i2;
				// Appending is off, so an existing file is replaced, and UTF8Encoding(false)
				// suppresses the byte-order mark.
				htmlWriter           = new System.IO.StreamWriter(fileName, false, new System.Text.UTF8Encoding(false));

				// The secured prelude is written before the <html> tag and defines the page-level
				// loginMessage that the getSchema check below passes to abortForAuth.
				if (isDataIntegrationSecured) {
					 htmlWriter.WriteLine("<!-- Basic authentication -->");
					 htmlWriter.WriteLine("<script>");
					 htmlWriter.WriteLine("   authtype='Basic';  ");
					 htmlWriter.WriteLine("   loginRequired=true;  ");
					 htmlWriter.WriteLine("   loginMessage='Usuario o Contraseña invalido';  ");
					 htmlWriter.WriteLine("</script>");
					 htmlWriter.WriteLine("<!-- end of authentication -->");
					 htmlWriter.Write("");
				}

				htmlWriter.WriteLine("<html>");
				htmlWriter.Write("<head>");
				htmlWriter.WriteLine("<meta charset=\"utf-8\" />");
				htmlWriter.Write("<title>");
				htmlWriter.WriteLine("Tableau Web Data Connector</title>");
				htmlWriter.WriteLine("<script src=\"https://code.jquery.com/jquery-3.3.1.min.js\"></script>");
				htmlWriter.WriteLine("<script src=\"https://connectors.tableau.com/libs/tableauwdc-2.3.latest.js\">");
				htmlWriter.Write("</script>");
				htmlWriter.WriteLine("<script> ");
				htmlWriter.WriteLine("var connector = tableau.makeConnector();");
				// wstmtid is a page global; the companion script's getSchema sets it back to 0.
				htmlWriter.WriteLine("var wstmtid=0;");
				htmlWriter.WriteLine("// schema definition");
				htmlWriter.WriteLine("connector.getSchema = function (schemaCallback) {");

				// In secured mode, getSchema asks Tableau for credentials and stops until both
				// username and password are set.
				if (isDataIntegrationSecured) {
					 htmlWriter.WriteLine("    if (!tableau.username || !tableau.password) {");
					 htmlWriter.WriteLine("        tableau.abortForAuth(loginMessage);");
					 htmlWriter.WriteLine("        return;");
					 htmlWriter.Write("    }");
					 htmlWriter.Write("\r\n");
				}

				htmlWriter.WriteLine("    var cols = [");
				htmlWriter.Write("        // columns\r\n");
				// itemTypes is indexed in step with itemNames, so it must hold at least as many
				// entries. Any type name other than the three matched below falls back to string;
				// for example, types {System.Int32, System.Decimal} give an int column and a
				// string column.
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
					 // The id goes through convertUnsupportedCharacters, while the alias keeps the
					 // original name in JavaScript-string-encoded form; getData reuses the same
					 // pair when it builds rows.
					 columnLine = "{ id: \"" + convertUnsupportedCharacters((string)itemNames[i]) + "\", alias: \"" + System.Web.HttpUtility.JavaScriptStringEncode((string)itemNames[i]) + "\", dataType: " + dataType + " }";
					 // Only the last column omits the trailing comma, so with two columns just the
					 // first line ends in a comma; with no names the cols array is empty.
					 if (i < itemNames.Count - 1) {
						  columnLine = columnLine + ",";
					 }
					 htmlWriter.WriteLine("        " + columnLine);
				}
				htmlWriter.Write("    ];\r\n");
				htmlWriter.Write("    var tableSchema = {\r\n");
				// The table id and alias both come from commandText, as does connectionName
				// further down.
				htmlWriter.WriteLine("        id: \"" + convertUnsupportedCharacters(commandText) + "\",");
				htmlWriter.WriteLine("        alias: \"" + convertUnsupportedCharacters(commandText) + "\",");
				htmlWriter.WriteLine("        columns: cols");
				htmlWriter.WriteLine("    };");
				htmlWriter.WriteLine("    schemaCallback([tableSchema]);");
				htmlWriter.WriteLine("};");
				htmlWriter.WriteLine("");
				htmlWriter.WriteLine("</script>");

				if (isDataIntegrationSecured) {
					 htmlWriter.WriteLine("<script>");
					 htmlWriter.WriteLine("connector.init = function (initCallback) {");
					 htmlWriter.WriteLine("    tableau.authType = tableau.authTypeEnum.basic;");
					 htmlWriter.WriteLine("    initCallback();");
					 htmlWriter.Write("};\r\n");
					 htmlWriter.WriteLine("</script>");
				}

				// The same service path is used twice: this tag loads its /js resource, and
				// getData requests its /json resource. url is encoded for its context each time
				// (HTML attribute here, JavaScript string below), while commandText is URL-encoded
				// as a path segment.
				htmlWriter.WriteLine("<script src=\"" + System.Web.HttpUtility.HtmlAttributeEncode(url) + "/share/webservices/Web.Entidad.Data.DataService.svc/" + System.Web.HttpUtility.UrlEncode(commandText) + "/js\"></script>");
				htmlWriter.WriteLine("<script>");
				htmlWriter.WriteLine("connector.getData = function (table, doneCallback) {");
				htmlWriter.WriteLine("    var headers = {};");
				// The Authorization header is added only when a username is present and is built
				// as Basic plus the base64 of username:password.
				htmlWriter.WriteLine("    if (tableau.username) { headers['Authorization'] = 'Basic ' + btoa(tableau.username + ':' + tableau.password); }");
				htmlWriter.WriteLine("    var dataUrl = '" + System.Web.HttpUtility.JavaScriptStringEncode(url) + "/share/webservices/Web.Entidad.Data.DataService.svc/" + System.Web.HttpUtility.UrlEncode(commandText) + "/json';");
				htmlWriter.WriteLine("    $.ajax({ url: dataUrl, headers: headers, dataType: 'json', success: function (resp) {");
				htmlWriter.WriteLine("        var tableData = [];");
				htmlWriter.WriteLine("        for (var i = 0; i < resp.length; i++) {");
				htmlWriter.Write("            tableData.push({\r\n");
				for (i2 = 0; i2 < itemNames.Count; i2++) {
					 // Each row key is the converted id, so it matches the schema column id, while
					 // the value is read from the response under the original item name.
					 rowLine = "\"" + convertUnsupportedCharacters((string)itemNames[i2]) + "\": resp[i][\"" + System.Web.HttpUtility.JavaScriptStringEncode((string)itemNames[i2]) + "\"]";
					 if (i2 < itemNames.Count - 1) {
						  rowLine += ",";
					 }
					 htmlWriter.WriteLine("                " + rowLine);
				}
				htmlWriter.WriteLine("            });");
				htmlWriter.Write("        }\r\n");
				htmlWriter.Write("        table.appendRows(tableData);\r\n");
				htmlWriter.WriteLine("        doneCallback();");
				// A failed request aborts the connector with the HTTP status appended to the
				// message.
				htmlWriter.WriteLine("    }, error: function (request, error) { tableau.abortWithError('Error de red: ' + request.status); } });");
				htmlWriter.WriteLine("};");
				htmlWriter.WriteLine("tableau.registerConnector(connector);");
				htmlWriter.WriteLine("$(document).ready(function () {");
				htmlWriter.WriteLine("    $('#submitButton').click(function () {");
				// Clicking the page's button names the connection and hands control to Tableau,
				// which then calls getSchema and getData.
				htmlWriter.WriteLine("        tableau.connectionName = \"" + convertUnsupportedCharacters(commandText) + "\";");
				htmlWriter.WriteLine("        tableau.submit();");
				htmlWriter.Write("    });\r\n});\r\n");
				htmlWriter.Write("</script>");
				htmlWriter.WriteLine("\r\n</head>\r\n<body>\r\n<button id=\"submitButton\">Get Data</button>\r\n</body>\r\n</html>");
				htmlWriter.Close();

				// Every .html occurrence in the path is replaced, so fileName must contain .html
				// for this path to differ from the one just written; for example,
				// C:\out\sales.html yields C:\out\sales.js.
				jsWriter             = new System.IO.StreamWriter(fileName.Replace(".html", ".js"), false, new System.Text.UTF8Encoding(false));
				jsWriter.WriteLine("// Contoso to Tableau WDC ");
				jsWriter.Write("// Generated By ");
				jsWriter.Write("Obnovik Data Integration");
				jsWriter.WriteLine("  ");
				jsWriter.WriteLine("var obnovikWDC = {  ");
				jsWriter.WriteLine("  getSchema: function (schemaCallback) {");
				jsWriter.WriteLine("    wstmtid=0;");
				jsWriter.WriteLine("    var tableSchema = { id: \"obnovikWDC\",");
				// GetFileName keeps the extension, so for the example path the alias ends in
				// sales.html.
				jsWriter.Write("      alias: \"Obnovik_WDC_" + System.IO.Path.GetFileName(fileName) + "\",");
				jsWriter.WriteLine("");
				jsWriter.WriteLine("      columns: []");
				jsWriter.WriteLine("    };");
				jsWriter.Write("    schemaCallback([tableSchema]);\r\n");
				jsWriter.WriteLine("  },");
				jsWriter.WriteLine("");
				// Here commandText is HTML-encoded with WebUtility, unlike the encoders used in
				// the HTML file.
				jsWriter.WriteLine("  description: \"" + System.Net.WebUtility.HtmlEncode(commandText) + "\",");
				jsWriter.WriteLine("");

				// As in the HTML file, the script gets a Basic-auth init only in secured mode.
				if (isDataIntegrationSecured) {
					 jsWriter.WriteLine("  init: function (initCallback) {");
					 jsWriter.WriteLine("    tableau.authType = tableau.authTypeEnum.basic;");
					 jsWriter.WriteLine("    initCallback();");
					 jsWriter.Write("  },\r\n");
				}

				jsWriter.WriteLine("};");
				jsWriter.WriteLine("");
				jsWriter.WriteLine("");
				jsWriter.WriteLine("");
				jsWriter.WriteLine("// end of connector definition");
				jsWriter.Write("\r\n");
				jsWriter.Close();
		  }
	 }
}
