/*
 * Turns arbitrary text into an identifier-like string. Null or empty input is logged and yields
 * null, and whitespace-only input comes back unchanged. Otherwise a leading digit gets an
 * underscore prefix, hyphens are optionally swapped, and a fixed sequence of replacements maps
 * punctuation, quotes, brackets, slashes and line breaks to underscores and German umlauts and ß
 * to two-letter forms. Spaces and any character not in the list pass through untouched.
 */
using System;
using System.Security.Cryptography;
using System.Xml.Linq;
using System.Net.Mail;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.Security.Cryptography.X509Certificates;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Excel = Microsoft.Office.Interop.Excel;
using System.Windows.Forms;
using System.Runtime.Serialization.Formatters.Binary;
using System.Web;


namespace obnovik.entities
{
    public static partial class util
    {
        /// <summary>
        /// Callers pass the text to clean and replaceMinus, the string that every ASCII hyphen
        /// becomes. A null replaceMinus leaves hyphens in place, because the later chain maps only
        /// the en dash and the minus sign. The attribute keeps the JIT from inlining this method.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string removeSpecialCharacters(string text, string replaceMinus)
        {
            // Empty input also takes this branch, so it is logged with the same message and
            // returns null rather than an empty string.
            if (string.IsNullOrEmpty(text))
            {
                obnovik.util.Log.Error(null, "removeSpecialCharacters(text: NULL)!");
                return null;
            }
            // Reached only for non-empty text; whitespace-only input is returned as is, skipping
            // the prefix and every replacement.
            if (string.IsNullOrWhiteSpace(value: text))
            {
                return text;
            }
            Int32 dummy;
            // Only the first character is tested, so a single digit is enough to parse; for
            // example "12.5%" becomes "_12.5%" here and "_12_5_" after the chain.
            if (Int32.TryParse(s: text.Substring(0, 1), result: out dummy))
            {
                text = "_" + text;
            }
            // The swap runs before the chain, so characters in replaceMinus are cleaned as well:
            // passing "." turns "a-b" into "a.b" and then "a_b".
            if (null != replaceMinus)
                text = text.Replace(oldValue: "-", newValue: replaceMinus);
            // Replacements run in the written order, each on the previous result. Spaces are kept,
            // so "Größe (cm)" ends as "Groesse _cm_". Carriage return and line feed both become
            // underscores.
            return new XText(value: text).Value
            .Replace(oldValue: "'", newValue: "_")
            .Replace(oldValue: "´", newValue: "_")
            .Replace(oldValue: "`", newValue: "_")
            .Replace(oldValue: ".", newValue: "_")
            .Replace(oldValue: "=", newValue: "_").Replace(oldValue: "+", newValue: "_")
            .Replace(oldValue: "€", newValue: "_").Replace(oldValue: "@", newValue: "_")
            .Replace(oldValue: "<", newValue: "_").Replace(oldValue: ">", newValue: "_")
            .Replace(oldValue: "§", newValue: "_").Replace(oldValue: "µ", newValue: "_")
            .Replace(oldValue: "\"", newValue: "_").Replace(oldValue: "'", newValue: "_")
            .Replace(oldValue: "$", newValue: "_").Replace(oldValue: "%", newValue: "_")
            .Replace(oldValue: "*", newValue: "_").Replace(oldValue: "–", newValue: "_")
            .Replace(oldValue: "?", newValue: "_").Replace(oldValue: ",", newValue: "_")
            .Replace(oldValue: "^", newValue: "_").Replace(oldValue: "[", newValue: "_")
            .Replace(oldValue: "(", newValue: "_").Replace(oldValue: ")", newValue: "_")
            .Replace(oldValue: "]", newValue: "_").Replace(oldValue: "{", newValue: "_")
            .Replace(oldValue: "}", newValue: "_").Replace(oldValue: "!", newValue: "_")
            .Replace(oldValue: "#", newValue: "_").Replace(oldValue: "“", newValue: "_")
            .Replace(oldValue: "”", newValue: "_").Replace(oldValue: "„", newValue: "_")
            .Replace(oldValue: "̸", newValue: "_").Replace(oldValue: "᾽", newValue: "_")
            .Replace(oldValue: "−", newValue: "_").Replace(oldValue: @"\", newValue: "_")
            .Replace(oldValue: @"@\", newValue: "_").Replace(oldValue: "'", newValue: "_")
            .Replace(oldValue: "*", newValue: "_")
            .Replace(oldValue: "Ä", newValue: "Ae").Replace(oldValue: "Ü", newValue: "Ue")
            .Replace(oldValue: "Ö", newValue: "Oe").Replace(oldValue: "ä", newValue: "ae")
            .Replace(oldValue: "ü", newValue: "ue").Replace(oldValue: "ö", newValue: "oe")
            .Replace(oldValue:"ß", newValue: "ss")
            .Replace(oldValue: "̸", newValue: "_").Replace(oldValue: "΄", newValue: "_")
            .Replace(oldValue: @"/\", newValue: "_").Replace(oldValue: @"/@\", newValue: "_")
            .Replace(oldValue: "t.", newValue: "_").Replace(oldValue: "<<", newValue: "_")
            .Replace(oldValue: ">>", newValue: "_").Replace(oldValue: "<", newValue: "_")
            .Replace(oldValue: ">", newValue: "_")
            .Replace(oldChar: Convert.ToChar(value: 13), newChar: '_')
            .Replace(oldChar: Convert.ToChar(value: 10), newChar: '_')
            .Replace(oldValue: "/", newValue: "_")
            .Replace(oldValue: "\\", newValue: "_")
            .Replace(oldValue: "|", newValue: "_")
            .Replace(oldValue: "\n", newValue: "_")
            .Replace(oldValue: "·", newValue: "_").Replace(oldValue: "̶", newValue: "_");
        }
    }
}
