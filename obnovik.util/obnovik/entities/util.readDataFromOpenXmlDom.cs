using System;
using System.Web;
using System.Runtime.CompilerServices;
using System.DirectoryServices;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace obnovik.entities {
	public static partial class util {
		
		
		/// <summary>
		/// Converts the letters of a cell reference to a 1-based column number. After uppercasing,
		/// characters below 'A', such as digits, are skipped. AB12 gives 1*26 + 2 = 28.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		/* DATE : 14 fevrier 2019
	    * Méthode ColumnIndex(string reference)
	    * Entrée : String contenant ccolonne et ligne
	    * Sortie : index de la colonne
	    * Fonction : calcul de l'index de la colonne à partir de la chaine entrée
	    */
		public static int ColumnIndex(string reference)
	    {
	        int colnum = 0;

	        reference = reference.ToUpper();

	        for (int i = 0; i < reference.Length; i++)
	        {
	            if (reference[i] >= 'A')
	                colnum = (colnum * 26) + (reference[i] - 64);
	        }

	        return colnum;
	    }

	    [MethodImpl(MethodImplOptions.NoInlining)]
		/* DATE : 14 fevrier 2019
	    * Méthode LineIndex(string reference)
	    * Entrée : String contenant colonne et ligne
	    * Sortie : index de la ligne
	    * Fonction : calcul de l'index de la ligne à partir de la chaine entrée
	    */
	    public static int LineIndex(string reference)
	    {
			// Only digits are collected, so AB12 gives 12 and a reference without digits gives 0.
			int linenum = 0;

			reference = reference.Trim();

			for (int i = 0; i < reference.Length; i++)
			{
				if (reference[i] >= '0' && reference[i] <= '9') 
					linenum = (linenum * 10) + (reference[i] - 48);
			}

	        return linenum;
	    }

		/// <summary>
		/// This is the inverse of ColumnIndex in bijective base 26. For 28, modulo 1 gives B, then
		/// 1 with modulo 0 gives A, so the result is AB. Zero or negative input returns an empty
		/// string.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		/* DATE : 14 fevrier 2019
	    * Méthode GetExcelColumnName(int columnNumber)
	    * Entrée : Index de colonne
	    * Sortie : nom de colonne correspondant à l'index
	    * Fonction : calcul du nom de la colonne à partir de l'index entré
	    */
		public static string GetExcelColumnName(int columnNumber)
        {
	        String columnName = string.Empty;
	     
	        while (columnNumber > 0)
	        {
	            int modulo = (columnNumber - 1) % 26;
	            columnName = Convert.ToChar(65 + modulo) + columnName;
	            columnNumber = (columnNumber - modulo) / 26;
	        }
        
	        return columnName;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		/* DATE : 30 novembre 2020
		* Méthode readDataFromOpenXmlDom(string sessionId, SpreadsheetDocument spreadsheetDocument, WorkbookPart workbookPart, string sheetName, int firstLine, int maxLines, int maxCols)
		* Entrée : 	- sessionId : identifiant session
					- spreadsheetDocument : object SpreadsheetDocument (OpenXMl) : fichier en cours d'analyze
					- workbookPart : object WorkbookPart (SpreadsheetDocument) 
					- sheetName : nom de la feuille excel
					- firstLine : première ligne à traiter
					- maxLines : dernière ligne à traiter
					- maxCols : derniere colonne à traiter
					- canBeDate : booléen (true : la cellule peut être une date, false sinon)
		* Sortie : tableau de données contenues dans la feuille excel
		* Fonction : méthode permettant de récupérer les données (à partir de l'objet OpenXML Dom) de la feuille excel
		*/
		public static string[,] readDataFromOpenXmlDom(string sessionId, SpreadsheetDocument spreadsheetDocument, WorkbookPart workbookPart, string sheetName, int firstLine, int maxLines, int maxCols, Boolean canBeDate)
		{
			// Reads from the first column by passing firstCol 1.
			return readDataFromOpenXmlDom(sessionId, spreadsheetDocument, workbookPart, sheetName, firstLine, 1, maxLines, maxCols, canBeDate);
		}

		/* DATE : 9 novembre 2018
		 * Méthode readDataFromOpenXmlDom(string sessionId, SharedStringTablePart stringTablePart, List<Row> rows, int firstLine, int maxLines, int maxCols)
		 * Entrée : 	- sessionId : identifiant session
						- stringTablePart : object SharedStringTablePart (object SpreadsheetDocument) : objet contenant les chaines de caractères
						- rows : object List<Row> : liste des lignes à lire (obtenu à partir d'un WorksheetPart)
						- firstLine : première ligne à traiter
						- maxLines : dernière ligne à traiter
						- maxCols : derniere colonne à traiter
						- canBeDate : booléen (true : la cellule peut être une date, false sinon)
		 * Sortie : tableau de données contenues dans la feuille excel
		 * Fonction : méthode permettant de récupérer les données (à partir de l'objet OpenXML Dom) de la feuille excel
		 */
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string[,] readDataFromOpenXmlDom(string sessionId, SharedStringTablePart stringTablePart, CellFormats cellFormats, NumberingFormats numberingFormats, List<Row> rows, int firstLine, int maxLines, int maxCols, Boolean canBeDate)
		{
			// Same as above for an already extracted row list, with firstCol fixed to 1.
			return readDataFromOpenXmlDom(sessionId, stringTablePart, cellFormats, numberingFormats, rows, firstLine, 1, maxLines, maxCols, canBeDate);
		}
		
		/* DATE : 8 novembre 2018
		 * Méthode readDataFromOpenXmlDom(string sessionId, SpreadsheetDocument spreadsheetDocument, string sheetName, int firstLine, int firstCol, int maxLines, int maxCols)
		 * Entrée : 	- sessionId : identifiant session
						- spreadsheetDocument : object SpreadsheetDocument (OpenXMl) : fichier en cours d'analyze
						- sheetName : nom de la feuille excel
						- firstLine : première ligne à traiter
						- firstCol : première colonne à traiter
						- maxLines : dernière ligne à traiter
						- maxCols : derniere colonne à traiter
						- canBeDate : booléen (true : la cellule peut être une date, false sinon)
		 * Sortie : tableau de données contenues dans la feuille excel
		 * Fonction : méthode permettant de récupérer les données (à partir de l'objet OpenXML Dom) de la feuille excel
		 */
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string[,] readDataFromOpenXmlDom(string sessionId, SpreadsheetDocument spreadsheetDocument, WorkbookPart workbookPart, string sheetName, int firstLine, int firstCol, int maxLines, int maxCols, Boolean canBeDate)
	    {
			if (sheetName is null || sheetName.Equals(""))
			{
				obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, "readDataFromOpenXmlDom : Problème sheetName est vide");
				obnovik.util.Log.Error(sessionId, "readDataFromOpenXmlDom : Problème sheetName est vide");
				return null;
			}

			// 1048576 rows and 16384 columns are the Excel worksheet limits. maxLines is not
			// range-checked here.
			if (firstLine < 0 || firstLine > 1048576)
			{
				obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, "readDataFromOpenXmlDom : Problème firstLine : " + firstLine.ToString());
				obnovik.util.Log.Error(sessionId, "firstLine > 1048576 : " + firstLine.ToString());
				return null;
			}

			if (firstCol < 0 || firstCol > 16384)
			{
				obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, "readDataFromOpenXmlDom : Problème firstCol : " + firstCol.ToString());
				obnovik.util.Log.Error(sessionId, "readDataFromOpenXmlDom : Problème firstCol : " + firstCol.ToString());
				return null;
			}
			
			if (maxCols < 0 || maxCols > 16384)
			{
				obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, "readDataFromOpenXmlDom : Problème maxCols : " + maxCols.ToString());
				obnovik.util.Log.Error(sessionId, "maxCols > 16384 : " + maxCols.ToString());
				return null;
			}

			string[,] tmpData = null;
			string[,] data = null;

			// Any exception in this block is logged and ends in a null return. This covers
			// SingleOrDefault finding two sheets with the same name, a sheet with no rows, or a
			// workbook without a styles part.
			try {
				int maxRow = 0;
				List<Row> rows = null;

				// Recuperation de la page excel demandée
				Sheet theSheet = workbookPart.Workbook.Descendants<Sheet>().Where(s => s.Name == sheetName).SingleOrDefault();
				
				// Si la page n'existe pas
				if (theSheet == null)
				{
					obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, "readDataFromOpenXmlDom : Problème feuille \"" + sheetName + "\" introuvable");
					obnovik.util.Log.Error(sessionId, "readDataFromOpenXmlDom : feuille \"" + sheetName + "\" introuvable");
					return null;
				}

			    WorksheetPart worksheetPart = (WorksheetPart)(workbookPart.GetPartById(theSheet.Id));

				// Récupération de l'emplacement des chaines de caractères
			    SharedStringTablePart stringTablePart = workbookPart.SharedStringTablePart;
			    CellFormats cellFormats = workbookPart.WorkbookStylesPart.Stylesheet.CellFormats;
				NumberingFormats numberingFormats = workbookPart.WorkbookStylesPart.Stylesheet.NumberingFormats;

				// The last row's RowIndex is taken as the upper bound, so rows are assumed to be
				// in ascending order. When worksheetPart is null, tmpData stays null and the
				// GetLength call below throws into the catch.
				if (worksheetPart != null)
				{
					// Récupération des lignes de la feuille
					rows = worksheetPart.Worksheet.Descendants<Row>().ToList();
					
					// Index de la dernière ligne
					maxRow = Convert.ToInt32(rows[rows.Count - 1].RowIndex.Value);

					// Appel de la méthode readDataFromOpenXmlDom avec les lignes de la feuille
					tmpData = readDataFromOpenXmlDom(sessionId, stringTablePart, cellFormats, numberingFormats, rows, firstLine, firstCol, maxRow, maxCols, canBeDate);
				}

				// The result always has maxLines - firstLine + 2 rows and maxCols - firstCol + 2
				// columns, the inclusive count plus one. For example, firstLine 2, maxLines 10,
				// firstCol 1 and maxCols 5 give a 10 by 6 array. Only the overlap with tmpData is
				// copied and the other cells stay null. A negative size throws and returns null.
				int nbLines = 0;
				int nbCols = 0;

				// Nombre de lignes à recopier : limité par la demande de l'utilisateur
				if (maxLines - firstLine + 2 < tmpData.GetLength(0)) {
					nbLines = maxLines - firstLine + 2;
				}
				else {
					nbLines = tmpData.GetLength(0);
				}
				
				// Nombre de colonnes à recopier : limité par la demande de l'utilisateur
				if (maxCols - firstCol + 2 < tmpData.GetLength(1)) {
					nbCols = maxCols - firstCol + 2;
				}
				else {
					nbCols = tmpData.GetLength(1);
				}
				
				// Construction du tableau de résultat
				data = new string[maxLines - firstLine + 2, maxCols - firstCol + 2];
				
				// Pour les lignes à afficher : récupération des valeurs
				for (int i = 0; i < nbLines; i++)
				{
				    for (int j = 0; j < nbCols; j++)
				    {
						data.SetValue(tmpData[i, j], i, j);
					}
				}
			}
			catch (Exception e) 
			{
				obnovik.util.Log.TextBox(sessionId, obnovik.util.Log.E, "readDataFromOpenXmlDom : " + e.ToString());
				obnovik.util.Log.Error(sessionId, "readDataFromOpenXmlDom : " + e.ToString());
				return null;
			}

			return data;
	    }
	}
}
