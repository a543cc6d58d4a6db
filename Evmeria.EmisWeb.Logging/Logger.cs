/*
 * Writes log entries as single lines on standard output. Each line holds the local time, an entry
 * type (Information, Error or QA), the caller's source and the message. Every public method
 * funnels into Write, which serialises output through one lock so that lines from concurrent
 * threads never interleave.
 */
using System;

namespace Evmeria.EmisWeb.Logging
{
    /// <summary>Writes one line per call on standard output: time, type, source and message.</summary>
    public static class Logger
    {
        private static readonly object sync = new object();

        private static void Write(string type, string source, string message)
        {
            lock (sync)
            {
                // Time is local, to the millisecond, with a four-digit year and a 24-hour clock;
                // the source sits in square brackets.
                Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}", DateTime.Now, type, source, message);
            }
        }

        public static void LogInfo(string source, string message)
        {
            Write("Information", source, message);
        }

        public static void LogInfo(string source, string message, bool notify)
        {
            Write("Information", source, message);
        }

        public static void LogError(string source, string message)
        {
            Write("Error", source, message);
        }

        public static void LogError(string source, string message, bool notify)
        {
            Write("Error", source, message);
        }

        public static void LogQA(string source, string message)
        {
            Write("QA", source, message);
        }
    }
}
