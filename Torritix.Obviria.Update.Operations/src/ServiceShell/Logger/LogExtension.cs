using System;
using System.Collections.Generic;
using System.IO;

using Newtonsoft.Json;

using Torritix.Obviria.Logger;

namespace Torritix.Obviria.ServiceShell.Logger
{
    /// <summary>
    /// Named values that travel with an activity entry.
    /// </summary>
    public class LogPropertyDictionary : Dictionary<string, object>
    {
    }

    /// <summary>
    /// Writes the activity log, one JSON entry a line in <see cref="ACTIVITY_LOG_FILE_NAME"/> beside the service log:
    /// what the service did for which application, for the client to show.
    /// </summary>
    public static class LogExtension
    {
        public const string ACTIVITY_LOG_FILE_NAME = "Activity.log";

        private static readonly object _Lock = new object();

        public static void ActivityNormal(this ILog log, string applicationName, string message, LogPropertyDictionary properties = null, string methodName = null)
        {
            WriteActivity(log, "Normal", applicationName, message, properties, methodName);
        }

        /// <summary>
        /// Records diagnostic content, such as a failed installer's log.
        /// </summary>
        public static void ActivityDiagnostic(this ILog log, string applicationName, string content, LogPropertyDictionary properties = null, string methodName = null)
        {
            WriteActivity(log, "Diagnostic", applicationName, content, properties, methodName);
        }

        private static void WriteActivity(ILog log, string level, string applicationName, string message, LogPropertyDictionary properties, string methodName)
        {
            log.Debug(string.Format("Activity [{0}] {1}: {2}", level, applicationName, message));
            var entry = JsonConvert.SerializeObject(new
            {
                Time = DateTime.Now,
                Level = level,
                Application = applicationName,
                Method = methodName,
                Message = message,
                Properties = properties,
            }, new Newtonsoft.Json.Converters.StringEnumConverter());

            lock (_Lock)
            {
                Directory.CreateDirectory(LogManager.LogDirectory);
                File.AppendAllText(Path.Combine(LogManager.LogDirectory, ACTIVITY_LOG_FILE_NAME), entry + Environment.NewLine);
            }
        }
    }
}
