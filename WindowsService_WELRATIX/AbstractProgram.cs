/*
 * Prepares the process at startup by moving the log4net file output to a new path and by writing
 * embedded resources from the executing assembly into a working directory. Two files (a config and
 * a dll) are written by Init_Obnovik_Db, and an XML settings file by Init_Obnovik_Config, which
 * then passes that file's path to Get_Configuration_List to be parsed into a dictionary of service
 * configurations. Each method catches its own exceptions and logs them through Obnovik_Log instead
 * of throwing, so on failure callers get null or a path whose file may not have been written.
 */
using System;
using System.IO;
using System.Collections.Generic;

using ObnovikWeb;

using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace WindowsService_WELRATIX
{
    public class AbstractProgram
    {
        /// <summary>
        /// Process-wide static store reachable from every subclass; no method in this class reads
        /// or writes it.
        /// </summary>
        public static Dictionary<string, object> Session = new Dictionary<string, object>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ChangeLogFile(string LogName)
        {
            try
            {
                // Configura caminho do log
                Obnovik_Log._LogName = LogName;
                // The cast requires the default repository to be a log4net Hierarchy, and the
                // appender must be attached to the root logger under the name "FileAppender";
                // otherwise GetAppender yields null and only Obnovik_Log._LogName changes.
                log4net.Repository.Hierarchy.Hierarchy h = (log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository();
                log4net.Appender.FileAppender fileAppender = (log4net.Appender.FileAppender)h.Root.GetAppender("FileAppender");
                if (fileAppender != null)
                {
                    fileAppender.File = LogName;
                    // Setting File alone has no effect until ActivateOptions makes the appender
                    // close the current file and open the new one.
                    fileAppender.ActivateOptions();
                }
            }
            catch (Exception e)
            {
                // The error is logged, not rethrown, so startup goes on writing to the previous
                // log file.
                Obnovik_Log.WriteLine("ChangeLogFile Erro " + e.GetBaseException().ToString());
            }
        }

        /// <summary>
        /// Cria e Retornar o Nome do Banco de Dados do Obnovik
        /// </summary>
        /// <param name="workingDirectory">Caminho da aplicação</param>
        /// <returns>Caminho do Banco de Dados</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Init_Obnovik_Db(string workingDirectory)
        {
            string dataBaseFile = null;
            try
            {
                var config = Path.Combine(workingDirectory, "Obnovik-Server-Config.exe.config");
                // The path is assigned before any copying, so it is returned even when one of the
                // extractions below throws.
                dataBaseFile = Path.Combine(workingDirectory, "Obnovik-Server.dll");
                //
                // Grava a base de dados
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // Resource names are built from namespace, folder and file name; File.Create
                // overwrites any existing file, so each start replaces the copy on disk.
                using (var configStream = assembly.GetManifestResourceStream("WindowsService_WELRATIX.Config.Obnovik-Server-Config.exe.config"))
                using (var outFile = File.Create(config))
                {
                    configStream.CopyTo(outFile);
                }
                Obnovik_Log.WriteLine($"Este é o caminho do config: {config}");
                //
                // Copia o arquivo
                using (var stream = assembly.GetManifestResourceStream("WindowsService_WELRATIX.Config.Obnovik-Server.dll"))
                using (var outFile = File.Create(dataBaseFile))
                {
                    stream.CopyTo(outFile);
                }
            }
            catch (Exception e) { Obnovik_Log.WriteLine("Init_Obnovik_Db - workingDirectory: " + workingDirectory, e); }

            // Null only when Path.Combine itself threw, for example on a null workingDirectory.
            return dataBaseFile;
        }

        /// <summary>
        /// Cria, inicializa e retorna o arquivo de configuração
        /// </summary>
        /// <param name="workingDirectory"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Dictionary<string, Obnovik_Service_Configuration> Init_Obnovik_Config(string workingDirectory)
        {
            string XML_File_Name = null;
            //
            try
            {
                // Grava o XML de configurações do serviço
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                XML_File_Name = Path.Combine(workingDirectory, "WELRATIX_Import-Config.xml");
                // As above, an existing XML file in the directory is overwritten on every call.
                using (var stream = assembly.GetManifestResourceStream("WindowsService_WELRATIX.Config.WELRATIX_Import-Config.xml"))
                using (var outFile = File.Create(XML_File_Name))
                {
                    stream.CopyTo(outFile);
                }
            }
            catch (Exception e)
            {
                Obnovik_Log.WriteLine("Init_Obnovik_Config - workingDirectory: " + workingDirectory, e);
            }

            // Loading is attempted even after a failed write, then reading whatever file is
            // already there; if the path was never built, null is passed on.
            return Get_Configuration_List(XML_File_Name);
        }

        /// <summary>
        /// Retorna a lista de configurações contidas no arquivo XML
        /// </summary>
        /// <param name="XML_File_Name">Nome do arquivo de configuração</param>
        /// <returns>Lista de configurações</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Dictionary<string, Obnovik_Service_Configuration> Get_Configuration_List(string XML_File_Name)
        {
            Dictionary<string, Obnovik_Service_Configuration> obnovikConfig = null;
            //
            try
            {
                Obnovik_Service_Configuration aux_config = new Obnovik_Service_Configuration();
                // The object returned by Load replaces the empty instance, which exists only to
                // make the call.
                aux_config = aux_config.Load(XML_File_Name);
                obnovikConfig = aux_config.ServiceDic;
            }
            catch (Exception e)
            {
                Obnovik_Log.WriteLine("Get_Configuration_List - XML_File_Name: " + XML_File_Name, e);
            }

            // Null when loading or parsing failed.
            return obnovikConfig;
        }
    }
}
