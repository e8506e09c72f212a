/*
 * Finds which catalog components apply to this machine by matching each one's target against the
 * inventory. Up-to-date components and ones whose last install failed are recorded in
 * config.Results. Components that apply are returned. GetPdkUpdates writes InventoryVersion onto
 * the catalog's own component objects, and Map reads it later, so mapping after the check carries
 * the installed version. GetHiddenUpdates and GetIsvUpdates both run GetPdkUpdates, so they record
 * the same results as a side effect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

using Torritix.Obviria.Update.Operations.Domain.LegacyDCU.Common;
using Torritix.Obviria.Update.Operations.Domain.LegacyDCU.UpdatesAnalyzer.UpdateObjects;
using Torritix.Obviria.Update.Operations.Domain.Models;
using Torritix.Obviria.UserSettings.Configuration;
using Torritix.Obviria.UserSettings.Configuration.Constants;

namespace Torritix.Obviria.Update.Operations.Domain.LegacyDCU.UpdatesAnalyzer
{
    public static partial class Applicability
    {
        /// <summary>
        /// The catalog's components for this system whose target the inventory holds at an older version; equal or newer ones are
        /// recorded as up to date, and those whose last install failed as failed (unless custom lists are ignored). Updates released
        /// within the last N days (command update clients' setting) before <paramref name="testDate"/> are left out, as are those installed before.
        /// </summary>
        public static List<ComponentInfo> GetPdkUpdates(LegacyDcuConfig config, string applicationName, DateTime testDate = default)
        {
            // A malformed inventory throws here, before any component is looked at.
            var inventory = Inventory.Load(config.InventoryFile);
            var now = testDate == default ? DateTime.Now : testDate;
            // NumberStyles.None accepts plain digits only, so a sign, spaces or an unparsable
            // setting give 0, which turns the release-date window off. Clients other than DCU
            // always get 0.
            var days = Client.IsDCUClient(applicationName) && int.TryParse((string)Settings.General.ExcludeUpdatesFromLastNDays, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0;
            var applicable = new List<ComponentInfo>();
            var components = config.Catalog?.Manifest?.Components ?? new List<ComponentInfo>();
            var installedBefore = new HashSet<string>(IgnoreList.GetInstalledReleaseIds());
            // With includeNeverAttempted false, only release ids whose last recorded attempt
            // failed come back. Each component is wrapped in a package that carries just its
            // ReleaseId.
            var failedBefore = new HashSet<string>(IgnoreList.GetUpdatesApplicableForRetry(
                components.Select(component => new TorritixUpdatePackageInfo { ReleaseId = component.ReleaseId }).ToList(), false).Select(package => package.ReleaseId));
            // A component with no system ids applies to every system. Otherwise the inventory's
            // system id must be in its list, compared without case.
            foreach (var component in components.Where(item => item.SystemIds.Count == 0 || item.SystemIds.Contains(inventory.SystemId, StringComparer.OrdinalIgnoreCase)))
            {
                component.InventoryVersion = inventory.FindVersion(component.TargetComponentId);
                // A target the machine lacks is skipped without being recorded anywhere.
                if (component.InventoryVersion == null)
                {
                    continue;
                }

                // Only the first matching branch acts, so a component is counted once. For
                // example, catalog "A02" against installed "A03" gives Less, and the component is
                // recorded as up to date. Results may be null, in which case nothing is recorded.
                if (Versioning.VersionCompare(component.VendorVersion, component.InventoryVersion) != CompareResult.Greater)
                {
                    config.Results?.AddUpToDateTorritixUpdatePackageInfo(Map(component, config.BaseLocationUri, components));
                }
                else if (days > 0 && component.ReleaseDate > now.AddDays(-days))
                {
                    // With days = 7, a release dated 3 days before now is later than now minus 7
                    // days and is left out. One dated 10 days before now passes this check.
                    _Logger.Info(string.Format("{0} was released within the last {1} days and is left out", component.ReleaseId, days));
                }
                else if (installedBefore.Contains(component.ReleaseId))
                {
                    _Logger.Info(string.Format("{0} was installed before and is left out", component.ReleaseId));
                }
                else if (!config.IgnoreCustomLists && failedBefore.Contains(component.ReleaseId))
                {
                    // Failed components are recorded but not returned. With IgnoreCustomLists set,
                    // they fall through and can still be returned as applicable.
                    config.Results?.AddFailedTorritixUpdatePackageInfo(Map(component, config.BaseLocationUri, components));
                }
                else if (!config.PrescribedOnly || component.IsPrescribed)
                {
                    // With PrescribedOnly set, non-prescribed components that reach this point are
                    // dropped without being recorded.
                    applicable.Add(component);
                }
            }
            _Logger.Info(string.Format("[{0}] {1} of {2} catalog components apply to system {3}", applicationName, applicable.Count, components.Count, inventory.SystemId));
            return applicable;
        }

        /// <summary>
        /// The packages of the components, downloaded from under <paramref name="baseLocationUri"/>.
        /// </summary>
        public static List<TorritixUpdatePackageInfo> MapToTorritixUpdateComponentInfos(List<ComponentInfo> componentInfos, Uri baseLocationUri, LegacyDcuConfig config)
        {
            // When a catalog is loaded, RequiredBy is computed over the whole catalog. Otherwise
            // it is computed over the given list only.
            var catalogComponents = config.Catalog?.Manifest?.Components ?? componentInfos;
            return componentInfos.Select(component => Map(component, baseLocationUri, catalogComponents)).ToList();
        }

        /// <summary>
        /// The applicable prescribed updates.
        /// </summary>
        public static List<TorritixUpdatePackageInfo> GetHiddenUpdates(LegacyDcuConfig config)
        {
            // ApplicationId serves as the application name here, so it decides whether the
            // release-date window applies.
            var prescribed = GetPdkUpdates(config, config.ApplicationId).Where(component => component.IsPrescribed).ToList();
            return MapToTorritixUpdateComponentInfos(prescribed, config.BaseLocationUri, config);
        }

        /// <summary>
        /// The ISV catalog's components that apply, by the same rules as the PDK ones.
        /// </summary>
        public static List<ComponentInfo> GetIsvUpdates(LegacyDcuConfig config, string applicationName)
        {
            return GetPdkUpdates(config, applicationName);
        }

        public static List<IsvDevice> MapToIsvReportDevice(List<ComponentInfo> componentInfos, Uri baseLocationUri, string applicationName, ProxyInfo proxy, CancellationToken cancellationToken)
        {
            return componentInfos.Select(component => new IsvDevice
            {
                ComponentId = component.TargetComponentId,
                Name = component.Name,
                VendorVersion = component.VendorVersion,
                DownloadUri = baseLocationUri == null ? null : new Uri(baseLocationUri, component.Path),
            }).ToList();
        }

        private static TorritixUpdatePackageInfo Map(ComponentInfo component, Uri baseLocationUri, List<ComponentInfo> catalogComponents)
        {
            // RequiredBy is the reverse of Requires: it holds the identifiers of catalog
            // components that list this one in their Requires.
            var requiredBy = catalogComponents.Where(other => other.Requires.Contains(component.Identifier)).Select(other => other.Identifier).ToList();
            // The package file name is the last segment of Path. The two flags after the
            // dependency info are true when this component requires others and when others require
            // it.
            return new TorritixUpdatePackageInfo(component.Identifier, component.ReleaseId, component.Name, component.VendorVersion, component.TorritixVersion,
                component.ReleaseDate, component.Criticality, ComponentType.FromName(component.ComponentType), new Category(component.Category), true, false,
                baseLocationUri == null ? null : new Uri(baseLocationUri, component.Path), Path.GetFileName(component.Path), component.Size,
                component.HashValue, component.HashAlgorithm, component.Description,
                new DependencyInfo { Requires = component.Requires.ToList(), RequiredBy = requiredBy }, component.Requires.Count > 0, requiredBy.Count > 0, false,
                component.IsRebootRequiredToContinue, component.ImportantInfoUrl, component.TargetComponentId, component.InventoryVersion,
                component.SharedModules.ToList(), new List<string>(), null, component.IsPowerAdapterRequired);
        }
    }
}
