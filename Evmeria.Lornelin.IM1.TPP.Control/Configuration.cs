/*
 * Holds the settings for bulk loading TPP strategic report CSV files and picks the database loader
 * that matches them. Each property carries an Update attribute whose IncludeInUpdate flag marks it
 * as updatable or not. Database passwords are stored encrypted and decrypted on every read.
 * DTSXPractices gathers practice codes one assignment at a time and hands them back as a
 * comma-joined string, which GetLoader checks when it chooses between the SQL Server and Postgres
 * loaders.
 */
using System;
using Evmeria.Lornelin.Service.Logging;
using Evmeria.Lornelin.IM1.BaseControl.Utilities;
using Evmeria.Lornelin.IM1.TPP.Common;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using Evmeria.Lornelin.IM1.TPP.BulkDataLoader;


namespace Evmeria.Lornelin.IM1.TPP.Control
{
    [Serializable]
    public class Configuration : IConfiguration
    {
        #region Local Variables
        /// <summary>
        /// Defaults to 5 GiB (5 × 1024 × 1024 × 1024 = 5368709120 bytes) until ArchiveSizeThreshold
        /// is set.
        /// </summary>
        private long archiveSizeThreshold = 5368709120L;// DEFAULT VALUE IN BYTES.
        private string practiceCode;
        private string strategicReportDir;
        private string strategicReportSubDir;
        private string archiveReportSubDir;
        private string archiveFiles;
        private string bulkLoadConnectionStringPostgres;
        private string bulkLoadDatabasePasswordPostgres;
        private string bulkLoadConnectionStringsqlserver;
        private string bulkLoadDatabasePasswordsqlserver;

        private bool stageLoadOnlyDEBUGONLY;
        private int sqlServerBulkCopyBatchSize;
        /// <summary>
        /// Stays at 100000 unless SQLServerCSVBatchSize is assigned; sqlServerBulkCopyBatchSize has
        /// no default and starts at 0.
        /// </summary>
        private int sqlServerCSVBatchSize = 100000; //DEFAULT VALUE
        /// <summary>
        /// Backs both the DTSXPractices and ReSetDTSXPractices properties, so both act on the same
        /// list of practice codes.
        /// </summary>
        internal DTSXPractices practs;
        private string hour;

        private bool isCurrent = true;
        /// <summary>
        /// Holds -1 until something assigns SourceID.
        /// </summary>
        private int sourceid = -1;

        private List<string> srReportsRequired;
        /// <summary>
        /// When not null, this comma-separated list replaces srReportsRequired on every read of
        /// SRReportsRequired.
        /// </summary>
        private string srReportsRequiredCSVList;

        #endregion

        #region Constructor

        public Configuration()
        {
            practs = new DTSXPractices();
            // Sets the default list of 33 report file names, which is used while
            // SRReportsRequiredCSVList stays null.
            srReportsRequired = new List<string>() { "SRACTIVITYEVENT.CSV", "SRAPPOINTMENT.CSV", "SRCODE.CSV", "SRCONFIGUREDLISTOPTION.CSV", "SRCTV3TOVERSION2.CSV", "SREVENT.CSV", "SRGPPRACTICEHISTORY.CSV", "SRIMMUNISATION.CSV", "SRIMMUNISATIONCONSENT.CSV", "SRIMMUNISATIONCONTENT.CSV", "SRMEDICATIONREADCODEDETAILS.CSV", "SRPATIENT.CSV", "SRPATIENTADDRESSHISTORY.CSV", "SRPATIENTREGISTRATION.CSV", "SRPATIENTRELATIONSHIP.CSV", "SRPRIMARYCAREMEDICATION.CSV", "SRREFERRALIN.CSV", "SRROTA.CSV", "SRSTAFFMEMBER.CSV", "SRSTAFFMEMBERPROFILE.CSV", "SRSTAFFMEMBERPROFILEROLE.CSV", "SRTEMPLATE.CSV", "SRVISIT.CSV", "SRMAPPING.CSV", "SRMAPPINGGROUP.CSV", "SRAPPOINTMENTFLAGS.CSV", "SRPATIENTCONTACTDETAILS.CSV", "SRREFERRALINREFERRALREASON.CSV", "SRTRUST.CSV", "SRORGANISATION.CSV", "SRPROBLEM.CSV", "SRREFERRALOUTSTATUSDETAILS.CSV", "SRREFERRALOUT.CSV" };
        }
        #endregion

