using System;
using System.Linq;
using System.Management;

using Torritix.Obviria.FrameworkCore.WMI;

namespace Torritix.Obviria.WindowsManagement
{
    /// <summary>
    /// Win32_OperatingSystem.
    /// </summary>
    public sealed class Win32_OperatingSystem : WmiObject
    {
        internal Win32_OperatingSystem(ManagementObject managementObject) : base(managementObject)
        {
        }

        public String Version => Get<String>(nameof(Version));

        public String OSArchitecture => Get<String>(nameof(OSArchitecture));

        public String Manufacturer => Get<String>(nameof(Manufacturer));
    }

    internal abstract class WmiProvider : IDisposable
    {
        protected const String PLATFORM_UPDATE_EVENTS_PATH = @"root\Torritix\PlatformUpdateEvents";

        protected static ManagementObject FirstInstance(String classPath)
        {
            using (var managementClass = new ManagementClass(classPath))
            {
                return managementClass.GetInstances().FirstOrDefault();
            }
        }

        /// <summary>
        /// The first instance's value of <paramref name="propertyName"/>, null when the class or instance does not exist.
        /// </summary>
        protected static String ReadPlatformUpdateEvent(String className, String propertyName)
        {
            try
            {
                return FirstInstance(PLATFORM_UPDATE_EVENTS_PATH + ":" + className)?[propertyName] as String;
            }
            catch (ManagementException)
            {
                return null;
            }
        }

        protected static void WritePlatformUpdateEvent(String className, params (String Name, object Value)[] values)
        {
            using (var managementClass = new ManagementClass(PLATFORM_UPDATE_EVENTS_PATH + ":" + className))
            {
                var instance = managementClass.CreateInstance();
                foreach (var value in values)
                {
                    instance[value.Name] = value.Value;
                }
                instance.Put();
            }
        }

        public void Dispose()
        {
        }
    }

    internal sealed class Win32_OperatingSystemProvider : WmiProvider, IWin32_OperatingSystem
    {
        public Win32_OperatingSystem Get() => new Win32_OperatingSystem(FirstInstance(@"root\cimv2:Win32_OperatingSystem"));
    }

    internal sealed class ComputerSystemProvider : WmiProvider, IComputerSystem
    {
        public ComputerSystem Get() => ComputerSystem.GetInstances().First();
    }

    internal sealed class NonComplianceListProvider : WmiProvider, INonComplianceList
    {
        public String Get() => ReadPlatformUpdateEvent("NonComplianceList", "NCUpdateList");

        public void CreateInstance(String nonComplianceList) => WritePlatformUpdateEvent("NonComplianceList", ("NCUpdateList", nonComplianceList));
    }

    internal sealed class PenetrationRateProvider : WmiProvider, IPenetrationRate
    {
        public String Get() => ReadPlatformUpdateEvent("PenetrationRate", "UpToDateRate");

        public void CreateInstance(String penetrationRate) => WritePlatformUpdateEvent("PenetrationRate", ("UpToDateRate", penetrationRate));
    }

    internal sealed class UpdateEventsProvider : WmiProvider, IUpdateEvents
    {
        public void CreateInstance(String releaseId, int componentType, int eventType, int executionReturnCode)
        {
            WritePlatformUpdateEvent("UpdateEvents", ("SWBReleaseID", releaseId), ("ComponentType", componentType),
                ("EventType", eventType), ("ExecutionReturnCode", executionReturnCode));
        }
    }
}
