using System;
using Evmeria.Lornelin.IM1.BaseCommon;
using Evmeria.Lornelin.IM1.BaseControl;
using System.Xml;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Evmeria.Lornelin.IM1.EMIS.Common;
using Evmeria.Lornelin.Service.Logging;



namespace Evmeria.Lornelin.IM1.EMIS.Control
{
    /// <summary>
    /// 
    /// </summary>
    [Serializable()]
    public class Configuration : Evmeria.Lornelin.IM1.EMIS.Common.IConfiguration, Evmeria.Lornelin.IM1.BaseCommon.IConfiguration
    {

        #region Private Fields

        private string host;

        private int port = 22;

        private string sFTPPPKFilePath;

        private string remoteDirectory;

        private string localDestinationDirectory;

        private string username;

        private string password;

        private string passPhrase;

        private string gpgExePath;

        private bool archiveFiles = false;

        private string bulkLoadConnectionString;

        private string bulkLoadDatabasePassword;

        private string localExtractionDirectory;

        private string localArchiveDirectory;

        private int blocks = 4;

        private int bulkLoadBlocks = 4;

        private string practiceCode;

        private string gpgPrivateKeyPath;

        private string agreementGUID = "AGREEMENTGUIDUNDEFINED";

        private string keyMasterService;

        private string hour;

        private long lastBatch = -1L;

        private DateTime lastLoaded;

        private long archiveSizeThreshold = 5368709120L; //default to 5GB

        private bool isCurrent = true; //default to current

