namespace Torritix.Obviria.Update.Operations.Domain
{
    /// <summary>
    /// The client application that asks for an operation.
    /// </summary>
    public class ApplicationInfo
    {
        public string Name { get; set; }

        public string Identifier { get; set; }

        public string Version { get; set; }

        /// <summary>
        /// The client's telemetry consent; null leaves the decision to the service setting.
        /// </summary>
        public bool? TelemetryConsent { get; set; }
    }
}
