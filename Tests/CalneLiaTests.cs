/*
 * Each test copies CalneLia's build output into app and starts an IMKeyDelivery service on a free
 * port that writes each received report to reports.txt. It rewrites the copied config so both
 * report services use that port and the version URL is a local file URI. Tests then place INI
 * files and folders, call Run, and check written files, database tables, config edits, the log and
 * the reports. Each report line is tab-separated: method, NatCode, clinSysID, installer version,
 * result, message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Npgsql;
using Xunit;

namespace Tests
{
    // 001 CalneLia.exe started as a user starts it, in hidden mode: a copy of its build whose config
    // points at this test's IMKeyDelivery stand-in and version file, run from a working folder that
    // holds the inputs under their literal C:\ names.
    public class CalneLiaTests : IDisposable
    {
        /// <summary>
        /// Regulator ends in a dot; appending "config" or "Config" gives the two settings files the
        /// updater edits.
        /// </summary>
        const string Edt = @"C:\Program Files (x86)\Selvoto\EDT\", Regulator = Edt + "Evmeria.Lornelin.Service.Regulator.exe.";
        /// <summary>
        /// Each entry holds a file path and the text written when a test names that source.
        /// APSClient supplies only a practice code, and ApUtilityConfig only a clinical system ID.
        /// </summary>
        static readonly Dictionary<string, string[]> Ini = new Dictionary<string, string[]>
        {
            { "Evmeria", new[] { @"C:\EvmeriaShared\SelvoTo\Evmeria.ini", "Practice Code=e1" } },
            { "APSClient", new[] { @"C:\Windows\APSClient.ini", "Practice_Code=p1" } },
            { "SQSHosts", new[] { @"C:\Windows\SQSHosts.ini", "Practice_Code=s1\r\nClinicalSystemsid=28" } },
            { "ApUtilityConfig", new[] { @"C:\EvmeriaShared\SelvoTo\ApUtilityConfig.ini", "ClinicalSystemsID=19" } },
        };
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "calnelia-" + Guid.NewGuid().ToString("N"))).FullName;
        readonly string current;
        readonly HttpListener service;
        readonly int port;
        string log;

        public CalneLiaTests()
        {
            // Maps this test project's output folder to CalneLia's by swapping the project folder
            // name in the path.
            string bin = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("Tests", "bin"), Path.Combine("CalneLia", "bin"));
            string app = Directory.CreateDirectory(Path.Combine(dir, "app")).FullName;
            foreach (string f in Directory.GetFiles(bin)) File.Copy(f, Path.Combine(app, Path.GetFileName(f)));
            // current is the copied exe's own version; publishing it makes the version check pass.
            current = AssemblyName.GetAssemblyName(Path.Combine(app, "CalneLia.exe")).Version.ToString();
            service = IMKeyDelivery.Service.Start(port = Loopback.FreePort(), Path.Combine(dir, "reports.txt"));
            // Replace changes every occurrence, so both report service URLs move to the test port.
            Configure("127.0.0.1:8731", "127.0.0.1:" + port);
            // The version URL becomes a file URI to CalneLia.txt in dir, which Run rewrites before
            // each start.
            Configure("http://127.0.0.1:8730/CalneLia.txt", new Uri(Path.Combine(dir, "CalneLia.txt")).AbsoluteUri);
        }


        void Configure(string setting, string value)
        {
            string config = Path.Combine(dir, "app", "CalneLia.exe.config");
            // Plain text replacement; a setting string that is absent leaves the file unchanged
            // without error.
            File.WriteAllText(config, File.ReadAllText(config).Replace(setting, value));
        }

        public void Dispose()
        {
            service.Close();
            Directory.Delete(dir, true);
        }

        void Put(string name, string text)
        {
            File.WriteAllText(Path.Combine(dir, name), text);
        }

        // Publishes the version, runs CalneLia.exe with the arguments and returns the reports received.
        string[][] Run(string version, string args = "retries=0")
        {
            // The process runs under mono with dir as its working folder, so the literal C:\ names
            // used by the exe resolve to the files put inside dir.
            Put("CalneLia.txt", version);
            // Waits at most 300000 ms (five minutes) and fails on a timeout or a nonzero exit
            // code.
            using (var p = Process.Start(new ProcessStartInfo("mono", "app/CalneLia.exe " + args) { WorkingDirectory = dir, UseShellExecute = false }))
                Assert.True(p.WaitForExit(300000) && p.ExitCode == 0, "CalneLia.exe did not end normally");
            log = File.ReadAllText(Path.Combine(dir, @"app\CalneLia.log"));
            string reports = Path.Combine(dir, "reports.txt");
            // One report per line; if the file is missing no report arrived, and an empty array is
            // returned.
            return File.Exists(reports) ? File.ReadAllLines(reports).Select(l => l.Split('\t')).ToArray() : new string[0][];
        }

        static object Sql(string db, string sql, string p = null)
        {
            using (var c = new NpgsqlConnection(Environment.GetEnvironmentVariable("EVM_PG") + ";Database=" + db))
            {
                c.Open();
                var command = new NpgsqlCommand(sql, c);
                // p is always bound, as DBNull when not given, so the same helper also serves
                // statements without parameters.
                command.Parameters.AddWithValue("p", (object)p ?? DBNull.Value);
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Clinical system 19 must install the TPP controller and schema, and 27 the EMIS ones;
        /// table names a table the schema step must create.
        /// </summary>
        [Theory]
        [InlineData(19, "Evmeria.Lornelin.IM1.TPP.Control", "im1tpp", "im1tpp.\"SRCode\"")]
        [InlineData(27, "Evmeria.Lornelin.IM1.EMIS.Control", "im1web", "im1web.\"Coding_ClinicalCode\"")]
        public void UpdateWritesTheFilesAppliesTheSchemaEditsTheConfigAndReports(int clinSysID, string dll, string db, string table)
        {
            // count(*) is bigint, hence the cast to long; the database persists between runs and
            // is only created when missing.
            if ((long)Sql("postgres", "SELECT count(*) FROM pg_database WHERE datname = @p", db) == 0)
                Sql("postgres", "CREATE DATABASE " + db);
            // Written in lower case; the reports must carry it upper-cased as A12345.
            Put(Ini["Evmeria"][0], "Practice Code=a12345\r\n");
            Put(Ini["ApUtilityConfig"][0], "ClinicalSystemsID=" + clinSysID + "\r\n");
            Directory.CreateDirectory(Path.Combine(dir, Edt.TrimEnd('\\')));
            // One file on Windows: updateLoggingLevel opens it as .config, updateRegulatorConfig as .Config.
            Put(Regulator + "config", "<configuration><system.diagnostics><switches><add name=\"LogSwitch\" value=\"4\"/></switches></system.diagnostics></configuration>");
            // Starts with no useLegacyV2RuntimeActivationPolicy attribute, so the assert below can
            // only pass if the updater adds it.
            Put(Regulator + "Config", "<configuration><startup></startup><appSettings></appSettings></configuration>");

            string[][] reports = Run(current);

            Assert.Equal(dll, AssemblyName.GetAssemblyName(Path.Combine(dir, Edt + dll + ".dll")).Name);
            // to_regclass returns null for a missing table instead of raising an error, which
            // turns this into a true/false existence check.
            Assert.True((bool)Sql(db, "SELECT to_regclass(@p) IS NOT NULL", table), table);
            // The updater must have lowered LogSwitch from 4 to 2.
            Assert.Contains("name=\"LogSwitch\" value=\"2\"", File.ReadAllText(Path.Combine(dir, Regulator + "config")));
            Assert.Contains("<startup useLegacyV2RuntimeActivationPolicy=\"true\">", File.ReadAllText(Path.Combine(dir, Regulator + "Config")));
            // Two reports per run, and each must carry identical leading fields and both success
            // markers.
            Assert.Equal(2, reports.Length);
            foreach (string[] r in reports)
            {
                Assert.Equal(new[] { "ReportInstallResult", "A12345", clinSysID.ToString(), current + " - IM update" }, r.Take(4));
                Assert.Contains("writeOutAllDllsExes: SUCCESS", r[5]);
                Assert.Contains("pgSQL: SUCCESS", r[5]);
            }
        }

        [Fact]
        public void VersionMismatchSkipsTheUpdateUnlessQaTeam()
        {
            Put(Ini["Evmeria"][0], "Practice Code=a12345\r\n");
            string eventLib = Path.Combine(dir, @"C:\Program Files\Selvoto\SQLSuite\SQLSuiteEventLib.dll");

            string[] report = Run("9.9.9.9")[1];
            Assert.False(File.Exists(eventLib));
            Assert.Equal("false", report[4]);
            Assert.Contains("checkVersion: FAILED: this is " + current + ". Latest is 9.9.9.9", report[5]);

            // /QATEAM makes the install go ahead even though the versions still differ.
            Run("9.9.9.9", "/QATEAM retries=0");
            Assert.True(File.Exists(eventLib));
        }

        /// <summary>
        /// Traces: with APSClient and SQSHosts, the code P1 comes from APSClient and 28 from
        /// SQSHosts, the only one with an ID. With all four sources, Evmeria's e1 wins the code and
        /// ApUtilityConfig's 19 the ID. The 999 folders give an ID but never a code.
        /// </summary>
        [Theory]
        [InlineData("", "unknown", 0)]
        [InlineData("SQSHosts", "S1", 28)]
        [InlineData("APSClient SQSHosts", "P1", 28)]
        [InlineData("Evmeria APSClient SQSHosts ApUtilityConfig", "E1", 19)]
        [InlineData("999EMISWEB 999TPPSYSTMONE", "unknown", 19)]
        [InlineData("999IM1WEB 999IPSVISION 999IM1IPSVISION", "unknown", 28)]
        public void NatCodeAndClinSysIDComeFromTheFirstSourceThatHasThem(string sources, string natCode, int clinSysID)
        {
            // Names starting with 999 become folders under C:\EvmeriaShared\SelvoTo\; other names
            // become the INI files listed in Ini.
            foreach (string s in sources.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (s.StartsWith("999"))
                    Directory.CreateDirectory(Path.Combine(dir, @"C:\EvmeriaShared\SelvoTo\" + s));
                else
                    Put(Ini[s][0], Ini[s][1]);

            string[] report = Run("9.9.9.9")[0];

            // The code is reported upper-cased, so e1 in the file appears as E1.
            Assert.Equal(new[] { natCode, clinSysID.ToString() }, new[] { report[1], report[2] });
            if (natCode == "unknown")
                Assert.Contains("NatCode: unknown", report[5]);
        }

        [Theory]
        [InlineData("retries=0")]
        [InlineData("/RETRIES=0")]
        public void RetriesArgumentSetsTheReportRetries(string arg)
        {
            // Retargets both services to a port nobody listens on, so every report attempt fails.
            Configure("127.0.0.1:" + port, "127.0.0.1:" + Loopback.FreePort());   // nothing answers there
            Run("9.9.9.9", arg);
            Assert.Contains("WebServiceN3 result: ERROR", log);
            // With no retries left there is no wait before giving up; both spellings of the
            // argument must behave the same.
            Assert.DoesNotContain("WAIT", log);
        }

        [Fact]
        public void DashRetriesArgumentGivesThatManyRetries()
        {
            // Including the path changes only the first service's URL, leaving WebServiceN3
            // reachable.
            Configure("127.0.0.1:" + port + "/IMKeyDelivery/", "127.0.0.1:" + Loopback.FreePort() + "/IMKeyDelivery/");   // the first service only
            Run("9.9.9.9", "-RETRIES=1");
            // With -RETRIES=1 the first service's log must count down to 0 attempt(s) remaining.
            Assert.Contains("WebService result: 0 attempt(s) remaining", log);
        }
    }
}
