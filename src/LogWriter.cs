/*
 * Appends timestamped lines to BlockFile.log in the application's base directory through one
 * shared instance. A lock keeps appends from several threads from interleaving, and any write
 * failure is swallowed so logging never throws.
 */
using System;
using System.IO;

namespace MelviRix.Log
{
    public enum EventLogEntryType
    {
        Error,
        Information
    }

    public class LogWriter
    {
        private static readonly LogWriter instance = new LogWriter();
        private readonly object lockObj = new object();
        private readonly string logFilePath = Path.Combine(AppContext.BaseDirectory, "BlockFile.log");

        public static LogWriter Instance
        {
            get { return instance; }
        }

        public void WriteToLog(EventLogEntryType type, string message)
        {
            try
            {
                lock (lockObj)
                {
                    // Each entry is one line: local time to milliseconds, the entry type name,
                    // then the message.
                    File.AppendAllText(logFilePath, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}", DateTime.Now, type, message, Environment.NewLine));
                }
            }
            catch (Exception)
            {
                // 日志写不进去时不能再抛给调用者
            }
        }
    }
}
