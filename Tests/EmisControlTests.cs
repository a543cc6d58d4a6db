/*
 * Runs the EMIS IM1 load end to end and then checks its parts one by one. The Batches fixture is
 * built once for the class: it writes a key and encrypted batches with a shell script and serves
 * the key over HTTP. Each controller test then rebuilds the emis_test_im1web PostgreSQL database,
 * registers a source whose configuration points at those files, and launches the controller under
 * mono. It checks the log, the loaded tables and the settings written back. CryptoHelper and
 * LocalThreadController are also driven directly, with a hand-patched PGP message and hand-written
 * CSV files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Evmeria.Lornelin.IM1.EMIS.BulkDataLoader;
using Evmeria.Lornelin.IM1.EMIS.Obfuscation;
using Evmeria.Lornelin.Service.CommonData;
using Npgsql;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The EMIS IM1 controller (007 with 004 and 010) through the start, against sshd on 2222 and the
    /// SQL Server stand-in (test.sh), PostgreSQL and the key delivery stand-in started here.
    /// </summary>
    public class EmisControlTests : IClassFixture<EmisControlTests.Batches>
    {
        const string Db = "emis_test_im1web";
        /// <summary>
        /// EVM_PG holds the administrative PostgreSQL connection string, password included; every
        /// database helper in this class derives its connection from it.
        /// </summary>
        static readonly string Pg = Environment.GetEnvironmentVariable("EVM_PG");
        /// <summary>
        /// Four levels above the test assembly's folder; Run, NewIm1Web and the fixture take the
        /// project folders and scripts from here.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(EmisControlTests).Assembly.Location), "..", "..", "..", ".."));
        readonly Batches batches;

        /// <summary>A test key and two batches (emis-testdata.sh), the key served by the stand-in.</summary>
        public class Batches : IDisposable
        {
            /// <summary>
            /// A GUID in the name keeps each fixture's folder apart. Everything the tests write,
            /// work folders included, goes under it and is deleted in Dispose.
            /// </summary>
            public readonly string Dir = Path.Combine(Path.GetTempPath(), "emis-test." + Guid.NewGuid().ToString("N"));
            public readonly Dictionary<string, string> Env;
            public readonly string KeyMaster;
            readonly HttpListener listener;

            public Batches()
            {
                Process.Start(new ProcessStartInfo("bash", string.Format("\"{0}\" \"{1}\"", Path.Combine(Root, "Tests", "emis-testdata.sh"), Dir)) { UseShellExecute = false }).WaitForExit();
                // Each env line is split at its first '=', so a value may itself contain '='. A
                // repeated name makes ToDictionary throw.
                Env = File.ReadAllLines(Path.Combine(Dir, "env")).ToDictionary(l => l.Split('=')[0], l => l.Substring(l.IndexOf('=') + 1));
                int port = Loopback.FreePort();
                // The key folder is set on the static service before Start, so the listener serves
                // the keys the script has just written.
                IMKeyDelivery.Service.KeyFolder = Path.Combine(Dir, "keys");
                listener = IMKeyDelivery.Service.Start(port, Path.Combine(Dir, "keydelivery.log"));
                KeyMaster = "http://127.0.0.1:" + port + "/IMKeyDelivery/Service.asmx";
            }

            public void Dispose()
            {
                listener.Stop();
                Directory.Delete(Dir, true);
            }
        }

        public EmisControlTests(Batches batches)
        {
            this.batches = batches;
        }

        // Encrypts as DecryptStringAES reads (EMIS's shared secret is empty).
        static string Encrypt(string text)
        {
            using (Aes aes = Aes.Create())
            {
                // Rfc2898DeriveBytes with the fixed ASCII salt and 1000 iterations yields 32
                // bytes, an AES-256 key. The result is base64 of the freshly generated IV followed
                // by the ciphertext, so each call gives a different string for the same text.
                aes.Key = new Rfc2898DeriveBytes("", Encoding.ASCII.GetBytes("Lornelin.IM1.Salt"), 1000).GetBytes(32);
                byte[] plain = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(aes.IV.Concat(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length)).ToArray());
            }
        }

        static string BulkLoadConnectionString
        {
            // The password value is replaced by a literal {0} and the test database name is
            // appended; the real password travels separately, encrypted, as
            // BULKLOADDATABASEPASSWORD. Example: "Host=h;Password=p" becomes
            // "Host=h;Password={0};Database=emis_test_im1web".
            get { return Regex.Replace(Pg, "Password=[^;]*", "Password={0}") + ";Database=" + Db; }
        }

        static string PgPassword
        {
            get { return new NpgsqlConnectionStringBuilder(Pg).Password; }
        }

        static void NewIm1Web()
        {
            // Pools are cleared first so that no pooled connection keeps the old database open,
            // since PostgreSQL refuses to drop a database that has connections.
            NpgsqlConnection.ClearAllPools();
            using (var conn = new NpgsqlConnection(Pg))
            {
                conn.Open();
                new NpgsqlCommand("DROP DATABASE IF EXISTS " + Db, conn).ExecuteNonQuery();
                new NpgsqlCommand("CREATE DATABASE " + Db, conn).ExecuteNonQuery();
            }
            // The schema script runs through Query, which connects to the freshly created database
            // rather than to the one in EVM_PG.
            Query(File.ReadAllText(Path.Combine(Root, "Evmeria.Lornelin.IM1.EMIS.BulkDataLoader", "im1web_Schema_Config.sql")));
        }

        static List<string> Query(string sql)
        {
            var rows = new List<string>();
            using (var conn = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(Pg) { Database = Db }.ConnectionString))
            {
                conn.Open();
                // Each row becomes its column values joined by '|', e.g. "101|Asthma", which is
                // the form the tests compare against.
                using (var r = new NpgsqlCommand(sql, conn).ExecuteReader())
                    while (r.Read())
                        rows.Add(string.Join("|", Enumerable.Range(0, r.FieldCount).Select(i => r.GetValue(i).ToString())));
            }
            return rows;
        }

        static string Setting(int source, string name)
        {
            var reader = new CommonAccess().GetSourceConfiguration(source);
            string value = null;
            // Columns are read by position, name first and value second. If a name repeats, the
            // last value wins; a missing name gives null.
            while (reader.Read())
                if (reader.GetString(0) == name)
                    value = reader.GetString(1);
            reader.Close();
            return value;
        }

        /// <summary>Runs the controller once through the start in a folder of its own; returns its log.</summary>
        string Run(string lastBatch, string runInHour, out int source, string remote = "sftp")
        {
            // Every run starts from an empty im1web database, so the rows counted afterwards come
            // from this run alone.
            NewIm1Web();
            // The folder name joins the arguments, e.g. "0", "-1" and "sftp" give work0-1sftp, so
            // runs with different arguments never share files. The zip test relies on this name.
            string work = Path.Combine(batches.Dir, "work" + lastBatch + runInHour + remote);
            Directory.CreateDirectory(work);
            // Download and extraction share the "in" folder, and secrets are stored encrypted the
            // way Encrypt writes them. runInHour is either -1 or, for the standby case, an hour
            // twelve away from now. LASTBATCH is the batch the controller starts after.
            source = CommonDataTests.NewSource("EmisControlTests",
                "HOST", "127.0.0.1", "PORT", "2222", "USERNAME", Environment.UserName,
                "SFTPPPKFILEPATH", Environment.GetEnvironmentVariable("EVM_SSH_KEY"), "REMOTEDIRECTORY", Path.Combine(batches.Dir, remote),
                "LOCALDESTINATIONDIRECTORY", Path.Combine(work, "in"), "LOCALEXTRACTIONDIRECTORY", Path.Combine(work, "in"),
                "ARCHIVEFILES", "true", "LOCALARCHIVEDIRECTORY", Path.Combine(work, "archive"),
                "PASSPHRASE", Encrypt(batches.Env["PASSPHRASE"]), "GPGEXEPATH", "/usr/bin/gpg", "BLOCKS", "2", "BULKLOADBLOCKS", "4",
                "BULKLOADCONNECTIONSTRING", BulkLoadConnectionString, "BULKLOADDATABASEPASSWORD", Encrypt(PgPassword),
                "RUNINHOUR", runInHour, "AGREEMENTGUID", "*INSERT EMIS GUID HERE*", "PRACTICECODE", batches.Env["PRACTICE"],
                "KEYMASTERWEBSERVICE", batches.KeyMaster, "ISCURRENT", "true", "LASTBATCH", lastBatch, "LASTLOADED", "2024-01-01 00:00:00");
            // The service host runs with the controller assembly, the controller class name, the
            // source name and the new SourceID as arguments, in the run's own folder.
            var start = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" Evmeria.Lornelin.IM1.EMIS.Control.Controller EmisControlTests {2}",
                Path.Combine(Root, "Evmeria.Lornelin.Service.Control", "bin", "Debug", "net48", "Evmeria.Lornelin.Service.Control.exe"),
                Path.Combine(Root, "Evmeria.Lornelin.IM1.EMIS.Control", "bin", "Debug", "net48", "Evmeria.Lornelin.IM1.EMIS.Control.dll"), source))
                { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = work };
            using (Process p = Process.Start(start))
            {
                // Output is read to the end before WaitForExit, because waiting first could block
                // for ever once the redirected pipe's buffer fills.
                string log = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return log;
            }
        }

        [Fact]
        public void ControllerBootstrapsTheKeyDownloadsDecryptsAndLoadsBothBatches()
        {
            int source;
            string log = Run("0", "-1", out source);

            // The controller replaces the configured AGREEMENTGUID with the GUID the script wrote
            // to env.
            Assert.Equal(batches.Env["GUID"], Setting(source, "AGREEMENTGUID"));
            Assert.Contains("Encrypted message contains a signed message", log);           // inline refused the signed batch
            Assert.Contains("Successfully decrypted payload: \r\nMessage From Decrypt:gpg", log); // gpg took it
            Assert.Equal(new[] { "101|Asthma", "102|Essential hypertension", "103|Type 2 diabetes mellitus", "104|Blood pressure", "105|Body weight" },
                Query("SELECT \"CodeId\", \"Term\" FROM im1web.\"Coding_ClinicalCode\" ORDER BY 1"));
            Assert.Equal(new[] { "102", "105" }, Query("SELECT \"CodeId\" FROM im1web.\"stgCoding_ClinicalCode\" ORDER BY 1"));
            Assert.Equal(new[] { "Coding_ClinicalCode|1|Incremental 20240103 030405" }, Query("SELECT * FROM public.loadstatus"));
            Assert.Equal(new[] { "True" }, Query("SELECT flag FROM report.ets_available"));
            Assert.Contains("OK To Report", log);
            Assert.Contains("(Coding_ClinicalCode,5)", log);
            Assert.Contains("Name: " + Db + " Size: ", log);
            // Batches 1-5 and 6-9 both load, so LASTBATCH ends at 9 and LASTLOADED at the 6-9
            // file's timestamp, 20240103030405.
            Assert.Equal("9", Setting(source, "LASTBATCH"));
            Assert.Equal(new DateTime(2024, 1, 3, 3, 4, 5), DateTime.Parse(Setting(source, "LASTLOADED")));
        }

        [Theory]
        [InlineData("5", "-1", "9", 2)]   // the next incremental only
        [InlineData("3", "-1", "9", 5)]   // a bulk 1-5 beyond batch 3 is a rebulk: it loads, then 6-9
        [InlineData("9", "-1", "9", 0)]   // nothing new: the stored batch stays
        [InlineData("0", "other", "0", 0)] // another hour: standby
        public void ControllerChoosesTheBatchesAfterTheStoredOne(string lastBatch, string runInHour, string storedAfter, int liveRows)
        {
            if (runInHour == "other")
                runInHour = ((DateTime.Now.Hour + 12) % 24).ToString("00");
            int source;
            Run(lastBatch, runInHour, out source);

            Assert.Equal(storedAfter, Setting(source, "LASTBATCH"));
            // count(*) comes back as a single row, compared as text with the expected number of
            // live rows.
            Assert.Equal(liveRows.ToString(), Query("SELECT count(*) FROM im1web.\"Coding_ClinicalCode\"").Single());
        }

        [Fact]
        public void ControllerTakesZipBatchesNamedByRangeAndDate()
        {
            // {BatchStart}-{BatchEnd}_{YYYYMMDDHHMMSS}.zip: the inline path decrypts 1-5, gpg the signed 6-9.
            Directory.CreateDirectory(Path.Combine(batches.Dir, "zip"));
            // The sftp batches are copied under zip names. Run's "zip" argument makes that folder
            // the remote directory, so the work folder is work0-1zip.
            File.Copy(Path.Combine(batches.Dir, "sftp", "1-5_Coding_ClinicalCode_20240102030405.csv.gpg"), Path.Combine(batches.Dir, "zip", "1-5_20240102030405.zip.gpg"));
            File.Copy(Path.Combine(batches.Dir, "sftp", "6-9_Coding_ClinicalCode_20240103030405.csv.gpg"), Path.Combine(batches.Dir, "zip", "6-9_20240103030405.zip.gpg"));
            int source;
            Run("0", "-1", out source, "zip");

            // Each decrypted file keeps its name without ".gpg", in the shared "in" folder.
            Assert.True(File.Exists(Path.Combine(batches.Dir, "work0-1zip", "in", "1-5_20240102030405.zip")));
            Assert.True(File.Exists(Path.Combine(batches.Dir, "work0-1zip", "in", "6-9_20240103030405.zip")));
            Assert.Equal("9", Setting(source, "LASTBATCH"));
            Assert.Equal(new DateTime(2024, 1, 3, 3, 4, 5), DateTime.Parse(Setting(source, "LASTLOADED")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CryptoHelperDecryptsAMessageOfIndeterminateLength(bool compressed)
        {
            // Single throws unless the script left exactly one .asc file under keys. The last
            // encryption-capable public key in its secret rings is the one the message is
            // encrypted to.
            string key = Directory.GetFiles(Path.Combine(batches.Dir, "keys"), "*.asc", SearchOption.AllDirectories).Single();
            PgpPublicKey publicKey;
            using (Stream s = File.OpenRead(key))
                publicKey = new PgpSecretKeyRingBundle(PgpUtilities.GetDecoderStream(s)).GetKeyRings().Cast<PgpSecretKeyRing>()
                    .SelectMany(r => r.GetSecretKeys().Cast<PgpSecretKey>()).Select(k => k.PublicKey).Last(k => k.IsEncryptionKey);
            var generator = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Aes256, new SecureRandom(), true);
            generator.AddMethod(publicKey);
            byte[] text = Encoding.ASCII.GetBytes("\"101\",\"Asthma\"\r\n");
            var inner = new MemoryStream();
            // Without compression the literal packet goes straight into inner, and disposing it
            // closes inner; MemoryStream.ToArray still works on a closed stream.
            using (Stream data = compressed ? new PgpCompressedDataGenerator(CompressionAlgorithmTag.Zip).Open(inner) : inner)
            using (Stream literal = new PgpLiteralDataGenerator().Open(data, PgpLiteralData.Binary, "1-5.csv", text.Length, DateTime.UtcNow))
                literal.Write(text, 0, text.Length);
            byte[] plain = inner.ToArray();
            var message = new MemoryStream();
            // The packet is written with a definite length of plain.Length, so its header holds
            // one length byte, which the patch below removes.
            using (Stream encrypted = generator.Open(message, plain.Length))
                encrypted.Write(plain, 0, plain.Length);
            // The encrypted packet's header (tag 9, one length byte: 16 + 2 + plain) made one of indeterminate length, as older encoders write it.
            byte[] bytes = message.ToArray();
            // The body is a 16-byte block and 2 check bytes before plain, with two header bytes in
            // front. For example, a 50-byte plain in a 200-byte message puts the header at 200 -
            // 50 - 18 - 2 = 130.
            int header = bytes.Length - plain.Length - 18 - 2;
            Assert.Equal(0xA4, bytes[header]);
            // Keeps everything before the header, writes 0xA7 in place of the tag byte and drops
            // the length byte, so the packet runs to the end of the stream.
            bytes = bytes.Take(header).Concat(new byte[] { 0xA7 }).Concat(bytes.Skip(header + 2)).ToArray();
            string output = Path.Combine(batches.Dir, "plain" + compressed);

            // A fresh stream over the same key file is passed alongside the passphrase;
            // GpgPrivateKeyPath is the only configuration property set.
            using (Stream s = File.OpenRead(key))
                new CryptoHelper(new LoadConfiguration { GpgPrivateKeyPath = key }).DecryptPgpData(new MemoryStream(bytes), output, s, batches.Env["PASSPHRASE"]);
            Assert.Equal(text, File.ReadAllBytes(output));
        }

        /// <summary>
        /// A settable implementation of IConfiguration, so each test fills in just the properties
        /// it needs.
        /// </summary>
        class LoadConfiguration : Evmeria.Lornelin.IM1.EMIS.Common.IConfiguration
        {
            public string GpgPrivateKeyPath { get; set; }
            public string AgreementGUID { get; set; }
            public string PracticeCode { get; set; }
            public string KeyMasterWebService { get; set; }
            public string GpgExePath { get; set; }
            public string PassPhrase { get; set; }
            public string LocalExtractionDirectory { get; set; }
            public int BulkLoadBlocks { get; set; }
            public string BulkLoadConnectionString { get; set; }
            public string BulkLoadDatabasePassword { get; set; }
        }

        static LocalThreadController Load(string dir, params string[] csvNameAndLines)
        {
            NewIm1Web();
            Directory.CreateDirectory(dir);
            // The first argument is the file name and the rest are its lines, written as
            // Windows-1252 text.
            File.WriteAllLines(Path.Combine(dir, csvNameAndLines[0]), csvNameAndLines.Skip(1), Encoding.GetEncoding(1252));
            var conf = new LoadConfiguration { LocalExtractionDirectory = dir, BulkLoadBlocks = 4, BulkLoadConnectionString = BulkLoadConnectionString, BulkLoadDatabasePassword = PgPassword };
            var loader = new LocalThreadController("EmisControlTests");
            loader.Start(conf);
            // Polls every 50 ms until the loader reports completion, with no time limit.
            while (!loader.IsComplete)
                Thread.Sleep(50);
            // The loader must leave the configured block count unchanged.
            Assert.Equal(4, conf.BulkLoadBlocks);
            return loader;
        }

        [Fact]
        public void BulkLoaderRepairsASplitRowAndSanitisesAReorderedHeader()
        {
            string dir = Path.Combine(batches.Dir, "repair");
            // The header lists Term first, and the quoted Term of row 103 is broken across two
            // lines. The expected rows show the two halves rejoined and every value in its own
            // column despite the column order.
            var loader = Load(dir, "1-5_Coding_ClinicalCode_20240102030405.csv",
                "\"Term\",\"CodeId\",\"ReadTermId\",\"SnomedCTCode\",\"EmisCodeCategoryDescription\"",
                "\"Type 2 diabetes ", "mellitus\",\"103\",\"\",\"44054006\",\"Diagnosis\"",
                "\"Asthma\",\"101\",\"H33..\",\"195967001\",\"\"");

            Assert.False(loader.IsInError);
            Assert.Equal(new[] { "101|Asthma|H33..|", "103|Type 2 diabetes mellitus||Diagnosis" },
                Query("SELECT \"CodeId\", \"Term\", \"ReadTermId\", \"EmisCodeCategoryDescription\" FROM im1web.\"Coding_ClinicalCode\" ORDER BY 1"));
            // After a clean load the extraction folder is left empty.
            Assert.Empty(Directory.GetFileSystemEntries(dir));
        }

        [Fact]
        public void BulkLoaderKeepsACsvWithATooWideRow()
        {
            string dir = Path.Combine(batches.Dir, "wide");
            // The data row has six values against five header columns.
            var loader = Load(dir, "1-5_Coding_ClinicalCode_20240102030405.csv",
                "\"CodeId\",\"Term\",\"ReadTermId\",\"SnomedCTCode\",\"EmisCodeCategoryDescription\"",
                "\"101\",\"Asthma\",\"H33..\",\"195967001\",\"Diagnosis\",\"extra\"");

            Assert.True(loader.IsInError);
            Assert.Empty(Query("SELECT 1 FROM im1web.\"Coding_ClinicalCode\""));
            // The failed file is kept, moved into a folder named after its table.
            Assert.True(File.Exists(Path.Combine(dir, "Coding_ClinicalCode", "1-5_Coding_ClinicalCode_20240102030405.csv")));
        }
    }
}
