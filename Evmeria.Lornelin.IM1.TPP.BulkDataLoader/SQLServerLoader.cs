/*
 * Stages report CSV data in a SQL Server stage database and copies it into each configured
 * practice's live database. The constructor creates the stage database through the CSV manager and
 * keeps its name, which later connections target and which is formatted into the load scripts.
 * InsertBulk and InsertIncremental stage a report, decide whether the table is global from its
 * column list, run the matching script once per practice inside a transaction, and then record the
 * file date in every practice database. The flag, row-count and size methods walk the same
 * comma-separated practice list, opening one connection per database named "ACS_" plus the
 * practice code.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Evmeria.Lornelin.IM1.TPP.Common;
using Evmeria.Lornelin.Service.Logging;


namespace Evmeria.Lornelin.IM1.TPP.BulkDataLoader
{
    public class SQLServerLoader : BaseLoader
    {
        private IConfiguration conf;
        /// <summary>
        /// Built with the same logging source and configuration as this loader; it creates the
        /// stage database and loads each report into a stage table.
        /// </summary>
        private SQLServerCSVManager csvManager;
        /// <summary>
        /// Name returned by CreateStageDatabase. It is the database for the load and column-lookup
        /// connections, and it fills the {2} placeholder of the load scripts.
        /// </summary>
        private string dynamicStageDB;

        public SQLServerLoader(string loggingSource, IConfiguration config)
            : base(loggingSource, config)
        {
            this.conf = config;
            this.csvManager = new SQLServerCSVManager(loggingSource, config);
            // Creating the loader therefore creates the stage database, before any load method has
            // been called.
            this.dynamicStageDB = this.csvManager.CreateStageDatabase();
        }
        /// <summary>
        /// Runs the GetTableColumns script, formatted with practiceDatabase and tbl, and turns its
        /// single comma-separated scalar into a bracketed column list. The connection always
        /// targets the stage database; practiceDatabase only appears in the SQL text. Example: a
        /// scalar ",ID, Name" loses its leading comma, is split and trimmed to "ID" and "Name",
        /// builds "[ID],[Name]," and is returned as "[ID],[Name]".
        /// </summary>
        private string GetTableColumns(string tbl, string practiceDatabase)
        {
            StringBuilder strColumns = new StringBuilder();
            using (var connection = new SqlConnection(string.Format(conf.BulkLoadConnectionStringsqlserver, conf.BulkLoadDatabasePasswordsqlserver, dynamicStageDB)))
            {
                connection.Open();
                try
                {
                    string strColListTrimedEnd = null;
                    string strSql = string.Format(SQLScripts.GetTableColumns, practiceDatabase, tbl);
                    using (var cmd = new SqlCommand(strSql, connection))
                    {
                        cmd.CommandType = CommandType.Text;
                        LogWriter.Log(string.Format("GetTableColumns - Getting the table columns for table {0} using the following sql: {1}", tbl, strSql), logSrc, EventLogEntryType.Verbose);
                        strColListTrimedEnd = cmd.ExecuteScalar().ToString();
                        // The script's result begins with a comma. Stripping it keeps the split
                        // from producing an empty first column.
                        strColListTrimedEnd = strColListTrimedEnd.TrimStart(new char[] { ',' });
                        LogWriter.Log(string.Format("GetTableColumns - returned the following: {0}", strColListTrimedEnd), logSrc, EventLogEntryType.Verbose);

                    }
                    if (strColListTrimedEnd != null)
                    {
                        
                        string[] strColumnArray = strColListTrimedEnd.Split(',');
                        List<string> strColumnList = strColumnArray.Select(p => p.Trim()).ToList();
                        foreach (string col in strColumnList)
                        {
                            strColumns.Append(string.Format("[{0}],", col));
                        }

                    }
                }
                catch (Exception ex)
                {
                    LogWriter.Log(string.Format("GetTableColumns - ExecuteReader Error:{0}", ex), logSrc, EventLogEntryType.Error);
                    // Errors are logged and rethrown, so a failed lookup aborts the load that
                    // asked for the columns. The finally block still closes the connection.
                    throw;
                }
                finally
                {
                    connection.Close();
                }
            }
            // Drops the trailing comma left by the loop.
            return strColumns.ToString().TrimEnd(new char[] { ',' });
        }
        /// <summary>
        /// A table is treated as global when its column list lacks "[IDOrganisationVisibleTo]". The
        /// match is exact and case-sensitive against the bracketed form that GetTableColumns
        /// returns.
        /// </summary>
        private bool TableIsGlobal(string tbl, string practiceDatabase)
        {
            bool isGlobal = false;
            string[] strColumnArray = GetTableColumns(tbl, practiceDatabase).Split(',');

            List<string> strColumns = strColumnArray.Select(p => p.Trim()).ToList();
            isGlobal = !strColumns.Contains("[IDOrganisationVisibleTo]");
            return isGlobal;
        }
        protected override void LoadManifest(string dirToProcess)
        {
          //not used in sql server loader
        }
        /// <summary>
        /// Stages the report, then picks the global or practice-specific bulk script depending on
        /// the table's columns, and runs it for every practice in cnf.DTSXPractices. The global
        /// check runs after staging and passes the stage database name. Passing "Yes" afterwards
        /// makes Setloadedtables insert a bulk record, using tableName both as the file and as the
        /// table.
        /// </summary>
        protected override void InsertBulk(string dirToProcess, string report, string tableName, string FileDate)
        {
         
            LogWriter.Log("Entering Sanitise", logSrc, EventLogEntryType.Verbose);
            csvManager.LoadStageingTable(report);
            LogWriter.Log(string.Format("Checking to see if table ({0}) is global.", tableName), logSrc, EventLogEntryType.Verbose);
            if (TableIsGlobal(tableName,dynamicStageDB))
            {
                LogWriter.Log("About to execute a GLOBAL Bulk Insert", logSrc, EventLogEntryType.Verbose);
                this.ExecuteLoad(cnf.DTSXPractices, tableName, SQLScripts.BulkGlobalLoadLiveTableFromStage);
            }
            else
            {
                LogWriter.Log("About to execute a PRACTICE SPECIFIC Bulk Insert", logSrc, EventLogEntryType.Verbose);
                this.ExecuteLoad(cnf.DTSXPractices, tableName, SQLScripts.BulkLoadLiveTableFromStage);
            }
            Setloadedtables("Yes", tableName, tableName, FileDate, cnf.DTSXPractices);
        }
        protected override void InsertIncremental(string dirToProcess, string report, string tableName, string searchFile, string FileDate)
        {
            LogWriter.Log("Entering Insert", logSrc, EventLogEntryType.Verbose);
            // Every "ST" in the name becomes "SR", not only a leading one. For example,
            // "STAppointment" becomes "SRAppointment". The global check and the load both use this
            // live name.
            string liveTable = tableName.Replace("ST", "SR");

            csvManager.LoadStageingTable(report);
            LogWriter.Log(string.Format("Checking to see if table ({0}) is global.", liveTable), logSrc, EventLogEntryType.Verbose);
            if (TableIsGlobal(liveTable, dynamicStageDB))
            {
                LogWriter.Log("About to execute a GLOBAL Incremental Insert", logSrc, EventLogEntryType.Verbose);
                this.ExecuteLoad(cnf.DTSXPractices, liveTable, SQLScripts.IncrementalGlobalLoadLiveTableFromStage);
            }
            else
            {
                LogWriter.Log("About to execute a PRACTICE SPECIFIC Incremental Insert", logSrc, EventLogEntryType.Verbose);
                this.ExecuteLoad(cnf.DTSXPractices, liveTable, SQLScripts.IncrementalLoadLiveTableFromStage);
            }
            // An empty bulkfile flag selects the update script, and searchFile is recorded as the
            // table.
            Setloadedtables("", searchFile, searchFile, FileDate, cnf.DTSXPractices);
        }
      
        /// <summary>
        /// Loads the table for each practice in turn. The column list is fetched again for each
        /// practice, passing "ACS_" plus the practice code. Each practice gets its own transaction,
        /// so an exception stops the remaining practices while earlier ones stay committed.
        /// </summary>
        private void ExecuteLoad(string practiceList, string table, string sqlResource)
        {
            LogWriter.Log("Entering ExecuteLoad", logSrc, EventLogEntryType.Verbose);
            string[] practices = practiceList.Split(',');
            foreach (string practice in practices)
            {
                LogWriter.Log("ExecuteLoad - About to SQLBulkCopyFunction", logSrc, EventLogEntryType.Verbose);
                SQLCopyTransaction(practice, table, sqlResource, GetTableColumns(table, "ACS_" + practice));
            }
        }
        /// <summary>
        /// Runs one load script in a transaction on a connection to the stage database. The
        /// script's placeholders are {0} practice code, {1} table, {2} stage database name and {3}
        /// the bracketed column list. The practice database is reached only through the script
        /// text.
        /// </summary>
        private void SQLCopyTransaction(string practice, string table, string sqlResource, string columns)
        {
            LogWriter.Log("Entering SQLCopyTransaction", logSrc, EventLogEntryType.Verbose);
            using (SqlConnection destination = new SqlConnection(
              string.Format(conf.BulkLoadConnectionStringsqlserver, conf.BulkLoadDatabasePasswordsqlserver, dynamicStageDB)))
            using (SqlCommand command = destination.CreateCommand())
            {
                destination.Open();
                LogWriter.Log(string.Format("Destination Connection Timeout is {0}", destination.ConnectionTimeout.ToString()), logSrc, EventLogEntryType.Verbose);
                // Start a local transaction.
                SqlTransaction transaction = destination.BeginTransaction();
                try
                {
                    

                    string strSql = string.Format(sqlResource, practice, table, dynamicStageDB, columns);
                    LogWriter.Log(string.Format("SQLCopyTransaction is about to fire with the following SQL: {0}", strSql), logSrc, EventLogEntryType.Verbose);
                    command.CommandText = strSql;
                    command.CommandType = CommandType.Text;
                    // 10800 seconds, which is three hours, for a single load statement.
                    command.CommandTimeout = 10800;
                    command.Transaction = transaction;
                    int intRows = command.ExecuteNonQuery();
                    LogWriter.Log(string.Format("SQLCopyTransaction TRANSACTION IS ABOUT TO COMMIT on table: {0} for {1} Rows.", table, intRows.ToString()), logSrc, EventLogEntryType.Verbose);
                    // If ExecuteNonQuery throws, Commit is never reached. Disposing the
                    // uncommitted transaction in the finally block rolls it back, and the
                    // exception propagates to ExecuteLoad.
                    transaction.Commit();

                }

                finally
                {
                    if (transaction != null)
                        transaction.Dispose();
                }
            }
        }

        /// <summary>
        /// Writes the negation of errStatus.IsInError to each practice database with the SetFlag
        /// script; the bool formats as "True" or "False". A failure is logged, sets IsInError and
        /// clears CanDataLoad, and the loop carries on. Because the SQL is built inside each
        /// iteration, every practice after a failed one is written "False".
        /// </summary>
        public override void SetFlag(IConfiguration config)
        {
            string practiceList = config.DTSXPractices.ToString();
            foreach (string practice in practiceList.Split(','))
            {
                LogWriter.Log("Setting canReport flag", logSrc, EventLogEntryType.Warning);

                var practiceCon = new SqlConnection(string.Format(config.BulkLoadConnectionStringsqlserver, config.BulkLoadDatabasePasswordsqlserver, "ACS_" + practice));
                string strSql = string.Format(SQLScripts.SetFlag, practice, !errStatus.IsInError);
                using (var cmd = new SqlCommand(strSql, practiceCon))
                {
                    try
                    {
                        practiceCon.Open();
                        cmd.ExecuteNonQuery();
                        LogWriter.Log(string.Format("Ran {0}", cmd.CommandText), logSrc, EventLogEntryType.Warning);
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Log(string.Format("SetFlag Error: when running {0} Exception {1}", strSql, ex.ToString()), logSrc, EventLogEntryType.Critical);
                        errStatus.IsInError = true;
                        errStatus.CanDataLoad = false;
                    }
                    finally
                    {
                        practiceCon.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Reads the flag from each practice database and stores it in errStatus.CanReport. A null
        /// or empty result leaves CanReport unchanged, so the last practice that returns a value
        /// decides it. bool.Parse accepts "True" or "False" in any case; any other text throws and
        /// is handled like a connection error. The returned object is the shared errStatus, not a
        /// copy.
        /// </summary>
        public override Error GetFlag(Evmeria.Lornelin.IM1.TPP.Common.IConfiguration config)
        {
            string practiceList = config.DTSXPractices.ToString();
            foreach (string practice in practiceList.Split(','))
            {
                LogWriter.Log("Getting canReport flag", logSrc, EventLogEntryType.Warning);

                var practiceCon = new SqlConnection(string.Format(config.BulkLoadConnectionStringsqlserver, config.BulkLoadDatabasePasswordsqlserver, "ACS_" + practice));
                string strSql = SQLScripts.GetFlag;
                using (var cmd = new SqlCommand(strSql, practiceCon))
                {
                    try
                    {
                        practiceCon.Open();
                        Object res = cmd.ExecuteScalar();

                        if (res != null)
                        {
                            string strRes = res.ToString();
                            if (strRes != string.Empty)
                            {
                                errStatus.CanReport = bool.Parse(strRes);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Log(string.Format("GetFlag Eror: Exception {0}" + practiceCon, ex.ToString()), logSrc, EventLogEntryType.Critical);
                        // A failure in one practice marks the whole run as in error and stops data
                        // loading, but the loop still reads the remaining practices.
                        errStatus.IsInError = true;
                        errStatus.CanDataLoad = false;
                    }
                    finally
                    {
                        practiceCon.Close();
                    }
                }
            }
            return errStatus;
        }
        public override void DropHeap()
        {
        }
        /// <summary>
        /// Logs two reports: live row counts for every "ACS_" practice database, and stage counts
        /// for the single database "Stage_" plus conf.PracticeCode. That stage database name is
        /// built from the practice code, not taken from dynamicStageDB.
        /// </summary>
        public override void RowCount()
        {
            LogWriter.Log("Entering RowCount()", logSrc, EventLogEntryType.Verbose);
            LogWriter.Log(string.Format("Live Table Row Counts:\r\n{0}", DatabaseRowCount("ACS", conf.DTSXPractices.ToString().Split(','))), logSrc, EventLogEntryType.Information);
            LogWriter.Log(string.Format("Stage Table Row Counts (Minus any row deletions):\r\n{0}", DatabaseRowCount("Stage", new string[] { conf.PracticeCode })), logSrc, EventLogEntryType.Information);
        }
        
        /// <summary>
        /// For each practice, opens "{prefix}_{practice}", runs the RowCount script and appends one
        /// "name count" line per row from its first two columns. Open sits outside the try, so a
        /// connection failure propagates, while a query failure is only logged and the next
        /// practice is processed. The reader's CloseConnection behaviour already closes the
        /// connection, and the extra Close in finally does no harm.
        /// </summary>
        private string DatabaseRowCount(string targetDatabasePrefix, string[] sPractices)
        {
            //Metod produces a list of table names and their row counts
            StringBuilder outputString = new StringBuilder();
            LogWriter.Log("About to loop practices", logSrc, EventLogEntryType.Verbose);
            foreach (string practice in sPractices)
            {
                LogWriter.Log(string.Format("In loop with practice: {0}", practice), logSrc, EventLogEntryType.Verbose);
                outputString.Append(string.Format("\r\nRowCounting Practice: {0}\r\n", string.Format("{0}_{1}", targetDatabasePrefix, practice)));
                string strSql = SQLScripts.RowCount;
                SqlConnection LiveCon = new SqlConnection(
                            string.Format(conf.BulkLoadConnectionStringsqlserver, conf.BulkLoadDatabasePasswordsqlserver, string.Format("{0}_{1}", targetDatabasePrefix, practice)));
                LiveCon.Open();
                try
                {
                    using (SqlCommand stageRowCountCmd = new SqlCommand(strSql, LiveCon))
                    {
                        stageRowCountCmd.CommandType = CommandType.Text;
                        stageRowCountCmd.CommandTimeout = 10800;
                        LogWriter.Log("RowCount - About to ExecuteReader on sp_MSForEachTable function", logSrc, EventLogEntryType.Verbose);
                        using (var dr = stageRowCountCmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection))
                        {
                            while (dr.Read())
                            {
                                //Ignore staging tables
                                if (!dr.GetValue(0).ToString().ToUpper().StartsWith("[DBO].[ST"))
                                {
                                    outputString.Append(string.Format("{0} {1} \r\n", dr.GetValue(0).ToString(), dr.GetValue(1).ToString()));
                                }
                            }
                            
                        }
                    }

                   
                }
                catch (Exception ex)
                {
                    LogWriter.Log(string.Format("RowCount - ExecuteReader Error:{0}", ex), logSrc, EventLogEntryType.Error);
                }
                finally
                {
                    LiveCon.Close();
                }
            }

            return (outputString.ToString());
        }


        /// <summary>
        /// Opens the given connection and returns a reader created with CloseConnection, so
        /// disposing the reader also closes the connection. The caller owns the reader and must
        /// dispose it, as DatabaseSize does with its using block.
        /// </summary>
        private SqlDataReader GetDatabaseSize(SqlConnection conn)
        {
            LogWriter.Log("Entering GetDatabaseSize()", logSrc, EventLogEntryType.Verbose);
            SqlDataReader dr = null;

            using (var cmd = new SqlCommand(SQLScripts.GetDatabaseSize, conn))
            {
                cmd.CommandType = CommandType.Text;
                conn.Open();
                dr = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
            }
            return dr;
        }

        /// <summary>
        /// Builds one size report covering every practice database and logs it in the finally
        /// block, even when something fails. An error in one practice is logged and the loop
        /// continues, so that practice keeps only its header lines in the output.
        /// </summary>
        public override void DatabaseSize()
        {
            LogWriter.Log("Entering DatabaseSize()", logSrc, EventLogEntryType.Verbose);
            StringBuilder outputStr = new StringBuilder();

            try
            {
                string practiceList = conf.DTSXPractices.ToString();
                LogWriter.Log("About to loop practices", logSrc, EventLogEntryType.Verbose);
                foreach (string practice in practiceList.Split(','))
                {
                    try
                    {
                        LogWriter.Log(string.Format("In loop with practice: {0}", practice), logSrc, EventLogEntryType.Verbose);
                        outputStr.Append(string.Format("Practice ACS_{0}: \r\n", practice));
                        SqlConnection getDatabaseSizeCon = new SqlConnection(
                           string.Format(conf.BulkLoadConnectionStringsqlserver, conf.BulkLoadDatabasePasswordsqlserver, "ACS_" + practice));
                        outputStr.Append("FILE_ID, DATABASE NAME, TYPE_DESC, PHYSICAL_NAME, SIZE (MB), MAX_SIZE (MB) \r\n");
                        using (var dr = this.GetDatabaseSize(getDatabaseSizeCon))
                        {
                            while (dr.Read())
                            {
                                // size and max_size are divided by 128 using integer division. For
                                // example, 1280 becomes 10 and 100 becomes 0; for counts of 8 KB
                                // pages, this gives whole megabytes rounded down.
                                outputStr.Append(string.Format("{0}, {1}, {2}, {3}, {4}, {5} \r\n",
                                    dr.GetValue(dr.GetOrdinal("file_id")),
                                    dr.GetValue(dr.GetOrdinal("name")),
                                    dr.GetValue(dr.GetOrdinal("type_desc")),
                                    dr.GetValue(dr.GetOrdinal("physical_name")),
                                    ((dr.GetInt32(dr.GetOrdinal("size")) / 128)).ToString(),
                                    ((dr.GetInt32(dr.GetOrdinal("max_size"))) / 128).ToString()));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Log(ex.ToString(), logSrc, EventLogEntryType.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Log(ex.ToString(), logSrc, EventLogEntryType.Error);
            }
            finally
            {
                LogWriter.Log(outputStr.ToString(), logSrc, EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// Records the file date in each practice database: bulkfile "Yes" runs Insertbulkrecord,
        /// and any other value runs Updateincrementalrecord. Both scripts are formatted with the
        /// date, the table and the practice code. A failure is logged and rethrown, so the
        /// remaining practices are not updated.
        /// </summary>
        internal void Setloadedtables(string bulkfile, string file, string table, string FileDates, string practiceList)
        {
            string[] practices = practiceList.Split(',');
            foreach (string practice in practices)
            {
                LogWriter.Log("Populate loadedloaded tables" + file, logSrc, EventLogEntryType.Warning);

                using (var datesCon = new SqlConnection(string.Format(conf.BulkLoadConnectionStringsqlserver, conf.BulkLoadDatabasePasswordsqlserver, "ACS_" + practice)))
                {
                    try
                    {
                        // Characters 0–7 are kept, the character at index 8 is skipped, and
                        // characters 9–10 and 11–12 become hour and minute, so "YYYYMMDD_HHmm"
                        // turns into "YYYYMMDD HH:mm:00.000". FileDates shorter than 13 characters
                        // makes Substring throw, and that exception also propagates.
                        string strDate = FileDates.Substring(0, 8) + " " + FileDates.Substring(9, 2) + ":" + FileDates.Substring(11, 2) + ":00.000";
                        string strSql = "";
                        if (bulkfile == "Yes")
                        {
                            strSql = string.Format(SQLScripts.Insertbulkrecord, strDate, table, practice);
                        }
                        else
                        {
                            strSql = string.Format(SQLScripts.Updateincrementalrecord, strDate, table, practice);
                        }

                        using (var cmd = new SqlCommand(strSql, datesCon))
                        {
                            try
                            {
                                datesCon.Open();
                                cmd.ExecuteNonQuery();
                                LogWriter.Log(string.Format("Ran {0}", cmd.CommandText), logSrc, EventLogEntryType.Warning);
                            }
                            catch (Exception ex)
                            {
                                LogWriter.Log("Trunstg Error: when running " + cmd.CommandText + ex, logSrc, EventLogEntryType.Critical);
                                throw;
                            }
                        }
                    }
                    finally
                    {
                        datesCon.Dispose();
                    }
                }
            }
        }

    }

}
