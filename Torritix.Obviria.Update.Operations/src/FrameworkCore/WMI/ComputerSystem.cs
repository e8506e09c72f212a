/*
 * Typed read-only views over three WMI classes, each built on WmiObject. Computer system and
 * volume instances come from a query over the whole class. Tpm binds to the first instance of its
 * class and reads boolean flags by invoking WMI methods whose output parameter shares the method's
 * name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace Torritix.Obviria.FrameworkCore.WMI
{
    /// <summary>
    /// Win32_ComputerSystem.
    /// </summary>
    public sealed class ComputerSystem : WmiObject
    {
        /// <summary>
        /// Private, so instances come only from GetInstances, which returns a list already read
        /// from WMI.
        /// </summary>
        private ComputerSystem(ManagementObject managementObject) : base(managementObject)
        {
        }

        public static IEnumerable<ComputerSystem> GetInstances()
        {
            return GetInstances(@"root\cimv2:Win32_ComputerSystem", instance => new ComputerSystem(instance));
        }

        public string Model => Get<string>(nameof(Model));

        public string ChassisSKUNumber => Get<string>(nameof(ChassisSKUNumber));

        public string SystemSKUNumber => Get<string>(nameof(SystemSKUNumber));
    }

    /// <summary>
    /// Win32_Volume.
    /// </summary>
    public sealed class Volume : WmiObject
    {
        private Volume(ManagementObject managementObject) : base(managementObject)
        {
        }

        public static IEnumerable<Volume> GetInstances()
        {
            return GetInstances(@"root\cimv2:Win32_Volume", instance => new Volume(instance));
        }

        /// <summary>
        /// A null property reads as false through Get.
        /// </summary>
        public bool BootVolume => Get<bool>(nameof(BootVolume));

        public string DeviceID => Get<string>(nameof(DeviceID));
    }

    /// <summary>
    /// Win32_Tpm, the machine's trusted platform module.
    /// </summary>
    public sealed class Tpm : WmiObject
    {
        /// <summary>
        /// First throws when the class has no instance, so constructing Tpm fails on a machine
        /// without one.
        /// </summary>
        public Tpm() : base(new ManagementClass(@"root\cimv2\security\microsofttpm:Win32_Tpm").GetInstances().First())
        {
        }

        public uint IsActivated(out bool isActivated) => ReadFlag(nameof(IsActivated), out isActivated);

        public uint IsEnabled(out bool isEnabled) => ReadFlag(nameof(IsEnabled), out isEnabled);

        public uint IsOwned(out bool isOwned) => ReadFlag(nameof(IsOwned), out isOwned);

        /// <summary>
        /// Returns the method's WMI return code, and the flag is read from the output parameter
        /// that has the same name as the method.
        /// </summary>
        private uint ReadFlag(string methodName, out bool flag)
        {
            var returnValue = Invoke(methodName, out var outParameters);
            flag = (bool)outParameters[methodName];
            return returnValue;
        }
    }
}
