using System;
using System.Diagnostics;

namespace WindowsService_WELRATIX
{
    public class EventViewerLog
    {
        public static EventLog appLog = new EventLog("Application");

        private static EventViewerLog singletonInstance = null;

        public EventViewerLog(string sourceName)
        {
        }

        public void WriteLog(String logValue, Exception exception = null)
        {
        }
    }
}
