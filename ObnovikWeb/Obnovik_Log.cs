/*
 * A static wrapper around one log4net logger: WriteLine without an exception logs at Info level,
 * and with an exception logs at Error level with the exception attached.
 */
using System;

using log4net;

namespace ObnovikWeb
{
    public class Obnovik_Log
    {
        // The log file in use (set by ChangeLogFile)
        public static string _LogName;

        private static readonly ILog log = LogManager.GetLogger(typeof(Obnovik_Log));

        public static void WriteLine(string text)
        {
            log.Info(text);
        }

        public static void WriteLine(string text, Exception e)
        {
            log.Error(text, e);
        }
    }
}
