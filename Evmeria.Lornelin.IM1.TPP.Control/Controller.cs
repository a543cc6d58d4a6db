/*
 * Fills a TPP configuration from the source's database rows, reconciles it with a remote
 * configuration service, and then loads data and sets a reporting flag. Configure calls
 * GetConfiguration, which loads the rows through SetConfiguration, then calls
 * CheckConfigurationIsCurrent, which may overwrite values with the server's copy, then calls
 * SaveServerConfigurationUpdate, which writes those values back when IsCurrent is false. Process
 * calls LoadData, which runs only in the configured hour. It takes a loader and its status flags,
 * runs the load, and hands the status to SetReportingFlag. The same Configuration object is passed
 * along each path, and its IsCurrent value links the remote check to the save.
 */
using System;
using Evmeria.Lornelin.IM1.BaseControl;
using Evmeria.Lornelin.Service.Logging;
using Evmeria.Lornelin.Service.Control;
using Evmeria.Lornelin.IM1.BaseCommon; //For IConfiguration
using Evmeria.Lornelin.IM1.TPP.Control.ConfigServiceReference1;
using System.Runtime.Serialization;
using System.IO;
using System.Text;
using Evmeria.Lornelin.Service.CommonData;
using Evmeria.Lornelin.IM1.TPP.BulkDataLoader;

namespace Evmeria.Lornelin.IM1.TPP.Control
{
    public class Controller : BaseControl.Controller
    {
        protected string Name = string.Empty;
        protected int SourceIdentifier = -1;
        /// <summary>
        /// Controller constructor.
        /// </summary>
        public Controller(string name, int controlSourceID)
            : base(name, controlSourceID, new Configuration())
        {
            Name = name;
            SourceIdentifier = controlSourceID;
        }

        /// <summary>
        /// Override of the base hook; it casts to the concrete Configuration so the TPP-specific
        /// properties can be set.
        /// </summary>
        protected override void Configure(IConfiguration c)
        {
            GetConfiguration(c as Configuration);
        }

        protected override void Process(IConfiguration c)
        {
            LoadData(c as Configuration);
        }

        internal void GetConfiguration(Configuration c)
        {
            LogWriter.LogInfomationMsg(
                    string.Format(
                        "Getting configuration details:\r\nTPP.Control.Controller: {0} \r\nSourceID: {1}",
                        base.Name, base.sourceIdentifier.ToString()), base.Name);

            CommonAccess cmnAccess = new CommonAccess();
            // Each row carries a Name and a Value column; the name is upper-cased before matching,
            // so database names match SetConfiguration's keys whatever their case.
            System.Data.SqlClient.SqlDataReader dReader = cmnAccess.GetSourceConfiguration(base.sourceIdentifier);
            c.SourceID = base.sourceIdentifier;

            while (dReader.Read())
            {
                
                // Rows whose Value is NULL are skipped, so that property keeps whatever value the
                // object already had.
                if (!dReader.IsDBNull(dReader.GetOrdinal("Value")))
                {
                    SetConfiguration(c, dReader.GetString(dReader.GetOrdinal("Name")).ToUpper(), dReader.GetString(dReader.GetOrdinal("Value")));
                }
               
            }
            dReader.Close();

            // The order matters: the remote check serialises the values just loaded and may
            // overwrite them. The save then depends on the IsCurrent value that the check can set.
            CheckConfigurationIsCurrent(c);
            SaveServerConfigurationUpdate(c);
        }

