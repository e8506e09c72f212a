using System.Linq;
using System.Management;

namespace Torritix.Obviria.Interop
{
    public static class PlatformAPI
    {
        // Win32_Battery.BatteryStatus values that mean the machine runs on AC.
        private static readonly uint[] _OnAcStatuses = { 2, 3, 6, 7, 8, 9 };

        /// <summary>
        /// True when the machine has no battery or a battery reports AC power.
        /// </summary>
        public static bool IsSystemPluggedIn()
        {
            using (var batteryClass = new ManagementClass(@"root\cimv2:Win32_Battery"))
            {
                var batteries = batteryClass.GetInstances().ToList();
                return batteries.Count == 0 || batteries.Any(battery => _OnAcStatuses.Contains(System.Convert.ToUInt32(battery["BatteryStatus"])));
            }
        }
    }
}
