// Stand-in for the NpgsqlCopyIn class of older Npgsql releases, which the served Npgsql 4.1 no
// longer has: it sends a stream to the server through Npgsql 4.1's text import.
using System.IO;
using System.Text;

namespace Npgsql
{
    public class NpgsqlCopyIn
    {
        private readonly NpgsqlCommand command;
        private readonly NpgsqlConnection connection;
        private readonly Stream source;

        public NpgsqlCopyIn(NpgsqlCommand command, NpgsqlConnection connection, Stream source)
        {
            this.command = command;
            this.connection = connection;
            this.source = source;
        }

        /// <summary>Runs the command's COPY ... FROM STDIN with the whole stream as its data.</summary>
        public void Start()
        {
            using (TextWriter writer = connection.BeginTextImport(command.CommandText))
            using (StreamReader reader = new StreamReader(source, Encoding.UTF8, true, 81920, true))
            {
                char[] buffer = new char[81920];
                int read;
                while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    writer.Write(buffer, 0, read);
                }
            }
        }

        /// <summary>The import ends with Start; nothing is left to send.</summary>
        public void End()
        {
        }
    }
}
