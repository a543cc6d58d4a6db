using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;

using Evmeria.Lornelin.IM1.BaseCommon;
using Evmeria.Lornelin.IM1.EMIS.BulkDataLoader;
using Evmeria.Lornelin.IM1.EMIS.Common;
using Evmeria.Lornelin.IM1.TPP.Control.ConfigServiceReference1;
using Evmeria.Lornelin.IM1.EMIS.KeyDeliveryClient;
using Evmeria.Lornelin.Service.CommonData;
using Evmeria.Lornelin.Service.Logging;
using Renci.SshNet;
using Renci.SshNet.Common;
using IConfiguration = Evmeria.Lornelin.IM1.BaseCommon.IConfiguration;

namespace Evmeria.Lornelin.IM1.EMIS.Control
{
    /// <summary>
    /// Inherited Controller
    /// </summary>
    /// <remarks>Entry point for accessing the service.  Responsible for delegation the tasks away to lower elements of the service</remarks>
    public class Controller : BaseControl.Controller
    {
        #region Fields
        
        /// <summary>
        /// Holds the ID of the current batch. This is used to set the LastBatch variable in the configuration once the data is finished processing
        /// </summary>
        protected long batchNumberToStore;
        /// <summary>
        /// Holds the date of the current batch. This is used to set the LastLoaded variable (to the sFTP file created date) once the data is finished processing
        /// </summary>
        private DateTime batchDateToStore;
        /// <summary>
        /// Holds AgreementGUID value supplied to the SourceConfiguration table and bootstraps the KeyMaster System.
        /// </summary>
        internal string agreementGUID = "AGREEMENTGUIDUNDEFINED";
        /// <summary>
        /// Flags whether the last batch processed with OK status.
        /// </summary>
        /// <remarks>Used in checking for the 48 hour rule. - Only works within the service.</remarks>
        private Boolean lastBatchProcessedOK = true;
        
        #endregion
        
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">The name used mostly in event logging</param>
        /// <param name="controlSourceID">The supplied identifier that signifies the control source in the database</param>
        public Controller(string name, int controlSourceID)
            : base(name, controlSourceID, new Configuration())
          { }
        #endregion

        #region Methods
        /// <summary>
        /// Configuration method called on startup, selects nominated configuration object based on runstring
        /// </summary>
        /// <param name="c"></param>
        protected override void Configure(IConfiguration c)
        {
            GetConfiguration(c as Configuration);
            SanityCheck(c as Configuration);
        }
        
        internal void NUnitProcessWrapper(IConfiguration c)
        {
             Process(c);
        }

