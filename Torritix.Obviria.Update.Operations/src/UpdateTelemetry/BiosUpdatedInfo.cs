/*
 * Holds the facts about one installed BIOS update in seven settable properties, all filled by the
 * constructor, and turns them into a JSON string with Json.NET so the record can be kept as text.
 */
using Newtonsoft.Json;

namespace Torritix.Obviria.UpdateTelemetry
{
    /// <summary>
    /// A BIOS update that was installed, kept until the reboot that completes it is reported.
    /// </summary>
    public class BiosUpdatedInfo
    {
        public string ApplicationName { get; set; }
        public string ApplicationVersion { get; set; }
        public string VendorVersion { get; set; }
        public string ReleaseId { get; set; }
        public int ExitCode { get; set; }
        public string Arguments { get; set; }
        public string SystemId { get; set; }

        public BiosUpdatedInfo(string applicationName, string applicationVersion, string vendorVersion, string releaseId, int exitCode, string arguments, string systemId)
        {
            ApplicationName = applicationName;
            ApplicationVersion = applicationVersion;
            VendorVersion = vendorVersion;
            ReleaseId = releaseId;
            ExitCode = exitCode;
            Arguments = arguments;
            SystemId = systemId;
        }

        /// <summary>
        /// Json.NET writes every public property under its declared name, so the text carries keys
        /// such as "ReleaseId" and "ExitCode", with ExitCode as a number rather than a string.
        /// </summary>
        public string ToJsonString() => JsonConvert.SerializeObject(this);
    }
}
