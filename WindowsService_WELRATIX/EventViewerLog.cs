/*
 * Writes messages to the Windows event log under a named source, creating that source on first
 * use. The EventLog handle is static, so constructing another instance re-points every instance to
 * the newest source. Failures in both the constructor and WriteLog are sent to the Obnovik_Log
 * file log rather than thrown.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.ServiceProcess;

using ObnovikWeb;

namespace WindowsService_WELRATIX
{
    public class EventViewerLog
    {
        public static System.Diagnostics.EventLog appLog;
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public EventViewerLog(string sourceName)
        {
            try
            {
                appLog = new System.Diagnostics.EventLog();

                // Creating an event source requires administrative rights; with the log name equal
                // to the source name, entries go to a custom log of that name.
                if (!EventLog.SourceExists(sourceName))
                    EventLog.CreateEventSource(sourceName, sourceName);

                appLog.Source = sourceName;
            }
            catch (Exception e)
            {
                Obnovik_Log.WriteLine("Erro Cria Eventlog", e);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WriteLog(string logValue, Exception exception = null)
        {
            try
            {
                // Only the top exception's message and stack trace are written, each on its own
                // line; inner exceptions are left out.
                if (exception != null)
                    appLog.WriteEntry(logValue + "\r\n" + exception.Message + "\r\n" + exception.StackTrace);
                else
                    appLog.WriteEntry(logValue);
            }
            catch (Exception e)
            {
                // If the constructor could not set up the source, WriteEntry fails here and the
                // message is lost except for this file-log entry.
                Obnovik_Log.WriteLine("Erro Write Eventlog" + e.GetBaseException().ToString());
            }
        }
    }
}