        #region Properties

        [Update(true)]
        public string PracticeCode
        {
            get { return practiceCode; }
            set { practiceCode = value; }
        }

        [Update(true)]
        public string StrategicReportDir
        {
            get { return strategicReportDir; }
            set { strategicReportDir = value; }
        }

        [Update(true)]
        public string StrategicReportSubDir
        {
            get { return strategicReportSubDir; }
            set { strategicReportSubDir = value; }
        }

        [Update(true)]
        public string ArchiveReportSubDir
        {
            get { return archiveReportSubDir; }
            set { archiveReportSubDir = value; }
        }

        [Update(true)]
        public string ArchiveFiles
        {
            get { return archiveFiles; }
            set { archiveFiles = value; }
        }

        [Update(true)]
        public string BulkLoadConnectionStringPostgres
        {
            get { return bulkLoadConnectionStringPostgres; }
            set { bulkLoadConnectionStringPostgres = value; }
        }

        [Update(true)]
        public string BulkLoadConnectionStringsqlserver
        {
            get { return bulkLoadConnectionStringsqlserver; }
            set { bulkLoadConnectionStringsqlserver = value; }
        }

        [Update(true)]
        public string BulkLoadDatabasePasswordPostgres
        {
            // Decrypts the stored ciphertext with the AES helper and the shared pass phrase on
            // each read. A null field stays null and is not decrypted.
            get
            {
                string decryptedPassword = null;
                if (bulkLoadDatabasePasswordPostgres != null)
                {
                    decryptedPassword = Obfuscation.DecryptStringAES(bulkLoadDatabasePasswordPostgres, Sensitive.passPhrase);
                }
                return decryptedPassword;
            }
            // Stores the value exactly as given, so whatever is assigned here must already be
            // encrypted or the getter's decryption will fail.
            set { bulkLoadDatabasePasswordPostgres = value; }
        }

        [Update(true)]
        internal string EncryptedBulkLoadDatabasePassword
        {
            // Returns the stored ciphertext without decrypting it.
            get { return bulkLoadDatabasePasswordPostgres; }
        }

        [Update(true)]
        public string BulkLoadDatabasePasswordsqlserver
        {
            get
            {
                string decryptedPassword = null;
                if (bulkLoadDatabasePasswordsqlserver != null)
                {
                    decryptedPassword = Obfuscation.DecryptStringAES(bulkLoadDatabasePasswordsqlserver, Sensitive.passPhrase);
                }
                return decryptedPassword;
            }
            // Like the Postgres password, the assigned value is kept as given and only decrypted
            // when it is read.
            set { bulkLoadDatabasePasswordsqlserver = value; }
        }

        [Update(true)]
        internal string EncryptedBulkLoadDatabasePasswordsqlserver
        {
            get { return bulkLoadDatabasePasswordsqlserver; }
        }

        [Update(true)]
        public long ArchiveSizeThreshold
        {
            get { return archiveSizeThreshold; }
            set { archiveSizeThreshold = value; }
        }

        [Update(true)]
        public string DTSXPractices
        {
            // Reads return the joined list, but a write appends rather than replaces: setting "A"
            // and then "B" makes the getter return "A,B".
            get { return practs.ToString(); }
            set { practs.PracticesToBeLoaded = value; }
        }

        [Update(true)]
        public string ReSetDTSXPractices
        {
            // Reads always return null; writes clear the list first, so after setting "C" only "C"
            // remains.
            get { return null; }
            set { 
                practs.ClearDTSXPracticeList();
                practs.PracticesToBeLoaded = value; }
        }

        [Update(true)]
        public int SQLServerBulkCopyBatchSize
        {
            get { return sqlServerBulkCopyBatchSize; }
            set { sqlServerBulkCopyBatchSize = value; }
        }

        [Update(true)]
        public int SQLServerCSVBatchSize
        {
            get { return sqlServerCSVBatchSize; }
            set { sqlServerCSVBatchSize = value; }
        }

        [Update(false)]
        public bool IsCurrent
        {
            get { return isCurrent; }
            set { isCurrent = value; }
        }

        [Update(false)]
        public int SourceID
        {
            get { return sourceid; }
            set { sourceid = value; }
        }

