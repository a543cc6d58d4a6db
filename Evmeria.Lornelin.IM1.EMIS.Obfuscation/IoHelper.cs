/*
 * Small file helpers used by the decryption code: opening a file for reading, reading the first
 * line of a stream, and copying a stream into a file in 4096-byte chunks. Each method disposes
 * what it opens, and the reading and writing helpers also close the stream they are given.
 */
using System.IO;
using System.Reflection;

namespace Evmeria.Lornelin.IM1.EMIS.Obfuscation
{
    /// <summary>
    /// Provides methods for handling system input and output.
    /// </summary>
    public static class IoHelper
    {
        /// <summary>
        /// The path to the default directory.
        /// </summary>
        public static readonly string BasePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// Gets a stream reading the file at the path specified.
        /// </summary>
        /// <param name="filePath"> The path to the file containing the requested stream. </param>
        /// <returns> The requested stream. </returns>
        public static Stream GetStream(string filePath)
        {
            return File.OpenRead(filePath);
        }

        /// <summary>
        /// Gets a string from the data in the input stream.
        /// </summary>
        /// <param name="inputStream"> A stream containing a single line of text (only the first line of the stream will be used). </param>
        /// <returns> A string resulting from the conversion of the stream. </returns>
        public static string GetString(Stream inputStream)
        {
            // Disposing the reader also closes the given stream, so callers cannot reuse it
            // afterwards; an empty stream returns null.
            using (StreamReader reader = new StreamReader(inputStream))
            {
                return reader.ReadLine();
            }
        }

        /// <summary>
        /// Writes the input stream to the specified file.
        /// </summary>
        /// <param name="inputStream"> The stream containing the information to be written to the given file. </param>
        /// <param name="outputFile"> The path to the output file. </param>
        public static void WriteStream(Stream inputStream, string outputFile)
        {
            // FileMode.Create replaces any existing file, so a shorter output never leaves old
            // trailing bytes behind.
            using (BinaryWriter writer = new BinaryWriter(File.Open(outputFile, FileMode.Create)))
            {
                using (BinaryReader reader = new BinaryReader(inputStream))
                {
                    byte[] bytes = new byte[4096];

                    int numToWrite;
                    // Read returns how many bytes it filled, which can be fewer than 4096, and
                    // only that many are written. For example, a 5000-byte stream writes 4096
                    // bytes, then 904, and the loop ends when Read returns 0.
                    while ((numToWrite = reader.Read(bytes, 0, 4096)) > 0)
                    {
                        writer.Write(bytes, 0, numToWrite);
                    }
                }
            }
        }
    }
}
