using System;

namespace Torritix.Obviria.Update.Operations.Domain
{
    /// <summary>
    /// A self-update package being installed and the arguments it runs with, kept across the service's restart.
    /// </summary>
    public class SelfUpdateInfo
    {
        public string ReleaseId { get; set; }

        public string ExecutionArguments { get; set; }

        public SelfUpdateInfo(string releaseId, string executionArguments)
        {
            ReleaseId = releaseId;
            ExecutionArguments = executionArguments;
        }
    }

    /// <summary>
    /// Tells a registered client that an update of its component is available.
    /// </summary>
    public class SelfUpdateNotificationInfo : EventArgs
    {
        public string ComponentId { get; set; }

        public string VendorVersion { get; set; }

        public string ReleaseId { get; set; }

        public SelfUpdateNotificationInfo(string componentId, string vendorVersion, string releaseId)
        {
            ComponentId = componentId;
            VendorVersion = vendorVersion;
            ReleaseId = releaseId;
        }
    }
}
