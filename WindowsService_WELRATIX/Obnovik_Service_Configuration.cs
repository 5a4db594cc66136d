/*
 * Reads an XML file in which each child of the root element describes one service. It builds one
 * configuration per child, holding that service's timers and its import name-to-path pairs, and
 * collects them in ServiceDic on the instance Load is called on.
 */
#region
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using log4net;
using Quartz;
#endregion

namespace WindowsService_WELRATIX
{

    public class Obnovik_Service_Configuration
    {
        public string name;
        public const string ALERT_TIMER = "ALERT_TIMER";
        public string alertTimer;
        public const string IMPORT_TIMER = "IMPORT_TIMER";
        public const string IMPORT_CRON_PATTERN = "IMPORT_CRON_PATTERN";
        public const string IMPORT_NAME = "IMPORT_NAME";
        public const string IMPORT_PATH = "IMPORT_PATH";
        public string importTimer;
        public string importCronTimer;
        public Dictionary<string, string> importMappings;
        /// <summary>
        /// Keyed by the XML file's folder plus the service name, so a repeated name replaces the
        /// earlier entry.
        /// </summary>
        public Dictionary<string, Obnovik_Service_Configuration> ServiceDic;

        public Obnovik_Service_Configuration()
        {
        }

        public Obnovik_Service_Configuration(string Name)
        {
            name = Name;
        }

        /// <summary>
        /// A missing timer or cron element leaves that field null, because casting a null XElement
        /// to string gives null.
        /// </summary>
        public Obnovik_Service_Configuration Load(string xmlFile)
        {
            ServiceDic = new Dictionary<string, Obnovik_Service_Configuration>();
            foreach (XElement element in XDocument.Load(xmlFile).Root.Elements())
            {
                Obnovik_Service_Configuration configuration = new Obnovik_Service_Configuration((string)element.Attribute("name"));
                configuration.alertTimer = (string)element.Element(ALERT_TIMER);
                configuration.importTimer = (string)element.Element(IMPORT_TIMER);
                configuration.importCronTimer = (string)element.Element(IMPORT_CRON_PATTERN);
                configuration.importMappings = new Dictionary<string, string>();
                // Each IMPORT_NAME is paired with the first IMPORT_PATH among its following
                // siblings, or with null if there is none. A repeated name keeps the last path.
                foreach (XElement importName in element.Elements(IMPORT_NAME))
                    configuration.importMappings[(string)importName] = (string)importName.ElementsAfterSelf(IMPORT_PATH).FirstOrDefault();
                // The database file beside the XML file, as Init_Obnovik_Db names it ("\\" or "/" separators)
                ServiceDic[xmlFile.Substring(0, xmlFile.LastIndexOfAny(new char[] { '\\', '/' }) + 1) + configuration.name] = configuration;
            }
            // Returning this lets a new instance be created and loaded in one expression.
            return this;
        }
    }
}