        /// <summary>
        /// This method manages the flow of the business logic.
        /// </summary>
        /// <param name="c"></param>
        protected override void Process(IConfiguration c)
        {
            try
            {
           // This block of code will not allow run unless the specified hour is 
           //matches the current hour OR IF Hour is set to -1
            string currentHour = DateTime.Now.Hour.ToString().Trim();
            if (currentHour.Length == 1)
            {
                currentHour = string.Format("0{0}", currentHour);
            }
            if (currentHour == ((Configuration)c).RunInHour || ((Configuration)c).RunInHour == "-1")
            { 
                    bool downloadSuccessful = false;
                    Int32 sftpRetryAttempt = 0;
                    do
                    {
                        try
                        {
                            if (sftpRetryAttempt < 3)
                            {
                                Boolean freshData = true;
                                //Looping applies only to Local processing - if there is a problem processing a batch there is no need to carry on
                                while (freshData && lastBatchProcessedOK)
                                {
                                    SetReportingFlag(false, c as Configuration, false);
                                    freshData = Download(c as Configuration);
                                    downloadSuccessful = true;
                                    //Archive the incoming gpg body.
                                    ArchivePayload(c as Configuration);
                                    //Decrypt files
                                    if (freshData)
                                    {
                                        DecryptPayload(c as Configuration);
                                    }
                                    InvokeDTSX(c as Configuration);
                                }
                            }
                            else
                            {
                                LogWriter.Log(string.Format("Tried to connect to the EMIS sFTP Server: {0} without success.", ((Configuration)c).Host), Name, EventLogEntryType.Error);
                                SetReportingFlag(false, c as Configuration, true);
                                break;
                            }
                        }
                        catch (SshOperationTimeoutException sshTimeOut)
                        {
                            sftpRetryAttempt++;
                            LogWriter.Log(string.Format("Problem connecting to SFTP Server : {0}",sshTimeOut), Name,
                                      EventLogEntryType.Warning);
                        }
						catch (System.Net.Sockets.SocketException socketException)
						{
							sftpRetryAttempt++;
							LogWriter.Log(string.Format("Problem connecting to SFTP Server : {0}", socketException), Name, EventLogEntryType.Warning);
						}
                    }
                    while (!downloadSuccessful);

            }
            else
            {

                    LogWriter.LogInfomationMsg(
                        string.Format("IM1.EMIS.Control.Controller on standby.\r\n Hour is: {0} and the Shredder is configured to run in the hour of {1}", currentHour, ((Configuration)c).RunInHour), Name);

            }
            //Output Row count
            var bdl = new BulkDataLoader.LocalThreadController(Name);
            bdl.LogDatabaseRowCounts((Configuration)c);


            //Save any new configurations to local config.
            SaveServerConfigurationUpdate(c as Configuration);
            //Last thing to do before leaving - log the config.
            var logConf = (Configuration)c;
            LogWriter.Log(string.Format("Process ended with sFTPConfiguration values: Host:{0}\r\nPort:{1}\r\nLocalDestinationDirectory:{2}\r\nRemoteDirectory:{3}\r\nUsername:{4}" , logConf.Host, logConf.Port, logConf.LocalDestinationDirectory, logConf.RemoteDirectory, logConf.Username), Name, EventLogEntryType.Information);
            }
            catch (Exception err)
            {
                SetReportingFlag(false, c as Configuration, true);
                LogWriter.Log(string.Format("Controller Error: {0}", err.ToString()), Name, EventLogEntryType.Error);
            }
        }


        /// <summary>
        /// This method is responsible for loading the nominated service configuration values from the database
        /// It uses the SourceIdentifier given to the control class at runtime to stipulate which configuration is require to load
        /// </summary>
        /// <param name="conf"></param>
        internal void GetConfiguration(Configuration conf)
        {
            LogWriter.LogInfomationMsg(string.Format("Getting configuration details:\r\n EMIS.Control.Controller: {0} \r\nSourceID: {1}", Name, sourceIdentifier.ToString()), Name);
            //Get an set the configuration items in the Service's Configuration class
            var ca = new CommonAccess();
                //Get the Configuration for the 'sourceIdentifier' supplied within the given database
            SqlDataReader reader = ca.GetSourceConfiguration(sourceIdentifier);
                //Store the originating source for later utilization
                conf.SourceID = sourceIdentifier;
                while (reader.Read())
                {
                    if (!reader.IsDBNull(reader.GetOrdinal("Value")))
                    {
                        SetConfiguration(conf, reader.GetString(reader.GetOrdinal("Name")).ToUpper(), reader.GetString(reader.GetOrdinal("Value")));
                    }
                }
                reader.Close();
                CheckConfigurationIsCurrent(conf);
                //A run without a new batch saves back the batch and date it started with.
                batchNumberToStore = conf.LastBatch;
                batchDateToStore = conf.LastLoaded;


            //Do an explicit log here so we get some sFTP information in there on startup.
            LogWriter.Log(string.Format("sFTPConfiguration values: Host:{0}\r\nPort:{1}\r\nLocalDestinationDirectory:{2}\r\nRemoteDirectory:{3}\r\nUsername:{4}" , conf.Host, conf.Port, conf.LocalDestinationDirectory, conf.RemoteDirectory, conf.Username), Name, EventLogEntryType.Information);
        }

