/*
 * Runs the shutdown detection program end to end under Mono. Each test gets a temporary folder, a
 * local web service that writes each report it receives as one line of a file, and a copy of the
 * program started against a fake System event log. The test then checks the reports, the files
 * written, the windows seen through xwininfo and whether the process ends. Two tests instead build
 * the form in this process, drive its message handling and closing, and answer its message boxes
 * with a timer. Dispose undoes all of this so that each test starts clean.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using WindowsShutdownDetection;
using Xunit;

namespace Tests
{
    public class WindowsShutdownDetectionTests : IDisposable
    {
        const string Title = "RECONSIDER SHUTTING DOWN - Evmeria IM software shutdown detected";
        const string Ini = @"C:\EvmeriaShared\SelvoTo\Evmeria.ini";
        /// <summary>
        /// Each instance, and so each test, gets its own uniquely named folder under the temp path,
        /// and Dispose deletes it with everything in it.
        /// </summary>
        readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wsd-" + Guid.NewGuid())).FullName;
        readonly string pc, record, url, version;
        readonly HttpListener service;
        readonly string cwd = Environment.CurrentDirectory;
        Process app;
        System.Windows.Forms.Timer answering;

        public WindowsShutdownDetectionTests()
        {
            pc = Directory.CreateDirectory(Path.Combine(root, "pc")).FullName;
            // On Unix, Path.Combine does not treat a Windows path as rooted. The whole path,
            // backslashes included, therefore becomes one file name inside pc, and the program,
            // run with pc as its working directory, opens it by the same relative name.
            File.WriteAllText(Path.Combine(pc, Ini), "[Practice]\nPractice Code=A12345\n");
            Directory.CreateDirectory(Path.Combine(pc, @"C:\EvmeriaShared\SelvoTo\999IM1WEB"));
            int port = Loopback.FreePort();
            record = Path.Combine(root, "reports.txt");
            // The local service writes each report it receives to record, one line per report, and
            // Reports reads those lines back.
            service = IMKeyDelivery.Service.Start(port, record);
            url = "http://127.0.0.1:" + port + "/IMKeyDelivery/Service.asmx";
            // The program reports as its installer version its own file version with this suffix
            // appended.
            version = FileVersionInfo.GetVersionInfo(typeof(ShutdownDetected).Assembly.Location).FileVersion + " - WSD";
        }

        public void Dispose()
        {
            // The copied program may still be running if the test failed before it ended.
            if (app != null && !app.HasExited) app.Kill();
            if (answering != null) answering.Dispose();
            Application.DoEvents();   // sends the removal of this process's windows to the X server
            // ClosingReportsAndAsksAndClosesOnlyOnYes changes the working directory, so it is
            // restored for the tests that follow.
            Environment.CurrentDirectory = cwd;
            service.Stop();
            Directory.Delete(root, true);
        }

        // Starts the program as the _StartUp copy (any other copy ends itself at once), in the folder
        // that holds the C:\ files, with a System event log holding a logoff and then a logon.
        void Start(string logoff, string logon)
        {
            // Everything is copied into root, so Start can run only once per test: File.Copy
            // throws when the target file already exists.
            string bin = Path.GetDirectoryName(typeof(ShutdownDetected).Assembly.Location), exe = Path.Combine(root, "t_WindowsShutdownDetection_StartUp.exe");
            foreach (string dll in Directory.GetFiles(bin, "*.dll"))
                File.Copy(dll, Path.Combine(root, Path.GetFileName(dll)));
            File.Copy(Path.Combine(bin, "WindowsShutdownDetection.exe"), exe);
            // The config is copied with the built-in service address replaced, so the program
            // sends its reports to this test's listener.
            File.WriteAllText(exe + ".config", File.ReadAllText(Path.Combine(bin, "WindowsShutdownDetection.exe.config")).Replace("http://127.0.0.1:8731/IMKeyDelivery/Service.asmx", url));
            string log = Directory.CreateDirectory(Path.Combine(root, "eventlog", "System")).FullName;
            Directory.CreateDirectory(Path.Combine(log, "System"));
            Directory.CreateDirectory(Path.Combine(log, "Microsoft-Windows-Winlogon"));
            // n counts only the entries that are given. A null logon leaves just 1.log with
            // InstanceID 7001, while both entries give 1.log and 2.log with 7001 and 7002.
            int n = 0;
            foreach (var entry in new[] { new[] { logoff, "User Logoff Notification for Customer Experience Improvement Program" }, new[] { logon, "User Logon Notification for Customer Experience Improvement Program" } })
                if (entry[0] != null) File.WriteAllText(Path.Combine(log, ++n + ".log"), "InstanceID: 700" + n + "\nEntryType: 4\nSource: Microsoft-Windows-Winlogon\nCategory: 0\nTimeGenerated: " + entry[0] + "\nReplacementStrings: 1\n" + entry[1] + "\0");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\"") { WorkingDirectory = pc, UseShellExecute = false };
            // Points Mono's local event log store at root/eventlog, where the System log has just
            // been filled.
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(root, "eventlog");
            app = Process.Start(start);
        }

        string[] Reports(int count)
        {
            // Waits up to 200 × 100 ms, that is 20 s, for at least count lines, then returns
            // however many there are. If the file never appeared, ReadAllLines throws.
            for (int i = 0; i < 200 && (!File.Exists(record) || File.ReadAllLines(record).Length < count); i++) Thread.Sleep(100);
            return File.ReadAllLines(record);
        }

        static string XWinInfo(string args)
        {
            var xwininfo = Process.Start(new ProcessStartInfo("xwininfo", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Standard output is read to the end before waiting, so a full pipe cannot keep
            // xwininfo from exiting.
            string info = xwininfo.StandardOutput.ReadToEnd();
            xwininfo.WaitForExit();
            return info;
        }

        static string MapState()
        {
            // Null when no window has that title or when its output has no such line, and the
            // caller's Contains then fails.
            return XWinInfo("-name \"" + Title + "\"").Split('\n').FirstOrDefault(l => l.Contains("Map State"));
        }

        // Other top-level windows of the form's X client (same id bits above the client mask) that are on screen.
        static int OtherWindowsShown()
        {
            // For example, form 0x3a00005 and a window 0x3a00012 share the bits above the mask and
            // count if viewable, while 0x3c00001 belongs to another client.
            long form = Convert.ToInt64(Regex.Match(XWinInfo("-name \"" + Title + "\""), "Window id: (0x[0-9a-f]+)").Groups[1].Value, 16);
            return Regex.Matches(XWinInfo("-root -children"), @"^\s+(0x[0-9a-f]+)", RegexOptions.Multiline).Cast<Match>().Select(m => Convert.ToInt64(m.Groups[1].Value, 16))
                .Count(id => id != form && (id & ~0x1FFFFFL) == (form & ~0x1FFFFFL) && XWinInfo("-id " + id).Contains("IsViewable"));
        }

        static string Time(int day, int hour, int minute)
        {
            // Uses the current culture's format, which the expected report lines are compared
            // against.
            return new DateTime(2026, 12, day, hour, minute, 0).ToString();
        }

        [Fact]
        public void StartReportsPracticeSystemVersionAndLastLogOffOnAndWritesSupportShortcut()
        {
            Start("20261214180000000", "20261215080500000");
            // The message carries a literal backslash followed by n between the two times, not a
            // line break.
            Assert.Equal("ReportInstallResult\tA12345\t27\t" + version + "\ttrue\tLastLogOff:" + Time(14, 18, 0) + "\\nLastLogOn:" + Time(15, 8, 5), Reports(1).Single());
            // The shortcut and icon paths are joined to pc in the same way as the ini file.
            Assert.Contains("URL=http://www.vendor.example/remote-support/", File.ReadAllLines(Path.Combine(pc, @"\Evmeria Medical Support.url")));
            Assert.Equal(198, new FileInfo(Path.Combine(pc, @"C:\Program Files\Selvoto\SQLSuite\", "Support.ico")).Length);
        }

        [Theory]
        [InlineData("20261214180000000", "20261215082500000", true)]   // logged off overnight: 14 h 25 min
        [InlineData("20261214235800000", "20261215000300000", false)]  // a 5-minute restart across midnight
        [InlineData("20261215070000000", "20261215070500000", false)]  // both on the same day
        [InlineData("20261214180000000", null, false)]                 // no logon found: no reminder, no error box
        public void ReminderShowsOnlyWhenLoggedOffTenMinutesOrMoreAcrossMidnight(string logoff, string logon, bool shown)
        {
            Start(logoff, logon);
            Reports(1);
            // The first report shows that the program is up, and 1.5 s then gives it time to show
            // its form or leave it hidden.
            Thread.Sleep(1500);
            Assert.Contains(shown ? "IsViewable" : "IsUnMapped", MapState());
            // This also checks that no other window of the program, such as an error box, is on
            // screen.
            Assert.Equal(0, OtherWindowsShown());
        }

        [Fact]
        public void StartUpCopyEndsWhenTheUpdateFlagAppears()
        {
            Start("20261214180000000", "20261215080500000");
            Reports(1);
            // Still running after a second shows that the copy stays up until the flag appears.
            Assert.False(app.WaitForExit(1000));
            File.Create(Path.Combine(pc, @"C:\EvmeriaShared\SelvoTo\InstallScripts\update")).Close();
            Assert.True(app.WaitForExit(3000));
        }

        [Fact]
        public void WithoutIniFilePracticeCodeIsUnknown()
        {
            File.Delete(Path.Combine(pc, Ini));
            Start("20261214180000000", "20261215080500000");
            Assert.StartsWith("ReportInstallResult\tUnknown\t27\t", Reports(1).Single());
        }

        // The form in this process, without Form1_Load: that would end this process, which is not a
        // _StartUp copy, and every other process of the same name.
        class InProcess : ShutdownDetected
        {
            protected override void OnLoad(EventArgs e) { }
            public void Send(int msg)
            {
                // Reading Handle creates the window if it does not yet exist. Calling WndProc
                // directly handles the message at once, without going through the message queue.
                Message m = Message.Create(Handle, msg, IntPtr.Zero, IntPtr.Zero);
                WndProc(ref m);
            }
        }

        // Answers each message box the form opens in turn, and returns caption and text of each (Mono's
        // message box draws its text, kept in msgbox_text).
        List<string> Answer(params DialogResult[] answers)
        {
            var seen = new List<string>();
            // The timer is kept in answering so that Dispose disposes it when a test fails first.
            var timer = answering = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // A Windows Forms timer ticks on the UI thread, even inside a message box's modal
                // loop, so it can find and close the box while the form's call is still waiting.
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                if (box == null) return;
                seen.Add(box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                // Setting DialogResult on a modal form closes it and returns that answer. Answers
                // are used in order, one for each box seen.
                box.DialogResult = answers[seen.Count - 1];
                if (seen.Count == answers.Length) timer.Stop();
            };
            timer.Start();
            // The list is returned empty and fills later as each box is answered.
            return seen;
        }

        [Fact]
        public void ShutdownMessageShowsWarningAndOkHidesTheWindow()
        {
            using (var form = new InProcess())
            {
                var seen = Answer(DialogResult.OK);
                form.Send(0x11);   // WM_QUERYENDSESSION
                Assert.True(form.Visible);
                Assert.Equal("Evmeria Medical Systems IM software shutdown detected: PC Shutdown detected", Assert.Single(seen));
                ((Button)form.Controls.Find("button1", false)[0]).PerformClick();
                Assert.False(form.Visible);
            }
        }

        [Fact]
        public void ClosingReportsAndAsksAndClosesOnlyOnYes()
        {
            var settings = (SettingsBase)typeof(ShutdownDetected).Assembly.GetType("WindowsShutdownDetection.Properties.Settings").GetProperty("Default").GetValue(null);
            // Reports from this process go to the local listener, because the client reads its
            // address from this setting when it is constructed.
            settings["WindowsShutdownDetection_IMKeyDeliveryService_IMKeyDeliveryService"] = url;
            Environment.CurrentDirectory = pc;   // only after the settings are read: the config file is found from it
            using (var form = new InProcess())
            {
                form.Show();
                var seen = Answer(DialogResult.No, DialogResult.Yes);
                // The first close is answered No, so the form stays open. The second is answered
                // Yes, which closes and disposes the form.
                form.Close();
                Assert.True(form.Visible);
                form.Close();
                Assert.True(form.IsDisposed);
                Assert.Equal(2, seen.Count);
                Assert.EndsWith("Do you want to continue closing the application?", seen[1]);
            }
            // Each close attempt sends one report, so two lines are expected even though only the
            // second attempt closed the form.
            Assert.Equal(Enumerable.Repeat("ReportInstallResult\tA12345\t0\t" + version + "\ttrue\tPC SHUT DOWN", 2), Reports(2));
        }
    }
}
