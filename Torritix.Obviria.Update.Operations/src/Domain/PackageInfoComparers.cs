using System;
using System.Collections.Generic;

namespace Torritix.Obviria.Update.Operations.Domain
{
    /// <summary>
    /// Packages are the same when release id and vendor version agree: the same release of the same package.
    /// </summary>
    public class PackageInfoComparer : IEqualityComparer<TorritixUpdatePackageInfo>
    {
        public bool Equals(TorritixUpdatePackageInfo x, TorritixUpdatePackageInfo y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            return x != null && y != null
                && string.Equals(x.ReleaseId, y.ReleaseId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.VendorVersion, y.VendorVersion, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(TorritixUpdatePackageInfo obj) => obj.ReleaseId?.ToUpperInvariant().GetHashCode() ?? 0;
    }

    /// <summary>
    /// Packages are the same when their release ids agree.
    /// </summary>
    public class PackageInfoRelIdComparer : IEqualityComparer<TorritixUpdatePackageInfo>
    {
        public bool Equals(TorritixUpdatePackageInfo x, TorritixUpdatePackageInfo y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            return x != null && y != null && string.Equals(x.ReleaseId, y.ReleaseId, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(TorritixUpdatePackageInfo obj) => obj.ReleaseId?.ToUpperInvariant().GetHashCode() ?? 0;
    }
}