        private void SetConfiguration(Configuration conf, string switchKey, string switchValue)
        {
            // Keys are upper-case property names, and keys with no case are ignored. The numeric
            // and boolean cases use Parse, which throws on empty or malformed text; nothing here
            // catches that, so a bad database row makes GetConfiguration throw.
            switch (switchKey)
            {
                case "ARCHIVEFILES":
                    conf.ArchiveFiles = switchValue;
                    break;

                case "ARCHIVEREPORTSUBDIR":
                    conf.ArchiveReportSubDir = switchValue;
                    break;

                case "PRACTICECODE":
                    conf.PracticeCode = switchValue;
                    break;

                case "STRATEGICREPORTDIR":
                    conf.StrategicReportDir = switchValue;
                    break;

                case "STRATEGICREPORTSUBDIR":
                    conf.StrategicReportSubDir = switchValue;
                    break;

                case "RUNINHOUR":
                    conf.RunInHour = switchValue;
                    break;

                case "BULKLOADCONNECTIONSTRINGPOSTGRES":
                    conf.BulkLoadConnectionStringPostgres = switchValue;
                    break;

                case "BULKLOADDATABASEPASSWORDPOSTGRES":
                    conf.BulkLoadDatabasePasswordPostgres = switchValue;
                    break;

                case "BULKLOADCONNECTIONSTRINGSQLSERVER":
                    conf.BulkLoadConnectionStringsqlserver = switchValue;
                    break;

                case "BULKLOADDATABASEPASSWORDSQLSERVER":
                    conf.BulkLoadDatabasePasswordsqlserver = switchValue;
                    break;

                case "ARCHIVESIZETHRESHOLD":
                    conf.ArchiveSizeThreshold = Int64.Parse(switchValue);
                    break;

                // The two DTSX keys cross over: DTSXPRACTICEREFERENCE fills DTSXPractices and
                // DTSXPRACTICES fills ReSetDTSXPractices. SaveServerConfigurationUpdate renames
                // DTSXPRACTICES back to DTSXPRACTICEREFERENCE when writing, so the stored row
                // keeps its name.
                case "DTSXPRACTICEREFERENCE":
                    conf.DTSXPractices = switchValue;
                    break;

                case "DTSXPRACTICES":
                    conf.ReSetDTSXPractices = switchValue;
                    break;

                case "SQLSERVERBULKCOPYBATCHSIZE":
                    conf.SQLServerBulkCopyBatchSize = int.Parse(switchValue);
                    break;

                case "SQLSERVERCSVBATCHSIZE":
                    conf.SQLServerCSVBatchSize = int.Parse(switchValue);
                    break;

                // bool.Parse ignores case, so "True", "true" and "FALSE" are all accepted; any
                // other text throws FormatException.
                case "ISCURRENT":
                    conf.IsCurrent = bool.Parse(switchValue);
                    break;
                case "SRREPORTSREQUIREDCSVLIST":
                    // The list is stored upper-cased, like the keys.
                    conf.SRReportsRequiredCSVList = switchValue.ToUpper();
                    break;

            }
        }

