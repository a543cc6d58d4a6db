/*
 * Tests for shared base pieces: AES decryption of stored secrets, the control Program starting a
 * controller by reflection, and the Postgres bulk loader. Encrypt builds ciphertext in the
 * decryptor's layout, and CentralConfigTests reuses it. RecordingController keeps static logs so a
 * test can see what a controller created inside Main did.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Evmeria.Lornelin.IM1.AllSystem.DataManager;
using Evmeria.Lornelin.IM1.BaseCommon;
using Evmeria.Lornelin.IM1.BaseControl.Utilities;
using Npgsql;
using Xunit;

namespace Tests
{
    public class BaseTests
    {
        // Encrypts in DecryptStringAES's format: base64 of [IV][AES-256-CBC], key from Rfc2898DeriveBytes.
        internal static string Encrypt(string text, string secret)
        {
            using (Aes aes = Aes.Create())
            {
                // The key is 32 bytes from PBKDF2 over the secret, with a fixed ASCII salt and
                // 1000 iterations, giving AES-256. Any change here stops DecryptStringAES from
                // reading the result.
                aes.Key = new Rfc2898DeriveBytes(secret, Encoding.ASCII.GetBytes("Lornelin.IM1.Salt"), 1000).GetBytes(32);
                // A fresh random IV each call, so the same text and secret give a different string
                // every time. The IV is stored in front of the ciphertext for the decryptor to
                // read back.
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(text);
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                // Example: "gpg phrase" is 10 UTF-8 bytes, padded to one 16-byte block. That makes
                // all 32 bytes and the result 44 base64 characters.
                byte[] all = new byte[16 + cipher.Length];
                aes.IV.CopyTo(all, 0);
                cipher.CopyTo(all, 16);
                return Convert.ToBase64String(all);
            }
        }

        [Fact]
        public void DecryptStringAESReadsStoredSecretsAndPassesNull()
        {
            // The ä makes 11 characters encode to 12 UTF-8 bytes, which checks that decryption
            // decodes UTF-8. The last assert shows a null ciphertext comes back as null.
            Assert.Equal("db pässword", Obfuscation.DecryptStringAES(Encrypt("db pässword", Sensitive.passPhrase), Sensitive.passPhrase));
            Assert.Equal("gpg phrase", Obfuscation.DecryptStringAES(Encrypt("gpg phrase", ""), ""));
            Assert.Null(Obfuscation.DecryptStringAES(null, ""));
        }

        class Conf : IConfiguration
        {
            public bool IsCurrent { get; set; }
            public long ArchiveSizeThreshold { get; set; }
            public int SourceID { get; set; }
        }

        public class RecordingController : Evmeria.Lornelin.IM1.BaseControl.Controller
        {
            /// <summary>
            /// Static because Program.Main builds the controller itself; the test clears both lists
            /// first, since they outlive each test.
            /// </summary>
            public static List<string> Calls = new List<string>();
            public static List<IConfiguration> Seen = new List<IConfiguration>();

            public RecordingController(string name, int controlSourceID) : base(name, controlSourceID, new Conf()) { }

            protected override void Configure(IConfiguration c)
            {
                // Copies the source identifier given to the constructor, so Process can report it;
                // with "7" passed to Main, Calls ends with "Process 7".
                c.SourceID = sourceIdentifier;
                Calls.Add("Configure " + Name);
                Seen.Add(c);
            }

            protected override void Process(IConfiguration c)
            {
                Calls.Add("Process " + c.SourceID);
                Seen.Add(c);
            }
        }

        [Fact]
        public void StartCreatesTheControllerAndRunsConfigureThenProcessOnce()
        {
            RecordingController.Calls.Clear();
            RecordingController.Seen.Clear();
            Type t = typeof(RecordingController);
            // Arguments are the assembly path, the controller type's full name, the controller
            // name and the source ID, in the order CentralConfigTests also uses.
            Evmeria.Lornelin.Service.Control.Program.Main(new[] { t.Assembly.Location, t.FullName, "TPP Practice", "7" });
            Assert.Equal(new[] { "Configure TPP Practice", "Process 7" }, RecordingController.Calls);
            // Configure and Process must receive the very same configuration object.
            Assert.Same(RecordingController.Seen[0], RecordingController.Seen[1]);
        }

        [Fact]
        public void PostgresLoadsACsvIntoTheHeapAndDropsIt()
        {
            // Needs EVM_PG, a PostgreSQL connection string allowed to create databases;
            // base_heaptest is recreated on every run.
            string server = Environment.GetEnvironmentVariable("EVM_PG");
            using (var conn = new NpgsqlConnection(server))
            {
                conn.Open();
                new NpgsqlCommand("DROP DATABASE IF EXISTS base_heaptest", conn).ExecuteNonQuery();
                new NpgsqlCommand("CREATE DATABASE base_heaptest", conn).ExecuteNonQuery();
            }
            string password = new NpgsqlConnectionStringBuilder(server).Password;
            // The password is replaced by {0}, so Postgres receives a format string and the
            // password separately; string.Format(format, password) rebuilds the full string below.
            string format = Regex.Replace(server, "Password=[^;]*", "Password={0}") + ";Database=base_heaptest";
            string csv = Path.Combine(Path.GetTempPath(), "base_heaptest.csv");
            // The header mixes quoted and bare names. Row 1 has a comma inside quotes and an empty
            // last field, and row 2 has a quoted line break.
            File.WriteAllText(csv, "\"PatientID\",\"Name\",Notes\r\n1,\"Smith, Ann\",\r\n2,Jones,\"two\r\nlines\"\r\n", Encoding.UTF8);
            var pg = new Postgres("BaseTests", format, password);

            pg.LoadData(csv, "SRPatient");

            var rows = new List<string>();
            using (var conn = new NpgsqlConnection(string.Format(format, password)))
            {
                conn.Open();
                // Columns are named unquoted, and PostgreSQL folds unquoted names to lower case,
                // so the loader must create them lower case. The schema and table names come from
                // Postgres itself.
                using (var r = new NpgsqlCommand("SELECT patientid, name, notes FROM " + Postgres.HeapSchema + "." + Postgres.HeapTable("SRPatient") + " ORDER BY 1", conn).ExecuteReader())
                    while (r.Read())
                        rows.Add(r.GetString(0) + "|" + r.GetString(1) + "|" + (r.IsDBNull(2) ? "null" : r.GetString(2)));
                // The empty unquoted field loads as NULL, and the quoted line break survives as
                // \r\n inside the value.
                Assert.Equal(new[] { "1|Smith, Ann|null", "2|Jones|two\r\nlines" }, rows);

                pg.DropSchemaIfItExists();
                // ExecuteScalar gives null when pg_namespace has no row for the schema, which
                // shows the schema was dropped.
                Assert.Null(new NpgsqlCommand("SELECT 1 FROM pg_namespace WHERE nspname = '" + Postgres.HeapSchema + "'", conn).ExecuteScalar());
            }
            File.Delete(csv);
        }
    }
}
