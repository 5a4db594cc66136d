#region
using System.Collections.Generic;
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

        public Obnovik_Service_Configuration(string Name)
        {
        }
    }
}
