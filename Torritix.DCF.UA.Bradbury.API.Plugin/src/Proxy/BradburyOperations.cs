/*
 * Bridges the plugin's public API to the in-process update engine. Each API call lands here: a
 * precheck refuses bad or overlapping requests by raising a completed error event, and Run starts
 * an accepted operation on a pool thread. That operation's progress, any catalog change and its
 * final result then go out through the static proxy events. _Lock guards the running operation,
 * its name and its cancellation source, and a non-null running operation is the busy flag that
 * lets only one operation run at a time. The notification hook installed in Start turns
 * self-update notifications into events, and the registry calls keep one self-update registration
 * per application.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;

using Torritix.DCF.UA.Bradbury.API.Models;
using Torritix.Obviria.FrameworkCore.Storage;
using Torritix.Obviria.Logger;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.Update.Operations;
using Torritix.Obviria.Update.Operations.Domain;
using Torritix.Obviria.Update.Plugin;

namespace Torritix.DCF.UA.Bradbury.API.Plugin.Proxy
{
    /// <summary>
    /// The plugin's composition root: on first use it configures the service's settings and loads the global plugins, then runs
    /// the update operations in-process, one at a time, each on a background task with its own cancellation.
    /// </summary>
    internal static class BradburyOperations
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(BradburyOperations));
        private static readonly object _Lock = new object();
        /// <summary>
        /// Lazy's default mode runs Start once even under concurrent first use; an exception thrown
        /// by Start is cached and rethrown on every later access.
        /// </summary>
        private static readonly Lazy<PluginManager> _GlobalPluginManager = new Lazy<PluginManager>(Start);

        /// <summary>
        /// Non-null only while an accepted operation has not finished; Run sets and clears it, and
        /// every read or write of it happens under _Lock.
        /// </summary>
        private static Operation _RunningOperation;
        private static string _RunningOperationName;
        /// <summary>
        /// Replaced by each accepted Run and never cleared, so after an operation ends it still
        /// refers to that finished operation's source.
        /// </summary>
        private static CancellationTokenSource _Cancellation;

        /// <summary>
        /// Raised with a null sender, on the caller's thread for refusals and on a pool thread for
        /// the final event of a run.
        /// </summary>
        public static event EventHandler<OperationProgressChangedEventArgs> RaiseProgressChangedEventProxy;
        public static event EventHandler CatalogChangedEventProxy;
        public static event EventHandler<SelfUpdateNotificationInfo> SelfUpdateNotificationEventProxy;

        private static PluginManager GlobalPluginManager => _GlobalPluginManager.Value;

        /// <summary>
        /// Configures the service on first use.
        /// </summary>
        private static void EnsureStarted() => _ = _GlobalPluginManager.Value;

        /// <summary>
        /// Configures the service and hooks service notifications before the plugins load, then
        /// blocks the first caller until the global plugins have loaded.
        /// </summary>
        private static PluginManager Start()
        {
            ServiceConfiguration.Configure();
            StateMonitorFactory.GetInstance().NotificationSent += OnServiceNotification;
            var pluginManager = new PluginManager(PluginGroup.Global);
            // Wait blocks synchronously, and a failed load surfaces from Start as an
            // AggregateException.
            pluginManager.LoadAsync(CancellationToken.None).Wait();
            _Logger.Info(string.Format("Started with {0} global plugin(s)", pluginManager.PluginHoodList.Count));
            return pluginManager;
        }

        private static void OnServiceNotification(object sender, string content)
        {
            // Content is a notification type name, a ';', then a JSON payload; the limit of 2
            // keeps any ';' inside the JSON in parts[1]. Content without ';' gives one part and is
            // ignored, as is any other type.
            var parts = content.Split(new[] { ';' }, 2);
            if (parts.Length == 2 && parts[0] == ServiceStateMonitor.SSMNotificationTypes.SendSelfUpdateAvailablNotification.ToString())
            {
                // Deserialized with Json.NET on the thread that sent the notification.
                SelfUpdateNotificationEventProxy?.Invoke(null, JsonConvert.DeserializeObject<SelfUpdateNotificationInfo>(parts[1]));
            }
        }

        public static Task<CurrentProgressInfo> CheckServiceStateAsync()
        {
            // Reading the name and the progress under one lock keeps them from the same operation;
            // when idle both are null, so From reports an empty name, stage None and zero
            // counters, and the task is already complete.
            lock (_Lock)
            {
                return Task.FromResult(CurrentProgressInfo.From(ServiceState, _RunningOperationName, _RunningOperation?.GetProgress()));
            }
        }

        public static bool GetApplicableUpdatesDataAsyncPrecheck(string clientRequestID, ApplicationInfo appinfo, ProxyInfo proxyCredentials, Uri catalogLocation, Dictionary<string, object> extendedParameters)
        {
            // Scans need no component list, so only the request id, the application info and the
            // busy state are checked; proxy, catalog and extended parameters are not inspected.
            return Precheck(clientRequestID, appinfo, null, false);
        }

        public static bool DownloadUpdatesAsyncPrecheck(string clientRequestID, ApplicationInfo appinfo, List<TorritixUpdatePackageInfo> updateComponents, ProxyInfo proxyCredentials,
            Uri catalogLocation, Dictionary<string, object> extendedParameters)
        {
            // Downloads and applies are also refused when the component list is null or empty.
            return Precheck(clientRequestID, appinfo, updateComponents, true);
        }

        public static bool ApplyUpdatesAsyncPrecheck(string clientRequestID, ApplicationInfo appinfo, List<TorritixUpdatePackageInfo> updateComponents, ProxyInfo proxyCredentials,
            Uri catalogLocation, Dictionary<string, object> extendedParameters)
        {
            return Precheck(clientRequestID, appinfo, updateComponents, true);
        }

        public static Task GetApplicableUpdatesDataAsync(string clientRequestID, ApplicationInfo appinfo, ProxyInfo proxyCredentials, Uri catalogLocation, Dictionary<string, object> extendedParameters)
        {
            // Only scans pass watchCatalog, so CatalogChangedEvent follows scans alone. The
            // factory reads GlobalPluginManager, so a first scan starts the service inside Run's
            // lock.
            return Run(clientRequestID, "Scan", () => new ScanOperation(appinfo, GlobalPluginManager, proxyCredentials, catalogLocation, extendedParameters), true);
        }

        public static Task DownloadUpdatesAsync(string clientRequestID, ApplicationInfo appinfo, List<TorritixUpdatePackageInfo> updateComponents, ProxyInfo proxyCredentials,
            Uri catalogLocation, Dictionary<string, object> extendedParameters)
        {
            // This factory does not read GlobalPluginManager, so a download does not itself
            // trigger Start.
            return Run(clientRequestID, "Download", () => new DownloadOperation(appinfo, updateComponents, proxyCredentials, extendedParameters), false);
        }

        public static Task ApplyUpdatesAsync(string clientRequestID, ApplicationInfo appinfo, List<TorritixUpdatePackageInfo> updateComponents, ProxyInfo proxyCredentials,
            Uri catalogLocation, Dictionary<string, object> extendedParameters)
        {
            return Run(clientRequestID, "Apply", () => new ApplyUpdateOperation(appinfo, updateComponents, GlobalPluginManager, false, proxyCredentials, catalogLocation,
                extendedParameters, true), false);
        }

        public static Task<DateTime> GetLastCheckForUpdate(string clientRequestID, ApplicationInfo appinfo)
        {
            // Started first so ServiceCfg is configured before its timestamp is read.
            EnsureStarted();
            return Task.FromResult((DateTime)ServiceCfg.LastCheckTimestamp);
        }

        public static Task<List<string>> GetInstalledComponentList(string clientRequestID, ApplicationInfo appinfo)
        {
            EnsureStarted();
            // Started first so the configured service state exists before the installed release
            // ids are read.
            return Task.FromResult(IgnoreList.GetInstalledReleaseIds());
        }

        public static Task CancelCurrentOperation(string clientRequestID, ApplicationInfo appinfo)
        {
            lock (_Lock)
            {
                _Logger.Info(string.Format("[{0}] Cancel requested for [{1}]", clientRequestID, _RunningOperationName));
                // Only signals the token of the current run; the operation must observe it, and
                // its end is reported by the usual final event. With nothing running this signals
                // the last finished run's source or nothing, which later runs never see because
                // Run creates a new source.
                _Cancellation?.Cancel();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Records the application's component, update action and callback where the service's self-update check reads them.
        /// </summary>
        public static Task<bool> RegisterForSelfUpdate(string clientRequestID, ApplicationInfo appinfo, SelfUpdateClient client)
        {
            EnsureStarted();
            // Refused with false, and without any event, when appinfo is null or the component id
            // is null or blank.
            if (appinfo == null || string.IsNullOrWhiteSpace(client?.ComponentId))
            {
                return Task.FromResult(false);
            }

            // One key per application, named by Identifier or else Name, so registering the same
            // application again overwrites its three values. Example: root R with identifier null
            // and name App gives key R\App, and Registry.SetValue treats the last segment as the
            // value name.
            var key = ServiceCfg.UpdateRegistry.GetRegistryFullPath() + @"\" + (appinfo.Identifier ?? appinfo.Name);
            Registry.SetValue(key + @"\" + ServiceCfg.UpdateRegistry.COMPONENT_ID, client.ComponentId, Microsoft.Win32.RegistryValueKind.String);
            // Stored as a DWORD holding the enum's numeric value; a null callback path becomes an
            // empty string.
            Registry.SetValue(key + @"\" + ServiceCfg.UpdateRegistry.UPDATE_ACTION, (int)client.UpdateAction, Microsoft.Win32.RegistryValueKind.DWord);
            Registry.SetValue(key + @"\" + ServiceCfg.UpdateRegistry.UPDATE_CALLBACK, client.CallbackPath ?? string.Empty, Microsoft.Win32.RegistryValueKind.String);
            _Logger.Info(string.Format("[{0}] '{1}' registered component {2} for {3}", clientRequestID, appinfo.Name, client.ComponentId, client.UpdateAction));
            return Task.FromResult(true);
        }

        /// <summary>
        /// Removes the registrations of <paramref name="componentId"/>; false when there were none.
        /// </summary>
        public static Task<bool> UnRegisterForSelfUpdate(string clientRequestID, ApplicationInfo appinfo, string componentId)
        {
            EnsureStarted();
            var removed = false;
            // EnumerateKeys yields the full path of each application key under the root, or none
            // when the root is missing; appinfo is not used, so every application whose component
            // id matches is unregistered.
            foreach (var key in Registry.EnumerateKeys(ServiceCfg.UpdateRegistry.GetRegistryFullPath()))
            {
                if (Registry.GetValue(key + @"\" + ServiceCfg.UpdateRegistry.COMPONENT_ID, null) as string != componentId)
                {
                    continue;
                }

                foreach (var value in new[] { ServiceCfg.UpdateRegistry.COMPONENT_ID, ServiceCfg.UpdateRegistry.UPDATE_ACTION, ServiceCfg.UpdateRegistry.UPDATE_CALLBACK })
                {
                    // Only the three values are deleted and the application's key stays; a value
                    // that is already missing is skipped.
                    Registry.DeleteValue(key + @"\" + value);
                }
                removed = true;
            }
            return Task.FromResult(removed);
        }

        /// <summary>
        /// Read each time an event is built, so every event carries the state at the moment it is
        /// raised.
        /// </summary>
        private static string ServiceState => StateMonitorFactory.GetInstance().CurrentServiceState.ToString();

        private static bool Precheck(string clientRequestID, ApplicationInfo appinfo, List<TorritixUpdatePackageInfo> updateComponents, bool needsUpdates)
        {
            string error;
            lock (_Lock)
            {
                // Checks run in this order and the first failure wins; an empty request id with a
                // null appinfo reports only the request id. The lifted comparison on
                // updateComponents?.Count is false for null, so null and empty lists are both
                // refused.
                error = string.IsNullOrWhiteSpace(clientRequestID) ? "A client request id is required"
                    : appinfo == null ? "The application info is required"
                    : needsUpdates && !(updateComponents?.Count > 0) ? "No updates were requested"
                    : _RunningOperation != null ? string.Format("The service is busy with [{0}]", _RunningOperationName)
                    : null;
            }
            if (error == null)
            {
                return true;
            }

            // The refusal is reported as a completed progress event for the request, and false is
            // returned.
            RaiseError(clientRequestID, error);
            return false;
        }

        private static void RaiseError(string clientRequestID, string error)
        {
            _Logger.Warn(string.Format("[{0}] Refused: {1}", clientRequestID, error));
            // No operation name or progress is given, so Progress shows the service state with an
            // empty name, stage None and zero counters.
            RaiseProgressChangedEventProxy?.Invoke(null, new OperationProgressChangedEventArgs
            {
                ClientRequestID = clientRequestID,
                IsComplete = true,
                ErrorMessage = error,
                Progress = CurrentProgressInfo.From(ServiceState, null, null),
            });
        }

        private static Task Run(string clientRequestID, string name, Func<Operation> createOperation, bool watchCatalog)
        {
            Operation operation;
            CancellationToken token;
            lock (_Lock)
            {
                // Checked again because another request can start between its precheck and this
                // lock.
                if (_RunningOperation != null)
                {
                    RaiseError(clientRequestID, string.Format("The service is busy with [{0}]", _RunningOperationName));
                    return Task.CompletedTask;
                }
                // Created under the lock, so a factory that first reads GlobalPluginManager holds
                // _Lock while the service starts and the plugins load, and state checks wait
                // meanwhile.
                operation = createOperation();
                _RunningOperation = operation;
                _RunningOperationName = name;
                // A fresh source per run keeps a cancel of an earlier run from reaching this one.
                _Cancellation = new CancellationTokenSource();
                token = _Cancellation.Token;
            }

            // Checksum of the Pdk applicability cache before the run, null when the cache has no
            // data.
            var catalogBefore = ApplicabilityCachesManager.GetCacheInstance(CacheCatalogType.Pdk).GetData()?.CatalogChecksum;
            // Subscribed before the task starts so no progress change is missed; each change is
            // tagged with this request's id and operation name.
            operation.ProgressChanged += (sender, progress) => RaiseProgressChangedEventProxy?.Invoke(null, new OperationProgressChangedEventArgs
            {
                ClientRequestID = clientRequestID,
                Progress = CurrentProgressInfo.From(ServiceState, name, progress),
            });

            return Task.Run(() =>
            {
                OperationResult result = null;
                string error = null;
                try
                {
                    // An exception leaves result null and sends its message in the final event, so
                    // the returned task does not fault because of the operation.
                    result = operation.Run(token);
                }
                catch (Exception ex)
                {
                    _Logger.Error(string.Format("[{0}] {1} failed", clientRequestID, name), ex);
                    error = ex.Message;
                }
                finally
                {
                    // Busy state is cleared before the final event so a client reacting to it can
                    // start the next operation at once; the cancellation source is left in place.
                    lock (_Lock)
                    {
                        _RunningOperation = null;
                        _RunningOperationName = null;
                    }
                }

                var catalogAfter = ApplicabilityCachesManager.GetCacheInstance(CacheCatalogType.Pdk).GetData()?.CatalogChecksum;
                // Only for scans, and only when both checksums exist and differ: A then B raises
                // the event, null then B does not, A then A does not.
                if (watchCatalog && catalogBefore != null && catalogAfter != null && catalogBefore != catalogAfter)
                {
                    CatalogChangedEventProxy?.Invoke(null, EventArgs.Empty);
                }

                // Comes after any catalog change event and carries the result or the error
                // together with the operation's last progress.
                RaiseProgressChangedEventProxy?.Invoke(null, new OperationProgressChangedEventArgs
                {
                    ClientRequestID = clientRequestID,
                    IsComplete = true,
                    Result = result,
                    ErrorMessage = error,
                    Progress = CurrentProgressInfo.From(ServiceState, name, operation.GetProgress()),
                });
            });
        }
    }
}