        /// <summary>
        /// This method does the actual work of processing the workload
        /// </summary>
        /// <param name="c">a Configuration object</param>
        internal void LoadData(Configuration c)
        {
            try
            {
                LogWriter.LogInfomationMsg(
                        string.Format(
                            "Processing TPP.Control.Controller: {0} \r\nSourceID: {1}",
                            base.Name, base.sourceIdentifier.ToString()), base.Name);

                // The hour is padded to two digits to match RunInHour as text, for example 9 gives
                // "9" and then "09". A RunInHour of "9" would therefore never match, and "-1" runs
                // on every call.
                string hourNow = DateTime.Now.Hour.ToString().Trim();

                if (hourNow.Length == 1)
                {
                    hourNow = string.Format("0{0}", hourNow);
                }

                if (hourNow == c.RunInHour || c.RunInHour == "-1")
                {
                    // Only the Postgres connection string goes into this log view; neither
                    // password property is included.
                    string configView = string.Format("ArchiveFiles: {0}" +
                                                        "\r\n\r\nArchiveReportSubDir: {1}" +
                                                        "\r\n\rPracticeCode: {2}" +
                                                        "\r\n\r\nStrategicReportDir: {3}" +
                                                        "\r\n\r\nStrategicReportSubDir: {4}" +
                                                        "\r\n\r\nBulkLoadConnectionString: {5}" +
                                                        "\r\n\r\nArchiveSizeThreshold: {6}" +
                                                        "\r\n\r\nRunInHour: {7}"
                                                        , c.ArchiveFiles,
                                                        c.ArchiveReportSubDir,
                                                        c.PracticeCode,
                                                        c.StrategicReportDir,
                                                        c.StrategicReportSubDir,
                                                        c.BulkLoadConnectionStringPostgres,
                                                        c.ArchiveSizeThreshold.ToString(),
                                                        c.RunInHour);

                    LogWriter.LogInfomationMsg(
                        string.Format(
                            "Running Shredder - TPP.Control.Controller: {0} \r\nSourceID: {1}\r\nWith the following configuration:\r\n{2}",
                            base.Name, base.sourceIdentifier.ToString(), configView), base.Name);

                    BaseLoader ldr = c.GetLoader(base.Name);

                    // Get the flag to determine whether a load is required and if a report is suitable for the last load
                    Error status = ldr.GetFlag(c);
                    LogWriter.Log(string.Format("The DataLoad flag is: {0}", status.CanDataLoad.ToString()), base.Name, EventLogEntryType.SuccessAudit);

                    // Load and Report
                    if (status.CanDataLoad)
                    {
                        // A false CanReport only produces a warning; the load still runs, and
                        // SetReportingFlag decides reporting afterwards.
                        if (!status.CanReport)
                        {
                            LogWriter.Log(
                               string.Format(
                                   "The CanReport flag is false.  The data loader will try to load the data but currently no reports will run.",
                                    base.Name, base.sourceIdentifier.ToString()), base.Name, EventLogEntryType.Warning);
                        }
                        //*******************************LOAD THE DATA******************************** 
                        try
                        {
                            ldr.Load();
                        }
                        catch (Exception ex)
                        {
                            // The exception is not rethrown; it is recorded as IsInError so
                            // SetReportingFlag still runs and applies its 48-hour rule.
                            status.IsInError = true;
                            LogWriter.Log(
                               string.Format(
                                   "Shredding LoadData Exception - TPP.Control.Controller: {0} \r\nSourceID: {1}\r\nException: {2}",
                                    base.Name, base.sourceIdentifier.ToString(), ex.ToString()), base.Name, EventLogEntryType.Error);
                        }
                        finally
                        {
                            // The counts run whether or not Load threw. If either of them throws,
                            // the outer catch takes over and SetReportingFlag is skipped.
                            ldr.RowCount();
                            ldr.DatabaseSize();
                        }
                        //*******************************LOAD THE DATA******************************** 
                    }
                    else
                    {
                        // Set in error
                        status.IsInError = true;
                        // Although CanReport is cleared here, SetReportingFlag can set it back to
                        // true if the last load is recent enough.
                        status.CanReport = false;
                        LogWriter.Log(
                               string.Format(
                                   "The CanDataLoad flag is false.  System requires manual intervention and reset.",
                                    base.Name, base.sourceIdentifier.ToString()), base.Name, EventLogEntryType.Warning);
                    }


                    // Set the report flag
                    SetReportingFlag(c, status, ldr);

                    LogWriter.Log(
                               string.Format(
                                   "Shredding Complete - TPP.Control.Controller: {0} \r\nSourceID: {1}",
                                    base.Name, base.sourceIdentifier.ToString()), base.Name, EventLogEntryType.Information);
                }
                else
                {
                    LogWriter.LogInfomationMsg(string.Format("Shredder on standby.\r\n Hour is: {0} and the Shredder is configured to run in the hour of {1}", hourNow, c.RunInHour), base.Name);
                }
            }
            catch (Exception ex)
            {
                // Every exception in the run ends here and is logged, so LoadData itself does not
                // throw.
                LogWriter.Log(ex.ToString(), base.Name, EventLogEntryType.Error);
            }
        }

