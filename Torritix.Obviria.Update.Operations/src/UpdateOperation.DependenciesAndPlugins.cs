/*
 * Decides which dependency packages to install and in what order, installs updates delivered
 * through plugins, reports installed self-updates to telemetry, and checks downloaded plugin files
 * against their hashes. GetDependencyUpdatesToInstall picks the root package of each dependency
 * chain and hands it to the recursive GetDependencyUpdatesForCurrentRun, which follows RequiredBy
 * links and numbers packages by depth. InstallPluginUpdates reads cached applicability data and
 * matches packages to plugins by plugin id. For each package it tells the plugin which files are
 * downloaded, runs the plugin's update, and records a result. Progress counters _CurrentPackage
 * and _TotalPackage and the operation request are shared with the rest of the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Torritix.Obviria.ServiceShell.Logger;
using Torritix.Obviria.Update.Operations.Domain;
using Torritix.Obviria.UpdateTelemetry.Platinum;
using Torritix.Obviria.UserActivityMonitor;
using Torritix.Obviria.UserSettings.Configuration;
using Torritix.Obviria.Verification;
using System.Text;
using System.IO;
using System.Threading.Tasks;
using Torritix.Obviria.Update.Custom;
using Torritix.Obviria.Update.Plugin;
using ResponseItemInfo = Torritix.Obviria.Update.Custom.ResponseItemInfo;
using ResponseState = Torritix.Obviria.Update.Custom.ResponseState;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.ServiceShell.Proxy;
using Constants = Torritix.Obviria.UserSettings.Configuration.Constants;

namespace Torritix.Obviria.Update.Operations
{
    abstract internal partial class UpdateOperation : Operation
    {
        /// <summary>
        /// Returns each package to install mapped to its install order, where 0 marks a chain root
        /// and higher numbers come later in that root's chain. A null list throws, and an empty
        /// list yields an empty dictionary.
        /// </summary>
        private Dictionary<TorritixUpdatePackageInfo, int> GetDependencyUpdatesToInstall(List<TorritixUpdatePackageInfo> updatePackages)
        {
            if (updatePackages == null)
                throw new ArgumentNullException("updatePackages", "Invalid update package list");

            var updates = new Dictionary<TorritixUpdatePackageInfo, int>();
            if (updatePackages.Count == 0) return updates;

            // Taken together, the filters keep only packages that are dependencies themselves,
            // have no dependency of their own and are not BIOS components. These are the roots
            // from which chains are followed.
            var dependencyChainParentUpdates = updatePackages
                .Where(update => update.HasDependency || update.IsDependency)
                .Where(update => update.ComponentType != ComponentType.Bios).ToList()
                .Where(update => update.IsDependency)
                .Where(update => !update.HasDependency).ToList();

            if (dependencyChainParentUpdates.Count > 0)
            {
                // Build the required dependency list and the install sequence is based on the dependency chain    
                foreach (var update in dependencyChainParentUpdates)
                {
                    // counter and the chain dictionary are created fresh for every root, so
                    // numbering restarts at 1 below each root.
                    var counter = 1;
                    var prrentDependencyChainPackage = new Dictionary<TorritixUpdatePackageInfo, int>();
                    // Dictionary.Add throws ArgumentException if this package is already a key
                    // from an earlier root's chain.
                    updates.Add(update,0);
                    _Logger.Debug("The update " + update.ReleaseId + " is added for installation, and its install order is 0");

                    // build the chained dependencies for the required parent dependency updates (if any updates are published for the required dependency.
                    if (!update.IsRebootRequiredToContinue)
                    {
                        // Example: root R has order 0. If R is required by A and B, and B is
                        // required by C, the walk yields A:1, B:1 and C:2, and those entries are
                        // then merged into updates.
                        GetDependencyUpdatesForCurrentRun(update, updatePackages, ref prrentDependencyChainPackage, ref counter);
                        if(prrentDependencyChainPackage != null && prrentDependencyChainPackage.Count > 0)
                        {
                            // Rebuilding the dictionary merges this root's chain into the result. A
                            // package already reached from an earlier root keeps the order it got there.
                            updates = updates.Concat(prrentDependencyChainPackage.Where(updatePkg => !updates.ContainsKey(updatePkg.Key))).ToDictionary(updatePkg => updatePkg.Key, updateInstallOrder => updateInstallOrder.Value);
                        }
                    }
                }
            }
            return updates;
        }

        /// <summary>
        /// Depth-first walk. Each package whose Identifier appears in node's RequiredBy is added
        /// with the current counter value. If that package is itself required by others, counter is
        /// incremented and the walk recurses into it. counter is passed by ref and never
        /// decremented, so an increment made for one branch carries over to later siblings. For
        /// example, if A is required by X, then A gets 1, X gets 2, and a later sibling B also gets
        /// 2.
        /// </summary>
        private void GetDependencyUpdatesForCurrentRun(TorritixUpdatePackageInfo node, List<TorritixUpdatePackageInfo> updatePackages, ref Dictionary<TorritixUpdatePackageInfo, int> updates, ref int counter)
        {

            // The null-conditional chain ends the recursion when node, its Dependencies or its
            // RequiredBy list is null, or when RequiredBy is empty.
            if (node?.Dependencies?.RequiredBy?.Count > 0)
            {
                var parentDependencyPackages = updatePackages
                .Where(updatePkg => node.Dependencies.RequiredBy.Any(parentDepComponent => parentDepComponent == updatePkg.Identifier)).ToList();

                if (parentDependencyPackages.Count > 0)
                {
                    foreach (var parentDepPackage in parentDependencyPackages)
                    {
                        // A package that needs a reboot to continue is left out, together with
                        // everything reached only through it.
                        if (!parentDepPackage.IsRebootRequiredToContinue)
                        {
                            // The package is looked up again by ReleaseId. The first list entry
                            // with that ReleaseId is the one that gets added and recursed into.
                            var parentDepUpdatePackage = updatePackages.FirstOrDefault(update => update.ReleaseId == parentDepPackage.ReleaseId);
                            if (parentDepUpdatePackage != null)
                            {
                                // When a package is reachable along several paths, ContainsKey
                                // keeps the first order it received. The recursion below still
                                // runs for it.
                                if (!updates.ContainsKey(parentDepUpdatePackage))
                                {
                                    updates.Add(parentDepUpdatePackage, counter);
                                    _Logger.Debug(string.Format("The update {0} is added for installation, and its install order is {1}", parentDepUpdatePackage.ReleaseId, counter));
                                }

                                if (parentDepPackage.Dependencies?.RequiredBy?.Count > 0)
                                {
                                    counter++;
                                    GetDependencyUpdatesForCurrentRun(parentDepUpdatePackage, updatePackages, ref updates, ref counter);
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns one result per package processed, or an empty list when no applicability data is
        /// cached. Plugins come from the global manager and, when present, from the cached local
        /// manager. Each plugin's packages are matched by PluginId. For each package the plugin is
        /// told which files are downloaded, user activity and cancellation are checked, and then
        /// the plugin's UpdateAsync runs unless demo or test mode is on.
        /// </summary>
        private List<ExtensibleUpdateComponentApplyResult> InstallPluginUpdates(List<TorritixUpdatePackageInfo> packages, PluginManager globalPluginManager, CancellationToken cancellationToken)
        {
            List<ExtensibleUpdateComponentApplyResult> results = new List<ExtensibleUpdateComponentApplyResult>();
            // Holds the ids of plugins whose update succeeded. If the same plugin id appears again
            // later in the combined list, it is skipped rather than installed twice.
            List<Guid> succeededPluginIdList = new List<Guid>();

            ApplicabilityCacheData appEvalResult = ApplicabilityCachesManager.GetCacheInstance(CacheCatalogType.Pdk).GetData();
            // Tracks the package currently being processed, so the outer catch can attach a Failed
            // result to it. Before the first package is reached, it is an empty instance.
            TorritixUpdatePackageInfo updatePkgInfo = new TorritixUpdatePackageInfo();

            if (appEvalResult != null)
            {
                IEnumerable<PluginHood> applicablePluginList;

                if (appEvalResult.LocalPluginManager != null)
                {
                    applicablePluginList = globalPluginManager.PluginHoodList.Concat(appEvalResult.LocalPluginManager.PluginHoodList);
                }
                else
                {
                    applicablePluginList = globalPluginManager.PluginHoodList;
                }

                foreach (PluginHood pluginHood in applicablePluginList)
                {
                    try
                    {
                        if (succeededPluginIdList.Contains(pluginHood.Plugin.UniqueID))
                        {
                            _Logger.Debug(string.Format("Plugin with UniqueID {0} is already installed", pluginHood.Plugin.UniqueID));
                            continue;
                        }

                        // Declared per plugin. Once a scheduled run finds user activity, every
                        // remaining package of this plugin gets the same deferred result without
                        // checking again.
                        bool userActivityCheck = false;
                        UserActivity userActivity = new UserActivity();
                        // result is passed by ref to IsUserActivityInProgress, and the value that
                        // call leaves in it is what deferred packages report.
                        ExtensibleApplyResultCode result = (ExtensibleApplyResultCode)(-1);

                        foreach (var pkg in packages.Where(item => item.PluginId.Equals(pluginHood.Plugin.UniqueID)))
                        {
                            updatePkgInfo = pkg;
                            List<ResponseItemInfo> responseList = new List<ResponseItemInfo>();
                            Dictionary<Guid, ComponentRequestInfo> cache = appEvalResult.ComponentRequestInfoDictionary;

                            // The indexer throws KeyNotFoundException when no request info is
                            // cached for the plugin, and PluginId.Value throws when PluginId is
                            // null. Either exception reaches the outer catch and becomes a Failed
                            // result.
                            ComponentRequestGroupInfo requestGroup = cache[pkg.PluginId.Value].GetGroup(pkg.Identifier);

                            foreach (ComponentRequestItemInfo requestItem in requestGroup.RequestItemList)
                            {
                                ResponseState responseState = ResponseState.UnableToDownload;
                                // A file counts as downloaded only when the request item validates
                                // against the plugin context and the file exists on disk.
                                // Otherwise the plugin is told the file could not be downloaded.
                                if (requestItem.IsValid(pluginHood.PluginContext) && File.Exists(requestItem.FilePathName))
                                {
                                    responseState = ResponseState.Downloaded;
                                }

                                ResponseItemInfo responseItem = requestItem.ToResponseItemInfoWithValidation(pluginHood.PluginContext, responseState);
                                responseList.Add(responseItem);

                                // A failure in the plugin's state-change handler is logged, and
                                // the remaining items are still reported.
                                try
                                {
                                    pluginHood.PluginContext.OnStateChanged(new StateChangedEventArgs(HostStage.DownloadComplete, responseItem));
                                }
                                catch (Exception ex)
                                {
                                    _Logger.Info("Exception occurred while updating plugin state change event.");
                                    _Logger.Error(ex.Message, ex);
                                }
                            }

                            // _CurrentPackage is post-incremented, so the stage shows the count
                            // from before this package, and the shared counter advances once for
                            // each package that reaches this point.
                            UpdateStage(_CurrentPackage++, _TotalPackage, requestGroup.Name, 0L, false, requestGroup.ReleaseId);

                            // Check user activity
                            var extendedParameters = ((UpdatesApplyRequest)OperationRequest).ExtendedParameters;
                            var isScheduledUpdateAction = (bool?)ExtendedParameters.GetValidExtendedParameter("IS_SCHEDULED_ACTION", extendedParameters) == true;
                            var forceUpdate = (bool?)ExtendedParameters.GetValidExtendedParameter("FORCEUPDATE", extendedParameters) == true;

                            if (userActivityCheck)
                            {
                                results.Add(new ExtensibleUpdateComponentApplyResult(result, pkg));
                                continue;
                            }

                            // While the command-line client process is running, activity is
                            // checked for every package, with forceUpdate passed through. A
                            // package found busy is deferred without setting userActivityCheck.
                            if (Constants.Client.IsDCUCLIClientProcessRunning())
                            {
                                if (userActivity.IsUserActivityInProgress(ref result, forceUpdate))
                                {
                                    _Logger.Info($"{result}, operation will continue after the user activity is over");

                                    results.Add(new ExtensibleUpdateComponentApplyResult(result, pkg));
                                    continue;
                                }
                            }
                            else if (isScheduledUpdateAction && userActivity.IsUserActivityInProgress(ref result, false))
                            {
                                // In the other path only scheduled actions check activity, and
                                // they never force. From here on, this plugin's remaining packages
                                // are deferred.
                                userActivityCheck = true;

                                _Logger.Info($"{result}, AutoUpdate will continue after the user activity is over.");

                                results.Add(new ExtensibleUpdateComponentApplyResult(result, pkg));
                                continue;
                            }

                            // Cancellation is checked before each install. A cancellation
                            // requested part-way through a plugin therefore records a Canceled
                            // result for each of its remaining packages.
                            if (cancellationToken.IsCancellationRequested)
                            {
                                string message = "Operation canceled by user. Plugin update '" +
                                                    requestGroup.Name + "' will not be installed";
                                _Logger.ActivityNormal(ApplicationName, message);
                                _Logger.Info(message);

                                results.Add(new ExtensibleUpdateComponentApplyResult(ExtensibleApplyResultCode.Canceled, pkg));
                                continue;
                            }

                            _Logger.Info(string.Format("Installing {0} files for Plugin update '{1}'",
                                requestGroup.RequestItemList.Count, requestGroup.Name));

                            _Logger.ActivityNormal(ApplicationName,
                                string.Format("Installing {0} files for Plugin update '{1}'",
                                    requestGroup.RequestItemList.Count, requestGroup.Name));

                            // In demo or test mode no plugin code runs and the package is recorded
                            // as Success. Its plugin id is not added to succeededPluginIdList.
                            if (ServiceCfg.DemoMode.IsEnabled || MiscSettings.Test.TestMode)
                            {
                                _Logger.Debug(
                                    string.Format(
                                        "Demo Mode: Skipping installation of the {0} files for Plugin update '{1}' because we are in demo mode",
                                        requestGroup.RequestItemList.Count, requestGroup.Name));

                                results.Add(new ExtensibleUpdateComponentApplyResult(ExtensibleApplyResultCode.Success, pkg));
                            }
                            else
                            {
                                try
                                {
                                    var progress = new MarshalProgress<UpdateProgressInfo>();
                                    Task<ResultInfo> pluginUpdateResult = pluginHood.Plugin.UpdateAsync(
                                        new ResponseInfo(responseList.AsReadOnly()),
                                        progress, cancellationToken);
                                    // Reading Result blocks until the plugin's task finishes. Any
                                    // exception from the task then arrives wrapped in an
                                    // AggregateException, which is handled below.
                                    if (pluginUpdateResult.Result.RebootSystem)
                                    {
                                        string message =
                                            string.Format(
                                                "Installed (requires reboot) {0} files for Plugin - '{1}' Pluginid - '{2}' Group - '{3}' Groupid - '{4}'",
                                                requestGroup.RequestItemList.Count, pkg.Description, pkg.PluginId, requestGroup.Description,
                                                requestGroup.UniqueID);
                                        _Logger.Info(message);

                                        _Logger.ActivityNormal(ApplicationName, message);

                                        results.Add(new ExtensibleUpdateComponentApplyResult(ExtensibleApplyResultCode.SuccessRebootRequired, pkg));
                                        succeededPluginIdList.Add(pkg.PluginId.GetValueOrDefault());
                                    }
                                    else
                                    {
                                        string message =
                                            string.Format(
                                                "Installed {0} files for Plugin - '{1}' Pluginid - '{2}' Group - '{3}' Groupid - '{4}'",
                                                requestGroup.RequestItemList.Count, pkg.Description, pkg.PluginId, requestGroup.Description,
                                                requestGroup.UniqueID);
                                        _Logger.Info(message);

                                        _Logger.ActivityNormal(ApplicationName, message);

                                        results.Add(new ExtensibleUpdateComponentApplyResult(ExtensibleApplyResultCode.Success, pkg));
                                        succeededPluginIdList.Add(pkg.PluginId.GetValueOrDefault());
                                    }
                                }
                                catch (AggregateException an)
                                {
                                    // Only a cancellation that surfaces through the task is
                                    // recorded as Canceled. Any other failure is rethrown to the
                                    // outer catch.
                                    if (an.InnerException is TaskCanceledException)
                                    {
                                        string message = "Operation canceled by user. Plugin update '" +
                                                              requestGroup.Name + "' will not be installed";
                                        _Logger.ActivityNormal(ApplicationName, message);
                                        _Logger.Info(message);

                                        results.Add(new ExtensibleUpdateComponentApplyResult(ExtensibleApplyResultCode.Canceled, pkg));
                                    }
                                    else
                                    {
                                        throw;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // Any exception ends processing of this plugin's remaining packages and
                        // records one Failed result for updatePkgInfo. That is the package being
                        // processed when the exception was thrown, or the empty instance if none
                        // had started.
                        _Logger.Info(string.Format("### Exception of type {0} was thrown ###\r\n{1}", exception.GetType().FullName, exception));
                        results.Add(new ExtensibleUpdateComponentApplyResult(ExtensibleApplyResultCode.Failed, updatePkgInfo));
                        continue;
                    }
                }

            }
            return results;
        }

        /// <summary>
        /// When telemetry consent is given, sends an install-completed telemetry event for each
        /// update in updatesList and then clears the stored self-update data. Without consent it
        /// returns before sending anything and before the clear, so the stored data is kept.
        /// </summary>
        public void SendTelemetryEventsForInstalledSelfUpdates(List<TorritixUpdatePackageInfo> updatesList, bool isCustomCatalogUsed, bool isNMinusOneIndexCatalogUsed)
        {
            // The application's own consent value takes precedence, and the user setting is used
            // only when that value is null.
            var telemetryConsent = ApplicationInfo.TelemetryConsent ?? Settings.General.UserConsent;
            var customCatalogUsed = isCustomCatalogUsed ? "Yes" : "No";
            var nMinusOneIndexCatalogUsed = isNMinusOneIndexCatalogUsed ? "Yes" : "No";

            _Logger.Info($"Torritix Improvement Program Participation: {telemetryConsent}");
            if (!telemetryConsent) return;

            _Logger.Info("customCatalogUsed: " + customCatalogUsed);
            _Logger.Info("nMinusOneIndexCatalogUsed : " + nMinusOneIndexCatalogUsed);

            // The eventing object is disposed at the end of the using block, before the stored
            // self-update data is cleared.
            using (var platinumEventing = new PlatinumEventing(ApplicationName, ApplicationVersion, Settings.General.TelemetryHoldingDirectory, ProxySelector.GetAutoSelectedWebProxy(new Uri("https://tm-sdk.platinumai.net"), null), telemetryConsent, 60))
            {
                var deviceId = InventoryDomain.GetSystemId();
                var selfUpdateDataList = SelfUpdateDataOperations.Get();

                foreach (var update in updatesList)
                {
                    // When stored self-update data exists, an event is sent only for updates with
                    // a matching ReleaseId, and it carries their execution arguments. When none is
                    // stored, every update is reported with placeholder values.
                    if (selfUpdateDataList != null)
                    {
                        var selfUpdateData = selfUpdateDataList.SelfUpdatePackages.Find(package =>
                            package.ReleaseId.Equals(update.ReleaseId));
                        if (selfUpdateData != null)
                        {
                            platinumEventing.SendUpdateCompletedEvent(TELEMETRY_INFORMATION_UNAVAILABLE, update.ComponentType.Name, update.ReleaseId,
                            TELEMETRY_INFORMATION_UNAVAILABLE, TELEMETRY_EVENT_INSTALLSUCCESSCODE, customCatalogUsed, deviceId, nMinusOneIndexCatalogUsed,
                                selfUpdateData.ExecutionArguments, TELEMETRY_INFORMATION_UNAVAILABLE);
                        }
                    }
                    else
                    {
                        platinumEventing.SendUpdateCompletedEvent(TELEMETRY_INFORMATION_UNAVAILABLE, update.ComponentType.Name, update.ReleaseId,
                            TELEMETRY_INFORMATION_UNAVAILABLE, TELEMETRY_EVENT_INSTALLSUCCESSCODE, customCatalogUsed, deviceId, nMinusOneIndexCatalogUsed,
                            TELEMETRY_INFORMATION_UNAVAILABLE, TELEMETRY_INFORMATION_UNAVAILABLE);
                    }

                    // Runs for every update, whichever telemetry branch was taken. Enum.Parse
                    // throws ArgumentException when the component type name is not an
                    // EventComponentType member, which stops the loop and skips the clear.
                    PlatformUpdateEventsProvider.Update_UpdateEventsWmiClass(update.ReleaseId, (Int32)Enum.Parse(typeof(EventComponentType), update.ComponentType.Name), Convert.ToInt32(EventType.UpdateCompletion), Convert.ToInt32(TELEMETRY_EVENT_INSTALLSUCCESSCODE));
                }
            }
            SelfUpdateDataOperations.Clear();
        }

        /// <summary>
        /// Returns true only when the item carries hash data and the file's hash matches it. A
        /// missing hash, a mismatch or any exception returns false and tries to delete the file.
        /// </summary>
        protected bool VerifyPluginDownload(ComponentRequestItemInfo itemInfo)
        {
            bool isVerificationSucceeded = true;

            _Logger.Info("Verifying check sum: " + itemInfo.FilePathName);
            try
            {
                StringBuilder sbCheckSum = new StringBuilder();

                if (itemInfo.Hash?.Data != null)
                {
                    // Each byte becomes two uppercase hex digits, so the bytes 0x0A and 0xFF give
                    // "0AFF".
                    foreach (var checkSumByte in itemInfo.Hash.Data)
                    {
                        sbCheckSum.Append(checkSumByte.ToString("X2"));
                    }
                }

                // The null test comes first, so short-circuit evaluation keeps Hash.AlgorithmName
                // from being read when there is no hash data.
                if (itemInfo.Hash?.Data == null || !VerificationProvider.VerifyHash(itemInfo.FilePathName, sbCheckSum.ToString(), Updates.MapHash(itemInfo.Hash.AlgorithmName)))
                {

                    _Logger.Warn(string.Format("Plugin file '{0}' has invalid check sum [{1}] [{2}]", itemInfo.FilePathName, itemInfo.Hash?.AlgorithmName.ToString(), sbCheckSum));
                    _Logger.ActivityNormal(ApplicationName, "Plugin file '" + itemInfo.FilePathName + "' has invalid check sum.");

                    isVerificationSucceeded = false;

                    Updates.TryDeleteFile(itemInfo.FilePathName);
                }
                else
                {
                    _Logger.Info("Verified the check sum: " + itemInfo.FilePathName);
                }
            }
            catch (Exception ex)
            {
                // Only the stack trace is logged here, not the exception message.
                _Logger.Error("Error verifying plugin file '" + itemInfo.FilePathName + "', [" + ex.StackTrace + "]");
                Updates.TryDeleteFile(itemInfo.FilePathName);
                isVerificationSucceeded = false;
            }

            return isVerificationSucceeded;
        }
    }
}
