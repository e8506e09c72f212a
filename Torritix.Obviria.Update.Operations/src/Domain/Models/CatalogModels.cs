using System;

using Torritix.Obviria.Update.Operations.Domain.DUP;
using Torritix.Obviria.Verification;

namespace Torritix.Obviria.Update.Operations.Domain.Models
{
    public enum ClientCatalogType
    {
        Pdk,
        Isv,
    }

    public enum UpdateOperationType
    {
        GetPdkUpdates,
        GetPdkUpdatesIgnoreCustomLists,
    }

    /// <summary>
    /// A system catalog as the index catalog describes it: where it is, where its packages are, and the inventory collector for it.
    /// </summary>
    public class PdkCatalog
    {
        /// <summary>
        /// The catalog's path, relative to the base location, or its full location.
        /// </summary>
        public string Path { get; set; }

        public string BaseLocation { get; set; }

        /// <summary>
        /// The protocols the base location is reached by, e.g. <c>HTTPS,HTTP</c>.
        /// </summary>
        public string BaseLocationProtocols { get; set; }

        public Uri BaseLocationUri => CatalogDomain.MakeBaseLocationUri(BaseLocation, BaseLocationProtocols);

        public Version Version { get; set; } = new Version(0, 0);

        /// <summary>
        /// The inventory collector's file manifest, relative to the base location.
        /// </summary>
        public string ICManifestSourceURL { get; set; }

        /// <summary>
        /// The inventory collector's cabinet, relative to the base location.
        /// </summary>
        public string ICCabSourceURL { get; set; }

        public bool IsBkcCompliant { get; set; }
    }

    /// <summary>
    /// A catalog the scan uses: where it came from, the hash of its local copy (which the cache compares) and its content.
    /// </summary>
    public class CatalogInfo
    {
        public string SourceCatalogPath { get; }

        public string CatalogFileHash { get; }

        public DupCatalogManifest Manifest { get; }

        public CatalogInfo(string sourceCatalogPath, string localCatalogPath, DupCatalogManifest manifest)
        {
            SourceCatalogPath = sourceCatalogPath;
            Manifest = manifest;
            CatalogFileHash = VerificationProvider.ComputeHash(localCatalogPath, "SHA256");
        }

        /// <summary>
        /// Reads a catalog file; null when it is not a catalog.
        /// </summary>
        public static DupCatalogManifest LoadCatalogFile(string BaseLocation, string path, ClientCatalogType type)
        {
            return DupCatalogManifest.Load(path, BaseLocation, type);
        }
    }
}
