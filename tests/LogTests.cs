using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using obnovik.util;
using Xunit;

namespace Enterprise.Tests
{
    // Log is all static state: its tests run alone, after the others
    [CollectionDefinition("Log", DisableParallelization = true)]
    public class LogCollection { }

    [Collection("Log")]
    public class LogTests : IDisposable
    {
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "logt" + Guid.NewGuid().ToString("N"))).FullName;

        public LogTests() { Shut(); }

        public void Dispose()
        {
            Shut();
            Directory.Delete(dir, true);
        }

        // closes the log and leaves no window and no closed writers behind
        static void Shut()
        {
            if (Log.isOpen()) Log.Close();
            Log.errorFile = Log.traceFile = Log.warningFile = Log.fatalFile = null;
            Log.logBox = null;
            Log.winMode = false;
        }

        string LogFile(string kind) => File.ReadAllText(Path.Combine(dir, Process.GetCurrentProcess().ProcessName + "." + kind + ".log"));

        [Fact]
        public void EachLevelGoesToItsFileOrToTheConsoleWhenItsVariableSaysSo()
        {
            Log.Open(dir, null, 1);
            Log.Open(Path.Combine(dir, "none"), null, 0); // already open: kept as it is
            Log.Trace("s1", "t-msg");
            Log.Warning("s1", "w-msg");
            Log.Error(null, "e-msg");
            Log.SetTraceLevel(0);
            Log.Trace("s1", "hidden");
            Assert.Throws<abcException>(() => Log.Fatal("s1", null, "f-msg"));
            Log.Close();
            Assert.Contains(" | s1 | t-msg", LogFile("trace"));
            Assert.DoesNotContain("hidden", LogFile("trace"));
            Assert.Contains(" | s1 | w-msg", LogFile("warning"));
            Assert.Contains(" | n/a | e-msg", LogFile("error"));
            Assert.Contains(" | s1 | f-msg", LogFile("fatal"));

            string[] vars = { "ABC_TRACE", "ABC_ERROR", "ABC_WARNING", "ABC_FATAL" };
            TextWriter console = Console.Out;
            StringWriter seen = new StringWriter();
            foreach (string v in vars) Environment.SetEnvironmentVariable(v, "console");
            try
            {
                Console.SetOut(seen);
                Shut();
                Log.Open(dir, null, 1);
                Log.Trace("s1", "ct");
                Log.Warning("s1", "cw");
                Log.Error("s1", "ce");
                Assert.Throws<abcException>(() => Log.Fatal("s1", null, "cf"));
            }
            finally
            {
                Console.SetOut(console);
                foreach (string v in vars) Environment.SetEnvironmentVariable(v, null);
            }
            Log.Close();
            foreach (string m in new[] { "ct", "cw", "ce", "cf" }) Assert.Contains(" | " + m, seen.ToString());
            foreach (string k in new[] { "trace", "warning", "error", "fatal" }) Assert.Equal("", LogFile(k));
        }

        [Fact]
        public void LoggingAfterCloseWritesNothingAndThrowsNothing()
        {
            Log.Open(dir, null, 1);
            Log.Close();
            Log.Error("s1", "late");
            Log.Warning("s1", "late");
            Log.Trace("s1", "late");
            Assert.Throws<abcException>(() => Log.Fatal("s1", null, "late"));
            Log.Close();
            Assert.Equal("", LogFile("error") + LogFile("warning") + LogFile("trace") + LogFile("fatal"));
        }

        [Fact]
        public void AFailedOpenLeavesNoLogFileOpen()
        {
            string name = Path.Combine(dir, Process.GetCurrentProcess().ProcessName);
            Directory.CreateDirectory(name + ".trace.log"); // the trace log can't be opened; the error log can
            Log.Open(dir, null, 1);
            new FileStream(name + ".error.log", FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
        }

        [Fact]
        public void ServiceModeKeepsMessagesPerSessionAndFatalThrows()
        {
            Log.Open(dir, null, 1);
            Log.TextBox("s2", "info");
            Log.TextBox("s2", Log.W, "warn");
            Log.TextBox("s2", Log.E, "err");
            Log.TextBox("other", Log.E, "elsewhere");
            abcException ex = Assert.Throws<abcException>(() => Log.Fatal("s2", null, "fatal"));
            Assert.Equal("fatal", ex.message);
            Assert.Equal("fatal", ex.Message);

            Assert.Equal(new object[] { " I - info", " W - warn", " E - err", "FATAL: fatal" }, ((Queue)Log.getMessages()["s2"]).ToArray());
            var kept = Log.getPersistentMessages("s2"); // warnings, errors and fatals only
            Assert.Equal(3, kept.Count);
            Assert.EndsWith(" |  W - warn", kept[0]);
            Assert.EndsWith(" |  E - err", kept[1]);
            Assert.EndsWith(" | fatal", kept[2]);
            Assert.Single(Log.getPersistentMessages("other"));

            Log.resetSessionPersistentLogs("s2");
            Assert.Empty(Log.getPersistentMessages("s2"));
            Assert.True(Log.getMessages().ContainsKey("s2"));
            Log.removeSessionLogs("s2");
            Assert.False(Log.getMessages().ContainsKey("s2"));
            Assert.Single(Log.getPersistentMessages("other"));
        }

        [Fact]
        public void TwoThreadsLoggingForTheSameNewSessionsKeepEveryMessage()
        {
            Log.Open(dir, null, 1);
            Exception failed = null;
            ThreadStart logAll = () => { try { for (int i = 0; i < 20000; i++) Log.TextBox("k" + i, Log.W, "m"); } catch (Exception e) { failed = e; } };
            Thread one = new Thread(logAll), two = new Thread(logAll);
            one.Start(); two.Start(); one.Join(); two.Join();
            Assert.Null(failed);
            for (int i = 0; i < 20000; i++)
            {
                Assert.Equal(2, ((Queue)Log.getMessages()["k" + i]).Count);
                Assert.Equal(2, Log.getPersistentMessages("k" + i).Count);
            }
        }

        [Fact]
        public void WindowModeShowsQueuedMessagesInTheTextBox()
        {
            using (Form form = new Form())
            {
                CustomRichTextBox box = new CustomRichTextBox { Dock = DockStyle.Fill, Text = "before" };
                form.Controls.Add(box);
                form.Show();
                Application.DoEvents();

                Log.Open(dir, box, 1);
                Assert.Equal("", box.Text);
                Log.TextBox("s3", "hello");
                Log.TextBox("s3", Log.W, "careful");
                Assert.Equal("", box.Text); // shown only when the window displays the queue
                Log.DisplayLogMessages();
                Assert.Throws<abcException>(() => Log.Fatal("s3", null, "boom"));
                Log.TextBox("s3", Log.E, "bad");
                Log.DisplayLogMessages();
                Application.DoEvents();

                string[] lines = box.Text.Replace("\r", "").Split('\n');
                Assert.Equal(5, lines.Length);
                Assert.Matches(@"^\d\d:\d\d:\d\d I hello$", lines[0]);
                Assert.EndsWith(" W careful", lines[1]);
                Assert.EndsWith(" F boom", lines[2]);
                Assert.EndsWith(" E bad", lines[3]);
                Assert.Empty(Log.getPersistentMessages("s3"));

                Log.TextBoxCls();
                Assert.Equal("", box.Text);
                Log.ClearTextBox(); // no second box (VALogBox) assigned: nothing to clear

                Log.TextBox("s3", "kept");
                Log.DisplayLogMessages();
                string kept = box.Text;
                foreach (int type in new[] { Log.I, Log.W, Log.E, Log.F })
                {
                    Log.TextBox("s3", type, "gone");
                    Log.DisplayLogMessages();
                    Log.TextBoxRemoveLastLine(); // takes back just the last line, whatever its type
                    Assert.Equal(kept, box.Text);
                }
            }
        }

        // a text box that fails at each write, as a disposed control does
        class BrokenBox : CustomRichTextBox
        {
            public override string SelectedText { get { return ""; } set { throw new ObjectDisposedException("box"); } }
        }

        [Fact]
        public void AFailingTextBoxGoesToTheErrorLogAndTheQueueEnds()
        {
            Log.Open(dir, new BrokenBox(), 1);
            Log.TextBox("s4", "lost");
            Thread drain = new Thread(Log.DisplayLogMessages) { IsBackground = true };
            drain.Start();
            bool ended = drain.Join(5000);
            Log.logBox = null; // lets an endless drain end
            drain.Join();
            Assert.True(ended);
            Log.Close();
            Assert.Contains("| s4 | Exception: System.ObjectDisposedException", LogFile("error"));
        }
    }
}
