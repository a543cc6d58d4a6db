/*
 * Loads every file in a contiguous slice of a directory array through an ETL pass, deleting each
 * file that loads and then removing directories left empty. The constructor fixes a half-open
 * index range into the array that ProcessData receives later, and both bounds label every log
 * entry. ProcessData collects all files first, then loads them one by one, then tidies the
 * directories. It returns false if any file fails or any step throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using Evmeria.Lornelin.Service.Logging;
using Evmeria.Lornelin.IM1.EMIS.Common;

namespace Evmeria.Lornelin.IM1.EMIS.BulkDataLoader 
{                
    class BlockManager
    {
        private string localPassPhrase;
        private int from;
        private int to;
        
        private string controlSource;  
        private int threadIdentifier = -1;

        internal BlockManager(string src, int rangeFrom, int rangeTo)
        {
            from = rangeFrom;
            to = rangeTo;

            threadIdentifier = from;
            // With src "Svc", rangeFrom 3 and rangeTo 6, every log entry is tagged "Svc -
            // BulkLoadRange: 3-6".
            controlSource = string.Format("{0} - BulkLoadRange: {1}-{2}", src, from.ToString(), to.ToString());
            LogWriter.LogInfomationMsg(string.Format("Entering BulkLoad-BlockManager Construct: Directory Range: {0}-{1}", from.ToString(), to.ToString()), controlSource);
        }

        internal bool ProcessData(IConfiguration conf, string[] dirs)
        {
            var retVal = true;

            try
            {
                var files = new List<string>();
                var tmp = new StringBuilder(); // For LogWriter.LogInfomationMsg below.
                // The range is half-open, so from 3 and to 6 covers dirs[3], dirs[4] and dirs[5];
                // a bound past the array end throws, which the outer catch turns into false before
                // any file is loaded.
                for (var i = from; i < to; i++)
                {
                    tmp.Append(dirs[i] + " \r\n");
                    // Files are sorted by full path within each directory while directories keep
                    // index order, so the loading order is repeatable.
                    foreach (var d in Directory.GetFiles(dirs[i]).OrderBy(f => f))
                    {
                        files.Add(d);
                    }
                }

                LogWriter.LogInfomationMsg(string.Format("Directories included in this thread are: {0}", tmp), controlSource);

                localPassPhrase = conf.PassPhrase;
            
                foreach (var path in files)
                {
                    LogWriter.LogInfomationMsg("Entering BulkLoader", controlSource);

                    try
                    {
                        LogWriter.Log(string.Format("About to load the file: {0}", path), controlSource, EventLogEntryType.Verbose);

                        // A fresh ETL is created for each file, so no state carries from one file
                        // to the next.
                        var etl = new ETL(conf);
                        var res = etl.ProcessFile(path, controlSource);

                        // Only one retry is attempted, and its result alone decides success.
                        if (res == ETLResult.Retry)
                            res = etl.RetryFile(controlSource);

                        if (res == ETLResult.Success)
                        {
                            LogWriter.Log("Successfully loaded payload", controlSource, EventLogEntryType.FlowSuccessEvent);
                            LogWriter.Log(string.Format("About to delete the csv file: {0}", path), controlSource, EventLogEntryType.Verbose);
                            // Only successfully loaded files are deleted, along with any ".Bak"
                            // companion; failed files stay behind and keep their directory from
                            // being removed below.
                            File.Delete(path);
                                        
                            if(File.Exists(path+".Bak")) 
                                File.Delete(path+".Bak");
                        }
                        else
                        {
                            retVal = false;
                            LogWriter.Log(string.Format("Failed to BulkLoad payload {0}", path), controlSource, EventLogEntryType.FlowFailedEvent);
                        }                       
                    }
                    catch (Exception ex)
                    {
                        // This per-file catch lets the loop continue with the remaining files.
                        retVal = false;

                        LogWriter.Log(string.Format("Failed to BulkLoad payload {0}.\r\nError is: {1}", path, ex.ToString())
                            , controlSource, EventLogEntryType.Error);
                    }
                }

                LogWriter.Log("All the files in this thread have been through the loading process about to tidy up the directories.", controlSource, EventLogEntryType.FlowSuccessEvent);
            
                // Only files are counted, and Directory.Delete without the recursive flag throws
                // if subdirectories remain; that exception reaches the outer catch and skips the
                // remaining directories.
                for(var i = from; i < to; i++)
                {
                    var numFiles = Directory.GetFiles(dirs[i]).Count();

                    if (numFiles == 0)
                    {
                        LogWriter.Log(string.Format("Directory {0} is empty - Deleting", dirs[i]), controlSource, EventLogEntryType.Verbose);
                        Directory.Delete(dirs[i]);
                    }
                    else
                    {
                        // A leftover directory is logged as an error but does not by itself change
                        // the return value.
                        LogWriter.Log(string.Format("Directory {0} is NOT empty.", dirs[i]), controlSource, EventLogEntryType.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception while listing files or tidying directories marks the whole block
                // as failed.
                retVal = false;
                LogWriter.Log(string.Format("BULK LOAD ERROR: Not all files were BulkLoaded. {0} ", ex.ToString()), controlSource, EventLogEntryType.FlowFailedEvent);
            }
            return retVal;
        }
    }
}
