/*
 * Wraps WMI behind the interfaces. The operating-system and computer-system providers only read,
 * while the three platform-update-event providers read and write their classes in
 * root\Torritix\PlatformUpdateEvents through the static helpers of WmiProvider. A read of an event
 * class gives null on a ManagementException, but a write lets any failure propagate. Dispose is
 * empty, so disposing a provider releases nothing; each helper disposes its own ManagementClass
 * within the call.
 */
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
        /// <summary>
        /// Only code in this assembly can wrap a ManagementObject; Win32_OperatingSystemProvider
        /// passes whatever FirstInstance returns, null included.
        /// </summary>
        internal Win32_OperatingSystem(ManagementObject managementObject) : base(managementObject)
        {
        }

        /// <summary>
        /// Each property reads the WMI property named by nameof, so renaming a C# property changes
        /// which WMI property is read.
        /// </summary>
        public string Version => Get<string>(nameof(Version));

        public string OSArchitecture => Get<string>(nameof(OSArchitecture));

        public string Manufacturer => Get<string>(nameof(Manufacturer));
    }

    internal abstract class WmiProvider : IDisposable
    {
        protected const string PLATFORM_UPDATE_EVENTS_PATH = @"root\Torritix\PlatformUpdateEvents";

        /// <summary>
        /// The ManagementClass is disposed on return, but the instance it yields is not; the caller
        /// keeps it. A class with no instances gives null.
        /// </summary>
        protected static ManagementObject FirstInstance(string classPath)
        {
            using (var managementClass = new ManagementClass(classPath))
            {
                return managementClass.GetInstances().FirstOrDefault();
            }
        }

        /// <summary>
        /// The first instance's value of <paramref name="propertyName"/>, null when the class or instance does not exist.
        /// </summary>
        protected static string ReadPlatformUpdateEvent(string className, string propertyName)
        {
            // A ManagementException, such as one for a class not defined on the machine, turns
            // into null, the same result as a class with no instance; "as string" also gives null
            // for a value that is not a string.
            try
            {
                return FirstInstance(PLATFORM_UPDATE_EVENTS_PATH + ":" + className)?[propertyName] as string;
            }
            catch (ManagementException)
            {
                return null;
            }
        }

        /// <summary>
        /// Each call creates and puts a new instance rather than editing the first one, so whether
        /// an earlier instance is replaced depends on the class's keys in WMI.
        /// </summary>
        protected static void WritePlatformUpdateEvent(string className, params (string Name, object Value)[] values)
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

        /// <summary>
        /// Empty because the providers hold no WMI objects between calls.
        /// </summary>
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
        /// <summary>
        /// Unlike the event reads, this throws when no instance is returned, since First has no
        /// default.
        /// </summary>
        public ComputerSystem Get() => ComputerSystem.GetInstances().First();
    }

    internal sealed class NonComplianceListProvider : WmiProvider, INonComplianceList
    {
        public string Get() => ReadPlatformUpdateEvent("NonComplianceList", "NCUpdateList");

        public void CreateInstance(string nonComplianceList) => WritePlatformUpdateEvent("NonComplianceList", ("NCUpdateList", nonComplianceList));
    }

    internal sealed class PenetrationRateProvider : WmiProvider, IPenetrationRate
    {
        public string Get() => ReadPlatformUpdateEvent("PenetrationRate", "UpToDateRate");

        public void CreateInstance(string penetrationRate) => WritePlatformUpdateEvent("PenetrationRate", ("UpToDateRate", penetrationRate));
    }

    internal sealed class UpdateEventsProvider : WmiProvider, IUpdateEvents
    {
        public void CreateInstance(string releaseId, int componentType, int eventType, int executionReturnCode)
        {
            // The three ints are stored as boxed Int32 values under these property names.
            WritePlatformUpdateEvent("UpdateEvents", ("SWBReleaseID", releaseId), ("ComponentType", componentType),
                ("EventType", eventType), ("ExecutionReturnCode", executionReturnCode));
        }
    }
}
