namespace Torritix.Obviria.Update.Operations
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading;

    using Configuration;

    using Torritix.Obviria.FrameworkCore;
    using Torritix.Obviria.InterruptOperations;
    using Torritix.Obviria.Logger;
    using Torritix.Obviria.ServiceShell.Configuration;
    using Torritix.Obviria.ServiceShell.Logger;
    using Torritix.Obviria.Update.Operations.Domain;
    using Torritix.Obviria.Update.Plugin;
    using Torritix.Obviria.UserSettings.Configuration;
    using Torritix.Obviria.Transfer;
    using Constants = Torritix.Obviria.UserSettings.Configuration.Constants;

    /// <summary>
    /// This is the top level update operation invoked via the client (UI/CLI/API). This class
    /// performs the following tasks: <br/><br/>
    /// 1. Sets up the plugins <br/>
    /// 2. Validates the updates being processed<br/>
    /// 3. Downloads updates (DUP & Plugin)<br/>
    /// 4. Initiates the Apply (DUP & Plugin)<br/>
    /// 5. Handles the plugin (custom provisioning packages) results received in the Apply operation<br/>.
    /// </summary>
    internal class ApplyUpdateOperation : UpdateOperation
    {
        #region Fields
        private readonly bool _ExtendedResults;

        /// <summary>Logger</summary>
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(ApplyUpdateOperation));

        private readonly List<TorritixUpdatePackageInfo> _UpdateComponents;

        /// <summary>Custom plugins</summary>
        private readonly PluginManager _GlobalPluginManager;

        /// <summary>Catalog URI to apply updates</summary>
        private readonly Uri _CatalogUri;

        /// <summary>Reboot consent</summary>
        private readonly bool _RebootConsent;

        private Dictionary<string, object> _ExtendedParameters;

        private bool _NotifyInstalledSelfUpdatePackages;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ApplyUpdateOperation"/> class.
        /// </summary>
        /// <param name="applicationInfo"> This is the <see cref="ApplicationInfo"/> object which will have an Application
        /// Identifier and an Application Name.
        /// </param>
        /// <param name="updateComponents">
        /// This is the list of updates which need to be applied on a Torritix System.
        /// </param>
        /// <param name="globalPluginManager">
        /// Custom plugins
        /// </param>
        /// <param name="rebootConsent">
        /// Reboot the system if needed.
        /// </param>
        /// <param name="proxyInfo"></param>
        /// <param name="catalogUri">
        /// This is the catalog URI that is referenced by the scan.
        /// </param>
        /// <param name="extendedParameters">
        /// Optional parameter used to specify the actions enabled on scheduled action (applyupdate/checkupdate) in a batch file during preload
        /// </param>
        /// <param name="extendedResults">
        /// Optional value to return extended results. Defaults to false.
        /// </param>
        /// <param name="invocationName"></param>
        public ApplyUpdateOperation(
            ApplicationInfo applicationInfo,
            List<TorritixUpdatePackageInfo> updateComponents,
            PluginManager globalPluginManager,
            bool rebootConsent = false,
            ProxyInfo proxyInfo = null,
            Uri catalogUri = null,
            Dictionary<string, object> extendedParameters = null,
            bool extendedResults = false,
            [CallerMemberName]string invocationName = null) :
            base(new UpdatesApplyRequest(applicationInfo, invocationName, updateComponents, rebootConsent, extendedParameters), proxyInfo)
        {
            if (updateComponents == null)
            {
                _Logger.Debug("The list of updates to process was null");
                _UpdateComponents = new List<TorritixUpdatePackageInfo>();
            }
            else
            {
                _UpdateComponents = updateComponents;
            }

            _GlobalPluginManager = globalPluginManager;
            _RebootConsent = rebootConsent;
            _CatalogUri = catalogUri;
            _ExtendedParameters = extendedParameters;
            _ExtendedResults = extendedResults;

            _Monitor.BusyCategory = ServiceStateMonitor.OperationCategory.Update;
        }

        #endregion

        #region Overrides of UpdateOperation

        /// <summary>
        /// The stages performed by this operation and their weights.
        /// </summary>
        protected override StageWeight[] StagesToPerform
        {
            get
            {
                return new StageWeight[]
                {
                    new StageWeight(ProgressStage.Validate, 1),
                    new StageWeight(ProgressStage.Download, 3),
                    new StageWeight(ProgressStage.RestorePoint, 1),
                    new StageWeight(ProgressStage.Apply, 5)
                };
            }
        }

        /// <summary>
        /// This is the "main" method for this operation.
        /// </summary>
        /// <returns>
        /// Returns an <see cref="OperationResult"/> containing the result of the Apply Update
        /// Operation. E.g.,
        /// - Success (Install success or install success with the requirement for a system reboot)
        /// - Failure (Operation failed)
        /// - Cancellation (A cancellation happened in between)
        /// </returns>
        /// <param name="cancellationToken">Cancellation Token</param>
        protected override OperationResult Main(CancellationToken cancellationToken)
        {
            ExtendedUpdatesApplyResult applyResult;
            var interruptedComponents = new List<TorritixUpdatePackageInfo>();
            var interruptedUpdates = new InterruptedOperations();
            if (Constants.Client.IsDCUCLIClientProcessRunning())
            {
                interruptedUpdates.AddInterruptedOperation(InterruptedOperationsTypes.ApplyUpdates, InterruptionTypes.CLI_GUI_Closure, _UpdateComponents, _CatalogUri?.ToString() ?? string.Empty);
            }

            try
            {
                AbortIfCanceled(cancellationToken, null);
                EnterStage(ProgressStage.Validate, "Scanning Updates");
                _Logger.Info($"Application name: {ApplicationName}");
                _Logger.Info(
                string.Format("Updates [{0}] received to process", _UpdateComponents.Count));

                if (!PersistentPendingInstallUpdate.IsEmpty)
                {
                    ArchiveInventoryXmlFile();
                }

                var interactive = false;

                // cached value configured
                var suspendBitlocker = (bool)Settings.General.SuspendBitLocker;

                RemoteFile.baseDownloadLocation = "downloads.vendor.example";

                if (ExtendedParameters.CheckExtendedParamsExists(_ExtendedParameters))
                {
                    LogExtendedParameters(_ExtendedParameters);

                    var suppressNotif = ExtendedParameters.GetValidExtendedParameter("SUPPRESS_NOTIFICATION", _ExtendedParameters);
                    interactive = suppressNotif != null ? (bool)suppressNotif : false;

                    var bitlockerOverrideParameter = ExtendedParameters.GetValidExtendedParameter("SUSPEND_BITLOCKER", _ExtendedParameters);
                    suspendBitlocker = bitlockerOverrideParameter != null ? (bool)bitlockerOverrideParameter : (bool)Settings.General.SuspendBitLocker;

                    var baseDownloadLocationParameter = ExtendedParameters.GetValidExtendedParameter("BASE_DOWNLOAD_LOCATION", _ExtendedParameters);
                    if (baseDownloadLocationParameter != null)
                    {
                        RemoteFile.CheckBaseDownloadLocation((string)baseDownloadLocationParameter);
                    }

                    var fallbackToDirectConnectionParameter = ExtendedParameters.GetValidExtendedParameter("PROXY_FALLBACK_TO_DIRECT_CONNECTION", _ExtendedParameters);
                    if (fallbackToDirectConnectionParameter != null)
                    {
                        RemoteFile._ProxyFallbackToDirectConnection = (bool)fallbackToDirectConnectionParameter;
                    }
                }

                List<TorritixUpdatePackageInfo> prescribedUpdates;
                if (Constants.Client.IsConsumerClient(ApplicationName))
                {
                    _Logger.Debug("Consumer client getting prescribed updates list");
                    prescribedUpdates = GetPrescribedUpdates(ApplicationIdentifier, true, cancellationToken);
                }
                else
                {
                    _Logger.Debug("Non consumer client ignores prescribed updates list");
                    prescribedUpdates = new List<TorritixUpdatePackageInfo>();
                }

                var mandatoryUpdateSetIds = new HashSet<TorritixUpdatePackageInfo>(prescribedUpdates);

                List<TorritixUpdatePackageInfo> invalidComponents;

                var validatedComponents = ValidatePdkUpdates(
                    ApplicationIdentifier,
                    mandatoryUpdateSetIds,
                    _UpdateComponents,
                    _GlobalPluginManager,
                    _CatalogUri,
                    cancellationToken,
                    out invalidComponents,
                    out ExtendedApplicableUpdatesData validationScanResults,
                    _ExtendedParameters);

                bool isCustomCatalogUsed = validationScanResults.GetCustomCatalogInfo();
                bool isNMinusOneIndexCatalogUsed = validationScanResults.GetNMinusOneIndexCatalogInfo();

                _Logger.Info(
                string.Format("Valid Updates [{0}]", validatedComponents.Count));
                for (int i = 0; i < validatedComponents.Count; i++)
                {
                    _Logger.Info($"[{i + 1}] {validatedComponents[i].ReleaseId}, {validatedComponents[i].Name}, {validatedComponents[i].VendorVersion}");
                }

                if (validationScanResults.GetReturnCode() == ExtendedApplicableUpdatesData.ScanReturnCodes.Success)
                {
                    _Logger.Info(
                    string.Format("Invalid Updates [{0}]", invalidComponents.Count));
                    if (invalidComponents.Count > 0)
                    {
                        for (int i = 0; i < invalidComponents.Count; i++)
                        {
                            _Logger.Info($"[{i + 1}] {invalidComponents[i].ReleaseId}, {invalidComponents[i].Name}, {invalidComponents[i].VendorVersion}");
                        }
                        ProcessInvalidatedInstalledUpdates(invalidComponents, isCustomCatalogUsed, isNMinusOneIndexCatalogUsed);
                    }

                }
                else
                {
                    _Logger.Info("Requested updates could not be validated, due to scan errors.");
                }

                ExitStage(ProgressStage.Validate);

                AbortIfCanceled(cancellationToken, null);

                var downloadResult = new List<UpdateComponentDownloadResult>();
                if (validatedComponents.Count > 0)
                {
                    EnterStage(ProgressStage.Download, "Downloading Updates");
                    downloadResult = Download(validatedComponents, _ExtendedParameters, cancellationToken);
                    ExitStage(ProgressStage.Download);
                }

                bool successDownloadResults = downloadResult.Any(result => result.Code.Equals(DownloadResultCode.ValidPackage));

                if (successDownloadResults)
                {
                    bool configPackCheck = downloadResult.Any(result => !result.UpdateComponent.ComponentType.Equals(ComponentType.Bios) && !result.UpdateComponent.ComponentType.Equals(ComponentType.Firmware));

                    if (configPackCheck)
                    {
                        AbortIfCanceled(cancellationToken, null);
                        EnterStage(ProgressStage.RestorePoint, "Creating system restore point");
                        CreateSystemRestore();
                        ExitStage(ProgressStage.RestorePoint);
                    }
                    else
                    {
                        _Logger.Info("Skipping restore point creation, as the applicable updates contain BIOS or Firmware updates");
                    }
                }
                else
                {
                    _Logger.Info("Skipping restore point creation as no packages downloaded/found");
                }

                AbortIfCanceled(cancellationToken, null);
                EnterStage(ProgressStage.Apply, "Applying Updates");
                applyResult = Apply(
                    downloadResult,
                    cancellationToken,
                    validationScanResults,
                    _GlobalPluginManager,
                    suspendBitlocker,
                    _CatalogUri,
                    isCustomCatalogUsed,
                    isNMinusOneIndexCatalogUsed);

                if (invalidComponents?.Count > 0)
                {
                    foreach (var invalidComponent in invalidComponents)
                    {
                        //If the result list is updated with a new status code, ensure that the 'UpdatesApplyResult' class is also updated.
                        applyResult.UpdateComponentApplyResultList.Add(new ExtensibleUpdateComponentApplyResult(ExtensibleApplyResultCode.NotNeeded, invalidComponent));
                    }
                }

                var totalDUPs = 0;
                var successfulDUPs = 0;
                foreach (var dup in applyResult.UpdateComponentApplyResultList.Where(result => !result.UpdateComponent.PluginId.HasValue))
                {
                    totalDUPs++;
                    if (new ApplyResultCodeUnit(dup.Code).IsPackageInstalled)
                    {
                        successfulDUPs++;
                    }
                    else if (new ApplyResultCodeUnit(dup.Code).IsInterruptedByUserActivity)
                    {
                        interruptedComponents.Add(dup.UpdateComponent);
                    }
                }

                var totalPlugins = 0;
                var successfulPlugins = 0;
                foreach (var plugin in applyResult.UpdateComponentApplyResultList.Where(result => result.UpdateComponent.PluginId.HasValue))
                {
                    totalPlugins++;
                    if (new ApplyResultCodeUnit(plugin.Code).IsPackageInstalled)
                    {
                        successfulPlugins++;
                    }
                    else if (new ApplyResultCodeUnit(plugin.Code).IsInterruptedByUserActivity)
                    {
                        interruptedComponents.Add(plugin.UpdateComponent);
                    }
                }

                _Logger.Info($"Successfully installed [{successfulDUPs}] of [{totalDUPs}] DUP updates");
                _Logger.Info($"Successfully installed [{successfulPlugins}] of [{totalPlugins}] plugin updates");
                _Logger.Info($"Updates interrupted by UserActivity [{interruptedComponents.Count}]");

                if (successfulDUPs > 0 || successfulPlugins > 0)
                {
                    ServiceCfg.LastUpdateTimestamp = DateTime.Now;
                }

                //find installed updates and remove from the pending install list
                var installedUpdates = applyResult.UpdateComponentApplyResultList
                    .Where(result => new ApplyResultCodeUnit(result.Code).IsPackageInstalled && !result.UpdateComponent.PluginId.HasValue)
                    .Select(item => item.UpdateComponent).ToList();
                if (!PersistentPendingInstallUpdate.IsEmpty)
                {
                    PersistentPendingInstallUpdate.Remove(installedUpdates);
                    foreach (TorritixUpdatePackageInfo d in installedUpdates)
                    {
                        _Logger.Info(
                        $"Installed successfully, removing from pending install list: {d.ReleaseId}, {d.Name}, {d.VendorVersion}");
                    }
                }

                //BKC calculation
                if ((bool)ServiceCfg.BestKnownCfg.BkcCompliant || validationScanResults.GetCustomCatalogInfo())
                {
                    List<string> bkcSuccessfulList = validationScanResults.GetUpToDateTorritixUpdatePackageInfoList();
                    List<string> bkcFailedList = GetUpdatedFailedUpdatePackageList(validationScanResults);

                    List<TorritixUpdatePackageInfo> NotInstalledBkcUpdatesList = new List<TorritixUpdatePackageInfo>();

                    bkcFailedList?.ForEach(failedItem =>
                    {
                        TorritixUpdatePackageInfo failedPackage = Newtonsoft.Json.JsonConvert.DeserializeObject<TorritixUpdatePackageInfo>(failedItem);
                        NotInstalledBkcUpdatesList.Add(failedPackage);
                        TorritixUpdatePackageInfo fileExistsPackage = validationScanResults.PdkUpdates.Find(update => update.ReleaseId.Equals(failedPackage.ReleaseId));
                        if (fileExistsPackage != null)
                        {
                            validationScanResults.PdkUpdates.Remove(fileExistsPackage);
                        }

                    });

                    string bkcPenetrationRate = BkcOperations.CalculatePenetrationRate(validationScanResults.PdkUpdates, bkcSuccessfulList, bkcFailedList, installedUpdates);
                    ServiceCfg.BestKnownCfg.PenetrationRate = bkcPenetrationRate;

                    //Write the components that are not installed
                    NotInstalledBkcUpdatesList.AddRange(validationScanResults.PdkUpdates.Except(installedUpdates));
                    BkcOperations.WriteNotInstalledUpdatesToBkcReg(NotInstalledBkcUpdatesList.Where(item => item.IsBkcSupportedPackage()).ToList());
                    _Logger.Info($"BKC Penetration rate after apply operation: {bkcPenetrationRate}.");
                }
                else
                {
                    // clear the reg history  written if not bkc complaint
                    BkcList.RemoveBkcPenerationRateHistory();
                    BkcList.RemoveAllBkcHistory();
                }

                var pluginUpdatesInstalled = validatedComponents.Where(x => x.PluginId.HasValue).Any()
                    || invalidComponents.Where(x => x.PluginId.HasValue).Any();
                
                //We need to clear the applicability cache when an update changes the applicability database (a DUP update or situation when restore point item is true)
                //or when a plugin update gets installed.
                if (applyResult.UpdateComponentApplyResultList.Count > 0 | pluginUpdatesInstalled)
                {
                    ApplicabilityCache cache = ApplicabilityCachesManager.GetCacheInstance(CacheCatalogType.Pdk);
                    if (cache != null)
                    {
                        _Logger.Info("Clearing the PDK applicability cache.");
                        cache.GetData()?.LocalPluginManager?.UnloadAsync().ConfigureAwait(false);
                        cache.ClearCache();
                        _Logger.ActivityNormal(ApplicationName, "Cleared the PDK applicability cache.");
                    }

                    //mark present inventory as archived, either because update is applied, restor point is created (not true anymore) or rollback is performed
                    ArchiveInventoryXmlFile();
                }

                _Logger.Info($"Reboot required [{applyResult.IsRebootRequired}]");

                // If operation was mandatory updates only operation and self update reset the service state back to normal once all downloaded/scheduled applied in background
                var resumeifPendingUpdates = applyResult.UpdateComponentApplyResultList.Any(result => result.Code == ExtensibleApplyResultCode.ResumePendingInstallations);
                //BIOS update exit code confirm ready, confirm ready and bitlocker suspend, critical error reboot & provide error, user input required error code.
                var interruptRetryOperation = applyResult.UpdateComponentApplyResultList.Any(result => result.Code == ExtensibleApplyResultCode.RestartCompletionReboot | result.Code == ExtensibleApplyResultCode.InterruptWithoutCompletion);

                _Logger.Info($"Resume pending updates [{resumeifPendingUpdates}]");
                if (resumeifPendingUpdates)
                {
                    var mandatoryUpdateReleaseIds = mandatoryUpdateSetIds.Select(item => item.ReleaseId);
                    bool isSelfUpdateScheduled = applyResult.UpdateComponentApplyResultList.Any(item => item.Code == ExtensibleApplyResultCode.PendingInstallation && mandatoryUpdateReleaseIds.Contains(item.UpdateComponent.ReleaseId));
                    if ((!Constants.Client.IsSupportAssistClient(ApplicationName)) & isSelfUpdateScheduled)
                    {
                        ServiceCfg.UpdateScheduler.IsMandatoryUpdatesRebootPending = true;
                        ServiceCfg.RequiredRebootPending = new ConfigValue<DateTime>(DateTime.MinValue, true);
                        _Logger.Info("Self update going to start any time soon. Prescribed update reboot notification can be expected after selfupdate is completed");
                    }

                    applyResult = new ExtendedUpdatesApplyResult(applyResult.UpdateComponentApplyResultList.Select(item =>
                        {
                            if (!new ApplyResultCodeUnit(item.Code).IsRebootRequired)
                            {
                                return item;
                            }

                            return new ExtensibleUpdateComponentApplyResult(ExtensibleApplyResultCode.Success, item.UpdateComponent);
                        }).ToList(), validationScanResults);

                    _Monitor.CurrentServiceState = ServiceStateMonitor.ServiceStates.Operational_UpdatesToBeApplied;
                    //#97370 it is possible for updates to have been downloaded already, especially the prescribed updates, so continue from there
                    SchedulePendingUpdates();
                }
                else if (interruptRetryOperation)
                {
                    // Updates Interruption scenarios
                    // 1. DCU CLI-GUI Closure/SystemReboot/WindowsShutdown
                    interruptedUpdates.UpdateInterruptionType(InterruptedOperationsTypes.ApplyUpdates, InterruptionTypes.CLI_GUI_Closure, interruptedComponents, _CatalogUri?.ToString() ?? string.Empty);
                }
                else
                {
                    bool isRebootRequired = false;
                    bool anyNonMandatory = false;
                    bool isPrescribedReboot = ServiceCfg.UpdateScheduler.IsMandatoryUpdatesRebootPending;
                    bool unattended = (bool?)ExtendedParameters.GetValidExtendedParameter("IS_SCHEDULED_ACTION", _ExtendedParameters) == true;

                    if (Constants.Client.IsSupportAssistClient(ApplicationName) && mandatoryUpdateSetIds.Count > 0)
                    {
                        foreach (var item in applyResult.UpdateComponentApplyResultList)
                        {
                            //whatever wasn't mandatory gets taken into account when determining if a reboot is needed between replies
                            if (mandatoryUpdateSetIds.FirstOrDefault(mandatoryUpdate => mandatoryUpdate.ReleaseId == item.UpdateComponent.ReleaseId) == null)
                            {
                                isRebootRequired |= new ApplyResultCodeUnit(item.Code).IsRebootRequired;
                                anyNonMandatory = true;
                            }
                        }
                    }
                    else if (Constants.Client.IsConsumerClient(ApplicationName) && isPrescribedReboot)
                    {
                        ServiceCfg.UpdateScheduler.IsMandatoryUpdatesRebootPending = new ConfigValue<bool>(false, true); // don't need this flag anymore we know this is a prescribed reboot
                        _Monitor.CurrentServiceState = ServiceStateMonitor.ServiceStates.Operational_RebootIsPending;
                        ScheduleARebootOrNotifyIfNeeded(true, true, false, true, false);
                        anyNonMandatory = false; //a prescribed reboot will be prompted for only the mandatory updates
                    }
                    else if (Constants.Client.IsConsumerClient(ApplicationName) && mandatoryUpdateSetIds.Count > 0)
                    {
                        foreach (var item in applyResult.UpdateComponentApplyResultList)
                        {
                            //whatever was mandatory gets the disablereboot flag set in notification call
                            if (mandatoryUpdateSetIds.FirstOrDefault(mandatoryUpdate => mandatoryUpdate.ReleaseId == item.UpdateComponent.ReleaseId) != null)
                            {
                                if (item.Code == ExtensibleApplyResultCode.PendingInstallation)
                                {
                                    // UI will disable reboot later button and show prescribed message after selfupdate is done
                                    ScheduleARebootOrNotifyIfNeeded(true, true, false, true, false);
                                    anyNonMandatory = false;
                                    break;
                                }
                            }
                            //whatever wasn't mandatory gets taken into account when determining if a reboot is needed between replies
                            else if (mandatoryUpdateSetIds.FirstOrDefault(mandatoryUpdate => mandatoryUpdate.ReleaseId == item.UpdateComponent.ReleaseId) == null)
                            {
                                isRebootRequired |= new ApplyResultCodeUnit(item.Code).IsRebootRequired;
                                anyNonMandatory = true;
                            }
                        }

                    }
                    else if (applyResult.UpdateComponentApplyResultList.Any() && (successfulDUPs > 0 || successfulPlugins > 0))
                    {
                        // Schedule a reboot or notify the user of a pending installation for normal update operations
                        isRebootRequired = applyResult.IsRebootRequired;
                        anyNonMandatory = true;
                    }
                    //the self update notification could get filtered out by ApplyUpdatesNotification.CanSendNotification()
                    //so add a special case to the anyNonmandatory test
                    else if (_NotifyInstalledSelfUpdatePackages)
                    {
                        anyNonMandatory = true;
                    }

                    if (anyNonMandatory)
                    {
                        ScheduleARebootOrNotifyIfNeeded(_RebootConsent, isRebootRequired, interactive || Constants.Client.IsSupportAssistClient(ApplicationName), false, unattended);
                    }

                    //only done if reboot consent rejected by the user
                    if (ServiceStateMonitor.IsSelfUpdate(_Monitor.CurrentServiceState))
                    {
                        _Logger.Debug("Reset to ready state because self update has completed");
                        _Monitor.CurrentServiceState = ServiceStateMonitor.ServiceStates.Operational_Ready;
                    }
                    if (ServiceStateMonitor.IsChainedUpdate(_Monitor.CurrentServiceState))
                    {
                        _Logger.Debug("Reset to ready state because chained update has completed");
                        _Monitor.CurrentServiceState = ServiceStateMonitor.ServiceStates.Operational_Ready;
                    }
                }

                ServiceCfg.UpdateScheduler.CurrentUpdateState = AutoUpdateState.Default; //BITS job auto clear event will not fire, service is still running so cleanup here
                ExitStage(ProgressStage.Apply);
                ReportOperationComplete();
            }
            finally
            {
                RemoteFile.baseDownloadLocation = "downloads.vendor.example";

                try
                {
                    if (!string.IsNullOrWhiteSpace(SecureFilePath) &&
                        Directory.Exists(Path.GetDirectoryName(SecureFilePath)))
                    {
                        Directory.Delete(Path.GetDirectoryName(SecureFilePath), true);
                    }
                }
                catch (Exception ex)
                {
                    _Logger.Error($"Could not delete the file '{Path.GetDirectoryName(SecureFilePath)}'.", ex);
                }
                finally
                {
                    SecureFilePath = string.Empty;
                }

                if (Constants.Client.IsDCUCLIClientProcessRunning() && interruptedComponents.Count == 0)
                {
                    interruptedUpdates.RemoveInterruptedOperation(InterruptedOperationsTypes.ApplyUpdates);
                }
            }

            if (_ExtendedResults)
            {
                return applyResult;
            }

            return applyResult.ConvertToLegacyResults();
        }

        #endregion
        #region Functions

        private void ProcessInvalidatedInstalledUpdates(List<TorritixUpdatePackageInfo> invalidComponents, bool isCustomCatalogUsed, bool isNMinusOneIndexCatalogUsed)
        {
            //Update self-update installed array for derivation of running self-updates. Every self update package in install cache should have a package in apply cache.
            //If it doesn't then the package has been installed on the system, and will be handled below
            var selfUpdateInstalledReleaseIdSet = ServiceCfg.UpdateScheduler.SelfUpdateInstalledReleaseIdArray.Pipe(item => (string[])item).Pipe(item => item != null ? new HashSet<string>(item) : new HashSet<string>());
            var selfUpdatesInstalled = invalidComponents.Where(item => selfUpdateInstalledReleaseIdSet.Contains(item.ReleaseId)).ToList();

            //1. Invalidated components exists in the selfUpdateInstalledReleaseIdArray. Remove the reset the array.
            if (selfUpdatesInstalled != null && selfUpdatesInstalled.Count() > 0)
            {
                var selfUpdateReleaseIds = string.Join(",", selfUpdatesInstalled.Select(item => item.ReleaseId).ToArray());
                selfUpdatesInstalled.ForEach(item => selfUpdateInstalledReleaseIdSet.Remove(item.ReleaseId));
                _Logger.Info("The update(s) [" + selfUpdateReleaseIds + "] will be removed from installed self-update list");
                ServiceCfg.UpdateScheduler.SelfUpdateInstalledReleaseIdArray = selfUpdateInstalledReleaseIdSet.ToArray();

                //Reset self update array
                if (selfUpdateInstalledReleaseIdSet.ToArray().Any())
                {
                    ServiceCfg.UpdateScheduler.SelfUpdateInstalledReleaseIdArray = selfUpdateInstalledReleaseIdSet.ToArray();
                }
                else
                {
                    ServiceCfg.UpdateScheduler.SelfUpdateInstalledReleaseIdArray = null;
                }

                _Logger.Info("The update(s) [" + selfUpdateReleaseIds + "] will be removed from pending updates list.");
                PersistentPendingInstallUpdate.Remove(selfUpdatesInstalled);

                _Logger.Debug("Install completed event will be sent for self-update package(s): [" + selfUpdateReleaseIds + "].");
                SendTelemetryEventsForInstalledSelfUpdates(selfUpdatesInstalled, isCustomCatalogUsed, isNMinusOneIndexCatalogUsed);

                foreach (var item in selfUpdatesInstalled)
                {
                    // remember which updates successfully install via self update as "installed"
                    IgnoreList.RememberInstalledUpdate(item.ReleaseId, true, DateTime.Now);
                    _Logger.Info("Remember installed updates: '" + item.ReleaseId.ToString() + "' for '" + item.Name + "'");
                    invalidComponents.Remove(item);
                }
                _Logger.Info("Updates applied notification, will be sent to the client for installed  self-update package(s).");
                _NotifyInstalledSelfUpdatePackages = true;
            }

            //2.1. Invalidated components that aren't in self-update. Clear from the pending list
            if (invalidComponents?.Count > 0)
            {
                var invalidating = string.Join(",", invalidComponents.Select(item => item.ReleaseId).ToArray());
                _Logger.Info("The update(s) [" + invalidating + "] will be removed from pending updates list.");
                PersistentPendingInstallUpdate.Remove(invalidComponents);
            }
        }

        /// <summary>CLI parameters and value logging</summary>
        /// <param name="extendedParameters">Extended parameter dictionary</param>
        public static void LogExtendedParameters(Dictionary<string, object> extendedParameters)
        {
            var debugParams = ExtendedParameters.EnumerateExtendedParameters(extendedParameters);
            foreach (var param in debugParams)
            {
                _Logger.Debug($"Extended parameter [{param.Key}]");
            }
        }

        public static List<string> GetUpdatedFailedUpdatePackageList(ExtendedApplicableUpdatesData scannedData)
        {
            List<string> failedUpdatesList = new List<string>();
            var failedItems = scannedData.GetFailedTorritixUpdatePackageInfoList();
            failedItems?.ForEach(failedItem =>
            {
                if (!IgnoreList.CheckIfUpdatePreviouslySucceeded(Newtonsoft.Json.JsonConvert.DeserializeObject<TorritixUpdatePackageInfo>(failedItem).ReleaseId))
                {
                    failedUpdatesList.Add(failedItem);
                }
            });
            return failedUpdatesList;
        }

        #endregion
    }

}
