using ObnovikWeb;

using System;
using System.Collections.Generic;
using System.ComponentModel;

using System.IO;
using System.ServiceProcess;
using System.Timers;

using System.Threading;


using Quartz;
using Quartz.Impl;


namespace WindowsService_WELRATIX
{
    /// <summary>
    /// Service that moves each file of the configured source folders through Archive to Done or
    /// Error. The upload goes through the import frame named by the folder's key.
    /// </summary>
    public class Service_WELRATIX_Import : ServiceBase
    {
        private static System.Timers.Timer aTimer;



 private static EventViewerLog eventViewerLog;


        private static SemaphoreSlim Lock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Static, so shared by every instance and by the Quartz job. importDictionary holds the
        /// configured pairs; filteredDictionary holds only those whose subfolders could be made.
        /// </summary>
        protected static Dictionary<string, string> importDictionary;
        protected static Dictionary<string, string> filteredDictionary;

        private static string errorFilePath;
        private static string doneFilePath;
        private static string archiveFilePath;

        private static IScheduler sched;

        private IContainer components;

        static Service_WELRATIX_Import()
        {
            eventViewerLog = new EventViewerLog("WELRATIX_Import_Service_Log");
            importDictionary = null;
            filteredDictionary = new Dictionary<string, string>();
            // Subfolder names created under each source folder.
            errorFilePath = "Error";
            doneFilePath = "Done";


            archiveFilePath = "Archive";
        }

        public Service_WELRATIX_Import(string name, Obnovik_Service_Configuration configuration, string configurationFilePath)
        {
            InitializeComponent(name);
            importDictionary = configuration.importMappings;
            Obnovik_Object_List_BO.SQL = new Obnovik_SQL(Path.Combine(configurationFilePath, "Obnovik-Server-Config.exe.config"));
            sched = null;
            aTimer = null;
            // A cron pattern takes precedence over IMPORT_TIMER (milliseconds). With neither, an
            // import runs only once, from OnStart.
            if (!string.IsNullOrEmpty(configuration.importCronTimer))
            {
                sched = new StdSchedulerFactory().GetScheduler().Result;
                // The trigger fires only after sched.Start.
                sched.ScheduleJob(JobBuilder.Create<QuartzJobs.ScheduledJob>().Build(), TriggerBuilder.Create().WithCronSchedule(configuration.importCronTimer).Build());
            }
            else if (!string.IsNullOrEmpty(configuration.importTimer))
            {
                aTimer = new System.Timers.Timer(Convert.ToDouble(configuration.importTimer));
                aTimer.Elapsed += OnTimedEvent;
            }
        }

        /// <summary>
        /// Interactive run. Without a scheduler, aTimer is cleared first, so OnStart does one
        /// import and starts no timer. With one, the thread sleeps 300000 ms (five minutes) so cron
        /// firings can run before the process ends.
        /// </summary>
        internal void RunSchedulerLoop()
        {
            if (sched == null)
            {
                aTimer = null;
                OnStart(null);
            }
            else
            {
                sched.Start();
                Thread.Sleep(300000);
            }
        }

        protected override void OnStart(string[] args)
        {
            Obnovik_Log.WriteLine("WELRATIX Import Service starting.");

            if (importDictionary == null)
            {
                Obnovik_Log.WriteLine("No import folders configured.");
                return;
            }

            filterImportDictionary();

            if (filteredDictionary.Count > 0)
            {
                if (sched == null)
                {
                    if (aTimer != null)
                    {
                        aTimer.Start();
                    }
                    // The first import runs at once instead of after the first interval.
                    OnTimedEvent(null, null);
                }
                else
                {
                    sched.Start();
                }
            }
            else
            {
                Obnovik_Log.WriteLine("No valid import folders found.");
            }
        }


