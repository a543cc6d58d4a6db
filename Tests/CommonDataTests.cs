/*
 * Registers configuration sources in the EDTV2 database and checks that CommonAccess reads a
 * source's Name/Value rows and updates one value for that source alone. NewSource first makes sure
 * the edtv2 database and its tables exist, then inserts a ControlSource row and its configuration
 * pairs. The other test classes call it to register their own sources.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using Evmeria.Lornelin.Service.CommonData;
using Xunit;

namespace Tests
{
    public class CommonDataTests
    {
        /// <summary>
        /// Adds a source with the given name/value configuration rows to the configuration database
        /// (made from EDTV2_Schema.sql through the SQL Server stand-in when missing); returns its SourceID.
        /// </summary>
        internal static int NewSource(string name, params string[] nameValues)
        {
            string edtv2 = ConfigurationManager.ConnectionStrings["EDTV2"].ConnectionString;
            // An empty InitialCatalog connects without selecting edtv2, so the existence check and
            // CREATE DATABASE can run before edtv2 exists.
            using (var conn = new SqlConnection(new SqlConnectionStringBuilder(edtv2) { InitialCatalog = "" }.ConnectionString))
            {
                conn.Open();
                // count(*) comes back as a long, hence the cast. The queries use PostgreSQL
                // catalogs and syntax (pg_database, to_regclass, RETURNING), which the server
                // behind the EDTV2 connection string accepts.
                if ((long)new SqlCommand("SELECT count(*) FROM pg_database WHERE datname = 'edtv2'", conn).ExecuteScalar() == 0)
                    new SqlCommand("CREATE DATABASE edtv2", conn).ExecuteNonQuery();
            }
            using (var conn = new SqlConnection(edtv2))
            {
                conn.Open();
                // The schema script runs only when sourceconfiguration is missing, so only the
                // first call on an empty database creates the tables and later calls reuse them.
                if ((bool)new SqlCommand("SELECT to_regclass('sourceconfiguration') IS NULL", conn).ExecuteScalar())
                    new SqlCommand(File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(CommonAccess).Assembly.Location), "EDTV2_Schema.sql")), conn).ExecuteNonQuery();
                var cmd = new SqlCommand("INSERT INTO ControlSource (Name) VALUES (@Name) RETURNING SourceID", conn);
                cmd.Parameters.AddWithValue("@Name", name);
                int sourceID = (int)cmd.ExecuteScalar();
                // nameValues is read in pairs, name then value; an odd count leaves a last name
                // with no value, and nameValues[i + 1] throws. Every call adds a new source and
                // nothing is deleted, so tests tell their rows apart by the returned SourceID.
                for (int i = 0; i < nameValues.Length; i += 2)
                {
                    cmd = new SqlCommand("INSERT INTO SourceConfiguration (Name, Value, SourceID) VALUES (@Name, @Value, @SourceID)", conn);
                    cmd.Parameters.AddWithValue("@Name", nameValues[i]);
                    cmd.Parameters.AddWithValue("@Value", nameValues[i + 1]);
                    cmd.Parameters.AddWithValue("@SourceID", sourceID);
                    cmd.ExecuteNonQuery();
                }
                return sourceID;
            }
        }

        static string[] Configuration(int sourceID)
        {
            var rows = new List<string>();
            var reader = new CommonAccess().GetSourceConfiguration(sourceID);
            while (reader.Read())
                rows.Add(reader.GetString(reader.GetOrdinal("Name")) + "=" + reader.GetString(reader.GetOrdinal("Value")));
            reader.Close();
            // Sorting makes the comparison independent of the order in which the reader returns
            // rows.
            rows.Sort();
            return rows.ToArray();
        }

        [Fact]
        public void CommonAccessReadsASourcesConfigurationAndWritesOneValueBack()
        {
            int source = NewSource("CommonDataTests", "HOST", "127.0.0.1", "LASTBATCH", "4");
            int other = NewSource("CommonDataTests other", "LASTBATCH", "4");

            // The second source has the same LASTBATCH, so its unchanged 4 shows the update is
            // limited to the given SourceID.
            new CommonAccess().UpdateConfiguration("LASTBATCH", "5", source);

            Assert.Equal(new[] { "HOST=127.0.0.1", "LASTBATCH=5" }, Configuration(source));
            Assert.Equal(new[] { "LASTBATCH=4" }, Configuration(other));
        }
    }
}
