using System;
using System.Collections.Generic;
using Evmeria.Lornelin.IM1.EMIS.Common;
using Evmeria.Lornelin.Service.Logging;
using System.IO;
using System.Linq;
using System.Threading;

namespace Evmeria.Lornelin.IM1.EMIS.BulkDataLoader
{
    /// <summary>
    /// Manages the threads that are started within the bulk loader.
    /// </summary>
    public class LocalThreadController
    {
        bool isComplete = false;
        bool isInError = false;
        Int32 numberOfReturnedThreads = 0;
        Int32 threadCounter = 0;
        string controlSource = string.Empty;
        
        /// <summary>
        /// Indicates if the thread process has completed.
        /// Once set never changes back to incomplete.
        /// </summary>
        public bool IsComplete
        {
            get
            {
                // Logs on every read, so a caller that polls writes one entry per poll.
                LogWriter.Log(string.Format("The number of returned threads is: {0}.  Expecting a total of: {1}",
                                                              numberOfReturnedThreads, threadCounter), controlSource, EventLogEntryType.Information);
                // Both counters start at zero, so this is true before Start has counted the
                // blocks. It also stays true if Start throws before that point.
                if(threadCounter == numberOfReturnedThreads)
                {
                    isComplete = true;
                }
                return isComplete;
            }
        }

        /// <summary>
        /// Indicates if any one of the threads has shown in an indeterminant state.
        /// </summary>
        public bool IsInError
        {
            get
            {
                return isInError;
            }
        }
        
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="src">the application name as passed to the constructor</param>
        public LocalThreadController(string src)
        {
            controlSource = src;
        }

        /// <summary>
        /// Where there are many mb's of data to be loaded this method sub-divides the extraction folder into 
        /// sub-divisions that better align to the record type (ie VH01 = Visit header).
        /// </summary>
        /// <param name="conf">The configuration object to shares the variables in the bulk loader to the local thread manager.</param>
        private void SubDivide(IConfiguration conf)
        {
            //-- Every file in the extraction directory is assumed to be for bulk data loading; all that do not comply
            //-- with the file naming convention MERGEDATA_XXXXXXXXXXX_XXXX.csv; will cause an exception.
            string[] files = Directory.GetFiles(conf.LocalExtractionDirectory, "*.csv", SearchOption.TopDirectoryOnly);

            foreach (string file in files)
            {
                //* Assumes the following input: D:\\Extraction\\MERGEDATA\\MERGEDATA_EX_0059_0000.csv
                //* * Convert the file name by splitting upon the underscore character.  Gives the following results:
                //* * MERGEDATA   EX   0059   0000.csv
                //* * SUBDIVIDED output will be:  D:\\Extraction\\MERGEDATA\\EX_0059\\MERGEDATA_EX_0059_0000.csv
                FileMove(file, GetTblName(file), conf);
            }
        }

        private string GetTblName(string fileName)
        {
            string[] parts = Path.GetFileName(fileName).Split(new []{"_"}, StringSplitOptions.None);
            // Needs at least three underscore-separated parts. Fewer throws
            // IndexOutOfRangeException, which reaches Start's general catch and sets IsInError.
            // Files moved before it stay where they were moved.
            return string.Format("{0}_{1}", parts[1], parts[2]);
        }

