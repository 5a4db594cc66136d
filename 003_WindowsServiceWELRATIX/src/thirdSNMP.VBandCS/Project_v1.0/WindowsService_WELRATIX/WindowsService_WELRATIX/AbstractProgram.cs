using System.Collections.Generic;

namespace WindowsService_WELRATIX
{
    public class AbstractProgram
    {
        public static Dictionary<string, object> Session = new Dictionary<string, object>();
        public static void ChangeLogFile(string LogName)
        {
        }

        public static string Init_Obnovik_Db(string workingDirectory)
        {
            return null;
        }
        public static Dictionary<string, Obnovik_Service_Configuration> Init_Obnovik_Config(string workingDirectory )
        {
            return null;
        }
        public static Dictionary<string, Obnovik_Service_Configuration> Get_Configuration_List(string XML_File_Name)
        {
            return null;
        }
    }
}
