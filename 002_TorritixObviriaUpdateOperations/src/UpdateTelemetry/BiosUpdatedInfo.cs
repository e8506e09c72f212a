using System;

using Newtonsoft.Json;

namespace Torritix.Obviria.UpdateTelemetry
{
    /// <summary>
    /// A BIOS update that was installed, kept until the reboot that completes it is reported.
    /// </summary>
    public class BiosUpdatedInfo
    {
        public String ApplicationName { get; set; }
        public String ApplicationVersion { get; set; }
        public String VendorVersion { get; set; }
        public String ReleaseId { get; set; }
        public int ExitCode { get; set; }
        public String Arguments { get; set; }
        public String SystemId { get; set; }

        public BiosUpdatedInfo(String applicationName, String applicationVersion, String vendorVersion, String releaseId, int exitCode, String arguments, String systemId)
        {
            ApplicationName = applicationName;
            ApplicationVersion = applicationVersion;
            VendorVersion = vendorVersion;
            ReleaseId = releaseId;
            ExitCode = exitCode;
            Arguments = arguments;
            SystemId = systemId;
        }

        public String ToJsonString() => JsonConvert.SerializeObject(this);
    }
}
