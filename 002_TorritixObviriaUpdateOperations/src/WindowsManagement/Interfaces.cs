using System;

using Torritix.Obviria.FrameworkCore.WMI;

namespace Torritix.Obviria.WindowsManagement
{
    public interface IWin32_OperatingSystem : IDisposable
    {
        Win32_OperatingSystem Get();
    }

    public interface IComputerSystem : IDisposable
    {
        ComputerSystem Get();
    }

    /// <summary>
    /// The NonComplianceList class of root\Torritix\PlatformUpdateEvents: the release ids of the updates not installed.
    /// </summary>
    public interface INonComplianceList : IDisposable
    {
        /// <summary>
        /// The stored list, null when there is none.
        /// </summary>
        String Get();

        void CreateInstance(String nonComplianceList);
    }

    /// <summary>
    /// The PenetrationRate class of root\Torritix\PlatformUpdateEvents.
    /// </summary>
    public interface IPenetrationRate : IDisposable
    {
        String Get();

        void CreateInstance(String penetrationRate);
    }

    /// <summary>
    /// The UpdateEvents class of root\Torritix\PlatformUpdateEvents: one instance per release id.
    /// </summary>
    public interface IUpdateEvents : IDisposable
    {
        void CreateInstance(String releaseId, int componentType, int eventType, int executionReturnCode);
    }
}
