using System;
using System.Globalization;
using System.Linq;
using System.Management;

namespace Torritix.Obviria.FrameworkCore.Utility
{
    public static class BootTime
    {
        /// <summary>
        /// When the machine started, in UTC: WMI's last boot time, or (without WMI, or when it has none) the time since the system started.
        /// </summary>
        public static DateTime GetUtcBootTime(bool useWmi = true)
        {
            if (useWmi)
            {
                using (var operatingSystem = new ManagementClass(@"root\cimv2:Win32_OperatingSystem"))
                {
                    var lastBootUpTime = operatingSystem.GetInstances().FirstOrDefault()?["LastBootUpTime"] as string;
                    if (!string.IsNullOrEmpty(lastBootUpTime))
                    {
                        return DateTime.ParseExact(lastBootUpTime.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                    }
                }
            }

            return DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount & int.MaxValue);
        }
    }

    public static class Helper
    {
        /// <summary>
        /// True when both settings are whole numbers of at least one.
        /// </summary>
        public static bool IsValidDeferrals(string deferRestartInterval, string deferRestartCount)
        {
            return short.TryParse(deferRestartInterval, NumberStyles.None, CultureInfo.InvariantCulture, out var interval) && interval > 0
                && short.TryParse(deferRestartCount, NumberStyles.None, CultureInfo.InvariantCulture, out var count) && count > 0;
        }

        /// <summary>
        /// The times, <paramref name="interval"/> hours apart from now, at which a deferred restart is announced; null for an invalid deferral.
        /// </summary>
        public static System.Collections.Generic.List<DateTime> CreateNotificationIntervals(short interval, short count)
        {
            if (interval <= 0 || count <= 0)
            {
                return null;
            }

            var now = DateTime.Now;
            return Enumerable.Range(1, count).Select(index => now.AddHours(index * interval)).ToList();
        }
    }
}