        //* Assumes the following input: D:\\Extraction\\MERGEDATA\\MERGEDATA_EX_0051_0000.csv
        //* and also asssumes that table name is in the form: TableName_XXX_XXXX.csv.
        //* The file name is split upon the underscore character and the elements at [1] and [2] are selected.  Gives the following results:
        //* string is split into String[4]
        //* string 0:MERGEDATA; string 1:EX; string 2:0051; string 3:0000.csv
        //* SUBDIVIDED output will be:  D:\Extraction\MERGEDATA\EX_0051\MERGEDATA_EX_0051_0000.csv 
        private void FileMove(string fName, string tblName, IConfiguration conf)
        {
            //* Check that the Target directory exists and create it if not.
            //* Move the source file to the target directory.

            if(!Directory.Exists(Path.Combine(conf.LocalExtractionDirectory, tblName)))
            {
                LogWriter.Log(string.Format("Directory {0} did not exist.  About to create it.", Path.Combine(conf.LocalExtractionDirectory, tblName)), controlSource, EventLogEntryType.Warning);
                Directory.CreateDirectory(Path.Combine(conf.LocalExtractionDirectory, tblName));
            }

            string newfName = Path.Combine(conf.LocalExtractionDirectory, tblName, Path.GetFileName(fName));
            LogWriter.Log(string.Format("About to move file: {0} to {1}", fName, newfName), controlSource, EventLogEntryType.Information);
            
            //* If the file already exists then delete it
            if(File.Exists(newfName))
            {
                LogWriter.Log(string.Format("File {0} already exists will delete and replace.", newfName), controlSource, EventLogEntryType.FailureAudit);
                // File.Move throws if the target exists, so an earlier copy is removed first.
                File.Delete(newfName);
            }

            File.Move(fName, newfName);
        }

