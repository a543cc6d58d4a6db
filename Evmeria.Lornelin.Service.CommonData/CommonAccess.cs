using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace Evmeria.Lornelin.Service.CommonData
{
    /// <summary>
    /// The sources' configuration in the configuration database (EDTV2, see EDTV2_Schema.sql), read
    /// and written through SqlClient with the host program's connection string named "EDTV2".
    /// </summary>
    public class CommonAccess
    {
        private static readonly string connectionString = ConfigurationManager.ConnectionStrings["EDTV2"].ConnectionString;

        /// <summary>
        /// The Name and Value rows of the source's configuration. The connection closes with the reader.
        /// </summary>
        public SqlDataReader GetSourceConfiguration(int sourceID)
        {
            SqlConnection conn = new SqlConnection(connectionString);
            SqlCommand cmd = new SqlCommand("SELECT Name, Value FROM SourceConfiguration WHERE SourceID = @SourceID", conn);
            cmd.Parameters.AddWithValue("@SourceID", sourceID);
            conn.Open();
            return cmd.ExecuteReader(CommandBehavior.CloseConnection);
        }

        /// <summary>
        /// Sets the value of the source's existing configuration row named key (in any case, as SQL Server
        /// compares names under its default collation).
        /// </summary>
        public void UpdateConfiguration(string key, string val, int sourceID)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                SqlCommand cmd = new SqlCommand("UPDATE SourceConfiguration SET Value = @Val WHERE upper(Name) = upper(@Key) AND SourceID = @SourceID", conn);
                cmd.Parameters.AddWithValue("@Val", val);
                cmd.Parameters.AddWithValue("@Key", key);
                cmd.Parameters.AddWithValue("@SourceID", sourceID);
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }
    }
}
