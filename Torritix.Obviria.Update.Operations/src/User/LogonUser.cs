using System.Linq;
using System.Management;

namespace Torritix.Obviria.User
{
    public static class LogonUser
    {
        /// <summary>
        /// True when WMI reports a user at the console.
        /// </summary>
        public static bool AnyActiveConsoleSession
        {
            get
            {
                using (var computerSystem = new ManagementClass(@"root\cimv2:Win32_ComputerSystem"))
                {
                    return computerSystem.GetInstances().Any(instance => !string.IsNullOrEmpty(instance["UserName"] as string));
                }
            }
        }
    }
}
