using System;

namespace Torritix.Obviria.Update.Operations.Domain.Models
{
    /// <summary>
    /// What an applicability check needs: where results go, the inventory, the catalog and where its packages are.
    /// </summary>
    public class LegacyDcuConfigParameters
    {
        public ExtendedApplicableUpdatesData Results { get; }
        public string InventoryFile { get; }
        public Uri BaseLocationUri { get; }
        public Uri IsvBaseLocationUri { get; }
        public string ReleaseId { get; }
        public bool IgnoreCustomLists { get; }
        public CatalogInfo Catalog { get; }

        public LegacyDcuConfigParameters(ExtendedApplicableUpdatesData results, string inventoryFile, Uri baseLocationUri, Uri isvBaseLocationUri = null,
            string releaseId = "", bool ignoreCustomLists = false, CatalogInfo catalog = null)
        {
            Results = results;
            InventoryFile = inventoryFile;
            BaseLocationUri = baseLocationUri;
            IsvBaseLocationUri = isvBaseLocationUri;
            ReleaseId = releaseId;
            IgnoreCustomLists = ignoreCustomLists;
            Catalog = catalog;
        }
    }

    /// <summary>
    /// An applicability check: its catalog type, its inputs, and (for the cache) what its outcome depends on.
    /// </summary>
    public class LegacyDcuConfig
    {
        public ClientCatalogType CatalogType { get; set; }
        public string ApplicationId { get; set; }
        public ExtendedApplicableUpdatesData Results { get; set; }
        public string InventoryFile { get; set; }
        public Uri BaseLocationUri { get; set; }
        public CatalogInfo Catalog { get; set; }
        public string ReleaseId { get; set; }

        /// <summary>
        /// Whether the user's custom lists (here, updates that failed before) are left out of the check.
        /// </summary>
        public bool IgnoreCustomLists { get; set; }

        /// <summary>
        /// Only prescribed updates are asked for.
        /// </summary>
        public bool PrescribedOnly { get; set; }

        /// <summary>
        /// The settings a cached outcome depends on; a different key makes the cache dirty.
        /// </summary>
        public string CacheKey => string.Join("|", CatalogType, ApplicationId, IgnoreCustomLists, PrescribedOnly);
    }
}