        /// <summary>
        /// This method takes a key and value and then sets the corresponding configuration item.
        /// </summary>
        /// <param name="conf"></param>
        /// <param name="switchKey"></param>
        /// <param name="switchValue"></param>
        private void SetConfiguration(Configuration conf,string switchKey, string switchValue)
        {
            switch (switchKey)
            {
                case "HOST":
                    conf.Host = switchValue;
                    break;
                case "PORT":
                    conf.Port = int.Parse(switchValue);
                    break;
                case "SFTPPPKFILEPATH":
                    conf.SFTPPPKFilePath = switchValue;
                    break;
                case "LOCALDESTINATIONDIRECTORY":
                    conf.LocalDestinationDirectory = switchValue;
                    break;
                case "REMOTEDIRECTORY":
                    conf.RemoteDirectory = switchValue;
                    break;
                case "USERNAME":
                    conf.Username = switchValue;
                    break;
                case "PASSWORD":
                    //Remember that password refers to the password of the sFTP user - not the database
                    break;
                case "PASSPHRASE":
                    conf.PassPhrase = switchValue;
                    break;
                case "GPGEXEPATH":
                    conf.GpgExePath = switchValue;
                    break;
                case "ARCHIVEFILES":
                    conf.ArchiveFiles = Boolean.Parse(switchValue);
                    break;
                case "BULKLOADCONNECTIONSTRING":
                    conf.BulkLoadConnectionString = switchValue;
                    break;
                case "BULKLOADDATABASEPASSWORD":
                    conf.BulkLoadDatabasePassword = switchValue;
                    break;
                case "BLOCKS":
                    conf.Blocks = int.Parse(switchValue);
                    break;
                case "BULKLOADBLOCKS":
                    conf.BulkLoadBlocks = int.Parse(switchValue);
                    break;
                case "LOCALEXTRACTIONDIRECTORY":
                    conf.LocalExtractionDirectory = switchValue;
                    break;
                case "LOCALARCHIVEDIRECTORY":
                    conf.LocalArchiveDirectory = switchValue;
                    break;
                case "RUNINHOUR":
                    conf.RunInHour = switchValue;
                    break;
                case "ARCHIVESIZETHRESHOLD":
                    conf.ArchiveSizeThreshold = long.Parse(switchValue);
                    break;
                case "AGREEMENTGUID":
                    /*EDT630-8423 - Ensure that the placeholder GUID isn't picked up by the system*/
                    if (switchValue != String.Empty && !switchValue.ToUpper().Equals("*INSERT EMIS GUID HERE*"))
                    {
                        conf.AgreementGUID = switchValue;
                        agreementGUID = conf.AgreementGUID;
                    }
                    break;
                case "PRACTICECODE":
                    conf.PracticeCode = switchValue;
                    break;
                case "KEYMASTERWEBSERVICE":
                    conf.KeyMasterWebService = switchValue;
                    break;
                case "ISCURRENT":
                    conf.IsCurrent = Boolean.Parse(switchValue);
                    break;
                case "LASTBATCH":
                    conf.LastBatch = long.Parse(switchValue);
                    break;
                case "LASTLOADED":
                    conf.LastLoaded = DateTime.Parse(switchValue);
                    break;
            }
        }

