/*
 * A Windows service that runs an alert check on start and on every tick of a timer, whose interval
 * comes from an XML configuration in the working directory. Each check builds an alerts object,
 * updates the alerts, then sends alert emails. The timer's handler, the start routine and RunCycle
 * all share one static single-slot semaphore, so check cycles never overlap. Errors are logged and
 * do not stop the service.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using ObnovikWeb;
using Timer = System.Timers.Timer;

namespace WindowsService_WELRATIX
{
    public class Service_WELRATIX : ServiceBase
    {
        private IContainer components;
        private static System.Timers.Timer timer;
        private static EventViewerLog _logger = new EventViewerLog("Windows Service Check");
        /// <summary>
        /// With one slot, a tick that arrives while a cycle is running blocks until that cycle
        /// releases.
        /// </summary>
        private static SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);

        internal void RunCycle()
        {
            // Runs one check on the calling thread and waits if another cycle holds the semaphore.
            OnElapsed(null, null);
        }

        protected override void OnStart(string[] args)
        {
            Obnovik_Log.WriteLine("Obnovik Starting testings...");
            if (timer != null)
                timer.Start();
            // Checks immediately instead of waiting a full interval for the first tick.
            OnElapsed(null, null);
        }

        private static void OnElapsed(object sender, ElapsedEventArgs e)
        {
            _semaphoreSlim.Wait();
            Obnovik_Log.WriteLine("Checking...");
            try
            {
                ASP_Window_Alerts aspWindowAlerts = new ASP_Window_Alerts("", "", "", null, null);
                aspWindowAlerts.Update_Alerts();
                aspWindowAlerts.Send_Alert_Emails();
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, and the finally block still releases the
                // semaphore for later cycles.
                Obnovik_Log.WriteLine("Checking threw an error... " + ex.Message);
            }
            finally
            {
                Obnovik_Log.WriteLine("Checking finished...");
                _semaphoreSlim.Release();
            }
        }


        protected override void OnStop()
        {
            Obnovik_Log.WriteLine("Obnovik ASP stopping...");
            if (timer != null)
                timer.Stop();
        }

        public Service_WELRATIX(string workingDirectory)
        {
            InitializeComponent("Service_WELRATIX");
            // The configuration collection is indexed by the full path of the server DLL in the
            // same directory.
            Obnovik_Service_Configuration configuration = AbstractProgram.Get_Configuration_List(Path.Combine(workingDirectory, "WELRATIX_Import-Config.xml"))[Path.Combine(workingDirectory, "Obnovik-Server.dll")];
            // The interval is in milliseconds, and the timer only starts in OnStart.
            timer = new Timer(Convert.ToDouble(configuration.alertTimer));
            timer.Elapsed += OnElapsed;
            _logger = new EventViewerLog("Windows Service Check");
            _semaphoreSlim = new SemaphoreSlim(1, 1);
        }

        private void InitializeComponent(string serviceName)
        {
            this.components = new Container();
            if (string.IsNullOrEmpty(serviceName))
                this.ServiceName = "";
            else
                this.ServiceName = serviceName;
        }

        protected override void Dispose(bool disposing)
        {
            // Managed components are disposed only on an explicit Dispose, not during
            // finalization.
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }
    }
}
