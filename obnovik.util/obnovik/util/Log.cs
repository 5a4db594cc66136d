/*
 * Routes log messages by severity to four per-process log files, the console, the Windows
 * Application event log, per-session message stores and one or two rich text boxes, all through
 * static state. Open must run first: it opens the files, reads the ABC_* environment switches,
 * picks window mode when a box is given (otherwise creating the session tables and checking the
 * event source) and creates the display queue. Close flushes and releases the files. Error, Trace,
 * Warning, Stat and Fatal write straight to their sinks, and Fatal then throws abcException.
 * Text-box messages take two steps: TextBox queues a LogMsg under a lock and, outside window mode,
 * also files it per session. DisplayLogMessages later drains the queue through TextBoxRaw, which
 * colors and prefixes each line, keeps the view at the bottom unless the user has scrolled up, and
 * records the length that TextBoxRemoveLastLine uses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

namespace obnovik.util
{
    /// <summary>
    /// Abstract and wholly static, so it is never instantiated and all state is process-wide;
    /// between Open calls only what Open and Close assign changes.
    /// </summary>
    public abstract class Log
    {
        /// <summary>
        /// Wrapped by TextWriter.Synchronized in Open so concurrent WriteLine calls don't
        /// interleave; each writer is null before Open, after Close, or when opening failed, and
        /// every use checks for null.
        /// </summary>
        public static TextWriter errorFile;
        public static TextWriter traceFile;
        public static TextWriter warningFile;
        public static TextWriter fatalFile;

        /// <summary>
        /// Copies of ABC_TRACE, ABC_ERROR, ABC_WARNING and ABC_FATAL taken in Open; only the exact,
        /// case-sensitive value "console" sends that severity to standard output.
        /// </summary>
        public static String traceEnv;
        public static String errorEnv;
        public static String warningEnv;
        public static String fatalEnv;

        /// <summary>
        /// Tracing is on only when this is exactly 1; any other value, including 2, makes Trace do
        /// nothing.
        /// </summary>
        public static int traceLevel;
        /// <summary>
        /// Set by Open only when a box is passed, which is also what makes winMode true.
        /// </summary>
        public static CustomRichTextBox logBox;
        /// <summary>
        /// Chooses between the display-box path and the event-log and session-table path in every
        /// method below.
        /// </summary>
        public static bool winMode;

        /// <summary>
        /// Maps sessionId to a Queue of message strings; created only by a non-window Open, and
        /// writers lock on the table itself around lookup and insert.
        /// </summary>
        public static Hashtable messages;
        /// <summary>
        /// Maps sessionId to a List&lt;String&gt; of lines prefixed with date and time, kept until
        /// resetSessionPersistentLogs or removeSessionLogs and read through getPersistentMessages.
        /// </summary>
        public static Hashtable persistentMessages;
        /// <summary>
        /// Both are "Application" after Open; a null source blocks every event log write.
        /// </summary>
        public static String sSource;
        public static String sLog;
        /// <summary>
        /// Makes a second Open return at once until Close clears it.
        /// </summary>
        public static bool isOpenFlag;
        /// <summary>
        /// LogMsg items waiting for DisplayLogMessages; null until Open, so TextBox calls made
        /// earlier are not queued.
        /// </summary>
        public static Queue logMessages;

        public static int lastMessageLength; // length of the last message (to remove it): time and type (11), text and "\r\n", less the last char, kept by TextBoxRemove
        /// <summary>
        /// Set by TextBoxRemoveLastLine so the next TextBoxRaw write skips one ScrollToCaret and
        /// keeps scrollPos.
        /// </summary>
        public static bool lastLineRemoved;

        /// <summary>
        /// Message type codes 0 to 3 (information, warning, error, fatal) fixed by the static
        /// constructor and matched in TextBoxRaw and AddLogMessage.
        /// </summary>
        public static int I;
        public static int W;
        public static int E;
        public static int F;

        // prefixes, extensions and source types of getExternalSourceType (upper case, as compared there)
        public const String HTTP = "HTTP://";
        public const String HTTPS = "HTTPS://";
        public const String CSV_EXTENTION = ".CSV";
        public const String TXT_EXTENTION = ".TXT";
        public const String TSV_EXTENTION = ".TSV";
        public const String DAT_EXTENTION = ".DAT";
        public const String JSON_EXTENTION = ".JSON";
        public const String JS_EXTENTION = ".JS";
        public const String EXTERNAL_SP_SOURCE_XML = "EXTERNAL_SP_SOURCE";
        public const String HTTP_DIR_SHAREPOINT = "HTTP_DIR_SHAREPOINT";
        public const String CSV_DIR = "CSV_DIR";
        public const String JSON_DIR = "JSON_DIR";
        public const String GLOBAL_SET_TYPE = "GLOBAL_SET_TYPE";
        public const String XML_DIR = "XML_DIR";
        public const String HTTP_DIR = "HTTP_DIR";
        public const String GLOBAL_ENTITY_TYPE = "GLOBAL_ENTITY_TYPE";

        /// <summary>
        /// Second box that TextBoxRaw appends to in every mode when it is set, with the same time,
        /// type letter and color; only ClearTextBox clears it.
        /// </summary>
        public static System.Windows.Forms.RichTextBox VALogBox;

        /// <summary>
        /// VerticalPosition recorded at the last automatic scroll; a lower current position means
        /// the user scrolled up and autoscroll pauses, and returning to the top resets it to 0.
        /// </summary>
        public static int scrollPos;

        static Log()
        {
            logBox = null;
            sSource = null;
            isOpenFlag = false;
            logMessages = null;
            // -1 means no line is recorded, so TextBoxRemoveLastLine does nothing until TextBoxRaw
            // writes one.
            lastMessageLength = -1;
            lastLineRemoved = false;
            I = 0;
            W = 1;
            E = 2;
            F = 3;
            scrollPos = 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static String version()
        {
            return "$Id$";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Open(String path, CustomRichTextBox box, int level)
        {
            // An already open log is left as it is, including the box's text, the mode and the
            // trace level.
            if (isOpenFlag)
            {
                return;
            }

            if (box != null)
            {
                // The box is cleared before the files are tried, so a failure notice below becomes
                // its first line.
                box.Text = "";
            }

            try
            {
                // Each file is named process.severity.log inside path, e.g. path logs and process
                // app give logs/app.error.log; a StreamWriter given a path overwrites an existing
                // file, so each Open starts the four files empty, and a failure on any one jumps
                // to the catch.
                errorFile =
                    TextWriter.Synchronized(
                        new StreamWriter(path + "/" + Process.GetCurrentProcess().ProcessName + ".error.log"));
                traceFile =
                    TextWriter.Synchronized(
                        new StreamWriter(path + "/" + Process.GetCurrentProcess().ProcessName + ".trace.log"));
                warningFile =
                    TextWriter.Synchronized(
                        new StreamWriter(path + "/" + Process.GetCurrentProcess().ProcessName + ".warning.log"));
                fatalFile =
                    TextWriter.Synchronized(
                        new StreamWriter(path + "/" + Process.GetCurrentProcess().ProcessName + ".fatal.log"));
            }
            catch (Exception)
            {
                if (box != null)
                {
                    box.SelectionColor = Color.Red;
                    // TimeOfDay prints as hh:mm:ss followed by fractions, so the first eight
                    // characters keep hours, minutes and seconds; this notice has no type letter.
                    box.SelectedText = box.SelectedText + (DateTime.Now.TimeOfDay).ToString().Substring(0, 8) +
                                       "LOGFILE NOT OPENED!!!!!!!!!";
                    box.SelectedText = box.SelectedText + "\r\n";
                    box.SelectionStart = box.Text.Length;
                    box.SelectionLength = 0;
                    box.ScrollToCaret();
                }
                Close(); // the files opened before the one that failed
                // Close has already nulled the writers and cleared isOpenFlag; Open goes on below,
                // so the log still ends up open, with no files and each file write skipped.
                errorFile = null;
                traceFile = null;
                warningFile = null;
                fatalFile = null;
            }

            // Read on every Open, even when the files failed; later changes to the variables are
            // not seen until the next Open.
            traceEnv = Environment.GetEnvironmentVariable("ABC_TRACE");
            errorEnv = Environment.GetEnvironmentVariable("ABC_ERROR");
            warningEnv = Environment.GetEnvironmentVariable("ABC_WARNING");
            fatalEnv = Environment.GetEnvironmentVariable("ABC_FATAL");

            traceLevel = level;

            if (box != null)
            {
                // A box chooses window mode; without one the session tables are created anew,
                // dropping anything stored before.
                logBox = box;
                winMode = true;
            }
            else
            {
                winMode = false;
                messages = new Hashtable();
                persistentMessages = new Hashtable();
            }

            sSource = "Application";
            sLog = "Application";

            if (!winMode)
            {
                // Only outside window mode is the source checked and, when absent, registered
                // under the Application log.
                if (!EventLog.SourceExists(sSource))
                {
                    EventLog.CreateEventSource(sSource, sLog);
                }
            }
            // The queue is created last, so AddLogMessage queues nothing until Open has reached
            // this point.
            logMessages = new Queue();
            isOpenFlag = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Close()
        {
            if (errorFile != null) errorFile.Flush();
            if (errorFile != null) errorFile.Close();
            if (traceFile != null) traceFile.Flush();
            if (traceFile != null) traceFile.Close();
            if (warningFile != null) warningFile.Flush();
            if (warningFile != null) warningFile.Close();
            if (fatalFile != null) fatalFile.Flush();
            if (fatalFile != null) fatalFile.Close();
            errorFile = null;
            traceFile = null;
            warningFile = null;
            fatalFile = null;
            isOpenFlag = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Flush()
        {
            if (errorFile != null) errorFile.Flush();
            if (traceFile != null) traceFile.Flush();
            if (warningFile != null) warningFile.Flush();
            if (fatalFile != null) fatalFile.Flush();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(String sessionId, String msg)
        {
            bool toConsole;
            if (errorEnv != null)
            {
                toConsole = errorEnv.Equals("console");
            }
            else
            {
                toConsole = false;
            }
            if (toConsole)
            {
                Console.WriteLine(DateTime.Now.ToString() + " | " + msg);
                return;
            }

            if (!winMode)
            {
                if (sSource != null && messages != null)
                {
                    EventLog.WriteEntry(sSource, msg, EventLogEntryType.Error);
                }
            }

            if (errorFile != null)
            {
                errorFile.WriteLine(DateTime.Now.ToString() + " | " + (sessionId != null ? sessionId : "n/a") + " | " +
                                    msg);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(String msg)
        {
            Error(null, msg);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Trace(String sessionId, String msg)
        {
            bool tracing = traceLevel == 1;
            if (tracing)
            {
                bool toConsole;
                if (traceEnv != null)
                {
                    toConsole = traceEnv.Equals("console");
                }
                else
                {
                    toConsole = false;
                }
                if (toConsole)
                {
                    Console.WriteLine(DateTime.Now.ToString() + " | " + msg);
                }
                else
                {
                    if (traceFile != null)
                    {
                        traceFile.WriteLine(DateTime.Now.ToString() + " | " +
                                            (sessionId != null ? sessionId : "n/a") + " | " + msg);
                    }
                }

                if (!winMode)
                {
                    if (sSource != null)
                    {
                        EventLog.WriteEntry(sSource, msg);
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Warning(String sessionId, String msg)
        {
            bool toConsole;
            if (warningEnv != null)
            {
                toConsole = warningEnv.Equals("console");
            }
            else
            {
                toConsole = false;
            }
            if (toConsole)
            {
                Console.WriteLine(DateTime.Now.ToString() + " | " + msg);
            }
            else
            {
                if (warningFile != null)
                {
                    warningFile.WriteLine(DateTime.Now.ToString() + " | " + (sessionId != null ? sessionId : "n/a") +
                                          " | " + msg);
                }
                if (!winMode)
                {
                    if (sSource != null && messages != null)
                    {
                        EventLog.WriteEntry(sSource, msg, EventLogEntryType.Warning);
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Stat(String sessionId, String msg)
        {
            if (!winMode)
            {
                if (sSource != null && messages != null)
                {
                    EventLog.WriteEntry(sSource, msg, EventLogEntryType.Information);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Fatal(String sessionId, Microsoft.Office.Interop.Excel.Application xlApp, String msg)
        {
            bool toConsole;
            if (fatalEnv != null)
            {
                toConsole = fatalEnv.Equals("console");
            }
            else
            {
                toConsole = false;
            }
            if (toConsole)
            {
                Console.WriteLine(DateTime.Now.ToString() + " | " + msg + "\n");
            }
            else
            {
                if (fatalFile != null)
                {
                    fatalFile.WriteLine(DateTime.Now.ToString() + " | " + (sessionId != null ? sessionId : "n/a") + " | " +
                                        msg);
                }
                Console.WriteLine(DateTime.Now.ToString() + " | " + msg + "\n");

                if (!winMode && sSource != null && messages != null && persistentMessages != null)
                {
                    EventLog.WriteEntry(sSource, msg, EventLogEntryType.Error);

                    if (sessionId != null)
                    {
                        Queue sessionMessages;
                        // The table itself is the lock, held around lookup, insert and enqueue so
                        // two threads cannot create two queues for one session.
                        lock (messages)
                        {
                            if (!messages.ContainsKey(sessionId))
                            {
                                sessionMessages = new System.Collections.Queue();
                                messages.Add(sessionId, sessionMessages);
                            }
                            else
                            {
                                sessionMessages = (System.Collections.Queue) messages[sessionId];
                            }
                            sessionMessages.Enqueue("FATAL: " + msg);
                        }

                        lock (persistentMessages)
                        {
                            if (!persistentMessages.ContainsKey(sessionId))
                            {
                                List<String> sessionPersistentMessages = new List<String>();
                                sessionPersistentMessages.Add(DateTime.Now.ToString() + " | " + msg);
                                persistentMessages.Add(sessionId, sessionPersistentMessages);
                            }
                            else
                            {
                                List<string> sessionPersistentMessages = (List<string>) persistentMessages[sessionId];
                                sessionPersistentMessages.Add(DateTime.Now.ToString() + " | " + msg);
                            }
                        }
                    }
                }
            }

            if (winMode)
            {
                TextBox(sessionId, Log.F, msg);
            }

            // Exception thrown in ALL modes
            throw new abcException(msg);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TextBox(String sessionId, int msgType, String msg)
        {
            AddLogMessage(new LogMsg(sessionId, msgType, msg));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TextBoxRaw(String sessionId, int msgType, String msg, bool pref, bool cr)
        {
            try
            {
                // Without window mode or without logBox the message goes to the session stores
                // instead of the box.
                if (winMode && logBox != null)
                {
                    if (msgType == Log.I)
                    {
                        if (!msg.Equals(""))
                        {
                            // Setting SelectionColor before assigning SelectedText colors the
                            // inserted text; each assignment inserts at the current selection.
                            logBox.SelectionColor = Color.Black;
                            if (pref)
                            {
                                logBox.SelectedText = (DateTime.Now.TimeOfDay).ToString().Substring(0, 8) + " I ";
                            }
                            logBox.SelectedText = msg;
                            // E.g. msg "done" gives 16, and TextBoxRemoveLastLine then removes 17
                            // characters.
                            lastMessageLength = (12 + msg.Length);
                        }
                        else
                        {
                            logBox.SelectedText = "";
                        }
                        if (cr)
                        {
                            logBox.SelectedText = "\r\n";
                        }
                    }
                    else if (msgType == Log.W)
                    {
                        if (!msg.Equals(""))
                        {
                            logBox.SelectionColor = Color.Orange;
                            if (pref)
                            {
                                logBox.SelectedText = (DateTime.Now.TimeOfDay).ToString().Substring(0, 8) + " W ";
                            }
                            logBox.SelectedText = msg;
                            lastMessageLength = (12 + msg.Length);
                        }
                        else
                        {
                            logBox.SelectedText = "";
                        }
                        if (cr)
                        {
                            logBox.SelectedText = "\r\n";
                        }
                    }
                    else if (msgType == Log.E)
                    {
                        if (!msg.Equals(""))
                        {
                            logBox.SelectionColor = Color.Red;
                            if (pref)
                            {
                                logBox.SelectedText = (DateTime.Now.TimeOfDay).ToString().Substring(0, 8) + " E ";
                            }
                            logBox.SelectedText = msg;
                            lastMessageLength = (12 + msg.Length);
                        }
                        else
                        {
                            logBox.SelectedText = "";
                        }
                        if (cr)
                        {
                            logBox.SelectedText = "\r\n";
                        }
                    }
                    else if (msgType == Log.F)
                    {
                        if (!msg.Equals(""))
                        {
                            logBox.SelectionColor = Color.Violet;
                            if (pref)
                            {
                                logBox.SelectedText = (DateTime.Now.TimeOfDay).ToString().Substring(0, 8) + " F ";
                            }
                            logBox.SelectedText = msg;
                            lastMessageLength = (12 + msg.Length);
                        }
                        else
                        {
                            logBox.SelectedText = "";
                        }
                        if (cr)
                        {
                            logBox.SelectedText = "\r\n";
                        }
                    }

                    // Back at the top, the stored position resets so autoscroll resumes.
                    if (logBox.VerticalPosition == 0)
                    {
                        scrollPos = 0;
                    }

                    // scroll to the bottom
                    if (logBox.VerticalPosition >= scrollPos)
                    {
                        // Reached only when the view is at or below the last auto-scrolled
                        // position, e.g. recorded 300 and now 280 means the user scrolled up, so
                        // the caret is left alone; right after a removal, one write skips
                        // scrolling and keeps the old position.
                        logBox.SelectionStart = logBox.Text.Length + 1;
                        logBox.SelectionLength = 0;
                        if (!lastLineRemoved)
                        {
                            scrollPos = logBox.VerticalPosition;
                            logBox.ScrollToCaret();
                        }
                        else
                        {
                            lastLineRemoved = false;
                        }
                    }
                }
                else
                {
                    // The session queue keeps the raw text without time or type; the persistent
                    // list takes every type, each line prefixed with the full date and time.
                    if (messages != null)
                    {
                        if (sessionId != null)
                        {
                            Queue sessionMessages;
                            lock (messages)
                            {
                                if (!messages.ContainsKey(sessionId))
                                {
                                    sessionMessages = new System.Collections.Queue();
                                    messages.Add(sessionId, sessionMessages);
                                }
                                else
                                {
                                    sessionMessages = (System.Collections.Queue) messages[sessionId];
                                }
                                sessionMessages.Enqueue(msg);
                            }
                        }
                    }

                    if (persistentMessages != null)
                    {
                        if (sessionId != null)
                        {
                            lock (persistentMessages)
                            {
                                if (!persistentMessages.ContainsKey(sessionId))
                                {
                                    List<String> sessionPersistentMessages = new List<String>();
                                    sessionPersistentMessages.Add(DateTime.Now.ToString() + " | " + msg);
                                    persistentMessages.Add(sessionId, sessionPersistentMessages);
                                }
                                else
                                {
                                    List<String> sessionPersistentMessages = (List<String>) persistentMessages[sessionId];
                                    sessionPersistentMessages.Add(DateTime.Now.ToString() + " | " + msg);
                                }
                            }
                        }
                    }
                }

                string pre = "";
                Color color = Color.Black;
                // VALogBox gets every message in every mode; unknown types get no letter and black
                // text, and AppendText always adds at the end.
                if (VALogBox != null)
                {
                    if (msgType == Log.I)
                    {
                        color = Color.Black;
                        pre = " I ";
                    }
                    if (msgType == Log.W)
                    {
                        pre = " W ";
                        color = Color.Orange;
                    }
                    if (msgType == Log.E)
                    {
                        pre = " E ";
                        color = Color.Red;
                    }
                    if (msgType == Log.F)
                    {
                        pre = " F ";
                        color = Color.Violet;
                    }
                    VALogBox.SelectionColor = color;
                    VALogBox.AppendText((DateTime.Now.TimeOfDay).ToString().Substring(0, 8) + pre + msg + "\r\n");
                }
            }
            catch (Exception ex)
            {
                // to the error log, not the text box queue: DisplayLogMessages would show it here and fail again
                Log.Error(sessionId, "Exception: " + ex.ToString());
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TextBox(String sessionId, String msg)
        {
            TextBox(sessionId, Log.I, msg);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TextBox(int msgType, String msg)
        {
            TextBox(null, msgType, msg);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DisplayLogMessages()
        {
            if (logMessages != null)
            {
                bool lockTaken = false;
                try
                {
                    // lockTaken becomes true only once the lock is held, so finally releases only
                    // a lock actually taken.
                    Monitor.Enter(logMessages, ref lockTaken);
                    while (logMessages.Count > 0)
                    {
                        LogMsg lm = (LogMsg) logMessages.Dequeue();
                        Log.TextBoxRaw(lm.getSessionId(), lm.getType(), lm.getMsg(), true, true);
                    }
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(logMessages);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddLogMessage(LogMsg lm)
        {
            if (logMessages != null)
            {
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(logMessages, ref lockTaken);
                    logMessages.Enqueue(lm);
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(logMessages);
                }
            }
            if (!winMode)
            {
                if (messages != null && persistentMessages != null && lm.getSessionId() != null)
                {
                    String msg_prfx = "";
                    if (lm.getType() == Log.I)
                    {
                        msg_prfx = " I - ";
                    }
                    else
                    {
                        if (lm.getType() == Log.E)
                        {
                            msg_prfx = " E - ";
                        }
                        else
                        {
                            if (lm.getType() == Log.W)
                            {
                                msg_prfx = " W - ";
                            }
                        }
                    }

                    Queue sessionMessages;
                    lock (messages)
                    {
                        if (!messages.ContainsKey(lm.getSessionId()))
                        {
                            sessionMessages = new System.Collections.Queue();
                            messages.Add(lm.getSessionId(), sessionMessages);
                        }
                        else
                        {
                            sessionMessages = (System.Collections.Queue) messages[lm.getSessionId()];
                        }
                        sessionMessages.Enqueue(msg_prfx + lm.getMsg());
                    }

                    // Information lines are not kept in the persistent list; errors and warnings
                    // are, with date and time.
                    if (lm.getType() == Log.E || lm.getType() == Log.W)
                    {
                        lock (persistentMessages)
                        {
                            if (!persistentMessages.ContainsKey(lm.getSessionId()))
                            {
                                List<String> sessionPersistentMessages = new List<String>();
                                sessionPersistentMessages.Add(DateTime.Now.ToString() + " | " + msg_prfx + lm.getMsg());
                                persistentMessages.Add(lm.getSessionId(), sessionPersistentMessages);
                            }
                            else
                            {
                                List<String> sessionPersistentMessages = (List<String>) persistentMessages[lm.getSessionId()];
                                sessionPersistentMessages.Add(DateTime.Now.ToString() + " | " + msg_prfx + lm.getMsg());
                            }
                        }
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TextBoxRemove(int count)
        {
            if (winMode)
            {
                bool hasLogBox;
                if (logBox != null)
                {
                    hasLogBox = true;
                }
                else
                {
                    hasLogBox = false;
                }
                if (hasLogBox)
                {
                    int length = logBox.Text.Length;
                    // This is error prone because lines that contain Asian multibyte characters are wider than twice the size of the printable chars.
                    if (length > count)
                    {
                        logBox.Text = logBox.Text.Remove(length - count - 1, count);
                    }

                    bool atTop;
                    if (logBox.VerticalPosition == 0)
                    {
                        atTop = true;
                    }
                    else
                    {
                        atTop = false;
                    }
                    if (atTop)
                    {
                        scrollPos = 0;
                    }

                    // scroll to the bottom
                    if (logBox.VerticalPosition >= scrollPos)
                    {
                        // SelectionStart takes the length read before the removal.
                        logBox.SelectionStart = length;
                        logBox.SelectionLength = 0;
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TextBoxRemoveLastLine()
        {
            if (winMode)
            {
                bool hasLogBox;
                if (logBox != null)
                {
                    hasLogBox = true;
                }
                else
                {
                    hasLogBox = false;
                }
                if (hasLogBox)
                {
                    bool hasLastMessage;
                    if (lastMessageLength >= 0)
                    {
                        hasLastMessage = true;
                    }
                    else
                    {
                        hasLastMessage = false;
                    }
                    if (hasLastMessage)
                    {
                        // The +1 adds the last character that the stored length leaves out.
                        TextBoxRemove(lastMessageLength + 1);
                        lastMessageLength = -1;
                        lastLineRemoved = true;
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TextBoxCls()
        {
            if (winMode)
            {
                logBox.Text = "";
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Hashtable getMessages()
        {
            return messages;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<String> getPersistentMessages(String sessionId)
        {
            if (persistentMessages != null)
            {
                if (persistentMessages.ContainsKey(sessionId))
                {
                    return (List<String>) persistentMessages[sessionId];
                }
            }

            return new List<String>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetTraceLevel(int level)
        {
            traceLevel = level;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool isOpen()
        {
            return isOpenFlag;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ClearTextBox()
        {
            if (winMode)
            {
                if (VALogBox != null)
                {
                    VALogBox.Clear();
                    VALogBox.SelectionStart = 0;
                }
                scrollPos = 0;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void removeSessionLogs(String sessionId)
        {
            bool hasSessionMessages;
            if (messages != null)
            {
                hasSessionMessages = messages.ContainsKey(sessionId);
            }
            else
            {
                hasSessionMessages = false;
            }
            if (hasSessionMessages)
            {
                messages.Remove(sessionId);
            }
            bool hasSessionPersistentMessages;
            if (persistentMessages != null)
            {
                hasSessionPersistentMessages = persistentMessages.ContainsKey(sessionId);
            }
            else
            {
                hasSessionPersistentMessages = false;
            }
            if (hasSessionPersistentMessages)
            {
                persistentMessages.Remove(sessionId);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void resetSessionPersistentLogs(String sessionId)
        {
            if (persistentMessages != null)
            {
                if (persistentMessages.ContainsKey(sessionId))
                {
                    persistentMessages[sessionId] = new List<string>();
                }
            }
        }
    }
}