        /// <summary>
        /// This method prcesses a call from the configuration manager webservice
        /// </summary>
        /// <param name="conf"></param>
        private void CheckConfigurationIsCurrent(Configuration conf)
        {
            try
            {
                //Before the Controller can do anything we have to check to see that the configuration matches the remote server
                string localSerializedConfiguration = Serialise(conf);
                ConfigurationMetaData requestDataContract = new ConfigurationMetaData();
                requestDataContract.PracticeCode = conf.PracticeCode;
                requestDataContract.ControlSourceName = Name;
                requestDataContract.LocalConfigurationObject = localSerializedConfiguration;
                ConfigurationManagerClient cMClientProxy = new ConfigurationManagerClient();
                string serializedServerConfiguration = cMClientProxy.IsConfigurationValid(requestDataContract);
                Evmeria.Lornelin.IM1.EMIS.Common.IConfiguration serverObjectReturned = (Evmeria.Lornelin.IM1.EMIS.Common.IConfiguration)Deserialise(serializedServerConfiguration);
                if (!((IConfiguration)serverObjectReturned).IsCurrent)
                {
                    LogWriter.Log("The Server has a different configuration - this will override the local configuration.", Name, EventLogEntryType.Warning);
                    //Set local Configuration to match the server configuration
                    foreach (System.Reflection.PropertyInfo p in serverObjectReturned.GetType().GetProperties())
                    {
                        if (p.GetValue(serverObjectReturned, null) != null)
                        {
                            string val = p.GetValue(serverObjectReturned, null).ToString();
                            string key = p.Name.ToUpper();
                            if (key == "PASSPHRASE" || key == "BULKLOADDATABASEPASSWORD")
                            {
                                val = GetEncryptedPropertyValue(key, (serverObjectReturned as Configuration));
                            }
                            SetConfiguration(conf, key, val);
                        }
                    }
                }
                else
                {
                    LogWriter.LogInfomationMsg("Local configuration matches server configuration.", Name);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Log(string.Format("There was a problem checking the config against the remote server.  Running with local configuration.  Error follows: {0}", ex.ToString()), Name, EventLogEntryType.Warning);
            }
        }

        protected string Serialise(Object deserialisedConfigObject)
        {
            string returnString = null;
            System.IO.MemoryStream stream = new System.IO.MemoryStream();
            System.Runtime.Serialization.NetDataContractSerializer ser = new System.Runtime.Serialization.NetDataContractSerializer();
            ser.WriteObject(stream, deserialisedConfigObject);
            using (stream)
            {
                stream.Position = 0;
                returnString = new System.IO.StreamReader(stream).ReadToEnd();
            }
            return returnString;
        }

        protected IConfiguration Deserialise(string serialisedConfigObject)
        {

            System.IO.MemoryStream stream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(serialisedConfigObject));
            return (IConfiguration)new System.Runtime.Serialization.DataContractSerializer(typeof(Configuration), null, int.MaxValue, false, true, null).ReadObject(stream);
        }

        /// <summary>
        /// If the configuration is changed on the Evmeria Master - update back the local server
        /// </summary>
        /// <param name="conf"></param>
        internal void SaveServerConfigurationUpdate(Configuration conf)
        {
            if (!conf.IsCurrent)
            {
                LogWriter.Log("The server had a more up-to-date configuration.  Attempting to save locally.", Name, EventLogEntryType.Verbose);
                //Set local Configuration to match the server configuration

                foreach (System.Reflection.PropertyInfo p in conf.GetType().GetProperties())
                {
                    if (p.GetValue(conf, null) != null)
                    {
                        string val = p.GetValue(conf, null).ToString();
                        string key = p.Name.ToUpper();
                        if (key == "PASSPHRASE" || key == "BULKLOADDATABASEPASSWORD")
                        {
                            val = GetEncryptedPropertyValue(key, conf);
                        }
                        LogWriter.Log(string.Format("SaveServerConfigurationUpdate about to execute for key: {0}", key), Name, EventLogEntryType.Information);
                        UpdateEDTV2(key, val, conf.SourceID);
                        LogWriter.Log("New configuration saved without error.", Name, EventLogEntryType.Information);
                    }
                }
            }
            else
            {
                LogWriter.Log("No server configuration updates detected.", Name, EventLogEntryType.Verbose);
                UpdateEDTV2("LASTBATCH", conf.LastBatch.ToString(), conf.SourceID);
                UpdateEDTV2("LASTLOADED", conf.LastLoaded.ToString(), conf.SourceID);
            }
        }

