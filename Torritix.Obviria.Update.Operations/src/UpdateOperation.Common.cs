/*
 * Provides shared helpers that concrete update operations, built on Operation, call for
 * downloading, extracting, cancelling, reboot handling and client notification. Downloads and cab
 * or dup extraction go through RemoteFile. Reboot decisions are written to the persisted scheduler
 * store, to ServiceCfg and to the static _Monitor state, so other parts of the service can see
 * them afterwards. It also checks whether the system ID still resolves in the index catalog, logs
 * update lists, creates restore points, and tells registered client applications about applicable
 * self updates, running a signed callback executable when one is configured.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Torritix.Obviria.FrameworkCore.Serialization;
using Torritix.Obviria.FrameworkCore.Storage;
using Torritix.Obviria.Logger;
using Torritix.Obviria.ServiceShell.Logger;
using Torritix.Obviria.ServiceShell.Notifications;
using Torritix.Obviria.UserSettings.Configuration;
using Torritix.Obviria.Configuration;
using Torritix.Obviria.Transfer;
using Torritix.Obviria.Update.Operations.Domain;
using Torritix.Obviria.Update.Operations.Domain.LegacyDCU.Common;
using Torritix.Obviria.Update.Operations.Domain.Models;
using UpdateRegistryCfg = Torritix.Obviria.ServiceShell.Configuration.ServiceCfg.UpdateRegistry;
using Torritix.Obviria.User;
using System.Globalization;
using Torritix.Obviria.Update.Verification;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.FrameworkCore;
using Constants = Torritix.Obviria.UserSettings.Configuration.Constants;
namespace Torritix.Obviria.Update.Operations
{
    using Torritix.Obviria.Execution;
    using Torritix.Obviria.InstantRestore;
    using Torritix.Obviria.FrameworkCore.Utility;

    internal abstract partial class UpdateOperation : Operation
    {
        #region Structs

        /// <summary>
        /// Simple object declaration that takes a 
        /// <seealso cref="Torritix.Obviria.Update.Operations.UpdateOperation.ProgressStage" />
        /// and an int value between 0-100 to indicate progress within the stage.
        /// </summary>
        protected sealed class StageWeight
        {
            /// <summary>
            /// The weight is stored as given; the constructor does not enforce the 0-100 range from
            /// the summary, so callers must keep within it.
            /// </summary>
            public StageWeight(ProgressStage stage, int weight)
            {
                Stage = stage;
                Weight = weight;
            }

            public ProgressStage Stage { get; private set; }

            public int Weight { get; private set; }
        }
        #endregion

        #region Fields
        /// <summary>
        /// Resolved once, at type initialization, from the update service path and the downloads
        /// directory name.
        /// </summary>
        private static readonly string DefaultDownloadPath = Path.Combine(FilePathUtility.UpdateServiceFullPath, FilePathUtility.DOWNLOADS_DIRECTORY);
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(UpdateOperation));
        /// <summary>
        /// Static, so every operation in the process reads and writes service state through the
        /// same monitor obtained at type initialization.
        /// </summary>
        protected static readonly ServiceStateMonitor _Monitor = StateMonitorFactory.GetInstance();
        /// <summary>
        /// One-based: the first package is 1, not 0.
        /// </summary>
        private int _CurrentPackage = 1; // Track which update package we are performing operations on (e.g. for notifications to client)
        private List<int> BIOSReturnCodeIgnoreList = new List<int> { 1, 4, 5 };
        private List<String> ALLOWED_DOMAINS = new List<String> { DOWNLOADS_URL, DL_DOWNLOAD_URL, TORRITIX_UPDATER_DOWNLOAD_URL };
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor to setup any shared functionality
        /// </summary>
        /// <param name="operationRequest">The request for this operation</param>
        /// <param name="proxyInfo">Proxy information from the user</param>
        /// <param name="extendedParameters">The extended parameters parameter allows for generic settings to be set without disrupting existing functionality</param>
        protected UpdateOperation(OperationRequest operationRequest, ProxyInfo proxyInfo, Dictionary<string, object> extendedParameters = null) : base(operationRequest)
        {
            // Kept for later network calls; IsSystemIdInIndexCatalog passes it to the catalog
            // query.
            ProxyInfo = proxyInfo;
            // Set the Default source location received as an API
            if (ExtendedParameters.CheckExtendedParamsExists(extendedParameters))
            {
                // The (bool?) cast gives null when the stored value is null; any non-null value
                // must be a boxed bool or the cast throws InvalidCastException.
                InventoryDomain.IsDefaultSourceLocationFromApi = (bool?)ExtendedParameters.GetValidExtendedParameter("DEFAULT_SOURCELOCATION", extendedParameters);
            }
            else
            {
                // With no extended parameters the flag is set to null rather than left at whatever
                // value it already held.
                InventoryDomain.IsDefaultSourceLocationFromApi = null;
            }
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Only the inventory file is passed into the legacy parameters; the other arguments are
        /// null or empty. The caching-related ISV config returned for this application and proxy is
        /// wrapped as the LegacyDcuConfig of a new ApplicabilityCacheConfig.
        /// </summary>
        protected ApplicabilityCacheConfig GetIsvApplicabilityCacheConfig(ProxyInfo proxy, string inventoryFile = null)
        {
            var legacyDcuConfigParameters = new LegacyDcuConfigParameters(null, inventoryFile, null, null, "");
            var legacyDcuConfig = ApplicabilityConfig.GetCachingRelatedIsvUpdateConfig(ApplicationIdentifier, proxy, legacyDcuConfigParameters);
            return new ApplicabilityCacheConfig() { LegacyDcuConfig = legacyDcuConfig };
        }
        /// <summary>
        /// Download a file
        /// </summary>
        /// <param name="appName">The name of the calling application</param>
        /// <param name="remote">The remote path and file</param>
        /// <param name="local">The local path and file name</param>
        /// <param name="proxyInfo">Proxy information for rest queries</param>
        /// <param name="useLongTimeOut">Whether the download file should use a standard or long timeout value</param>
        /// <returns>returns true if no error occurred</returns>
        protected static bool DownloadFile(string appName, Uri remote, string local, ProxyInfo proxyInfo, CancellationToken cancellationToken, bool useLongTimeOut = false, Action<IFileTransferOperation> interruptFunction = null, bool isCatalog = false)
        {
            // The token is wrapped in a Nullable so RemoteFile.Download always receives one. The
            // boolean result is passed through unchanged.
            return RemoteFile.Download(appName, remote, local, proxyInfo, new CancellationToken?(cancellationToken), useLongTimeOut, interruptFunction, isCatalog);
        }
        /// <summary>
        /// Extract a cab (archived file)
        /// </summary>
        /// <param name="file">The local path and file to the archived cabinet file</param>
        /// <param name="destination">The path to the destination directory where the extracted files will be copied to</param>
        /// <returns>returns true if no error occurred</returns>
        protected static bool ExtractCab(string file, string destination, Action<float> progress = null)
        {
            // Thin wrapper; the optional progress callback is handed to RemoteFile as is, and its
            // result is returned unchanged.
            return RemoteFile.ExtractAllFilesFromCab(file, destination, progress);
        }

        /// <summary>
        /// Extract a dup
        /// </summary>
        /// <param name="file">The local path and file to the archived dup file</param>
        /// <param name="destination">The path to the destination directory where the extracted files will be copied to</param>
        /// <returns>returns true if no error occurred</returns>
        protected static bool ExtractDup(string file, string destination, Action<float> progress = null)
        {
            // Same pattern as ExtractCab, but for dup archives.
            return RemoteFile.ExtractAllFilesFromDup(file, destination, progress);
        }

        /// <summary>
        /// Does nothing unless cancellation was requested. When it was, the cancellation is logged
        /// and CleanUp runs before ThrowIfCancellationRequested raises OperationCanceledException,
        /// so cleanup happens before the stack unwinds.
        /// </summary>
        protected void AbortIfCanceled(CancellationToken cancellationToken, Action CleanUp = null)
        {
            if (cancellationToken.IsCancellationRequested) // Someone wants to cancel us!
            {
                LogExtension.ActivityNormal(_Logger, ApplicationName, "Operation Canceled by user.", null, nameof(AbortIfCanceled));
                CleanUp?.Invoke();
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Never returns normally. The message is logged as activity and the full exception as an
        /// error, then CleanUp runs, and finally the same exception object is thrown.
        /// </summary>
        protected void AbortWithException(Exception ex, Action CleanUp = null)
        {
            LogExtension.ActivityNormal(_Logger, ApplicationName, "Operation ended with exception: " + ex.Message, null, nameof(AbortWithException));
            _Logger.Error("Operation ended with exception", ex);
            CleanUp?.Invoke();
            throw ex;
        }

        /// <summary>
        /// Because this is async void, callers cannot await it. Everything before the await runs on
        /// the caller's thread: the scheduler and state updates happen before the call returns, and
        /// the notification outcome is handled later. The reboot branch picks one of four paths:
        /// commercial deferral, no console session, consent, or the fallback with no consent. The
        /// prescribed-reboot block then runs on top of whichever branch was taken.
        /// </summary>
        protected async void ScheduleARebootOrNotifyIfNeeded(bool consent, bool isRebootNeeded, bool suppressNotification = false, bool prescribedUpdateReboot = false, bool isScheduledOperation = false)
        {
            // consent -> whether user has consented (cancel and restart later or restart now). This param is passed as "false" for phase 3 of iMRV scenario.
            // isRebootNeeded -> Indicates Reboot is required post install. This will be true always in iMRV scenario.
            // suppressNotification -> Indicates whether to suppress the notification. This param is passed as "true", when there is no RM Later or RM Now available.
            _Logger.Debug($"consent = {consent}, isRebootNeeded  = {isRebootNeeded}, suppressNotification = {suppressNotification}");
            // The app ID that scheduled events are registered under.
            string scheduledEventAppID = string.Empty;
            // Support-assist clients register under the client application name; every other
            // client reuses the app ID found most often in the existing scheduler events.
            if (Constants.Client.IsSupportAssistClient(ApplicationName))
                scheduledEventAppID = ClientApplicationInfo.GetAppInfo().Name;
            else
                scheduledEventAppID = GetScheduledEventAppID();
            // Stays None when no notification should be sent, for example on the
            // no-console-session path.
            Torritix.Obviria.FrameworkCore.NotificationType notificationType = NotificationType.None;
            if (isRebootNeeded)
            {
                // Deferral path: every condition must hold. The client is commercial, the run is
                // scheduled, there is no consent, restart deferral is enabled in settings, and the
                // interval and count strings pass Helper.IsValidDeferrals. The (bool) cast
                // requires the setting to hold a bool.
                if (Constants.Client.IsCommercialClient(ApplicationName) && isScheduledOperation && !consent &&
                    (bool)Settings.Schedule.SystemRestartDeferral && Helper.IsValidDeferrals((string)Settings.Schedule.DeferRestartInterval, (string)Settings.Schedule.DeferRestartCount))
                {
                    // The current UTC boot time is stored as the pending-reboot marker, together
                    // with the RequiredRebootPending service state.
                    ServiceCfg.RequiredRebootPending = BootTime.GetUtcBootTime();
                    _Monitor.CurrentServiceState = ServiceStateMonitor.ServiceStates.RequiredRebootPending;

                    using (var scheduler = Scheduler.Scheduler.CreateScheduler(ServiceCfg.UpdateScheduler.ServiceSchedulerStorageFullPath))
                    {
                        scheduler.RegisterOneTimeEvent(scheduledEventAppID, 11, DateTime.Now);//NotificationID.DUSE023 - prompts Deferring...
                        // Convert.ToInt16 is applied to strings already checked by
                        // IsValidDeferrals; the product is computed in int.
                        short deferralInterval = Convert.ToInt16((string)Settings.Schedule.DeferRestartInterval);
                        short deferralCount = Convert.ToInt16((string)Settings.Schedule.DeferRestartCount);
                        // The overall deferral window is count times interval, in hours. For
                        // example, interval 4 and count 3 give 12, so the final event is set for
                        // 12 hours from now.
                        int totalRestartTime = deferralCount * deferralInterval;
                        DateTime scheduleDateTime = DateTime.Now + TimeSpan.FromHours(totalRestartTime);                        
                        List<DateTime> deferralIntervals = Helper.CreateNotificationIntervals(deferralInterval, deferralCount);
                        // When Helper returns no interval list, the stored timestamps are reset to
                        // the config default instead of a serialized list.
                        ServiceCfg.UpdateScheduler.RestartDeferralTimestamps = deferralIntervals != null ? Json.Serialize<List<DateTime>>(deferralIntervals) : ConfigValue<string>.Default;
                        // Stored as month/day and 24-hour time, with no year, using the invariant
                        // culture so the digits do not depend on the machine locale.
                        ServiceCfg.UpdateScheduler.MaximumDeferralRestartTime = scheduleDateTime.ToString("MM/dd HH:mm", CultureInfo.InvariantCulture);
                        scheduler.RegisterOneTimeEvent(scheduledEventAppID, 6, scheduleDateTime); //NotificationID.DUSE022 - prompts notification text with remaining postponings in next window 
                    }
                }
                else if (!LogonUser.AnyActiveConsoleSession)
                {
                    ServiceCfg.RequiredRebootPending = BootTime.GetUtcBootTime();
                    _Monitor.CurrentServiceState = ServiceStateMonitor.ServiceStates.RequiredRebootPending;
                    using (var scheduler = Scheduler.Scheduler.CreateScheduler(ServiceCfg.UpdateScheduler.ServiceSchedulerStorageFullPath))
                    {
                        scheduler.RegisterOneTimeEvent(scheduledEventAppID, 6, DateTime.Now + TimeSpan.FromSeconds(IMMEDIATE_REBOOT_INTERVAL));
                    }
                }
                else if (consent)
                {
                    ServiceCfg.RequiredRebootPending = BootTime.GetUtcBootTime();
                    _Monitor.CurrentServiceState = ServiceStateMonitor.ServiceStates.RequiredRebootPending;
                    using (var scheduler = Scheduler.Scheduler.CreateScheduler(ServiceCfg.UpdateScheduler.ServiceSchedulerStorageFullPath))
                    {
                        if (scheduler.RegisterOneTimeEvent(scheduledEventAppID, 6, DateTime.Now + TimeSpan.FromMinutes(5)) != null)
                        {
                            notificationType = prescribedUpdateReboot
                                ? NotificationType.SystemRestartPrescribedUpdate
                                : NotificationType.SystemRestart;
                        }
                    }
                }
                else
                {
                    // No consent while a user is signed in: the reboot is recorded as required but
                    // the state becomes RequiredRebootCancel. The user is told via the
                    // prescribed-update or cancel notification.
                    ServiceCfg.RequiredRebootPending = BootTime.GetUtcBootTime();
                    _Monitor.CurrentServiceState = ServiceStateMonitor.ServiceStates.RequiredRebootCancel;
                    notificationType = prescribedUpdateReboot ? NotificationType.SystemRestartPrescribedUpdate : NotificationType.SystemRestartCancel;
                }
            }
            else
            {
                // No reboot needed, so the only outcome is the install-complete notification.
                notificationType = NotificationType.UpdatesInstallComplete;
            }

            // Runs after the branch above and can override its state and notification. On the
            // consent path, for example, the five-minute event already exists and the 61- and
            // 55-minute events are added as well.
            if (prescribedUpdateReboot)
            {
                _Logger.Info("Applied prescribed update requires system reboot");

                using (var scheduler = Scheduler.Scheduler.CreateScheduler(ServiceCfg.UpdateScheduler.ServiceSchedulerStorageFullPath))
                {
                    // The && short-circuits: if the 61-minute registration returns null, the
                    // 55-minute one is never attempted and the failure branch runs.
                    if (scheduler.RegisterOneTimeEvent(
                            scheduledEventAppID,
                            6,
                            DateTime.Now + TimeSpan.FromMinutes(61)) !=
                        null && //After One Hour - open RemindMe Later option 
                        scheduler.RegisterOneTimeEvent(
                            scheduledEventAppID,
                            7,
                            DateTime.Now + TimeSpan.FromMinutes(55)) != null) //Five minutes before scheduled system restart - reminder system restart soon
                    {
                        _Logger.Info("successfully scheduled prescribed update system reboot");

                        // Resets the prescribed remind-me-later interval to five minutes for this
                        // new prescribed reboot.
                        ServiceCfg.UpdateScheduler.PrescribedRemindMeLaterIntervalMinutes = PrescribedRemindMeLaterInterval.FiveMinutes;

                        _Monitor.CurrentServiceState = ServiceStateMonitor.ServiceStates.RequiredRebootPending;
                        // Local time, unlike the UTC boot time stored in RequiredRebootPending.
                        ServiceCfg.PrescribedUpdateRebootPending = DateTime.Now;
                    }
                    else
                    {
                        _Logger.Error("Failed to schedule prescribed update system reboot");
                        _Logger.Info("Notifying user that the applied prescribed update requires system reboot");
                        // On failure the user is still told a restart is needed, through the
                        // cancel notification, and the state becomes RequiredRebootCancel.
                        _Monitor.CurrentServiceState = ServiceStateMonitor.ServiceStates.RequiredRebootCancel;
                        notificationType = NotificationType.SystemRestartCancel;
                    }
                }
            }

            // Nothing is queued when the type is None or the caller suppressed notifications.
            if (notificationType != NotificationType.None && !suppressNotification)
            {
                var notify = AppNotifications.QueueEvent(ApplicationInfo, notificationType); // send message that reboot is required (or not)
                await notify;
                // The notification is stored as pending only when it was actually sent. Result is
                // read after the await, so it does not block.
                if (notify.Result == NotificationResult.Sent)
                    ServiceCfg.UpdateScheduler.PendingNotification = new PendingNotification(ApplicationInfo, notificationType);
            }
        }

        /// <summary>
        /// Registers event 5 under the client application name to fire immediately. The scheduler
        /// is disposed as soon as the event is stored.
        /// </summary>
        protected void SchedulePendingUpdates()
        {
            using (var scheduler = Scheduler.Scheduler.CreateScheduler(ServiceCfg.UpdateScheduler.ServiceSchedulerStorageFullPath))
            {
                scheduler.RegisterOneTimeEvent(ClientApplicationInfo.GetAppInfo().Name, 5, DateTime.Now);
                _Logger.Info("'Torritix Client Management Service' scheduled to install pending and self updates");
            }
        }
        /// <summary>
        /// This detects if the system id has been removed from the Index Catalog
        /// after the inventory scan has been completed.
        /// When the system id is deprecated, the index catalog no longer contains
        /// the system id and uses a deltanotsupported stub to tell clients that the system
        /// is no longer supported.
        /// </summary>
        /// <param name="applicationName">The name of the calling application.</param>
        /// <param name="cancellationToken">A request to abort the check.</param>
        /// <returns></returns>
        protected bool IsSystemIdInIndexCatalog(string applicationName, CancellationToken cancellationToken)
        {
            // Placed outside the try, so a cancellation raised here reaches the caller. A
            // cancellation thrown later inside the try is caught and yields true.
            AbortIfCanceled(cancellationToken);
            try
            {
               
                // Without a system ID the check cannot be made, so the system is assumed
                // supported.
                var systemId = InventoryDomain.GetSystemId();
                if (string.IsNullOrEmpty(systemId))
                {
                    _Logger.Warn("Unable to determine if this system is supported because the System ID is unknown");
                    return true;
                }

                // Run a query for the minimal amount of data from the catalog.gz 
                // to see if this system is in that catalog.
                // Use a new ExtendedApplicableUpdatesData instance with the default source location flag set to false, only for this catalog.gz existence query
                var extendedApplicableUpdatesData = ExtendedApplicableUpdatesData.CreateEmptyExtendedApplicableUpdatesData();
                // A fresh, empty results object is used so failures from this probe do not mix
                // with the main scan data. Unsupported is reported only when the lookup returns
                // null and the probe recorded at least one failed catalog; a null lookup with no
                // failures still gives true.
                if (CatalogDomain.GetSystemCatalogInfo(extendedApplicableUpdatesData, applicationName, ProxyInfo, cancellationToken, string.Empty, InventoryDomain.IsDefaultSourceLocation, systemId, out _) == null)
                {
                    //Looks like we can't access the catalog
                    List<SupportedCatalogInformation> failedList = extendedApplicableUpdatesData.GetFailedCatalogList();
                    // failedList?.Count > 0 is false when the list is null, because lifted
                    // comparison with null gives false.
                    if (failedList?.Count > 0)
                    {
                        _Logger.Warn($"System ID {systemId} is not supported in the specified catalog");
                        return false;
                    }

                }
            }
            catch (Exception ex)
            {
                // Any error is logged and swallowed, so an error leads to "supported" (true)
                // rather than blocking the operation.
                _Logger.Debug(ex.Message, ex);
                _Logger.Warn("Unable to determine if this system is supported because there was an error");
            }

            return true;
        }

        protected void ArchiveInventoryXmlFile()
        {
            InventoryDomain.ArchiveInventoryXmlFile();
        }

        protected void LogPdkUpdatesList(IReadOnlyList<TorritixUpdatePackageInfo> updates)
        {
            // Null and empty lists are logged the same way.
            if (updates == null || !updates.Any())
            {
                _Logger.Info("There are [0] updates");
                return;
            }
            // The list is scanned twice. Since each update is either inventoried or not, the two
            // counts add up to updates.Count.
            int InventoriedUpdatesCount = GetInventoriedStatusCount(updates, true);
            int NotInventoriedUpdatesCount = GetInventoriedStatusCount(updates, false);

            _Logger.Info($"There are [{updates.Count}] updates (Inventoried={InventoriedUpdatesCount}, Not Inventoried={NotInventoriedUpdatesCount})");

            for (int i = 0; i < updates.Count; i++)
            {
                // InboxDriver = True is appended only when an inventory version exists and
                // Versioning.VersionCompare finds it equal to the vendor version, for example
                // vendor 1.2.0 against inventory 1.2.0. Otherwise the line is the same without
                // that field.
                if (!string.IsNullOrEmpty(updates[i].InventoryVersion) && Versioning.VersionCompare(updates[i].VendorVersion, updates[i].InventoryVersion) == CompareResult.Equal)
                {
                    _Logger.Info($"[{i + 1}] {updates[i].ReleaseId}, {updates[i].Name}, {updates[i].VendorVersion}, Inventoried = {updates[i].IsInventoryComponent}, Inventory Version = {(string.IsNullOrEmpty(updates[i].InventoryVersion) ? "empty" : updates[i].InventoryVersion)}, RequiresPowerAdapter = {updates[i].IsPowerAdapterRequired}, InboxDriver = True");
                }
                else
                {
                    _Logger.Info($"[{i + 1}] {updates[i].ReleaseId}, {updates[i].Name}, {updates[i].VendorVersion}, Inventoried = {updates[i].IsInventoryComponent}, Inventory Version = {(string.IsNullOrEmpty(updates[i].InventoryVersion) ? "empty" : updates[i].InventoryVersion)}, RequiresPowerAdapter = {updates[i].IsPowerAdapterRequired}");
                }
            }
        }

        protected void LogIsvUpdatesList(IReadOnlyList<IsvDevice> updates)
        {
            if (updates == null || !updates.Any())
            {
                _Logger.Info("There are [0] updates");
                return;
            }

            _Logger.Info($"There are [{updates.Count}] updates:");

            for (int i = 0; i < updates.Count; i++)
            {
                // Entries are numbered from 1 in the log, matching LogPdkUpdatesList.
                _Logger.Info($"[{i + 1}] {updates[i].ComponentId}, {updates[i].Name}");
            }
        }

        /// <summary>
        /// Counts updates whose IsInventoryComponent equals isInInventory, and returns 0 for an
        /// empty list. LogPdkUpdatesList calls it only after ruling out null and empty lists.
        /// </summary>
        private int GetInventoriedStatusCount(IReadOnlyList<TorritixUpdatePackageInfo> updateList, bool isInInventory)
        {
            if (updateList != null && !(updateList.Count > 0))
            {
                return 0;
            }

            int count = updateList.Count(update =>
            {
                bool found = update.IsInventoryComponent == isInInventory;
                return found;
            });

            return count;
        }

        /// <summary>
        /// Returns the app ID that appears most often among stored scheduler events. For example,
        /// [A, B, A] gives A. GroupBy keeps first-seen order and OrderByDescending is stable, so on
        /// a tie the ID seen first wins. An empty list makes First throw, and the catch then falls
        /// back to the client application name.
        /// </summary>
        public string GetScheduledEventAppID()
        {
            try
            {
                List<string> appIdList = new List<string>();
                using (var scheduler = Scheduler.Scheduler.CreateScheduler(ServiceCfg.UpdateScheduler.ServiceSchedulerStorageFullPath))
                {
                    appIdList = scheduler.GetEventsAppIdList();
                }
                return appIdList.GroupBy(s => s).OrderByDescending(s => s.Count()).First().Key;
            }
            catch (Exception ex)
            {
                _Logger.Error("Error fetching AppId from UpdateScheduler.dat: " + ex.ToString());
                return ClientApplicationInfo.GetAppInfo().Name;
            }
        }

        

        /// <summary>
        /// This creates the instant restore point
        /// </summary>
        /// <param name="instantRestore">This is the instant restore interface that has a LocalSystem callback assigned to it</param>
        /// <returns></returns>
        protected static bool CreateInstantRestorePoint(InstantRestoreInterface instantRestore)
        {
            // In demo mode no restore point is made and false is returned, while
            // CreateSystemRestore returns true in demo mode.
            if (ServiceCfg.DemoMode.IsEnabled)
            {
                _Logger.Info("Skip as DemoMode is Enabled");
                return false;
            }
            // The fixed service name is used as the restore point description.
            return instantRestore.CreateInstantRestorePoint("Torritix Client Management Service");
        }
        /// <summary>
        /// Create the system restore point
        /// </summary>
        /// <returns></returns>
        protected static bool CreateSystemRestore()
        {
            // Demo mode reports success without creating anything.
            if (ServiceCfg.DemoMode.IsEnabled)
                return true;

            return LocalSystem.CreateSystemRestore("Torritix Client Management Service");
        }

        /// <summary>
        /// Messages are matched exactly and case-sensitively, so any change in wording drops to the
        /// default case.
        /// </summary>
        private static void SetExtendedAuxiliaryErrorCode(ExtendedApplicableUpdatesData results, string exceptionMessage)
        {
            // A null message has no matching case and falls to default, like any unmatched text.
            switch (exceptionMessage)
            {
                case "Root element is missing.":
                    results.SetExtendedAuxiliaryErrorCode(ExtendedApplicableUpdatesData.ExtendedAuxiliaryScanCodes.scanStateRootError);

                    break;
                case "Inventory missing or incorrect root node":
                    results.SetExtendedAuxiliaryErrorCode(ExtendedApplicableUpdatesData.ExtendedAuxiliaryScanCodes.scanStateRootError2);

                    break;
                case "Inventory XML data is invalid or corrupt":
                    results.SetExtendedAuxiliaryErrorCode(ExtendedApplicableUpdatesData.ExtendedAuxiliaryScanCodes.scanStateSystemNodeError);
                    break;

                case "Missing System Node":
                    results.SetExtendedAuxiliaryErrorCode(ExtendedApplicableUpdatesData.ExtendedAuxiliaryScanCodes.scanStateMissingSystem);
                    break;

                case "Inventory missing or corrupt system info data":
                    results.SetExtendedAuxiliaryErrorCode(ExtendedApplicableUpdatesData.ExtendedAuxiliaryScanCodes.scanStateMissingSystem2);
                    break;

                case "Missing OperatingSystem node":
                    results.SetExtendedAuxiliaryErrorCode(ExtendedApplicableUpdatesData.ExtendedAuxiliaryScanCodes.scanStateMissingOperatingSystem);
                    break;

                case "Inventory missing or corrupt OS data":
                    results.SetExtendedAuxiliaryErrorCode(ExtendedApplicableUpdatesData.ExtendedAuxiliaryScanCodes.scanStateMissingOperatingSystem2);
                    break;

                case "Missing Device nodes":
                    results.SetExtendedAuxiliaryErrorCode(ExtendedApplicableUpdatesData.ExtendedAuxiliaryScanCodes.scanStateMissingDevice);
                    break;

                case "Inventory missing or corrupt system device data":
                    results.SetExtendedAuxiliaryErrorCode(ExtendedApplicableUpdatesData.ExtendedAuxiliaryScanCodes.scanStateMissingDevice2);
                    break;
                default:
                    // Both arms set scanStateCorruptValues, so every message that reaches default,
                    // whether or not it starts with the prefix, maps to that code.
                    if (exceptionMessage != null && exceptionMessage.StartsWith("Invalid inventory data found"))
                        results.SetExtendedAuxiliaryErrorCode(ExtendedApplicableUpdatesData.ExtendedAuxiliaryScanCodes.scanStateCorruptValues);
                    else
                        results.SetExtendedAuxiliaryErrorCode(ExtendedApplicableUpdatesData.ExtendedAuxiliaryScanCodes.scanStateCorruptValues);
                    break;
            }
        }
        #region Self Update notification methods
        /// <summary>
        /// Only application-type updates with a non-blank ComponentIdMatchingInventory are
        /// considered. Each subkey under the update registry path is one registered application,
        /// holding its component ID, update action and callback path. A single try wraps the loop,
        /// so an exception outside the inner notification try ends the pass for all remaining
        /// applications, and it is only logged.
        /// </summary>
        public static void CheckSelfUpdateNotificationForClients(ExtendedApplicableUpdatesData results)
        {
            try
            {
                // The ?. chain gives null when results or PdkUpdates is null, and the check below
                // then skips the whole pass.
                List<TorritixUpdatePackageInfo> applicableAuxForClients = results?.PdkUpdates?.Where(update => update.ComponentType == ComponentType.Application && !string.IsNullOrWhiteSpace(update.ComponentIdMatchingInventory))?.ToList();
                if (applicableAuxForClients != null && applicableAuxForClients.Count > 0)
                {
                    _Logger.Debug("Checking self update notification for registered applications");
                    foreach (var application in Registry.EnumerateKeys(UpdateRegistryCfg.GetRegistryFullPath()))
                    {
                        // The application name is the last segment of the registry key path.
                        var appName = Path.GetFileName(application);
                        _Logger.Info($"Checking self update notification for {appName}");
                        var componentID = Registry.GetValue(Path.Combine(application, UpdateRegistryCfg.COMPONENT_ID), default(object)) as string;
                        // A missing value defaults to Notify. The stored value is unboxed straight
                        // to UpdateAction.
                        var updateAction = (UpdateAction)(Registry.GetValue(Path.Combine(application, UpdateRegistryCfg.UPDATE_ACTION), UpdateAction.Notify));
                        var appCallback = Registry.GetValue(Path.Combine(application, UpdateRegistryCfg.UPDATE_CALLBACK), default(object)) as string;
                        // Matching uses string.Equals, which is ordinal and case-sensitive. A null
                        // componentID never matches, so that application goes to the no-match
                        // branch.
                        IEnumerable<TorritixUpdatePackageInfo> componentIdMatch = applicableAuxForClients.Where(update => !string.IsNullOrWhiteSpace(update.ComponentIdMatchingInventory) && update.ComponentIdMatchingInventory.Equals(componentID));
                        if (componentIdMatch != null && componentIdMatch.Any())
                        {
                            _Logger.Info($"There is an update available for {appName} with ComponentID = {componentID}");
                            // When several updates share the component ID, only the first in list
                            // order is announced.
                            TorritixUpdatePackageInfo componentIdMatchingInventory = componentIdMatch.First();
                            var selfUpdateNotification = new SelfUpdateNotificationInfo(componentIdMatchingInventory.ComponentIdMatchingInventory, componentIdMatchingInventory.VendorVersion, componentIdMatchingInventory.ReleaseId);
                            if (selfUpdateNotification != null)
                            {
                                try
                                {
                                    var type = ServiceStateMonitor.SSMNotificationTypes.SendSelfUpdateAvailablNotification.ToString();
                                    // The broadcast payload is the notification type name, a
                                    // semicolon, then the JSON of the notification info.
                                    var content = $"{type};{Json.SerializeJSON<SelfUpdateNotificationInfo>(selfUpdateNotification)}";
                                    _Monitor.SendNotification(content);
                                    // Blocks the thread for the delay after each announced
                                    // application, so total time grows with the number of matching
                                    // applications.
                                    Thread.Sleep(SELF_UPDATE_NOTIFICATION_DELAY);
                                    _Logger.Info($"Broadcast Notification send to clients with Content = {type}");
                                }
                                catch (Exception e)
                                {
                                    // A failed broadcast is logged and the loop continues; the
                                    // silent-install check below still runs.
                                    _Logger.Error(e.Message, e);
                                }
                            }
                            // Only SilentInstall runs the callback; with Notify, the broadcast is
                            // the only action.
                            if (updateAction == UpdateAction.SilentInstall)
                            {
                                _Logger.Info($"Update Action = {updateAction} for {appName}, so callback URI will be checked and if it is available and valid then will get executed.");
                                var isValidSelfUpdateExecutable = CheckIfValidSelfUpdateExecutable(appCallback, appName);
                                if (isValidSelfUpdateExecutable)
                                {
                                    _Logger.Info($"Callback = {appCallback} for {appName} is available and valid, so it is going to execute.");
                                    var exitCode = InvokeSelfUpdateExecutable(appCallback);
                                    _Logger.Info($"{appName} exited with exit code: {exitCode}");
                                }
                            }
                        }
                        else
                        {
                            _Logger.Info($"No match available for {appName} with ComponentID = {componentID}");
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                _Logger.Error(ex.Message, ex);
            }
        }
        /// <summary>
        /// Valid only when the path is non-blank, the file exists, its extension equals
        /// EXE_EXTENSION ignoring case, and VerificationWrapper.SafeIsTorritixSigned returns true.
        /// Each failing case is logged and gives false.
        /// </summary>
        private static bool CheckIfValidSelfUpdateExecutable(string executablePath, string appName)
        {
            bool isValid = true;
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                _Logger.Info($"Callback URI registry for {appName} is empty.");
                isValid = false;
            }
            else
            {
                if (File.Exists(executablePath) && Path.GetExtension(executablePath).Equals(EXE_EXTENSION, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!VerificationWrapper.SafeIsTorritixSigned(executablePath))
                    {
                        _Logger.Info($"Callback URI of {appName} is not Torritix Signed.");
                        isValid = false;
                    }
                }
                else
                {
                    _Logger.Debug($"Callback URI of {appName} does not exist or incorrect extension.");
                    isValid = false;
                }
            }
            return isValid;
        }

        private static int InvokeSelfUpdateExecutable(string executablePath)
        {
            // Runs the callback with no arguments, bounded by EXECUTION_TIMEOUT. The exit code is
            // read right after Start and returned only for logging.
            var callback = ExecutionFactory.CreateExecution(executablePath, string.Empty, true, true, timeout: EXECUTION_TIMEOUT);
            callback.Start();
            return callback.ExitCode;
        }
        #endregion
        #endregion

        #region Sub Classes
        /// <summary>
        /// Sub class containing totals for progress update calculations
        /// </summary>
        private sealed class Completion
        {
            public float Stage { get; }
            public float Total { get; }

            /// <summary>
            /// Immutable once built: both values are set here and exposed only through getters.
            /// </summary>
            public Completion(float stage, float total)
            {
                Stage = stage;
                Total = total;
            }
        }
        #endregion
    }
}
