/*
 * Appends formatted log lines to a single file under LogDirectory. Each logger from GetLogger
 * carries only its type's full name and routes every level through Write. Write formats the line
 * and appends it under a process-wide lock.
 */
using System;
using System.Globalization;
using System.IO;

namespace Torritix.Obviria.Logger
{
    /// <summary>
    /// Hands out loggers that append timestamped, levelled lines with the logger's name to the service log.
    /// </summary>
    public static class LogManager
    {
        public const string LOG_FILE_NAME = "UpdateService.log";

        private static readonly object _Lock = new object();

        /// <summary>
        /// The service's log folder.
        /// </summary>
        public static string LogDirectory { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix", "UpdateService", "Log");

        public static ILog GetLogger(Type type)
        {
            return new Log(type.FullName);
        }

        private static void Write(string loggerName, string level, object message, Exception exception)
        {
            // The line holds local time to the millisecond, the level padded to five characters
            // (for example '[INFO ]'), the logger name and the message. An exception, if present,
            // follows on a new line.
            var line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1,-5}] {2} - {3}{4}{5}",
                DateTime.Now, level, loggerName, message, exception == null ? string.Empty : Environment.NewLine, exception);

            lock (_Lock)
            {
                // The folder is created on every write, so a removed log folder comes back.
                // LogDirectory is read each time, so a change applies from the next line.
                Directory.CreateDirectory(LogDirectory);
                // The file is opened and closed for each line, and FileShare.ReadWrite lets other
                // readers and writers keep it open meanwhile.
                using (var stream = new FileStream(Path.Combine(LogDirectory, LOG_FILE_NAME), FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (var writer = new StreamWriter(stream))
                {
                    writer.WriteLine(line);
                }
            }
        }

        private sealed class Log : ILog
        {
            private readonly string _Name;

            public Log(string name)
            {
                _Name = name;
            }

            public void Debug(object message, Exception exception = null) => Write(_Name, "DEBUG", message, exception);

            public void Info(object message, Exception exception = null) => Write(_Name, "INFO", message, exception);

            public void Warn(object message, Exception exception = null) => Write(_Name, "WARN", message, exception);

            public void Error(object message, Exception exception = null) => Write(_Name, "ERROR", message, exception);
        }
    }
}