        /// <summary>
        /// Updates the ServerConfiguration value in the CoordData database for the given key, value and sourceID
        /// </summary>
        /// <param name="key"></param>
        /// <param name="val"></param>
        /// <param name="sourceID"></param>
        private void UpdateEDTV2(string key, string val, int sourceID)
        {
            CommonAccess ca = new CommonAccess();
            ca.UpdateConfiguration(key, val, sourceID);
        }

        private string GetEncryptedPropertyValue(string key, Configuration conf)
        {
            string encVal = null;
            switch (key)
            {
                case "PASSPHRASE":
                    encVal = conf.EncryptedPassPhrase;
                    break;
                case "BULKLOADDATABASEPASSWORD":
                    encVal = conf.EncryptedBulkLoadDatabasePassword;
                    break;
            }
            return encVal;
        }

        /// <summary>
        /// This method does some sanity checking over configuration given before carrying on with the loading proocess.
        /// </summary>
        /// <param name="c"></param>
        internal void SanityCheck(Configuration c)
        {
            LogWriter.LogInfomationMsg("Checking local directory existance.", Name);
            if (agreementGUID == "AGREEMENTGUIDUNDEFINED")
            {
                //Let KeyMaster check for new keys - Bootstrap
                var km = new KeyMaster(c, Name);
                km.CheckForNewKey(sourceIdentifier);
            }

            //null pointer excepetion thrown above if directory existance and creation sanity is called before a key has been captured - remedied by include key-master invocation 
            if (!Directory.Exists(Path.GetDirectoryName(c.LocalDestinationDirectory)))
            {
                LogWriter.LogInfomationMsg(string.Format("Local directory {0} did not exist. About to create.", Path.GetDirectoryName(c.LocalDestinationDirectory)), Name);
                Directory.CreateDirectory(Path.GetDirectoryName(c.LocalDestinationDirectory));
                LogWriter.LogInfomationMsg("Directory created.", Name);
            }
            else
            {
                LogWriter.LogInfomationMsg("Directory exists.", Name);
            }
        }
        /// <summary>
        /// This method is responsible for downloading files from the remote sFTP server as nominated by configuration.
        /// </summary>
        /// <param name="conf"></param>
        internal bool Download(Configuration conf)
        {
            bool nextBatchToDownloadExists = false;
            LogWriter.LogInfomationMsg("About to downloaded", Name);
            PrivateKeyFile privateKeyFile = new PrivateKeyFile(conf.SFTPPPKFilePath, conf.Password);
            PrivateKeyFile[] keyFiles = new[] { privateKeyFile };
            List<AuthenticationMethod> authMethods = new List<AuthenticationMethod>();
            authMethods.Add(new PasswordAuthenticationMethod(conf.Username, conf.Password));
            authMethods.Add(new PrivateKeyAuthenticationMethod(conf.Username, keyFiles));

            //Connect and change to the root directory. Conn will be closed at the end
            using (SftpClient currentSftp = new SftpClient(new ConnectionInfo(conf.Host, conf.Port, conf.Username, authMethods.ToArray())))
            {
                currentSftp.Connect();
                currentSftp.ChangeDirectory("/");

                //Get a listing of all the files in the aptly named folder
                var remoteDirListing = currentSftp.ListDirectory(conf.RemoteDirectory);
                //Query the server about the last stored batch name. This will allow us to work out exactly what UPI file to download
                nextBatchToDownloadExists = GetFiles(currentSftp, remoteDirListing, conf);

                currentSftp.Disconnect();
            }

            if (nextBatchToDownloadExists)
            {
                LogWriter.LogInfomationMsg("There is data to process", Name);
            }
            else
            {
                LogWriter.LogInfomationMsg("There isn't any more data to process.", Name);
            }
            return nextBatchToDownloadExists;

        }