        [Update(true)]
        public string RunInHour
        {
            get { return hour; }
            set { hour = value; }
        }

        [Update(false)]
        public List<string> SRReportsRequired
        {
            get {
                // While the CSV list is set, each read rebuilds the list by splitting on commas
                // without trimming. "A.CSV, B.CSV" yields "A.CSV" and " B.CSV", and any list given
                // to the setter is thrown away on the next read.
                if (srReportsRequiredCSVList != null)
                {
                    srReportsRequired.Clear();
                    srReportsRequired = srReportsRequiredCSVList.Split(new[] { ',' }).ToList();
                }
                
                return srReportsRequired;
            }
            set
            {
                srReportsRequired = value;
            }
        }

        [Update(true)]
        public string SRReportsRequiredCSVList
        {
            get { return srReportsRequiredCSVList; }
            set { srReportsRequiredCSVList = value; }
        }

        #endregion
        /// <summary>
        /// Factory method that centralises the creation of the correct DataLoader type
        /// </summary>
        [Update(false)]
        internal BaseLoader GetLoader(string src)
        {
            // Returns a SQL Server loader only when all six SQL Server and path settings are
            // present, both Postgres settings are null, and at least one practice is listed. Any
            // other mix falls through to the Postgres loader, even when the Postgres settings are
            // missing too. For example, a complete SQL Server setup with no practices yields a
            // PostgresLoader.
            BaseLoader ldr = null;
            
            // IF required CONFIGURATION settings for SQLSERVER have been supplied 
            // AND NO required setting elements for POSTGRESS have been supplied
            // AND at least One DTSXPractice is NOT NULL
            // THEN try and load the SQLSERVER loader.
            if ((archiveReportSubDir != null) && (practiceCode != null) && (strategicReportDir != null)
                && (strategicReportSubDir != null) && (bulkLoadDatabasePasswordsqlserver != null) 
                && (bulkLoadConnectionStringsqlserver != null) 
                && (bulkLoadDatabasePasswordPostgres == null) && (bulkLoadConnectionStringPostgres == null)
                && (practs.ToString() != string.Empty))
            {
                LogWriter.LogInfomationMsg("Loading a TPP DTSX Bulk Loader Component", src);
                ldr = new SQLServerLoader(src, this);
            }
            else
            {
                LogWriter.LogInfomationMsg("Loading a TPP POSTGRES Bulk Loader Component", src);
                ldr = new PostgresLoader(src, this);
            }
        
            return ldr;
        }

        [Update(false)]
        public bool StageLoadOnlyFORDEBUGUSEONLY
        {
            get { return stageLoadOnlyDEBUGONLY; }
            set { stageLoadOnlyDEBUGONLY = value; }
        }
    } // EOF Configuration

    [Serializable]
    internal class DTSXPractices
    {
        private List<string> practicesToBeLoaded;

        internal DTSXPractices()
        {
            // Starts empty, so ToString returns string.Empty until a practice is added, and
            // GetLoader then rejects the SQL Server path.
            practicesToBeLoaded = new List<string>();
        }

        /// <summary>
        /// Write-only. Every assignment adds one entry, with duplicates and nulls kept as they are.
        /// </summary>
        public string PracticesToBeLoaded { set { practicesToBeLoaded.Add(value); } }

        public void ClearDTSXPracticeList()
        {
            practicesToBeLoaded.Clear();
        }

        public override string ToString()
        {
            StringBuilder bldr = new StringBuilder();

            foreach (string practice in practicesToBeLoaded)
            {
                // Adds a comma after every entry, so "A" and "B" build "A,B,".
                bldr.Append(String.Format("{0},", practice));
            }

            // Trim drops the trailing comma, but it also drops commas at the very start or end
            // that came from the entries themselves.
            return bldr.ToString().Trim(new [] {','});
        }
    } //EOF DTSXPractices

    /// <summary>
    /// Marks a configuration member with a flag that is read through IncludeInUpdate. The
    /// constructor always overwrites the default of true with the value passed in.
    /// </summary>
    [Serializable()]
    public class Update : Attribute
    {
        private bool inc = true;
        public bool IncludeInUpdate {
            get { return inc; }
        }

        public Update(bool includeInUpdate)
        {
            inc = includeInUpdate;
        }
    }
}
