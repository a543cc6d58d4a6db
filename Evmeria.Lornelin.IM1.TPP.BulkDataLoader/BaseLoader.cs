/*
 * Runs one load pass over report folders under a configured directory. Load first trims the
 * archive directory if it has grown past a size threshold. It then takes the folders that
 * OKToProcessFiles finds holding SRManifest.csv, and ProcessFolder narrows each folder's CSVs to
 * the configured report names. For each report the manifest picks the bulk or incremental insert
 * that subclasses implement, and the report is then archived or deleted, followed by the folder's
 * leftover files. Failures set flags on the shared errStatus object instead of stopping the run,
 * and once it is in error, later files are archived rather than deleted; empty subfolders are
 * cleaned at the end whatever happened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Evmeria.Lornelin.IM1.TPP.Common;
using Evmeria.Lornelin.Service.Logging;

namespace Evmeria.Lornelin.IM1.TPP.BulkDataLoader
{
    /// <summary>
    /// Subclasses supply the database work through the abstract members; this class owns the folder
    /// discovery, file selection and archive handling around them.
    /// </summary>
    public abstract class BaseLoader
    {
        /// <summary>
        /// Passed as the source name to every LogWriter call made here.
        /// </summary>
        protected string logSrc;
        /// <summary>
        /// Shared by every step of Load; setting its CanDataLoad property writes the value into the
        /// practice's XML config file, not just into memory.
        /// </summary>
        protected Error errStatus;

        private static List<Task> jobTasksList = new List<Task>();
        private static TaskFactory taskFactory;

        protected IConfiguration cnf;

        /// <summary>
        /// Called by Load once per folder, before any of that folder's reports are inserted.
        /// </summary>
        protected abstract void LoadManifest(string dirToProcess);
        /// <summary>
        /// Called by Load for each manifest row flagged 'N', and unconditionally for SRMapping and
        /// SRMappingGroup.
        /// </summary>
        protected abstract void InsertBulk(string dirToProcess, string report, string tableName, string FileDate);
        protected abstract void InsertIncremental(string dirToProcess, string report, string tableName, string searchFile, string FileDate);

        public abstract void SetFlag(IConfiguration conf);
        public abstract void DropHeap();
        /// <summary>
        /// Consulted by OKToProcessFiles for CanReport, but only on weekend days when no folders
        /// were found.
        /// </summary>
        public abstract Error GetFlag(IConfiguration conf);
        public abstract void RowCount();
        public abstract void DatabaseSize();


        System.Data.DataSet ds = new System.Data.DataSet();
        System.Data.DataTable dt = new System.Data.DataTable();

        /// <summary>
        ///  BaseLoader Constructor
        /// </summary>
        /// <param name="loggingSource"></param>
        /// <param name="config"></param>
        public BaseLoader(string loggingSource, IConfiguration config)
        {
            logSrc = loggingSource;
            cnf = config;
            // The practice code names the config file the Error object reads and writes.
            errStatus = new Error(config.PracticeCode);
        }

        /// <summary>
        ///  Manages the Archive directory to not exceed the maximum size allowed.
        /// </summary>
        /// <param name="archDir"></param>
        private void ManageArchiveDiretory(string archDir)
        {
            // The whole archive directory is removed, not just the oldest entries, once the summed
            // byte length of every file beneath it passes cnf.ArchiveSizeThreshold; with a
            // threshold of 1000 and 1200 bytes archived, everything goes. Later archive moves
            // recreate the folders they need.
            if (Directory.Exists(archDir))
            {
                long currentArchiveSize = GetDirectorySize(archDir);
                if (currentArchiveSize > cnf.ArchiveSizeThreshold)
                {
                    LogWriter.LogInfomationMsg(string.Format("The Archive directory {0} is above the threshold value.  About to delete it.", archDir), logSrc);
                    Directory.Delete(archDir, true);
                }
            }
        }
        /// <summary>
        ///  The in-event loader.
        /// </summary>
        public void Load()
        {
            try
            {
                taskFactory = Task.Factory;
                var SRDir = cnf.StrategicReportDir;
                var SRSubDir = cnf.StrategicReportSubDir;
                var SRArchivedSubDir = cnf.ArchiveReportSubDir;
                var submitterID = cnf.PracticeCode;

                LogWriter.Log("Starting Evmeria.Lornelin.IM1.TPP.BulkDataLoader", logSrc, EventLogEntryType.Information);
                LogWriter.Log("Checking files received", logSrc, EventLogEntryType.Information);
                // Paths are built by plain concatenation, so the configured directory parts must
                // carry their own separators.
                var arch = SRDir + submitterID + SRArchivedSubDir;
                this.ManageArchiveDiretory(arch);

                var requestedFile = cnf.SRReportsRequired;
                // May hold folders nested under the sub directory and, last, the practice root
                // itself.
                var okList = OKToProcessFiles(SRDir, SRSubDir, submitterID);
                foreach (var okFolder in okList)
                {
                    var FileList = this.ProcessFolder(okFolder, requestedFile);
                    // A value Convert.ToBoolean cannot read throws into the outer catch and ends
                    // the whole run.
                    var FilesToBeSaved = Convert.ToBoolean(cnf.ArchiveFiles);

                    // Process Manifest.
                    this.LoadManifest(okFolder);

                    // Bulk / Incremental
                    int bulkCount = 0;
                    // bulkCount accumulates over the whole folder, not per report.
                    foreach (var reportName in FileList)
                    {
                        try
                        {
                            LogWriter.Log(string.Format("Processing file {0}", reportName), logSrc, EventLogEntryType.Information);
                            
                            string FileName = Path.GetFileName(reportName);
                            // The manifest is reopened and scanned in full for every report; a row
                            // matches when its first column equals the file name without
                            // extension, ignoring case.
                            string PathToManifest = Path.Combine(okFolder, "SRManifest.csv");
                            string tableName = Path.GetFileNameWithoutExtension(FileName);
                            using (StreamReader inputFile = new StreamReader(PathToManifest))
                            {
                                while (!inputFile.EndOfStream)
                                {
                                    var line = inputFile.ReadLine();
                                    var parts = line.Split(',');
                                    if (parts[0].ToUpper().Equals(tableName.ToUpper()))
                                    {
                                        // Column 4 holds the file date and column 1 the
                                        // bulk/incremental flag; a matching row with fewer than
                                        // five columns throws and is handled by the per-file
                                        // catch.
                                        var FileDate = parts[4].ToUpper();

                                        // The two checks are independent, so a flag containing
                                        // both letters runs both inserts, and a report matched by
                                        // several rows is inserted once per row.
                                        if (parts[1].Contains('N'))
                                        {
                                            LogWriter.Log("Manifest is describing a bulk.", logSrc, EventLogEntryType.SuccessAudit);
                                            bulkCount++;
                                            this.InsertBulk(okFolder, reportName, tableName, FileDate);
                                        }
                                        if (parts[1].Contains('Y'))
                                        {
                                            LogWriter.Log("Manifest is describing an incremental.", logSrc, EventLogEntryType.SuccessAudit);
                                            // Every "SR" in the name becomes "ST", so "SRAbc"
                                            // gives "STAbc".
                                            string searchFile = tableName.Replace("SR", "ST");
                                            // Any ......ST.csv file that matches the data we are extracting.
                                            this.InsertIncremental(okFolder, reportName, searchFile, tableName, FileDate);
                                        }

                                    }

                                }
                            }

                            // These two tables are always bulk loaded with today's date in
                            // sortable "s" form (midnight time), even if the manifest already
                            // triggered a load for them.
                            if (tableName == "SRMapping" || tableName == "SRMappingGroup")
                            {
                                DateTime dateTime = DateTime.Today;
                                string FileDate = string.Format("{0:s}", dateTime);
                                this.InsertBulk(okFolder, reportName, tableName, FileDate);
                            }
                        }
                        catch (Exception e)
                        {
                            // Setting CanDataLoad false is persisted to the config file; the loop
                            // then carries on with the next report.
                            errStatus.IsInError = true;
                            errStatus.CanDataLoad = false;
                            LogWriter.Log(string.Format("There was an error processing the file: {0} Exception: {1}", reportName, e), logSrc, EventLogEntryType.Error);
                        }
                        finally
                        {
                            // Runs after every report, so the summary shows the bulk count so far
                            // and the "Bulk Load Detected" check can only succeed once every
                            // listed file has been counted as bulk.
                            LogWriter.Log(string.Format("There were {0} files configured to load, of which {1} were bulk files.", FileList.Count.ToString(), bulkCount.ToString()), logSrc,
                                EventLogEntryType.Information);

                            if (bulkCount == FileList.Count)
                            {
                                LogWriter.Log("Bulk Load Detected.", logSrc, EventLogEntryType.SuccessAudit);
                            }

                            // The report is moved or deleted even when its load failed; an error
                            // state forces the archive branch.
                            DeleteOrArchiveFile(reportName, arch, Path.GetFileName(reportName), FilesToBeSaved);
                        }
                    }
                    // Whatever is left in the folder afterwards, such as the manifest and
                    // unrequested CSVs, is archived or deleted the same way.
                    DeleteOrArchiveUnwantedFile(okFolder, arch, FilesToBeSaved);
                }
            }
            catch (Exception e)
            {
                errStatus.IsInError = true;
                errStatus.CanDataLoad = false;
                LogWriter.Log(string.Format("ERROR Processing job - {0} - {1}", e.Message, e), logSrc, EventLogEntryType.Error);
            }
            finally
            {
                // Runs even after a failure in the outer try, so folders emptied during the run
                // are removed.
                CleanStrategicReportSubDir();
            }
        }
        /// <summary>
        ///  Checks for remaining files that we have not yet processed, removes them from the list if they are stale.
        /// </summary>
        /// <param name="StrategicReportDir"></param>
        /// <param name="StrategicReportSubDir"></param>
        /// <param name="PracticeCode"></param>
        /// <returns> A collection of okay to process folders </returns>
        private List<string> OKToProcessFiles(string StrategicReportDir, string StrategicReportSubDir, string PracticeCode)
        {
            LogWriter.Log("Looking for files to process", logSrc, EventLogEntryType.Information);
            
            // This is the same base path that CleanStrategicReportSubDir later sweeps.
            var path = StrategicReportDir + PracticeCode + StrategicReportSubDir;
            
            LogWriter.Log("Looking for archived folders in " + path, logSrc, EventLogEntryType.Information);
            var list = new List<string>();
            if (Directory.Exists(path))
            {
                // AllDirectories lists nested folders as well, each checked for its own manifest.
                string[] directories = Directory.GetDirectories(path, "*.*", SearchOption.AllDirectories);
                foreach (var folder in directories)
                {
                    bool manifestFile = File.Exists(Path.Combine(folder, "SRManifest.csv"));
                    if (manifestFile)
                    {
                        list.Add(folder);
                    }
                    else
                    {
                        LogWriter.Log(string.Format("{0} does not contain SRManifest all files within {0} will be deleted along with the folder", folder), logSrc, EventLogEntryType.Warning);
                        // Gathered before the delete so the log below can still name the removed
                        // files and their sizes.
                        var FilesInformation = GetFileInformation(folder);
                        Directory.GetFiles(folder).ToList().ForEach(File.Delete);
                        // A folder that still holds subfolders is kept, so each listed subfolder is
                        // checked in its turn; CleanStrategicReportSubDir removes it once emptied.
                        if (Directory.GetDirectories(folder).Length == 0)
                            Directory.Delete(folder, true);
                        LogWriter.Log(string.Format("The following files have been deleted from the folder {0}\r\n {1}", folder, FilesInformation), logSrc, EventLogEntryType.Warning);
                    }
                }
            }

            // The practice root is checked last, so any queued folders are processed before the
            // latest delivery.
            path = StrategicReportDir + PracticeCode;
            
            LogWriter.Log("Looking for latest files in " + path, logSrc, EventLogEntryType.Information);
            var rootManifestFile = File.Exists(Path.Combine(path, "SRManifest.csv"));
            if (rootManifestFile)
            {
                LogWriter.Log("Found folder, looking for SRManifest.csv", logSrc, EventLogEntryType.Information);
                list.Add(path);
            }

            // An empty list is an error only on weekdays, or at weekends when GetFlag reports
            // CanReport false; short-circuiting means GetFlag is called only on weekend days.
            // CanDataLoad stays true here, so the next run may still load.
            if (list.Count == 0 && (IsWeekDay() || !GetFlag(cnf).CanReport))
            {
                errStatus.IsInError = true;
                errStatus.CanDataLoad = true;
                LogWriter.Log(string.Format("Found {0} folders to process", list.Count), logSrc, EventLogEntryType.Warning);
            }
            else
            {
                LogWriter.Log(string.Format("Found {0} folders to process", list.Count), logSrc, EventLogEntryType.Information);
            }

            return list;
        }

        /// <summary>
        /// Builds one "Name ... Length in bytes ..." line per top-level file for the deletion log.
        /// </summary>
        private string GetFileInformation(string directoryPath)
        {
            StringBuilder information = new StringBuilder();
            var result = Directory.GetFiles(directoryPath).ToList();
            foreach (var file in result)
            {
                var fileInformation = new FileInfo(file);
                information.Append(string.Format("Name: {0} Length in bytes: {1}\r\n", fileInformation.Name, fileInformation.Length.ToString()));
            }
            return information.ToString();
        }

        private bool IsWeekDay()
        {
            bool Weekday = true;

            // DayOfWeek's enum name is used rather than a localised day name, so the comparison
            // holds in any culture.
            string DateToCheck = DateTime.Today.DayOfWeek.ToString().ToUpper();
            LogWriter.Log(string.Format("Today is {0}", DateToCheck), logSrc, EventLogEntryType.Information);

            if (DateToCheck == "SATURDAY" || DateToCheck == "SUNDAY")
            {
                Weekday = false;
            }
            return Weekday;
        }

        /// <summary>
        ///  Process a in-event folder.
        /// </summary>
        /// <param name="DirPath"></param>
        /// <param name="WantedFiles"></param>
        /// <returns></returns>
        private List<string> ProcessFolder(string DirPath, List<string> WantedFiles)
        {
            // Only top-level .csv files are considered, and a file is kept only when its full
            // name, extension included, equals a wanted entry ignoring case.
            string[] results = Directory.GetFiles(DirPath, "*.csv", SearchOption.TopDirectoryOnly);
            int Counter = 0;
            List<string> InputCsv = results.ToList();
            // Two copies let items be removed from csv while InputCsv is enumerated; Counter
            // tracks the current index in csv. For files a, b, c with only b wanted: a is removed
            // at 0 and Counter returns to 0, b stays at 0 and Counter becomes 1, c is removed at
            // 1, leaving just b.
            List<string> csv = results.ToList();
            foreach (string singleFile in InputCsv)
            {
                int FoundCounter = 0;
                var report = Path.GetFileName(singleFile);
                foreach (var WantedReport in WantedFiles)
                {
                    var check = report.ToUpper().Equals(WantedReport.ToUpper(), StringComparison.Ordinal);
                    if (check)
                    {
                        FoundCounter++;
                    }
                }
                if (FoundCounter == 0)
                {
                    //We do not want the file, remove it from the output collection
                    csv.RemoveAt(Counter);
                    Counter--;
                }
                Counter++;
            }
            // No wanted files flags an error but leaves CanDataLoad true.
            if (csv.Count == 0)
            {
                LogWriter.Log(string.Format("Found {0} files to process.", csv.Count), logSrc, EventLogEntryType.Warning);
                errStatus.IsInError = true;
                errStatus.CanDataLoad = true;

            }
            else
            {
                LogWriter.Log(string.Format("Found {0} files to process", csv.Count), logSrc, EventLogEntryType.Information);
            }

            return csv;
        }
        /// <summary>
        /// Gets the Total Size of Files In Directory
        /// </summary>
        /// <param name="parentDirectory"></param>
        /// <returns>The size of the directory</returns>
        private long GetDirectorySize(string parentDirectory)
        {

            // Sums byte lengths of every file in all subfolders; an empty tree gives 0.
            long totalSize = new DirectoryInfo(parentDirectory).GetFiles("*.*", SearchOption.AllDirectories)
              .Sum(file => file.Length);
            return totalSize;
        }
        /// <summary>
        ///  Deletes or archives a file
        /// </summary>
        /// <param name="Report"></param>
        /// <param name="ArchiveReportDir"></param>
        /// <param name="ReportName"></param>
        /// <param name="FilesToBeSaved"></param>
        private void DeleteOrArchiveFile(string Report, string ArchiveReportDir, string ReportName, bool FilesToBeSaved)
        {
            try
            {
                // Files are kept when archiving is configured or when any error has occurred so
                // far in this run.
                if (FilesToBeSaved || errStatus.IsInError)
                {
                    var dt = DateTime.Today;
                    var title = dt.ToString("yyyyMMdd");
                    // A report from a path containing "Archived" keeps its parent folder's name in
                    // the archive; any other report goes under today's yyyyMMdd folder.
                    var isArchivedFolder = Report.Contains("Archived");
                    string ProcessedFolderName;
                    if (isArchivedFolder)
                    {
                        ProcessedFolderName = Path.GetFileName(Path.GetDirectoryName(Report));
                    }
                    else
                    {
                        ProcessedFolderName = title;
                    }

                    // Today's dated folder is created even when the report goes to a differently
                    // named folder.
                    var dir = new DirectoryInfo(Path.Combine(ArchiveReportDir, title));
                    if (!Directory.Exists(Path.Combine(ArchiveReportDir, dir.Name)))
                        Directory.CreateDirectory(Path.Combine(ArchiveReportDir, dir.Name));
                    if (!Directory.Exists(Path.Combine(ArchiveReportDir, ProcessedFolderName)))
                        Directory.CreateDirectory(Path.Combine(ArchiveReportDir, ProcessedFolderName));

                    var des = Path.Combine(ArchiveReportDir, ProcessedFolderName, ReportName);
                    // File.Move does not overwrite, so an earlier copy at the destination is
                    // removed first.
                    if (File.Exists(des))
                        File.Delete(des);

                    if (File.Exists(Report))
                        File.Move(Report, des);

                    LogWriter.Log("Successfully moved: " + Report + " to : " + des, logSrc, EventLogEntryType.Information);
                }
                else
                {
                    if (File.Exists(Report))
                        File.Delete(Report);

                    LogWriter.Log("Successfully removed: " + Report, logSrc, EventLogEntryType.Information);
                }
            }
            catch (Exception e)
            {
                // Failures are only logged, so the run goes on to the next report.
                LogWriter.Log(string.Format("Failed to move file " + Report + ": {0}", e.Message), logSrc, EventLogEntryType.Error);
            }
        }
        /// <summary>
        ///  Deletes or archives the unwanted file
        /// </summary>
        /// <param name="DirToProcess"></param>
        /// <param name="ArchiveReportDir"></param>
        /// <param name="FilesToBeSaved"></param>
        private void DeleteOrArchiveUnwantedFile(string DirToProcess, string ArchiveReportDir, bool FilesToBeSaved)
        {
            try
            {
                if (FilesToBeSaved || errStatus.IsInError)
                {
                    var title = DateTime.Today.ToString("yyyyMMdd");
                    // Same naming rule as DeleteOrArchiveFile, but based on the processed folder's
                    // own name.
                    var isArchivedFolder = DirToProcess.Contains("Archived");
                    string ProcessedFolderName;
                    if (isArchivedFolder)
                    {
                        DirectoryInfo dirInfo = new DirectoryInfo(DirToProcess);
                        ProcessedFolderName = dirInfo.Name;
                    }
                    else
                    {
                        ProcessedFolderName = title;
                    }

                    var dir = new DirectoryInfo(Path.Combine(ArchiveReportDir, ProcessedFolderName));
                    if (!Directory.Exists(Path.Combine(ArchiveReportDir, dir.Name)))
                        Directory.CreateDirectory(Path.Combine(ArchiveReportDir, dir.Name));
                    // From here on ArchiveReportDir points at the target subfolder, so the
                    // Oddfiles move below lands inside it.
                    ArchiveReportDir = Path.Combine(ArchiveReportDir, dir.Name);
                    foreach (string file in Directory.GetFiles(DirToProcess, "*.*"))
                    {
                        var fileName = Path.GetFileName(file);
                        if (File.Exists(Path.Combine(ArchiveReportDir, fileName)))
                            File.Delete(Path.Combine(ArchiveReportDir, fileName));
                        File.Move(file, Path.Combine(ArchiveReportDir, fileName));
                        LogWriter.Log("Moving unwanted file: " + fileName, logSrc, EventLogEntryType.Information);
                    }
                    // The Oddfiles subfolder is moved whole, replacing any copy already archived;
                    // paths are joined with a backslash.
                    if (Directory.Exists(DirToProcess + @"\Oddfiles"))
                    {
                        if (Directory.Exists(ArchiveReportDir + @"\Oddfiles"))
                            Directory.Delete(ArchiveReportDir + @"\Oddfiles", true);

                        Directory.Move(DirToProcess + @"\Oddfiles", ArchiveReportDir + @"\Oddfiles");

                    }
                
                }
                else
                {
                    // Only top-level files and Oddfiles are removed; other subfolders stay for
                    // CleanStrategicReportSubDir.
                    foreach (string file in Directory.GetFiles(DirToProcess, "*.*"))
                    {
                        var fileName = Path.GetFileName(file);
                        File.Delete(Path.Combine(DirToProcess, fileName));
                        LogWriter.Log("Deleted unwanted file: " + fileName, logSrc, EventLogEntryType.Information);
                    }

                    if (Directory.Exists(DirToProcess + @"\Oddfiles"))
                    {
                        Directory.Delete(DirToProcess + @"\Oddfiles", true);
                    }
                }
            }
            catch (Exception e)
            {
                LogWriter.Log(string.Format("Failed to move / delete file(s) {0}", e.ToString()), logSrc, EventLogEntryType.Error);
            }
        }
        /// <summary>
        /// Empties a folder path of all files and other folders.
        /// </summary>
        /// <param name="FolderName"></param>
        private void ClearFolder(string FolderName)
        {
            // Files go first, then each subfolder is emptied recursively before it is deleted,
            // since DirectoryInfo.Delete() without a recursive flag fails on a non-empty folder.
            DirectoryInfo dir = new DirectoryInfo(FolderName);

            foreach (FileInfo fi in dir.GetFiles())
            {
                fi.Delete();
            }

            foreach (DirectoryInfo di in dir.GetDirectories())
            {
                ClearFolder(di.FullName);
                di.Delete();
            }
        }
        /// <summary>
        /// Cleans up a processed SK folder.
        /// </summary>
        private void CleanStrategicReportSubDir()
        {
            LogWriter.Log("Cleaning StrategicReportSubDirs", logSrc, EventLogEntryType.Information);
            string path = string.Format(@"{0}{1}{2}", cnf.StrategicReportDir, cnf.PracticeCode, cnf.StrategicReportSubDir);
            if (Directory.Exists(path))
            {
                // Only immediate subfolders are checked, and a subfolder with no files of its own
                // is deleted recursively, taking any nested content with it.
                string[] directories = Directory.GetDirectories(path);
                foreach (var folder in directories)
                {
                    DirectoryInfo info = new DirectoryInfo(folder);
                    if (info.GetFiles().Length == 0)
                    {
                        LogWriter.Log(string.Format("StrategicReportSubDir {0} has no files - about to delete.", folder), logSrc, EventLogEntryType.Information);
                        info.Delete(true);
                    }
                }
            }
        }
    }
}
