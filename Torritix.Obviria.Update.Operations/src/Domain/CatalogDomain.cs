/*
 * Finds, downloads and loads the catalog for a system id. GetSystemCatalogInfo first tries the
 * custom catalogs, either the one location given or the settings' list, and accepts the first
 * catalog that lists the id. Only when no location was given and the default source is in use does
 * it fall back to the index catalog on the download server: it finds the GroupManifest entry for
 * the id and downloads the system catalog that entry points to. Download failures, XML errors and
 * unsupported ids set flags on the results object and make the method return null instead of
 * throwing. isBkcCompliant is static state written by whichever lookup ran last.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

using Torritix.Obviria.FrameworkCore.Utility;
using Torritix.Obviria.Logger;
using Torritix.Obviria.Transfer;
using Torritix.Obviria.Update.Operations.Domain.DUP;
using Torritix.Obviria.Update.Operations.Domain.Models;
using Torritix.Obviria.UserSettings.Configuration;

namespace Torritix.Obviria.Update.Operations.Domain
{
    /// <summary>
    /// Finds the catalog for this system: a catalog the caller names, the custom catalogs of the settings, or the vendor's
    /// index catalog (which maps system ids to system catalogs) on the download server.
    /// </summary>
    public static class CatalogDomain
    {
        /// <summary>
        /// Both paths are relative and resolved against BaseDownloadUri, whose trailing slash makes
        /// them append to the base instead of replacing its last segment.
        /// </summary>
        public const string INDEX_CATALOG_PATH = "catalog/CatalogIndexPC.xml";
        public const string ISV_CATALOG_PATH = "catalog/CatalogISV.xml";

        private static readonly ILog _Logger = LogManager.GetLogger(typeof(CatalogDomain));

        /// <summary>
        /// Whether the system catalog last selected from the index follows the best known configuration.
        /// </summary>
        public static bool isBkcCompliant { get; private set; }

        /// <summary>
        /// Downloaded catalogs are saved here under their source's file name.
        /// </summary>
        private static string CatalogDirectory => Path.Combine(FilePathUtility.UpdateServiceFullPath, "Catalogs");

        /// <summary>
        /// The download server's root.
        /// </summary>
        public static Uri BaseDownloadUri => MakeBaseLocationUri(RemoteFile.baseDownloadLocation, RemoteFile.GetDefaultProtocol());

        /// <summary>
        /// The catalog for <paramref name="systemId"/>, null when none fits (the results then say why);
        /// <paramref name="manifestUsedByIC"/> is the catalog entry that names the inventory collector.
        /// </summary>
        public static CatalogInfo GetSystemCatalogInfo(ExtendedApplicableUpdatesData results, string applicationName, ProxyInfo proxy, CancellationToken cancellationToken,
            string catalogLocation, bool isDefaultSourceLocation, string systemId, out PdkCatalog manifestUsedByIC)
        {
            // The out value is set first so that every early return leaves it defined.
            manifestUsedByIC = null;
            // A given location replaces the settings list entirely; a null setting counts as no
            // custom catalogs.
            var customCatalogs = string.IsNullOrEmpty(catalogLocation) ? ((string[])Settings.General.CustomCatalogPaths ?? new string[0]) : new[] { catalogLocation };
            foreach (var location in customCatalogs)
            {
                // A catalog that fails to download or load has already flagged the results and is
                // skipped, so a later catalog can still succeed while the earlier flags stay set.
                var local = Download(results, ToUri(location), proxy, cancellationToken);
                var manifest = local == null ? null : Load(results, local, null, ClientCatalogType.Pdk);
                if (manifest == null)
                {
                    continue;
                }

                // System ids are matched without regard to case.
                if (manifest.SystemIds.Contains(systemId, StringComparer.OrdinalIgnoreCase))
                {
                    _Logger.Info(string.Format("Custom catalog '{0}' supports system {1}", location, systemId));
                    // A custom catalog never counts as best-known-configuration compliant.
                    isBkcCompliant = false;
                    manifestUsedByIC = ManifestToPdkCatalog(null, manifest, location);
                    return new CatalogInfo(location, local, manifest);
                }
                // A catalog that loaded but lacks the id is recorded as unsupported, and the loop
                // moves on to the next one.
                Unsupported(results, location, systemId);
            }

            // Example: when an explicitly given catalog fails, or a non-default source is in use,
            // the lookup ends here without falling back to the index.
            if (!string.IsNullOrEmpty(catalogLocation) || !isDefaultSourceLocation)
            {
                return null;
            }

            var index = GetIndexCatalog(results, applicationName, proxy, cancellationToken);
            var catalog = index == null ? null : GetCatalogInformationFromIndexCatalog(results, index, applicationName, cancellationToken, systemId);
            // A missing index, a missing entry for the id, or an entry without a base location all
            // end the lookup with null.
            if (catalog?.BaseLocationUri == null)
            {
                return null;
            }

            // The entry's path is resolved relative to its base location, for example
            // 'catalog/X.xml' under a base that ends with '/'.
            var source = new Uri(catalog.BaseLocationUri, catalog.Path);
            var systemCatalog = Download(results, source, proxy, cancellationToken);
            var systemManifest = systemCatalog == null ? null : Load(results, systemCatalog, catalog.BaseLocation, ClientCatalogType.Pdk);
            if (systemManifest == null)
            {
                return null;
            }

            // The system catalog's own protocols take precedence, and the index's protocols fill
            // in only when it has none.
            systemManifest.BaseLocationAccessProtocols = systemManifest.BaseLocationAccessProtocols ?? catalog.BaseLocationProtocols;
            // The index entry is handed out because it carries the inventory collector URLs.
            manifestUsedByIC = catalog;
            return new CatalogInfo(source.ToString(), systemCatalog, systemManifest);
        }

        /// <summary>
        /// Downloads the vendor's index catalog; null (with the download flag set) when it cannot be had.
        /// </summary>
        public static string GetIndexCatalog(ExtendedApplicableUpdatesData results, string applicationName, ProxyInfo proxy, CancellationToken cancellationToken)
        {
            return Download(results, new Uri(BaseDownloadUri, INDEX_CATALOG_PATH), proxy, cancellationToken);
        }

        public static string Downloadcatalog(ExtendedApplicableUpdatesData results)
        {
            // This downloads with no proxy and no way to cancel.
            return GetIndexCatalog(results, null, null, CancellationToken.None);
        }

        /// <summary>
        /// The index catalog's entry for <paramref name="systemId"/>; null, with the failed catalog recorded, when it has none.
        /// </summary>
        public static PdkCatalog GetCatalogInformationFromIndexCatalog(ExtendedApplicableUpdatesData results, string indexCatalogPath, string applicationName,
            CancellationToken cancellationToken, string systemId)
        {
            XElement root;
            try
            {
                // Only XML errors are caught here; other exceptions, such as a missing file, reach
                // the caller.
                root = XDocument.Load(indexCatalogPath).Root;
            }
            catch (XmlException ex)
            {
                _Logger.Error(string.Format("Index catalog '{0}' cannot be read: {1}", indexCatalogPath, ex.Message));
                results.SetScanAuxiliaryFlags(ExtendedApplicableUpdatesData.AuxiliaryScanCodes.ScanFailedBadCatalog);
                return null;
            }

            // Each SystemId text is trimmed before a case-insensitive comparison, and the first
            // group that matches wins.
            var group = root?.Elements("GroupManifest").FirstOrDefault(entry =>
                entry.Elements("SystemId").Any(id => string.Equals(id.Value.Trim(), systemId, StringComparison.OrdinalIgnoreCase)));
            if (group == null)
            {
                Unsupported(results, indexCatalogPath, systemId);
                return null;
            }

            // A missing bkc attribute counts as false, and the static flag is updated before the
            // entry is built.
            isBkcCompliant = (bool?)group.Attribute("bkc") ?? false;
            // Example: with no baseLocation attribute, the server's default download location is
            // used; a missing or unparsable version becomes 0.0.
            return new PdkCatalog
            {
                Path = (string)group.Attribute("path"),
                BaseLocation = (string)root.Attribute("baseLocation") ?? RemoteFile.baseDownloadLocation,
                BaseLocationProtocols = (string)root.Attribute("baseLocationAccessProtocols"),
                Version = Version.TryParse((string)root.Attribute("version"), out var version) ? version : new Version(0, 0),
                ICManifestSourceURL = (string)group.Attribute("icManifest"),
                ICCabSourceURL = (string)group.Attribute("icCab"),
                IsBkcCompliant = isBkcCompliant,
            };
        }

        /// <summary>
        /// Where the catalog's packages are: its base location over its protocols, or the folder of a base-less catalog file.
        /// </summary>
        public static Uri ComputeBaseLocationURI(CatalogInfo catalogInfo)
        {
            return MakeBaseLocationUri(catalogInfo.Manifest.BaseLocation, catalogInfo.Manifest.BaseLocationAccessProtocols)
                ?? (Uri.TryCreate(catalogInfo.SourceCatalogPath, UriKind.Absolute, out var source) ? new Uri(source, ".") : null);
        }

        /// <summary>
        /// An absolute base location as it is, or a host path reached by the first of the protocols (https when none); null when there is none.
        /// </summary>
        public static Uri MakeBaseLocationUri(string baseLocation, string protocols)
        {
            if (string.IsNullOrWhiteSpace(baseLocation))
            {
                return null;
            }

            // An absolute location is kept, with exactly one trailing slash so that relative
            // package paths append to it.
            if (baseLocation.Contains("://"))
            {
                return new Uri(baseLocation.TrimEnd('/') + "/");
            }

            // The first non-blank comma-separated protocol is used; for example, "HTTP, https"
            // gives "http" after lowercasing, while "" or " , " falls back to https.
            var protocol = (protocols ?? Uri.UriSchemeHttps).Split(',').Select(item => item.Trim()).FirstOrDefault(item => item.Length > 0) ?? Uri.UriSchemeHttps;
            return new Uri(protocol.ToLowerInvariant() + "://" + baseLocation.Trim('/', '\\') + "/");
        }

        /// <summary>
        /// The catalog entry of a loaded catalog, with the inventory collector of <paramref name="indexEntry"/> when there is one, else its own.
        /// </summary>
        public static PdkCatalog ManifestToPdkCatalog(PdkCatalog indexEntry, DupCatalogManifest manifest, string path)
        {
            return new PdkCatalog
            {
                Path = path,
                BaseLocation = manifest.BaseLocation,
                BaseLocationProtocols = manifest.BaseLocationAccessProtocols,
                Version = Version.TryParse(manifest.Version, out var version) ? version : new Version(0, 0),
                ICManifestSourceURL = indexEntry?.ICManifestSourceURL,
                ICCabSourceURL = indexEntry?.ICCabSourceURL ?? manifest.ICCabSourceURL,
                IsBkcCompliant = indexEntry?.IsBkcCompliant ?? false,
            };
        }

        public static Uri IsvCatalogCabUri()
        {
            return new Uri(BaseDownloadUri, ISV_CATALOG_PATH);
        }

        /// <summary>
        /// Downloads the ISV catalog; null when it cannot be had.
        /// </summary>
        public static string GetIsvCatalog(string applicationName, ProxyInfo proxy, CancellationToken cancellationToken)
        {
            // Failure flags go into a throwaway results object, so the caller sees only null.
            return Download(ExtendedApplicableUpdatesData.CreateEmptyExtendedApplicableUpdatesData(), IsvCatalogCabUri(), proxy, cancellationToken);
        }

        private static Uri ToUri(string location)
        {
            // A location that is not an absolute URI is treated as a file path relative to the
            // current directory.
            return Uri.TryCreate(location, UriKind.Absolute, out var uri) ? uri : new Uri(Path.GetFullPath(location));
        }

        private static string Download(ExtendedApplicableUpdatesData results, Uri source, ProxyInfo proxy, CancellationToken cancellationToken)
        {
            // Two sources with the same file name are saved to the same local file, and the later
            // download replaces the earlier one.
            var local = Path.Combine(CatalogDirectory, Path.GetFileName(source.LocalPath));
            if (RemoteFile.Download(null, source, local, proxy, cancellationToken, false, null, true))
            {
                return local;
            }

            _Logger.Error(string.Format("Catalog '{0}' could not be downloaded", source));
            results.SetScanAuxiliaryFlags(ExtendedApplicableUpdatesData.AuxiliaryScanCodes.ScanFailedCatalogDownload);
            return null;
        }

        private static DupCatalogManifest Load(ExtendedApplicableUpdatesData results, string local, string baseLocation, ClientCatalogType type)
        {
            try
            {
                // A null manifest and an XML error both fall through to the bad-catalog flag;
                // other exceptions propagate to the caller.
                var manifest = CatalogInfo.LoadCatalogFile(BaseLocation: baseLocation, path: local, type: type);
                if (manifest != null)
                {
                    return manifest;
                }
            }
            catch (XmlException ex)
            {
                _Logger.Error(string.Format("Catalog '{0}' cannot be read: {1}", local, ex.Message));
            }
            results.SetScanAuxiliaryFlags(ExtendedApplicableUpdatesData.AuxiliaryScanCodes.ScanFailedBadCatalog);
            return null;
        }

        private static void Unsupported(ExtendedApplicableUpdatesData results, string location, string systemId)
        {
            _Logger.Warn(string.Format("Catalog '{0}' does not support system {1}", location, systemId));
            results.SetScanAuxiliaryFlags(ExtendedApplicableUpdatesData.AuxiliaryScanCodes.ScanFailedUnsupportedSystemId);
            // The failed catalog is recorded with its location and the unsupported id so the scan
            // results can report it.
            results.AddFailedCatalog(new SupportedCatalogInformation { Location = location, Reason = "System ID " + systemId + " is not supported" });
        }
    }
}
