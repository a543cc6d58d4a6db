/*
 * Loads CSV extract files for a practice into a PostgreSQL schema and reports on the result.
 * ProcessFile first checks each line's shape with CheckCsvOk; if any line fails, PreProcess writes
 * a repaired copy that replaces the original. It then opens one connection and gets the table list
 * from GetTables. For each table whose name sits between underscores in the file name, it loads
 * the file with DirectLoad or SanatiseLoad, runs that table's SQL function through Runfun, and
 * records the load in Setloadedtables. When an integer syntax error occurs, the repaired path is
 * kept in sFileToRetry for RetryFile; SetFlag, RowCount and DatabaseSize are separate reporting
 * and control steps.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Evmeria.Lornelin.Service.Logging;
using Evmeria.Lornelin.IM1.AllSystem.DataManager;
using Evmeria.Lornelin.IM1.EMIS.Common;

namespace Evmeria.Lornelin.IM1.EMIS.BulkDataLoader
{
    /// <summary>
    /// The fields Practice, tablenames and sFileToRetry are overwritten by ProcessFile, GetTables
    /// and PreProcess, so calls that run at the same time on one instance would share and clobber
    /// them.
    /// </summary>
    class ETL
    {
        #region Properties
        /// <summary>
        /// Fills the {0} placeholder of most SQLScripts formats, so every table, function and
        /// script here targets this one schema.
        /// </summary>
        private string schema = "im1web";
        /// <summary>
        /// Set at the start of ProcessFile and used for logging by the helper methods, so it stays
        /// null until ProcessFile has run once.
        /// </summary>
        private string Practice;
        /// <summary>
        /// Group 1 is the first field, which must be double-quoted, with inner quotes doubled. Each
        /// capture of group 4 is one later field: either a comma plus a quoted value, or a bare
        /// comma for an empty field. Columns are therefore Groups[4].Captures.Count + 1. For
        /// example, "a","b", matches with captures ,"b" and , which gives 3 columns. A non-empty
        /// value without quotes makes the whole line fail to match.
        /// </summary>
        string CSVpat = "(^\\\"([^\\\"]|\"\")*\\\")((,\\\"([^\\\"]|\"\")*\\\"|,)*)(\r)?(\n)?$";
        /// <summary>
        /// Holds the path of the pre-processed copy. PreProcess sets it before writing, and
        /// RetryFile clears it only after a successful retry.
        /// </summary>
        private string sFileToRetry;
        private IConfiguration conf;
        /// <summary>
        /// Replaced on every GetTables call; ProcessFile and CreateCountingFunction loop over
        /// whatever the last call left here.
        /// </summary>
        private List<string> tablenames;
        #endregion

        #region Constructor
        /// <summary>
        /// Each new connection is built by formatting the configured connection string with the
        /// password in its {0} placeholder.
        /// </summary>
        public ETL(IConfiguration configuration)
        {
            conf = configuration;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Re-runs ProcessFile on the pre-processed copy left behind by an earlier Retry result.
        /// With no stored path it returns Failure without doing anything. The copy goes through the
        /// whole pipeline again, including the CSV check.
        /// </summary>
        internal ETLResult RetryFile(string practice)
        {
            Service.Logging.LogWriter.Log(string.Format("Retrying file: {0}.", this.sFileToRetry), practice, Evmeria.Lornelin.Service.Logging.EventLogEntryType.Warning);

            var result = ETLResult.Failure;
            if (this.sFileToRetry != null)
            {
                // ProcessFile may run PreProcess again here, which can overwrite sFileToRetry with
                // a new path.
                result = ProcessFile(this.sFileToRetry, practice);
                if (result == ETLResult.Success)
                {
                    Service.Logging.LogWriter.Log(string.Format("Deleting Retry File: {0}", sFileToRetry), practice, Evmeria.Lornelin.Service.Logging.EventLogEntryType.Information);
                    // The stored file is deleted and the field cleared only on success, so a
                    // second call after a success returns Failure.
                    if (File.Exists(this.sFileToRetry))
                    {
                        File.Delete(this.sFileToRetry);
                    }
                    this.sFileToRetry = null;
                }
            }

            return result;
        }

        /// <summary>
        /// The flag picks between two scripts. false uses GetTablesLike, which is what ProcessFile
        /// passes; true uses GetTables, which CreateCountingFunction passes so that staging tables
        /// are included.
        /// </summary>
        private void GetTables(NpgsqlConnection conn, bool includeStageTables)
        {
            tablenames = new List<string>();
            string sqlString;
            sqlString = string.Format(SQLScripts.GetTablesLike, schema);
            if (includeStageTables)
            {
                sqlString = string.Format(SQLScripts.GetTables, schema);
            }
            using (var cmdGetTableNames = new NpgsqlCommand(sqlString, conn))
            {
                using (NpgsqlDataReader ndrGetTableNames = cmdGetTableNames.ExecuteReader())
                {
                    while (ndrGetTableNames.Read())
                    {
                        tablenames.Add((string)ndrGetTableNames["table_name"]);
                    }
                }
            }
            // The log uses the Practice field, so calls made before ProcessFile log with no
            // practice.
            LogWriter.Log("Tables to load " + tablenames.Count.ToString(), this.Practice, Service.Logging.EventLogEntryType.Information);
        }

        /// <summary>
        /// Returns Success, Failure or Retry. Retry happens only when a PostgreSQL error's text
        /// contains the integer syntax message; PreProcess has then stored a new copy in
        /// sFileToRetry.
        /// </summary>
        internal ETLResult ProcessFile(string fName, string practice)
        {
            Practice = practice;
            ETLResult rc = ETLResult.Failure;
            LogWriter.Log(string.Format("About to process file: {0}", fName), practice, Service.Logging.EventLogEntryType.Information);
            // The name without folder or extension is used both to match tables and to tell a bulk
            // file from an incremental one.
            string fnameOnly = Path.GetFileNameWithoutExtension(fName);
            // Set to "Yes" when the file name starts with "1-"; Setloadedtables uses it to choose
            // between insert and update.
            string BulkFIleFlag = "";
            //try to find out if its crap
            if (CheckCsvOk(fName, practice) == false)
            {
                // PreProcess writes a repaired copy. The original is renamed with a .Bak suffix
                // and the copy takes its name, so everything below reads the repaired data under
                // the original path. File.Move throws if the target already exists, so a leftover
                // .Bak file sends control to the catch.
                try
                {
                    string TempFname = PreProcess(fName, practice);
                    File.Move(fName, fName + ".Bak");
                    File.Move(TempFname, fName);
                }
                catch (Exception Ex)
                {
                    LogWriter.Log(string.Format("ETL CSV Error on {0}: {1}", fName, Ex.Message), practice, Service.Logging.EventLogEntryType.Error);
                    // PreProcess stores its output path before it writes anything, so a partial
                    // copy from a failed repair is removed here.
                    if (File.Exists(this.sFileToRetry))
                    {
                        File.Delete(this.sFileToRetry);
                    }
                    return ETLResult.Failure;
                }
            }

            // This one connection is shared by the table lookup, every load and every function
            // call below, and is closed in the finally.
            NpgsqlConnection conn = new NpgsqlConnection(
                    string.Format(conf.BulkLoadConnectionString,
                    conf.BulkLoadDatabasePassword));
            #region try
            try
            {
                conn.Open();
                GetTables(conn, false);
                foreach (string table in tablenames)
                {
                    // A command is created for every table, but it is executed only when the file
                    // name matches that table.
                    using (NpgsqlCommand cmdProcessFile = new NpgsqlCommand(
                        String.Format(SQLScripts.ProcessFile, schema, table), conn))
                    {
                        // A file named x_Patient_y matches table Patient. Several tables can match
                        // one file, and each of them is loaded from it in turn.
                        if (fnameOnly.Contains("_" + table + "_")) //find the filename that contains the table in no particular order
                        {
                            // Column 1 of each row is a column name. sInclQuotes joins the names
                            // in quotes, so columns a and b give "a","b", the same form as the
                            // first line of a file.
                            using (NpgsqlDataReader dr = cmdProcessFile.ExecuteReader())
                            {
                                LogWriter.Log("Processing " + fnameOnly + " for " + table, practice, Service.Logging.EventLogEntryType.Information);
                                string s = "";
                                string sInclQuotes = "";
                                while (dr.Read())
                                {
                                    s = s + dr.GetString(1).Trim() + ",";
                                    sInclQuotes = sInclQuotes + "\"" + dr.GetString(1).Trim() + "\",";
                                }
                                // The loads below run on this connection, which takes one command at a time.
                                dr.Close();
                                if (s.EndsWith(","))
                                {
                                    s = s.Remove(s.Length - 1);
                                }
                                if (sInclQuotes.EndsWith(","))
                                {
                                    sInclQuotes = sInclQuotes.Remove(sInclQuotes.Length - 1);
                                }
                                // The first line is compared verbatim below. Empty files never get
                                // here, because the CSV check fails on them and PreProcess then
                                // throws.
                                string lineToCheck = File.ReadLines(fName).First();
                                string loadTable = null;
                                // A "1-" prefix marks a bulk file, which loads straight into the
                                // live table. Any other file loads into the table name with an
                                // "stg" prefix.
                                if (fnameOnly.StartsWith("1-"))
                                {
                                    LogWriter.Log(string.Format("Bulk file {0} Detected.", fnameOnly), practice, Service.Logging.EventLogEntryType.SuccessAudit);
                                    loadTable = table;// No staging if its a bulk file.
                                    BulkFIleFlag = "Yes";
                                }
                                else
                                {
                                    LogWriter.Log(string.Format("Incremental file {0} Detected.", fnameOnly), practice, Service.Logging.EventLogEntryType.Information);
                                    loadTable = string.Format("stg{0}", table);
                                }

                                // Only an exact text match, with the same order, case and spacing,
                                // takes the COPY path. Any difference sends the file through
                                // SanatiseLoad.
                                if (lineToCheck == sInclQuotes)
                                {
                                    LogWriter.Log(fnameOnly + " header matches " + table + " columns", practice, Service.Logging.EventLogEntryType.Information);
                                    //Load the damn file
                                    DirectLoad(fName, fnameOnly, loadTable, practice, conn);

                                    // Runs the table's processing function on the loaded data;
                                    // Runfun tries it up to three times on database errors.
                                    string cmdTxt = String.Format(SQLScripts.ProcessFileFuncName, schema, table);
                                    //... then do the munch on it
                                    Runfun(cmdTxt, conn, fnameOnly);

                                    // Opens its own connection to record the load time that is
                                    // parsed from the file name.
                                    Setloadedtables(BulkFIleFlag, fnameOnly, table);
                                }
                                else
                                {
                                    LogWriter.Log(fnameOnly + " headers do not match " + table + " columns sanitising csv", practice, Service.Logging.EventLogEntryType.Warning);
                                    //Handel unexpected header orders
                                    SanatiseLoad(fName, fnameOnly, loadTable, sInclQuotes, conn);
                                    // The same processing step as the header-match branch, run
                                    // after the column-mapped load.
                                    string cmdTxt = String.Format(SQLScripts.ProcessFileFuncName, schema, table);
                                    //... then do the munch on it
                                    Runfun(cmdTxt, conn, fnameOnly);

                                    Setloadedtables(BulkFIleFlag, fnameOnly, table);
                                }

                            }
                        }
                    }
                }

                //Needs doing ONCE after all the above
                NpgsqlCommand cmd = new NpgsqlCommand(string.Format(SQLScripts.ProcessFileUpdate, schema), conn);
                // Runs once per file after the loop, even when no table matched the file name.
                cmd.ExecuteNonQuery();

                rc = ETLResult.Success;
            }
            catch (NpgsqlException nex)
            {
                // The error is told apart only by its message text, lowercased. The retry path
                // runs PreProcess on fName, which may already be a repaired file.
                if (nex.ToString().ToLower().Contains("invalid input syntax for integer:"))
                {
                    LogWriter.Log(string.Format("ETL NpgSQLException Error on {0}: {1}", fName, nex.ToString()), practice, Service.Logging.EventLogEntryType.Warning);
                    sFileToRetry = PreProcess(fName, practice);
                    rc = ETLResult.Retry;
                }
                else
                {
                    LogWriter.Log(string.Format("ETL NpgSQLException Error on {0}: {1}", fName, nex.ToString()), practice, Service.Logging.EventLogEntryType.Error);
                    rc = ETLResult.Failure;
                }
            }
            catch (Exception Ex)
            {
                // Any other error, including a file failure, a bad file-name parse or a rethrow
                // from a helper, ends as Failure.
                rc = ETLResult.Failure;
                LogWriter.Log(string.Format("ETL Error on {0}: {1}", fName, Ex.ToString()), practice, Service.Logging.EventLogEntryType.Error);
            }
            finally
            {
                conn.Close();
            }
            #endregion

            return rc;
        }

        /// <summary>
        /// Rebuilds a matched line with empty quoted fields written as nothing. A first field of ""
        /// becomes empty, and each later ,"" becomes a bare comma. For example, "","x","" is
        /// written as ,"x", and WriteLine supplies the line ending because groups 6 and 7 are not
        /// copied.
        /// </summary>
        internal static void WriteCompleteLine(Match m, StreamWriter fileOut)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(m.Groups[1].Captures[0].Value == "\"\"" ? "" : m.Groups[1].Captures[0].Value);
            for (int i = 0; i < m.Groups[4].Captures.Count; ++i)
            {
                sb.Append(m.Groups[4].Captures[i].Value == ",\"\"" ? "," : m.Groups[4].Captures[i].Value);
            }
            fileOut.WriteLine(sb.ToString());
        }

        /// <summary>
        /// Writes "&lt;path with .csv removed&gt;-preProcessed&lt;extension&gt;", for example a.csv
        /// becomes a-preProcessed.csv, reading and writing in Windows-1252. It keeps rows with the
        /// header's column count, drops rows with too many columns, and joins runs of short lines
        /// until they form one full row. If any row could not be handled, it throws after the
        /// output file is closed, leaving that file on disk for the caller to delete.
        /// </summary>
        private string PreProcess(string fileName, string pratice)
        {
            LogWriter.Log(string.Format("About to preProcess file: {0}",fileName), pratice, Service.Logging.EventLogEntryType.Information);
            FileInfo fi = new FileInfo(fileName);
            string preProcessedfileName = string.Format("{0}-preProcessed{1}", fi.FullName.Replace(".csv", string.Empty), fi.Extension);
            // Stored before writing so that callers can find and delete the output even if this
            // method throws.
            this.sFileToRetry = preProcessedfileName;
            bool errors = false;

            Regex rxGoodCSV = new Regex(CSVpat);
            Regex rxCR = new Regex(@"(\r\n|\n)?$");
            string line;
            int lineCount = 0;
            List<string> fragments = new List<string>(10);
            // Keeps at most five examples of bad line numbers or ranges for the final error
            // message, while rowCount keeps the full total.
            List<string> sErrorLines = new List<string>(5);
            int rowCount = 0;
            // Stays -1 if the header does not match the pattern. Every data line then counts as
            // having too many columns, so the method throws.
            int colCount = -1;

            using (StreamWriter sw = new StreamWriter(System.IO.File.Open(preProcessedfileName, FileMode.Create), Encoding.GetEncoding(1252)))
            {
                using (StreamReader sr = new StreamReader(fileName, Encoding.GetEncoding(1252)))
                {
                    // grab header line
                    if ((line = sr.ReadLine()) != null)
                    {
                        ++lineCount;
                        Match m = rxGoodCSV.Match(line);

                        if (m.Success)
                        {
                            colCount = m.Groups[4].Captures.Count + 1;
                        }

                        // The header is copied unchanged, not rebuilt through WriteCompleteLine.
                        sw.WriteLine(line);
                    }
                    else
                    {
                        // A null first read means the file is empty.
                        LogWriter.Log(string.Format("Could not process the heading line{0}\r\nIn File {1}\r\nNot valid as CSV", line, fileName), pratice, Service.Logging.EventLogEntryType.Error);
                        throw new Exception("Could not Process the heading line. Not valid as CSV.");
                    }

                    while ((line = sr.ReadLine()) != null)
                    {
                        ++lineCount;
                        Match m = rxGoodCSV.Match(line);

                        // A full row is rebuilt, with empty quoted fields removed.
                        if (m.Success && colCount == (m.Groups[4].Captures.Count + 1))
                        {
                            WriteCompleteLine(m, sw);
                        }
                        else if (m.Success && colCount < (m.Groups[4].Captures.Count + 1))
                        {
                            // A row with too many columns is dropped and counted, and its line
                            // number is recorded.
                            ++rowCount;
                            if (sErrorLines.Count < 5)
                            {
                                sErrorLines.Add(lineCount.ToString());
                            }
                            errors = true;
                        }
                        else
                        {
                            // A short or non-matching line starts a run of fragments that later
                            // lines may complete.
                            int startLine = lineCount;
                            fragments.Add(rxCR.Replace(line, ""));
                            while ((line = sr.ReadLine()) != null)
                            {
                                ++lineCount;
                                m = rxGoodCSV.Match(line);

                                if (m.Success && colCount == m.Groups[4].Captures.Count + 1)
                                {
                                    rowCount += lineCount - startLine;
                                    fragments.Clear();

                                    if (lineCount - startLine > 1)
                                    {
                                        if (sErrorLines.Count < 5)
                                        {
                                            sErrorLines.Add(startLine.ToString() + "-" + (lineCount - 1).ToString());
                                        }
                                    }
                                    else if (sErrorLines.Count < 5)
                                    {
                                        sErrorLines.Add(startLine.ToString());
                                    }

                                    errors = true;
                                    // The line that ended the run is kept but written raw, without
                                    // the empty-field rewrite.
                                    sw.WriteLine(line);
                                    break;
                                }
                                else if (m.Success && colCount < m.Groups[4].Captures.Count + 1)
                                {
                                    // Here the line with too many columns is dropped too. Starting
                                    // at 5 with the bad line at 7 counts 3 rows but records only
                                    // "5-6".
                                    rowCount += (lineCount - startLine) + 1;
                                    fragments.Clear();

                                    if (sErrorLines.Count < 5)
                                    {
                                        sErrorLines.Add(startLine.ToString() + "-" + (lineCount - 1).ToString());
                                    }

                                    errors = true;
                                    break;
                                }
                                else
                                {
                                    // Fragments are joined with no separator, so a line break
                                    // inside a quoted value is lost. For example, "x","hel
                                    // followed by lo" gives "x","hello".
                                    m = rxGoodCSV.Match(String.Join("", fragments) + line);

                                    if (m.Success && colCount == m.Groups[4].Captures.Count + 1)
                                    {
                                        WriteCompleteLine(m, sw);
                                        LogWriter.Log(
                                            string.Format("{0} incomplete lines in {1} starting at line {2} have been concatonated to form a complete CSV line",
                                            lineCount - startLine + 1,
                                            fileName,
                                            startLine), pratice, Service.Logging.EventLogEntryType.Warning);
                                        fragments.Clear();
                                        break;
                                    }
                                    else
                                    {
                                        fragments.Add(rxCR.Replace(line, ""));
                                    }
                                }
                            }
                        }
                    }

                    if (fragments.Count > 0)
                    {
                        if (fragments.Count == 1)
                        {
                            if (sErrorLines.Count < 5)
                            {
                                sErrorLines.Add(lineCount.ToString());
                            }
                        }
                        else if (sErrorLines.Count < 5)
                        {
                            sErrorLines.Add((lineCount - fragments.Count + 1).ToString() + "-" + lineCount.ToString());
                        }

                        fragments.Clear();
                        errors = true;
                    }
                }
            }

            if (errors)
            {
                throw new Exception(string.Format("Found {0} invalid rows that could not be handled in file {1}, see examples on line(s) {2}.", rowCount, fileName, String.Join(", ", sErrorLines.ToArray())));
            }

            return preProcessedfileName;
        }

        /// <summary>
        /// Returns true only when there is a header and every later line matches the pattern with
        /// the header's column count; the first failing line returns false. A header that does not
        /// match leaves colCount at -1, so any data line fails. A file with only such a header
        /// still returns true.
        /// </summary>
        private bool CheckCsvOk(string fileName, string pract)
        {
            Regex rxGoodCSV = new Regex(CSVpat);
            int colCount = -1;
            string line = null;

            using (StreamReader sr = new StreamReader(fileName, Encoding.GetEncoding(1252)))
            {
                // grab header line
                if ((line = sr.ReadLine()) != null)
                {
                    Match header = rxGoodCSV.Match(line);

                    if (header.Success)
                    {
                        colCount = header.Groups[4].Captures.Count + 1;
                    }
                }
                else
                {
                    LogWriter.Log(string.Format("Could not process the heading line in File {0}. Not valid as CSV", fileName), pract, Service.Logging.EventLogEntryType.Error);
                    return false;
                }

                while ((line = sr.ReadLine()) != null)
                {
                    Match m = rxGoodCSV.Match(line);

                    if ((!m.Success || colCount != (m.Groups[4].Captures.Count + 1)))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Empties the target table and then streams the file into it with COPY, relying on the
        /// file's column order being the same as the table's. The stream is closed even if the
        /// truncate throws.
        /// </summary>
        private void DirectLoad(string fileName, string fileNameWithoutExtension,
            string tbl, string pract, NpgsqlConnection connection)
        {
            FileStream ifs = new System.IO.FileStream(new System.IO.FileInfo(fileName).FullName,
                System.IO.FileMode.Open, System.IO.FileAccess.Read);
            try
            {
                string truncTableScript = string.Format(SQLScripts.DirectLoadTrucate, schema, tbl);
                Trunstg(truncTableScript, connection);

                string sqlToRun = string.Format(SQLScripts.DirectLoadCopy, schema, tbl);
                Loadcsv(sqlToRun, connection, ifs);
            }
            finally
            {
                ifs.Close();
            }

        }

        /// <summary>
        /// Loads the file through the Postgres helper. It then runs SanatiseLoadInsert, which is
        /// given the quoted header list, the same list unquoted and lowercased, and the lowercased
        /// table name, to fill the table by column name.
        /// </summary>
        private void SanatiseLoad(string fullFileName, string fileNameWithoutExtension,
            string tbl, string headerList, NpgsqlConnection connection)
        {
            string tbleNoStage = tbl;
            if (tbleNoStage.StartsWith("stg"))
            {
                // Replace removes every "stg" in the name, not only the prefix.
                tbleNoStage = tbleNoStage.Replace("stg", string.Empty);
            }
            new Postgres(this.Practice, conf.BulkLoadConnectionString, conf.BulkLoadDatabasePassword).LoadData(fullFileName, tbleNoStage);

            string sqlToRun = string.Format(SQLScripts.SanatiseLoadInsert, schema, tbleNoStage,
                headerList, headerList.Replace("\"", "").ToLower(), tbleNoStage.ToLower());
            using (var cmd1 = new NpgsqlCommand(sqlToRun, connection))
            {
                cmd1.CommandType = CommandType.Text;
                using (cmd1)
                {
                    LogWriter.Log(string.Format("About to LoadStage tables from the heap using the following script: {0}", sqlToRun), this.Practice, Service.Logging.EventLogEntryType.FailureAudit);
                    cmd1.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Streams the open file into the COPY command. End is called in the finally, so the copy
        /// operation is finished even when Start throws.
        /// </summary>
        private void Loadcsv(string sql, NpgsqlConnection conn, FileStream ifs)
        {
            LogWriter.Log("Entering LoadCSV", this.Practice, Service.Logging.EventLogEntryType.FailureAudit);
            using (NpgsqlCommand command = new NpgsqlCommand(sql, conn))
            {
                NpgsqlCopyIn cpi = new NpgsqlCopyIn(command, conn, ifs);
                try
                {
                    LogWriter.Log(string.Format("LoadCSV - About to load file: {0}", ifs.Name), this.Practice, Service.Logging.EventLogEntryType.FailureAudit);
                    LogWriter.Log(string.Format("About to call CopyIn with the following SQL: {0}", sql), this.Practice, Service.Logging.EventLogEntryType.FailureAudit);
                    cpi.Start();
                }
                finally
                {
                    cpi.End();
                    LogWriter.Log(string.Format("Loaded csv file: {0}", ifs.Name), this.Practice, Service.Logging.EventLogEntryType.Information);
                }
            }
            LogWriter.Log("Leaving LoadCSV", this.Practice, Service.Logging.EventLogEntryType.FailureAudit);
        }

        /// <summary>
        /// Executes the given SQL text with up to three attempts on NpgsqlException. On the first
        /// two failures numtry goes 0 to 1 and then 1 to 2, and the third failure rethrows. Success
        /// sets numtry to MAXTRIES to leave the loop. Other exceptions are not retried; the outer
        /// catch logs and rethrows them, so a final database error is logged twice.
        /// </summary>
        private void Runfun(string functionname, NpgsqlConnection conn, string filename)
        {
            NpgsqlCommand cmd = new NpgsqlCommand(functionname, conn);
            using (cmd)
                try
                {
                    const int MAXTRIES = 3;
                    int numtry = 0;
                    do
                    {
                        try
                        {
                            LogWriter.Log(string.Format("RunFun - About to ExcecuteNonQuery on file: {0}", filename), this.Practice, Service.Logging.EventLogEntryType.FailureAudit);
                            cmd.ExecuteNonQuery();
                            numtry = MAXTRIES;
                        }
                        catch (NpgsqlException nex)
                        {
                            if (numtry < MAXTRIES - 1)
                            {
                                LogWriter.Log(string.Format("RunFun - NpgsqlException on File: {0} thrown on the {1} try. Will retry..", filename, numtry.ToString()), this.Practice, Service.Logging.EventLogEntryType.Warning);
                                ++numtry;
                            }
                            else
                            {
                                LogWriter.Log("Runfun - NpgsqlException when running " + functionname + " for file " + filename + nex.ToString(), Practice, Service.Logging.EventLogEntryType.Error);
                                throw;
                            }

                        }
                    }
                    while (numtry < MAXTRIES);

                    LogWriter.Log("Ran " + functionname + " for file " + filename, Practice, Service.Logging.EventLogEntryType.Information);
                }
                catch (Exception Ex)
                {
                    LogWriter.Log("Runfun - Error when running " + functionname + " for file " + filename + Ex.ToString(), Practice, Service.Logging.EventLogEntryType.Error);
                    throw;
                }
        }

        /// <summary>
        /// Logs and rethrows any failure, so DirectLoad never runs COPY into a table that was not
        /// emptied.
        /// </summary>
        private void Trunstg(string truncmd, NpgsqlConnection conn)
        {
            NpgsqlCommand cmd = new NpgsqlCommand(truncmd, conn);
            using (cmd)
                try
                {
                    cmd.ExecuteNonQuery();
                    LogWriter.Log("Ran " + truncmd, Practice, Service.Logging.EventLogEntryType.Information);
                }
                catch (Exception Ex)
                {
                    LogWriter.Log("Trunstg Error: when running " + truncmd + Ex.ToString(), Practice, Service.Logging.EventLogEntryType.Error);
                    throw;
                }
        }

        /// <summary>
        /// Parses the load timestamp from the characters after the last "&lt;table&gt;_" in the
        /// file name: 8 characters, a space, then the next 6. For table Patient and file
        /// x_Patient_11112222333444 this gives "11112222 333444". A name too short for this makes
        /// Substring throw, and ProcessFile turns that into Failure.
        /// </summary>
        internal void Setloadedtables(string bulkfile, string file, string table)
        {
            LogWriter.Log("Populate loadedloaded tables" + file, this.Practice, Service.Logging.EventLogEntryType.Information);

            using (NpgsqlConnection conn = new NpgsqlConnection(
                    string.Format(conf.BulkLoadConnectionString,
                    conf.BulkLoadDatabasePassword)))
            {
                int pos = table.Length;
                string dateload = file.Substring(file.LastIndexOf(table + "_") + pos + 1, 8) + " " + file.Substring(file.LastIndexOf(table + "_") + pos + 9, 6);
                string sql = "";
                // Bulk files insert a new record, and incremental files update the existing one.
                if (bulkfile == "Yes")//bulk file, do a insert
                {
                    sql = string.Format(SQLScripts.Insertbulkrecord, dateload, table, schema);
                }
                else //Incremental update existing record
                {
                    sql = string.Format(SQLScripts.Updateincrementalrecord, dateload, table, schema);
                }
                NpgsqlCommand cmd = new NpgsqlCommand(sql, conn);
                using (cmd)
                    try
                    {
                        conn.Open();
                        cmd.ExecuteNonQuery();
                        LogWriter.Log(string.Format("Ran {0}", cmd), this.Practice, Service.Logging.EventLogEntryType.Information);
                    }
                    catch (Exception Ex)
                    {
                        LogWriter.Log("Trunstg Error: when running " + cmd + Ex.ToString(), Practice, Service.Logging.EventLogEntryType.Error);
                        throw;
                    }
            }
        }

        /// <summary>
        /// Writes canReport into the SetFlag script; bool.ToString gives "True" or "False". The
        /// heap is dropped in the finally whenever canReport is true, even if the update threw, and
        /// that exception still propagates afterwards.
        /// </summary>
        internal void SetFlag(bool canReport, string controlSource)
        {
            LogWriter.Log("Setting canReport flag", controlSource, Service.Logging.EventLogEntryType.Information);
            using (NpgsqlConnection conn = new NpgsqlConnection(
                    string.Format(conf.BulkLoadConnectionString,
                    conf.BulkLoadDatabasePassword)))
            {
                string sql = string.Format(SQLScripts.SetFlag, canReport.ToString(), schema);

                using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn))
                {
                    try
                    {
                        conn.Open();
                        cmd.ExecuteNonQuery();
                        LogWriter.Log(string.Format("Ran {0}", cmd), controlSource, Service.Logging.EventLogEntryType.Information);
                    }
                    finally
                    {
                        if (canReport)
                        {
                            LogWriter.Log("The CanReport flag is set to TRUE.", controlSource, Service.Logging.EventLogEntryType.SuccessAudit);
                            LogWriter.Log("About to drop the heap.", controlSource, Service.Logging.EventLogEntryType.Information);
                            DropHeap(controlSource);
                            LogWriter.Log("Dropped heap", controlSource, Service.Logging.EventLogEntryType.FailureAudit);
                        }
                        else
                        {
                            LogWriter.Log("The CanReport flag is set to FALSE.", controlSource, Service.Logging.EventLogEntryType.Warning);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the Postgres helper to drop its schema if it exists, so a later SanatiseLoad relies
        /// on that helper to set it up again.
        /// </summary>
        private void DropHeap(string src)
        {
            new Postgres(src, conf.BulkLoadConnectionString, conf.BulkLoadDatabasePassword).DropSchemaIfItExists();
        }

        /// <summary>
        /// Builds one function from a per-table query for every table, including staging tables.
        /// Tables A, B and C give innerA UNION innerB UNION innerC, with no UNION after the last.
        /// </summary>
        private void CreateCountingFunction(NpgsqlConnection conn)
        {
            GetTables(conn, true);
            StringBuilder innerBuilder = new StringBuilder();
            string sqlString;
            NpgsqlCommand cmdCreateCountingFunction;

            foreach (string table in tablenames)
            {
                //the "UNION \r\n" bit just inserts a 'UNION' keyword for every table except the last one.
                innerBuilder.Append(string.Format(SQLScripts.CreateCountingFunctionInner, schema, table));
                if (tablenames.Last().ToUpper() != table.ToUpper())
                {
                    innerBuilder.Append("UNION \r\n");
                }
            }
            sqlString = string.Format(SQLScripts.CreateCountingFunctionOuter, schema, innerBuilder.ToString());
            LogWriter.Log(sqlString, this.Practice, Service.Logging.EventLogEntryType.FailureAudit);
            cmdCreateCountingFunction = new NpgsqlCommand(sqlString, conn);
            using (cmdCreateCountingFunction)
            {
                LogWriter.Log("CreateCountingFunction - About to create the fun_AllTableRowCount function.", this.Practice, Service.Logging.EventLogEntryType.FailureAudit);
                cmdCreateCountingFunction.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Rows whose text starts with "(STG", ignoring case, are logged as staging counts, and all
        /// other rows as live counts. Errors are logged as warnings and not rethrown, and whatever
        /// was gathered is still logged in the finally.
        /// </summary>
        internal void RowCount(string src)
        {
            // find out the name of the stage tables
            // count the rows in each table
            // write to local variable
            StringBuilder sbLiveRows = new StringBuilder();
            StringBuilder sbStageRows = new StringBuilder();
            using (NpgsqlConnection conn = new NpgsqlConnection(
                    string.Format(conf.BulkLoadConnectionString,
                    conf.BulkLoadDatabasePassword)))
            {
                conn.Open();
                try
                {
                    CreateCountingFunction(conn);
                    NpgsqlCommand cmdRowCounter = new NpgsqlCommand(
                            String.Format(SQLScripts.RowCount, schema), conn);
                    using (cmdRowCounter)
                    {
                        LogWriter.Log("RowCount - About to ExecuteReader on fun_AllTableRowCount function", src, Service.Logging.EventLogEntryType.FailureAudit);
                        using (NpgsqlDataReader dr = cmdRowCounter.ExecuteReader())
                        {

                            while (dr.Read())
                            {
                                if (dr.GetValue(0).ToString().ToUpper().StartsWith("(STG"))
                                {
                                    sbStageRows.Append(string.Format("{0}\r\n", dr.GetValue(0).ToString()));
                                }
                                else
                                {
                                    sbLiveRows.Append(string.Format("{0}\r\n", dr.GetValue(0).ToString()));
                                }
                            }
                        }//using
                    }
                }
                catch (Exception exe)
                {
                    LogWriter.Log(string.Format("RowCount - ExecuteReader Error:{0}", exe), src, Service.Logging.EventLogEntryType.Warning);
                }
                finally
                {
                    LogWriter.Log(string.Format("Live Table Row Counts:\r\n{0}", sbLiveRows.ToString()), src, Service.Logging.EventLogEntryType.SuccessAudit);
                    LogWriter.Log(string.Format("Staging Table Row Counts:\r\n{0}", sbStageRows.ToString()), src, Service.Logging.EventLogEntryType.SuccessAudit);
                }
            }
        }

        /// <summary>
        /// Logs the name and size of each row the script returns. As in RowCount, an error is only
        /// a warning, and any partial results are still logged.
        /// </summary>
        internal void DatabaseSize(string src)
        {
            StringBuilder sbDbSize = new StringBuilder();
            using (NpgsqlConnection conn = new NpgsqlConnection(
                    string.Format(conf.BulkLoadConnectionString,
                    conf.BulkLoadDatabasePassword)))
            {
                conn.Open();
                try
                {
                    NpgsqlCommand cmdDbSize = new NpgsqlCommand(SQLScripts.DatabaseSize, conn);
                    using (cmdDbSize)
                    {
                        LogWriter.Log("DatabaseSize - About to ExecuteReader", src, Service.Logging.EventLogEntryType.FailureAudit);
                        using (NpgsqlDataReader dr = cmdDbSize.ExecuteReader())
                        {

                            while (dr.Read())
                            {
                                sbDbSize.Append(string.Format("Name: {0} Size: {1}\r\n", dr.GetValue(0).ToString(), dr.GetValue(1).ToString()));
                            }
                        }//using
                    }
                }
                catch (Exception exe)
                {
                    LogWriter.Log(string.Format("DatabaseSize - ExecuteReader Error:{0}", exe), src, Service.Logging.EventLogEntryType.Warning);
                }
                finally
                {
                    LogWriter.Log(string.Format("All Database Sizes:\r\n{0}", sbDbSize.ToString()), src, Service.Logging.EventLogEntryType.SuccessAudit);
                }
            }
        }
        #endregion
    }

}
