/*
 * Turns a batch of download results into per-package install results, installing packages in a
 * fixed order. Failed downloads are mapped to matching apply codes, and packages with unmet
 * dependencies are pruned. Packages carrying the core module id are handled as self-updates: they
 * are first recorded as pending and are installed on a later call that finds a core self-update
 * already pending. The other packages install in stages: plugin packages through the plugin
 * manager, plain packages, dependency packages by install order, then BIOS packages. Anything left
 * without a result is marked incomplete. The persisted pending-install store and the scheduler's
 * installed-release list in ServiceCfg carry state between calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Torritix.Obviria.FrameworkCore;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.ServiceShell.Logger;
using Torritix.Obviria.Update.Operations.Domain;
using Torritix.Obviria.Update.Plugin;
using System;

namespace Torritix.Obviria.Update.Operations {
    internal abstract partial class UpdateOperation : Operation {
        /// <summary>
        /// Marker searched for in each package's SharedModules list; a package whose list contains
        /// it is handled as a core self-update rather than installed with the other packages.
        /// </summary>
        private const string TORRITIX_CORE_MODULE_ID = "107714";
        /// <summary>
        /// Count of installable packages for the current Apply call. It is set from the packages
        /// left after the self-update split, then raised by the self-update packages about to be
        /// installed in the pending branch.
        /// </summary>
        private int _TotalPackage;

        //Install updates
        protected ExtendedUpdatesApplyResult Apply(List<UpdateComponentDownloadResult> downloadResult, CancellationToken cancellationToken, ExtendedApplicableUpdatesData validationScanResults = null, PluginManager globalPluginManager = null, bool isBitLockerSuspensionRequested = false, Uri catalogUri = null, bool isCustomCatalogUsed = false, bool isNMinusOneIndexCatalogUsed = false) {
            // Collects one result per reported package from every stage below; the incomplete
            // check and the reboot flag at the end both read it.
            var applyResults = new List<ExtensibleUpdateComponentApplyResult>();

            //Reported updates that would not be downloaded
            var downloadFailedComponents = downloadResult.Where(results => results.Code != DownloadResultCode.Success).ToList();
            // Failed downloads still get a result entry so the caller sees every package of the
            // batch, but they never reach any install stage.
            if (downloadFailedComponents?.Count > 0) {
                var downloadFailedMessage = string.Format("[{0}] package(s) could not be downloaded.",
                    downloadFailedComponents.Count);
                _Logger.Info(downloadFailedMessage);
                _Logger.ActivityNormal(ApplicationName, downloadFailedMessage);

                foreach (var downloadFailedComponent in downloadFailedComponents) {
                    _Logger.Info("Package '" + downloadFailedComponent.UpdateComponent.Name +
                                 "' not downloaded, skipping apply");
                    _Logger.ActivityNormal(ApplicationName,
                        "Package '" + downloadFailedComponent.UpdateComponent.Name +
                        "' not downloaded, skipping apply");

                    // Maps each download failure code to the apply code of the same meaning.
                    // SupportedDeviceValidationFailed becomes UnSupportedLaptopModel, plain Failed
                    // becomes DownloadFailed, and any unlisted code falls back to Failed.
                    var eApplyResultCode = ExtensibleApplyResultCode.Failed;
                    switch (downloadFailedComponent.Code) {
                        case DownloadResultCode.SupportedDeviceValidationFailed:
                            eApplyResultCode = ExtensibleApplyResultCode.UnSupportedLaptopModel;
                            break;
                        case DownloadResultCode.CommandLineParametersFailed:
                            eApplyResultCode = ExtensibleApplyResultCode.CommandLineParametersFailed;
                            break;
                        case DownloadResultCode.DependencyValidationFailed:
                            eApplyResultCode = ExtensibleApplyResultCode.DependencyValidationFailed;
                            break;
                        case DownloadResultCode.DeviceValidationFailed:
                            eApplyResultCode = ExtensibleApplyResultCode.DeviceValidationFailed;
                            break;
                        case DownloadResultCode.SystemRequirementValidationFailed:
                            eApplyResultCode = ExtensibleApplyResultCode.SystemRequirementValidationFailed;
                            break;
                        case DownloadResultCode.BiosValidationRequirementValidationFailed:

                            eApplyResultCode = ExtensibleApplyResultCode.BiosValidationRequirementValidationFailed;
                            break;
                        case DownloadResultCode.Failed:
                            eApplyResultCode = ExtensibleApplyResultCode.DownloadFailed;
                            break;
                        case DownloadResultCode.ComparisonCheckFailed:
                            eApplyResultCode = ExtensibleApplyResultCode.ComparisonCheckFailed;
                            break;
                        default:
                            eApplyResultCode = ExtensibleApplyResultCode.Failed;
                            break;
                    }

                    applyResults.Add(new ExtensibleUpdateComponentApplyResult(eApplyResultCode,
                        downloadFailedComponent.UpdateComponent));
                }
            }

            // Only successfully downloaded components go on; from here packages is the working
            // list that dependency pruning shrinks.
            var packages = downloadResult.Where(results => results.Code == DownloadResultCode.Success).Select(package => package.UpdateComponent)
                .ToList();

            //Do not install any packages that have a dependency that is not installed or previously installed.
            // A removed package can be the dependency of one kept before it, so removal repeats until a pass removes
            // nothing, each pass checking against the packages that the one before left.
            var remainingPackages = packages.ToList();
            // RemoveAll returns how many it removed, so the loop stops on the first pass that
            // removes nothing. Example: C requires B, B requires A, and A is absent. Pass one
            // removes only B, since C still finds B in the snapshot. Pass two, with the refreshed
            // snapshot, removes C, and pass three removes nothing.
            while (packages.RemoveAll(currentPackage => {
                // A null Dependencies means no requirements, so the package stays.
                if (currentPackage.Dependencies != null) {
                    foreach (var dependency in currentPackage.Dependencies.Requires) {
                        //Check if dependency is installed or was previously installed
                        var found = remainingPackages.Any(package =>
                            package.Identifier.Equals(dependency));
                        // A dependency counts as met only if a package with that Identifier is in
                        // the snapshot of kept packages. The first unmet one records a
                        // MissingDependency result and removes the package, so each removed
                        // package gets exactly one such result.
                        if (!found) {
                            applyResults.Add(new ExtensibleUpdateComponentApplyResult(
                                ExtensibleApplyResultCode.MissingDependency,
                                currentPackage));
                            _Logger.Info("Missing dependent package(s), skipping installation: " +
                                         currentPackage.ReleaseId + ", " + currentPackage.Name + ", " +
                                         currentPackage.VendorVersion);
                            return true;
                        }
                    }
                }

                return false;
            }) > 0) {
                // Refreshes the snapshot to the survivors of this pass, so the next pass checks
                // against them.
                remainingPackages = packages.ToList();
            }

            //Split Torritix Core Updates
            var selfUpdatePackages = packages.MoveAll(package => package.SharedModules?.Contains(TORRITIX_CORE_MODULE_ID) ?? false);
            // Taken after the self-update split, from what packages then holds.
            _TotalPackage = packages.Count;

            var installablePackagesFoundMessage = string.Format("Found [{0}] installable package(s)", _TotalPackage);
            _Logger.Info(installablePackagesFoundMessage);
            _Logger.ActivityNormal(ApplicationName, installablePackagesFoundMessage);

            if (selfUpdatePackages.Count > 0) {
                var selfUpdatePackagesFoundMessage = string.Format("Found [{0}] self-update package(s)", selfUpdatePackages.Count);
                _Logger.Info(selfUpdatePackagesFoundMessage);
                _Logger.ActivityNormal(ApplicationName, selfUpdatePackagesFoundMessage);

                // Reads the persisted pending list. Whether it already holds a core-module package
                // decides between installing the self-updates now and only recording them as
                // pending.
                var pendingSelfUpdates = PersistentPendingInstallUpdate.Get();
                var isSelfUpdateToInstallAlreadyPending = pendingSelfUpdates?.PendingInstallUpdates?.Where(item => item.SharedModules?.Contains(TORRITIX_CORE_MODULE_ID) ?? false)
                    .ToList();
                // A missing store or missing list becomes an empty list, which sends control to
                // the record-as-pending branch.
                isSelfUpdateToInstallAlreadyPending = isSelfUpdateToInstallAlreadyPending ?? new List<TorritixUpdatePackageInfo>();

                if (isSelfUpdateToInstallAlreadyPending.Count > 0) {
                    // Refreshes the pending store with the current self-update packages and
                    // catalog before any of them is installed.
                    PersistentPendingInstallUpdate.Update(selfUpdatePackages, catalogUri);

                    // The scheduler configuration keeps the release ids of self-updates already
                    // started. The stored value is cast to string[], and a null array gives an
                    // empty set.
                    var selfUpdateInstalledReleaseIdSet = ServiceCfg.UpdateScheduler.SelfUpdateInstalledReleaseIdArray.Pipe(item => (string[])item).Pipe(item => item != null ? new HashSet<string>(item) : new HashSet<string>());

                    // Skips self-updates whose release id is already in that set, so a package
                    // recorded by an earlier call is not installed again.
                    var remainingSelfUpdatePackagesToInstall = selfUpdatePackages.Where(item => !selfUpdateInstalledReleaseIdSet.Contains(item.ReleaseId)).ToList();
                    _TotalPackage += remainingSelfUpdatePackagesToInstall.Count;

                    var pendingInstallUpdateMessage = $"Updated [{_TotalPackage}] installable package(s) with self-update package(s) to install";
                    _Logger.Info(pendingInstallUpdateMessage);
                    _Logger.ActivityNormal(ApplicationName, pendingInstallUpdateMessage);

                    var remainingUpdatesApplyResults = new List<ExtensibleUpdateComponentApplyResult>();
                    foreach (var selfUpdatePackage in remainingSelfUpdatePackagesToInstall)
                    {
                        var remainingSelfUpdateInstallationMessage = $"Installing '{selfUpdatePackage.Name}' self-update package'";
                        _Logger.Info(remainingSelfUpdateInstallationMessage);
                        _Logger.ActivityNormal(ApplicationName, remainingSelfUpdateInstallationMessage);

                        selfUpdateInstalledReleaseIdSet.Add(selfUpdatePackage.ReleaseId);
                        // The release id is written back to configuration before Install runs, so
                        // a later Apply call treats the package as installed even if this Install
                        // does not return.
                        ServiceCfg.UpdateScheduler.SelfUpdateInstalledReleaseIdArray = selfUpdateInstalledReleaseIdSet.ToArray();

                        // Each self-update is installed alone, passing false for both trailing
                        // flags, unlike the later stages.
                        remainingUpdatesApplyResults.AddRange(Install(new List<TorritixUpdatePackageInfo>() { selfUpdatePackage }, cancellationToken, isCustomCatalogUsed, isNMinusOneIndexCatalogUsed, false, false));
                    }

                    // Covers both the packages installed just now and those recorded by earlier
                    // calls, since all their ids are in the set at this point.
                    var installedSelfUpdate = selfUpdatePackages.Where(item => selfUpdateInstalledReleaseIdSet.Contains(item.ReleaseId)).ToList();
                    if (installedSelfUpdate?.Count > 0)
                    {
                        string installedUpdates = string.Join(",", installedSelfUpdate.Select(item => item.ReleaseId).ToArray());

                        _Logger.Info($"The update(s) [{installedUpdates}] will be removed from installed self-update list");
                        // Once installed, the ids are dropped from the configuration set and the
                        // packages from the pending store, so the next batch starts with no core
                        // self-update pending.
                        installedSelfUpdate.ForEach(item => selfUpdateInstalledReleaseIdSet.Remove(item.ReleaseId));
                        ServiceCfg.UpdateScheduler.SelfUpdateInstalledReleaseIdArray = selfUpdateInstalledReleaseIdSet.ToArray();

                        _Logger.Info($"The update(s) [{installedUpdates}] will be removed from pending updates list.");
                        PersistentPendingInstallUpdate.Remove(installedSelfUpdate);
                    }

                    // Success, RebootRequired and RebootPending are all reported as Success, so a
                    // self-update's reboot need does not raise the reboot flag returned at the
                    // end.
                    var remainingUpdatesApplyResultsSuccess = remainingUpdatesApplyResults.Where(item => item.Code == ExtensibleApplyResultCode.Success || item.Code == ExtensibleApplyResultCode.RebootRequired || item.Code == ExtensibleApplyResultCode.RebootPending).ToList();
                    applyResults.AddRange(remainingUpdatesApplyResultsSuccess.Select(item => new ExtensibleUpdateComponentApplyResult(ExtensibleApplyResultCode.Success, item.UpdateComponent)));

                    var remainingUpdatesApplyResultsFailure = remainingUpdatesApplyResults.Except(remainingUpdatesApplyResultsSuccess).ToList();
                    // Other codes are passed on unchanged in new result objects.
                    applyResults.AddRange(remainingUpdatesApplyResultsFailure.Select(item => new ExtensibleUpdateComponentApplyResult(item.Code, item.UpdateComponent)));

                }
                else {
                    // Clears the installed-release list so no earlier record can make the next
                    // call skip these packages.
                    ServiceCfg.UpdateScheduler.SelfUpdateInstalledReleaseIdArray = null;

                    // An empty store is reset with the application info; otherwise the
                    // self-updates are merged into what it already holds.
                    if (PersistentPendingInstallUpdate.IsEmpty) {
                        PersistentPendingInstallUpdate.Reset(ApplicationInfo, selfUpdatePackages, catalogUri);
                    }
                    else {
                        PersistentPendingInstallUpdate.Update(selfUpdatePackages, catalogUri);
                    }

                    // Each self-update gets SelfUpdatePending here. It is installed by a later
                    // Apply call, which finds it in the pending store and takes the branch above.
                    foreach (var selfUpdatePackage in selfUpdatePackages) {
                        var updateMessage = "Pending self-update installation '" + selfUpdatePackage.Name +
                                            "', will get installed in sometime";
                        _Logger.Info(updateMessage);
                        _Logger.ActivityNormal(ApplicationName, updateMessage);

                        applyResults.Add(new ExtensibleUpdateComponentApplyResult(
                            ExtensibleApplyResultCode.SelfUpdatePending, selfUpdatePackage));
                    }
                }
            }
            else {
                var selfUpdatePackagesFoundMessage = "Found [0] self-update packages";
                _Logger.Info(selfUpdatePackagesFoundMessage);
                _Logger.ActivityNormal(ApplicationName, selfUpdatePackagesFoundMessage);
            }

            //Separate plugin packages and install them
            if (globalPluginManager != null) {
                //Install plugin packages
                var pluginPackages =
                    packages.Where(update => update.PluginId.HasValue)
                        .ToList();
                // Plugin packages run only when a plugin manager is passed; every later stage
                // leaves out any package with a PluginId.
                if (pluginPackages.Count > 0) {
                    var pluginResults = InstallPluginUpdates(pluginPackages, globalPluginManager, cancellationToken);
                    applyResults.AddRange(pluginResults);
                }
            }

            //After fetching, process device driver packages first.
            var installableUpdates = packages.Where(update =>
                    !update.HasDependency && !update.IsDependency && update.ComponentType != ComponentType.Bios &&
                    !update.PluginId.HasValue)
                .ToList();
            // Plain packages exclude plugin and BIOS packages and any package that has or is a
            // dependency. They install as one batch, ordered by SortOrder and then by ReleaseId.
            if (installableUpdates.Count > 0) {
                var otherPackagesResults = Install(
                    installableUpdates.OrderBy(pkg => pkg.SortOrder).ThenBy(pkg => pkg.ReleaseId).ToList(),
                    cancellationToken, isCustomCatalogUsed, isNMinusOneIndexCatalogUsed, false, true);
                applyResults.AddRange(otherPackagesResults);
            }

            //Process the dependency soft packages next.
            var dependencyUpdates = GetDependencyUpdatesToInstall(packages);
            // GetDependencyUpdatesToInstall pairs each package with an install order, and each
            // order from 0 to the highest installs as one batch before the next. Example: orders
            // {A: 0, B: 1, C: 1} install A first, then B and C together, sorted by SortOrder and
            // ReleaseId.
            if (dependencyUpdates != null && dependencyUpdates.Count > 0) {
                var maxOrder = dependencyUpdates.Max(order => order.Value);

                // Orders below 0 are never reached by this loop, and an order with no packages is
                // skipped by the count check.
                for (var installOrder = 0; installOrder <= maxOrder; installOrder++) {
                    var currentUpdateOrderPackagesList = dependencyUpdates
                        .Where(installOrderValue => installOrderValue.Value == installOrder)
                        .Select(package => package.Key).ToList();

                    if (currentUpdateOrderPackagesList.Count > 0) {
                        var currentUpdateOrderPackageResults = Install(
                            currentUpdateOrderPackagesList.OrderBy(pkg => pkg.SortOrder).ThenBy(pkg => pkg.ReleaseId)
                                .ToList(),
                            cancellationToken, isCustomCatalogUsed, isNMinusOneIndexCatalogUsed, false, true);
                        applyResults.AddRange(currentUpdateOrderPackageResults);
                    }
                }
            }

            // BIOS packages install last and are the only stage passed the BitLocker suspension
            // request.
            var biosUpdates = packages.Where(update => update.ComponentType == ComponentType.Bios && !update.PluginId.HasValue).ToList();
            if (biosUpdates.Count > 0) {
                var biosPackagesResults = Install(biosUpdates, cancellationToken, isCustomCatalogUsed, isNMinusOneIndexCatalogUsed, isBitLockerSuspensionRequested, true);
                applyResults.AddRange(biosPackagesResults);
            }

            //Packages still without a result after installation
            var incompletePackages = packages.Except(applyResults.Select(result => result.UpdateComponent))
                .Where(update => !update.PluginId.HasValue)
                .ToList();
            // Each non-plugin package whose component matches no result collected so far is marked
            // InstallationIncomplete. An example is a dependency package that
            // GetDependencyUpdatesToInstall did not return.
            foreach (var incompletePackage in incompletePackages) {
                var driverUpdateMessage = "Pending installation '" + incompletePackage.Name +
                                          "', will get installed after reboot'";
                _Logger.Info(driverUpdateMessage);
                _Logger.ActivityNormal(ApplicationName, driverUpdateMessage);

                applyResults.Add(new ExtensibleUpdateComponentApplyResult(
                    ExtensibleApplyResultCode.InstallationIncomplete, incompletePackage));
            }

            // The incomplete packages are persisted for a later run. An empty store is reset with
            // the application info, otherwise they are merged in, even when the list is empty.
            if (PersistentPendingInstallUpdate.IsEmpty) {
                PersistentPendingInstallUpdate.Reset(ApplicationInfo, incompletePackages, catalogUri);
            }
            else {
                PersistentPendingInstallUpdate.Update(incompletePackages, catalogUri);
            }

            // The reboot flag is true if ApplyResultCodeUnit judges any collected result code as
            // requiring a reboot.
            return new ExtendedUpdatesApplyResult(applyResults, validationScanResults,
                applyResults.Any(item => new ApplyResultCodeUnit(item.Code).IsRebootRequired));
        }
    }
}