        /// <summary>
        /// Iterates through a Given directory to Harvest a incremental batch for a given run.
        /// </summary>
        /// <param name="currentSftp"></param>
        /// <param name="currentFiles"></param>
        /// <param name="c"></param>
        /// <returns></returns>
        private bool GetFiles(SftpClient currentSftp, IEnumerable<Renci.SshNet.Sftp.SftpFile> currentFiles, Configuration c)
        {
            var lastBatchFromConf = c.LastBatch;
            //Check the files for the next batch. Because the file should be named in an ordinal fashion they can be sorted at the application level.
            var nextBatchFilesExist = false;
            foreach (Renci.SshNet.Sftp.SftpFile file in currentFiles)
            {
                if (!file.IsDirectory)
                {
                    //Check there's a file that matches the next batch file = lastBatch + 1
                    List<long> batchRange = GetFileBatchRange(file.Name);
                    if (batchRange[0] == lastBatchFromConf + 1)
                    {
                        LogWriter.Log(
                            string.Format("Next incremental available to download batch id {0} - {1}", batchRange[0],
                                          batchRange[1]), Name, EventLogEntryType.Verbose);
                        nextBatchFilesExist = true;
                        break;
                    }
                    if (batchRange[1] > lastBatchFromConf && batchRange[0] == 1)
                    {
                        LogWriter.Log(
                            string.Format("Rebulk available batchRange{0} - {1} previous stored batch number {2}",
                                          batchRange[0], batchRange[1], lastBatchFromConf), Name,
                            EventLogEntryType.Verbose);
                        //The rebulk starts the batch count again, so its files are the ones downloaded below.
                        c.LastBatch = 0;
                        nextBatchFilesExist = true;
                        break;
                    }

                }
            }

            if (nextBatchFilesExist)
            {
                //There are files inside this directory that ARE to be downloaded - and it did contain a incremental batch the next batch number

                foreach (Renci.SshNet.Sftp.SftpFile file in currentFiles)
                {

                    if (file.IsDirectory)
                    {
                        //If this is another directory, go down one
                        //If its my cur/prev directory then skip it
                        if (file.Name != "." && file.Name != "..")
                        {
                            LogWriter.Log(
                                string.Format("Sub Directory Detected: {0} - Getting files in this directory.",
                                              file.Name), Name, EventLogEntryType.Verbose);
                            IEnumerable<Renci.SshNet.Sftp.SftpFile> sftpFileEnum = currentSftp.ListDirectory(file.FullName);
                            GetFiles(currentSftp, sftpFileEnum, c);
                        }
                    }
                    else
                    {
                        //It's not a directory - it's a file. See if it one I want and then download it
                        List<long> batchRange = GetFileBatchRange(file.Name);
                        if (batchRange[0] == c.LastBatch + 1)
                        {
                            LogWriter.LogInfomationMsg(string.Format("About to download file: {0} to {1}", file.FullName, string.Format("{0}{1}", c.LocalDestinationDirectory, file.Name)), Name);
                            using (FileStream fileStream = File.OpenWrite(string.Format("{0}{1}", c.LocalDestinationDirectory, file.Name)))
                            {
                                currentSftp.DownloadFile(file.FullName, fileStream, null);
                                LogWriter.Log(string.Format("Successfully downloaded file: {0} to {1}", file.FullName, string.Format("{0}{1}", c.LocalDestinationDirectory, file.Name)), Name, EventLogEntryType.Verbose);

                                /*
                                 * Store the incoming batch number in memory - it may well need to be flagged as bad at a later date. This is done in BulKDataLoaderController
                                 */

                                // NOT VERY ELEGANT - HARDCODING : underscore in file for creation date
                                //kb.eipu.180312235-180414235_20140510184027.gpg

                                List<string> fileSplit = file.Name.Split(new char[] { '_' }).ToList();
                                string batchEndDate = fileSplit[fileSplit.Count - 1].Substring(0, 14);

                                /*The incoming file should be named in the following format {BatchStart}-{BatchEnd}_{YYYYMMDDHHMMSS}  where the later is the sFTPLocalName*/

                                batchNumberToStore = batchRange[1];
                                batchDateToStore = DateTime.ParseExact(batchEndDate, "yyyyMMddHHmmss", System.Globalization.CultureInfo.CurrentUICulture);
                            }
                        }
                    }
                }
            }
            else
            {
                //The next available batch to download, for the given LastBatch number doesn't exit at this time.
                LogWriter.Log(
                    string.Format(
                        "The next incremental file is not available last stored batch number {0}",
                        lastBatchFromConf), Name, EventLogEntryType.Error);
            }
            return nextBatchFilesExist;
        }
        /// <summary>
        /// Method to wrap the parsing of the UPI filename to extract the batch low-high 
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private List<long> GetFileBatchRange(string fileName)
        {
            List<long> range = new List<long>();
            //Filename looks like 000006-000006_20130722113644.zip
            string[] fileBatch = fileName.Split('_')[0].Split('-');
            //Lower
            range.Add(long.Parse(fileBatch[0]));
            //Upper
            range.Add(long.Parse(fileBatch[1]));
            LogWriter.Log(
                string.Format("Batch range on file {0} is: Lower: {1} Upper: {2}", fileName, range[0], range[1]),
                Name, EventLogEntryType.Information);
            return range;
        }
        /// <summary>
        /// Takes a copy of the recently downloaded payload and places a copy of into an archive directory.
        /// </summary>
        /// <param name="conf"></param>
        /// <remarks>The archive directory is monitored</remarks>
        internal void ArchivePayload(Configuration conf)
        {
            if (conf.ArchiveFiles)
            {
                //It's time for a cleanup!
                if (Directory.Exists(conf.LocalArchiveDirectory))
                {
                    if (GetDirectorySize(conf.LocalArchiveDirectory) > conf.ArchiveSizeThreshold)
                    {
                        Directory.Delete(conf.LocalArchiveDirectory, true);
                    }
                }

                if (!Directory.Exists(conf.LocalArchiveDirectory))
                {
                    LogWriter.LogInfomationMsg("Creating Archive Directory", Name);
                    Directory.CreateDirectory(conf.LocalArchiveDirectory);
                }
                //Request a listing of the incoming files Source directory
                foreach (string sourceFile in Directory.GetFiles(conf.LocalDestinationDirectory))
                {
                    LogWriter.LogInfomationMsg(string.Format("About to Archive a file from {0} to {1}", conf.LocalArchiveDirectory, Path.GetFileName(sourceFile)),Name);
                    File.Copy(sourceFile, string.Format("{0}{1}", conf.LocalArchiveDirectory, Path.GetFileName(sourceFile)), true);
                }
            }
            else
            {
                LogWriter.LogInfomationMsg("Configured not to archive.", Name);
            }
        }


