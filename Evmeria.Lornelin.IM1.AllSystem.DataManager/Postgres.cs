using System.IO;
using System.Linq;
using Evmeria.Lornelin.Service.Logging;
using Npgsql;

namespace Evmeria.Lornelin.IM1.AllSystem.DataManager
{
    /// <summary>
    /// The heap: a CSV loaded as it is, every column text, into a table of its own in one schema,
    /// for the loaders' sanitising inserts to select from.
    /// </summary>
    public class Postgres
    {
        /// <summary>The schema holding the heap tables.</summary>
        public const string HeapSchema = "heap";

        private static readonly object schemaLock = new object();

        private readonly string logSource;
        private readonly string connectionString;

        /// <param name="connectionStringFormat">An Npgsql connection string with {0} for the password.</param>
        public Postgres(string logSource, string connectionStringFormat, string password)
        {
            this.logSource = logSource;
            connectionString = string.Format(connectionStringFormat, password);
        }

        /// <summary>The heap table of a table name: HeapSchema.name in lower case; its columns are the
        /// CSV's header fields without quotes, in lower case.</summary>
        public static string HeapTable(string tableName)
        {
            return tableName.ToLower();
        }

        /// <summary>Replaces the table's heap table with one loaded from the CSV (header line first).</summary>
        public void LoadData(string csvPath, string tableName)
        {
            string table = Quote(HeapSchema) + "." + Quote(HeapTable(tableName));
            using (StreamReader csv = new StreamReader(csvPath))
            using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
            {
                string columns = string.Join(", ", csv.ReadLine().Split(',').Select(h => Quote(h.Trim().Trim('"').ToLower()) + " text"));
                conn.Open();
                lock (schemaLock)
                {
                    Execute(conn, string.Format("CREATE SCHEMA IF NOT EXISTS {0}; DROP TABLE IF EXISTS {1}; CREATE TABLE {1} ({2});", Quote(HeapSchema), table, columns));
                }
                using (TextWriter copy = conn.BeginTextImport(string.Format("COPY {0} FROM STDIN WITH (FORMAT csv)", table)))
                {
                    char[] buffer = new char[81920];
                    int read;
                    while ((read = csv.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        copy.Write(buffer, 0, read);
                    }
                }
            }
            LogWriter.Log(string.Format("Loaded {0} into the heap table {1}", csvPath, table), logSource, EventLogEntryType.Information);
        }

        /// <summary>Drops the heap schema and every heap table in it.</summary>
        public void DropSchemaIfItExists()
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
            {
                conn.Open();
                Execute(conn, string.Format("DROP SCHEMA IF EXISTS {0} CASCADE;", Quote(HeapSchema)));
            }
            LogWriter.Log(string.Format("Dropped the heap schema {0}", HeapSchema), logSource, EventLogEntryType.Information);
        }

        private static void Execute(NpgsqlConnection conn, string sql)
        {
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        private static string Quote(string identifier)
        {
            return "\"" + identifier.Replace("\"", "\"\"") + "\"";
        }
    }
}
