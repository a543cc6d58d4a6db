/*
 * Loads CSV extracts into tables of the im1tpp Postgres schema and reports on the state of that
 * schema. Each database call opens its own short-lived connection, built by formatting the
 * configured connection-string template with the configured password. A bulk load truncates the
 * target table and streams the file in with COPY. If the file's column count doesn't match the
 * table, the Postgres helper loads the file instead, and an insert copies its rows into the live
 * table. An incremental load refills a staging table, strips deleted records, and then inserts
 * into the live search table. Most failures are logged and recorded on errStatus rather than
 * thrown, and SetFlag later writes the inverse of IsInError back to the database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Evmeria.Lornelin.IM1.AllSystem.DataManager;
using Evmeria.Lornelin.IM1.TPP.Common;
using Evmeria.Lornelin.Service.Logging;
using Npgsql;

namespace Evmeria.Lornelin.IM1.TPP.BulkDataLoader
{
    /// <summary>
    /// Every query targets the single schema below, and table names pass through GetTableName so
    /// that the spelling held in the database catalogue is used in the generated SQL.
    /// </summary>
    public class PostgresLoader : BaseLoader
    {
        /// <summary>
        /// Substituted into the PostgresScripts templates wherever they take a schema placeholder.
        /// </summary>
        private const string schema = "im1tpp";
        /// <summary>
        /// The same configuration handed to the base constructor, kept here for building connection
        /// strings; the practice code is read from the base's cnf instead.
        /// </summary>
        private IConfiguration conf;

        /// <summary>
        /// Cache behind Im1TPPPostgresTables; null means it has not yet been loaded.
        /// </summary>
        private List<string> im1TPPPostgresTables;

        /// <summary>
        /// Filled from the database on first access and never refreshed for the life of this
        /// instance, so tables created after that first read are not in the list.
        /// </summary>
        private List<string> Im1TPPPostgresTables
        {
            get
            {
                if (im1TPPPostgresTables == null)
                {
                    im1TPPPostgresTables = new List<string>();
                    // The connection-string template has a placeholder that receives the password;
                    // every other connection in this class is built the same way.
                    using (NpgsqlConnection conn = new NpgsqlConnection(string.Format(conf.BulkLoadConnectionStringPostgres, conf.BulkLoadDatabasePasswordPostgres)))
                    {
                        using (NpgsqlCommand cmd = new NpgsqlCommand(string.Format(PostgresScripts.GlobalGetTables, schema), conn))
                        {
                            conn.Open();
                            var reader = cmd.ExecuteReader();
                            while (reader.Read())
                            {
                                // Reads the table_name column by name, so the GlobalGetTables
                                // script must return a column with that name.
                                im1TPPPostgresTables.Add(reader.GetString(reader.GetOrdinal("table_name")));
                            }
                            conn.Close();
                        }
                    }
                }
                return im1TPPPostgresTables;
            }
        }
        /// <summary>
        /// Maps a name to the table name stored in the catalogue by a case-insensitive search, e.g.
        /// "SRManifest" returns "srmanifest" if that is how it is stored. If nothing matches, the
        /// input is returned unchanged. The first call triggers the catalogue query.
        /// </summary>
        private string GetTableName(string tbl)
        {
            var result = tbl;
            var i = Im1TPPPostgresTables.FindIndex(s => s.Equals(tbl, StringComparison.OrdinalIgnoreCase));
            if (i != -1)
                result = Im1TPPPostgresTables[i];
            return result;
        }

        public PostgresLoader(string loggingSource, IConfiguration config)
            : base(loggingSource, config)
        {
            conf = config;
        }
        /// <summary>
        /// Reloads the manifest table from SRManifest.csv in dirToProcess, replacing its contents.
        /// </summary>
        protected override void LoadManifest(string dirToProcess)
        {
            LogWriter.Log("Entering LoadManifest", logSrc, EventLogEntryType.Information);
            string manifestPath = Path.Combine(dirToProcess, "SRManifest.csv");
            FileInfo manifestFile = new FileInfo(manifestPath);

            string filename = Path.GetFileName(manifestPath);
            // The table name comes from the fixed file name without its extension, so the manifest
            // always goes into a table matching "SRManifest".
            string tableName = Path.GetFileNameWithoutExtension(filename);
            // The table is truncated before the copy so it holds only this file's rows. ExecuteSQL
            // swallows errors, so the copy still runs if the truncate fails.
            string truncate = string.Format(PostgresScripts.GlobalTruncateTable, GetTableName(tableName));
            ExecuteSQL(truncate);
            // Opening a missing file throws here, and nothing in this method catches it.
            using (FileStream csvData = new FileStream(manifestFile.FullName, FileMode.Open, FileAccess.Read))
            {
                string Copy = string.Format(PostgresScripts.GlobalCopy, GetTableName(tableName));
                Loadcsv(Copy, csvData);
                csvData.Close();
            }
            LogWriter.Log("Leaving LoadManifest", logSrc, EventLogEntryType.Information);
        }

        /// <summary>
        /// Replaces the contents of tableName with the report CSV. The direct COPY path runs when
        /// the column counts agree, and the helper path runs otherwise. In either case the load is
        /// then recorded through Setloadedtables.
        /// </summary>
        protected override void InsertBulk(string dirToProcess, string report, string tableName, string FileDate)
        {
            LogWriter.Log("Entering InsertBulk", logSrc, EventLogEntryType.Information);
            LogWriter.Log(string.Format("InsertBulk is firing with the following parameters: dirToProcess: {0}, report: {1}, tableName: {2}",
                            dirToProcess, report, tableName), logSrc, EventLogEntryType.Information);

            // CheckCSV returns false both on a column-count mismatch and on any error while
            // checking, so either case sends the report down the helper path.
            if (!CheckCSV(report, tableName, cnf.PracticeCode))
            {
                LogWriter.Log(string.Format("Calling sanitiser (heap load) for: {0}", report), logSrc, EventLogEntryType.Warning);
                // The Postgres helper loads the report for tableName; the insert below then moves
                // those rows into the live table.
                Postgres pgData = new Postgres(logSrc, conf.BulkLoadConnectionStringPostgres, conf.BulkLoadDatabasePasswordPostgres);
                pgData.LoadData(report, tableName);

                // load from staging to live
                string columns = GetHeaderRow(tableName);
                // Placeholders are filled with the schema, the resolved table name (twice), the
                // quoted column list, and the same list without quotes and lower-cased. For
                // example, "\"PatientId\",\"Name\"" also yields patientid,name.
                string insert = string.Format(PostgresScripts.SanatiseLoadInsert, new object[] { schema, GetTableName(tableName), columns, columns.Replace("\"", "").ToLower(), GetTableName(tableName) });
                ExecuteSQL(insert);
            }
            else
            {
                LogWriter.Log("Creating FileInfo object.", logSrc, EventLogEntryType.Information);
                FileInfo reportFile = new FileInfo(report);

                LogWriter.Log("About to build the SQL", logSrc, EventLogEntryType.Information);
                // Only the direct path truncates first; the helper path relies on the
                // SanatiseLoadInsert script for what happens to existing rows.
                string truncate = string.Format(PostgresScripts.GlobalTruncateTable, GetTableName(tableName));

                LogWriter.Log(string.Format("About to execute SQL: {0}", truncate), logSrc, EventLogEntryType.Warning);
                ExecuteSQL(truncate);

                using (FileStream csvData = new FileStream(reportFile.FullName, FileMode.Open, FileAccess.Read))
                {
                    string copy = string.Format(PostgresScripts.GlobalCopy, GetTableName(tableName));
                    LogWriter.Log(string.Format("About to Loadcsv with the following QueryString: {0}", copy), logSrc, EventLogEntryType.Warning);
                    Loadcsv(copy, csvData);
                    csvData.Close();
                }
            }
            // "Yes" makes Setloadedtables use Insertbulkrecord. This runs even if a load step
            // logged an error, because ExecuteSQL and Loadcsv don't throw.
            Setloadedtables("Yes", tableName, tableName, FileDate);
            LogWriter.Log("Leaving InsertBulk", logSrc, EventLogEntryType.Information);
        }
        /// <summary>
        /// tableName is the staging table, which is emptied and refilled from the report.
        /// searchFile names the live search table that receives the staged rows once deletions are
        /// applied.
        /// </summary>
        protected override void InsertIncremental(string dirToProcess, string report, string tableName, string searchFile, string FileDate)
        {
            LogWriter.Log("Entering InsertIncremental", logSrc, EventLogEntryType.Information);
            // The staging table is truncated before the column check, so both load paths start
            // from an empty table.
            string sql = string.Format(PostgresScripts.GlobalTruncateTable, GetTableName(tableName));
            ExecuteSQL(sql);

            if (!CheckCSV(report, tableName, cnf.PracticeCode))
            {
                // This message uses the practice code as its logging source, where the rest of the
                // method uses logSrc.
                LogWriter.Log("Calling sanitiser for: " + report, cnf.PracticeCode, EventLogEntryType.FailureAudit);
                Postgres pgData = new Postgres(logSrc, conf.BulkLoadConnectionStringPostgres, conf.BulkLoadDatabasePasswordPostgres);
                pgData.LoadData(report, tableName);

                // load from staging to live
                string columns = GetHeaderRow(tableName);
                string insert = string.Format(PostgresScripts.SanatiseLoadInsert, new object[] { schema, GetTableName(tableName), columns, columns.Replace("\"", "").ToLower(), GetTableName(tableName) });
                ExecuteSQL(insert);
            }
            else
            {
                FileInfo reportFile = new FileInfo(report);
                using (FileStream csvData = new FileStream(reportFile.FullName, FileMode.Open, FileAccess.Read))
                {
                    string Copy = string.Format(PostgresScripts.GlobalCopy, GetTableName(tableName));
                    Loadcsv(Copy, csvData);
                    csvData.Close();
                }
            }
            // remove deleted records from the live search table
            sql = string.Format(PostgresScripts.InsertRemoveDeletionsFromSRTable, schema, GetTableName(tableName), GetTableName(searchFile));
            ExecuteSQL(sql);

            // Remove deleted records from staging search replacement table
            sql = string.Format(PostgresScripts.InsertRemoveDeletedEntriesFromStagingTable, schema, GetTableName(tableName));
            ExecuteSQL(sql);

            // The value returned by GlobalTableRowCount for the live table is passed to the
            // GetHeaderRow overload, which uses it to decide when to close the final quote.
            sql = string.Format(PostgresScripts.GlobalTableRowCount, schema, GetTableName(searchFile));
            var columnCount = GetRecordCount(sql);
            sql = string.Format(PostgresScripts.InsertGetColumnNames, schema, GetTableName(searchFile));
            var liveColumns = GetHeaderRow(sql, columnCount);
            // Placeholders are filled with the schema, the staging table, the live search table,
            // and the quoted column list built from the live table.
            sql = string.Format(PostgresScripts.InsertInsert, new object[] { schema, GetTableName(tableName), GetTableName(searchFile), liveColumns });
            ExecuteSQL(sql);

            LogWriter.Log("Leaving InsertIncremental", logSrc, EventLogEntryType.Information);
            // The empty string selects Updateincrementalrecord, keyed by searchFile. This happens
            // after the leaving message, so a throw here comes after "Leaving" is logged.
            Setloadedtables("", searchFile, searchFile, FileDate);
        }
        /// <summary>
        /// Runs one statement on its own connection. Errors from execution set IsInError and clear
        /// CanDataLoad rather than propagate. Open sits outside the try, so a connection failure
        /// does propagate to the caller.
        /// </summary>
        protected void ExecuteSQL(string sql)
        {
            LogWriter.Log("Entering ExecuteSQL", logSrc, EventLogEntryType.Information);

            using (NpgsqlConnection conn = new NpgsqlConnection(String.Format(conf.BulkLoadConnectionStringPostgres, conf.BulkLoadDatabasePasswordPostgres)))
            {
                conn.Open();
                using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn))
                {
                    try
                    {
                        LogWriter.Log(string.Format("About to run sql: {0}", sql), logSrc, EventLogEntryType.Information);
                        cmd.ExecuteNonQuery();
                        // The using blocks would also close the connection; the explicit Close
                        // only matters on the success path.
                        conn.Close();
                    }
                    catch (Exception e)
                    {
                        errStatus.IsInError = true;
                        errStatus.CanDataLoad = false;
                        LogWriter.Log(String.Format("Failed to execute sql: {0} -\r\n {1}", sql, e.Message), logSrc, EventLogEntryType.Error);
                    }
                }
            }

            LogWriter.Log("Leaving ExecuteSQL", logSrc, EventLogEntryType.Information);
        }

        /// <summary>
        /// Compares the report's header column count with the number returned by
        /// GlobalTableRowCount for the table. For example, a header "a,b,c" gives 3 and needs the
        /// query to return 3. An empty file makes ReadLine return null, and the resulting exception
        /// is caught and returns false. Any caught error also sets IsInError, even though the
        /// caller goes on to the helper load.
        /// </summary>
        private bool CheckCSV(string report, string tablename, string PracticeCode)
        {
            LogWriter.Log("Entering CheckCSV", logSrc, EventLogEntryType.Information);
            int numColumns;
            bool ok;

            try
            {
                // get csv column count    
                using (var reader = new StreamReader(report))
                {
                    string[] headers = reader.ReadLine().Split(',');
                    numColumns = headers.Count();
                }

                // get table column count
                string sql = string.Format(PostgresScripts.GlobalTableRowCount, schema, GetTableName(tablename));
                // GetRecordCount returns 0 when its query fails, so a failed count shows up here
                // as a mismatch unless the header is also empty.
                var columnCount = GetRecordCount(sql);
                ok = numColumns == columnCount;
                if (!ok)
                    LogWriter.Log("Csv file does not contain the required number of columns: " + report, logSrc, EventLogEntryType.FailureAudit);
            }
            catch (Exception e)
            {
                errStatus.IsInError = true;
                errStatus.CanDataLoad = false;
                LogWriter.Log("Failed to check csv file: " + e.Message, PracticeCode, EventLogEntryType.Error);
                ok = false;
            }


            LogWriter.Log("Leaving CheckCSV", logSrc, EventLogEntryType.Information);
            return ok;
        }


        /// <summary>
        /// Builds a comma-separated list of quoted column names from the GetHeaderRow script, e.g.
        /// id and name give "\"id\",\"name\"". After a failure it returns whatever was gathered
        /// before the error, which may be empty, and errStatus is flagged.
        /// </summary>
        private string GetHeaderRow(string tableName)
        {
            LogWriter.Log("Entering GetHeaderRow", logSrc, EventLogEntryType.Information);
            StringBuilder commaList = new StringBuilder();
            using (NpgsqlConnection conn = new NpgsqlConnection(String.Format(conf.BulkLoadConnectionStringPostgres, conf.BulkLoadDatabasePasswordPostgres)))
            {
                string sql = string.Format(PostgresScripts.GetHeaderRow, GetTableName(tableName));
                try
                {
                    LogWriter.Log("About to run sql: " + sql, logSrc, EventLogEntryType.Warning);
                    conn.Open();
                    NpgsqlCommand cmd = new NpgsqlCommand(sql, conn);
                    NpgsqlDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        // Each name is followed by a comma; the trailing one is trimmed at the
                        // return.
                        commaList.Append(String.Format("\"{0}\",", reader.GetString(reader.GetOrdinal("column_name"))));
                    }

                    conn.Close();
                    LogWriter.Log("Successfully ran sql: " + sql, logSrc, EventLogEntryType.Warning);
                }
                catch (Exception e)
                {
                    errStatus.IsInError = true;
                    errStatus.CanDataLoad = false;
                    LogWriter.Log("Failed to execute sql: " + sql + " - " + e.Message, logSrc, EventLogEntryType.Error);
                }
            }


            LogWriter.Log("Leaving GetHeaderRow", logSrc, EventLogEntryType.Information);
            return commaList.ToString().TrimEnd(',');
        }
        /// <summary>
        /// Runs the caller's SQL and quotes the first column of each row, using columnCount to
        /// decide between a separator and the closing quote. For example, columnCount 3 and rows a,
        /// b, c give "a","b","c". It returns an empty string if the connection or query fails
        /// before the reader starts.
        /// </summary>
        private string GetHeaderRow(string sql, int columnCount)
        {

            LogWriter.Log("Entering GetHeaderRow Overload", logSrc, EventLogEntryType.Information);
            string Columns = "";
            using (NpgsqlConnection conn = new NpgsqlConnection(String.Format(conf.BulkLoadConnectionStringPostgres, conf.BulkLoadDatabasePasswordPostgres)))
            {
                try
                {
                    conn.Open();
                    NpgsqlCommand cmd = new NpgsqlCommand(sql, conn);
                    NpgsqlDataReader reader = cmd.ExecuteReader();
                    Columns = "\"";
                    int count = 0;

                    while (reader.Read())
                    {
                        Columns += reader.GetString(0);
                        count++;
                        if (count < columnCount)
                            Columns += "\",\"";
                        else
                            Columns += "\"";
                    }

                    conn.Close();
                    LogWriter.Log("Successfully ran sql: " + sql, logSrc, EventLogEntryType.Warning);


                }
                catch (Exception e)
                {
                    errStatus.IsInError = true;
                    errStatus.CanDataLoad = false;
                    LogWriter.Log("Failed to execute sql: " + sql + " - " + e.Message, logSrc, EventLogEntryType.Error);
                }
            }


            LogWriter.Log("Leaving GetHeaderRow Overload", logSrc, EventLogEntryType.Information);
            return Columns;
        }
        /// <summary>
        /// Returns the first column of the last row read, parsed as an int. If no rows come back,
        /// or anything fails (including a value that isn't an integer), the result is 0 and errors
        /// are flagged on errStatus.
        /// </summary>
        private int GetRecordCount(string sql)
        {

            LogWriter.Log("Entering GetRecordCount", logSrc, EventLogEntryType.Information);
            int RecordCount = 0;
            using (NpgsqlConnection conn = new NpgsqlConnection(String.Format(conf.BulkLoadConnectionStringPostgres, conf.BulkLoadDatabasePasswordPostgres)))
            {

                try
                {
                    conn.Open();
                    NpgsqlCommand cmd = new NpgsqlCommand(sql, conn);
                    NpgsqlDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        RecordCount = int.Parse(reader[0].ToString());
                    }

                    conn.Close();
                    LogWriter.Log("Successfully ran sql: " + sql, logSrc, EventLogEntryType.Warning);
                }
                catch (Exception e)
                {
                    errStatus.IsInError = true;
                    errStatus.CanDataLoad = false;
                    LogWriter.Log("Failed to execute sql: " + sql + " - " + e.Message, logSrc, EventLogEntryType.Error);
                }
            }


            LogWriter.Log("Leaving GetRecordCount", logSrc, EventLogEntryType.Information);
            return RecordCount;
        }

        /// <summary>
        /// Streams the open file to the server with the COPY command in sql on a fresh connection.
        /// The caller owns the stream and closes it. Copy failures are logged and flagged but not
        /// thrown, while a failure to open the connection is thrown.
        /// </summary>
        protected void Loadcsv(string sql, FileStream ifs)
        {
            LogWriter.Log("Entering Loadcsv", logSrc, EventLogEntryType.Information);

            using (NpgsqlConnection conn = new NpgsqlConnection(string.Format(conf.BulkLoadConnectionStringPostgres, conf.BulkLoadDatabasePasswordPostgres)))
            {
                conn.Open();
                using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn))
                {
                    // Start sends the stream's contents and End completes the copy. Both must run
                    // inside the try so that a rejected row is recorded on errStatus.
                    NpgsqlCopyIn copy = new NpgsqlCopyIn(cmd, conn, ifs);
                    try
                    {
                        copy.Start();
                        copy.End();
                        conn.Close();

                        LogWriter.Log("Loaded csv file: " + sql, logSrc, EventLogEntryType.Warning);
                    }
                    catch (Exception e)
                    {
                        errStatus.IsInError = true;
                        errStatus.CanDataLoad = false;
                        LogWriter.Log("Failed to load csv file: " + sql + " - " + e.Message, logSrc, EventLogEntryType.Error);
                    }
                }
            }

            LogWriter.Log("Leaving Loadcsv", logSrc, EventLogEntryType.Information);
        }


        /// <summary>
        /// Writes the reporting flag as the inverse of IsInError, formatted by bool.ToString as
        /// "True" or "False". It should therefore run after the loads whose errors it is meant to
        /// reflect. It uses the config argument rather than the stored conf for the connection.
        /// </summary>
        public override void SetFlag(IConfiguration config)
        {
            LogWriter.Log("Entering SetFlag", logSrc, EventLogEntryType.Information);

            LogWriter.Log("Setting canReport flag", logSrc, EventLogEntryType.Warning);

            using (NpgsqlConnection conn = new NpgsqlConnection(String.Format(config.BulkLoadConnectionStringPostgres, config.BulkLoadDatabasePasswordPostgres)))
            {
                string cmdtext = String.Format(PostgresScripts.SetFlag, schema, (!errStatus.IsInError).ToString());
                using (NpgsqlCommand cmd = new NpgsqlCommand(cmdtext, conn))
                {

                    try
                    {
                        conn.Open();
                        cmd.ExecuteNonQuery();
                        conn.Close();
                        LogWriter.Log(string.Format("Ran {0}", cmd.CommandText), logSrc, EventLogEntryType.Warning);
                        LogWriter.Log(string.Format("The CanReport flag is set to {0}.", (!errStatus.IsInError).ToString()), logSrc, EventLogEntryType.Warning);
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Log(string.Format("SetFlag Error: when running {0} Exception {1}", cmdtext, ex.ToString()), logSrc, EventLogEntryType.Error);
                        // A failure to write the flag is itself recorded as an error, so any later
                        // SetFlag call writes "False".
                        errStatus.IsInError = true;
                        errStatus.CanDataLoad = false;
                    }
                }
            }

            LogWriter.Log("Leaving SetFlag", logSrc, EventLogEntryType.Information);
        }
        /// <summary>
        /// Delegates removal of the helper's staging schema to Postgres.DropSchemaIfItExists.
        /// </summary>
        public override void DropHeap()
        {
            LogWriter.Log("Entering DropHeap", logSrc, EventLogEntryType.Information);
            LogWriter.Log("About to drop the heap.", logSrc, EventLogEntryType.Warning);
            Postgres pgData = new Postgres(logSrc, conf.BulkLoadConnectionStringPostgres, conf.BulkLoadDatabasePasswordPostgres);
            pgData.DropSchemaIfItExists();
            LogWriter.Log("Leaving DropHeap", logSrc, EventLogEntryType.Information);
        }
        /// <summary>
        /// Reads the reporting flag into errStatus.CanReport and returns the shared errStatus. A
        /// null result sets CanReport to false, and an empty string leaves it as it was. Any other
        /// text goes to Boolean.Parse, which throws for anything other than true or false text.
        /// There is no try here, so connection and parse errors reach the caller.
        /// </summary>
        public override Error GetFlag(IConfiguration config)
        {
            LogWriter.Log("Entering GetFlag", logSrc, EventLogEntryType.Information);
            LogWriter.Log("Getting canReport flag", logSrc, EventLogEntryType.Warning);


            using (NpgsqlConnection conn = new NpgsqlConnection(String.Format(config.BulkLoadConnectionStringPostgres, config.BulkLoadDatabasePasswordPostgres)))
            {
                string cmdtext = String.Format(PostgresScripts.GetFlag, schema);
                using (NpgsqlCommand cmd = new NpgsqlCommand(cmdtext, conn))
                {
                    conn.Open();
                    var result = cmd.ExecuteScalar();

                    if (result != null)
                    {
                        string tempres = result.ToString();
                        if (tempres != String.Empty)
                            errStatus.CanReport = Boolean.Parse(tempres);
                    }
                    else
                    {
                        errStatus.CanReport = false;
                    }

                    conn.Close();
                }
            }

            LogWriter.Log("Leaving GetFlag", logSrc, EventLogEntryType.Information);
            return errStatus;
        }

        /// <summary>
        /// Lists the schema's tables by name. By default the list comes from
        /// GetTablesNotIncludingStage; with includeStageTables it uses GlobalGetTables, the same
        /// script that fills the name cache. Errors are not caught.
        /// </summary>
        private List<string> GetTables(bool includeStageTables)
        {
            LogWriter.Log("Entering GetTables", logSrc, EventLogEntryType.Information);

            List<string> sList;
            sList = new List<string>();
            string sql = string.Format(PostgresScripts.GetTablesNotIncludingStage, schema);
            if (includeStageTables)
                sql = string.Format(PostgresScripts.GlobalGetTables, schema);

            // Open connection execute command.
            using (NpgsqlConnection conn = new NpgsqlConnection(String.Format(conf.BulkLoadConnectionStringPostgres, conf.BulkLoadDatabasePasswordPostgres)))
            {
                conn.Open();

                // Issue SQL command.
                using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn))
                {
                    // Using a data reader
                    using (NpgsqlDataReader dReader = cmd.ExecuteReader())
                    {

                        // Iterate through the data readerand put return
                        // records in our list.
                        while (dReader.Read())
                        {
                            sList.Add((string)dReader["table_name"]);
                        }
                    }
                }
                // Close connection.
                conn.Close();
            }

            LogWriter.Log("Tables to load " + sList.Count, logSrc, EventLogEntryType.Warning);


            LogWriter.Log("Leaving GetTables", logSrc, EventLogEntryType.Information);
            return sList;
        }
        /// <summary>
        /// Builds and runs the SQL that defines fun_AllTableRowCount, joining one CreateUnion
        /// fragment per table with "UNION". For tables a, b and c the body is frag(a) UNION frag(b)
        /// UNION frag(c). An empty schema gives an empty body. Exceptions propagate to RowCount,
        /// which catches them.
        /// </summary>
        private void CreateCountingFunction()
        {
            LogWriter.Log("Entering CreateCountingFunction", logSrc, EventLogEntryType.Information);
            List<string> tableList = GetTables(true);
            StringBuilder commaList = new StringBuilder();

            foreach (string element in tableList)
            {
                commaList.Append(string.Format(PostgresScripts.CreateUnion, element, schema));
                // The separator is left out for the element whose name matches the last table
                // case-insensitively, so the union does not end with a dangling UNION.
                if (tableList.Last().ToUpper() != element.ToUpper())
                    commaList.Append("UNION \r\n");
            }
            string sql = string.Format(PostgresScripts.CreateAllTableRowCountFunction, schema, commaList.ToString());
            LogWriter.Log(sql, logSrc, EventLogEntryType.Information);
            // Open connection execute command.
            using (NpgsqlConnection conn = new NpgsqlConnection(String.Format(conf.BulkLoadConnectionStringPostgres, conf.BulkLoadDatabasePasswordPostgres)))
            {
                conn.Open();
                using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn))
                {
                    LogWriter.Log("CreateCountingFunction - About to create the fun_AllTableRowCount function.", logSrc, EventLogEntryType.Information);
                    cmd.ExecuteNonQuery();
                    conn.Close();
                }
            }
            LogWriter.Log("Leaving CreateCountingFunction", logSrc, EventLogEntryType.Information);
        }
        /// <summary>
        /// Recreates the counting function, then calls it and sorts each returned row into staging
        /// or live totals. A row goes to the staging list when its text begins with "(ST", compared
        /// after upper-casing. Errors are logged as a failure audit only and do not touch
        /// errStatus. Both lists are logged in the finally block, even when partly filled.
        /// </summary>
        public override void RowCount()
        {
            LogWriter.Log("Entering RowCount", logSrc, EventLogEntryType.Information);
            StringBuilder TableSizes = new StringBuilder();
            StringBuilder StgTableSizes = new StringBuilder();


            // Open connection execute command.
            using (NpgsqlConnection conn = new NpgsqlConnection(String.Format(conf.BulkLoadConnectionStringPostgres, conf.BulkLoadDatabasePasswordPostgres)))
            {
                conn.Open();
                try
                {
                    // The function is created over a separate connection before this one queries
                    // it, so the query always sees the definition just built.
                    CreateCountingFunction();

                    using (NpgsqlCommand cmd = new NpgsqlCommand(string.Format("SELECT {0}.\"fun_AllTableRowCount\"();", schema), conn))
                    {
                        LogWriter.Log("RowCount - About to ExecuteReader on fun_AllTableRowCount function", logSrc, EventLogEntryType.Information);
                        using (NpgsqlDataReader dReader = cmd.ExecuteReader())
                        {
                            while (dReader.Read())
                            {
                                if (dReader.GetValue(0).ToString().ToUpper().StartsWith("(ST"))
                                {
                                    StgTableSizes.Append(string.Format("{0}\r\n", dReader.GetValue(0).ToString()));
                                }
                                else
                                {
                                    TableSizes.Append(string.Format("{0}\r\n", dReader.GetValue(0).ToString()));
                                }
                            }
                        }
                    }
                }


                catch (Exception e)
                {
                    LogWriter.Log(string.Format("RowCount - ExecuteReader Error:{0}", e), logSrc, EventLogEntryType.FailureAudit);
                }
                finally
                {
                    conn.Close();
                    LogWriter.Log(string.Format("Live Table Row Counts:\r\n{0}", TableSizes.ToString()), logSrc, EventLogEntryType.SuccessAudit);
                    LogWriter.Log(string.Format("Staging Table Row Counts:\r\n{0}", StgTableSizes.ToString()), logSrc, EventLogEntryType.SuccessAudit);
                }
            }


            LogWriter.Log("Leaving RowCount", logSrc, EventLogEntryType.Information);
        }
        /// <summary>
        /// Logs the name and size from the first two columns of each row returned by
        /// DatabaseSizeGetDatabaseSizes. As in RowCount, errors are logged without changing
        /// errStatus.
        /// </summary>
        public override void DatabaseSize()
        {
            LogWriter.Log("Entering DatabaseSize", logSrc, EventLogEntryType.Information);
            StringBuilder TableSizes = new StringBuilder();

            // Open connection execute command.
            using (NpgsqlConnection conn = new NpgsqlConnection(String.Format(conf.BulkLoadConnectionStringPostgres, conf.BulkLoadDatabasePasswordPostgres)))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = new NpgsqlCommand(PostgresScripts.DatabaseSizeGetDatabaseSizes, conn))
                    {
                        LogWriter.Log("DatabaseSize - About to ExecuteReader", logSrc, EventLogEntryType.Information);
                        using (NpgsqlDataReader dReader = cmd.ExecuteReader())
                        {
                            while (dReader.Read())
                            {
                                TableSizes.Append(string.Format("Name: {0} Size: {1}\r\n", dReader.GetValue(0).ToString(), dReader.GetValue(1).ToString()));
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LogWriter.Log(string.Format("DatabaseSize - ExecuteReader Error:{0}", e), logSrc, EventLogEntryType.FailureAudit);
                }
                finally
                {
                    conn.Close();
                    LogWriter.Log(string.Format("All Database Sizes:\r\n{0}", TableSizes.ToString()), logSrc, EventLogEntryType.SuccessAudit);
                }
            }
            LogWriter.Log("Leaving DatabaseSize", logSrc, EventLogEntryType.Information);
        }

        /// <summary>
        /// Records a load against table with FileDate. Only the exact, case-sensitive value "Yes"
        /// selects Insertbulkrecord; anything else selects Updateincrementalrecord. The file
        /// argument is used only in the log message. Unlike the other database helpers this one
        /// rethrows, so a failure here ends the calling InsertBulk or InsertIncremental with an
        /// exception.
        /// </summary>
        internal void Setloadedtables(string bulkfile, string file, string table, string FileDate)
        {
            LogWriter.Log("Populate loadedloaded tables" + file, logSrc, EventLogEntryType.Warning);

            using (NpgsqlConnection conn = new NpgsqlConnection(string.Format(conf.BulkLoadConnectionStringPostgres, conf.BulkLoadDatabasePasswordPostgres)))
            {
                string cmdtext = "";


                if (bulkfile == "Yes")
                {
                    cmdtext = string.Format(PostgresScripts.Insertbulkrecord, FileDate, table, schema);
                }
                else
                {
                    cmdtext = string.Format(PostgresScripts.Updateincrementalrecord, FileDate, table, schema);
                }

                using (NpgsqlCommand cmd = new NpgsqlCommand(cmdtext, conn))
                {
                    try
                    {
                        conn.Open();
                        cmd.ExecuteNonQuery();
                        LogWriter.Log(string.Format("Ran {0}", cmd.CommandText), logSrc, EventLogEntryType.Warning);
                    }
                    catch (Exception Ex)
                    {
                        LogWriter.Log("Trunstg Error: when running " + cmd.CommandText + Ex, logSrc, EventLogEntryType.Error);
                        throw;
                    }
                }
            }
        }
    }
}
