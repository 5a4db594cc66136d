/*
 * Entry point that decides how the services run. It reads a service name from a "/ServiceName"
 * argument, chooses the Config folder (current directory when interactive, otherwise the
 * executable's folder, where the log file is also moved), extracts the embedded files and loads
 * the configuration dictionary. The entry used is the one keyed by the full path of the extracted
 * dll. Interactively both services run in the foreground one after the other; otherwise both are
 * handed to the Service Control Manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ServiceProcess;

using ObnovikWeb;

using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace WindowsService_WELRATIX
{
    /// <summary>
    /// Inherits the static startup helpers and the Session store.
    /// </summary>
    public class Program : AbstractProgram
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Main(string[] args)
        {
            // Carrega arquivo de configuração
            string ConfigurationFilePath = null;

            // Configura Log4Net
            log4net.Config.XmlConfigurator.Configure();

            //
            // Declara Configurações
            string ServiceName = "";
            Dictionary<string, Obnovik_Service_Configuration> dicConfig;
            //
            // Busca configurações passadas por parametro no
            // nome do serviço
            string[] eArgs = Environment.GetCommandLineArgs();
            // GetCommandLineArgs includes the executable path at index 0; the last matching
            // argument wins.
            for (int i = 0; i < eArgs.Length; i++)
            {
                string eArg = eArgs[i];
                //
                if ((eArg.IndexOf("/ServiceName") == 0) && (eArg.Length > 12))
                {
                    // "/ServiceName" is 12 characters, so "/ServiceNameImport1" yields "Import1";
                    // the bare prefix leaves ServiceName empty.
                    ServiceName = eArg.Substring(12);
                }
            }

            /* Inicializa as variáveis */
            // Local do Obnovik-Server-Config.exe.config
            if (Environment.UserInteractive)
                ConfigurationFilePath = Directory.GetCurrentDirectory() + "\\Config\\";
            else
            {
                // Define Logfile
                ChangeLogFile(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\Obnovik-Service_WELRATIX_Import-Log.log");
                // A Windows service's current directory is not its install folder, so the path is
                // taken from the entry assembly instead.
                ConfigurationFilePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\Config\\";
            }

            // Grava Informação de Mensagem 
            Obnovik_Log.WriteLine("Load Success: " + ServiceName);

            //
            string Obnovik_Server_File = Init_Obnovik_Db(ConfigurationFilePath);
            dicConfig = Init_Obnovik_Config(ConfigurationFilePath);
            //
            try
            {
                // The XML must contain a key equal to the exact dll path returned above; a null
                // value only logs and starts nothing, while a missing key jumps to the catch.
                if (dicConfig[Obnovik_Server_File] == null)
                {
                    Obnovik_Log.WriteLine("Iniciando Serviço Modo: 'Background'");
                }
                else if (Environment.UserInteractive)
                {
                    Obnovik_Log.WriteLine("Iniciando Serviço Modo: 'UserInteractive'");

                    Service_WELRATIX_Import myServ = new Service_WELRATIX_Import(ServiceName, dicConfig[Obnovik_Server_File], ConfigurationFilePath);
                    myServ.RunSchedulerLoop();
                    // RunCycle starts only after RunSchedulerLoop has returned.
                    new Service_WELRATIX(ConfigurationFilePath).RunCycle();
                }
                else
                {
                    Obnovik_Log.WriteLine("Iniciando Serviço Modo: 'Background'");

                    // Blocks while the Service Control Manager runs both services in this one
                    // process.
                    ServiceBase.Run(new ServiceBase[]
                    {
                        new Service_WELRATIX_Import(ServiceName, dicConfig[Obnovik_Server_File], ConfigurationFilePath),
                        new Service_WELRATIX(ConfigurationFilePath)
                    });
                }
            }
            catch (System.Collections.Generic.KeyNotFoundException ke)
            {
                // A missing key is logged and Main ends without starting any service.
                Obnovik_Log.WriteLine("Iniciando Serviço Modo: 'Background'", ke);
            }
        }
    }
}
