using System;

namespace Torritix.Obviria.Update.Operations.Domain
{
    /// <summary>
    /// A third-party (ISV) device with an update in the ISV catalog; equal when component id and version agree.
    /// </summary>
    public class IsvDevice : IEquatable<IsvDevice>
    {
        public string ComponentId { get; set; }

        public string Name { get; set; }

        public string VendorVersion { get; set; }

        public Uri DownloadUri { get; set; }

        public bool Equals(IsvDevice other) => other != null
            && string.Equals(ComponentId, other.ComponentId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(VendorVersion, other.VendorVersion, StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj) => Equals(obj as IsvDevice);

        public override int GetHashCode() => ComponentId?.ToUpperInvariant().GetHashCode() ?? 0;
    }

    /// <summary>
    /// A proxy the client asks the service to use.
    /// </summary>
    public class ProxyInfo
    {
        public Uri Address { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }
    }

    /// <summary>
    /// A catalog the scan looked at, and why it could not be used.
    /// </summary>
    public class SupportedCatalogInformation
    {
        public string Location { get; set; }

        public string Reason { get; set; }
    }
}
