using System;

namespace Torritix.Obviria.Update.Operations.Domain
{
    /// <summary>
    /// A third-party (ISV) device with an update in the ISV catalog; equal when component id and version agree.
    /// </summary>
    public class IsvDevice : IEquatable<IsvDevice>
    {
        public String ComponentId { get; set; }

        public String Name { get; set; }

        public String VendorVersion { get; set; }

        public Uri DownloadUri { get; set; }

        public bool Equals(IsvDevice other) => other != null
            && String.Equals(ComponentId, other.ComponentId, StringComparison.OrdinalIgnoreCase)
            && String.Equals(VendorVersion, other.VendorVersion, StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj) => Equals(obj as IsvDevice);

        public override int GetHashCode() => ComponentId?.ToUpperInvariant().GetHashCode() ?? 0;
    }

    /// <summary>
    /// A proxy the client asks the service to use.
    /// </summary>
    public class ProxyInfo
    {
        public Uri Address { get; set; }

        public String UserName { get; set; }

        public String Password { get; set; }
    }

    /// <summary>
    /// A catalog the scan looked at, and why it could not be used.
    /// </summary>
    public class SupportedCatalogInformation
    {
        public String Location { get; set; }

        public String Reason { get; set; }
    }
}
