using System;

namespace Torritix.Obviria.Update.Operations.Domain
{
    /// <summary>
    /// A self-update package being installed and the arguments it runs with, kept across the service's restart.
    /// </summary>
    public class SelfUpdateInfo
    {
        public String ReleaseId { get; set; }

        public String ExecutionArguments { get; set; }

        public SelfUpdateInfo(String releaseId, String executionArguments)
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
        public String ComponentId { get; set; }

        public String VendorVersion { get; set; }

        public String ReleaseId { get; set; }

        public SelfUpdateNotificationInfo(String componentId, String vendorVersion, String releaseId)
        {
            ComponentId = componentId;
            VendorVersion = vendorVersion;
            ReleaseId = releaseId;
        }
    }
}
