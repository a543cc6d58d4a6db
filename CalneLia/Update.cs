/*
 * Runs a one-shot update of this machine while the form loads, then reports the outcome to two web
 * services. Update_Load reads the command line, fills NatCode and ClinSysID from ini files, checks
 * the running version against a downloaded version string, and branches on ClinSysID. The branches
 * stop services, write embedded DLLs and EXEs to disk, run SQL Server and PostgreSQL statements,
 * patch config files and restart services. Most steps report through Logging, which writes to the
 * text box, a log file and returnMessage, and clears the shared Result flag on a failure. Early
 * steps fill fields that later steps read, so the call order in Update_Load matters, and
 * WebServiceUpdate must come last.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Security.Principal;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Management;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Data.SqlClient;

using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Xml;
using System.Xml.XPath;
using Npgsql;
using NpgsqlTypes;



namespace CalneLia
{
    public partial class Update : Form
    {

        /// <summary>
        /// Only builds the controls. All of the work starts in Update_Load, which the designer code
        /// attaches to the form's Load event.
        /// </summary>
        public Update()
        {
            InitializeComponent();
        }

        #region Variables


        /// <summary>
        /// Collects "event: message | " pairs from Logging calls that pass returnToDash. It starts
        /// as null, and string concatenation treats null as empty, so the first append works.
        /// WebServiceUpdate turns it into the install message sent to both services.
        /// </summary>
        string returnMessage;
        /// <summary>
        /// Collects one separator line plus the text of each failure that Logging writes to an
        /// existing log file. It is printed once at the end, and only when Result is false.
        /// </summary>
        string errorMessages;

        /// <summary>
        /// Set by a showui argument. When it stays false the form is kept hidden, and
        /// WebServiceResultN3 calls Application.Exit after reporting, so an unattended run closes
        /// itself.
        /// </summary>
        bool showUI = false;
        /// <summary>
        /// This is the WaitForStatus timeout in StartService, StopService and restartPostGres. When
        /// a wait runs past 30000 ms it throws, and the caller's retry or error path takes over.
        /// </summary>
        int serviceTimeout = 30000; //Stop, start, state service check frequency. ms
        /// <summary>
        /// Overall outcome of the run. It starts true and is only ever set to false, by Logging
        /// when success is false, so a single failed step makes the whole run report as failed.
        /// </summary>
        bool Result = true;

        string NatCode = "unknown";
        string userName = "unknown";
        string machineName = "unknown";
        string InstallerVersion = "version unknown";
        /// <summary>
        /// Clinical system ID from getClinSys. 0 means not found and skips every system-specific
        /// branch in Update_Load. The values 21/25, 9, 19/22/23, 27 and 28 choose the branches and
        /// the PostgreSQL database names used below.
        /// </summary>
        int ClinSysID = 0;
        /// <summary>
        /// Replaced by the DIRECTORY query result in executeSQLwithResult and then passed to
        /// checkDirSize. If the query fails, the marker text stays in place, checkDirSize cannot
        /// find a folder by that name, and it logs the error without failing the run.
        /// </summary>
        string SourceConfigDirValue = "NotSet";
        /// <summary>
        /// Set by a qateam argument. It lets checkVersion return true after a version mismatch or a
        /// download error, so the install steps still run, but the version failure itself is still
        /// logged.
        /// </summary>
        bool QA = false;
        /// <summary>
        /// Extra attempts for each web-service report. It can be set with a retries= argument. With
        /// the default of 10, a report that never connects is tried 11 times with ten 30-second
        /// pauses, about five minutes per service.
        /// </summary>
        int retries = 10;
        /// <summary>
        /// Fixed ini paths read by getNatCode and getClinSys. SQSHosts.ini is both read as a
        /// fallback source and rewritten by createSQSHostsIni on the 21/25 path, which changes what
        /// later runs read from it.
        /// </summary>
        string Evmeria_ini_location = "C:\\EvmeriaShared\\SelvoTo\\Evmeria.ini";
        string APSClient_ini_location = "C:\\Windows\\APSClient.ini";
        string ApUtilityConfig_ini_location = "C:\\EvmeriaShared\\SelvoTo\\ApUtilityConfig.ini";
        string SQSHosts_ini_location = "C:\\Windows\\SQSHosts.ini";

        #endregion

        /// <summary>
        /// Runs the whole update synchronously inside the Load event on the UI thread. The form
        /// does not finish loading until every step and both web-service reports are done.
        /// </summary>
        private void Update_Load(object sender, EventArgs e)
        {

            // Each argument is matched by substring, ignoring case, and only the first matching
            // branch applies. An argument holding both "showui" and "retries" therefore only sets
            // showUI. The program path, the first element, is tested the same way.
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                if (arg.ToLower().Contains("showui"))
                {
                    showUI = true;
                }
                else if (arg.ToLower().Contains("qateam"))
                {
                    QA = true;
                }
                else if (arg.ToLower().Contains("retries"))
                {
                    try
                    {
                        // "retries=5" parses directly, and "-retries=5" once its dash is trimmed. "/retries=5"
                        // first becomes "/5", which int.Parse rejects, so the catch strips "/retries=" and gets 5.
                        retries = int.Parse(arg.ToLower().Replace("retries=", "").TrimStart('-'));
                    }
                    catch
                    {
                        retries = int.Parse(arg.ToLower().Replace("/retries=", ""));
                    }
                    
                }

            }


            // Hidden mode is for unattended runs. The designer already starts the form minimized
            // and out of the taskbar, and the showui branch reverses that so the progress lines in
            // the text box can be watched.
            if (!showUI)
            {
                // Form is not visible when you open the app
                this.Visible = false;
                // Don't show in Taskbar
                this.ShowIcon = false;
                // Form is hidden when you open it
                this.WindowState = FormWindowState.Minimized;

            }
            else
            {
                // Don't show in Taskbar
                this.ShowInTaskbar = true;
                this.ShowIcon = true;
                this.WindowState = FormWindowState.Normal;
            }
            // The steps below block the UI thread, so normal painting does not happen. Repaints
            // are forced here and in textBox1_TextChanged instead.
            this.Refresh();

            // These must run first. The ClinSysID branch below, the @NatCode SQL parameter,
            // createSQSHostsIni and the final report all read the fields these two calls fill.
            getNatCode();
            getClinSys();


            // Logged without returnToDash, so this line reaches the text box and the log file but
            // not the report sent to the web services.
            Logging("Service timeout (ms)", serviceTimeout.ToString(), true);


            // These only record the environment. The user name and machine name go into the report
            // through returnToDash, and no later step reads the userName or machineName fields.
            getUserName();
            getMachineName();
            GetLMISessionID();

            // Logs whether the process has the Administrators role. The run continues either way,
            // and file, service and registry steps that need more rights log their own errors.
            ranAsAdmin();


            // On a mismatch or a download error every install step is skipped, but control still
            // reaches WebServiceUpdate, so the failed check is reported. QA mode makes
            // checkVersion return true instead.
            if (checkVersion())
            {

                // IDs 21 and 25 share this path. The service is stopped before its files are
                // replaced so removeFile and WriteAllBytes can overwrite them. It is started again
                // only after the database and config changes.
                if (ClinSysID == 21 || ClinSysID == 25)
                {
                    Logging("Clinical System", "LETO Events to follow", true);
                    InstallerVersion = InstallerVersion.Replace(" IM ", " LETO ");
                    StopService("Evmeria Leto", 3);

                    // Runs while the service is stopped, so its DLLs and EXE are not held open by
                    // the running service.
                    writeOutLETODllsExes();
                    // Each OLDrunPostGresSQL call writes its statement to the named .sql file and
                    // runs psql against acrweb to its end. SUCCESS in the log means psql
                    // was run; psql's own outcome is not read.
                    OLDrunPostGresSQL("", "ALTER TABLE public.\"PRACTICE\" ADD COLUMN \"DATA_TOLERANCE\" timestamp;", "C:\\EvmeriaShared\\SelvoTo\\InstallScripts\\Add_Col_DATA_TOLERANCE.sql", "acrweb");
                    OLDrunPostGresSQL("", "ALTER TABLE public.\"PRACTICE\" ADD COLUMN \"READY_TO_RUN\" bit(1)", "C:\\EvmeriaShared\\SelvoTo\\InstallScripts\\Add_Col_READY_TO_RUN.sql", "acrweb");
                    // The key is dropped and then re-added over the three columns, in that order.
                    // Adding it first would fail while a constraint with the same name still
                    // exists on the table.
                    OLDrunPostGresSQL("", "ALTER TABLE public.\"CONTACT\" DROP CONSTRAINT \"PK_CONTACT\";", "C:\\EvmeriaShared\\SelvoTo\\InstallScripts\\Drop_Constraint_PK_CONTACT.sql", "acrweb");
                    OLDrunPostGresSQL("", "ALTER TABLE public.\"CONTACT\" ADD CONSTRAINT \"PK_CONTACT\" PRIMARY KEY (\"PERSONID\", \"TYPE\", \"KEY\");", "C:\\EvmeriaShared\\SelvoTo\\InstallScripts\\Add_Constraint_PK_CONTACT.sql", "acrweb");
                    OLDrunPostGresSQL("", "ALTER TABLE public.\"PRACTICE\" ADD COLUMN \"PR_GUID\" character varying(50);", "C:\\EvmeriaShared\\SelvoTo\\InstallScripts\\Add_Col_PRACTICE.PR_GUID.sql", "acrweb");
                    // Setting COLLATE "C" makes comparisons and ordering on this code column
                    // byte-wise, not locale-aware. The same change is made to the matching column
                    // in ENCOUNTER on the next line.
                    OLDrunPostGresSQL("", "ALTER TABLE public.\"EVENT\" alter column \"READ_CODE\" TYPE character varying(50) COLLATE pg_catalog.\"C\";", "C:\\EvmeriaShared\\SelvoTo\\InstallScripts\\Alter_Col_EVENT.READ_CODE.sql", "acrweb");
                    OLDrunPostGresSQL("", "ALTER TABLE public.\"ENCOUNTER\" alter column \"ENC_READ_CODE\" TYPE character varying(50) COLLATE pg_catalog.\"C\";", "C:\\EvmeriaShared\\SelvoTo\\InstallScripts\\Alter_Col_ENCOUNTER.ENC_READ_CODE.sql", "acrweb");
                    // Runs after the schema statements. It uses NatCode from getNatCode and writes
                    // a new SQSHosts.INI only when the existing file does not already contain that
                    // code.
                    createSQSHostsIni();
                    // Empties the lock table in the sqlsuite schema while the service is still
                    // stopped, before StartService brings it back.
                    OLDrunPostGresSQL("", "TRUNCATE TABLE sqlsuite.\"APSQLLOCKS\"", "C:\\EvmeriaShared\\SelvoTo\\InstallScripts\\Clear_APSQLLOCKS.sql", "acrweb");
                    // Replaces the service's system.serviceModel section while the service is
                    // stopped, before the StartService call below.
                    updateEvmeriaEMISServiceExeConfig();
                    StartService("Evmeria Leto", 3);
                    Logging("Clinical System", "LETO Events Complete", true);

                }
                else if (ClinSysID == 9)
                {
                    // ID 9 only logs and relabels the report. No files, services or databases are
                    // changed in this branch, although the shared steps after the branches still
                    // run.
                    Logging("Clinical System", "Vision Lan Events to follow", true);   
                    InstallerVersion = InstallerVersion.Replace(" IM ", " INPS LAN ");   

                    Logging("Clinical System", "Vision Lan Events Complete", true); 
                }
                else  if (ClinSysID != 0) //so this should cover all ClinSystIDs apart from LETO (21 &25), VISION (0)
                {
                    // Every nonzero ID other than 9, 21 and 25 lands here. An unrecognised ID gets
                    // the common steps but none of the sub-branches, and its PostgreSQL helpers
                    // build a database name like "unknownClinSysID_5".
                    Logging("Clinical System", "Generic IM Events to follow", true);   

                    // Runs before the regulator is stopped. restartPostGres leaves the database
                    // services alone when it finds the SQSRunner process running.
                    restartPostGres();

                    // The regulator is stopped and its state logged before its DLLs and config are
                    // replaced. If stopping still fails after the retries, StopService falls back
                    // to killing the regulator's process.
                    StopService("EvmeriaRegulator", 3);
                    checkServiceStatus("EvmeriaRegulator", 3);

                    // Enable TCP for EDT
                    EnableSqlServerTcp(".", "APOLLOMED");

                    // Writes the common files, then the set for 27 or for 19/22/23. Before each
                    // write, removeFile moves, deletes or renames the old copy.
                    writeOutAllDllsExes();

                    // Sets RunDuration to 3600000 ms, one hour, on every LoaderType row. This
                    // matches the default of the procedure created below.
                    executeSQL(SQL_IM1_ConnectionString(), SQL_IM1_Reset_Poll_Interval(), "SQL_IM1_Reset_Poll_Interval");
                    // These three queries only report values into the log and the report. Only the
                    // DIRECTORY result is kept, in SourceConfigDirValue, for checkDirSize.
                    executeSQLwithResult(SQL_IM1_ConnectionString(), SQL_IM1_GetSourceConfigValues_RUNINHOUR(), "SQL_Check_RUNINHOUR");
                    executeSQLwithResult(SQL_IM1_ConnectionString(), SQL_IM1_GetSourceConfigValue_DIRECTORY(), "SQL_Check_DIRECTORY");
                    // Deletes regulator log rows older than 30 days. The SELECT of @@ROWCOUNT is
                    // the scalar that gets logged, for example "SQL_ClearRegLog=1250".
                    executeSQLwithResult(SQL_IM1_ConnectionString(), SQL_IM1_CLearOldRegLogRows(), "SQL_ClearRegLog");
                    // Must follow the DIRECTORY query, because that query is what fills
                    // SourceConfigDirValue.
                    checkDirSize(SourceConfigDirValue);
                    // Sets the LogSwitch value in the regulator config to 2.
                    updateLoggingLevel("2");



                    // CREATE runs first and ALTER second, so the procedure exists afterwards
                    // either way. On a fresh database CREATE makes it and ALTER rewrites it
                    // identically. If it already exists, CREATE fails and is logged only as a
                    // warning, and ALTER replaces the body.
                    executeSQL(SQL_IM1_ConnectionString(), SQL_IM1_CREATE_ALTER_PROCEDURE_Evmeria_SourceManager_Configuration("CREATE"), "SQL_IM1_CREATE_PROCEDURE_Evmeria_SourceManager_Configuration");
                    executeSQL(SQL_IM1_ConnectionString(), SQL_IM1_CREATE_ALTER_PROCEDURE_Evmeria_SourceManager_Configuration("ALTER"), "SQL_IM1_ALTER_PROCEDURE_Evmeria_SourceManager_Configuration");
                    // Runs the procedure with @PracticeCode taken from the @NatCode parameter,
                    // which executeSQL binds because the text mentions it.
                    executeSQL(SQL_IM1_ConnectionString(), SQL_IM1_RUN_PROCEDURE_Evmeria_SourceManager_Configuration(), "SQL_IM1_RUN_PROCEDURE_Evmeria_SourceManager_Configuration");
                    // Overwrites KEYMASTERWEBSERVICE on every SourceConfiguration row that has
                    // that name.
                    executeSQL(SQL_IM1_ConnectionString(), SQL_IM1_KeyMasterWebService(), "SQL_KeyMasterWebService");
                    // These four statements give NT AUTHORITY\SYSTEM a server login, an EDTV2
                    // user, dbo as its default schema and db_owner membership. executeSQL logs
                    // failed login and user creation as warnings, so reruns where they already
                    // exist still pass.
                    executeSQL(SQL_IM1_ConnectionString(), SQL_IM1_CreateLogin_NTAUTHORITYSYSTEM(), "SQL_IM1_CreateLogin_NTAUTHORITYSYSTEM");
                    executeSQL(SQL_IM1_ConnectionString(), SQL_IM1_CreateUser_NTAUTHORITYSYSTEM(), "SQL_IM1_CreateUser_NTAUTHORITYSYSTEM");
                    executeSQL(SQL_IM1_ConnectionString(), SQL_IM1_AlterUser_NTAUTHORITYSYSTEM(), "SQL_IM1_AlterUser_NTAUTHORITYSYSTEM");
                    executeSQL(SQL_IM1_ConnectionString(), SQL_IM1_EXEC_sp_addrolemember_NTAUTHORITYSYSTEM(), "SQL_IM1_EXEC_sp_addrolemember_NTAUTHORITYSYSTEM");
                    

                    // The config edits are made while the regulator is still stopped, so the
                    // StartService call below starts it with the patched file.
                    updateRegulatorConfig();
                    // Writes the shutdown detection program and starts it when its version differs
                    // from the startup copy, or when no startup copy exists.
                    updateWindowsShutdownDetection();


                    Logging("Clinical System", "Generic IM Events Complete", true);

                    // IDs 19, 22 and 23 share this path, and runPostGresSQLFile chooses database
                    // im1tpp for all three.
                    if (ClinSysID == 19 || ClinSysID == 22 || ClinSysID == 23) // TPP
                    {

                        Logging("Clinical System", "SystmOne Events to follow", true); 

                        // Each call deletes any existing copy of the script, writes the embedded
                        // version and runs it through Npgsql. The two scripts therefore run in
                        // this order against the same database.
                        runPostGresSQLFile("C:\\Program Files (x86)\\Selvoto\\EDT\\IM1\\TPPConfigurationScripts\\im1tpp_Schema_Config.sql");
                        runPostGresSQLFile("C:\\Program Files (x86)\\Selvoto\\EDT\\IM1\\TPPConfigurationScripts\\newtables.sql");

                        
                        Logging("Clinical System", "SystmOne Events Complete", true); 
                    }
                    else if (ClinSysID == 27) // EMIS
                    {


                        Logging("Clinical System", "EMIS Web Events to follow", true);  

                        // This is a reachability check only. Every outcome is logged as success,
                        // so an unreachable host never fails the run.
                        // The EmisIPs setting lists the test, upload, upload and live addresses.
                        List<string> emisIPs = Properties.Settings.Default.EmisIPs.Cast<string>().ToList();
                        // Tries a TCP connection to port 22 on each address and sends a one-line
                        // summary to the report.
                        telnetIPs(emisIPs, 22);

                        //EMIS
                        executeSQL(SQL_IM1_ConnectionString(), SQL_IM1_UpdateMetrics_Configuration(),"SQL_IM1_UpdateMetrics_Configuration");
                        // Rewrites PRACTICECODE from @NatCode and KEYMASTERWEBSERVICE for the sFTP
                        // source. It changes nothing if that source is not configured.
                        executeSQL(SQL_IM1_ConnectionString(), SQL_IM1_EMIS_UpdateConfiguration(), "SQL_IM1_EMIS_UpdateConfiguration");
                        // Turns install-time placeholder values into NULLs, so the GUID check
                        // below reports 'NO GUID' instead of passing a placeholder.
                        executeSQL(SQL_IM1_ConnectionString(), SQL_IM1_EMIS_NULLKeyValues(), "SQL_IM1_EMIS_NULLKeyValues");
                        // The drop comes before the create because the CREATE PROCEDURE text
                        // cannot replace an existing procedure. executeSQL logs a failed create
                        // only as a warning.
                        executeSQL(SQL_IM1_ConnectionString(), SQL_IM1_DROP_PROCEDURE_Evmeria_UpdateSourceConfiguration(), "SQL_IM1_DROP_PROCEDURE_Evmeria_UpdateSourceConfiguration");
                        executeSQL(SQL_IM1_ConnectionString(), SQL_IM1_CREATE_PROCEDURE_Evmeria_UpdateSourceConfiguration(), "SQL_IM1_CREATE_PROCEDURE_Evmeria_UpdateSourceConfiguration");
                        // These two only report. The first gives 'OK' or 'NO GUID' for
                        // AGREEMENTGUID, and the second gives the first SFTPPPKFILEPATH value or
                        // the text 'NULL'.
                        executeSQLwithResult(SQL_IM1_ConnectionString(), SQL_IM1_Check_GUID_Exists(), "SQL_Check_GUID");
                        executeSQLwithResult(SQL_IM1_ConnectionString(), SQL_IM1_GetSourceConfigValue_SFTPPPKFILEPATH(), "SQL_Check_SFTPPPKFILEPATH");

                        runPostGresSQLFile("C:\\Program Files (x86)\\Selvoto\\EDT\\IM1\\EMISConfigurationScripts\\im1web_Schema_Config.sql");

                        // Renames the upper-case column spelling to the mixed-case one in two
                        // tables, and only where the mixed-case column is missing, so a rerun
                        // changes nothing.
                        runPostGresSQLcmd(pgSQL_IM1_Schema_Correction(),"Upper-EMISCodeCategoryDescription");


                        Logging("Clinical System", "EMIS Web Events Complete", true);  

                    }
                    else if (ClinSysID == 28) // IPS LAN
                    {
                        // ID 28 runs its own schema script against database im1inps, following the
                        // same refresh-then-run steps as the other systems.
                        Logging("Clinical System", "INPS Events to follow", true);  
                        runPostGresSQLFile("C:\\Program Files (x86)\\Selvoto\\EDT\\IM1\\INPSConfigurationScripts\\im1inps_Schema_Config.sql");
                        Logging("Clinical System", "INPS Events Complete", true);  

                    }

                    // Started again after all common and system-specific steps, including when
                    // some of them failed. The status check that follows waits while the service
                    // is still starting.
                    StartService("EvmeriaRegulator", 3);
                    checkServiceStatus("EvmeriaRegulator", 3);


                }

                // These run for every ClinSysID, including 0 and the ID 9 branch, as long as
                // checkVersion passed.
                updateSQLSuiteEventLib();
                // updateADC stops and restarts its own service around the installer it runs.
                updateADC();

                // Only reports whether the A3 client is present as a service or as a process. It
                // never fails the run.
                checkA3Status();

            }

            // Runs whether or not checkVersion passed, so every launch ends with a report to both
            // services.
            WebServiceUpdate();
        }

        #region WebserviceUpdate


        /// <summary>
        /// Reports the run to the first web service and retries on any exception. A failure with
        /// attempts left logs the error, sleeps 30 s and calls itself with numberOfRetries - 1, so
        /// the recursion is at most numberOfRetries + 1 deep. The reply string is logged but not
        /// examined, so any reply counts as delivered.
        /// </summary>
        void WebServiceResult(string NatCode, int ClinSysID, string InstallerVersion, string InstallMessage, int numberOfRetries, bool result = true)
        {
            try
            {
                IMKeyDeliveryService.IMKeyDeliveryService ws = new IMKeyDeliveryService.IMKeyDeliveryService();

                // Sends the practice code, system ID, version label, overall result flag and
                // trimmed message in one call. The string the service returns is logged as it is.
                string wsResult = ws.ReportInstallResult(NatCode, ClinSysID, InstallerVersion, result, InstallMessage.Trim());

                Logging("WebService result", wsResult, true);

            }
            catch (Exception err)
            {

                if (numberOfRetries == 0)
                {
                    Logging("WebService result", "ERROR: " + err.Message, true);
                }
                else
                {
                    Logging("WebService result", "ERROR: " + err.Message, true);
                    Logging("WebService result", "WAIT: Will try to connect again in 30 seconds", true);
                    // Sleep blocks the UI thread. With 10 retries an unreachable service adds five
                    // minutes here, and the same again in WebServiceResultN3.
                    System.Threading.Thread.Sleep(30000);
                    Logging("WebService result", numberOfRetries - 1 + " attempt(s) remaining", true);
                    WebServiceResult(NatCode, ClinSysID, InstallerVersion, InstallMessage, numberOfRetries - 1, Result);
                }

            }

        }

        /// <summary>
        /// Same retry pattern as WebServiceResult, against the second service. When showUI is false
        /// it also calls Application.Exit, after a delivered report or after the last failed
        /// attempt, so a hidden run closes itself either way.
        /// </summary>
        void WebServiceResultN3(string NatCode, int ClinSysID, string InstallerVersion, string InstallMessage, int numberOfRetries, bool result = true)
        {
            try
            {
                IMKeyDeliveryN3.IMKeyDeliveryService ws = new IMKeyDeliveryN3.IMKeyDeliveryService();

                string wsResult = ws.ReportInstallResult(NatCode, ClinSysID, InstallerVersion, result, InstallMessage.Trim()); // this seems to needd trimmed here

                Logging("WebServiceN3 result", wsResult, true);


                if (!showUI)
                {
                    // Exit is skipped when showui was given, so a visible run stays open for the
                    // log to be read.
                    Application.Exit();
                }

            }
            catch (Exception err)
            {


                if (numberOfRetries == 0)
                {
                    Logging("WebServiceN3 result", "ERROR: " + err.Message, true);

                    if (!showUI)
                    {
                        Application.Exit();
                    }
                }
                else
                {
                    Logging("WebServiceN3 result", "ERROR: " + err.Message, true);
                    Logging("WebServiceN3 result", "WAIT: Will try to connect again in 30 seconds", true);
                    System.Threading.Thread.Sleep(30000);
                    Logging("WebServiceN3 result", numberOfRetries - 1 + " attempt(s) remaining", true);
                    WebServiceResultN3(NatCode, ClinSysID, InstallerVersion, InstallMessage, numberOfRetries - 1, Result);
                }


            }

        }

        /// <summary>
        /// Builds the install message from returnMessage by removing apostrophes, turning newlines
        /// into " | " and adding " END.". For example, "NatCode: A1 | " becomes "NatCode: A1 |
        /// END.". The same text goes to both services, in order.
        /// </summary>
        void WebServiceUpdate()
        {

            WebServiceResult(NatCode, ClinSysID, InstallerVersion, returnMessage.Replace("'", "").Replace(Environment.NewLine, " | ") + " END.", retries, Result);
            WebServiceResultN3(NatCode, ClinSysID, InstallerVersion, returnMessage.Replace("'", "").Replace(Environment.NewLine, " | ") + " END.", retries, Result);


            // Result becomes SUCCESS or "FAILED check log". This line and the next are not added
            // to returnMessage, which has already been sent.
            Logging("COMPLETE!", "Overall result = " + Result.ToString().Replace("True", "SUCCESS").Replace("False", "FAILED check log"), true);

            if (!Result)
            {
                // errorMessages holds each failure that reached the log file, each on its own
                // separator line, so this prints them together after the summary.
                Logging("ERRORS listed above are as follows", errorMessages, true);
            }

            this.Text = "Updating Evmeria software. Complete!";
            this.Refresh();
            

        }

        #endregion


        #region Get LogMeIn ID

        /// <summary>
        /// Searches the current user's local application data for session folders named LMIR plus
        /// four digits plus ".tmp", counting upward. A folder that exists is renamed. When the
        /// rename throws, the folder is taken as in use, and its session.log is read for a
        /// TechnicianID value, which ends the search.
        /// </summary>
        void GetLMISessionID()
        {
            try
            {
                string LMIRtmpID = "Unknown";
                string LMIRtmpIDn = "0000";
                string LMIRpath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\LogMeIn Rescue Applet\\";

                int cnt = 0;
                // cnt runs from 0 to 1999 and is padded to four digits, so the names tried go from
                // LMIR0000.tmp to LMIR1999.tmp.
                while (cnt < 2000)
                {
                    try
                    {
                        // Manual zero-padding to four digits: 7 gives "0007", 42 gives "0042", 512
                        // gives "0512", and 1500 stays "1500".
                        if (cnt < 10)
                        {
                            LMIRtmpIDn = "000" + Convert.ToString(cnt);
                        }
                        else if (cnt < 100)
                        {
                            LMIRtmpIDn = "00" + Convert.ToString(cnt);
                        }
                        else if (cnt < 1000)
                        {
                            LMIRtmpIDn = "0" + Convert.ToString(cnt);
                        }
                        else
                        {
                            LMIRtmpIDn = Convert.ToString(cnt);
                        }


                        // A folder that can be moved is not in use. It is renamed by appending its
                        // own number, so LMIR0003.tmp becomes LMIR0003.tmp0003 and no longer
                        // matches this name on a later pass or run.
                        if (System.IO.Directory.Exists(LMIRpath + "LMIR" + LMIRtmpIDn + ".tmp"))
                        {
                            System.IO.Directory.Move(LMIRpath + "LMIR" + LMIRtmpIDn + ".tmp", LMIRpath + "LMIR" + LMIRtmpIDn + ".tmp" + LMIRtmpIDn);
                        }
                    }
                    catch
                    {
                        //File for link was there, but not moveable

                        string[] lmirTmpFile = (System.IO.File.ReadAllLines(LMIRpath + "LMIR" + LMIRtmpIDn + ".tmp\\session.log"));


                        // The catch is reached only when the existence check or the move threw. If
                        // reading session.log also throws, that exception leaves the catch and
                        // reaches the outer handler, which ends the search.
                        foreach (string line in lmirTmpFile)
                        {
                            if (line.Contains("TechnicianID="))
                            {
                                // Keeps everything after the 13 characters of "TechnicianID=". For
                                // example, "x TechnicianID=123" gives "123", and the first
                                // matching line wins.
                                LMIRtmpID = line.Substring(line.IndexOf("TechnicianID=") + 13);
                                break;
                            }

                        }


                    }
                    if (LMIRtmpID != "Unknown")  //Keep looping through temp LMIR directories until one can be moved and opened.
                    {
                        break;

                    }

                    cnt++;
                } //while
                if (LMIRtmpID != "Unknown")
                {

                    // Swaps known technician IDs for display labels before logging. An ID not in
                    // this list is logged as the raw number.
                    LMIRtmpID = LMIRtmpID.Replace("10952435", "Admin")
                        .Replace("10842799", "ALEX GREEN")
                        .Replace("10142802", "DEVELOPMENT")
                        .Replace("10842855", "SAM TURNER")
                        .Replace("10842831", "CHRIS WARD")
                        .Replace("10842857", "PAT HUGHES")
                        .Replace("15569267", "ROBIN HALE")
                        .Replace("17422470", "TERRY NASH")
                        .Replace("17422469", "KIM FOSTER")
                        .Replace("17422458", "JORDAN PRICE")
                        .Replace("15301079", "CASEY MOORE")
                        .Replace("15569355", "DREW PARKER")
                        .Replace("10842870", "RILEY SHAW")
                        .Replace("10842881", "MORGAN LANE")
                        .Replace("17422471", "QA")
                        .Replace("10842860", "TAYLOR REED")
                        .Replace("10842889", "JAMIE COX")
                        .Replace("10842839", "AVERY BELL")
                        .Replace("15569267", "QUINN HART")
                        .Replace("17422458", "REESE WEBB")
                        .Replace("10842870", "FINLEY STONE");

                    // Sent with returnToDash, so the ID or its label appears in the report.
                    Logging("LMI ID", LMIRtmpID, true, true);

                }




            }
            catch (Exception Err)
            {
                // Any failure, including an unreadable session.log, is logged with success true,
                // so a missing or locked session never fails the run.
                Logging("LMI ID", Err.Message, true);
            }
        }

        #endregion


        #region get NatCode ClinSysId userName etc...
        /// <summary>
        /// Finds the clinical system ID in three tiers: ApUtilityConfig.ini always, then
        /// SQSHosts.ini and then marker folders, each only while ClinSysID is still 0. Within a
        /// file the last clinicalsystemsid= line wins. A final 0 is logged as a failure, which
        /// fails the run, but Update_Load still continues and skips the system-specific work.
        /// </summary>
        private void getClinSys()
        {
            ClinSysID = 0;
            string filePath = "unknown";


            filePath = ApUtilityConfig_ini_location;
            try
            {
                if (File.Exists(filePath))
                {
                    string line;
                    using (System.IO.StreamReader file = new System.IO.StreamReader(filePath))
                    while ((line = file.ReadLine()) != null)
                    {
                        if (line.ToLower().Contains("clinicalsystemsid="))
                        {
                            // Removes the key and parses the rest. "ClinicalSystemsID=27" gives
                            // 27, and int.Parse accepts surrounding spaces. Any other text makes
                            // it throw, which jumps to the catch, stops reading that file and
                            // keeps any value found on earlier lines.
                            ClinSysID = int.Parse(line.ToLower().Replace("clinicalsystemsid=", ""));
                        }
                    }
                    if (ClinSysID == 0)
                    {
                        Logging("ClinSysID", "Not found in " + filePath, true);
                    }
                    else
                    {
                        Logging("ClinSysID", "Obtained from " + filePath, true);
                    }
                }
                else
                {
                    Logging("ClinSysID", "Could not obtain from " + filePath + " - file not found", true);
                }
            }
            catch (Exception err)
            {
                Logging("ClinSysID", "Could not obtain from " + filePath + " - " + err.Message, true);
            }


            // From qateam
            filePath = SQSHosts_ini_location;
            try
            {
                // Read only when the first file gave nothing. On the 21/25 path, createSQSHostsIni
                // rewrites this file with ClinicalSystemsid=21.
                if (ClinSysID == 0)
                {

                    if (File.Exists(filePath))
                    {
                        string line;
                        using (System.IO.StreamReader file = new System.IO.StreamReader(filePath))
                        while ((line = file.ReadLine()) != null)
                        {
                            if (line.ToLower().Contains("clinicalsystemsid="))
                            {
                                ClinSysID = int.Parse(line.ToLower().Replace("clinicalsystemsid=", ""));
                            }
                        }
                        if (ClinSysID == 0)
                        {
                            Logging("ClinSysID", "Not found in " + filePath, true);
                        }
                        else
                        {
                            Logging("ClinSysID", "Obtained from " + filePath, true);
                        }
                    }
                    else
                    {
                        Logging("ClinSysID", "Could not obtain from " + filePath + " - file not found", true);
                    }

                }
            }
            catch (Exception err)
            {
                Logging("ClinSysID", "Could not obtain from " + filePath + " - " + err.Message, true);
            }

            //From OS
            if (ClinSysID == 0)
            {
                // The marker folders are checked in a fixed order, and each match overwrites the
                // previous one, so when several exist the last match in this list wins. With the
                // first and third folders both present, the ID is 27.
                if (Directory.Exists("C:\\EvmeriaShared\\SelvoTo\\999EMISWEB"))
                {
                    ClinSysID = 21;
                }
                if (Directory.Exists("C:\\EvmeriaShared\\SelvoTo\\999TPPSYSTMONE"))
                {
                    ClinSysID = 19;
                }
                if (Directory.Exists("C:\\EvmeriaShared\\SelvoTo\\999IM1WEB"))
                {
                    ClinSysID = 27;
                }
                if (Directory.Exists("C:\\EvmeriaShared\\SelvoTo\\999IPSVISION"))
                {
                    ClinSysID = 9;
                }
                if (Directory.Exists("C:\\EvmeriaShared\\SelvoTo\\999IM1IPSVISION"))
                {
                    ClinSysID = 28;
                }
                if (ClinSysID == 0)
                {
                    Logging("ClinSysID", "Not found using directory", true);
                }
                else
                {
                    Logging("ClinSysID", "Obtained from directory", true);
                }
            }

            // A failure here clears Result but does not stop the run. With ID 0, Update_Load skips
            // every clinical-system branch.
            if (ClinSysID == 0)
            {
                Logging("ClinSysID", ClinSysID.ToString(), false, true);
            }
            else
            {
                Logging("ClinSysID", ClinSysID.ToString(), true);
            }

        }

        /// <summary>
        /// Tries Evmeria.ini with "practice code=", then APSClient.ini and SQSHosts.ini with
        /// "practice_code=". Each is read only while NatCode is still "unknown". "unknown" is the
        /// not-found marker, so a file that literally holds that value counts as not found. If
        /// nothing is found, that is logged as a failure.
        /// </summary>
        void getNatCode()
        {
            NatCode = "unknown";
            string filePath = "unknown";

            //SelvoTo\\Evmeria.ini
            filePath = Evmeria_ini_location;

            try
            {
                if (File.Exists(filePath))
                {
                    string line;

                    System.IO.StreamReader file = new System.IO.StreamReader(filePath);
                    while ((line = file.ReadLine()) != null)
                    {
                        if (line.ToLower().Contains("practice code="))
                        {
                            // Keeps everything after the key, lowercased, including any spaces,
                            // and the last matching line wins. For example, "Practice Code=A12345"
                            // gives "a12345", which is uppercased only at the end.
                            NatCode = line.ToLower().Replace("practice code=", "");
                        }
                    }
                    file.Close();

                    if (NatCode == "unknown")
                    {
                        Logging("getNatCode", "Not found in " + filePath, true);
                    }
                    else
                    {
                        Logging("getNatCode", "Obtained from " + filePath, true);
                    }
                }
                else
                {
                    Logging("getNatCode", "Could not obtain from " + filePath + " - file not found", true);
                }
            }
            catch (Exception err)
            {
                Logging("NatCode", "Could not read " + filePath + " - " + err.Message, true);
            }


            if (NatCode == "unknown")
            {
                filePath = APSClient_ini_location;
                try
                {
                    if (File.Exists(filePath))
                    {
                        string line;

                        System.IO.StreamReader file = new System.IO.StreamReader(filePath);
                        while ((line = file.ReadLine()) != null)
                        {
                            if (line.ToLower().Contains("practice_code="))
                            {
                                // APSClient.ini and SQSHosts.ini use an underscore in the key,
                                // unlike the space used in the first file.
                                NatCode = line.ToLower().Replace("practice_code=", "");
                            }
                        }
                        file.Close();
                        if (NatCode == "unknown")
                        {
                            Logging("getNatCode", "Not found in " + filePath, true);
                        }
                        else
                        {
                            Logging("getNatCode", "Obtained from " + filePath, true);
                        }
                    }
                    else
                    {
                        Logging("getNatCode", "Could not obtain from " + filePath + " - file not found", true);
                    }
                }
                catch (Exception err)
                {
                    Logging("NatCode", "Could not read " + filePath + " - " + err.Message, true);
                }

            }

            //Otherwise let's look in SQSHost.ini
            if (NatCode == "unknown")
            {
                filePath = SQSHosts_ini_location;

                try
                {
                    if (File.Exists(filePath))
                    {
                        string line;

                        System.IO.StreamReader file = new System.IO.StreamReader(filePath);
                        while ((line = file.ReadLine()) != null)
                        {
                            if (line.ToLower().Contains("practice_code="))
                            {
                                NatCode = line.ToLower().Replace("practice_code=", "");
                            }
                        }
                        file.Close();
                        if (NatCode == "unknown")
                        {
                            Logging("getNatCode", "Not found in " + filePath, true);
                        }
                        else
                        {
                            Logging("getNatCode", "Obtained from " + filePath, true);
                        }
                    }
                    else
                    {
                        Logging("getNatCode", "Could not obtain from " + filePath + " - file not found", true);
                    }
                }
                catch (Exception err)
                {
                    Logging("NatCode", "Could not read " + filePath + " - " + err.Message, true);
                }
            }


            if (NatCode == "unknown")
            {
                // Logged with success false, so a missing practice code fails the run. The text
                // "unknown" is still what gets sent as the practice code.
                Logging("NatCode", NatCode, false, true);
            }
            else
            {
                //Make sure NatCode is all caps
                NatCode = NatCode.ToUpper();
                Logging("NatCode", NatCode, true);
            }

        }

        /// <summary>
        /// Fills userName from the process's user and adds it to the report. If reading it throws,
        /// the field becomes "ERROR".
        /// </summary>
        void getUserName()
        {
            userName = "Unknown";
            try
            {
                userName = Environment.UserName;
                Logging("UserName", userName, true, true);
            }
            catch (Exception e)
            {
                Logging("UserName", e.Message, true);
                userName = "ERROR";
            }

        }

        /// <summary>
        /// Same pattern as getUserName, for the machine name.
        /// </summary>
        void getMachineName()
        {
            machineName = "Unknown";
            try
            {
                machineName = Environment.MachineName;
                Logging("machineName", machineName, true, true);
            }
            catch (Exception e)
            {
                Logging("machineName", e.Message, true);
                machineName = "ERROR";
            }

        }

        #endregion


        /// <summary>
        /// Replaces the regulator's DLLs and EXE in the EDT folder with copies embedded in the
        /// resources. Each file gets the same three steps: removeFile clears the old copy,
        /// WriteAllBytes writes the new one, and on error a short code is added to fileFailures.
        /// Thirteen common files are always written, then the set for 27 or for 19/22/23. If the
        /// EDT folder is missing, only the two location lines are logged.
        /// </summary>
        void writeOutAllDllsExes()
        {
            try
            {
                string outputDir = "C:\\Program Files (x86)\\Selvoto\\EDT";
                string outputDirTMP = "C:\\Program Files (x86)\\Selvoto\\EDT\\_TEMP";
                Logging("Write out location", outputDir, true);
                Logging("Write out TEMP location", outputDirTMP, true);
                if (Directory.Exists(outputDir))
                {
                    string fileFailures = "";
                    int fileFailCount = 0;
                    string currentFile = "none";
                    // Grants the current user full control before any file is moved or written,
                    // and does the same for the temp folder below.
                    folderPermissions(outputDir, "EDTDirPerm");
                    if (Directory.Exists(outputDirTMP))
                    {
                        Logging("outputDirTMP", "Directory already exists: " + outputDirTMP, true);
                        folderPermissions(outputDirTMP, "EDTDirPermTMP");
                    }
                    else
                    {
                        Directory.CreateDirectory(outputDirTMP);
                        folderPermissions(outputDirTMP, "EDTDirPermTMP");
                    }

                    //remove old TMP file first to avoid clash with same named, different version files
                    deleteEvmeriaTMPfiles(outputDirTMP);

                    // dlls first
                    Logging("Dlls", "Common dlls to follow", true);

                    // Codes C1 to C13 follow this list in order, and E1 to E8 and T1 to T3 follow
                    // the two system lists. A summary like "C2.C9." points to the second and ninth
                    // common files.
                    currentFile = "Evmeria.Lornelin.IM1.BaseCommon.dll";
                    removeFile(currentFile, outputDir, outputDirTMP);
                    try
                    {
                        // The write succeeds only if removeFile got the old file out of the way,
                        // or if it was never there. A locked file that could be neither moved,
                        // deleted nor renamed makes this throw.
                        File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_Lornelin_IM1_BaseCommon);
                    }
                    catch (Exception err)
                    {
                        Logging("Write out " + currentFile, err.Message, false);
                        fileFailCount++;
                        fileFailures += "C1.";
                    }
                    currentFile = "Evmeria.Lornelin.IM1.BaseControl.dll";
                    removeFile(currentFile, outputDir, outputDirTMP);
                    try
                    {
                        File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_Lornelin_IM1_BaseControl);
                    }
                    catch (Exception err)
                    {
                        Logging("Write out " + currentFile, err.Message, false);
                        fileFailCount++;
                        fileFailures += "C2.";
                    }
                    currentFile = "Evmeria.Lornelin.IM1.Ping.Control.dll";
                    removeFile(currentFile, outputDir, outputDirTMP);
                    try
                    {
                        File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_Lornelin_IM1_Ping_Control);
                    }
                    catch (Exception err)
                    {
                        Logging("Write out " + currentFile, err.Message, false);
                        fileFailCount++;
                        fileFailures += "C3.";
                    }
                    currentFile = "Evmeria.Lornelin.IM1.SystemMonitor.Control.dll";
                    removeFile(currentFile, outputDir, outputDirTMP);
                    try
                    {
                        File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_Lornelin_IM1_SystemMonitor_Control);
                    }
                    catch (Exception err)
                    {
                        Logging("Write out " + currentFile, err.Message, false);
                        fileFailCount++;
                        fileFailures += "C4.";
                    }
                    currentFile = "Evmeria.Lornelin.Service.CommonData.dll";
                    removeFile(currentFile, outputDir, outputDirTMP);
                    try
                    {
                        File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_Lornelin_Service_CommonData);
                    }
                    catch (Exception err)
                    {
                        Logging("Write out " + currentFile, err.Message, false);
                        fileFailCount++;
                        fileFailures += "C5.";
                    }
                    currentFile = "Evmeria.Lornelin.Service.Control.dll";
                    removeFile(currentFile, outputDir, outputDirTMP);
                    try
                    {
                        File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_Lornelin_Service_Control);
                    }
                    catch (Exception err)
                    {
                        Logging("Write out " + currentFile, err.Message, false);
                        fileFailCount++;
                        fileFailures += "C6.";
                    }
                    currentFile = "Evmeria.Lornelin.Service.DataAccess.dll";
                    removeFile(currentFile, outputDir, outputDirTMP);
                    try
                    {
                        File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_Lornelin_Service_DataAccess);
                    }
                    catch (Exception err)
                    {
                        Logging("Write out " + currentFile, err.Message, false);
                        fileFailCount++;
                        fileFailures += "C7.";
                    }
                    currentFile = "Evmeria.Lornelin.Service.Logging.dll";
                    removeFile(currentFile, outputDir, outputDirTMP);
                    try
                    {
                        File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_Lornelin_Service_Logging);
                    }
                    catch (Exception err)
                    {
                        Logging("Write out " + currentFile, err.Message, false);
                        fileFailCount++;
                        fileFailures += "C8.";
                    }
                    currentFile = "Evmeria.Lornelin.Service.Regulator.exe";
                    removeFile(currentFile, outputDir, outputDirTMP);
                    try
                    {
                        File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_Lornelin_Service_Regulator);
                    }
                    catch (Exception err)
                    {
                        Logging("Write out " + currentFile, err.Message, false);
                        fileFailCount++;
                        fileFailures += "C9.";
                    }
                    currentFile = "Evmeria.Lornelin.Regulator.ServiceReference.dll";
                    removeFile(currentFile, outputDir, outputDirTMP);
                    try
                    {
                        File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_Lornelin_Regulator_ServiceReference);
                    }
                    catch (Exception err)
                    {
                        Logging("Write out " + currentFile, err.Message, false);
                        fileFailCount++;
                        fileFailures += "C10.";
                    }
                    currentFile = "Evmeria.Lornelin.Regulator.SourceManager.Controller.dll";
                    removeFile(currentFile, outputDir, outputDirTMP);
                    try
                    {
                        File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_Lornelin_Regulator_SourceManager_Controller);
                    }
                    catch (Exception err)
                    {
                        Logging("Write out " + currentFile, err.Message, false);
                        fileFailCount++;
                        fileFailures += "C11.";
                    }
                    currentFile = "Evmeria.Lornelin.IM1.AllSystem.DataManager.dll";
                    removeFile(currentFile, outputDir, outputDirTMP);
                    try
                    {
                        File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_Lornelin_IM1_AllSystem_DataManager);
                    }
                    catch (Exception err)
                    {
                        Logging("Write out " + currentFile, err.Message, false);
                        fileFailCount++;
                        fileFailures += "C12.";
                    }
                    currentFile = "Evmeria.Lornelin.IM1.SystemMonitor.Common.dll";
                    removeFile(currentFile, outputDir, outputDirTMP);
                    try 
                    {
                        File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_Lornelin_IM1_SystemMonitor_Common);
                    } 
                    catch (Exception err) 
                    {
                        Logging("Write out " + currentFile, err.Message, false);
                        fileFailCount++;
                        fileFailures += "C13.";
                    }
                   

                    //Common dlls complete

                    Logging("Dlls", "Common dlls Complete", true);

                    // System-specific files are added on top of the common set. Any ID other than
                    // 27 and 19/22/23 gets only the common files.
                    if (ClinSysID == 27)
                    {
                        Logging("Dlls", "EMIS dlls to follow", true);
                        currentFile = "Evmeria.Lornelin.IM1.EMIS.BulkDataLoader.dll";
                        removeFile(currentFile, outputDir, outputDirTMP);
                        try
                        {
                            File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_Lornelin_IM1_EMIS_BulkDataLoader);
                        }
                        catch (Exception err)
                        {
                            Logging("Write out " + currentFile, err.Message, false);
                            fileFailCount++;
                            fileFailures += "E1.";
                        }
                        currentFile = "Evmeria.Lornelin.IM1.EMIS.Common.dll";
                        removeFile(currentFile, outputDir, outputDirTMP);
                        try
                        {
                            File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_Lornelin_IM1_EMIS_Common);
                        }
                        catch (Exception err)
                        {
                            Logging("Write out " + currentFile, err.Message, false);
                            fileFailCount++;
                            fileFailures += "E2.";
                        }

                        currentFile = "Evmeria.Lornelin.IM1.EMIS.Control.dll";
                        removeFile(currentFile, outputDir, outputDirTMP);
                        try
                        {
                            File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_Lornelin_IM1_EMIS_Control);
                        }
                        catch (Exception err)
                        {
                            Logging("Write out " + currentFile, err.Message, false);
                            fileFailCount++;
                            fileFailures += "E3.";
                        }

                        currentFile = "Evmeria.Lornelin.IM1.EMIS.KeyDeliveryClient.dll";
                        removeFile(currentFile, outputDir, outputDirTMP);
                        try
                        {
                            File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_Lornelin_IM1_EMIS_KeyDeliveryClient);
                        }
                        catch (Exception err)
                        {
                            Logging("Write out " + currentFile, err.Message, false);
                            fileFailCount++;
                            fileFailures += "E4.";
                        }

                        currentFile = "Evmeria.Lornelin.IM1.EMIS.KeyDeliveryClient.XmlSerializers.dll";
                        removeFile(currentFile, outputDir, outputDirTMP);
                        try
                        {
                            File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_Lornelin_IM1_EMIS_KeyDeliveryClient_XmlSerializers);
                        }
                        catch (Exception err)
                        {
                            Logging("Write out " + currentFile, err.Message, false);
                            fileFailCount++;
                            fileFailures += "E5.";
                        }
                        currentFile = "Evmeria.Lornelin.IM1.EMIS.Obfuscation.dll";
                        removeFile(currentFile, outputDir, outputDirTMP);
                        try
                        {
                            File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_Lornelin_IM1_EMIS_Obfuscation);
                        }
                        catch (Exception err)
                        {
                            Logging("Write out " + currentFile, err.Message, false);
                            fileFailCount++;
                            fileFailures += "E6.";
                        }
                        currentFile = "BouncyCastle.Crypto.dll";
                        removeFile(currentFile, outputDir, outputDirTMP);
                        try
                        {
                            File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.BouncyCastle_Crypto);
                        }
                        catch (Exception err)
                        {
                            Logging("Write out " + currentFile, err.Message, false);
                            fileFailCount++;
                            fileFailures += "E7.";
                        }
                        currentFile = "GpgApi.dll";
                        removeFile(currentFile, outputDir, outputDirTMP);
                        try
                        {
                            File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.GpgApi);
                        }
                        catch (Exception err)
                        {
                            Logging("Write out " + currentFile, err.Message, false);
                            fileFailCount++;
                            fileFailures += "E8.";
                        }
                        
                       

                        //EMIS dlls complete
                        Logging("Dlls", "EMIS dlls Complete", true);
                    }


                    if (ClinSysID == 19 || ClinSysID == 22 || ClinSysID == 23) // TPP
                    {
                        Logging("Dlls", "TPP dlls to follow", true);
                        currentFile = "Evmeria.Lornelin.IM1.TPP.BulkDataLoader.dll";
                        removeFile(currentFile, outputDir, outputDirTMP);
                        try
                        {
                            File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_Lornelin_IM1_TPP_BulkDataLoader);
                        }
                        catch (Exception err)
                        {
                            Logging("Write out " + currentFile, err.Message, false);
                            fileFailCount++;
                            fileFailures += "T1.";
                        }
                        currentFile = "Evmeria.Lornelin.IM1.TPP.Common.dll";
                        removeFile(currentFile, outputDir, outputDirTMP);
                        try
                        {
                            File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_Lornelin_IM1_TPP_Common);
                        }
                        catch (Exception err)
                        {
                            Logging("Write out " + currentFile, err.Message, false);
                            fileFailCount++;
                            fileFailures += "T2.";
                        }

                        currentFile = "Evmeria.Lornelin.IM1.TPP.Control.dll";
                        removeFile(currentFile, outputDir, outputDirTMP);
                        try
                        {
                            File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_Lornelin_IM1_TPP_Control);
                        }
                        catch (Exception err)
                        {
                            Logging("Write out " + currentFile, err.Message, false);
                            fileFailCount++;
                            fileFailures += "T3.";
                        }

                        //TPP dlls complete
                        Logging("Dlls", "TPP dlls Complete", true);
                    }

                  


                    //remove TMP file finally to avoid clash with same named, different version files
                    deleteEvmeriaTMPfiles(outputDirTMP);



                    // The count and codes go into the report as one failure line. For example, two
                    // failures send "writeOutAllDllsExes(2 file(s) failed): C4.E2.".
                    if (fileFailCount > 0)
                    {
                        Logging("writeOutAllDllsExes(" + fileFailCount + " file(s) failed)", fileFailures, false, true);
                    }
                    else
                    {
                        Logging("writeOutAllDllsExes", "SUCCESS", true, true);
                    }

                }

            }
            catch (Exception err)
            {
                // Catches failures outside the per-file blocks, such as creating the _TEMP folder,
                // and fails the run.
                Logging("writeOutAllDllsExes", err.Message, false, true);
            }

        }


        /// <summary>
        /// Uses the x86 LETO folder when it exists, otherwise the Program Files one. Called while
        /// the Evmeria Leto service is stopped. Per-file errors are logged with success true, so
        /// they appear in the report but leave Result unchanged.
        /// </summary>
        void writeOutLETODllsExes()
        {
            try
            {
                string outputDir = "C:\\Program Files\\Evmeria Medical Systems Ltd\\EvmeriaLeto";

                if (Directory.Exists("C:\\Program Files (x86)\\Evmeria Medical Systems Ltd\\EvmeriaLeto"))
                {
                    outputDir = "C:\\Program Files (x86)\\Evmeria Medical Systems Ltd\\EvmeriaLeto";
                }

                // _Temp is created only inside a folder that exists. removeFile moves in-use files
                // there.
                if (Directory.Exists(outputDir) && !Directory.Exists(outputDir + "\\_Temp"))
                {
                    Directory.CreateDirectory(outputDir + "\\_Temp");
                }

                Logging("Write out location", outputDir, true);
                // Runs before the existence check below. On a missing folder, folderPermissions
                // only logs a warning and the branch below reports the error.
                folderPermissions(outputDir, "EvmeriaLetoDirPerm");
                if (Directory.Exists(outputDir))
                {
                   
                    // Each file is logged as SUCCESS or ERROR with returnToDash, so every file
                    // name and its outcome appear in the report.
                    string currentFile = "Evmeria.ACS.Loader.CyvaVan.dll";
                    removeFile(currentFile, outputDir, outputDir + "\\_Temp");
                    try
                    {
                        File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_ACS_Loader_CyvaVan);
                        Logging("writeOutLETODllsExes", "SUCCESS " + currentFile, true, true);
                    }
                    catch (Exception err)
                    {
                        Logging("writeOutLETODllsExes", "ERROR " + err.Message, true, true);
                    }

                    currentFile = "Evmeria.ACS.Reporting.Service.dll";
                    removeFile(currentFile, outputDir, outputDir + "\\_Temp");
                    try
                    {
                        File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_ACS_Reporting_Service);
                        Logging("writeOutLETODllsExes", "SUCCESS " + currentFile, true, true);
                    }
                    catch (Exception err)
                    {
                        Logging("writeOutLETODllsExes", "ERROR " + err.Message, true, true);
                    }

                    currentFile = "Evmeria.API.ACS.Core.dll";
                    removeFile(currentFile, outputDir, outputDir + "\\_Temp");
                    try
                    {
                        File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_API_ACS_Core);
                        Logging("writeOutLETODllsExes", "SUCCESS " + currentFile, true, true);
                    }
                    catch (Exception err)
                    {
                        Logging("writeOutLETODllsExes", "ERROR " + err.Message, true, true);
                    }

                    currentFile = "Evmeria.API.ACS.dll";
                    removeFile(currentFile, outputDir, outputDir + "\\_Temp");
                    try
                    {
                        File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_API_ACS);
                        Logging("writeOutLETODllsExes", "SUCCESS " + currentFile, true, true);
                    }
                    catch (Exception err)
                    {
                        Logging("writeOutLETODllsExes", "ERROR " + err.Message, true, true);
                    }

                    currentFile = "Evmeria.API.AllSystem.Common.dll";
                    removeFile(currentFile, outputDir, outputDir + "\\_Temp");
                    try
                    {
                        File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_API_AllSystem_Common);
                        Logging("writeOutLETODllsExes", "SUCCESS " + currentFile, true, true);
                    }
                    catch (Exception err)
                    {
                        Logging("writeOutLETODllsExes", "ERROR " + err.Message, true, true);
                    }

                    currentFile = "Evmeria.API.EMIS.Common.dll";
                    removeFile(currentFile, outputDir, outputDir + "\\_Temp");
                    try
                    {
                        File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_API_EMIS_Common);
                        Logging("writeOutLETODllsExes", "SUCCESS " + currentFile, true, true);
                    }
                    catch (Exception err)
                    {
                        Logging("writeOutLETODllsExes", "ERROR " + err.Message, true, true);
                    }

                    currentFile = "Evmeria.API.EMIS.WEB.dll";
                    removeFile(currentFile, outputDir, outputDir + "\\_Temp");
                    try
                    {
                        File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_API_EMIS_WEB);
                        Logging("writeOutLETODllsExes", "SUCCESS " + currentFile, true, true);
                    }
                    catch (Exception err)
                    {
                        Logging("writeOutLETODllsExes", "ERROR " + err.Message, true, true);
                    }

                    currentFile = "Evmeria.EMISReporting.Core.dll";
                    removeFile(currentFile, outputDir, outputDir + "\\_Temp");
                    try
                    {
                        File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_EMISReporting_Core);
                        Logging("writeOutLETODllsExes", "SUCCESS " + currentFile, true, true);
                    }
                    catch (Exception err)
                    {
                        Logging("writeOutLETODllsExes", "ERROR " + err.Message, true, true);
                    }

                    currentFile = "Evmeria.EmisWeb.Data.DatabaseObjectHelpers.dll";
                    removeFile(currentFile, outputDir, outputDir + "\\_Temp");
                    try
                    {
                        File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_EmisWeb_Data_DatabaseObjectHelpers);
                        Logging("writeOutLETODllsExes", "SUCCESS " + currentFile, true, true);
                    }
                    catch (Exception err)
                    {
                        Logging("writeOutLETODllsExes", "ERROR " + err.Message, true, true);
                    }

                    currentFile = "Evmeria.EmisWeb.Data.ExternalTableLoader.dll";
                    removeFile(currentFile, outputDir, outputDir + "\\_Temp");
                    try
                    {
                        File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_EmisWeb_Data_ExternalTableLoader);
                        Logging("writeOutLETODllsExes", "SUCCESS " + currentFile, true, true);
                    }
                    catch (Exception err)
                    {
                        Logging("writeOutLETODllsExes", "ERROR " + err.Message, true, true);
                    }

                    currentFile = "Evmeria.EmisWeb.Data.Perparation.ExternalTableBuilder.dll";
                    removeFile(currentFile, outputDir, outputDir + "\\_Temp");
                    try
                    {
                        File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_EmisWeb_Data_Perparation_ExternalTableBuilder);
                        Logging("writeOutLETODllsExes", "SUCCESS " + currentFile, true, true);
                    }
                    catch (Exception err)
                    {
                        Logging("writeOutLETODllsExes", "ERROR " + err.Message, true, true);
                    }

                    currentFile = "Evmeria.EmisWeb.Data.Perparation.Xml.dll";
                    removeFile(currentFile, outputDir, outputDir + "\\_Temp");
                    try
                    {
                        File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_EmisWeb_Data_Perparation_Xml);
                        Logging("writeOutLETODllsExes", "SUCCESS " + currentFile, true, true);
                    }
                    catch (Exception err)
                    {
                        Logging("writeOutLETODllsExes", "ERROR " + err.Message, true, true);
                    }

                    currentFile = "Evmeria.EmisWeb.Logging.dll";
                    removeFile(currentFile, outputDir, outputDir + "\\_Temp");
                    try
                    {
                        File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.Evmeria_EmisWeb_Logging);
                        Logging("writeOutLETODllsExes", "SUCCESS " + currentFile, true, true);
                    }
                    catch (Exception err)
                    {
                        Logging("writeOutLETODllsExes", "ERROR " + err.Message, true, true);
                    }

                    currentFile = "EvmeriaEMISReporting.API.dll";
                    removeFile(currentFile, outputDir, outputDir + "\\_Temp");
                    try
                    {
                        File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.EvmeriaEMISReporting_API);
                        Logging("writeOutLETODllsExes", "SUCCESS " + currentFile, true, true);
                    }
                    catch (Exception err)
                    {
                        Logging("writeOutLETODllsExes", "ERROR " + err.Message, true, true);
                    }

                    currentFile = "EvmeriaEMISService.exe";
                    removeFile(currentFile, outputDir, outputDir + "\\_Temp");
                    try
                    {
                        File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.EvmeriaEMISService1);
                        Logging("writeOutLETODllsExes", "SUCCESS " + currentFile, true, true);
                    }
                    catch (Exception err)
                    {
                        Logging("writeOutLETODllsExes", "ERROR " + err.Message, true, true);
                    }

                    currentFile = "VelroViaTestBed.API.dll";
                    removeFile(currentFile, outputDir, outputDir + "\\_Temp");
                    try
                    {
                        File.WriteAllBytes(outputDir + "\\" + currentFile, Properties.Resources.VelroViaTestBed_API);
                        Logging("writeOutLETODllsExes", "SUCCESS " + currentFile, true, true);
                    }
                    catch (Exception err)
                    {
                        Logging("writeOutLETODllsExes", "ERROR " + err.Message, true, true);
                    }



                }
                else
                {
                    // Only a missing folder, or an exception outside the per-file blocks, fails
                    // the run in this method.
                    Logging("writeOutLETODllsExes", "ERROR EvmeriaLeto folder does not exist", false, true);
                }
            

            }
            catch (Exception err)
            {
                Logging("writeOutLETODllsExes", err.Message, false, true);
            }

        }

        void writeOutINPSLANDllsExes()
        {

            try
            {
            }
            catch (Exception err)
            {
                Logging("writeOutINPSLANDllsExes", err.Message, false, true);
            }

        }

       
        /// <summary>
        /// Clears the way for a new copy of currentFile in outputDir with three separate attempts,
        /// each ignoring its own error: move it into the temp folder, delete it, then rename it to
        /// .DELETE-ME. Once one attempt removes the file, the later ones find nothing at the
        /// original path. Files left in the temp folder are removed later by deleteEvmeriaTMPfiles.
        /// </summary>
        void removeFile(string currentFile, string outputDir, string outputDirTMP)
        {
            //For some reason some files in use are allowing a move to TMP, but disallowing a delete. 

            try
            {
                // File.Move throws when a file with that name is already in the temp folder or the
                // source is missing. The delete and the rename below are the fallbacks.
                File.Move(outputDir + "\\" + currentFile, outputDirTMP + "\\" + currentFile);
            }
            catch
            {

            }  //it's ok if this fails.
            try
            {
                File.Delete(outputDir + "\\" + currentFile);
            }
            catch
            { }

            try
            {
                // Renaming can succeed on an in-use file that could not be deleted, which still
                // frees the original name for the new copy.
                File.Move(outputDir + "\\" + currentFile, outputDir + "\\" + currentFile + ".DELETE-ME");
            }
            catch
            {

            } //it's ok if this fails
        }

        /// <summary>
        /// Installs an MSI silently for all users without rebooting and waits for msiexec to exit.
        /// The exit code is not read, so SUCCESS means msiexec finished.
        /// </summary>
        void RunInstallMSI(string MSIPath)
        {
            try
            {
                Logging("Installing MSI", MSIPath, true);

                using (Process myProcess = new Process())
                {
                    myProcess.StartInfo.FileName = "msiexec.exe";
                    myProcess.StartInfo.Arguments = string.Format(" /qn /i \"{0}\" ALLUSERS=1 /norestart", MSIPath);
                    myProcess.Start();
                    myProcess.WaitForExit();
                }
                Logging("MSI", "SUCCESS " + MSIPath, true, true);

            }
            catch (Exception Err)
            {
                Logging("MSI", "ERROR " + MSIPath + " " + Err.Message, false, true);
            }

        }

        void executeSQL(string connectionString, string queryString, string queryDescrip)
        {

            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    SqlCommand cmd = new SqlCommand(queryString, conn);
                    // AddWithValue binds NatCode as a string, for example "A12345". Statements
                    // that do not name the parameter get none.
                    if (queryString.Contains("@NatCode")) cmd.Parameters.AddWithValue("@NatCode", NatCode);
                    cmd.Connection.Open();
                    cmd.ExecuteNonQuery();
                }
                Logging("SQL", "SUCCESS " + queryDescrip, true, true);

            }
            catch (Exception err)
            {
                if (queryString.ToUpper().Contains("CREATE PROCEDURE") || queryDescrip.ToUpper().Contains("CREATELOGIN_NTAUTHORITYSYSTEM") || queryDescrip.ToUpper().Contains("CREATEUSER_NTAUTHORITYSYSTEM"))
                {
                    Logging("SQL", "Warning " + queryDescrip + " " + err.Message, true, true);
                }
                else
                {
                    Logging("SQL", "ERROR " + queryDescrip + " " + err.Message, false, true);
                }
            }

        }

        /// <summary>
        /// Runs a query with ExecuteScalar and logs the first column of the first row as
        /// "description=value". When the query returns no row, the scalar is null and the ToString
        /// call throws, so that case is logged as an ERROR failure.
        /// </summary>
        void executeSQLwithResult(string connectionString, string queryString, string queryDescrip)
        {

            try
            {
                string queryResult = "no result";
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    SqlCommand cmd = new SqlCommand(queryString, conn);
                    cmd.Connection.Open();
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = queryString;
                    // For the FOR XML PATH query the scalar is the whole concatenated string, for
                    // example "SourceA:2,SourceB:4,".
                    queryResult = cmd.ExecuteScalar().ToString();
                }
                // Only the DIRECTORY result is used later; checkDirSize reads it. The other
                // results only appear in the log and the report.
                if (queryDescrip == "SQL_Check_DIRECTORY") SourceConfigDirValue = queryResult;
                Logging("SQLresult", queryDescrip + "=" + queryResult, true, true);

            }
            catch (Exception err)
            {

                Logging("SQLresult", "ERROR " + queryDescrip + ": " + err.Message, false, true);
            }

        }


        /// <summary>
        /// Picks the instance by which SQL Server folder exists: APOLLOMED (version 11, then 10)
        /// before SQLEXPRESS, with EvmeriaMed as the fallback. The database is always EDTV2. The
        /// string is rebuilt on every call, so the folder checks run once per query.
        /// </summary>
        string SQL_IM1_ConnectionString()
        {
            string sqlInstanceName = "unknown";

            if (Directory.Exists("C:\\Program Files\\Microsoft SQL Server\\MSSQL11.APOLLOMED"))
            {
                sqlInstanceName = "EvmeriaMed";
            }
            else if (Directory.Exists("C:\\Program Files\\Microsoft SQL Server\\MSSQL10.APOLLOMED"))
            {
                sqlInstanceName = "EvmeriaMed";
            }
            else if (Directory.Exists("C:\\Program Files\\Microsoft SQL Server\\MSSQL11.SQLEXPRESS"))
            {
                sqlInstanceName = "SQLEXPRESS";
            }
            else if (Directory.Exists("C:\\Program Files\\Microsoft SQL Server\\MSSQL10.SQLEXPRESS"))
            {
                sqlInstanceName = "SQLEXPRESS";
            }
            else
            {
                sqlInstanceName = "EvmeriaMed";
            }



            return ("Server=." + "\\" + sqlInstanceName + ";Database=EDTV2;User Id=sa;Password=<sa-password>;");

        }

        /// <summary>
        /// Looks up the metrics source through ControlSource, Loader and LoaderType. When found, it
        /// deletes and re-inserts the test address and port rows so each exists once. The INSERTs
        /// list values by position, so they depend on SourceConfiguration's columns being name,
        /// value, source ID in that order.
        /// </summary>
        string SQL_IM1_UpdateMetrics_Configuration()
        {
            return ("declare @TargetSourceID int set @TargetSourceID = null SELECT @TargetSourceID = SourceID FROM ControlSource cs INNER JOIN Loader l ON l.LoadID = cs.LoadID INNER JOIN LoaderType lt ON lt.LoaderTypeID = l.LoaderTypeID WHERE lt.Name = 'IM1-Metrics' AND l.Name = 'IM1-Metrics-Implementation' IF @TargetSourceID is not null BEGIN\t\t\t    Delete from SourceConfiguration where name = 'SFTPTESTIPADDRESS' and SourceID = @TargetSourceID   Delete from SourceConfiguration where name = 'SFTPTESTPORT' and SourceID = @TargetSourceID\tINSERT INTO SourceConfiguration VALUES ('SFTPTESTIPADDRESS', '10.207.118.237', @TargetSourceID) \tINSERT INTO SourceConfiguration VALUES ('SFTPTESTPORT', '22', @TargetSourceID) END");
        }

        /// <summary>
        /// Runs in master because logins belong to the server. executeSQL downgrades a failure of
        /// this step to a warning.
        /// </summary>
        string SQL_IM1_CreateLogin_NTAUTHORITYSYSTEM()
        {
            return ("USE [master] CREATE LOGIN [NT AUTHORITY\\SYSTEM] FROM WINDOWS WITH DEFAULT_DATABASE = [master]");
        }
        /// <summary>
        /// Maps the login to a user in EDTV2. It fails if the user already exists, which executeSQL
        /// also logs only as a warning.
        /// </summary>
        string SQL_IM1_CreateUser_NTAUTHORITYSYSTEM()
        {
            return ("USE [EDTV2] CREATE USER [NT AUTHORITY\\SYSTEM] FOR LOGIN[NT AUTHORITY\\SYSTEM]");

        }
        /// <summary>
        /// Sets dbo as the default schema so that names without a schema resolve to dbo objects for
        /// this user.
        /// </summary>
        string SQL_IM1_AlterUser_NTAUTHORITYSYSTEM()
        {
            return ("USE [EDTV2] ALTER USER [NT AUTHORITY\\SYSTEM] WITH DEFAULT_SCHEMA=[DBO]");

        }
        /// <summary>
        /// Adds the user to db_owner in EDTV2. An error here is logged as a failure, unlike the two
        /// create steps.
        /// </summary>
        string SQL_IM1_EXEC_sp_addrolemember_NTAUTHORITYSYSTEM()
        {
            return ("USE [EDTV2] EXEC sp_addrolemember N'db_owner', N'NT AUTHORITY\\SYSTEM'");

        }

        string SQL_IM1_EMIS_UpdateConfiguration()
        {
            return ("\tdeclare @TargetSourceID int\tset @TargetSourceID = null\tSELECT @TargetSourceID = SourceID FROM ControlSource cs\tINNER JOIN Loader l ON l.LoadID = cs.LoadID\tINNER JOIN LoaderType lt ON lt.LoaderTypeID = l.LoaderTypeID\tWHERE lt.Name = 'IM1-EMIS-sFTP'\tAND l.Name = 'IM1-EMIS-sFTP-Implementation'\tIF @TargetSourceID is not null\tBEGIN\t\t       Delete from SourceConfiguration where name = 'PRACTICECODE' and SourceID = @TargetSourceID       Delete from SourceConfiguration where name = 'KEYMASTERWEBSERVICE' and SourceID = @TargetSourceID\t\tINSERT INTO SourceConfiguration VALUES ('PRACTICECODE', @NatCode, @TargetSourceID)\t\tINSERT INTO SourceConfiguration VALUES ('KEYMASTERWEBSERVICE', 'https://thirdparty.im-services.example/IMKeyDelivery/Service.asmx', @TargetSourceID)\tEND");
        }

        /// <summary>
        /// Nulls every value still holding an install-time placeholder. The default key-file path
        /// is also nulled, but only when at least one placeholder is present, because the whole
        /// UPDATE sits inside the IF EXISTS.
        /// </summary>
        string SQL_IM1_EMIS_NULLKeyValues()
        {
            return ("\tIf exists(select ConfigurationID from [dbo].[SourceConfiguration] where value = '*INSERT EMIS GUID HERE*' or value = 'C:\\EMISIM1DATA\\*INSERT EMIS GUID HERE*\\' or value = '*INSERT ENCRYPTED GPG PASSPHRASE HERE*' ) begin \tupdate [dbo].[SourceConfiguration] \tset value = null \twhere value = '*INSERT EMIS GUID HERE*' \tor value = 'C:\\EMISIM1DATA\\*INSERT EMIS GUID HERE*\\' \tor value = '*INSERT ENCRYPTED GPG PASSPHRASE HERE*' \tor value = 'C:\\Program Files (x86)\\Selvoto\\EDT\\EvmeriaIM1EMISPrivateKey.ppk' end");
        }

        /// <summary>
        /// Drops the procedure only if sys.objects lists it as a SQL or CLR procedure (types P and
        /// PC), so rerunning the drop raises no error.
        /// </summary>
        string SQL_IM1_DROP_PROCEDURE_Evmeria_UpdateSourceConfiguration()
        {
            return ("\tIF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[Evmeria_UpdateSourceConfiguration]') AND type in (N'P', N'PC'))BEGIN    DROP PROCEDURE [dbo].[Evmeria_UpdateSourceConfiguration];END ");
        }

        string SQL_IM1_CREATE_PROCEDURE_Evmeria_UpdateSourceConfiguration()
        {
            return ("\tCREATE PROCEDURE Evmeria_UpdateSourceConfiguration \t@Key varchar(50), \t@Val varchar(Max), \t@SourceID int AS BEGIN \tUPDATE SourceConfiguration SET [Value] = @Val where Name=@Key \tAND (SourceID = @SourceID or (@SourceID = -1 AND [Value] is null)) \treturn @@rowcount END");
        }

        /// <summary>
        /// No WHERE clause, so every LoaderType row gets a one-hour RunDuration.
        /// </summary>
        string SQL_IM1_Reset_Poll_Interval()
        {
            return ("Update dbo.LoaderType Set RunDuration = 3600000");
        }
        /// <summary>
        /// Builds CREATE or ALTER of one body. In a transaction it finds or adds a JOBMANAGER
        /// LoaderType and Loader, trims JobExecutionManager sources by deleting the lowest SourceID
        /// while more than one exists, then adds the named source with its two settings only if no
        /// source has that name. Three duplicates loop twice and keep the highest SourceID. An
        /// existing source keeps its old settings.
        /// </summary>
        string SQL_IM1_CREATE_ALTER_PROCEDURE_Evmeria_SourceManager_Configuration(string createOrAlter)
        {
            return (createOrAlter + " PROCEDURE [dbo].[Evmeria_SourceManager_Configuration] \t@RunDuration int = 3600000, \t@SourceName varchar(max), \t@PracticeCode nvarchar(max), \t@DownloadLocation nvarchar(max) AS declare @NewLoadTypeID int declare @NewLoaderID int  declare @NewSourceID int BEGIN\t                \tSET NOCOUNT ON; BEGIN TRANSACTION IM1_InPS_Configuration declare @TypeID int set @TypeID = null \t\tSELECT @TypeID = LoaderTypeID FROM LoaderType WHERE [Name] = 'JOBMANAGER' AND RunDuration = @RunDuration \t\tIF @TypeID is not null \t\tBEGIN\t\t\t \t\t\tSELECT @NewLoadTypeID = @TypeID  \t\tEND \t\tELSE \t\t\tIF @TypeID is null \t\t\tBEGIN \t\t\tINSERT INTO LoaderType ([Name], [Description], RunDuration) \t\t\tVALUES ('JOBMANAGER', 'A3 Job Manager Scheduler.', @RunDuration) \t\t\tSELECT @NewLoadTypeID = @@identity \t\t\t \t\tEND \t\tdeclare @LoadID int \t\tset @LoadID = null \t\tSELECT @LoadID = LoadID FROM Loader WHERE [Name] = 'JOBMANAGER' AND LoaderTypeID = @NewLoadTypeID \t\tIF @LoadID is not null \t\tBEGIN\t\t\t \t\t\tSELECT @NewLoaderID = @LoadID  \t\tEND \t\tELSE \t\t\tIF @LoadID is null \t\t\tBEGIN\t\t \t\t\tINSERT INTO Loader ([Name], [Description], LoaderAssembly, LoaderEntryClass, LoaderTypeID) \t\t\tVALUES ('JOBMANAGER', 'A3.NET Job Manager is the component responsible for downloading, unpacking and installing jobs '+CONVERT(varchar(20), @RunDuration)+ ' ms', 'Evmeria.Lornelin.Regulator.SourceManager.Controller', 'SourceManagerController', @NewLoadTypeID) \t\t\tSELECT @NewLoaderID = @@identity \t\t    END \t\t\tStartOver: \t\t\tIF (Select count(sourceID) from ControlSource where Name = 'JobExecutionManager') > 1 \t    Begin            delete from SourceConfiguration where sourceID = (Select top 1 sourceID from ControlSource where Name = 'JobExecutionManager' order by SourceID ASC)            delete FROM ControlSource where sourceID = (Select top 1 sourceID from ControlSource where Name = 'JobExecutionManager' order by SourceID ASC)         GOTO StartOver         End \t\tIF NOT EXISTS(Select Name FROM ControlSource Where Name = @SourceName)        Begin \t\tINSERT INTO ControlSource ([Name], LoadID) \t\tVALUES (@SourceName, @NewLoaderID) \t\tSELECT @NewSourceID = @@identity \t\tINSERT INTO SourceConfiguration ([Name], [Value], SourceID) \t\tVALUES ('PRACTICECODE', @PracticeCode, @NewSourceID) \t    INSERT INTO SourceConfiguration ([Name], [Value], SourceID) \t\tVALUES ('DOWNLOADLOCATION', @DownloadLocation, @NewSourceID)        End \t\tCOMMIT TRANSACTION IM1_InPS_Configuration END");
        }

        string SQL_IM1_RUN_PROCEDURE_Evmeria_SourceManager_Configuration()
        {
            return ("USE [EDTV2] DECLARE" +
                    "\t@return_value int EXEC" +
                    "\t@return_value = [dbo].[Evmeria_SourceManager_Configuration] " +
                    "\t\t@RunDuration = 3600000, " +
                    "\t\t@SourceName = N'JobExecutionManager',        @PracticeCode = @NatCode,        @DownloadLocation = N'C:\\Program Files (x86)\\Selvoto\\EDT\\SourceManDownload\\' SELECT\t'Return Value' = @return_value ");
        }

        /// <summary>
        /// ISNULL turns an empty subquery into 'OK', so the result is 'NO GUID' only when some
        /// AGREEMENTGUID row has a NULL value.
        /// </summary>
        string SQL_IM1_Check_GUID_Exists()
        {
            return ("USE [EDTV2] Select (isnull((Select top 1 'NO GUID' from [SourceConfiguration] where name = 'AGREEMENTGUID'and Value is null),'OK'))");
        }
        string SQL_IM1_GetSourceConfigValue_SFTPPPKFILEPATH()
        {
            return ("USE [EDTV2] SELECT TOP 1 isnull([Value],'NULL') FROM [SourceConfiguration] where [Name] = 'SFTPPPKFILEPATH'");

        }
        /// <summary>
        /// Returns a DIRECTORY value, with NULL mapped to the text 'NULL'. TOP 1 without ORDER BY
        /// returns an arbitrary row when several sources have one.
        /// </summary>
        string SQL_IM1_GetSourceConfigValue_DIRECTORY()
        {
            return ("USE [EDTV2] SELECT TOP 1 isnull([Value],'NULL') FROM [SourceConfiguration] where [Name] = 'DIRECTORY'");

        }
        /// <summary>
        /// Builds one string from every RUNINHOUR row. For an orphan row the left join gives a NULL
        /// name, the NULL concatenation drops that column, and only "value," is added for it.
        /// </summary>
        string SQL_IM1_GetSourceConfigValues_RUNINHOUR()
        {
            return ("USE [EDTV2] SELECT cs.Name+':', sc.[Value]+',' FROM [SourceConfiguration] sc left join [ControlSource] cs on cs.SourceID = sc.SourceID where sc.[Name] = 'RUNINHOUR' For XML PATH ('')");

        }

        string SQL_IM1_CLearOldRegLogRows()
        {
            return ("USE [EDTV2] Delete FROM [RegulatorLog] where [TimeStamp] < DATEADD(DAY, -30, GetDate()) SELECT @@ROWCOUNT AS DELETED;");

        }

        /// <summary>
        /// Unlike the sFTP update, this touches every source's KEYMASTERWEBSERVICE row and inserts
        /// nothing where the row is absent.
        /// </summary>
        string SQL_IM1_KeyMasterWebService()
        {
            return ("USE [EDTV2] Update [SourceConfiguration] Set Value = 'https://thirdparty.im-services.example/IMKeyDelivery/Service.asmx' Where Name = 'KEYMASTERWEBSERVICE'");
        }

        /// <summary>
        /// A PostgreSQL DO block that checks information_schema for the mixed-case column in each
        /// of two im1web tables. It renames the all-caps column only where the mixed-case one is
        /// missing. Quoted identifiers are case-sensitive in PostgreSQL, so the two spellings are
        /// different columns.
        /// </summary>
        string pgSQL_IM1_Schema_Correction()
        {
            return ("DO $$ BEGIN  if not exists (SELECT 'EmisCodeCategoryDescription' FROM information_schema.columns WHERE table_schema='im1web' and table_name='stgCoding_ClinicalCode' and column_name='EmisCodeCategoryDescription') then alter table im1web.\"stgCoding_ClinicalCode\"  rename column \"EMISCodeCategoryDescription\" to \"EmisCodeCategoryDescription\"; end if; if not exists (SELECT 'EmisCodeCategoryDescription' FROM information_schema.columns WHERE table_schema='im1web' and table_name='Coding_ClinicalCode' and column_name='EmisCodeCategoryDescription') then alter table im1web.\"Coding_ClinicalCode\"  rename column \"EMISCodeCategoryDescription\" to \"EmisCodeCategoryDescription\"; end if; end $$");
        }



        /// <summary>
        /// Runs a script through psql as postgres with -w, which never prompts for a password. When
        /// filePath is empty, pgSqlCmd is written to pgSqlCmdFile first. pgpass.conf is written
        /// beforehand so psql can find a password. Under SYSTEM, it goes into the roaming folder of
        /// the user WMI reports as logged on. psql is waited on, so the scripts run in call order.
        /// </summary>
        void OLDrunPostGresSQL(string filePath, string pgSqlCmd, string pgSqlCmdFile, string dbname)
        {
            string sqlFile = "UNKNOWN";
            try
            {
                // Get user name
                if (Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).ToLower().Contains("system"))
                {
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem");
                    ManagementObjectCollection collection = searcher.Get();
                    string username = ((string)collection.Cast<ManagementBaseObject>().First()["UserName"]).Split('\\').Last();

                    // Writes into that user's roaming postgresql folder. The folder must already
                    // exist, or the write throws and the statement is never run.
                    File.WriteAllBytes("C:\\Users\\" + username + "\\AppData\\Roaming\\postgresql" + "\\pgpass.conf", Properties.Resources.pg);
                }
                else
                {
                    File.WriteAllBytes(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\postgresql\\pgpass.conf", Properties.Resources.pg);

                }


                if (!string.IsNullOrEmpty(filePath))
                {
                    sqlFile = filePath;

                }
                else if (!string.IsNullOrEmpty(pgSqlCmd))
                {

                    // The statement goes into the named file, replacing any earlier copy, because
                    // psql is given a file with -f and not a command.
                    using (StreamWriter writer = File.CreateText(pgSqlCmdFile))
                    {
                        writer.WriteLine(pgSqlCmd);
                    }
                    System.Threading.Thread.Sleep(500);
                    sqlFile = pgSqlCmdFile;

                }

                // using psql instead
                string psqlExe = "UNKNOWN";
                // The 9.4 client is checked before 9.3.
                if (File.Exists("C:\\Program Files\\PostgreSQL\\9.4\\bin\\psql.exe"))
                {
                    psqlExe = "C:\\Program Files\\PostgreSQL\\9.4\\bin\\psql.exe";
                }
                else if (File.Exists("C:\\Program Files\\PostgreSQL\\9.3\\bin\\psql.exe"))
                {
                    psqlExe = "C:\\Program Files\\PostgreSQL\\9.3\\bin\\psql.exe";
                }           
                
                if (File.Exists(sqlFile))
                {
                    ProcessStartInfo procStartInfo = new ProcessStartInfo("C:\\windows\\system32\\cmd.exe");

                    // cmd /c strips one outer pair of quotes, so the extra pair around the whole
                    // command keeps the quoted exe path and the quoted file path intact.
                    procStartInfo.Arguments = "/c \"\"" + psqlExe + "\" -d " + dbname + " -U postgres -w -f \"" + sqlFile + "\"\"";
                    procStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    Process myProc = System.Diagnostics.Process.Start(procStartInfo);
                    myProc.WaitForExit();

                    Logging("pgSQLfile", "SUCCESS " + sqlFile, true, true);
                }
                else
                {
                    Logging("pgSQLfile", "NOT FOUND: " + sqlFile, false, true);
                }
            }
            catch (Exception err)
            {
                Logging("pgSQLfile", "ERROR " + sqlFile + " " + err.Message, false, true);
            }

        }


        /// <summary>
        /// Runs on every Logging call. Moving the caret to the end and scrolling keeps the newest
        /// line in view, and the refreshes repaint while Update_Load is still holding the UI
        /// thread.
        /// </summary>
        private void textBox1_TextChanged(object sender, EventArgs e)
        {
            textBox1.SelectionStart = textBox1.Text.Length;
            textBox1.ScrollToCaret();
            textBox1.Refresh();
            this.Refresh();
        }


        /// <summary>
        /// Starts the service unless it already reports Running, then waits up to serviceTimeout
        /// for Running. Any exception, including a timeout or an unknown service name, waits 10 s
        /// and retries with one fewer attempt, and at zero the error fails the run. With 3 retries
        /// that is four attempts, each up to 30 s, plus 30 s of pauses.
        /// </summary>
        void StartService(string serviceName, int numberOfRetries)
        {
            try
            {
                ServiceController service = new ServiceController(serviceName);
                TimeSpan timeout = TimeSpan.FromMilliseconds(serviceTimeout);
                // The status enum prints as "Running", so the lowercased text is compared with
                // "running".
                if (service.Status.ToString().ToLower() == "running")
                {
                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    Logging("StartService", serviceName + " is already running", true, true);
                }
                else
                {
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    Logging("StartedService", serviceName, true, true);

                }

            }
            catch (Exception Err)
            {
                if (numberOfRetries == 0)
                {
                    Logging("StartService", "ERROR " + serviceName + " " + Err.Message, false, true);
                }
                else
                {
                    System.Threading.Thread.Sleep(10000);
                    StartService(serviceName, numberOfRetries - 1);
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as StartService, with 5 s between attempts. A final failure on
        /// EvmeriaRegulator kills its process instead of failing the run. A final failure on any
        /// other service fails the run.
        /// </summary>
        void StopService(string serviceName, int numberOfRetries)
        {
            try
            {
                ServiceController service = new ServiceController(serviceName);
                TimeSpan timeout = TimeSpan.FromMilliseconds(serviceTimeout);
                if (service.Status.ToString().ToLower() == "stopped")
                {
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    Logging("StopService", serviceName + " is already stopped", true, true);
                }
                else
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    Logging("StoppedService", serviceName, true, true);

                }

            }
            catch (Exception Err)
            {
                if (numberOfRetries == 0)
                {
                    if (serviceName == "EvmeriaRegulator")
                    {
                        Logging("StoppedService " + serviceName, "ERROR " + Err.Message + " Trying proc.kill", true, true);
                        // The regulator's process is killed by its executable name. This event is
                        // logged as success, so only KillProcess's final check can fail the run.
                        KillProcess("Evmeria.Lornelin.Service.Regulator.exe", 3);
                    }
                    else
                    {
                        Logging("Stop" + serviceName, Err.Message, false, true);
                    }
                }
                else
                {
                    // With 3 retries this gives four stop attempts with 5 s between them.
                    System.Threading.Thread.Sleep(5000);
                    StopService(serviceName, numberOfRetries - 1);
                }
            }
        }

        /// <summary>
        /// Waits only on StartPending. Each time that status is seen with attempts left, it sleeps
        /// 60 s and checks again, and with 3 retries it waits at most three minutes before logging
        /// a failure. Any other status is logged as success at once, and exceptions such as an
        /// unknown service are logged without failing the run.
        /// </summary>
        void checkServiceStatus(string serviceName, int numberOfRetries)
        {
            try
            {
                ServiceController service = new ServiceController(serviceName);
                if (service.Status.ToString().ToLower() == "startpending")
                {
                    if (numberOfRetries == 0)
                    {
                        Logging("ServiceState", "ERROR " + serviceName + " " + service.Status + " after 3 minutes", false, true);
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(60000);
                        checkServiceStatus(serviceName, numberOfRetries - 1);
                    }
                }
                else
                {
                    Logging("ServiceState", serviceName + " " + service.Status, true, true);
                }


            }
            catch (Exception Err)
            {
                Logging("ServiceState", "ERROR " + serviceName + " " + Err.Message, true, true);
            }
        }

        /// <summary>
        /// Kills every process matching the name, tried with and without .exe. GetProcessesByName
        /// expects the name without extension, so the second loop is the one that normally matches.
        /// An exception retries after 500 ms and falls back to taskkill at zero, and both names are
        /// checked again afterwards, so taskkill may run more than once.
        /// </summary>
        void KillProcess(string procName, int numberOfRetries)
        {

            try
            {
                foreach (Process proc in Process.GetProcessesByName(procName))
                {
                    proc.Kill();
                }
                foreach (Process proc in Process.GetProcessesByName(procName.Replace(".exe", "")))
                {
                    proc.Kill();
                }
            }
            catch
            {
                if (numberOfRetries == 0)
                {
                    Logging("proc.kill fail. Trying TaskKill", procName, true, true);
                    KillProcessTaskKill(procName);
                }
                else
                {
                    System.Threading.Thread.Sleep(500);
                    KillProcess(procName, numberOfRetries - 1);
                }

            }
            if (checkProcess(procName))
            {
                Logging("proc.kill fail. Trying TaskKill", procName, true);
                KillProcessTaskKill(procName);
            }

            if (checkProcess(procName.Replace(".exe", "")))
            {
                Logging("proc.kill fail. Trying TaskKill", procName, true);
                KillProcessTaskKill(procName);
            }



        }

        /// <summary>
        /// Runs taskkill /F /IM on the name with exactly one .exe: "postgres" and "postgres.exe"
        /// both become "postgres.exe". It does not wait for taskkill, only sleeps 3 s, then logs a
        /// single failure if any process with that name is left.
        /// </summary>
        void KillProcessTaskKill(string procName)
        {
            try
            {
                Process.Start("taskkill", "/F /IM " + procName.Replace(".exe", "") + ".exe");
            }
            catch (Exception Err)
            {
                Logging("taskkill error for " + procName, Err.Message, false);
            }

            System.Threading.Thread.Sleep(3000);

            Process[] processes = Process.GetProcessesByName(procName.Replace(".exe", ""));

            // The loop body runs at most once. It is an any-match test that logs one failure
            // however many instances remain.
            foreach (Process process in processes)
            {
                Logging("Service/Process still running", procName, false, true);
                break;

            }


        }

        /// <summary>
        /// Returns true when the process is running and logs that as a failure, for places where it
        /// should already be gone. Not running returns false as a success, and an error returns
        /// false as a failure.
        /// </summary>
        bool checkProcessSTOPPED(string procName)
        {
            try
            {
                bool procRunning = false;
                foreach (Process proc in Process.GetProcessesByName(procName))
                {
                    procRunning = true;
                }
                if (procRunning)
                {
                    Logging("ProcRunningCheck", procName + " is running", false, true);
                    return true;
                }
                else
                {
                    Logging("ProcRunningCheck", procName + " is NOT running", true, true);
                    return false;
                }

            }
            catch (Exception err)
            {
                Logging("ProcRunningCheck", procName + " " + err.Message, false, true);

                return false;
            }
        }

        /// <summary>
        /// The reverse of checkProcessSTOPPED: running is a success with a count, for example "X is
        /// running 2 times", and not running is a failure.
        /// </summary>
        bool checkProcessRUNNING(string procName)
        {
            try
            {
                bool procRunning = false;
                int RunningTimes = 0;
                foreach (Process proc in Process.GetProcessesByName(procName))
                {
                    procRunning = true;
                    RunningTimes++;
                }

                if (procRunning)
                {
                    Logging("ProcRunningCheck", procName + " is running " + RunningTimes + " times", true, true);
                    return true;
                }
                else
                {
                    Logging("ProcRunningCheck", procName + " is NOT running", false, true);
                    return false;
                }

            }
            catch (Exception err)
            {
                Logging("ProcRunningCheck", procName + " " + err.Message, false, true);

                return false;
            }
        }

        /// <summary>
        /// Same test as the two methods above, but every outcome is logged as success without
        /// returnToDash. KillProcess uses only the return value to decide whether to run taskkill.
        /// </summary>
        bool checkProcess(string procName)
        {
            try
            {
                bool procRunning = false;
                foreach (Process proc in Process.GetProcessesByName(procName))
                {
                    procRunning = true;
                }

                if (procRunning)
                {
                    Logging("ProcRunningCheck", procName + " is running", true);
                    return true;
                }
                else
                {
                    Logging("ProcRunningCheck", procName + " is NOT running", true);
                    return false;
                }

            }
            catch (Exception err)
            {
                Logging("ProcRunningCheck", procName + " " + err.Message, true);

                return false;
            }
        }

        /// <summary>
        /// Reports the A3Client service status, for example "service Running". The
        /// ServiceController constructor accepts a missing service, but reading Status throws,
        /// which leads to the process check: any of three names gives "exe Running", otherwise "NOT
        /// RUNNING". Every outcome is logged as success.
        /// </summary>
        void checkA3Status()
        {

            string serviceName = "A3Client";
            string responseState = "NOT RUNNING";
            try
            {
                ServiceController service = new ServiceController(serviceName);
                responseState = "service " + service.Status;

            }
            catch
            {
                try
                {
                    bool procRunning = false;
                    foreach (Process proc in Process.GetProcessesByName("A3DataClient"))
                    {
                        procRunning = true;
                    }
                    foreach (Process proc in Process.GetProcessesByName("A3Data~1"))
                    {
                        procRunning = true;
                    }
                    foreach (Process proc in Process.GetProcessesByName("A3Data~2"))
                    {
                        procRunning = true;
                    }
                    if (procRunning)
                    {
                        responseState = "exe Running";
                    }
                }
                catch { }
            }



            Logging("CheckA3Status", responseState, true, true);
        }

        /// <summary>
        /// Returns the lowercased status, such as "running" or "stopped", or "error" when the
        /// service cannot be queried. Status is read twice, once for the log and once for the
        /// return value.
        /// </summary>
        string checkServiceStatusresult(string serviceName)
        {
            try
            {
                ServiceController service = new ServiceController(serviceName);
                Logging("ReturnServiceState", serviceName + " " + service.Status.ToString().ToLower(), true, true);
                //maybe stopped or running, so regardless..
                return service.Status.ToString().ToLower();


            }
            catch (Exception Err)
            {
                Logging("ReturnServiceState", serviceName + " " + Err.Message, false, true);
                return "error";

            }

        }

        /// <summary>
        /// Refreshes a known schema script from the resources and runs it on the database chosen by
        /// ClinSysID. The file is recognised by its name: any existing copy is deleted, the
        /// embedded version is written, and the whole file is sent as one Npgsql command. Errors
        /// about an existing relation become warnings, so rerunning a script that creates tables
        /// does not fail the run.
        /// </summary>
        void runPostGresSQLFile(string filePath)
        {

            // Just a catch all if file already exists from old locations
            try
            {
                // Deleting first means the embedded script replaces whatever is on disk, so an
                // older copy left there is not the one that runs.
                if (System.IO.File.Exists(filePath) && filePath.Contains("im1tpp_Schema_Config.sql"))
                {
                    File.Delete(filePath);
                    Logging("delete_im1tpp_Schema_Config.sql", "Deleted old file", true);
                }
            }
            catch
            {
                Logging("delete_im1web_Schema_Config.sql", "Unable to delete old file", true);
            }

            try
            {
                if (System.IO.File.Exists(filePath) && filePath.Contains("im1web_Schema_Config.sql"))
                {
                    File.Delete("C:\\Program Files (x86)\\Selvoto\\EDT\\IM1\\EMISConfigurationScripts\\im1web_Schema_Config.sql");
                    Logging("delete_im1web_Schema_Config.sql", "Deleted old file", true);
                }
            }
            catch
            {
                Logging("delete_im1web_Schema_Config.sql", "Unable to delete old file", true);
            }

            try
            {
                if (System.IO.File.Exists(filePath) && filePath.Contains("im1inps_Schema_Config.sql"))
                {
                    File.Delete("C:\\Program Files (x86)\\Selvoto\\EDT\\IM1\\INPSConfigurationScripts\\im1inps_Schema_Config.sql");
                    Logging("delete_im1inps_Schema_Config.sql", "Deleted old file", true);
                }
            }
            catch
            {
                Logging("delete_im1inps_Schema_Config.sql", "Unable to delete old file", true);
            }

            try
            {
                if (System.IO.File.Exists(filePath) && filePath.Contains("newtables.sql"))
                {
                    File.Delete("C:\\Program Files (x86)\\Selvoto\\EDT\\IM1\\TPPConfigurationScripts\\newtables.sql");
                    Logging("newtables.sql", "Deleted old file", true);
                }
            }
            catch
            {
                Logging("newtables.sql", "Unable to delete old file", true);
            }




            try
            {

                // Written only when no file is present. If a delete above failed, the old file is
                // still there, is not overwritten, and is the one that runs.
                if (!System.IO.File.Exists(filePath) && filePath.Contains("im1tpp_Schema_Config.sql"))
                {
                    Logging("writingOutFile", filePath, true);
                    File.WriteAllBytes(filePath, Properties.Resources.im1tpp_Schema_Config);
                }
                else if (!System.IO.File.Exists(filePath) && filePath.Contains("im1web_Schema_Config.sql"))
                {
                    Logging("writingOutFile", filePath, true);
                    File.WriteAllBytes(filePath, Properties.Resources.im1web_Schema_Config);
                }
                else if (!System.IO.File.Exists(filePath) && filePath.Contains("im1inps_Schema_Config.sql"))
                {
                    Logging("writingOutFile", filePath, true);
                    File.WriteAllBytes(filePath, Properties.Resources.im1inps_Schema_Config);
                }
                else if (!System.IO.File.Exists(filePath) && filePath.Contains("newtables.sql"))
                {
                    Logging("writingOutFile", filePath, true);
                    File.WriteAllBytes(filePath, Properties.Resources.newtables);
                }



                if (File.Exists(filePath))
                {

                    // Remember, when creating a schema, connect to a db that is active (usually postgres or im1web/im1tpp/im1inps)
                    string db = "unknownClinSysID_" + ClinSysID;
                    // 19/22/23 map to im1tpp, 27 to im1web and 28 to im1inps. Any other ID
                    // produces a name such as "unknownClinSysID_9", and opening a connection to
                    // that database fails and is logged as an error.
                    if (ClinSysID == 19 || ClinSysID == 22 || ClinSysID == 23) db = "im1tpp"; // TPP
                    if (ClinSysID == 27) db = "im1web"; // EMIS
                    if (ClinSysID == 28) db = "im1inps"; // IPS LAN

                    string cstring = String.Format("Host={0};Username={1};Password={2};Database={3}", "localhost", "postgres", "<postgres-password>", db);

                    using (NpgsqlConnection conn = new NpgsqlConnection(cstring))
                    {
                        conn.Open();
                        using (NpgsqlCommand cmd = new NpgsqlCommand())
                        {
                            cmd.Connection = conn;
                            // The file is read as UTF-8 and sent as a single command text, so all
                            // of its statements run in one ExecuteNonQuery.
                            string text = System.IO.File.ReadAllText(filePath, Encoding.UTF8);
                            cmd.CommandText = text;
                            cmd.ExecuteNonQuery();
                            Logging("pgSQL", "SUCCESS " + filePath, true, true);
                        }
                        conn.Close();
                    }


                }
                else
                {
                    Logging("pgSQL", "FILE NOT FOUND " + filePath, false, true);
                }


            }
            catch (Exception err)
            {
                // 42P07 is PostgreSQL's duplicate-table code. Either that code or "already exists"
                // in the message turns the error into a warning.
                if (err.Message.Contains("42P07: relation") || err.Message.Contains("already exists"))
                {
                    Logging("pgSQL", "Warning " + filePath + " " + err.Message, true, true);
                }
                else
                {

                    Logging("pgSQL", "ERROR " + filePath + " " + err.Message, false, true);
                }
            }
        }

        /// <summary>
        /// Runs one command on the database chosen by ClinSysID. Its mapping also sends 21 and 25
        /// to acrweb. Only messages containing both "of relation" and "already exists", as for a
        /// column that already exists, become warnings, which is narrower than the rule in
        /// runPostGresSQLFile.
        /// </summary>
        void runPostGresSQLcmd(string pgSQLcmd, string desc)
        {


            try
            {

                string db = "unknownClinSysID_" + ClinSysID;
                if (ClinSysID == 19 || ClinSysID == 22 || ClinSysID == 23) db = "im1tpp"; // TPP
                if (ClinSysID == 27) db = "im1web"; // EMIS
                if (ClinSysID == 28) db = "im1inps"; // IPS LAN
                if (ClinSysID == 21) db = "acrweb"; // LETO
                if (ClinSysID == 25) db = "acrweb"; // LETO Demo

                string cstring = String.Format("Host={0};Username={1};Password={2};Database={3}", "localhost", "postgres", "<postgres-password>", db);
                using (NpgsqlConnection conn = new NpgsqlConnection(cstring))
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = new NpgsqlCommand())
                    {
                        cmd.Connection = conn;
                        cmd.CommandText = pgSQLcmd;
                        cmd.ExecuteNonQuery();
                        Logging("pgSQL", "SUCCESS " + desc, true, true);

                    }
                }





            }
            catch (Exception err)
            {
                if (err.Message.ToLower().Contains("of relation") && err.Message.ToLower().Contains("already exists"))
                {
                    Logging("pgSQL", "Warning " + desc + " " + err.Message, true, true);
                }
                else
                {

                    Logging("pgSQL", "ERROR " + desc + " " + err.Message, false, true);
                }
            }


        }



        /// <summary>
        /// Grants permissions on the SQLSuite folders in both Program Files trees, creates a _TEMP
        /// folder in each, and makes removeFile calls for two executables. It writes no new files.
        /// </summary>
        void writeOutSQLSuiteSQSRunnerOLD()
        {
            //IM2
            string outputDir = "C:\\Program Files\\SelvoTo\\SQLSuite";
            string outputDirTMP = "C:\\Program Files\\SelvoTo\\SQLSuite\\_TEMP";
            string outputDirx86 = "C:\\Program Files (x86)\\SelvoTo\\SQLSuite";
            string outputDirTMPx86 = "C:\\Program Files (x86)\\SelvoTo\\SQLSuite\\_TEMP";


            Logging("Write out location", outputDir, true);
            Logging("Write out TEMP location", outputDirTMP, true);
            folderPermissions(outputDir, "SQLSuiteDirPerm");
            folderPermissions(outputDirx86, "SQLSuitex86DirPerm");
            try
            {
                Directory.CreateDirectory(outputDirTMP);
                folderPermissions(outputDirTMP, "SQLSuiteTMPDirPerm");
            }
            catch (Exception Err)
            {
                Logging("CreateDirectory _TEMP", "ERROR " + Err.Message, true);
            }

            try
            {
                Directory.CreateDirectory(outputDirTMPx86);
                folderPermissions(outputDirTMPx86, "SQLSuitex86TMPDirPerm");
            }
            catch (Exception Err)
            {
                Logging("CreateDirectoryx86 _TEMP", "ERROR " + Err.Message, true);
            }




            // Everything below depends on the Program Files folder existing. The x86 folder is
            // only checked inside this block.
            if (Directory.Exists(outputDir))
            {
                Logging("writeOutSQLSuiteSQSRunner locations", outputDir + " AND " + outputDirx86, true);

                if (Directory.Exists(outputDir))
                {
                    removeFile(outputDir, "ApPremSQLSuite.exe", outputDirTMP);
                    removeFile(outputDir, "SQSRunner.exe", outputDirTMP);
                }
                if (Directory.Exists(outputDirx86))
                {
                    removeFile(outputDirx86, "ApPremSQLSuite.exe", outputDirTMP);
                    removeFile(outputDirx86, "SQSRunner.exe", outputDirTMP);
                }


            }
            else
            {
                Logging("writeOutSQLSuiteSQSRunner location", "Folders missing", false, true);
            }


        }

        /// <summary>
        /// Same steps as writeOutSQLSuiteSQSRunnerOLD, with different log labels.
        /// </summary>
        void writeOutSQLSuiteSQSRunnerINPSLANOLD()
        {
            //IM2
            string outputDir = "C:\\Program Files\\SelvoTo\\SQLSuite";
            string outputDirTMP = "C:\\Program Files\\SelvoTo\\SQLSuite\\_TEMP";
            string outputDirx86 = "C:\\Program Files (x86)\\SelvoTo\\SQLSuite";
            string outputDirTMPx86 = "C:\\Program Files (x86)\\SelvoTo\\SQLSuite\\_TEMP";


            Logging("Write out location", outputDir, true);
            Logging("Write out TEMP location", outputDirTMP, true);
            folderPermissions(outputDir, "SQLSuiteDirPerm");
            folderPermissions(outputDirx86, "SQLSuitex86DirPerm");
            try
            {
                Directory.CreateDirectory(outputDirTMP);
                folderPermissions(outputDirTMP, "SQLSuiteTMPDirPerm");
            }
            catch (Exception Err)
            {
                Logging("CreateDirectory _TEMP", "ERROR " + Err.Message, true);
            }

            try
            {
                Directory.CreateDirectory(outputDirTMPx86);
                folderPermissions(outputDirTMPx86, "SQLSuitex86TMPDirPerm");
            }
            catch (Exception Err)
            {
                Logging("CreateDirectoryx86 _TEMP", "ERROR " + Err.Message, true);
            }




            if (Directory.Exists(outputDir))
            {
                Logging("writeOutSQLSuiteSQSRunnerINPSLAN locations", outputDir + " AND " + outputDirx86, true);

                if (Directory.Exists(outputDir))
                {
                    removeFile(outputDir, "ApPremSQLSuite.exe", outputDirTMP);
                    removeFile(outputDir, "SQSRunner.exe", outputDirTMP);
                }
                if (Directory.Exists(outputDirx86))
                {
                    removeFile(outputDirx86, "ApPremSQLSuite.exe", outputDirTMP);
                    removeFile(outputDirx86, "SQSRunner.exe", outputDirTMP);
                }


            }
            else
            {
                Logging("writeOutSQLSuiteSQSRunnerINPSLAN location", "Folders missing", false, true);
            }


        }


        /// <summary>
        /// Reads the regulator config and reports which LogSwitch value from 1 to 4 it holds, or
        /// "unknown". Matching uses the lowercased text, so the attributes must appear as
        /// name="logswitch" value="N" with one space between them. Nothing is written, and every
        /// outcome is logged as success.
        /// </summary>
        void checkLoggingLevel()
        {

            string filePath = "C:\\Program Files (x86)\\Selvoto\\EDT\\Evmeria.Lornelin.Service.Regulator.exe.config";
            string checkResult = "unknown";

            Logging("Check Logging Level", filePath, true);

            try
            {
                if (File.Exists(filePath))
                {

                    string configText = File.ReadAllText(filePath);

                    if (configText.ToLower().Contains("name=\"logswitch\" value=\"1\""))
                    {
                        checkResult = "1";
                    }
                    else if (configText.ToLower().Contains("name=\"logswitch\" value=\"2\""))
                    {
                        checkResult = "2";
                    }
                    else if (configText.ToLower().Contains("name=\"logswitch\" value=\"3\""))
                    {
                        checkResult = "3";
                    }
                    else if (configText.ToLower().Contains("name=\"logswitch\" value=\"4\""))
                    {
                        checkResult = "4";
                    }
                    Logging("checkLoggingLevel", checkResult, true, true);
                }
                else
                {
                    Logging("checkLoggingLevel", "File not found", true, true);
                }

            }
            catch (Exception err)
            {
                Logging("checkLoggingLevel", err.Message, true, true);
            }

        }

        /// <summary>
        /// Sets the regulator config's LogSwitch to level. Each of the four Replace calls targets
        /// one old value, so whichever of 1 to 4 is present becomes level: value="4" with level "2"
        /// becomes value="2". The file is written back even when nothing matched.
        /// </summary>
        void updateLoggingLevel(string level)
        {

            string filePath = "C:\\Program Files (x86)\\Selvoto\\EDT\\Evmeria.Lornelin.Service.Regulator.exe.config";
            Logging("Setting Logging Level to " + level, filePath, true);
            try
            {
                if (File.Exists(filePath))
                {

                    string configText = File.ReadAllText(filePath);
                    string priorResult = "unknown";
                    if (configText.ToLower().Contains("name=\"logswitch\" value=\"1\""))
                    {
                        priorResult = "1";
                    }
                    else if (configText.ToLower().Contains("name=\"logswitch\" value=\"2\""))
                    {
                        priorResult = "2";
                    }
                    else if (configText.ToLower().Contains("name=\"logswitch\" value=\"3\""))
                    {
                        priorResult = "3";
                    }
                    else if (configText.ToLower().Contains("name=\"logswitch\" value=\"4\""))
                    {
                        priorResult = "4";
                    }

                    configText = configText.Replace("name=\"LogSwitch\" value=\"1\"", "name=\"LogSwitch\" value=\"" + level + "\"");
                    configText = configText.Replace("name=\"LogSwitch\" value=\"2\"", "name=\"LogSwitch\" value=\"" + level + "\"");
                    configText = configText.Replace("name=\"LogSwitch\" value=\"3\"", "name=\"LogSwitch\" value=\"" + level + "\"");
                    configText = configText.Replace("name=\"LogSwitch\" value=\"4\"", "name=\"LogSwitch\" value=\"" + level + "\"");
                    File.WriteAllText(filePath, configText);
                    Logging("updateLoggingLevel" + level, "Success (" + priorResult + " to 2)", true, true);

                }
                else
                {
                    Logging("updateLoggingLevel" + level, "File not found", false, true);
                }

            }
            catch (Exception err)
            {
                Logging("updateLoggingLevel" + level, err.Message, false, true);
            }

        }


        /// <summary>
        /// Every status line goes to up to three places: the on-screen box, CalneLia.log in the exe
        /// folder, and returnMessage when returnToDash is set. WebServiceUpdate later sends
        /// returnMessage to both web services. Any call with success false marks the whole run as
        /// failed, so the success flag decides the reported outcome. Failures writing the log file
        /// are swallowed, so logging never stops the update.
        /// </summary>
        void Logging(string eventStr, string messageStr, bool success, bool returnToDash = false)
        {

            // The text box is updated before the file, so it shows every event even when the
            // log-file write fails.
            textBox1.Text += DateTime.Now + " - " + eventStr + ": " + messageStr + Environment.NewLine;

            try
            {

                string fileName = Application.StartupPath + @"\CalneLia.log";
                // On the first write the event is written without the ***FAILED*** marker and is
                // not added to errorMessages, whatever success says. The marker and errorMessages
                // apply only once the file exists.
                if (!File.Exists(fileName))
                {
                    using (StreamWriter file = File.CreateText(fileName))
                    {
                        file.WriteLine(DateTime.Now + " - Log started");
                        file.WriteLine(DateTime.Now + " - " + eventStr + ": " + messageStr);
                    }
                }
                else
                {
                    using (StreamWriter file = File.AppendText(fileName))
                    {

                        if (success)
                        {
                            file.WriteLine(DateTime.Now + " - " + eventStr + ": " + messageStr);
                        }
                        else
                        {
                            file.WriteLine(DateTime.Now + " - " + eventStr + ": ***FAILED*** " + messageStr);
                            errorMessages += Environment.NewLine + "-------------------------------------" + DateTime.Now + " - " + eventStr + ": ***FAILED*** " + messageStr;
                        }


                    }
                }
            }
            catch
            { }

            if (returnToDash) // typically ConfirmPracticeCode, LMI SessionID, clinsys
            {

                // Messages longer than 201 characters keep their first 200 and get "...". A
                // 250-character message goes into the report as 203 characters.
                if (messageStr.Length > 201)
                {
                    messageStr = messageStr.Substring(0, 200) + "...";
                }
                returnMessage += eventStr + ": " + messageStr + " | ";
                //Trim it if array or string overflows
                if (messageStr.Length > 3980) messageStr = messageStr.Substring(0, 3980);
            }

            // Result is only ever cleared here, never set back to true, so one failure anywhere
            // decides the reported outcome.
            if (!success)
            {
                Result = false;
            }

        }

        /// <summary>
        /// Adds an allow rule giving the current process's user full control of the folder.
        /// NoPropagateInherit limits it to the folder's direct child files and folders. Success is
        /// followed by a 2 s pause, and any error, such as a missing folder, is logged as a warning
        /// with success true.
        /// </summary>
        void folderPermissions(string folderPath, string folderDesc)
        {
            try
            {
                DirectoryInfo dInfo = new DirectoryInfo(folderPath);
                DirectorySecurity dSecurity = dInfo.GetAccessControl();
                dSecurity.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
                dInfo.SetAccessControl(dSecurity);
                Logging(folderDesc, "Success", true, true);
                System.Threading.Thread.Sleep(2000);
            }
            catch (Exception Err)
            {
                Logging(folderDesc, "Warning " + Err.Message, true, true);
            }
        }

        void fileVersion(string folderPath, string fileName)
        {
            try
            {
                System.Diagnostics.FileVersionInfo myFileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(folderPath, fileName));
                Logging("fileVersion", fileName + " " + myFileVersionInfo.FileVersion, true, true);
            }
            catch (Exception Err)
            {
                Logging("fileVersion", "ERROR " + fileName + " " + Err.Message, false, true);
            }
        }

        /// <summary>
        /// Logs "True" or "False" for membership of the Administrators role. Under UAC, a process
        /// that is not elevated reports False.
        /// </summary>
        void ranAsAdmin()
        {
            try
            {
                WindowsIdentity MyIdentity = WindowsIdentity.GetCurrent();
                WindowsPrincipal MyPrincipal = new WindowsPrincipal(MyIdentity);
                Logging("ranAsAdmin", MyPrincipal.IsInRole(WindowsBuiltInRole.Administrator).ToString(), true, true);
            }
            catch (Exception Err)
            {
                Logging("ranAsAdmin", "Warning " + Err.Message, true, true);
            }
        }



        /// <summary>
        /// Deletes every file directly in the temp folder and skips any that are locked. A missing
        /// folder is ignored, subfolders are left alone, and nothing is logged.
        /// </summary>
        void deleteEvmeriaTMPfiles(string outputDirTMP)
        {
            try
            {
                DirectoryInfo tmpDir = new DirectoryInfo(outputDirTMP);


                FileInfo[] tmpFiles = tmpDir.GetFiles("*.*");
                foreach (FileInfo tmpFile in tmpFiles)
                {
                    try
                    {
                        File.Delete(tmpFile.FullName);
                    }
                    catch (Exception)
                    {
                    }
                }

            }
            catch (Exception)
            {}



        }

     

        /// <summary>
        /// Opens and closes a TCP connection to each address on the port and builds one summary
        /// line. Each address is shortened by removing two fixed substrings, then its status is
        /// added, for example "(OK) " or "(ERROR-refused) ". Refused and timed-out connections are
        /// recognised by their message text, and other errors carry their full message.
        /// </summary>
        void telnetIPs(List<string> IPs, int port)
        {
            string results = "";
            foreach (string IP in IPs)
            {
                try
                {
                    
                    // The constructor connects synchronously, so each unreachable address blocks
                    // until the connection attempt times out.
                    TcpClient client = new TcpClient(IP, port);
                    client.Close();

                    results += IP.Replace("www.im-services", "").Replace("10.207.118","") + "(OK) ";
                    Logging("telnetIPs", IP + " - OK", true);

                }
                catch (Exception Err)
                {

                    if (Err.Message.ToLower().Contains("actively refused it"))
                    {
                        results += IP.Replace("www.im-services", "").Replace("10.207.118","") + "(ERROR-refused) ";

                    }
                    else if (Err.Message.ToLower().Contains("host has failed to respond"))
                    {
                        results += IP.Replace("www.im-services", "").Replace("10.207.118", "") + "(ERROR-no response) ";
                    }
                    else
                    {
                        results += IP.Replace("www.im-services", "").Replace("10.207.118", "") + "(ERROR-" + Err.Message + ") ";
                    }
                    Logging("telnetIPs", IP + " - " + Err.Message, true);
                }

            }

            Logging("telnetIPs", results, true, true);

            

        }

        /// <summary>
        /// Pings each address once with the default timeout. It appends the address from its
        /// eleventh character on, followed by True or False, with no separator between entries.
        /// </summary>
        void pingIPs(List<string> IPs)
        {
            string results = "";
            foreach (string IP in IPs)
            {
                bool pingable = false;
                Ping pinger = new Ping();
                try
                {
                    PingReply reply = pinger.Send(IP);
                    pingable = reply.Status == IPStatus.Success;
                }
                catch (PingException)
                {
                    // Discard PingExceptions and return false;
                }

                results += IP.Substring(10) + " " + pingable.ToString();
            }

            Logging("pingIPs", results, true, true);
        }

        /// <summary>
        /// Sums the sizes of every file under dir, searching recursively, and logs the total
        /// through FormatBytes. An unreadable subfolder or a missing folder, including the field's
        /// default marker, throws and is logged without failing the run.
        /// </summary>
        void checkDirSize(string dir)
        {
            try
            {
                long size = new DirectoryInfo(dir).GetFiles("*", SearchOption.AllDirectories).Sum(t => t.Length);
                Logging("checkDirSize", dir + " is " + FormatBytes(size), true, true);

            }
            catch (Exception err)
            {
                Logging("checkDirSize", err.Message, true, true);
            }

        }

        /// <summary>
        /// Divides by 1024 while the value is at least 1024 and shows up to two decimals. 1536
        /// takes one pass to 1.5, giving "1.5 KB". 5,000,000 goes to 4882.81 and then 4882/1024,
        /// giving "4.77 MB".
        /// </summary>
        static string FormatBytes(long bytes)
        {
            string[] Suffix = { "B", "KB", "MB", "GB", "TB" };
            int i;
            double dblSByte = bytes;
            for (i = 0; i < Suffix.Length && bytes >= 1024; i++, bytes /= 1024)
            {
                dblSByte = bytes / 1024.0;
            }

            return String.Format("{0:0.##} {1}", dblSByte, Suffix[i]);
        }



        /// <summary>
        /// Uses WMI to enable the TCP and Named Pipes protocols for the instance, sets Enabled
        /// under the registry keys IP1 to IP6, and restarts the SQL Server service. The
        /// ComputerManagement namespace is probed as versions 11, 10, 12 and 13 in that order.
        /// Every outcome, including exceptions, is logged as success.
        /// </summary>
        public void EnableSqlServerTcp(string serverName, string instanceName)
        {
            try
            {
                // Get SQLServer namespace
                int SQLServerVersion = 11;   //2012
                string SQLServerVersionName = "2012";   //2012;
                ManagementScope scope;
                ManagementClass serverService, serverProtocol;
                // Each failed probe logs and moves to the next version. After 13 fails, the loop
                // ends with the objects from that last failed probe, and the serverProtocol.Get
                // call below throws into the outer catch.
                while (true)
                {
                    scope = new ManagementScope(@"\\" + serverName + @"\root\Microsoft\SqlServer\ComputerManagement" + SQLServerVersion);
                    serverService = new ManagementClass(scope, new ManagementPath("SqlService"), null);
                    serverProtocol = new ManagementClass(scope, new ManagementPath("ServerNetworkProtocol"), null);
                    try { serverService.Get(); break; }
                    catch
                    {
                        Logging("EnableSqlServerTcp", "SQLServerVersion " + SQLServerVersion + " (" + SQLServerVersionName + ") failed", true);
                        if (SQLServerVersion == 11)
                        {
                            SQLServerVersion = 10;
                            SQLServerVersionName = "2008";
                        }
                        else if (SQLServerVersion == 10)
                        {
                            SQLServerVersion = 12;
                            SQLServerVersionName = "2014";
                        }
                        else if (SQLServerVersion == 12)
                        {
                            SQLServerVersion = 13;
                            SQLServerVersionName = "2016";
                        }
                        else if (SQLServerVersion == 13)
                        {
                            SQLServerVersion = -1;
                        }
                        else
                        {
                            SQLServerVersion = -1;
                        }

                        if (SQLServerVersion != -1)
                        {
                            Logging("EnableSqlServerTcp", "Trying SQLServerVersion " + SQLServerVersion + " (" + SQLServerVersionName + ")", true);
                        }
                        else
                        {
                            break;
                        }

                    }
                }

                // Enable TCP Protocol globally and per IPs (SQL2005 needs setting per IPs)
                serverProtocol.Get();
                Logging("EnableSqlServerTcp", "serverProtocol.Get() complete", true);
                foreach (ManagementObject instance in serverProtocol.GetInstances())
                {
                    instance.Get();
                    // Both names are compared case-sensitively with ==, so the instance name
                    // passed in must match the WMI value exactly.
                    if (((string)instance.GetPropertyValue("ProtocolName") == "Tcp")
                        && ((string)instance.GetPropertyValue("InstanceName") == instanceName))
                    {
                        instance.InvokeMethod("SetEnable", null);
                        Logging("EnableSqlServerTcp", "Enabled TCP/IP", true);
                    }
                    else if (((string)instance.GetPropertyValue("ProtocolName") == "Np")
                        && ((string)instance.GetPropertyValue("InstanceName") == instanceName))
                    {
                        instance.InvokeMethod("SetEnable", null);
                        Logging("EnableSqlServerTcp", "Enabled Named Pipes", true);
                    }
                }
                Logging("EnableSqlServerTcp", "serverProtocol.GetInstances() complete", true);

                // Registry setting
                bool ChangeTCP;
                // The registry path uses the version number the WMI probe settled on. For version
                // 11 and instance APOLLOMED, that is the MSSQL11.APOLLOMED key.
                ChangeTCP = registryChangeTCPIP(instanceName, SQLServerVersion);

                // Restart SQLService
                uint ServiceType_SQLServer = 1;   //SQLServer
                uint StateStopped = 1;
                foreach (ManagementObject service in serverService.GetInstances())
                {
                    // SqlServiceType 1 is the database engine and State 1 is Stopped. A running
                    // instance is stopped before StartService, and a stopped one is only started.
                    if ((uint)service.GetPropertyValue("SqlServiceType") == ServiceType_SQLServer
                        && (string)service.GetPropertyValue("ServiceName") == instanceName)
                    {
                        service.Get();
                        if ((uint)service.GetPropertyValue("State") != StateStopped)
                        {
                            service.InvokeMethod("StopService", null);
                            Logging("EnableSqlServerTcp", "Stopped instance", true);
                        }
                        service.InvokeMethod("StartService", null);
                        Logging("EnableSqlServerTcp", "Started instance", true);

                    }
                }


                if (ChangeTCP)
                {
                    Logging("EnableSqlServerTcp", "SUCCESS", true, true);
                }
                else
                {
                    Logging("EnableSqlServerTcp", "Warning reg failed", true, true);
                }

            }
            catch (Exception Err)
            {
                Logging("EnableSqlServerTcp", "Warning Tcp failed " + Err.Message, true, true);
            }
        }

        /// <summary>
        /// Sets Enabled to 1 under Tcp\IP1 to IP6 for the instance and version. OpenSubKey returns
        /// null for a missing key, so the first absent key ends the sequence with an exception.
        /// Keys already changed stay changed, and the method returns false after a log line that
        /// does not fail the run.
        /// </summary>
        public bool registryChangeTCPIP(string instanceName, int SQLServerVersion)
        {
            try
            {
                string KeyPath_IP = "SOFTWARE\\Microsoft\\Microsoft SQL Server\\MSSQL{0}.{1}\\MSSQLServer\\SuperSocketNetLib\\Tcp\\{2}";
                string KeyPath_IP_1 = string.Format(KeyPath_IP, SQLServerVersion, instanceName, "IP1");
                RegistryKey rKey_IP_1 = Registry.LocalMachine.OpenSubKey(KeyPath_IP_1, true);
                rKey_IP_1.SetValue("Enabled", 1, RegistryValueKind.DWord);

                string KeyPath_IP_2 = string.Format(KeyPath_IP, SQLServerVersion, instanceName, "IP2");
                RegistryKey rKey_IP_2 = Registry.LocalMachine.OpenSubKey(KeyPath_IP_2, true);
                rKey_IP_2.SetValue("Enabled", 1, RegistryValueKind.DWord);

                string KeyPath_IP_3 = string.Format(KeyPath_IP, SQLServerVersion, instanceName, "IP3");
                RegistryKey rKey_IP_3 = Registry.LocalMachine.OpenSubKey(KeyPath_IP_3, true);
                rKey_IP_3.SetValue("Enabled", 1, RegistryValueKind.DWord);

                string KeyPath_IP_4 = string.Format(KeyPath_IP, SQLServerVersion, instanceName, "IP4");
                RegistryKey rKey_IP_4 = Registry.LocalMachine.OpenSubKey(KeyPath_IP_4, true);
                rKey_IP_4.SetValue("Enabled", 1, RegistryValueKind.DWord);

                string KeyPath_IP_5 = string.Format(KeyPath_IP, SQLServerVersion, instanceName, "IP5");
                RegistryKey rKey_IP_5 = Registry.LocalMachine.OpenSubKey(KeyPath_IP_5, true);
                rKey_IP_5.SetValue("Enabled", 1, RegistryValueKind.DWord);

                string KeyPath_IP_6 = string.Format(KeyPath_IP, SQLServerVersion, instanceName, "IP6");
                RegistryKey rKey_IP_6 = Registry.LocalMachine.OpenSubKey(KeyPath_IP_6, true);
                rKey_IP_6.SetValue("Enabled", 1, RegistryValueKind.DWord);

                Logging("regUpdateTCPIP", "SUCCESS", true);

                return true;
            }
            catch (Exception err)
            {
                Logging("regUpdateTCPIP", "ERROR " + err.Message, true);

                return false;


            }
        }


        /// <summary>
        /// Deletes both older installer names, ignoring missing files, and writes the bundled
        /// installer. Then it stops EvmeriaDataCollection, runs the installer silently, waits, and
        /// starts the service again.
        /// </summary>
        private void updateADC()
        {
            try
            {
                string fileInsLoc = "C:\\EvmeriaShared\\SelvoTo\\InstallScripts\\";
                try
                {
                    File.Delete(fileInsLoc + "EvmeriaDataCollectionPracticePackage_Client.exe");
                }
                catch
                {
                }
                try
                {
                    File.Delete(fileInsLoc + "EvmeriaDataCollectionPracticePackage_Client.2.exe");
                }
                catch
                {
                }

                try
                {
                    File.WriteAllBytes(fileInsLoc + "EvmeriaDataCollectionPracticePackage_Client.exe", Properties.Resources.EvmeriaDataCollectionPracticePackage_Client);
                    Logging("writeOutADC", "Success", true, true);

                }
                catch (Exception err)
                {
                    Logging("writeOutADC", err.Message, false, true);
                }
                // The service is stopped before the installer runs, and StartService afterwards
                // restarts it whatever the installer did.
                StopService("EvmeriaDataCollection", 3);
                Logging("updateADC", "Running ADC update now: " + fileInsLoc + "EvmeriaDataCollectionPracticePackage_Client.exe /s /v\"/qb\"", true);
                Process proc = new Process();
                proc.StartInfo.FileName = fileInsLoc + "EvmeriaDataCollectionPracticePackage_Client.exe";
                proc.StartInfo.Arguments = @"/s /v""/qb""";
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                proc.Start();
                // The installer's exit code is not read, so "ADC update ran" only means the
                // process finished.
                proc.WaitForExit();
                Logging("updateADC", "ADC update ran", true);

                StartService("EvmeriaDataCollection", 3);
            }
            catch (Exception Err)
            {
                Logging("updateADC", "ERROR: " + Err.Message, false, true);
            }
        }

        /// <summary>
        /// Patches the regulator's config as plain text through a fixed series of checks. Each
        /// check either edits configText and sets its flag, or logs that no change is needed. The
        /// file is rewritten only when a flag is set, so a config already in the target state is
        /// left untouched. Every outcome, including a missing file or an exception, is logged as
        /// success.
        /// </summary>
        void updateRegulatorConfig()
        {

            string configFile = "Evmeria.Lornelin.Service.Regulator.exe.Config";
            string installLoc = "C:\\Program Files (x86)\\Selvoto\\EDT\\";

            try
            {


                if (File.Exists(installLoc + configFile))
                {
                    string configText;


                    StreamReader file = new System.IO.StreamReader(installLoc + configFile);
                    configText = file.ReadToEnd();
                    file.Close();

                    bool startUpChange = false;
                    bool recyclBinChange = false; // not required any longer
                    bool sendtimeoutChange = false;
                    bool loggingurlChange = false;
                    bool enableFileLoggingChange = false;
                    bool DBConnectionPWChange = false;
                    bool EndPointCentralConfigurationChange = false;
                    bool BindingIRepositoryServiceChange = false;
                    bool BasicHttpBindingIConfigurationManagerChange = false;
                    if (configText.ToLower().Contains("<startup>"))
                    {
                        // Only a bare <startup> tag gains
                        // useLegacyV2RuntimeActivationPolicy="true". A startup tag that already
                        // has other attributes does not match and is left as it is.
                        configText = configText.Replace("<startup>", "<startup useLegacyV2RuntimeActivationPolicy=\"true\">");
                        startUpChange = true;
                    }
                    else if (configText.ToLower().Contains("<startup uselegacyv2runtimeactivationpolicy=\"true\">"))
                    {
                        Logging("updateRegulatorConfig", "<startup> replacement not required", true);
                    }

                    if (configText.ToLower().Contains("<add key=\"regulatorrecyclebin\" value="))
                    {
                        Logging("updateRegulatorConfig", "key=regulatorrecyclebin replacement not required", true);


                    }
                    else
                    {


                        // Inserts the RegulatorRecycleBin key as the first appSetting, pointing at
                        // the EDT _TEMP folder.
                        configText = configText.Replace("<appSettings>", "<appSettings>" + Environment.NewLine + "    <add key=\"RegulatorRecycleBin\" value=\"C:\\Program Files (x86)\\Selvoto\\EDT\\_TEMP\\\"/>");
                        recyclBinChange = false; // not required anymore, hence false
                    }

                    if (configText.ToLower().Contains("sendtimeout=\"00:00:10\""))
                    {
                        // A 10-second send timeout, 00:00:10, becomes 10 minutes, 00:10:00, on
                        // every binding that has that exact value and casing.
                        configText = configText.Replace("sendTimeout=\"00:00:10\"", "sendTimeout=\"00:10:00\"");
                        sendtimeoutChange = true;
                    }
                    else if (configText.ToLower().Contains("sendtimeout=\"00:10:00\""))
                    {
                        Logging("updateRegulatorConfig", "sendTimeout=\"00:10:00\" replacement not required", true);
                    }


                    if (configText.ToLower().Contains("http://192.168.16.161/apollologging"))
                    {
                        configText = configText.Replace("http://192.168.16.161/EvmeriaLogging", "http://10.159.2.243/EvmeriaLogging");

                        loggingurlChange = true;
                    }
                    else if (configText.ToLower().Contains("http://10.159.2.243/apollologging"))
                    {
                        Logging("updateRegulatorConfig", "http://10.159.2.243/EvmeriaLogging replacement not required", true);


                    }

                    if (!configText.ToLower().Contains("<add key=\"enablefilelogging\" value=\"false\"/>"))
                    {
                        //Alter setting because two LogEvent keys for eventlog and file both exist in config. Search and change second instance.
                        int howMany;
                        var regex = new System.Text.RegularExpressions.Regex("EnableEventLogging", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        var matches = regex.Matches(configText);
                        howMany = matches.Count;
                        // With a single EnableEventLogging key, the file-logging key is added
                        // after it only when that key is exactly value="false". The flag is set
                        // and the file rewritten either way.
                        if (howMany >= 2)
                        {
                            var regexStr = new System.Text.RegularExpressions.Regex(System.Text.RegularExpressions.Regex.Escape("EnableEventLogging"));
                            // Regex.Replace with a count of 1, starting at the second match,
                            // renames only the second EnableEventLogging in the file.
                            configText = regexStr.Replace(configText, "EnableFileLogging", 1, matches[1].Index);
                        }
                        else
                        {
                            configText = configText.Replace("<add key=\"EnableEventLogging\" value=\"false\"/>", "<add key=\"EnableEventLogging\" value=\"false\"/>" + Environment.NewLine + "<add key=\"EnableFileLogging\" value=\"false\"/>");
                        }

                        enableFileLoggingChange = true;
                    }
                    else
                    {
                        Logging("updateRegulatorConfig", "enableFileLogging replacement not required", true);
                    }

                    if (configText.Contains("user id=sa;password=<sa-password>") || configText.Contains("user id=sa;password=<sa-password-legacy>"))
                    {

                        // Replaces the sa credentials in connection strings with Integrated
                        // Security=SSPI, so the regulator connects with its own Windows account.
                        configText = configText.Replace("user id=sa;password=<sa-password>", "Integrated Security=SSPI");
                        configText = configText.Replace("user id=sa;password=<sa-password-legacy>", "Integrated Security=SSPI");
                        DBConnectionPWChange = true;
                    }
                    else
                    {
                        Logging("updateRegulatorConfig", "Integrated Security replacement not required", true);
                    }

                    // Either old endpoint address is rewritten to the new host. When neither the
                    // old nor the new address is present, a complete endpoint element is inserted
                    // before </client>.
                    if (configText.ToLower().Contains("<endpoint address=\"http://192.168.1.161/centralconfiguration/config.svc\"") || configText.ToLower().Contains("<endpoint address=\"http://192.168.16.161/centralconfiguration/config.svc\""))
                    {
                        configText = configText.Replace("<endpoint address=\"http://192.168.1.161/centralconfiguration/config.svc", "<endpoint address=\"http://10.159.2.243/CentralConfiguration/Config.svc");
                        configText = configText.Replace("<endpoint address=\"http://192.168.16.161/centralconfiguration/config.svc", "<endpoint address=\"http://10.159.2.243/CentralConfiguration/Config.svc");
                        EndPointCentralConfigurationChange = true;
                    }
                    else if (!configText.ToLower().Contains("<endpoint address=\"http://10.159.2.243/centralconfiguration/config.svc\""))
                    {
                        configText = configText.Replace("</client>", "<endpoint address=\"http://10.159.2.243/CentralConfiguration/Config.svc\" binding=\"basicHttpBinding\" bindingConfiguration=\"BasicHttpBinding_IConfigurationManager\" contract=\"ConfigServiceReference1.IConfigurationManager\" name=\"BasicHttpBinding_IConfigurationManager\"/>" + Environment.NewLine + "</client>");
                        EndPointCentralConfigurationChange = true;
                    }
                    else
                    {
                        Logging("updateRegulatorConfig", "EndPointCentralConfiguration replacement not required", true);
                    }

                    if (!configText.ToLower().Contains("<binding name=\"basichttpbinding_irepositoryservice"))
                    {
                        configText = configText.Replace("</basicHttpBinding>", "<binding name=\"BasicHttpBinding_IRepositoryService\"/>" + Environment.NewLine + "</basicHttpBinding>");
                        BindingIRepositoryServiceChange = true;
                    }
                    else
                    {
                        Logging("updateRegulatorConfig", "Binding_IRepositoryService replacement not required", true);
                    }
                    // Adds the binding that the inserted endpoint names in bindingConfiguration,
                    // so the endpoint has a matching binding element.
                    if (!configText.ToLower().Contains("<binding name=\"basichttpbinding_iconfigurationmanager"))
                    {
                        configText = configText.Replace("</basicHttpBinding>", "<binding name=\"BasicHttpBinding_IConfigurationManager\"/>" + Environment.NewLine + "</basicHttpBinding>");
                        BasicHttpBindingIConfigurationManagerChange = true;
                    }
                    else
                    {
                        Logging("updateRegulatorConfig", "BasicHttpBinding_IConfigurationManager replacement not required", true);
                    }

                    // A single write at the end means that either all edits land together or, when
                    // an exception comes first, none do.
                    if (recyclBinChange || startUpChange || sendtimeoutChange || loggingurlChange || enableFileLoggingChange || DBConnectionPWChange || EndPointCentralConfigurationChange || BindingIRepositoryServiceChange || BasicHttpBindingIConfigurationManagerChange)
                    {
                        using (StreamWriter writer = new StreamWriter(installLoc + configFile))
                        {
                            writer.Write(configText);
                        }
                        if (recyclBinChange) Logging("updateRegulatorConfig", "Key=RegulatorRecycleBin added", true);
                        if (startUpChange) Logging("updateRegulatorConfig", "<startup> replaced", true);
                        if (sendtimeoutChange) Logging("updateRegulatorConfig", "sendTimeout replaced", true);
                        if (loggingurlChange) Logging("updateRegulatorConfig", "EvmeriaLoggingURL replaced", true);
                        if (enableFileLoggingChange) Logging("updateRegulatorConfig", "enableFileLogging replaced", true);
                        if (DBConnectionPWChange) Logging("updateRegulatorConfig", "DBConnectionPW replaced", true);
                        if (EndPointCentralConfigurationChange) Logging("updateRegulatorConfig", "EndPointCentralConfiguration replaced", true);
                        if (BindingIRepositoryServiceChange) Logging("updateRegulatorConfig", "Binding_IRepositoryService replaced", true);
                        if (BasicHttpBindingIConfigurationManagerChange) Logging("updateRegulatorConfig", "BasicHttpBinding_IConfigurationManager replaced", true);
                        Logging("replaceRegConf", "RegRecycBin " + recyclBinChange + ". startup " + startUpChange + ". sendTimeout " + sendtimeoutChange + ". EvmeriaLoggingURL " + loggingurlChange + ". enableFileLogging " + enableFileLoggingChange + ". DBConnectionPW " + DBConnectionPWChange + ". EndPointCentralConfiguration " + EndPointCentralConfigurationChange + ". Binding_IRepositoryService " + BindingIRepositoryServiceChange + ". BasicHttpBinding_IConfigurationManager " + BasicHttpBindingIConfigurationManagerChange, true, true);
                    }


                }
                else
                {
                    Logging("updateRegulatorConfig", "Could not update " + configFile + " - file not found", true);
                }
            }
            catch (Exception Err)
            {
                Logging("updateRegulatorConfig", "Could not update " + configFile + " - " + Err.Message, true);
            }

        }

        /// <summary>
        /// Rewrites the shutdown detection program from the resources and compares its file version
        /// with the separate startup copy. When the versions differ, or the startup copy is
        /// missing, the new program is started without waiting for it. Every outcome here is logged
        /// as success.
        /// </summary>
        void updateWindowsShutdownDetection()
        {

            string fileInsLoc = "C:\\EvmeriaShared\\SelvoTo\\InstallScripts\\";
            string EXEName = "WindowsShutdownDetection.exe";
            string IncludedStartupName = "WindowsShutdownDetection_StartUp.exe";
            try
            {
                // File.Delete does not throw for a missing file, so the outer catch only handles a
                // file that cannot be deleted, such as one in use.
                File.Delete(fileInsLoc + EXEName);
                try
                {
                    File.WriteAllBytes(fileInsLoc + EXEName, Properties.Resources.WindowsShutdownDetection);
                    Logging("updateWSD", "Wrote file to " + fileInsLoc, true);
                    if (File.Exists(fileInsLoc + IncludedStartupName))
                    {
                        FileVersionInfo includeVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(fileInsLoc + EXEName);
                        FileVersionInfo startupFileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(fileInsLoc + IncludedStartupName);
                        // Equal version strings mean the startup copy is current, so the new
                        // program is not launched.
                        if (includeVersion.FileVersion == startupFileVersion.FileVersion)
                        {
                            Logging("updateWSD", "No update required", true, true);
                        }
                        else
                        {
                            ProcessStartInfo procStartInfo = new ProcessStartInfo(fileInsLoc + EXEName);


                            Process.Start(procStartInfo);

                            Logging("updateWSD", "Updated", true, true);
                        }
                    }
                    else
                    {

                        ProcessStartInfo procStartInfo = new ProcessStartInfo(fileInsLoc + EXEName);



                        Process.Start(procStartInfo);

                        Logging("updateWSD", "Added", true, true);
                    }
                }
                catch (Exception Err)
                {
                    Logging("updateWSD", "Could not update WSD - " + Err.Message, true, true);
                }
            }
            catch (Exception Err)
            {
                Logging("updateWSD", "Could not delete existing WSD - " + Err.Message, true, true);
            }

        }

        /// <summary>
        /// Restarts every service whose name contains "postgres", unless an SQSRunner process is
        /// found, in which case nothing is touched. It stops each matching service, force-kills
        /// leftover pg_ctl and postgres processes, waits 10 s, starts each service, then checks
        /// each one and retries any that are not running twice. Only a failed process check or the
        /// last failed start fails the run.
        /// </summary>
        void restartPostGres()
        {
            try
            {
                bool procRunning = false;
                int RunningTimes = 0;
                string serviceNameLike = "postgres";
                try
                {
                    // Three spellings are tried. GetProcessesByName matches names without .exe, so
                    // the first spelling is the one that matches a normal process.
                    foreach (Process proc in Process.GetProcessesByName("SQSRunner"))
                    {
                        procRunning = true;
                        RunningTimes++;
                    }
                    foreach (Process proc in Process.GetProcessesByName("SQSRunner.exe"))
                    {
                        procRunning = true;
                        RunningTimes++;
                    }
                    foreach (Process proc in Process.GetProcessesByName("SQSRun~1.exe"))
                    {
                        procRunning = true;
                        RunningTimes++;
                    }
                    if (procRunning)
                    {
                        Logging("restartPostGres", "SQSRunner is running " + RunningTimes + " times", true);
                    }
                    else
                    {
                        Logging("restartPostGres", "SQSRunner is NOT running", true);
                    }
                }
                catch (Exception err)
                {
                    Logging("restartPostGres", "SQSRunner process check " + err.Message, false);
                }

                if (!procRunning)
                {



                    try
                    {




                        var services = ServiceController.GetServices()
                        .Where(s => s.ServiceName.ToLower().Contains(serviceNameLike));
                        // Services are stopped one at a time. An error or timeout on one ends the
                        // loop before later services, and the taskkill calls below still run.
                        Logging("restartPostGres", "Pg stop service count " + services.Count(), true);
                        foreach (ServiceController service in services)
                        {
                            TimeSpan timeout = TimeSpan.FromMilliseconds(serviceTimeout);
                            service.Stop();
                            service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                            Logging("restartPostGres", "Stopped " + service.ServiceName, true, true);

                        }

                    }

                    catch (Exception Err)
                    {
                        Logging("restartPostGres", "Stop " + serviceNameLike + "* ERROR: " + Err.Message, true, true);
                    }
                    System.Threading.Thread.Sleep(1000);
                    // taskkill runs with wildcard image names and is not waited on. The 10 s sleep
                    // gives it time to finish before the services are started.
                    Process.Start("taskkill", "/F /IM pg_ctl*");
                    Process.Start("taskkill", "/F /IM postgres*");
                    System.Threading.Thread.Sleep(10000);

                    try
                    {

                        var services = ServiceController.GetServices()
                    .Where(s => s.ServiceName.ToLower().Contains(serviceNameLike));
                        Logging("restartPostGres", "Pg start service count " + services.Count(), true);
                        foreach (ServiceController service in services)
                        {
                            TimeSpan timeout = TimeSpan.FromMilliseconds(serviceTimeout);
                            service.Start();
                            service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                            Logging("restartPostGres", "Started " + service.ServiceName, true, true);

                        }

                    }
                    catch (Exception Err)
                    {
                        Logging("restartPostGres", "Start " + serviceNameLike + "* ERROR: " + Err.Message, true);
                    }

                    try
                    {

                        var services = ServiceController.GetServices()
                        .Where(s => s.ServiceName.ToLower().Contains(serviceNameLike));
                        Logging("restartPostGres", "Pg service check count " + services.Count(), true);
                        foreach (ServiceController service in services)
                        {
                            TimeSpan timeout = TimeSpan.FromMilliseconds(serviceTimeout);
                            Logging("ReturnServiceState", service.ServiceName + " " + service.Status.ToString().ToLower(), true);
                            // A service still not running after the start pass gets two more
                            // attempts, each after a 5 s pause. Only the last attempt logs a
                            // failure.
                            if (service.Status.ToString().ToLower() != "running")
                            {
                                try
                                {
                                    System.Threading.Thread.Sleep(5000);
                                    service.Start();
                                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                                    Logging("restartPostGres", "Started " + service.ServiceName + " (2nd try)", true);
                                }
                                catch (Exception)
                                {
                                    try
                                    {
                                        System.Threading.Thread.Sleep(5000);
                                        service.Start();
                                        service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                                        Logging("restartPostGres", "Started " + service.ServiceName + " (3rd try)", true);
                                    } 
                                    catch (Exception err)
                                    {
                                        Logging("restartPostGres", "Start " + service.ServiceName + " (3rd try) ERROR: " + err.Message, false, true);
                                    }
                                }


                            }
                            else
                            {
                                Logging("restartPostGres", "Service is now running", true, true);
                            }

                        }

                    }
                    catch (Exception Err)
                    {
                        Logging("restartPostGres", "Check service state failed " + Err.Message, true);
                    }
                }
                else
                {
                    Logging("restartPostGres", "SQSRunner running (" + RunningTimes + ") - unable to restart", true, true);
                }
            }
            catch (Exception Err)
            {
                Logging("restartPostGres", "Could not restart - " + Err.Message, true, true);
            }

            

        }


      

        /// <summary>
        /// Downloads the version text from the VersionUrl setting and compares it exactly with
        /// Application.ProductVersion, so any difference, even a trailing newline, counts as a
        /// mismatch. A mismatch or download error is logged as a failure, which clears Result even
        /// when QA mode lets the update continue.
        /// </summary>
        bool checkVersion()
        {
            try
            {
                InstallerVersion = Application.ProductVersion + " - IM update";
                Logging("Version running", Application.ProductVersion, true);

                WebClient client = new WebClient();
                var fileBytes = client.DownloadData(Properties.Settings.Default.VersionUrl);
                var serverVersion = Encoding.UTF8.GetString(fileBytes);


                if (Application.ProductVersion == serverVersion)
                {
                    Logging("checkVersion", "SUCCESS", true, true);
                    return true;
                }
                else
                {
                    Logging("checkVersion", "FAILED: this is " + Application.ProductVersion + ". Latest is " + serverVersion, false, true);
                    if (QA) // continue testing with old version for QA
                    {
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception Err)
            {
                Logging("checkVersion", "FAILED: " + Err.Message, false, true);
                if (QA) // continue testing with old version for QA
                {
                    return true;
                }
                return false;
            }


        }



        //Leto

        void updateEvmeriaEMISServiceExeConfig()
        {

            // Replaces the system.serviceModel element in each of the two install folders' configs
            // that exists, using fixed bindings and two HTTPS endpoints. XmlResolver is null, so
            // loading fetches no external resources. A config without that element makes
            // nodeList[0] null, and the removal throws; that is logged without failing the run.
            string configFile = "EvmeriaEMISService.exe.config";
            string installLoc = "C:\\Program Files\\Evmeria Medical Systems Ltd\\EvmeriaLeto\\";
            string installLoc86 = "C:\\Program Files (x86)\\Evmeria Medical Systems Ltd\\EvmeriaLeto\\";
            string newConfig = "<system.serviceModel><bindings><basicHttpBinding><binding name=\"EMISReportingSoap\"><security mode=\"Transport\" /></binding><binding name=\"BasicHttpBinding_IACSDataService\" maxReceivedMessageSize=\"20000000\" maxBufferSize=\"20000000\" maxBufferPoolSize=\"20000000\" > <readerQuotas maxDepth=\"32\" maxArrayLength=\"200000000\" maxStringContentLength=\"200000000\"/><security mode=\"Transport\" /></binding></basicHttpBinding></bindings><client><endpoint address=\"https://thirdparty.im-services.example/Reporting/EMISReporting.asmx\" binding=\"basicHttpBinding\" bindingConfiguration=\"EMISReportingSoap\" contract=\"EMISReporting.EMISReportingSoap\" name=\"EMISReportingSoap\" /><endpoint address=\"https://thirdparty.im-services.example/DataV2SSL/ACSDataService.svc\" binding=\"basicHttpBinding\" bindingConfiguration=\"BasicHttpBinding_IACSDataService\" contract=\"ACSDataService.IACSDataService\" name=\"BasicHttpBinding_IACSDataService\" /></client></system.serviceModel>";
            try
            {
                bool atLeastOneChange = false;

                if (File.Exists(installLoc + configFile))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.Load(installLoc + configFile);

                    //Remove old config first
                    XmlNodeList nodeList = doc.GetElementsByTagName("system.serviceModel");
                    XmlNode root = nodeList[0];
                    root.ParentNode.RemoveChild(root);

                    //Put in new config
                    XmlDocumentFragment xfrag = doc.CreateDocumentFragment();
                    xfrag.InnerXml = newConfig;

                    // Inserting before the root's last child puts the new section near the end of
                    // the root element, not after its final node.
                    doc.DocumentElement.InsertBefore(xfrag, doc.DocumentElement.LastChild);

                    doc.Save(installLoc + configFile);
                    
                    Logging("updateEvmeriaEMISServiceExeConfig", "Updated " + configFile, true, true);
                    atLeastOneChange = true;

                }

                if (File.Exists(installLoc86 + configFile))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.Load(installLoc86 + configFile);

                    //Remove old config first
                    XmlNodeList nodeList = doc.GetElementsByTagName("system.serviceModel");
                    XmlNode root = nodeList[0];
                    root.ParentNode.RemoveChild(root);

                    //Put in new config
                    XmlDocumentFragment xfrag = doc.CreateDocumentFragment();
                    xfrag.InnerXml = newConfig;

                    doc.DocumentElement.InsertBefore(xfrag, doc.DocumentElement.LastChild);

                    doc.Save(installLoc86 + configFile);

                    Logging("updateEvmeriaEMISServiceExeConfig", "x86 Updated " + configFile, true, true);
                    atLeastOneChange = true;

                }

                if (!atLeastOneChange)
                {
                    Logging("updateEvmeriaEMISServiceExeConfig", "Could not update " + configFile + " - file not found", true);
                }


            }
            catch (Exception Err)
            {
                Logging("updateEvmeriaEMISServiceExeConfig", "Could not update " + configFile + " - " + Err.Message, true);
            }

        }




        /// <summary>
        /// Deletes and rewrites the event library in both SQLSuite folders, ignoring delete errors.
        /// One successful write is enough. The run fails only when both writes fail, for example
        /// when neither folder exists.
        /// </summary>
        void updateSQLSuiteEventLib()
        {

            try
            {
                bool success = false;
                string outputDir = "C:\\Program Files\\Selvoto\\SQLSuite\\";
                string outputDirx86 = "C:\\Program Files (x86)\\Selvoto\\SQLSuite\\";
                try
                {
                    File.Delete(outputDir + "SQLSuiteEventLib.dll");
                }
                catch
                {
                }

                try
                {
                    File.Delete(outputDirx86 + "SQLSuiteEventLib.dll");
                }
                catch
                {
                }

                try
                {
                    File.WriteAllBytes(outputDir + "SQLSuiteEventLib.dll", Properties.Resources.SQLSuiteEventLib);
                    success = true;
                }
                catch
                {

                }

                try 
                { 
                    File.WriteAllBytes(outputDirx86 + "SQLSuiteEventLib.dll", Properties.Resources.SQLSuiteEventLib);
                    success = true;
                }
                catch
                {
                    
                }
                if (success)
                    Logging("SQLSuiteEventLib", "Success", true, true);
                else
                    Logging("SQLSuiteEventLib", "ERROR: Failed to write out file", false, true);

            }
            catch (Exception Err)
            {
                Logging("SQLSuiteEventLib", "ERROR: " + Err.Message, false, true);
            }

        }



        /// <summary>
        /// Makes sure SQSHosts.INI in the Windows folder names this practice. The practice name
        /// comes from the last "practice name=" line of the ini file, lowercased, or stays
        /// "UNKNOWN". A file that already contains NatCode anywhere, ignoring case, is kept.
        /// Otherwise the file is replaced by a single-practice layout.
        /// </summary>
        void createSQSHostsIni()
        {
            try
            {
                string outputDir = "C:\\windows\\";

                string outputFile = "SQSHosts.INI";
                string pracName = "UNKNOWN";
                try
                {
                    string line;

                    System.IO.StreamReader file = new System.IO.StreamReader(@"C:\EvmeriaShared\SelvoTo\Evmeria.ini"); // should be same on LETO
                    while ((line = file.ReadLine()) != null)
                    {
                        if (line.ToLower().Contains("practice name="))
                        {
                            pracName = line.ToLower().Replace("practice name=", "");
                        }

                    }
                    file.Close();


                }
                catch (Exception err)
                {
                    Logging("createSQSHostsIni","Warning - pracName was not set. " + err.Message,true);
                }


                    


                if (File.Exists(outputDir + outputFile))
                {
                    string iniText;

                    System.IO.StreamReader file = new System.IO.StreamReader(outputDir + outputFile);
                    iniText = file.ReadToEnd();
                    file.Close();

                    // A plain substring test: with NatCode "A1", a file containing "a1" anywhere
                    // counts as a match and is kept.
                    if (iniText.ToLower().Contains(NatCode.ToLower()))
                    {
                        Logging("createSQSHostsIni", "SUCCESS - Contains NatCode", true, true);

                    }
                    else
                    {
                        // CreateText overwrites the whole file with the single-practice layout
                        // below.
                        using (StreamWriter writer = File.CreateText(outputDir + outputFile))
                        {
                            writer.WriteLine("[Practices]");
                            writer.WriteLine("Count=1");
                            writer.WriteLine("[Practice1]");
                            writer.WriteLine("PracticeName=" + pracName);
                            writer.WriteLine("Practice_Code=" + NatCode);
                            writer.WriteLine("Alias=LetoPostgreSQL");
                            // The ID written is always 21, including on the ID 25 path. getClinSys
                            // reads this file only when ApUtilityConfig.ini gives no ID.
                            writer.WriteLine("ClinicalSystemsid=21");
                            writer.WriteLine("[LastPractice]");
                            writer.WriteLine("Practice_ID=1");
                        }
                        Logging("createSQSHostsIni", "SUCCESS - SQSHosts.INI created", true, true);
                    }

                }
                else
                {
                    using (StreamWriter writer = File.CreateText(outputDir + outputFile))
                    {
                        writer.WriteLine("[Practices]");
                        writer.WriteLine("Count=1");
                        writer.WriteLine("[Practice1]");
                        writer.WriteLine("PracticeName=" + pracName);
                        writer.WriteLine("Practice_Code=" + NatCode);
                        writer.WriteLine("Alias=LetoPostgreSQL");
                        writer.WriteLine("ClinicalSystemsid=21");
                        writer.WriteLine("[LastPractice]");
                        writer.WriteLine("Practice_ID=1");
                    }

                    Logging("createSQSHostsIni", "SUCCESS - SQSHosts.INI created", true, true);



                }




            }
            catch (Exception Err)
            {
                Logging("createSQSHostsIni", "ERROR " +  Err.Message, false, true);
            }

        }
    }
}
