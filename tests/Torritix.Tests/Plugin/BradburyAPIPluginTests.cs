/*
 * Drives the plugin through its asynchronous API as a client would. Each operation reports back
 * only through RaiseProgressChangedEvent, and every event is queued in _Events. Completed and Scan
 * start an operation and then poll that queue for the matching completion event. The tests cover
 * input validation, a scan, download and apply sequence, self-update registration and
 * catalog-change events, and the cancellation of a running apply. A new test-class instance per
 * test gives each test its own plugin, started in the constructor after settings and machine state
 * are reset.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.DCF.UA.Bradbury.API.Interfaces;
using Torritix.DCF.UA.Bradbury.API.Models;
using Torritix.DCF.UA.Bradbury.API.Plugin;
using Torritix.Obviria.FrameworkCore.Storage;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.Update.Operations;
using Torritix.Obviria.Update.Operations.Domain;
using Xunit;

namespace Torritix.Tests.Plugin
{
    public class BradburyAPIPluginTests
    {
        /// <summary>
        /// The identifier names the per-client registry key read in the self-update test.
        /// </summary>
        private static readonly ApplicationInfo Client = new ApplicationInfo { Name = "Test Client", Identifier = "test-client", Version = "1.0" };
        private readonly Uri _Catalog = new Uri(Path.Combine(TestEnvironment.Catalog, "catalog", "0A1B.xml"));
        private readonly BradburyAPIPlugin _Plugin = new BradburyAPIPlugin(new Agent());
        /// <summary>
        /// Events can be raised from the plugin's worker threads while a test reads the queue, so
        /// the queue must be concurrent.
        /// </summary>
        private readonly ConcurrentQueue<OperationProgressChangedEventArgs> _Events = new ConcurrentQueue<OperationProgressChangedEventArgs>();

        public BradburyAPIPluginTests()
        {
            TestEnvironment.Use();
            TestEnvironment.ResetMachine();
            // Resets the service settings, so values changed by an earlier test do not carry into
            // this one.
            Torritix.Obviria.Configuration.ConfigManager.ResetAll(typeof(ServiceCfg));
            _Plugin.OnStartPlugin();
            _Plugin.RaiseProgressChangedEvent += (sender, e) => _Events.Enqueue(e);
        }

        /// <summary>
        /// Awaiting the call only starts the operation. The result arrives later as an IsComplete
        /// event with the same request id. The queue is checked every 50 ms, and LastOrDefault
        /// takes the newest match. After 60 seconds the method returns null, so a caller that reads
        /// Result then fails.
        /// </summary>
        private async Task<OperationProgressChangedEventArgs> Completed(Func<Task> call, string requestId)
        {
            await call();
            var deadline = DateTime.Now.AddSeconds(60);
            OperationProgressChangedEventArgs done;
            while ((done = _Events.LastOrDefault(e => e.ClientRequestID == requestId && e.IsComplete)) == null && DateTime.Now < deadline)
            {
                await Task.Delay(50);
            }

            return done;
        }

        private async Task<ExtendedApplicableUpdatesData> Scan(string requestId, Uri catalog, Dictionary<string, object> parameters = null)
        {
            // Optional filter arguments are passed as null. Parameters carry flags such as the
            // scheduled-scan marker.
            var done = await Completed(() => _Plugin.GetApplicableUpdatesDataAsync(requestId, Client, null, catalog, parameters), requestId);
            return (ExtendedApplicableUpdatesData)done.Result;
        }

        [Fact]
        public async Task PluginDescribesItselfAndReportsTheServiceState()
        {
            Assert.Equal("BradburyAPIPlugin", _Plugin.GetAgentPluginInfo().PluginName);
            // The published-interface attribute on the plugin type must name IBradburyAPIs.
            Assert.Equal(typeof(IBradburyAPIs), typeof(BradburyAPIPlugin).GetCustomAttribute<PublishedInterfaceAttribute>().Interface);

            var state = await _Plugin.CheckServiceStateAsync();
            Assert.Equal("Operational_Ready", state.ServiceState);
            // When idle, the plugin reports no operation name as an empty string.
            Assert.Equal("", state.OperationName);

            // There is no request id to wait on, so the assertion relies on the error event being
            // queued before this call's task completes.
            await _Plugin.GetApplicableUpdatesDataAsync(null, Client);
            Assert.Contains(_Events, e => e.IsComplete && e.ErrorMessage == "A client request id is required");
            // An empty package list is refused.
            await _Plugin.ApplyUpdatesAsync("empty", Client, new List<TorritixUpdatePackageInfo>());
            // The list is not empty, so the only fault left is the missing application info, and
            // that is the error reported.
            await _Plugin.DownloadUpdatesAsync("no-app", null, new List<TorritixUpdatePackageInfo> { new TorritixUpdatePackageInfo() });
            Assert.Contains(_Events, e => e.ClientRequestID == "empty" && e.ErrorMessage == "No updates were requested");
            Assert.Contains(_Events, e => e.ClientRequestID == "no-app" && e.ErrorMessage == "The application info is required");
        }

        [Fact]
        public async Task ScanDownloadApplyAndTheirRecords()
        {
            var scan = await Scan("scan-1", _Catalog);
            // The scan must also raise progress events in the ApplicabilityChecking stage before
            // it completes.
            Assert.Contains(_Events, e => e.ClientRequestID == "scan-1" && !e.IsComplete && e.Progress.Stage == ProgressStage.ApplicabilityChecking);
            var wlan = scan.PdkUpdates.Where(package => package.ReleaseId == "WLAN1").ToList();
            Assert.Single(wlan);
            // A completed scan records its time as the last update check.
            Assert.True((DateTime.Now - await _Plugin.GetLastCheckForUpdateAsync("last", Client)).TotalMinutes < 1);

            // The download is given the catalog again, so it can find the package's source.
            var download = (UpdatesDownloadResult)(await Completed(() => _Plugin.DownloadUpdatesAsync("download-1", Client, wlan, null, _Catalog), "download-1")).Result;
            Assert.Equal(DownloadResultCode.Success, download.UpdateComponentDownloadResultList.Single().Code);

            var apply = (ExtendedUpdatesApplyResult)(await Completed(() => _Plugin.ApplyUpdatesAsync("apply-1", Client, wlan, null, _Catalog), "apply-1")).Result;
            Assert.Equal(ExtensibleApplyResultCode.Success, apply.UpdateComponentApplyResultList.Single().Code);
            // After the apply, the installed-component list must include the applied release.
            Assert.Contains("WLAN1", await _Plugin.GetInstalledComponentListAsync("installed", Client));
        }

        [Fact]
        public async Task SelfUpdateRegistrationNotifiesScheduledScansAndCatalogChangesAreReported()
        {
            var notifications = new ConcurrentQueue<SelfUpdateNotificationInfo>();
            _Plugin.SelfUpdateNotification += (sender, e) => notifications.Enqueue(e);
            var catalogChanges = 0;
            _Plugin.CatalogChangedEvent += (sender, e) => catalogChanges++;

            // Registration must write the component id under the registry key of the client's
            // identifier.
            Assert.True(await _Plugin.RegisterForSelfUpdate("register", Client, new SelfUpdateClient { ComponentId = "APP-TCU", UpdateAction = UpdateAction.Notify }));
            Assert.Equal("APP-TCU", Registry.GetValue(ServiceCfg.UpdateRegistry.GetRegistryFullPath() + @"\test-client\ComponentID", null));
            // The scheduled flag marks this scan as a scheduled action, and the test expects it to
            // notify the registered component about release TCU07.
            await Scan("scheduled", _Catalog, new Dictionary<string, object> { { "IS_SCHEDULED_ACTION", true } });
            Assert.Contains(notifications, e => e.ComponentId == "APP-TCU" && e.ReleaseId == "TCU07");

            var changed = Path.Combine(TestEnvironment.Root, "changed-" + Guid.NewGuid().ToString("N") + ".xml");
            // A copy of the catalog with one release id renamed gives content that differs from
            // the original.
            File.WriteAllText(changed, File.ReadAllText(_Catalog.LocalPath).Replace("<SoftwareComponent releaseID=\"WLAN1\"", "<SoftwareComponent releaseID=\"WLAN9\""));
            await Scan("changed", new Uri(changed));
            // The count covers both scans made since the handler was attached, so the scheduled
            // scan of the original catalog must raise no change and the edited catalog exactly
            // one.
            Assert.Equal(1, catalogChanges);

            // Unregistering must remove the registry value written by the registration.
            Assert.True(await _Plugin.UnRegisterForSelfUpdate("unregister", Client, "APP-TCU"));
            Assert.Null(Registry.GetValue(ServiceCfg.UpdateRegistry.GetRegistryFullPath() + @"\test-client\ComponentID", null));
            _Plugin.OnStopPlugin();
        }

        [Fact]
        public async Task ARunningApplyIsCanceledAndASecondOperationRefused()
        {
            var packages = (await Scan("scan-2", _Catalog)).PdkUpdates.Where(package => package.ReleaseId == "CHP01" || package.ReleaseId == "AUD02").ToList();
            // Once apply-2 reaches the Apply stage, this handler cancels it. Wait blocks the
            // thread raising the event until the cancel call finishes.
            _Plugin.RaiseProgressChangedEvent += (sender, e) =>
            {
                if (e.ClientRequestID == "apply-2" && e.Progress.Stage == ProgressStage.Apply)
                {
                    _Plugin.CancelCurrentOperationAsync("cancel", Client).Wait();
                }
            };

            // The task is held and not awaited, so the apply is still running when the next
            // request arrives.
            var applying = _Plugin.ApplyUpdatesAsync("apply-2", Client, packages, null, _Catalog);
            // Waiting for the first apply-2 event ensures the operation has started before the
            // competing scan is sent.
            while (!_Events.Any(e => e.ClientRequestID == "apply-2"))
            {
                await Task.Delay(10);
            }

            await _Plugin.GetApplicableUpdatesDataAsync("busy", Client, null, _Catalog);
            // The held task is passed in, so Completed waits on the apply already running and does
            // not start a second one.
            var done = await Completed(() => applying, "apply-2");

            Assert.Contains(_Events, e => e.ClientRequestID == "busy" && e.ErrorMessage != null && e.ErrorMessage.Contains("busy"));
            // The test accepts either form of cancellation: a canceled-operation result, or an
            // apply result in which every item is marked canceled.
            Assert.True(done.Result is CanceledOperationResult
                || ((ExtendedUpdatesApplyResult)done.Result).UpdateComponentApplyResultList.All(item => item.Code == ExtensibleApplyResultCode.Canceled));
        }
    }
}