        /// <summary>
        /// Records the failed file and an "Import_Error" alert. Errors are logged, not thrown;
        /// without a connection nothing is saved.
        /// </summary>
        protected static void BuildAlert(string message, string file) {

            Obnovik_SQL sql = Obnovik_Object_List_BO.SQL;

            // This connection only probes the database; Get_New_Object_Code and Save open their
            // own.
            Obnovik_SQL_Helper helper = sql.SafeConnect();

            Obnovik_File_BO file_Object_BO;

            try
            {
                if (helper.connectionState)
                {
                    Obnovik_Alert_BO alert = null;
                    // Example: with a largest rowid of 4 in table "file", the code is "File_5".
                    file_Object_BO = new Obnovik_File_BO(sql.Get_New_Object_Code(Obnovik_Type.File), Path.GetFileName(file));

                    sql.Save(file_Object_BO);


                    // The import log, on one line: the description is also the alert mail's subject
                    alert = new Obnovik_Alert_BO("", message.Replace(Environment.NewLine, "; "));
                    // Null when no such alert type exists; the description then gets no prefix.
                    alert.Alert_Type = (Obnovik_Alert_Type_BO)Obnovik_Object_List_BO.Get_Object(Obnovik_Type.Alert_Type, "Import_Error");
                    alert.Person = null;


                    alert.Object_Code = file_Object_BO.Code;
                    alert.Creation_Date = DateTime.Now;

                    alert.Set_Code(sql.Get_New_Object_Code(Obnovik_Type.Alert));

                    if (alert.Alert_Type != null)
                    {
                        // Example: type description "Import error" and message "Bad row" give
                        // "Import error: Bad row".
                        alert.Set_Description(alert.Alert_Type.Description + ": " + alert.Description);
                    }



                    sql.Save(alert);
                }


            }
            catch (Exception exc) {
                Obnovik_Log.WriteLine("Saving Alert Exception", exc);
            }
            finally
            {
                if (helper != null)
                {
                    helper.Dispose();
                }
            }
        }


        /// <summary>
        /// Pairs with a null path are dropped. Keys and paths are trimmed; two keys alike after
        /// trimming make Add throw, which ends OnStart with that exception.
        /// </summary>
        private static void filterImportDictionary()
        {
            foreach (KeyValuePair<string, string> pair in importDictionary)
            {
                string key = pair.Key.Trim();
                string value;


                if (pair.Value != null)
                {
                    value = pair.Value.Trim();
                    if (TryProcessFolders(value))
                    {
                        filteredDictionary.Add(key, value);
                    }
                }
            }
        }

        /// <summary>
        /// The lock keeps timer ticks, the Quartz job and OnStart's own call from running imports
        /// at the same time.
        /// </summary>
        public static void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            Lock.Wait();
            Obnovik_Log.WriteLine("Starting import run.");