        internal long GetDirectorySize(string parentDirectory)
        {
            DirectoryInfo dInfo = new DirectoryInfo(parentDirectory);
            return dInfo.GetFiles("*.*", SearchOption.AllDirectories).Sum(file => file.Length);
        }

        internal void DecryptPayload(Configuration conf)
        {
            try
            {
                // EDT335 - Getting Null Pointer Error sometimes - to compensate I've now added a retry mechanism.
                // If the body of gpg's can't be  decrypted - then there is not point in continuing
                int decryptionAttempt = 0;
                do
                {
                    if (decryptionAttempt < 3)
                    {
                        LogWriter.LogInfomationMsg(string.Format("About to decrypt for the {0} time", decryptionAttempt),
                                                   Name);
                        var decryption = new LocalThreadController(Name);
                        decryption.Start(conf, decryptionAttempt);
                        do
                        {
                        } while (!decryption.IsComplete);
                        decryptionAttempt++;
                    }
                    else
                    {
                        LogWriter.Log("Breaking out of decrypting.  Have tried but failed.", Name, EventLogEntryType.Error);
                        break;
                    }
                } while (DecryptionVerification(conf));
            }
            catch (Exception ex)
            {
                LogWriter.Log(string.Format("ERROR: Not all files were decrypted. {0} ", ex.ToString()), Name, EventLogEntryType.Error);
            }
        }