        private int sourceid = -1;
        #endregion
        #region Public Properties
        /// <summary>
        /// 
        /// </summary>
        public string Host
        {
            get
            {
                return host;
            }
            set
            {
                host = value;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public int Port
        {
            get
            {
                return port;
            }
            set
            {
                port = value;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public string SFTPPPKFilePath
        {
            get
            {
                return sFTPPPKFilePath;
            }
            set
            {
                sFTPPPKFilePath = value;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public string RemoteDirectory
        {
            get
            {
                return remoteDirectory;
            }
            set
            {
                remoteDirectory = value;
            }
        }

        /// <summary>
        /// Sets/returns Local *\Local\*\Destinatiom\Directory\
        /// </summary>
        public string LocalDestinationDirectory
        {
            get
            {
                if (localDestinationDirectory != null)
                {
                    if (!localDestinationDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        localDestinationDirectory += Path.DirectorySeparatorChar;
                    }
                }
                return localDestinationDirectory;
            }
            set
            {
                localDestinationDirectory = value;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public string Username
        {
            get
            {
                return username;
            }
            set
            {
                username = value;
            }
        }

        /// <summary>
        /// This member is used for methods in the base
        /// classes.  This member will return empty string always
        /// </summary>
        public string Password
        {
            get
            {
                return string.Empty;
            }
            set
            {
                password = value;
            }
        }

        /// <summary>
        /// The method returns the decrypted Password or passphrase
        /// </summary>
        public string PassPhrase
        {
            get
            {
                string decryptedPassPhrase = null;

                if (passPhrase != null)
                {
                    decryptedPassPhrase = Evmeria.Lornelin.IM1.BaseControl.Utilities.Obfuscation.DecryptStringAES(passPhrase, "");
                }

                return decryptedPassPhrase;
            }
            set
            {
                passPhrase = value;
            }
        }

        /// <summary>
        /// The EncryptedPassPhrase is used by the Management Deamon
        /// to Hide the ecxrpted Members, it will be good for this
        /// memebers to be hidden.
        /// </summary>
        internal string EncryptedPassPhrase
        {
            get
            {
                return this.passPhrase;
            }

        }

        /// <summary>
        /// 
        /// </summary>
        public string GpgExePath
        {
            get
            {
                return gpgExePath;
            }
            set
            {
                gpgExePath = value;
            }
        }


        public string GpgPrivateKeyPath
        {
            get
            {
                return string.Format("{0}{2}{1}PrivateKey.gpg", Directory.GetCurrentDirectory(), agreementGUID, Path.DirectorySeparatorChar);
            }
            set
            {
                gpgPrivateKeyPath = value;
            }
        }


        /// <summary>
        /// 
        /// </summary>
        public bool ArchiveFiles
        {
            get
            {
                return archiveFiles;
            }
            set
            {
                archiveFiles = value;
            }
        }


        /// <summary>
        /// Summary description for BulkLoadConnectionString.
        /// </summary>
        public string BulkLoadConnectionString
        {
            get
            {
                return bulkLoadConnectionString;
            }
            set
            {
                bulkLoadConnectionString = value;
            }
        }

        /// <summary>
        /// This method returns the decrypted Database password
        /// </summary>
        public string BulkLoadDatabasePassword
        {
            get
            {
                return Evmeria.Lornelin.IM1.BaseControl.Utilities.Obfuscation.DecryptStringAES(bulkLoadDatabasePassword, "");
            }
            set
            {
                bulkLoadDatabasePassword = value;
            }
        }

        /// <summary>
        /// This member is used by the Managment Deamon program
        /// , it will be best for this members to
        /// be hidden from that program.
        /// </summary>
        internal string EncryptedBulkLoadDatabasePassword
        {
            get
            {
                return this.bulkLoadDatabasePassword;
            }

        }

        /// <summary>
        /// Summary description for Blocks.
        /// </summary>
        public int Blocks
        {
            get
            {
                return blocks;
            }
            set
            {
                blocks = value;
            }
        }

        /// <summary>
        /// Summary description for BulkLoadBlocks.
        /// </summary>
        public int BulkLoadBlocks
        {
            get
            {
                return bulkLoadBlocks;
            }
            set
            {
                bulkLoadBlocks = value;
            }
        }

        /// <summary>
        /// Summary description for LocalExtractionDirectory.
        /// </summary>
        public string LocalExtractionDirectory
        {
            get
            {
                return localExtractionDirectory;
            }
            set
            {
                localExtractionDirectory = value;
            }
        }

        /// <summary>
        /// Summary description for LocalArchiveDirectory.
        /// </summary>
        public string LocalArchiveDirectory
        {
            get
            {
                if (localArchiveDirectory != null && !localArchiveDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    localArchiveDirectory += Path.DirectorySeparatorChar;
                }
                return localArchiveDirectory;
            }
            set
            {
                localArchiveDirectory = value;
            }
        }

        /// <summary>
        /// Summary description for PracticeCode.
        /// </summary>
        public string PracticeCode
        {
            get
            {
                return practiceCode;
            }
            set
            {
                practiceCode = value;
            }
        }

        /// <summary>
        /// The Agreeemnt GUID, to be used sp get the Keys from the
        /// Keymaster service
        /// </summary>
        public string AgreementGUID
        {
            get
            {
                return agreementGUID;
            }
            set
            {
                agreementGUID = value;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public string KeyMasterWebService
        {
            get
            {

                return keyMasterService;
            }
            set
            {


                keyMasterService = value;
            }
        }

        public string RunInHour
        {
            get
            {
                return hour;
            }
            set
            {
                hour = value;
            }
        }


        /// <summary>
        /// Returns the last processed batch, read from the batch
        /// configuration file when not yet set.
        /// </summary>
        public long LastBatch
        {
            get
            {
                if (lastBatch == -1L)
                {
                    lastBatch = LastBatchFromFile;
                }
                return lastBatch;
            }
            set
            {
                lastBatch = value;
            }
        }

        /// <summary>
        /// Returns the last load date, read from the batch
        /// configuration file when not yet set.
        /// </summary>
        public DateTime LastLoaded
        {
            get
            {
                DateTime unset = default(DateTime);
                if (lastLoaded.ToString() == unset.ToString())
                {
                    lastLoaded = LastLoadedFromFile;
                }
                return lastLoaded;
            }
            set
            {
                lastLoaded = value;
            }
        }

        /// <summary>
        /// Reads the last processed batch for this agreement from the
        /// batch configuration file, 0 when it cannot be read.
        /// </summary>
        protected long LastBatchFromFile
        {
            get
            {
                long batch = 0L;
                try
                {
                    batch = long.Parse(GetXMLConfigurationDocument().SelectSingleNode(string.Format("/EMISIM1/BatchIndex[@agreementGUID='{0}']", agreementGUID)).InnerText);
                }
                catch (Exception ex)
                {
                    LogWriter.Log(string.Format("ERROR: Returning 0.  There were problems reading from EMISIM1Config file to get the last processed batch: {0} ", ex.ToString()), ToString(), EventLogEntryType.Error);
                }
                return batch;
            }
        }

        /// <summary>
        /// Reads the last load date for this agreement from the
        /// batch configuration file, the default date when it cannot be read.
        /// </summary>
        private DateTime LastLoadedFromFile
        {
            get
            {
                DateTime loaded = default(DateTime);
                try
                {
                    XmlNode batchNode = GetXMLConfigurationDocument().SelectSingleNode(string.Format("/EMISIM1/BatchIndex[@agreementGUID='{0}']", agreementGUID));
                    if (batchNode.Attributes["lastLoaded"] != null)
                    {
                        loaded = DateTime.Parse(batchNode.Attributes["lastLoaded"].Value);
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.Log(string.Format("ERROR: Returning 01-01-0001.  There were problems reading from EMISIM1Config file to get the last processed date: {0} ", ex.ToString()), ToString(), EventLogEntryType.Error);
                }
                return loaded;
            }
        }

        /// <summary>
        /// Loads the batch configuration file from the current directory,
        /// an empty document when the file does not exist.
        /// </summary>
        private XmlDocument GetXMLConfigurationDocument()
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            if (File.Exists(string.Format(@"{0}\EMISIM1BatchConfig.xml", Directory.GetCurrentDirectory())))
            {
                string xml = File.ReadAllText(string.Format(@"{0}\EMISIM1BatchConfig.xml", Directory.GetCurrentDirectory()));
                doc.LoadXml(xml);
            }
            return doc;
        }

      
    #endregion
        #region Implementation of IConfiguration

        /// <summary>
        /// 
        /// </summary>
        public long ArchiveSizeThreshold
        {
            get
            {
                return archiveSizeThreshold;
            }
            set
            {
                archiveSizeThreshold = value;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public bool IsCurrent
        {
            get
            {
                return isCurrent;
            }
            set
            {
                isCurrent = value;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public int SourceID
        {
            get
            {
                return sourceid;
            }
            set
            {
                sourceid = value;
            }
        }



        #endregion
    }
}
