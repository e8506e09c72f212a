/*
 * Builds the LegacyDcuConfig objects that the scan runs. Every public method goes through Create,
 * which copies the same parameter fields and differs only in catalog type and base location. The
 * caching-related variants pass a null base location, so their config carries only the inputs that
 * a cached outcome depends on. Of the public methods, only GetMandatoryUpdatesConfig uses the
 * proxy, and only when it has to look up a catalog.
 */
using System;
using System.Threading;

using Torritix.Obviria.Update.Operations.Domain.Models;

namespace Torritix.Obviria.Update.Operations.Domain
{
    /// <summary>
    /// Builds the applicability checks the scan runs.
    /// </summary>
    public static class ApplicabilityConfig
    {
        public static LegacyDcuConfig GetPdkUpdateConfig(string applicationId, ProxyInfo proxy, LegacyDcuConfigParameters parameters)
        {
            return Create(ClientCatalogType.Pdk, applicationId, parameters, parameters.BaseLocationUri);
        }

        /// <summary>
        /// The prescribed updates of the PDK catalog; without a catalog given, that of this system from the index.
        /// </summary>
        public static LegacyDcuConfig GetMandatoryUpdatesConfig(string applicationId, ProxyInfo proxy, LegacyDcuConfigParameters parameters)
        {
            var config = Create(ClientCatalogType.Pdk, applicationId, parameters, parameters.BaseLocationUri);
            // Create never sets this flag, so it is switched on only here.
            config.PrescribedOnly = true;
            // The lookup runs only when the parameters named no catalog. It passes an empty
            // location, so the custom catalogs from the settings are tried first and then the
            // index catalog. Failure flags go into parameters.Results, or into a throwaway object
            // when there is none. The lookup cannot be cancelled, its inventory collector entry is
            // discarded, and Catalog can still end up null.
            config.Catalog = config.Catalog ?? CatalogDomain.GetSystemCatalogInfo(parameters.Results ?? ExtendedApplicableUpdatesData.CreateEmptyExtendedApplicableUpdatesData(),
                applicationId, proxy, CancellationToken.None, string.Empty, InventoryDomain.IsDefaultSourceLocation, InventoryDomain.GetSystemId(), out _);
            return config;
        }

        public static LegacyDcuConfig GetIsvUpdateConfig(string applicationId, ProxyInfo proxy, LegacyDcuConfigParameters parameters)
        {
            // The ISV scan falls back to the PDK base location when no ISV location is given.
            return Create(ClientCatalogType.Isv, applicationId, parameters, parameters.IsvBaseLocationUri ?? parameters.BaseLocationUri);
        }

        /// <summary>
        /// What a cached PDK outcome depends on.
        /// </summary>
        public static LegacyDcuConfig GetCachingRelatedPdkUpdateConfig(string applicationId, ProxyInfo proxy, LegacyDcuConfigParameters parameters)
        {
            // Because the base location is null, two configs that differ only in where the
            // packages come from compare the same for caching.
            return Create(ClientCatalogType.Pdk, applicationId, parameters, null);
        }

        public static LegacyDcuConfig GetCachingRelatedIsvUpdateConfig(string applicationId, ProxyInfo proxy, LegacyDcuConfigParameters parameters)
        {
            return Create(ClientCatalogType.Isv, applicationId, parameters, null);
        }

        private static LegacyDcuConfig Create(ClientCatalogType catalogType, string applicationId, LegacyDcuConfigParameters parameters, Uri baseLocationUri)
        {
            // Fields not set here keep their defaults; for example, PrescribedOnly stays false.
            return new LegacyDcuConfig
            {
                CatalogType = catalogType,
                ApplicationId = applicationId,
                Results = parameters.Results,
                InventoryFile = parameters.InventoryFile,
                BaseLocationUri = baseLocationUri,
                Catalog = parameters.Catalog,
                ReleaseId = parameters.ReleaseId,
                IgnoreCustomLists = parameters.IgnoreCustomLists,
            };
        }
    }
}
