/*
 * Runs as a hidden window that watches for Windows asking to end the session. When that happens,
 * it shows a warning, reports the shutdown to a web service and lets the user confirm or cancel
 * closing. On load it also writes a support shortcut to the common desktop and manages two copies
 * of its executable: a plain launcher copy and a _StartUp copy that is started from the common
 * Startup folder and stays running. The launcher signals the running _StartUp copy to exit through
 * an update marker file, replaces the _StartUp executable, starts it through a shortcut and then
 * ends itself. The _StartUp copy compares the last logoff and logon times from the System event
 * log and shows a different message when the PC stayed logged off across midnight.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Threading;
using System.Linq;
using System.Diagnostics.Eventing.Reader;
using IWshRuntimeLibrary;

namespace WindowsShutdownDetection
{
    public partial class ShutdownDetected : Form
    {
        /// <summary>
        /// Text for label1 when warning about a shutdown or logoff; the load path and button1_Click
        /// reset the label to it.
        /// </summary>
        string shutdownmessage = "You are attempting to shutdown or log off this PC which has Evmeria Medical Software installed. If this is intentional, please be sure to log back on to the machine as soon as possible as the software is designed to run outside of normal practice hours.";
        /// <summary>
        /// Shown instead when the event log shows an overnight logoff; timer1_Tick compares
        /// label1.Text against this exact string to decide whether to keep the form visible.
        /// </summary>
        string logonmessage = "This PC has Evmeria Medical Software installed that runs outside of practice hours. The software has detected that it was not logged on overnight. If this PC cannot be left logged on overnight please inform the Evmeria Medical team. Thank you.";
        /// <summary>
        /// Windows message number for WM_QUERYENDSESSION, which Windows sends to top-level windows
        /// when asking whether the session may end.
        /// </summary>
        private static int WM_QUERYENDSESSION = 0x11;
        /// <summary>
        /// Set true in WndProc when that query arrives and cleared again in the closing handlers.
        /// </summary>
        private static bool systemShutdown = false;
        public ShutdownDetected()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Order matters here: the shortcut and process handover steps run first, and for the
        /// launcher copy endupdate ends the process before the form is hidden or the timer starts,
        /// so only the _StartUp copy reaches the reporting code below.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            // Starts from the shutdown text so the form has a message even if the log check below
            // never changes it.
            label1.Text = shutdownmessage;
            CreateDesktopShortcut();
            CreateStartUpShorcut();
            endupdate();
            // Centres the form horizontally on the primary screen, 50 pixels from the top; for a
            // 1920-pixel screen and a 660-pixel form, x = 960 - 330 = 630.
            this.Location = new Point((Screen.PrimaryScreen.Bounds.Width / 2) - (this.Width / 2), 50);
            // Starts hidden; timer1_Tick keeps hiding it every 500 ms unless label1 holds the
            // logon message.
            this.Hide();
            this.Visible = false;
            timer1.Start();
            try
            {
                // Each returns a time string in the current culture, or "not found" when nothing
                // matched, so the TryParse calls below can read them back.
                string logoff = LastLogoffTime();
                string logon = LastLogonTime();
                IMKeyDeliveryService.IMKeyDeliveryService s = new IMKeyDeliveryService.IMKeyDeliveryService();
                bool success = true;
                // Reports the practice code, the detected system id, this assembly's file version
                // tagged " - WSD" and both times as two lines. If this call throws, the catch
                // shows the error and the logon check below is skipped.
                string returnstr = s.ReportInstallResult(GetNacsCode(), GetSystemId(), FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion + " - WSD", success, "LastLogOff:" + logoff + Environment.NewLine + "LastLogOn:" + logon);
                // Both times must have been found and fall on different days; the reminder shows
                // when the PC stayed logged off for ten minutes or more across midnight.
                DateTime logoffpc, logonpc;
                if (DateTime.TryParse(logoff, out logoffpc) && DateTime.TryParse(logon, out logonpc) && logoffpc.Date != logonpc.Date)
                {
                    // Example: logoff at 22:00 one day and logon at 08:00 the next gives 600
                    // minutes, so the logon message shows; 23:55 to 00:03 gives 8 minutes and the
                    // label keeps the shutdown text.
                    if (logonpc.Subtract(logoffpc).TotalMinutes >= 10)
                    {
                        label1.Text = logonmessage;
                        this.Show();
                    }
                }
                else
                {
                    // Reached when either time is "not found" or cannot be parsed, or both fall on
                    // the same day.
                    label1.Text = shutdownmessage;
                }
            }
            catch (Exception er)
            {
                // Any failure in the log lookup or the service call is shown to the user in a
                // message box.
                MessageBox.Show(er.Message);
            }
        }

        //############################################################
        // Here we find messages that indicate the system is shutting
        // down.
        //############################################################
        protected override void WndProc(ref Message m)
        {
            // Stopping the timer first keeps timer1_Tick from hiding the form while the warning is
            // up. The message box is modal, so the base class, and with it the reply to Windows,
            // is reached only after the user clicks OK.
            if (m.Msg == WM_QUERYENDSESSION)
            {
                timer1.Stop();
                this.Show();
                MessageBox.Show("PC Shutdown detected", "Evmeria Medical Systems IM software shutdown detected", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                systemShutdown = true;
            }

            base.WndProc(ref m);
        }

        //############################################################
        // Here we perform an specific task if system is shutting down.
        //############################################################
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Stops the timer so it cannot hide the form while the question below is open.
            timer1.Stop();
            IMKeyDeliveryService.IMKeyDeliveryService s = new IMKeyDeliveryService.IMKeyDeliveryService();
            bool success = true;
            // Reports the shutdown with system id 0 rather than GetSystemId, and with "PC SHUT
            // DOWN" as the detail text.
            string returnstr = s.ReportInstallResult(GetNacsCode(), 0, FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion + " - WSD", success, "PC SHUT DOWN");
            systemShutdown = false;

            // Yes lets the close go ahead; any other answer sets Cancel so the form stays open.
            if (DialogResult.Yes == MessageBox.Show("You are attempting to shutdown or log off this PC which has" + Environment.NewLine + "Evmeria Medical Software installed. If this is intentional, please" + Environment.NewLine + "be sure to log back on to the machine as soon as possible" + Environment.NewLine + "as the software is designed to run outside of normal practice hours." + Environment.NewLine + Environment.NewLine + "If you have any problems or questions, please contact the support team on:" + Environment.NewLine + "Telephone: 0100 000 0000" + Environment.NewLine + "Email: support@vendor.example" + Environment.NewLine + Environment.NewLine + "Do you want to continue closing the application?", "Evmeria Medical Systems IM software shutdown detected", MessageBoxButtons.YesNo))
            {
                e.Cancel = false;
            }
            else
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Same steps as Form1_FormClosing, written against the CancelEventArgs signature of the
        /// Closing event.
        /// </summary>
        private void Form1_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            timer1.Stop();
            IMKeyDeliveryService.IMKeyDeliveryService s = new IMKeyDeliveryService.IMKeyDeliveryService();
            bool success = true;
            string returnstr = s.ReportInstallResult(GetNacsCode(), 0, FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion + " - WSD", success, "PC SHUT DOWN");
            systemShutdown = false;

            if (DialogResult.Yes == MessageBox.Show("You are attempting to shutdown or log off this PC which has" + Environment.NewLine + "Evmeria Medical Software installed. If this is intentional, please" + Environment.NewLine + "be sure to log back on to the machine as soon as possible" + Environment.NewLine + "as the software is designed to run outside of normal practice hours." + Environment.NewLine + Environment.NewLine + "If you have any problems or questions, please contact the support team on:" + Environment.NewLine + "Telephone: 0100 000 0000" + Environment.NewLine + "Email: support@vendor.example" + Environment.NewLine + Environment.NewLine + "Do you want to continue closing the application?", "Evmeria Medical Systems IM software shutdown detected", MessageBoxButtons.YesNo))
            {
                e.Cancel = false;
            }
            else
            {
                e.Cancel = true;
            }
        }


        /// <summary>
        /// Writes the embedded icon resource to Support.ico in the suite folder and drops an
        /// Internet Shortcut (.url) file on the common desktop that opens the remote support page.
        /// Every exception is swallowed, so a missing write permission just leaves the shortcut
        /// absent.
        /// </summary>
        private void CreateDesktopShortcut()
        {
            try
            {
                // The FileStream below does not create missing directories, so the folder is made
                // first.
                if (!Directory.Exists(@"C:\Program Files\Selvoto\SQLSuite\"))
                {
                    Directory.CreateDirectory(@"C:\Program Files\Selvoto\SQLSuite\");
                }
                using (var fs = new FileStream(Path.Combine(@"C:\Program Files\Selvoto\SQLSuite\", "Support.ico"), FileMode.OpenOrCreate, FileAccess.Write))
                {
                   Properties.Resources.Evmeria__4_.Save(fs);
                }
                string linkPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDesktopDirectory);
                string iconpath = @"C:\Program Files\Selvoto\SQLSuite\ApPremSQLSuite.exe";
                // Falls back to the suite executable as the icon source if the .ico file is not
                // there.
                if (File.Exists(@"C:\Program Files\Selvoto\SQLSuite\Support.ico"))
                {
                    iconpath = @"C:\Program Files\Selvoto\SQLSuite\Support.ico";
                }
                // The .url file uses the INI-style [InternetShortcut] format; StreamWriter
                // overwrites any existing shortcut each time the form loads.
                using (StreamWriter writer = new StreamWriter(linkPath + @"\Evmeria Medical Support.url"))
                {
                    writer.WriteLine("[InternetShortcut]");
                    writer.WriteLine("URL=http://www.vendor.example/remote-support/");
                    writer.WriteLine("IconIndex = 0");
                    writer.WriteLine("IconFile = " + iconpath);
                    writer.Flush();
                }
            }
            catch { }
        }

        /// <summary>
        /// Hands over between the two copies of the executable. The launcher copy, whose name lacks
        /// "windowsshutdowndetection_startup", creates the update marker, waits so a running
        /// _StartUp copy can see it and exit, refreshes the _StartUp executable and its
        /// Startup-folder shortcut, then starts that shortcut. The _StartUp copy only clears the
        /// marker and runs the shared file steps.
        /// </summary>
        private void CreateStartUpShorcut()
        {
            Process currentProcess = Process.GetCurrentProcess();
            if (!currentProcess.ProcessName.ToLower().Contains("windowsshutdowndetection_startup"))
            {
                // The _StartUp copy polls for this marker file in timer1_Tick; the 5-second wait
                // gives its 500 ms timer several ticks to notice it and end itself.
                File.Create(@"C:\EvmeriaShared\SelvoTo\InstallScripts\update").Close();
                Thread.Sleep(5000);
                if (File.Exists(@"C:\EvmeriaShared\SelvoTo\InstallScripts\update"))
                {
                    File.Delete(@"C:\EvmeriaShared\SelvoTo\InstallScripts\update");
                }
                Thread.Sleep(500);
            }
            else
            {
                // A _StartUp copy that is starting removes any leftover marker so its own timer
                // does not kill it at once.
                if (File.Exists(@"C:\EvmeriaShared\SelvoTo\InstallScripts\update"))
                {
                    File.Delete(@"C:\EvmeriaShared\SelvoTo\InstallScripts\update");
                }
            }
            try
            {
                // Kills every other process sharing this process name, so only one instance of
                // each copy keeps running.
                Process[] processes = Process.GetProcessesByName(currentProcess.ProcessName);
                if (processes.Length > 1)
                {
                    foreach (Process p in processes)
                    {
                        if (p.Id != currentProcess.Id)
                            p.Kill();
                    }
                }
            }
            catch { }
            try
            {
                if (!currentProcess.ProcessName.ToLower().Contains("windowsshutdowndetection_startup"))
                {
                    // The launcher also kills any _StartUp copy that outlived the marker, so its
                    // executable is not locked when it is deleted and replaced below.
                    Process[] localByName = Process.GetProcessesByName("WindowsShutdownDetection_StartUp");
                    foreach (Process p in localByName)
                    {
                        p.Kill();
                    }
                }
            }
            catch { }
            try
            {
                if (System.IO.File.Exists(@"C:\EvmeriaShared\SelvoTo\InstallScripts\WindowsShutdownDetection_StartUp.exe"))
                {
                    // Both old _StartUp executables are deleted before a fresh one is copied from
                    // WindowsShutdownDetection.exe; File.Copy does not overwrite, so if a delete
                    // fails the copy throws and the old file stays.
                    File.Delete(@"C:\EvmeriaShared\SelvoTo\InstallScripts\WindowsShutdownDetection_StartUp.exe");
                }
            }
            catch { }
            try
            {
                if (System.IO.File.Exists(@"C:\EvmeriaShared\WindowsShutdownDetection_StartUp.exe"))
                {
                    File.Delete(@"C:\EvmeriaShared\WindowsShutdownDetection_StartUp.exe");
                }
            }
            catch { }
            try
            {
                if (System.IO.File.Exists(@"C:\EvmeriaShared\SelvoTo\InstallScripts\WindowsShutdownDetection.exe"))
                    File.Copy(@"C:\EvmeriaShared\SelvoTo\InstallScripts\WindowsShutdownDetection.exe", @"C:\EvmeriaShared\SelvoTo\InstallScripts\WindowsShutdownDetection_StartUp.exe");
            }
            catch { }
            try
            {
                // Removes any copy of the executable placed directly in the common Startup folder,
                // leaving the shortcut below as the startup entry.
                if (System.IO.File.Exists(Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), Application.ProductName + ".exe")))
                {
                    System.IO.File.Delete(Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), Application.ProductName + ".exe"));
                }
            }
            catch { }
            string linkPath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), Application.ProductName + "_StartUp.lnk");
            // The shortcut is created only when missing, through the Windows Script Host COM
            // object, as a .lnk pointing at the _StartUp executable; an existing .lnk is left
            // unchanged.
            if (!System.IO.File.Exists(linkPath))
            {
                try
                {
                    WshShell wsh = new WshShell();
                    IWshShortcut shortcut = wsh.CreateShortcut(linkPath) as IWshShortcut;
                    shortcut.TargetPath = @"C:\EvmeriaShared\SelvoTo\InstallScripts\WindowsShutdownDetection_StartUp.exe";
                    shortcut.WorkingDirectory = @"C:\EvmeriaShared\SelvoTo\InstallScripts\";
                    shortcut.Save();
                }
                catch { }
            }
            try
            {
                if (!currentProcess.ProcessName.ToLower().Contains("windowsshutdowndetection_startup"))
                {
                    if (System.IO.File.Exists(@"C:\EvmeriaShared\SelvoTo\InstallScripts\update"))
                    {
                        File.Delete(@"C:\EvmeriaShared\SelvoTo\InstallScripts\update");
                    }
                    // Starting the .lnk launches the _StartUp copy; the marker is removed just
                    // before, otherwise the new copy's timer would kill it.
                    System.Diagnostics.Process.Start(Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), Application.ProductName + "_StartUp.lnk"));
                }
            }
            catch { }
        }
        /// <summary>
        /// Hides the window and restores the shutdown text, so later timer ticks keep it hidden.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            this.Hide();
            label1.Text = shutdownmessage;
        }

        /// <summary>
        /// Runs every 500 ms while the timer is started.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            if (label1.Text != logonmessage)
                this.Hide();
            // Only the _StartUp copy reacts to the update marker, ending itself so the launcher
            // can replace its executable.
            if (File.Exists(@"C:\EvmeriaShared\SelvoTo\InstallScripts\update"))
            {
                Process currentProcess = Process.GetCurrentProcess();
                if (currentProcess.ProcessName.ToLower().Contains("windowsshutdowndetection_startup"))
                {
                    currentProcess.Kill();
                }
            }
        }
        /// <summary>
        /// Scans the whole System event log for Winlogon entries whose message mentions a user
        /// log-on and returns the TimeGenerated of the last one in enumeration order, formatted by
        /// DateTime.ToString in the current culture. Returns "not found" when the System source is
        /// missing or any step throws, including when no entry matches and last is null.
        /// </summary>
        private string LastLogonTime()
        {
            try
            {
                if (EventLog.SourceExists("System"))
                {
                    using (EventLog eventLog = new EventLog())
                    {
                        eventLog.Source = "System";
                        eventLog.Log = "System";

                        var events = eventLog.Entries.Cast<EventLogEntry>().Where(x => x.Source == "Microsoft-Windows-Winlogon" && (x.Message.ToString().ToLower().Contains("user log-on") || x.Message.ToString().ToLower().Contains("user logon")));
                        var last = events.LastOrDefault();
                        return last.TimeGenerated.ToString();
                    }
                }
                else
                {
                    return "not found";
                }
            }
            catch { return "not found"; }
        }
        /// <summary>
        /// Same scan as LastLogonTime, matching log-off messages instead.
        /// </summary>
        private string LastLogoffTime()
        {
            try
            {
                if (EventLog.SourceExists("System"))
                {
                    using (EventLog eventLog = new EventLog())
                    {
                        eventLog.Source = "System";
                        eventLog.Log = "System";

                        var events = eventLog.Entries.Cast<EventLogEntry>().Where(x => x.Source == "Microsoft-Windows-Winlogon" && (x.Message.ToString().ToLower().Contains("user log-off") || x.Message.ToString().ToLower().Contains("user logoff")));
                        var last = events.LastOrDefault();
                        return last.TimeGenerated.ToString();
                    }
                }
                else
                {
                    return "not found";
                }
            }
            catch { return "not found"; }
        }
        /// <summary>
        /// Reads the practice code from the first ini file found, preferring the shared folder's
        /// file over the one in the Windows folder. Each line containing the key sets the result to
        /// that line with the key text removed, so the last matching line wins. Returns "Unknown"
        /// when neither file exists, no line matches or reading throws.
        /// </summary>
        private string GetNacsCode()
        {
            string nacscode = "Unknown";
            try
            {
                if (System.IO.File.Exists(@"C:\EvmeriaShared\SelvoTo\Evmeria.ini"))
                {
                    string str;
                    StreamReader rdr = new StreamReader(@"C:\EvmeriaShared\SelvoTo\Evmeria.ini");
                    while ((str = rdr.ReadLine()) != null)
                    {
                        if (str.Contains("Practice Code="))
                        {
                            nacscode = str.Replace("Practice Code=", "");
                        }
                    }
                    rdr.Close();
                }
                else if (System.IO.File.Exists(@"C:\Windows\APSClient.ini"))
                {
                    string str;
                    StreamReader rdr = new StreamReader(@"C:\Windows\APSClient.ini");
                    while ((str = rdr.ReadLine()) != null)
                    {
                        if (str.Contains("Practice_Code="))
                        {
                            nacscode = str.Replace("Practice_Code=", "");
                        }
                    }
                    rdr.Close();
                }
            }
            catch { }
            return nacscode;
        }
        /// <summary>
        /// Checks three product folders in order, and later matches overwrite earlier ones, so if
        /// all three exist the result is 28; 0 means none was found.
        /// </summary>
        private int GetSystemId()
        {
            int sysid = 0;
            try
            {
                if (Directory.Exists(@"C:\EvmeriaShared\SelvoTo\999TPPSYSTMONE"))
                {
                    sysid = 19;
                }
                if (Directory.Exists(@"C:\EvmeriaShared\SelvoTo\999IM1WEB"))
                {
                    sysid = 27;
                }
                if (Directory.Exists(@"C:\EvmeriaShared\SelvoTo\999IPSVISION"))
                {
                    sysid = 28;
                }
            }
            catch { }
            return sysid;
        }
        /// <summary>
        /// For the launcher copy, ends the process right after the _StartUp copy has been started;
        /// the _StartUp copy returns and goes on loading.
        /// </summary>
        private void endupdate()
        {
            Process currentProcess = Process.GetCurrentProcess();
            if (!currentProcess.ProcessName.ToLower().Contains("windowsshutdowndetection_startup"))
            {
                currentProcess.Kill();
                Close();
            }
        }
    }
}