            try
            {
                if (importDictionary != null)
                {
                    foreach (var item in filteredDictionary)
                    {
                        try
                        {
                            string folder = item.Key.Trim();

                            string[] files;

                            ImportFiles paths;

                            if (item.Value == null)
                            {
                                continue;
                            }

                            string sourceFolder = item.Value.Trim();
                            // The folder key names the import frame; without one, every file of
                            // the folder goes to Error.
                            Obnovik_Import_Frame_BO bo = (Obnovik_Import_Frame_BO)Obnovik_Object_List_BO.Get_Object(Obnovik_Type.Import_Frame, folder);
                            // Only files directly in the folder are read, so files already moved
                            // into Archive, Done or Error are not picked up again. A source folder
                            // that does not exist throws here; the catch below logs it and skips
                            // only this folder.
                            files = Directory.GetFiles(sourceFolder);

                            foreach (var file in files)
                            {
                                Obnovik_Log.WriteLine("Processing " + file);

                                paths = BuildFilePathWithSubdirectory(file);
                                try
                                {
                                    // The upload reads the file from Archive, after it has left
                                    // the source folder.
                                    SafeMove(file, paths.processingFileName);

                                    if (bo != null)
                                    {
                                        bo.Upload(paths.processingFileName);

                                        // A non-empty import log marks the file as failed.
                                        if (!string.IsNullOrEmpty(bo.Import_Log_String))
                                        {
                                            Obnovik_Log.WriteLine("Error Processing " + paths.processingFileName + ": " + bo.Import_Log_String);
                                            SafeMove(paths.processingFileName, paths.errorFileName);
                                            BuildAlert(bo.Import_Log_String, paths.errorFileName);
                                        }
                                        else {
                                            Obnovik_Log.WriteLine("Imported " + paths.processingFileName + " successfully.");
                                            SafeMove(paths.processingFileName, paths.doneFileName);
                                        }

                                        Obnovik_Log.WriteLine("Done processing " + bo.New_Object_Count + " new record(s)");
                                        Obnovik_Log.WriteLine("Done processing " + bo.Updated_Object_Count + " updated record(s)");
                                        Obnovik_Log.WriteLine("Done processing " + bo.Error_Object_Count + " error record(s)");
                                    }
                                    else
                                    {
                                        SafeMove(paths.processingFileName, paths.errorFileName);

                                        Obnovik_Log.WriteLine("Unallowed attempt to read " + folder + ", no import frame found.");
                                    }
                                }
                                catch (Exception exc) {
                                    // A failure leaves the file where it last arrived, and the
                                    // loop goes on with the next file.
                                    Obnovik_Log.WriteLine("Error in file", exc);
                                }
                            }
                        } catch (Exception exc) {
                            Obnovik_Log.WriteLine("Inner OnTimedEvent for loop exception: ", exc);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Obnovik_Log.WriteLine("Outer OnTimedEvent Exception: " + exc.Message);
            }
            finally  {
                Obnovik_Log.WriteLine("Finished.");
                Lock.Release();
            }
        }





        /// <summary>
        /// An existing target is renamed with an 18-digit timestamp suffix (yyyyMMddHHmmssffff) so
        /// nothing is overwritten. A second clash within the same ten-thousandth of a second makes
        /// File.Move throw.
        /// </summary>
        protected static void SafeMove(string source, string target)
        {
            if (File.Exists(target))
            {
                File.Move(target, target + "_" + DateTime.Now.ToString("yyyyMMddHHmmssffff"));
            }

            File.Move(source, target);
        }

         


        /// <summary>
        /// Example: "C:\in\a.csv" gives "C:\in\Archive\a.csv", "C:\in\Error\a.csv" and
        /// "C:\in\Done\a.csv".
        /// </summary>
        protected static ImportFiles BuildFilePathWithSubdirectory(string FileName) {
            string directory = null;
            string fileName = null;

            ImportFiles names;

            fileName = Path.GetFileName(FileName);
            directory = Path.GetDirectoryName(FileName);
            names = new ImportFiles();


            names.processingFileName = directory + Path.DirectorySeparatorChar + archiveFilePath + Path.DirectorySeparatorChar + fileName;


            names.errorFileName = directory + Path.DirectorySeparatorChar + errorFilePath + Path.DirectorySeparatorChar + fileName;
            names.doneFileName  = directory + Path.DirectorySeparatorChar + doneFilePath + Path.DirectorySeparatorChar + fileName;

            return names;
        }




        /// <summary>
        /// An existing directory is used as is. Any other path stands for a file, so the subfolders
        /// go into its parent.
        /// </summary>
        protected static List<string> BuildSubFolderPathWithSubdirectory(string FileName )
        {
            string directory = null;

            if (!Directory.Exists(FileName))
            {
                directory = Path.GetDirectoryName(FileName);
            }else{
                directory = FileName;
            }


            List<string> folders = new List<string>();

            folders.Add( directory + Path.DirectorySeparatorChar + archiveFilePath );
            folders.Add( directory + Path.DirectorySeparatorChar + doneFilePath );
            folders.Add( directory + Path.DirectorySeparatorChar + errorFilePath );

            return folders;
        }


        /// <summary>
        /// True only if no subfolder threw. A failure is logged and leaves the folder out of
        /// filteredDictionary.
        /// </summary>
        private static bool TryProcessFolders(string folder)
        {
            List<string> folders = BuildSubFolderPathWithSubdirectory(folder);
            bool result = true;

            foreach (string subFolder in folders)
            {
                try
                {
                    if (!Directory.Exists(subFolder))
                    {
                        Directory.CreateDirectory(subFolder);

                        if (Directory.Exists(subFolder))
                        {
                            Obnovik_Log.WriteLine("Done processing " + subFolder + " created.");
                        }
                        else
                        {
                            Obnovik_Log.WriteLine("Inner OnTimedEvent for loop exception: " + subFolder + " could not be created.");
                        }
                    }
                    else
                    {
                        Obnovik_Log.WriteLine("Done processing " + subFolder + " already exists.");
                    }
                }
                catch (Exception exc)
                {
                    Obnovik_Log.WriteLine("Inner OnTimedEvent for loop exception: " + subFolder + " failed.", exc);
                    result = false;
                }
            }

            return result;
        }




        protected override void OnStop()
        {
            try
            {
                if (sched != null)
                {
                    sched.Shutdown();
                }else{
                    if (aTimer != null)
                    {
                        aTimer.Stop();
                    }
                    Obnovik_Log.WriteLine("WELRATIX Import Service stopped.");
                }
            }
            catch (Exception e)
            {
                Obnovik_Log.WriteLine("OnStop Error", e);
            }


        }


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }



        #region Service Stuff

        /// <summary>
        /// Example: name "ABC" gives "WELRATIX_Import_Service_ABC".
        /// </summary>
        private void InitializeComponent(string name)
        {
            this.components = new System.ComponentModel.Container();

            if (!string.IsNullOrEmpty(name))
            {
                ServiceName = "WELRATIX_Import_Service_" + name;
            }else{
                ServiceName = "WELRATIX_Import_Service";
            }
        }

        
        #endregion


    }
}