        private bool DecryptionVerification(Configuration conf)
        {
            bool encryptedFilesRemain = false;
            if (Directory.GetFiles(conf.LocalDestinationDirectory, "*.gpg", SearchOption.AllDirectories).Length > 0)
            {
                encryptedFilesRemain = true;
            }
            return encryptedFilesRemain;
        }

        /// <summary>
        /// Method for invocation of the DTSX.
        /// </summary>
        /// <remarks>This method is a candidate for refactoring</remarks>
        protected internal virtual void InvokeDTSX(Configuration conf)
        {
            LogWriter.Log("InvokeDTSX method called.", Name, EventLogEntryType.Information);
            if (conf.LocalExtractionDirectory != null)
            {
                var bdl = new BulkDataLoader.LocalThreadController(Name);
                bdl.Start(conf);
                do
                {
                }
                while (!bdl.IsComplete);
                //Did it run cleanly
                LogWriter.Log(string.Format("InvokeDTSX method about to SetReportingFlag to {0}.", !bdl.IsInError), Name, EventLogEntryType.Verbose);
                SetReportingFlag(!bdl.IsInError, conf,true);
                //If so then set the lastBatch number.
                if (!bdl.IsInError)
                {
                    /*Set the batch number in config*/
                    conf.LastBatch = batchNumberToStore;
                }
                else
                LogWriter.Log("Loading process reported failures that require investigation.", Name, EventLogEntryType.Error);
            }
            else
            {
                SetReportingFlag(false, conf,true);
                LogWriter.Log("There are no CSV files to process.", Name, EventLogEntryType.Error);
            }
        }


        /// <summary>
        /// This method will take a flag indicating whether the entire IM1 process completed cleanly
        /// </summary>
        /// <param name="canReport"></param>
        /// <param name="conf"></param>
        /// <remarks>The 'canReportFlag' is read by the IM1ExportController. If no files are present for that given day the data manager will send an empty file. If the Data Manager finds an empty file on the ops folder it will not generate audit reports</remarks>
        protected void SetReportingFlag(bool canReport, Configuration conf, bool transactionHasCompleted)
        {
            //Mod for EDT607 - to abstract to lastBatchProcessedOK field
            lastBatchProcessedOK = canReport;
            //EDT633 - Addition
            if (!canReport)
            {
                LogWriter.Log(string.Format("LastLoaded Date + 48 hours is: {0} Today is: {1}", conf.LastLoaded.AddHours(48).ToString(), DateTime.Today.ToString()), Name, EventLogEntryType.Information);
                if (conf.LastLoaded.AddHours(48) >= DateTime.Today)
                {
                    LogWriter.Log("The data is less than 48 hours old and it is not a first load.  Overriding the canReport flag and setting it to true.", Name, EventLogEntryType.Warning);
                    canReport = true;
                }
            }
            else
            {
                conf.LastLoaded = batchDateToStore;
            }
            var bdl = new BulkDataLoader.LocalThreadController(Name);
            bdl.WriteFlagStatus(canReport, conf);
            //Edt345 - message to return to scheduler
            if (canReport && transactionHasCompleted)
            {
                LogWriter.Log("OK To Report", Name, EventLogEntryType.SuccessAudit);
            }
            else
            {
                LogWriter.Log("NOT OK To Report", Name, EventLogEntryType.Error);
            }
        }
        #endregion
    }
}
