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
        string Get();

        void CreateInstance(string nonComplianceList);
    }

    /// <summary>
    /// The PenetrationRate class of root\Torritix\PlatformUpdateEvents.
    /// </summary>
    public interface IPenetrationRate : IDisposable
    {
        string Get();

        void CreateInstance(string penetrationRate);
    }

    /// <summary>
    /// The UpdateEvents class of root\Torritix\PlatformUpdateEvents: one instance per release id.
    /// </summary>
    public interface IUpdateEvents : IDisposable
    {
        void CreateInstance(string releaseId, int componentType, int eventType, int executionReturnCode);
    }
}