        /// <summary>
        /// Controls the threads that can be streamed for processing.
        /// </summary>
        /// <param name="conf"></param>
        public void Start(IConfiguration conf)
        {
            try
            {
                //* Get rid of the odd files prior to the process proper.
                if (Directory.Exists(conf.LocalExtractionDirectory + @"\Oddfiles"))
                {
                    // Deleted before subdividing, otherwise GetDirectories would list Oddfiles as
                    // a folder to load.
                    Directory.Delete(conf.LocalExtractionDirectory + @"\Oddfiles", true);
                }

                string[] directories = new[] {conf.LocalExtractionDirectory};
                // The cap below applies to this run only; the shared configuration keeps its value.
                int bulkLoadBlocks = conf.BulkLoadBlocks;

                // With one block or fewer the CSVs stay in the top folder. That folder is then the
                // only entry, which yields a single block.
                if (bulkLoadBlocks > 1)
                {
                    SubDivide(conf);
                    // Takes every subfolder, including any left from earlier runs, not only those
                    // just created.
                    directories = Directory.GetDirectories(conf.LocalExtractionDirectory);
                }

                // Counts folders, not files.
                var fileCount = directories.Count();

                if(bulkLoadBlocks > fileCount)
                {
                    // Never more blocks than folders. With no folders both become zero, and the
                    // single-block branch below keeps this from dividing by zero.
                    bulkLoadBlocks = fileCount;
                }
                //* Divides the number of files into the number of BulkLoadBlocks to determin the start/end of the block
                //* but has a remainder.  Does not know where to put the remainder so just sticks it on at the end.
                //* eg: processFiles = count (778) / 50 = 15 evenly and remainder is 28.
                //* put 15 in each block and sticks remainder on last block.
                List<BlockManager> blocks = new List<BlockManager>();
                // After the cap this only holds when the two are equal, e.g. 3 folders and 3
                // blocks give one block over all three.
                if (fileCount <= bulkLoadBlocks)
                {
                    LogWriter.LogInfomationMsg("Only one block is required.", controlSource);
                    blocks.Add(new BlockManager(controlSource, 0, fileCount));
                }
                else
                {
                    // A BulkLoadBlocks of zero with folders present throws DivideByZeroException
                    // here, which the general catch turns into IsInError.
                    Int32 processFiles = fileCount / bulkLoadBlocks;
                    // 778 folders over 50 blocks is a step of 15. That gives 52 blocks, the last
                    // holding 13, so the thread count can exceed BulkLoadBlocks.
                    for (int x = 0; x < fileCount; x += processFiles)
                    {
                        if ((x + processFiles) < fileCount)
                        {
                            // Ranges adjoin: each block starts where the previous one ended.
                            blocks.Add(new BlockManager(controlSource, x, (x + processFiles)));
                        }
                        else
                        {
                            // The last block is clipped to fileCount.
                            blocks.Add(new BlockManager(controlSource, x, fileCount));
                        }
                    }   
                }
                // Must be set before any BeginInvoke. Left at zero while threads start, IsComplete
                // would see 0 equal 0 and latch complete.
                threadCounter = blocks.Count();
                LogWriter.LogInfomationMsg(string.Format("There are {0} threads to be used in this Bulk Load task.", threadCounter.ToString()), controlSource);
                //* use block to execute code asynchronus.
                foreach (BlockManager b in blocks)
                {
                    // Each block runs on a thread-pool thread, and Start returns without waiting
                    // for any of them.
                    AsyncCallback cb = new AsyncCallback(this.Notify);
                    AsynchDel del = new AsynchDel(StartProcess);
                    del.BeginInvoke(b, conf, directories, cb, del);
                }
            }
            catch (ArgumentNullException err)
            {
                // This path leaves IsInError false. If thrown before the blocks are counted,
                // IsComplete also reads true.
                LogWriter.Log(string.Format("There may be no CSV files to process.  InnerStack for reference is: {0}",
                                            err.ToString()), controlSource, EventLogEntryType.FailureAudit);
            }
            catch (Exception err)
            {
                isInError = true;
                LogWriter.Log(string.Format("ERROR: Not all files were Bulk Loaded. {0} ",err.ToString()), controlSource, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Executes the bulk data loader in a threaded delivery mode.
        /// </summary>
        /// <param name="b">The BlockManager object which controls what for each object that will be run.</param>
        /// <param name="conf">The configuration object as used throughout the bulk data loader.</param>
        /// <param name="dirs">The directories that contain the jobs that have been staged within the Extraction directory.</param>
        /// <returns></returns>
        private bool StartProcess(BlockManager b, IConfiguration conf, string[] dirs)
        {
            var success = true;
            // Exceptions stop here so none reaches EndInvoke in Notify, which would rethrow it on
            // the callback thread.
            try
            {
                success = b.ProcessData(conf, dirs); 
            }
            catch(Exception err)
            {
                success = false;
                LogWriter.Log(string.Format("ERROR: {0} ", err.ToString()), controlSource, EventLogEntryType.Error); 
            }
            return success;
        }

        private void Notify(IAsyncResult res)
        {
            // Retrieve the original delegate from AsyncState object
            AsynchDel del = (AsynchDel) ((System.Runtime.Remoting.Messaging.AsyncResult)res).AsyncDelegate;
            // Returns StartProcess's value. A false sets IsInError, which nothing resets.
            var success = del.EndInvoke(res);
            if(!success)
            {
                isInError = true;
            }
            // Callbacks run concurrently, so a plain increment could lose a count and the counters
            // would never match. Counted after IsInError is set, so a caller sees it once complete.
            Interlocked.Increment(ref numberOfReturnedThreads);
            LogWriter.LogInfomationMsg(string.Format("{0} threads have returned. This thread had a success value of {1}", numberOfReturnedThreads, success.ToString()), controlSource);
        }

        public void WriteFlagStatus(bool canReport, IConfiguration conf)
        {
            // Errors are only logged; IsInError is not changed.
            try
            {
                ETL psql = new ETL(conf);
                psql.SetFlag(canReport, controlSource);
            }
            catch(Exception err)
            {
                LogWriter.Log(string.Format("ERROR: {0} ", err.ToString()), controlSource, EventLogEntryType.Error);
            }
        }

        public void LogDatabaseRowCounts(IConfiguration conf)
        {
            // A failure in RowCount skips DatabaseSize; errors are only logged.
            try
            {
                ETL psql = new ETL(conf);
                psql.RowCount(controlSource);
                psql.DatabaseSize(controlSource);
            }
            catch(Exception err)
            {
                LogWriter.Log(string.Format("ERROR: {0} ", err.ToString()), controlSource, EventLogEntryType.Error);
            }
        }
    }
}
