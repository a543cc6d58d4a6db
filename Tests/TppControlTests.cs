/*
 * Runs the TPP controller one cycle at a time, in process, against a PostgreSQL database rebuilt
 * for every test. Each test instance gets its own scratch folder, which becomes the working
 * directory. Put fills named drop folders under SR/P1/Incoming from shipped TppData files plus
 * inline CSV text, and Settings builds the configuration rows. Run registers those rows as a new
 * source, runs the Controller with the console captured and returns the log. Tests then check the
 * log, the im1tpp tables, the archived files and the P1TPPIM1Config.xml flag file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evmeria.Lornelin.IM1.BaseControl.Utilities;
using Evmeria.Lornelin.IM1.TPP.Control;
using Npgsql;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The TPP controller (012 with 011) run as the start runs it: configuration rows through the SQL
    /// Server stand-in, the im1tpp schema (011's TPPConfigurationScripts) in PostgreSQL database
    /// tpp_test, drop folders and the flag file under a scratch folder (the working directory).
    /// </summary>
    public class TppControlTests : IDisposable
    {
        /// <summary>
        /// Without EVM_PG a local default server is used; only Host, Port, Username and Password
        /// are read from this builder.
        /// </summary>
        static readonly NpgsqlConnectionStringBuilder pg = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("EVM_PG") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=<postgres-password>");
        /// <summary>
        /// Created when the field initialises, so every test has the folder before the constructor
        /// runs; Dispose deletes it.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tpp" + Guid.NewGuid().ToString("N"))).FullName;
        string Drop(string name) { return Path.Combine(dir, "SR", "P1", "Incoming", name); }
        /// <summary>
        /// Archive folders are named after today's date as yyyyMMdd, so these paths assume the run
        /// finished on the day the test computes them.
        /// </summary>
        string Archived(string file) { return Path.Combine(dir, "SR", "P1", "Archived", DateTime.Today.ToString("yyyyMMdd"), file); }

        public TppControlTests()
        {
            // WITH (FORCE) ends other sessions on tpp_test so they cannot block the drop. Pools
            // are cleared afterwards so that no pooled connection points at the dropped database.
            Sql("postgres", "DROP DATABASE IF EXISTS tpp_test WITH (FORCE)", "CREATE DATABASE tpp_test");
            NpgsqlConnection.ClearAllPools();
            string scripts = Path.Combine(Path.GetDirectoryName(typeof(Controller).Assembly.Location), "TPPConfigurationScripts");
            // The config script runs before newtables.sql, on one connection.
            Sql("tpp_test", File.ReadAllText(Path.Combine(scripts, "im1tpp_Schema_Config.sql")), File.ReadAllText(Path.Combine(scripts, "newtables.sql")));
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        static List<string> Sql(string database, params string[] statements)
        {
            var rows = new List<string>();
            // Pooling is off, so each call opens and closes a real connection and nothing stays
            // attached to tpp_test. Any statement may return rows; their values are joined by
            // spaces, e.g. "10 Essential hypertension".
            using (var conn = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(pg.ConnectionString) { Database = database, Pooling = false }.ConnectionString))
            {
                conn.Open();
                foreach (string statement in statements)
                    using (var reader = new NpgsqlCommand(statement, conn).ExecuteReader())
                        while (reader.Read())
                            rows.Add(string.Join(" ", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i).ToString())));
            }
            return rows;
        }

        void Put(string name, params string[] fileLines)
        {
            Directory.CreateDirectory(Drop(name));
            string shipped = Path.Combine(Path.GetDirectoryName(typeof(TppControlTests).Assembly.Location), "TppData", name);
            // Shipped files are copied first and inline files written after, so an inline file
            // with a shipped name replaces it, as SRManifest.csv does for Put("bulk") in the
            // manifest test.
            if (Directory.Exists(shipped))
                foreach (string file in Directory.GetFiles(shipped))
                    File.Copy(file, Path.Combine(Drop(name), Path.GetFileName(file)));
            for (int i = 0; i < fileLines.Length; i += 2)
                File.WriteAllText(Path.Combine(Drop(name), fileLines[i]), fileLines[i + 1]);
        }

        string[] Settings(bool postgres = true, params string[] more)
        {
            // Names and values alternate, the way NewSource reads them. The report paths are dir +
            // "/SR/" with "/Incoming" and "/Archived", and only SRPatient.csv and SRCode.csv are
            // required.
            var s = new List<string> { "PRACTICECODE", "P1", "STRATEGICREPORTDIR", dir + "/SR/", "STRATEGICREPORTSUBDIR", "/Incoming",
                "ARCHIVEREPORTSUBDIR", "/Archived", "ARCHIVEFILES", "True", "RUNINHOUR", "-1", "SRREPORTSREQUIREDCSVLIST", "SRPatient.csv,SRCode.csv" };
            // {{0}} leaves a literal {0} after Format as the password slot. The password itself is
            // stored encrypted with BaseTests.Encrypt under the passphrase from Sensitive.
            if (postgres)
                s.AddRange(new[] { "BULKLOADCONNECTIONSTRINGPOSTGRES", string.Format("Host={0};Port={1};Username={2};Password={{0}};Database=tpp_test", pg.Host, pg.Port, pg.Username),
                    "BULKLOADDATABASEPASSWORDPOSTGRES", BaseTests.Encrypt(pg.Password, Sensitive.passPhrase) });
            // Extra rows are appended, so a name such as ARCHIVEFILES can appear twice, after its
            // default row rather than in place of it.
            s.AddRange(more);
            return s.ToArray();
        }

        /// <summary>One cycle of the controller, as the start runs it; returns its log.</summary>
        string Run(string[] settings)
        {
            // Every run registers a new source, so two runs in one test each start from their own
            // configuration rows.
            int sourceID = CommonDataTests.NewSource("TppTest", settings);
            TextWriter console = Console.Out;
            string cwd = Directory.GetCurrentDirectory();
            var log = new StringWriter();
            Console.SetOut(log);
            // Console output and the working directory are process-wide, so both are swapped for
            // the run and restored in finally even if the controller throws. The flag file
            // P1TPPIM1Config.xml ends up in dir.
            Directory.SetCurrentDirectory(dir);
            try
            {
                new Controller("TppTest", sourceID).Run();
            }
            finally
            {
                Console.SetOut(console);
                Directory.SetCurrentDirectory(cwd);
            }
            return log.ToString();
        }

        [Fact]
        public void BulkThenIncrementalDropsLoadArchiveAndReport()
        {
            Put("bulk");
            string log = Run(Settings());
            Assert.Contains("[TppTest] OK To Report", log);
            Assert.Equal(new[] { "1", "2", "3" }, Sql("tpp_test", "SELECT \"RowIdentifier\" FROM im1tpp.\"SRPatient\" ORDER BY 1"));
            Assert.Contains("(SRCode,3)", log);
            Assert.Contains("Name: tpp_test Size:", log);
            Assert.True(File.Exists(Archived("SRCode.csv")) && File.Exists(Archived("SRManifest.csv")));
            Assert.False(Directory.Exists(Drop("bulk")));
            // The flag file records today's date in the current culture's short date format.
            Assert.Contains("lastsuccessfullyloaded=\"" + DateTime.Today.ToShortDateString() + "\"", File.ReadAllText(Path.Combine(dir, "P1TPPIM1Config.xml")));
            Assert.Equal(new[] { "True" }, Sql("tpp_test", "SELECT \"CanReport\" FROM im1tpp.\"ReportFlag\""));

            Put("incremental");
            log = Run(Settings());
            Assert.Contains("[TppTest] OK To Report", log);
            Assert.Equal(new[] { "10 Essential hypertension", "11 Type 2 diabetes mellitus", "13 Blood pressure reading" },
                Sql("tpp_test", "SELECT \"RowIdentifier\", \"CTV3Text\" FROM im1tpp.\"SRCode\" ORDER BY 1"));
            Assert.Equal(new[] { "SRCode 20240115_0100 20240116_0100" }, Sql("tpp_test", "SELECT * FROM im1tpp.\"LoadedTables\" WHERE \"TableName\" = 'SRCode'"));
        }

        [Fact]
        public void CsvWithOtherColumnsThanItsTableLoadsThroughTheHeap()
        {
            // This SRPatient.csv carries an Ethnicity column besides the table's own, so the
            // controller goes through the heap load. The heap schema is gone afterwards.
            Put("extra", "SRManifest.csv", "FileName,IsDelta,DateExtractFrom,DateExtractTo,FileDate\nSRPatient,N,,,20240117_0100\n",
                "SRPatient.csv", "RowIdentifier,IDOrganisationVisibleTo,DateBirth,Gender,DateDeath,RemovedData,Ethnicity\n1,P1,1970-01-01,F,,0,A\n4,P1,1990-02-02,M,,0,B\n");
            string log = Run(Settings());
            Assert.Contains("Calling sanitiser (heap load)", log);
            Assert.Contains("[TppTest] OK To Report", log);
            Assert.Equal(new[] { "1 F", "4 M" }, Sql("tpp_test", "SELECT \"RowIdentifier\", \"Gender\" FROM im1tpp.\"SRPatient\" ORDER BY 1"));
            Assert.Equal(new[] { "0" }, Sql("tpp_test", "SELECT count(*) FROM pg_namespace WHERE nspname = 'heap'"));
        }

        [Fact]
        public void DropWithoutARequiredCsvIsAnErrorArchivedWhateverArchiveFilesSays()
        {
            // The manifest names only SREvent, not the required SRPatient and SRCode, so no file
            // is processed and reporting is refused. The files are still archived, even with
            // ARCHIVEFILES False.
            Put("missing", "SRManifest.csv", "FileName,IsDelta,DateExtractFrom,DateExtractTo,FileDate\nSREvent,N,,,20240117_0100\n", "SREvent.csv", "RowIdentifier\n1\n");
            string log = Run(Settings(true, "ARCHIVEFILES", "False"));
            Assert.Contains("Found 0 files to process.", log);
            Assert.Contains("[TppTest] NOT OK To Report", log);
            Assert.True(File.Exists(Archived("SREvent.csv")));
            Assert.Equal(new[] { "False" }, Sql("tpp_test", "SELECT \"CanReport\" FROM im1tpp.\"ReportFlag\""));
        }

        [Fact]
        public void CanDataLoadFalseLoadsNothingAndReportsOnlyWithin48HoursOfTheLastLoad()
        {
            Put("bulk");
            foreach (var day in new[] { new { Ago = 2, Report = "[TppTest] OK To Report" }, new { Ago = 3, Report = "[TppTest] NOT OK To Report" } })
            {
                // With CanDataLoad false, a last load two days ago still allows reporting and
                // three days ago does not. Either way the drop stays in Incoming and nothing is
                // loaded.
                File.WriteAllText(Path.Combine(dir, "P1TPPIM1Config.xml"), string.Format(
                    "<tppim1><candataload timestamp='' lastsuccessfullyloaded='{0}'>false</candataload></tppim1>", DateTime.Today.AddDays(-day.Ago).ToShortDateString()));
                string log = Run(Settings());
                Assert.Contains("The CanDataLoad flag is false.", log);
                Assert.Contains(day.Report, log);
            }
            Assert.True(File.Exists(Path.Combine(Drop("bulk"), "SRPatient.csv")));
            Assert.Equal(new[] { "0" }, Sql("tpp_test", "SELECT count(*) FROM im1tpp.\"SRPatient\""));
        }

        [Fact]
        public void SqlServerLoaderOnlyWhenNoPostgresSettingIsGiven()
        {
            string[] sqlServer = { "DTSXPRACTICEREFERENCE", "P1", "BULKLOADCONNECTIONSTRINGSQLSERVER", "Server=127.0.0.1,14330;Database={1};User Id=sa;Password={0}",
                "BULKLOADDATABASEPASSWORDSQLSERVER", BaseTests.Encrypt("sa", Sensitive.passPhrase) };
            // With only SQL Server settings the DTSX loader is chosen; when both kinds of setting
            // are given, the PostgreSQL loader is chosen.
            string log = Run(Settings(false, sqlServer));
            Assert.Contains("Loading a TPP DTSX Bulk Loader Component", log);
            // The stand-in hands its first statement's connection (database Master) to PostgreSQL, which has no such database.
            Assert.Contains("SqlException", log);
            Assert.Contains("Loading a TPP POSTGRES Bulk Loader Component", Run(Settings(true, sqlServer)));
        }

        [Fact]
        public void FolderWithoutManifestHoldingASubfolderDoesNotStopTheLoad()
        {
            Put("bulk");
            // A folder with no manifest, holding its own subfolder, sits beside the bulk drop, and
            // the bulk drop's three patients still load.
            Put("partial", "SREvent.csv", "RowIdentifier\n1\n");
            Put("partial/Oddfiles", "odd.csv", "x\n");
            Run(Settings());
            Assert.Equal(new[] { "3" }, Sql("tpp_test", "SELECT count(*) FROM im1tpp.\"SRPatient\""));
        }

        [Fact]
        public void ManifestNamesMatchWithoutCaseAndOnlyNOrYLoads()
        {
            // The replaced manifest names srpatient in lower case, which still matches. It marks
            // SRCode with IsDelta X, so SRCode loads no rows, yet its file is archived.
            Put("bulk", "SRManifest.csv", "FileName,IsDelta,DateExtractFrom,DateExtractTo,FileDate\nsrpatient,N,,,20240117_0100\nSRCode,X,,,20240117_0100\n");
            string log = Run(Settings());
            Assert.Equal(new[] { "3", "0" }, Sql("tpp_test", "SELECT count(*) FROM im1tpp.\"SRPatient\"", "SELECT count(*) FROM im1tpp.\"SRCode\""));
            Assert.True(File.Exists(Archived("SRCode.csv")));
        }
    }
}
