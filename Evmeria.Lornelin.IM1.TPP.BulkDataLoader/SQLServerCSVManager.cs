using Evmeria.Lornelin.IM1.TPP.Common;
using Evmeria.Lornelin.Service.Logging;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace Evmeria.Lornelin.IM1.TPP.BulkDataLoader
{
    class SQLServerCSVManager
    {
        private IConfiguration conf;
        string logSrc;

        // SQLServerCSVManager Constructor
        public SQLServerCSVManager(string loggingSource, IConfiguration config)
        {
            conf = config;
            logSrc = loggingSource;
        }

        // Creates a new database on the SQLServer instance to hold the staging tables for this practice.
        internal string CreateStageDatabase()
        {
            LogWriter.Log("Entering CreateStageDatabase()", logSrc, EventLogEntryType.Information);

            // The database name Stage_{PracticeCode} is rebuilt in CreateDynStage and
            // BulkLoadStageUsingSQLBulkCopy, so all three must build it the same way.
            var stageDatabase = string.Format("Stage_{0}", conf.PracticeCode);

            // Connect to the SQL Server instance using the master database.
            using (SqlConnection conn = new SqlConnection(string.Format(conf.BulkLoadConnectionStringsqlserver, conf.BulkLoadDatabasePasswordsqlserver, "Master")))
            {
                // The script runs over a connection to master because the staging database may not
                // exist yet. It only creates the database when it is absent, so running it again
                // is harmless.
                var sql = string.Format(SQLScripts.CreateStageDatabase, stageDatabase);

                LogWriter.Log(string.Format("About to create DynamicDatabase: {0}", stageDatabase), logSrc, EventLogEntryType.SuccessAudit);
                LogWriter.Log(string.Format("About to create DynamicDatabase using the following script: {0}", sql), logSrc, EventLogEntryType.Information);

                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    cmd.CommandType = CommandType.Text;
                    conn.Open();

                    cmd.ExecuteNonQuery();
                }
            }
            return stageDatabase;
        }

        // Creates a new table in the SQLServer database to hold the CSV data for this file when loading into Staging.
        private string CreateDynStage(string csvFile)
        {
            string dynamicTable = null;

            LogWriter.Log("Entering CreateDynStage()", logSrc, EventLogEntryType.Information);

            SqlConnection CopyFromConnection = new SqlConnection(string.Format(conf.BulkLoadConnectionStringsqlserver, conf.BulkLoadDatabasePasswordsqlserver, string.Format("Stage_{0}", conf.PracticeCode)));

            // First we need to load the list of column names from the CSV file
            string[] columnNames = null;
            using (TextFieldParser reader = new TextFieldParser(csvFile))
            {
                reader.SetDelimiters(new string[] { "," });
                reader.HasFieldsEnclosedInQuotes = true;
                // Only the header row is read here. GetDataTableFromCSVFile parses the file again
                // with the same settings, so its columns match the table built from this row.
                columnNames = reader.ReadFields();
            }

            // Now build the staging table from this.
            {
                FileInfo info = new FileInfo(csvFile);
                // The table is named after the CSV file
                dynamicTable = string.Format("{0}", Path.GetFileNameWithoutExtension(info.Name));
                {
                    // Loop through the column names to build up the rest of the script
                    var columnStructureSb = new StringBuilder();
                    for (int i = 0; i < columnNames.Length; i++)
                    {
                        // Handle the last column differently (no trailing comma)
                        if (i == columnNames.Length - 1)
                        {
                            // Every column is varchar(MAX), so any CSV text loads without type
                            // conversion. Each ']' is doubled so the name stays inside its
                            // brackets.
                            columnStructureSb.Append(string.Format("[{0}] varchar(MAX) \r\n", columnNames[i].Replace("]", "]]")));
                        }
                        else
                        {
                            columnStructureSb.Append(string.Format("[{0}] varchar(MAX), \r\n", columnNames[i].Replace("]", "]]")));
                        }
                    }

                    // The table is created under dbo, where the bulk copy's unqualified name finds
                    // it, with the file name bracket-escaped the same way as the columns.
                    string sql = string.Format(SQLScripts.CreateDynStage, conf.PracticeCode, string.Format("[{0}]", dynamicTable.Replace("]", "]]")), columnStructureSb);

                    LogWriter.Log(string.Format("About to create DynamicStageTable: {0}", dynamicTable), logSrc, EventLogEntryType.SuccessAudit);
                    LogWriter.Log(string.Format("About to create DynamicStageTable with the following script: {0}", sql), logSrc, EventLogEntryType.Information);

                    using (CopyFromConnection)
                    using (SqlCommand cmd = new SqlCommand(sql, CopyFromConnection))
                    {
                        cmd.CommandType = CommandType.Text;
                        CopyFromConnection.Open();

                        cmd.ExecuteNonQuery();
                    }
                }
            }

            return dynamicTable;
        }

        // Creates the staging table in the new database and loads in the data from the CSV file
        internal void LoadStageingTable(string csvFileIncludingPath)
        {
            LogWriter.Log("Entering LoadStageingTable()", logSrc, EventLogEntryType.Information);

            // Create the staging table for this CSV file.
            string dynamicTable = CreateDynStage(csvFileIncludingPath);

            // load the data into the new table
            LogWriter.Log("About to BulkCopyData", logSrc, EventLogEntryType.Information);
            GetDataTableFromCSVFile(csvFileIncludingPath, dynamicTable);
        }

        // This function builds up an in-memory database table from the rows in a given CSV File
        private DataTable GetDataTableFromCSVFile(string csv_file_path, string dynamicTable)
        {
            LogWriter.Log("Entering GetDataTabletFromCSVFile()", logSrc, EventLogEntryType.Information);

            DataTable csvData = new DataTable();

            // Load the header 
            using (TextFieldParser reader = new TextFieldParser(csv_file_path))
            {
                reader.SetDelimiters(new string[] { "," });
                reader.HasFieldsEnclosedInQuotes = true;

                string[] columnNames = reader.ReadFields();
                foreach (string value in columnNames)
                {
                    // DataColumnCollection.Add throws DuplicateNameException when a header repeats
                    // a column name.
                    var column = new DataColumn(value);
                    column.AllowDBNull = true;
                    csvData.Columns.Add(column);
                }

                // Process each row in turn.
                while (!reader.EndOfData)
                {
                    string[] fieldData = reader.ReadFields();
                    for (int i = 0; i < fieldData.Length; i++)
                    {
                        // Empty fields become null so they load as NULL rather than as empty
                        // strings, which AllowDBNull permits.
                        if (fieldData[i] == "")
                        {
                            fieldData[i] = null;
                        }
                    }
                    // A row with more fields than the header has columns makes Rows.Add throw. A
                    // row with fewer fields leaves the remaining columns null.
                    csvData.Rows.Add(fieldData);

                    // Only this many rows are held in memory at once. For example, 25,000 rows
                    // with a batch size of 10,000 load as 10,000, 10,000 and then a final 5,000.
                    // The count is at least 1 after each add, so a batch size of 0 never matches
                    // and the whole file stays in memory.
                    if (csvData.Rows.Count == conf.SQLServerCSVBatchSize)
                    {
                        LogWriter.Log(string.Format("Loading staging table {0} with {1} row batch.", dynamicTable, conf.SQLServerCSVBatchSize), logSrc, EventLogEntryType.Information);
                        BulkLoadStageUsingSQLBulkCopy(csvData, dynamicTable);
                        // Clearing the rows keeps the columns, so the next batch reuses the same
                        // schema.
                        csvData.Rows.Clear();
                    }

                }

                // Write the final batch
                LogWriter.Log(string.Format("Loading staging table {0} with {1} row batch.", dynamicTable, csvData.Rows.Count), logSrc, EventLogEntryType.Information);
                // This runs even when no rows are left. For example, 20,000 rows with a batch size
                // of 10,000 end with an empty call.
                BulkLoadStageUsingSQLBulkCopy(csvData, dynamicTable);
            }

            // Only the rows of the last batch are still in the table at this point.
            return csvData;
        }

        // BCP the csv data into the table
        private void BulkLoadStageUsingSQLBulkCopy(DataTable csvFileData, string dynamicTable)
        {
            LogWriter.Log("Entering BulkLoadStageUsingSQLBulkCopy()", logSrc, EventLogEntryType.Information);

            SqlConnection WriteToConnection = new SqlConnection(string.Format(conf.BulkLoadConnectionStringsqlserver, conf.BulkLoadDatabasePasswordsqlserver, string.Format("Stage_{0}", conf.PracticeCode)));
            
            using (WriteToConnection)
            {
                WriteToConnection.Open();

                using (SqlBulkCopy bc = new SqlBulkCopy(WriteToConnection))
                {
                    bc.DestinationTableName = dynamicTable;
                    // Map the column names in the data to be loaded into the database columns.
                    foreach (var column in csvFileData.Columns)
                    {
                        // Columns are mapped by header name, so the bulk copy does not depend on
                        // column order.
                        bc.ColumnMappings.Add(column.ToString(), column.ToString());
                    }

                    LogWriter.Log(string.Format("About to execute SQLServerBulkCopy on staging table: {0} with {1} row batch.", dynamicTable, conf.SQLServerBulkCopyBatchSize), logSrc, EventLogEntryType.Information);
                    {
                        bc.BulkCopyTimeout = 10800; // 3 hours
                        // This sets how many rows go to the server per batch within one
                        // WriteToServer call. It is separate from SQLServerCSVBatchSize, which
                        // sets how many rows each call receives.
                        bc.BatchSize = conf.SQLServerBulkCopyBatchSize;
                        bc.WriteToServer(csvFileData);
                    }
                }
            }
        }
    }
}
