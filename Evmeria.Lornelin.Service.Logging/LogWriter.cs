using System;

namespace Evmeria.Lornelin.Service.Logging
{
    /// <summary>The entry types the service parts log with.</summary>
    public enum EventLogEntryType
    {
        Information,
        Error,
        Warning,
        Verbose,
        SuccessAudit,
        FailureAudit,
        Critical,
        FlowSuccessEvent,
        FlowFailedEvent
    }

    /// <summary>Writes one line per call on standard output: time, type, source and message.</summary>
    public static class LogWriter
    {
        private static readonly object sync = new object();

        public static void Log(string message, string source, EventLogEntryType type)
        {
            lock (sync)
            {
                Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}", DateTime.Now, type, source, message);
            }
        }

        public static void LogInfomationMsg(string message, string source)
        {
            Log(message, source, EventLogEntryType.Information);
        }
    }
}