        protected void SetReportingFlag(Configuration c, Error status, BaseLoader ldr)
        {
            // In error, reporting is still allowed while LastLoaded plus 48 hours is on or after
            // today's midnight. For example, with LastLoaded at Monday 00:00, Wednesday gives
            // exactly Wednesday 00:00 >= Wednesday 00:00, so reporting is allowed; on Thursday it
            // is refused.
            if (status.IsInError)
            {
                LogWriter.Log("Loading process reported failures that require investigation.", base.Name, EventLogEntryType.Error);
                LogWriter.Log(string.Format("LastLoaded Date + 48 hours is: {0} Today is: {1}", status.LastLoaded.AddHours(48).ToString(), DateTime.Today.ToString()), base.Name, EventLogEntryType.FailureAudit);
                if (status.LastLoaded.AddHours(48) >= DateTime.Today)
                {
                    LogWriter.Log("The data is less than 48 hours old and it is not a first load.  Overriding the canReport flag and setting it to true.", base.Name, EventLogEntryType.Warning);
                    status.IsInError = false;
                    status.CanReport = true;
                }
                else
                {
                    status.CanReport = false;
                }
            }
            else
            {
                // On success LastLoaded is set to today's date at midnight, which keeps the
                // 48-hour comparison on whole-day values.
                status.LastLoaded = DateTime.Today;
                status.CanReport = true;

                // Drop the heap because there were no faults with the previous load.
                ldr.DropHeap();
            }
            // SetFlag is called on both paths after status has been changed; status itself is not
            // passed to it.
            ldr.SetFlag(c);

            if (status.CanReport)
            {
                LogWriter.Log("OK To Report", base.Name, EventLogEntryType.SuccessAudit);
            }
            else
            {
                LogWriter.Log("NOT OK To Report", base.Name, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// The local object is serialised and sent with the practice code and control source name.
        /// The service answers with a serialised configuration, and a non-current answer is copied
        /// over the local values. Any failure is logged and the run continues. Values already
        /// copied before the failure stay in place.
        /// </summary>
        private void CheckConfigurationIsCurrent(Configuration conf)
        {
            try
            {
                string confStr = Serialise(conf);
                ConfigurationMetaData md = new ConfigurationMetaData();
                md.PracticeCode = conf.PracticeCode;
                md.ControlSourceName = base.Name;
                md.LocalConfigurationObject = confStr;

                IConfigurationManager svc = new ConfigurationManagerClient();

                string serialisedConfigThatMayOverrideLocal = svc.IsConfigurationValid(md);
                var remoteConf = Deserialise(serialisedConfigThatMayOverrideLocal);

                // The remote object's properties are applied through SetConfiguration by
                // upper-cased name. Its IsCurrent of false passes through the ISCURRENT case too,
                // which is what makes SaveServerConfigurationUpdate write the values back.
                if (!remoteConf.IsCurrent)
                {
                    LogWriter.Log("The Server has a different configuration - this will override the local configuration.", base.Name, EventLogEntryType.Warning);
                    //Get the remote configuration values only and set those up in conf
                    var props = remoteConf.GetType().GetProperties();

                    foreach (var prop in props)
                    {
                        string val;
                        // Null remote values are skipped, so the server cannot clear a local value
                        // by sending null.
                        if (prop.GetValue(remoteConf, null) != null)
                        {
                            val = prop.GetValue(remoteConf, null).ToString();
                            string key = prop.Name.ToUpper();

                            // For the two password keys the value comes from the encrypted
                            // counterpart property rather than from the plain property.
                            if (key == "BULKLOADDATABASEPASSWORDSQLSERVER" || key == "BULKLOADDATABASEPASSWORDPOSTGRES")
                            {
                                val = GetEncryptedPropertyValue(key, remoteConf as Configuration);
                            }

                            SetConfiguration(conf, key, val);
                        }
                    }
                }
                else
                {
                    LogWriter.LogInfomationMsg("Local configuration matches server configuration.", base.Name);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Log(string.Format("There was a problem checking the config against the remote server.  Running with local configuration.  Error follows: {0}",ex.ToString()), base.Name, EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// The stream is written first, then rewound to position 0 and read back as text. Without
        /// rewinding, ReadToEnd would return an empty string. NetDataContractSerializer includes
        /// CLR type names in the XML.
        /// </summary>
        protected string Serialise(object deserialisedConfigObject)
        {
            string serialisedConfigObject = null;
            MemoryStream ms = new MemoryStream();

            NetDataContractSerializer ndcSer = new NetDataContractSerializer();
            ndcSer.WriteObject(ms, deserialisedConfigObject);

            using (ms)
            {
                ms.Position = 0;
                StreamReader sr = new StreamReader(ms);
                serialisedConfigObject = sr.ReadToEnd();
            }
            
            return serialisedConfigObject;
        }

        /// <summary>
        /// The text is turned back into UTF-8 bytes and read with a DataContractSerializer fixed to
        /// the Configuration type. Its settings are no item limit, extension data kept and object
        /// references preserved.
        /// </summary>
        protected IConfiguration Deserialise(string serialisedConfigObject)
        {
            IConfiguration deserialisedConfig = null;
            byte[] b = Encoding.UTF8.GetBytes(serialisedConfigObject);
            MemoryStream memStr = new MemoryStream(b);

            DataContractSerializer dcSer = new DataContractSerializer(typeof(Configuration), null, int.MaxValue, false, true, null);
            deserialisedConfig = (IConfiguration)dcSer.ReadObject(memStr);

            return deserialisedConfig;
        }

        /// <summary>
        /// Maps a password key to its encrypted counterpart; any other key returns null.
        /// </summary>
        private string GetEncryptedPropertyValue(string key, Configuration conf)
        {
            string val = null;

            switch (key)
            {
                case "BULKLOADDATABASEPASSWORDSQLSERVER":
                    val = conf.EncryptedBulkLoadDatabasePasswordsqlserver;
                    break;
                case "BULKLOADDATABASEPASSWORDPOSTGRES":
                    val = conf.EncryptedBulkLoadDatabasePassword;
                    break;
            }

            return val;
        }

        internal void SaveServerConfigurationUpdate(Configuration conf)
        {
            // Runs only when IsCurrent is false, which normally comes from a non-current server
            // answer applied by CheckConfigurationIsCurrent.
            if (!conf.IsCurrent)
            {
                LogWriter.Log("The server had a more up-to-date configuration.  Attempting to save locally.", base.Name, EventLogEntryType.Information);
                var props = conf.GetType().GetProperties();

                foreach (var prop in props)
                {
                    string val;
                    if (prop.GetValue(conf, null) != null)
                    {
                        // Every property with a non-null value must have an Update attribute as
                        // its first custom attribute, otherwise the index or the cast throws.
                        // IncludeInUpdate then decides whether the property is saved.
                        var t = (Update)(prop.GetCustomAttributes(true)[0]);
                        if (t.IncludeInUpdate)
                        {
                            val = prop.GetValue(conf, null).ToString();
                            string key = prop.Name.ToUpper();
                            if (key == "DTSXPRACTICES")
                            {
                                key = "DTSXPRACTICEREFERENCE";
                            }
                            // Passwords are saved in their encrypted form and masked in the log,
                            // while other values are logged as written.
                            bool isPassword = key == "BULKLOADDATABASEPASSWORDSQLSERVER" || key == "BULKLOADDATABASEPASSWORDPOSTGRES";
                            if (isPassword)
                            {
                                val = GetEncryptedPropertyValue(key, conf);
                            }

                            LogWriter.Log(string.Format("SaveServerConfigurationUpdate about to execute for key: {0} and Value {1}",key,isPassword ? "********" : val), base.Name, EventLogEntryType.FailureAudit);
                            // Each key is written with its own call. If one throws, the keys
                            // already written stay saved and the exception leaves through
                            // GetConfiguration.
                            UpdateEDTV2(key, val, conf.SourceID);
                            LogWriter.Log(string.Format("New configuration saved without error."), base.Name, EventLogEntryType.FailureAudit);
                        }
                    }
                }
            }
            else
            {
                LogWriter.Log("No server configuration updates detected.", base.Name, EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// Creates a new CommonAccess for each key and writes the single Name/Value pair for this
        /// source.
        /// </summary>
        private void UpdateEDTV2(string key, string val, int sourceID)
        {
            CommonAccess cmnAccess = new CommonAccess();
            cmnAccess.UpdateConfiguration(key, val, sourceID);
        }

    }//EOF Controller
}
