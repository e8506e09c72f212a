/*
 * Runs the applicability scans that decide which PDK, plugin and ISV updates apply to this system,
 * and checks a caller's requested updates against a new scan. Each scan walks the progress stages
 * CatalogRetrieval, InventoryRetrieval and ApplicabilityChecking in that order: the catalog is
 * resolved first, then the inventory file is collected for that catalog, then a LegacyDcuConfig
 * built from both feeds the Applicability calls. GetNewScanResults writes its outcome into an
 * ExtendedApplicableUpdatesData rather than returning it, and it also writes the applicability
 * cache, the BKC settings in ServiceCfg and the BKC history. ISV results are read from or written
 * to their own cache instance, and the validation methods compare the caller's list against these
 * scan results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Obviria.Update.Operations.Domain;
using Torritix.Obviria.Update.Operations.Domain.DUP;
using Torritix.Obviria.Update.Operations.Domain.LegacyDCU.UpdatesAnalyzer;
using Torritix.Obviria.Update.Operations.Domain.LegacyDCU.UpdatesAnalyzer.UpdateObjects;
using Torritix.Obviria.Update.Operations.Domain.Models;
using Torritix.Obviria.Update.Plugin;
using Torritix.Obviria.ServiceShell.Logger;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.UserSettings.Configuration;
using Torritix.Obviria.UserSettings.Configuration.Constants;
using Newtonsoft.Json;

namespace Torritix.Obviria.Update.Operations
{
    internal abstract partial class UpdateOperation : Operation
    {
        #region Methods

        /// <summary>
        /// Fills results in place instead of returning a list. Most exits set a scan result code;
        /// the missing-catalog exit leaves that to SetNoCatalogResult. It first exits
        /// CatalogRetrieval without entering it, so the caller must already have entered that stage
        /// and loaded inventoryComponent and catalogInfo (unless systemId is empty, which makes it
        /// reload them). ApplicabilityChecking is always left through the finally block, even when
        /// an exception is thrown.
        /// </summary>
        private void GetNewScanResults(ExtendedApplicableUpdatesData results, UpdateOperationType updateOperationType,
        string applicationName, PluginManager globalPluginManager, CancellationToken cancellationToken,
        bool skipStageProcessing, string apiCatalogLocation, CatalogInfo catalogInfo,
        PdkCatalog inventoryComponent, string systemId, ApplicabilityCache cache, ApplicabilityCacheConfig cacheConfig, Dictionary<string,object> extendedParameters = null)
        {
            List<TorritixUpdatePackageInfo> torritixUpdatePackageInfoList = new List<TorritixUpdatePackageInfo>();
            // A missing or null extended parameter counts as false through the null-coalescing
            // operator. The cast unboxes to bool?, so any value stored under these keys must be a
            // boxed bool or null.
            bool forceScan = ((bool?)ExtendedParameters.GetValidExtendedParameter("FORCE", extendedParameters)) ?? false;
            bool retryFailed = ((bool?)ExtendedParameters.GetValidExtendedParameter("RETRYFAILED", extendedParameters)) ?? false;

            _Logger.Info(string.Format("Force Scan: {0}", forceScan));
            _Logger.Info(string.Format("Scanning for previously failed updates: {0}", retryFailed));

            // The inventory collector is aligned with the loaded catalog before the catalog stage
            // closes, because the inventory collected next depends on it.
            UpdateInventoryCollectorFromCatalog(cancellationToken, inventoryComponent);

            ExitStage(ProgressStage.CatalogRetrieval, skipStageProcessing);

            AbortIfCanceled(cancellationToken);
            EnterStage(ProgressStage.InventoryRetrieval, null, skipStageProcessing);
            // The lambda routes progress from inventory collection into the current stage, so
            // progress reporting stays inside InventoryRetrieval until it is exited just below.
            string inventoryXmlFile = GetInventoryFilePath(cancellationToken, progress => UpdateStage(progress), inventoryComponent);
            ExitStage(ProgressStage.InventoryRetrieval, skipStageProcessing);
            if (string.IsNullOrEmpty(inventoryXmlFile))
            {
                // Without an inventory file no applicability check is possible. The result code
                // records the collection failure, and the ApplicabilityChecking stage is then
                // entered and exited at once so progress still passes through every stage.
                results.SetScanResultCode(ExtendedApplicableUpdatesData.ScanReturnCodes.InventoryComponentCollectionFailure);
                // No updates will be found when the inventory file is unavailable, so simulate completing the remaining stages
                EnterStage(ProgressStage.ApplicabilityChecking, null, skipStageProcessing);
                ExitStage(ProgressStage.ApplicabilityChecking, skipStageProcessing);
                return;
            }

            AbortIfCanceled(cancellationToken);
            EnterStage(ProgressStage.ApplicabilityChecking, null, skipStageProcessing);
            // The try starts after EnterStage, so each return and exception below, including the
            // ArgumentOutOfRangeException from the switch, still runs the matching ExitStage in
            // the finally block.
            try
            {
                // An empty systemId means the caller did not resolve the catalog for a specific
                // system. The ID is looked up here, and catalogInfo and inventoryComponent are
                // reloaded for it, overwriting the values that were passed in.
                if (string.IsNullOrEmpty(systemId))
                {
                    // Failing to find the ID is final: SystemIdNotFound is recorded and no catalog
                    // lookup is attempted.
                    systemId = InventoryDomain.GetSystemId();
                    if (string.IsNullOrEmpty(systemId))
                    {
                        _Logger.Error("Unable to determine system ID by any means possible.");
                        results.SetScanResultCode(ExtendedApplicableUpdatesData.ScanReturnCodes.SystemIdNotFound);
                        return;
                    }
                    catalogInfo = CatalogDomain.GetSystemCatalogInfo(results, applicationName, ProxyInfo, cancellationToken, apiCatalogLocation, InventoryDomain.IsDefaultSourceLocation, systemId, out inventoryComponent);
                }
                // A null catalogInfo can come from the caller or from the reload above, and both
                // cases are handled by SetNoCatalogResult.
                if (catalogInfo == null)
                {
                    //may not be ready for the validation or error is present in results
                    SetNoCatalogResult(results, systemId);
                    return;
                }

                // Downloads cannot be located without a base URI, so a null value ends the scan.
                // The diagnostic message, the BaseLocationNotFound code and the catalog-load
                // auxiliary flag are all written to results.
                Uri baseLocation = CatalogDomain.ComputeBaseLocationURI(catalogInfo);
                if (baseLocation == null)
                {
                    const string message = "The base location for updates could not be determined.";
                    _Logger.Error(message);
                    results.AddDiagnosticMessage(message);
                    results.SetScanResultCode(ExtendedApplicableUpdatesData.ScanReturnCodes.BaseLocationNotFound);

                    results.SetScanAuxiliaryFlags(ExtendedApplicableUpdatesData.AuxiliaryScanCodes.CatalogLoadFailedCheckLogs);
                    return;
                }

                LegacyDcuConfig config;
                // Only the two PDK operation types have a config builder. Both builders receive
                // the same inputs and can also write to results.
                switch (updateOperationType)
                {
                    case UpdateOperationType.GetPdkUpdates:
                        config = GetPdkConfig(results, ProxyInfo, inventoryXmlFile, baseLocation, catalogInfo);
                        break;
                    case UpdateOperationType.GetPdkUpdatesIgnoreCustomLists:
                        config = GetPdkIgnoreCustomListsConfig(results, ProxyInfo, inventoryXmlFile, baseLocation, catalogInfo);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(updateOperationType), updateOperationType, null);
                }

                // The list built here is the base result. Plugin updates and, later, retry
                // candidates are appended to this same list object.
                torritixUpdatePackageInfoList = GetPdkUpdates(config);

                PluginManager localPluginManager = null;
                Dictionary<Guid, ComponentRequestInfo> pluginRequestInfo = null;
                // Plugin updates are evaluated only for a PDK catalog. For other catalogs a new
                // Local-group PluginManager is created without calling LoadAsync, so the cache
                // data written below holds a non-null manager.
                if (config.CatalogType == ClientCatalogType.Pdk)
                {
                    // A null manager means a plugin load that timed out or failed. In that case
                    // plugin updates are skipped and no error is raised.
                    localPluginManager = GetLocalPluginManager(cache, forceScan);
                    if (localPluginManager != null)
                    {
                        List<TorritixUpdatePackageInfo> pluginUpdates = GetPluginUpdates(globalPluginManager, localPluginManager, cancellationToken, out pluginRequestInfo);
                        _Logger.Info(pluginUpdates != null ? $"Found {pluginUpdates.Count} plugin updates." : "No plugin updates found.");
                        // A null plugin result is treated as an empty list, so AddRange never
                        // receives null.
                        torritixUpdatePackageInfoList.AddRange(pluginUpdates ?? new List<TorritixUpdatePackageInfo>());
                    }
                    else
                    {
                        _Logger.Info("Skipped processing plugin updates.");
                    }
                }
                else
                {
                    _Logger.Info("No plugin updates evaluated, as this is not a PDK catalog.");
                    localPluginManager = new PluginManager(PluginGroup.Local);
                }

                // The BKC flag is read from CatalogDomain after the catalog work above, and the
                // same value is used for the cache, ServiceCfg and results.
                bool isBkcActive = CatalogDomain.isBkcCompliant;
                
                //cache values for next validation
                if (!InventoryCollector.IsRemediationParametersSet() && 
                    !retryFailed && 
                    !InventoryCollector.IsComponentIdParameterSet())
                {

                    List<TorritixUpdatePackageInfo> deserializedUpToDateList = new List<TorritixUpdatePackageInfo>();
                    // Up-to-date and failed entries come from the analyzer as JSON strings. They
                    // are deserialized into TorritixUpdatePackageInfo objects so the cache stores
                    // typed objects.
                    List<string> upToDateList = config.Results.GetUpToDateTorritixUpdatePackageInfoList();
                    if (upToDateList.Count > 0)
                    {
                        foreach (var item in upToDateList)
                        {
                            deserializedUpToDateList.Add(JsonConvert.DeserializeObject<TorritixUpdatePackageInfo>(item));
                        }
                    }

                    List<TorritixUpdatePackageInfo> deserializedFailedList = new List<TorritixUpdatePackageInfo>();
                    List<string> failedList = config.Results.GetFailedTorritixUpdatePackageInfoList();
                    // A null or empty failed list leaves deserializedFailedList empty, so the
                    // cache always receives a list.
                    if (failedList?.Count > 0)
                    {
                        foreach (var item in failedList)
                        {
                            deserializedFailedList.Add(JsonConvert.DeserializeObject<TorritixUpdatePackageInfo>(item));
                        }
                    }

                    // The catalog hash and source path stored with the data are the values a later
                    // run can compare against its current catalog. numberOfDays takes the
                    // ExcludeUpdatesFromLastNDays setting for a DCU client; for any other client
                    // it is the string "0". The updates argument is the same list object that is
                    // passed to results later in this method.
                    var data = new ApplicabilityCacheData(catalogChecksum: catalogInfo.CatalogFileHash,
                                                          catalogLocation: catalogInfo.SourceCatalogPath,
                                                          updates: torritixUpdatePackageInfoList,
                                                          localPluginManager: localPluginManager,
                                                          pluginRequestInfo: pluginRequestInfo,
                                                          isBkcCompliant: isBkcActive,
                                                          upToDateUpdates: deserializedUpToDateList,
                                                          failedUpdates: deserializedFailedList,
                                                          numberOfDays: Client.IsDCUClient(ApplicationName) ? (string)Settings.General.ExcludeUpdatesFromLastNDays : "0");
                    cache.SetData(cacheConfig, data);
                }

                // Uses local time. It is set only after the catalog, base location and config
                // steps above have succeeded.
                ServiceCfg.LastCheckTimestamp = DateTime.Now;
                ServiceCfg.BestKnownCfg.BkcCompliant = isBkcActive;
                results.SetIsBKCCompliant(isBkcActive);
                // The BKC bookkeeping runs when BKC is active or when the analyzer's custom
                // catalog info is true; otherwise the stored BKC history is cleared. The
                // penetration rate is calculated from the applicable list as it stands now, before
                // any retry candidates are appended.
                if (isBkcActive || config.Results.GetCustomCatalogInfo())
                {
                    var upToDateList = config.Results.GetUpToDateTorritixUpdatePackageInfoList();
                    var failedList = config.Results.GetFailedTorritixUpdatePackageInfoList();
                    var penetrationRate = BkcOperations.CalculatePenetrationRate(torritixUpdatePackageInfoList,
                                                 upToDateList, failedList);
                    ServiceCfg.BestKnownCfg.PenetrationRate = penetrationRate;

                    // The not-installed candidates are the failed updates followed by the
                    // applicable ones. For example, 2 failed and 3 applicable updates give 5
                    // candidates. Only those for which IsBkcSupportedPackage returns true are
                    // written out.
                    List<TorritixUpdatePackageInfo> NotInstalledBkcUpdatesList = new List<TorritixUpdatePackageInfo>();
                    failedList?.ForEach(failedItem =>
                    {
                        TorritixUpdatePackageInfo item = JsonConvert.DeserializeObject<TorritixUpdatePackageInfo>(failedItem);
                        NotInstalledBkcUpdatesList.Add(item);
                    });
                    NotInstalledBkcUpdatesList.AddRange(torritixUpdatePackageInfoList);
                    var ImportantAndAbove = NotInstalledBkcUpdatesList.Where(item => item.IsBkcSupportedPackage());
                    BkcOperations.WriteNotInstalledUpdatesToBkcReg(ImportantAndAbove.ToList());

                    _Logger.Info($"BKC Penetration rate after scan operation: {penetrationRate}.");
                }
                else
                {
                    // Remove penetration history in case when BKC is disabled.
                    BkcList.RemoveBkcPenerationRateHistory();

                    // Remove all bkc history lines(List of updates) in case when BKC is disabled.
                    BkcList.RemoveAllBkcHistory();
                }

                // Retry candidates are appended after the cache write and the BKC calculation.
                // They reach results only, never the penetration rate, and because the cache is
                // skipped when retryFailed is true they are not cached either.
                if (retryFailed)
                {
                    // Failed entries are again JSON strings. A null failed list leaves this
                    // variable null, and it is passed to GetUpdatesApplicableForRetry as it is.
                    List<TorritixUpdatePackageInfo> failedList = config.Results.GetFailedTorritixUpdatePackageInfoList()?.Select(failedItemString => { return JsonConvert.DeserializeObject<TorritixUpdatePackageInfo>(failedItemString); }).ToList();
                    List<TorritixUpdatePackageInfo> updatesApplicableForRetry = IgnoreList.GetUpdatesApplicableForRetry(
                        failedList,
                        false
                    );
                    _Logger.Info(string.Format("{0} previously failed updates were obtained using catalog {1}", updatesApplicableForRetry?.Count, catalogInfo.SourceCatalogPath));
                    torritixUpdatePackageInfoList.AddRange(updatesApplicableForRetry);
                }

                _Logger.Info(string.Format("{0} applicable updates were obtained using catalog {1}", torritixUpdatePackageInfoList?.Count, catalogInfo.SourceCatalogPath));
                // The combined list (base, plugin and any retry candidates) becomes the scan's PDK
                // result, and the scan is marked successful only once it has been stored.
                results.SetPdkUpdates(torritixUpdatePackageInfoList);
                results.SetScanResultCode(ExtendedApplicableUpdatesData.ScanReturnCodes.Success);
            }
            finally
            {
                ExitStage(ProgressStage.ApplicabilityChecking, skipStageProcessing);
            }
        }

        /// <summary>
        /// Returns the cached local plugin manager unless forceScan is set or the cache is empty;
        /// otherwise it loads a new one. A load that does not finish in time or fails gives null.
        /// Callers treat null as "skip plugin updates".
        /// </summary>
        private static PluginManager GetLocalPluginManager(ApplicabilityCache cache, bool forceScan = false)
        {
            PluginManager localPluginManager = null;
            if (!forceScan)
            {
                // With a null cache or no cached data this yields null, which forces a new load
                // below.
                localPluginManager = cache?.GetData()?.LocalPluginManager;
            }
            if (localPluginManager == null || cache.IsEmpty)
            {
                _Logger.Debug("Initializing local plugin manager.");

                var currentSyncPluginManager = new PluginManager(PluginGroup.Local);

                // Since plugin manager might not get initialized properly, initialize it asynchronously
                // and wait for it to be completed.  If not, just ignore it for some time until it initializes
                // properly or timeout

                _Logger.Info("Plugin manager initialization started and waiting for completion.");

                // LoadAsync gets CancellationToken.None, so the wait below is limited only by
                // PLUGIN_INITIALIZATION_TIMEOUT. If that timeout passes, the task keeps running
                // while this method goes on without it.
                var synctask = currentSyncPluginManager.LoadAsync(CancellationToken.None);
                try
                {
                    // Wait returns false on timeout instead of throwing. A faulted or canceled
                    // task throws AggregateException, which is caught below so the status check
                    // can handle every case the same way.
                    synctask.Wait(PLUGIN_INITIALIZATION_TIMEOUT);
                }
                catch (AggregateException)
                {
                    // A load that failed is logged below with its exception and skipped like one that timed out.
                }
                // Every status other than RanToCompletion, whether faulted, canceled or still
                // running, discards the manager, even though the log message names only a timeout.
                if (synctask.Status != TaskStatus.RanToCompletion)
                {
                    _Logger.Info("Plugin manager initialization timed out.");
                    currentSyncPluginManager = null;
                }

                // Logged for both outcomes. Exception is null unless the load faulted.
                _Logger.Info(@"Plugin manager initialization returned with "
                           + $@"Status Value: [{synctask.Status}]; "
                           + $@"IsCompleted Value: [{synctask.IsCompleted}];  "
                           + $@"IsFaulted Value: [{synctask.IsFaulted}]; "
                           + $@"IsCanceled Value: [{synctask.IsCanceled}]; "
                           + $@"Exception details: [{synctask.Exception}];");
                return currentSyncPluginManager;
            }
            return localPluginManager;
        }

        /// <summary>
        /// Determines the isv updates for the the system.
        /// </summary>
        /// <param name="applicationName">The Application name</param>
        /// <returns></returns>
        protected List<IsvDevice> GetIsvUpdatesWithCaching(string applicationName, bool skipStageProcessing,
        CancellationToken cancellationToken)
        {
            // Unlike GetNewScanResults, this method enters CatalogRetrieval itself. An empty list
            // is returned when the catalog, its base location or the inventory is unavailable.
            List<IsvDevice> isvDevices = new List<IsvDevice>();
            AbortIfCanceled(cancellationToken);
            EnterStage(ProgressStage.CatalogRetrieval, null, skipStageProcessing);
            _Logger.ActivityNormal(applicationName, @"Checking for ISV updates");
            ApplicabilityCacheConfig isvCacheConfig = GetIsvApplicabilityCacheConfig(ProxyInfo);
            // ISV results have their own cache instance, separate from the PDK cache.
            ApplicabilityCache cache = Torritix.Obviria.Update.Operations.Domain.ApplicabilityCachesManager.GetCacheInstance(CacheCatalogType.Isv);
            string catalogFilePath = CatalogDomain.GetIsvCatalog(applicationName, null, cancellationToken);
            if (String.IsNullOrEmpty(catalogFilePath))
            {
                _Logger.Error(@"Unable to obtain the ISV catalog.");
                return isvDevices;
            }

            // The catalog is loaded with an empty base location. The base URI is resolved further
            // down from the converted catalog or the manifest.
            DupCatalogManifest manifest = CatalogInfo.LoadCatalogFile(BaseLocation: String.Empty, path: catalogFilePath, type: ClientCatalogType.Isv);
            if (manifest == null)
            {
                _Logger.Error("Unable to load the ISV catalog.");
                return isvDevices;
            }

            PdkCatalog catalog = CatalogDomain.ManifestToPdkCatalog(null, manifest, catalogFilePath);
            // The same CatalogInfo is used for the cache freshness check and for the ISV config.
            // Its hash and local path are stored with any cache data written below.
            CatalogInfo isvCatalogInfo = new CatalogInfo(CatalogDomain.IsvCatalogCabUri().ToString(), catalogFilePath, manifest);
            // When the cache is not empty, expired or dirty for this config, catalog and
            // day-exclusion value, the cached device list is returned. The applicability stage is
            // then entered and exited without doing any work, so progress still moves forward.
            if (!cache.IsEmptyExpiredOrDirty(isvCacheConfig, isvCatalogInfo, Client.IsDCUClient(ApplicationName) ? (string)Settings.General.ExcludeUpdatesFromLastNDays : "0"))
            {
                isvDevices = cache.GetData().IsvDevicesList;
                _Logger.Info(@"Applicable ISV updates were retrieved from the cache.");
                _Logger.ActivityNormal(applicationName, @"Applicable ISV updates were retrieved from the cache.");
                EnterStage(ProgressStage.ApplicabilityChecking, null, skipStageProcessing);
                ExitStage(ProgressStage.ApplicabilityChecking, skipStageProcessing);
            }
            else
            {
                AbortIfCanceled(cancellationToken);

                // The converted catalog's base URI is used when its BaseLocation string is set;
                // otherwise one is built from the manifest's base location and access protocols.
                Uri baseLocation = String.IsNullOrEmpty(catalog?.BaseLocation)
                    ? CatalogDomain.MakeBaseLocationUri(manifest.BaseLocation, manifest.BaseLocationAccessProtocols)
                    : catalog?.BaseLocationUri;

                if (baseLocation == null)
                {
                    _Logger.Error("The base location for ISV updates could not be determined.");
                    return isvDevices;
                }

                // The inventory collector is aligned with the ISV catalog before inventory is
                // gathered, in the same order as in the PDK path.
                UpdateInventoryCollectorFromCatalog(cancellationToken, catalog);

                ExitStage(ProgressStage.CatalogRetrieval, skipStageProcessing);
                AbortIfCanceled(cancellationToken);
                EnterStage(ProgressStage.InventoryRetrieval, null, skipStageProcessing);
                string inventoryXmlFile = GetInventoryFilePath(cancellationToken, progress => UpdateStage(progress), catalog);

                ExitStage(ProgressStage.InventoryRetrieval, skipStageProcessing);
                if (String.IsNullOrEmpty(inventoryXmlFile))
                {
                    return isvDevices;
                }

                AbortIfCanceled(cancellationToken);

                EnterStage(ProgressStage.ApplicabilityChecking, null, skipStageProcessing);
                //Get applicable updates only if not got from cache
                LegacyDcuConfig isvConfig = GetIsvConfig(ProxyInfo, inventoryXmlFile, baseLocation, isvCatalogInfo);
                isvDevices = GetIsvUpdates(isvConfig, cancellationToken);
                ExitStage(ProgressStage.ApplicabilityChecking, skipStageProcessing);

                //Update cache for next validation
                //Since ISV is common we can always update the isv cache
                //there is no dependency on subscription or bios setting
                var data = new ApplicabilityCacheData(isv: isvDevices,
                                                      catalogChecksum: isvCatalogInfo.CatalogFileHash,
                                                      catalogLocation: isvCatalogInfo.SourceCatalogPath,
                                                      numberOfDays: Client.IsDCUClient(ApplicationName) ? (string)Settings.General.ExcludeUpdatesFromLastNDays : "0",
                                                      isBkcCompliant: false);
                cache.SetData(isvCacheConfig, data);
            }
            _Logger.Info(string.Format("Found {0} ISV updates", isvDevices?.Count));

            return isvDevices;
        }

        /// <summary>
        /// Determines the PDK updates for the the system.
        /// </summary>
        /// <param name="config">Contains the configurations for applicability analysis</param>
        /// <param name="testDate">Allows for the testing of catalog require date constraints. If the updates are not required before this date, then setback will be set to defaultsetback days</param>
        /// <returns></returns>
        protected List<TorritixUpdatePackageInfo> GetPdkUpdates(LegacyDcuConfig config, DateTime testDate = default)
        {
            // default(DateTime) means "no test date". Any other value is passed on so catalog date
            // constraints can be checked against that date instead of the current one.
            List<ComponentInfo> componentInfos = testDate == default
                    ? Applicability.GetPdkUpdates(config, ApplicationName)
                    : Applicability.GetPdkUpdates(config, ApplicationName, testDate);
            return Applicability.MapToTorritixUpdateComponentInfos(componentInfos, config.BaseLocationUri, config);
        }

        /// <summary>
        /// Determines the isv updates for the the system.
        /// </summary>
        /// <param name="isvConfig">The Configuration</param>
        /// <returns></returns>
        protected List<IsvDevice> GetIsvUpdates(LegacyDcuConfig isvConfig, CancellationToken cancellationToken)
        {
            // The analyzer output is mapped to report devices using the config's base URI, the
            // proxy and the token, so the mapping step can also be cancelled.
            return Applicability.MapToIsvReportDevice(Applicability.GetIsvUpdates(isvConfig, ApplicationName), isvConfig.BaseLocationUri, ApplicationName, ProxyInfo, cancellationToken);
        }

        /// <summary>
        /// Determines the prescribed updates for the the system. This uses a non-cached path to obtain the updates.
        /// </summary>
        /// <param name="appName">The Application Name</param>
        /// <param name="skipStageProcessing">A value indicating whether performance of progress stages should be skipped.</param>
        /// <returns></returns>
        /// <remarks>
        /// This is for GetUpdates2 and Scan operations which are required to introspect everything about the users system,
        /// rather than just that IDs are within the catalog and have greater version numbers.
        /// </remarks>
        protected List<TorritixUpdatePackageInfo> GetPrescribedUpdates(string appName,
            bool skipStageProcessing, CancellationToken cancellationToken)
        {
            // Always walks a new index catalog and inventory instead of using the applicability
            // cache. Each early exit returns an empty list, not null.
            List<TorritixUpdatePackageInfo> prescribedUpdates = new List<TorritixUpdatePackageInfo>();
            AbortIfCanceled(cancellationToken);
            EnterStage(ProgressStage.CatalogRetrieval, null, skipStageProcessing);
            string systemId = InventoryDomain.GetSystemId();
            if (String.IsNullOrEmpty(systemId))
            {
                _Logger.Warn("Unable to obtain the system id. No prescribed updates will be returned");
                return prescribedUpdates;
            }

            // A new empty results object collects any output from the catalog calls and the
            // mandatory config. It is local to this method and is not returned.
            ExtendedApplicableUpdatesData validationScanResult = ExtendedApplicableUpdatesData.CreateEmptyExtendedApplicableUpdatesData();
            string indexCatalogFilePath = CatalogDomain.GetIndexCatalog(validationScanResult, appName, null, cancellationToken);
            if (String.IsNullOrEmpty(indexCatalogFilePath))
            {
                _Logger.Warn("Unable to download the index catalog, No prescribed updates will be returned");
                return prescribedUpdates;
            }

            PdkCatalog catalog = CatalogDomain.GetCatalogInformationFromIndexCatalog(validationScanResult, indexCatalogFilePath, appName, cancellationToken, systemId);
            // A null catalog or one with an empty path means the index catalog has no entry for
            // this system.
            if (String.IsNullOrEmpty(catalog?.Path))
            {
                _Logger.Warn("Unable to find any updates for the current system in the index catalog. No prescribed updates will be returned");
                return prescribedUpdates;
            }

            // The BKC flag is written to ServiceCfg here, before the base location and inventory
            // checks, so it is updated even when no prescribed updates are returned.
            bool isBkcActive = CatalogDomain.isBkcCompliant;
            _Logger.Info(string.Format("Setting the BkcCompliant value to {0}",isBkcActive));
            ServiceCfg.BestKnownCfg.BkcCompliant = isBkcActive;
            Uri baseLocation = catalog?.BaseLocationUri;

            if (baseLocation == null)
            {
                _Logger.Error("The base location for updates could not be determined.");
                return prescribedUpdates;
            }

            // A failure to update the inventory collector is logged and does not stop the method.
            // The inventory is still collected with the collector in whatever state it was left.
            try
            {
                UpdateInventoryCollectorFromCatalog(cancellationToken, catalog);
            }
            catch(Exception exception)
            {
                _Logger.Warn("Could not update Inventory collector [" + exception.Message + "], continuing...");
            }

            ExitStage(ProgressStage.CatalogRetrieval, skipStageProcessing);
            AbortIfCanceled(cancellationToken);
            EnterStage(ProgressStage.InventoryRetrieval, null, skipStageProcessing);
            string inventoryXmlFile = GetInventoryFilePath(cancellationToken, progress => UpdateStage(progress), catalog);

            ExitStage(ProgressStage.InventoryRetrieval, skipStageProcessing);
            if (string.IsNullOrEmpty(inventoryXmlFile))
            {
                return prescribedUpdates;
            }

            AbortIfCanceled(cancellationToken);

            EnterStage(ProgressStage.ApplicabilityChecking, null, skipStageProcessing);
            // Only the inventory file, the base URI and the local results object are needed to
            // build the mandatory-updates config.
            LegacyDcuConfigParameters legacyDcuConfigParameters = new LegacyDcuConfigParameters(validationScanResult, inventoryXmlFile, baseLocation);
            LegacyDcuConfig mandatoryConfig = ApplicabilityConfig.GetMandatoryUpdatesConfig(ApplicationIdentifier, ProxyInfo, legacyDcuConfigParameters);
            prescribedUpdates = this.GetPrescribedUpdates(mandatoryConfig);
            ExitStage(ProgressStage.ApplicabilityChecking, skipStageProcessing);
            _Logger.Info(string.Format("Found {0} prescribed updates", prescribedUpdates?.Count));
            return prescribedUpdates;
        }
        /// <summary>
        /// Determines the prescribed updates for the the system. This used cached values from the GetPdkConfig operation
        /// to accelerate the discovery of prescribed updates.
        /// </summary>
        /// <param name="config">Legacy Config values from the worth-cached config file obtained analyzing the system.</param>
        /// <returns></returns>
        /// <remarks>
        /// This takes advantage of the fact that GetPdkConfig will collect and analyze all of the important checks to determine
        /// whether or not an update is prescribed or not. By utilizing cached values, this accelerates the execution of this process
        /// significantly. The additional results from GetPdkConfig for required security, driver packs, etc. are ignored
        /// since they are not important to the primary analysis task. The system ID check is eliminated since that was
        /// performed earlier and would invalidate the cached data.
        /// </remarks>
        protected List<TorritixUpdatePackageInfo> GetPrescribedUpdates(LegacyDcuConfig config)
        {
            // Prescribed updates are the ones GetHiddenUpdates reports for the given config.
            List<TorritixUpdatePackageInfo> prescribedUpdateComponents =
                Applicability.GetHiddenUpdates(config);
            return prescribedUpdateComponents;
        }

        /// <summary>
        /// Determines the plugin updates for the the system.
        /// </summary>
        /// <param name="globalPluginManager"></param>
        /// <param name="localPluginManager"></param>
        /// <param name="pluginRequestInfo"></param>
        /// <returns></returns>
        protected List<TorritixUpdatePackageInfo> GetPluginUpdates(PluginManager globalPluginManager,
            PluginManager localPluginManager, CancellationToken cancellationToken,
            out Dictionary<Guid, ComponentRequestInfo> pluginRequestInfo)
        {
            // Adds this operation's ApplicationIdentifier and ProxyInfo. pluginRequestInfo is
            // filled by the Applicability call and stored in the cache by GetNewScanResults.
            return Applicability.GetPluginUpdates(globalPluginManager, localPluginManager, ApplicationIdentifier, ProxyInfo, cancellationToken,
                out pluginRequestInfo);
        }

        /// <summary>
        /// Checks the requested updates against the inventory and catalog.
        /// </summary>
        /// <param name="applicationName">The Application name</param>
        /// <param name="mandatoryUpdateSet">The prescribed updates</param>
        /// <param name="requestedUpdatePackages">The updates requested to be validated.</param>
        /// <param name="globalPluginManager">The Global plugin Manager to use</param>
        /// <param name="catalogUri">THe catalog uri to use</param>
        /// <param name="cancellationToken">The event to continue or cancel</param>
        /// <param name="invalidPackages">packages that are invalid</param>
        /// <param name="extendedParameters"></param>
        /// <param name="validationScanResults"></param>
        /// <returns>The valid updates.</returns>
        protected List<TorritixUpdatePackageInfo> ValidatePdkUpdates(string applicationName, HashSet<TorritixUpdatePackageInfo> mandatoryUpdateSet, List<TorritixUpdatePackageInfo> requestedUpdatePackages, PluginManager globalPluginManager, Uri catalogUri, CancellationToken cancellationToken, out List<TorritixUpdatePackageInfo> invalidPackages, out ExtendedApplicableUpdatesData validationScanResults, Dictionary<string, object> extendedParameters = null)
        {
            // Formats one package for the logs. The hash code is printed as eight hex digits, so
            // 255 becomes 000000ff, and the doubled braces produce literal braces in the output.
            string GetTorritixUpdatePackageInfoLogItem(TorritixUpdatePackageInfo packageInfo)
            {
                return string.Format("{{ HashCode: {0:x8}, ReleaseId: {1}, Name: \"{2}\", VendorVersion: {3} }}",
                    packageInfo.GetHashCode(), packageInfo.ReleaseId, packageInfo.Name, packageInfo.VendorVersion);
            }

            // Gets the current valid set through GetPdkUpdatesWithCaching with stage processing
            // skipped, so validation does not move the caller's progress stages. That same results
            // object is returned through validationScanResults.
            validationScanResults = GetPdkUpdatesWithCaching(UpdateOperationType.GetPdkUpdates, applicationName, globalPluginManager,catalogUri, true, cancellationToken, extendedParameters);
            List<TorritixUpdatePackageInfo> validationResult = validationScanResults.PdkUpdates;

            _Logger.Info("Validating PDK updates...");
            string requestedUpdateSetLog = string.Join(
                Environment.NewLine,
                requestedUpdatePackages.Select(GetTorritixUpdatePackageInfoLogItem)
            );
            _Logger.Info(string.Format("Requested update set <{0}>: ", requestedUpdatePackages.Count));
            _Logger.Info($"[{requestedUpdateSetLog}]");

            string mandatoryUpdateSetLog = string.Join(
                Environment.NewLine,
                mandatoryUpdateSet.Select(GetTorritixUpdatePackageInfoLogItem)
            );
            _Logger.Info(string.Format("Prescribed valid set <{0}>: ", mandatoryUpdateSet.Count));
            _Logger.Info($"[{mandatoryUpdateSetLog}]");

            string resultUpdateSetLog = string.Join(
                Environment.NewLine,
                validationResult.Select(GetTorritixUpdatePackageInfoLogItem)
            );
            _Logger.Info(string.Format("Regular valid set <{0}>: ", validationResult.Count));
            _Logger.Info($"[{resultUpdateSetLog}]");

            //Setting the valid updates to be the Intersection between Result and Requested updates
            var update = validationResult
                         .Intersect(requestedUpdatePackages, new PackageInfoComparer())
                         .ToList();

            // Get all unmatching updates

            var invalidatedUpdates = requestedUpdatePackages.Except(update, new PackageInfoRelIdComparer()).ToList();

            if (invalidatedUpdates.Count > 0)
            {
                // For consumer clients, a rejected package is still accepted when a prescribed
                // update has the same ReleaseId. For example, if packages A and B are rejected and
                // only A's ReleaseId is in mandatoryUpdateSet, then A joins the valid list and B
                // is the only invalid package. The caller's object is added, not the prescribed
                // one.
                if (Client.IsConsumerClient(ApplicationName))
                {
                    _Logger.Info("Conditional check for ["+ ApplicationName + "], checking if prescribed updates are part of Invalid updates.");
                    invalidPackages = new List<TorritixUpdatePackageInfo>();
                    foreach (TorritixUpdatePackageInfo invalidatedUpdate in invalidatedUpdates)
                    {
                        TorritixUpdatePackageInfo matchingMandatoryUpdate = mandatoryUpdateSet.FirstOrDefault(mandatoryUpdate => mandatoryUpdate.ReleaseId == invalidatedUpdate.ReleaseId);
                        if (matchingMandatoryUpdate != null)
                        {
                            _Logger.Info("Update " + invalidatedUpdate.ReleaseId + ", " + invalidatedUpdate.Name 
                                + ", " + invalidatedUpdate.VendorVersion + " is prescribed, adding it to Valid Updates");
                            update.Add(invalidatedUpdate);
                        }
                        else
                        {
                            _Logger.Info("Update " + invalidatedUpdate.ReleaseId + ", " + invalidatedUpdate.Name 
                                + ", " + invalidatedUpdate.VendorVersion + " is not prescribed, adding it to Invalid Updates");
                            invalidPackages.Add(invalidatedUpdate);
                        }
                    }
                }
                else
                {
                    // Other clients get no prescribed-update exception, so every package that did
                    // not match is reported as invalid.
                    invalidPackages = invalidatedUpdates;
                }
            }
            else
            {
                // invalidPackages is always assigned, even when nothing is rejected, so callers
                // never receive null.
                invalidPackages = new List<TorritixUpdatePackageInfo>();
            }

            return update;
        }
        /// <summary>
        /// Checks the isv devices against the catalog.
        /// </summary>
        /// <param name="applicationName"></param>
        /// <param name="devices">The Isv Device List to validate</param>
        /// <param name="cancellationToken">The event to continue or cancel</param>
        /// <param name="invalidDevices">The invalid isv devices</param>
        /// <returns>
        /// The valid isv devices from the provided list.
        /// An empty List if there are no valid updates.</returns>
        protected List<IsvDevice> ValidateIsvUpdates(string applicationName, List<IsvDevice> devices,
            CancellationToken cancellationToken, out List<IsvDevice> invalidDevices)
        {
            // A fresh or cached ISV scan gives the valid set, with stage processing skipped.
            // Devices are matched with IsvDevice's default equality; both results keep the order
            // of the caller's list with duplicates removed. Every device ends up in exactly one of
            // the two lists.
            List<IsvDevice> isvResult = GetIsvUpdatesWithCaching(applicationName, true, cancellationToken);
            List<IsvDevice> isvValidatedList = devices.Intersect(isvResult).ToList();
            invalidDevices = devices.Except(isvValidatedList).ToList();
            return isvValidatedList;
        }

        /// <summary>
        /// Creates the cache configuration used for PDK applicability results.
        /// </summary>
        /// <param name="proxy">The proxy to use</param>
        /// <param name="inventoryFile">The inventory file</param>
        /// <returns></returns>
        protected ApplicabilityCacheConfig GetPdkApplicabilityCacheConfig(ProxyInfo proxy, string inventoryFile = null)
        {
            // Only the inventory file is supplied. The results object and base location are null
            // because this config is used only to describe the cache, not to run applicability.
            LegacyDcuConfigParameters legacyDcuConfigParameters = new LegacyDcuConfigParameters(null, inventoryFile, null);
            LegacyDcuConfig cachingConfig = ApplicabilityConfig.GetCachingRelatedPdkUpdateConfig(ApplicationIdentifier, proxy, legacyDcuConfigParameters);
            return new ApplicabilityCacheConfig { LegacyDcuConfig = cachingConfig };
        }

        #endregion Methods
    }
}
