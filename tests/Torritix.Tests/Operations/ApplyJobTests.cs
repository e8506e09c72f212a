using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Xml.Linq;
using Torritix.Obviria.Update.Operations;
using Torritix.Obviria.Update.Operations.Domain;
using Torritix.Obviria.Update.Plugin;
using Xunit;

namespace Torritix.Tests.Operations
{
    public class ApplyJobTests
    {
        /// <summary>
        /// TelemetryConsent is true; the apply test expects telemetry entries for this client in
        /// the holding directory.
        /// </summary>
        private static readonly ApplicationInfo Client = new ApplicationInfo { Name = "Test Client", Identifier = "test-client", Version = "1.0", TelemetryConsent = true };

        /// <summary>
        /// An instance field, so each test starts with one parameter pointing downloads at the test
        /// catalog directory, written with a trailing slash.
        /// </summary>
        private readonly Dictionary<string, object> _Parameters = new Dictionary<string, object>
        {
            { "BASE_DOWNLOAD_LOCATION", new Uri(TestEnvironment.Catalog + "/").AbsoluteUri },
        };

        public ApplyJobTests()
        {
            TestEnvironment.Use();
            TestEnvironment.ResetMachine();
            Torritix.Obviria.Configuration.ConfigManager.ResetAll(typeof(Torritix.Obviria.ServiceShell.Configuration.ServiceCfg));
            // Clearing this cache is what lets the first scan in a test report WasCachedResult as
            // false.
            ApplicabilityCachesManager.GetCacheInstance(CacheCatalogType.Pdk).ClearCache();
        }

        private ExtendedApplicableUpdatesData Scan(Uri catalog = null)
        {
            // A null catalog is passed through unchanged as catalogUri; the cast assumes the scan
            // returns extended data.
            return (ExtendedApplicableUpdatesData)new ScanOperation(Client, new PluginManager(PluginGroup.Global), catalogUri: catalog, extendedParameters: _Parameters).Run(CancellationToken.None);
        }

        /// <summary>
        /// Reads the installed driver version from WMI; Single throws unless exactly one signed
        /// driver has the device id.
        /// </summary>
        private static string DriverVersion(string deviceId) =>
            (string)new ManagementClass(@"root\cimv2:Win32_PnPSignedDriver").GetInstances().Single(item => (string)item["DeviceID"] == deviceId)["DriverVersion"];

        [Fact]
        public void ScanFindsWhatTheMachineNeedsAndAnswersAgainFromTheCache()
        {
            var first = Scan();
            Assert.Equal(ExtendedApplicableUpdatesData.ScanReturnCodes.Success, first.GetReturnCode());
            Assert.Equal(new[] { "AUD02", "BIOS1", "CHP01", "DOCK1", "FW001", "RDR03", "TCU07", "WLAN1" }, first.PdkUpdates.Select(package => package.ReleaseId).OrderBy(id => id));
            Assert.False(first.TestAnyAuxiliaryFlags(ExtendedApplicableUpdatesData.AuxiliaryScanCodes.WasCachedResult));
            Assert.Equal("downloads.vendor.example", Torritix.Obviria.Transfer.RemoteFile.baseDownloadLocation);

            var second = Scan();
            // A second scan with nothing changed is expected to come from the cache and still hold
            // the same eight packages.
            Assert.True(second.TestAnyAuxiliaryFlags(ExtendedApplicableUpdatesData.AuxiliaryScanCodes.WasCachedResult));
            Assert.Equal(8, second.PdkUpdates.Count);
        }

        [Fact]
        public void TwoDriversAreDownloadedCheckedInstalledAndRecorded()
        {
            var requested = Scan().PdkUpdates.Where(package => package.ReleaseId == "WLAN1" || package.ReleaseId == "AUD02").ToList();

            var result = (ExtendedUpdatesApplyResult)new ApplyUpdateOperation(Client, requested, new PluginManager(PluginGroup.Global),
                extendedParameters: _Parameters, extendedResults: true).Run(CancellationToken.None);

            // ToDictionary throws if one release id appears twice in the results.
            var codes = result.UpdateComponentApplyResultList.ToDictionary(item => item.UpdateComponent.ReleaseId, item => item.Code);
            Assert.Equal(ExtensibleApplyResultCode.Success, codes["WLAN1"]);
            // One reboot-needed package is enough to make IsRebootRequired true for the whole
            // result.
            Assert.Equal(ExtensibleApplyResultCode.SuccessWithRebootNeeded, codes["AUD02"]);
            Assert.True(result.IsRebootRequired);
            Assert.Equal("22.110.0.1", DriverVersion(@"PCI\VEN_8086&DEV_A0F0"));
            // The install is expected to be recorded in four places: the ignore list, a telemetry
            // file naming the UpdateCompleted event, one UpdateEvents WMI instance per release id,
            // and the next scan, which no longer lists either package.
            Assert.True(IgnoreList.CheckIfUpdatePreviouslySucceeded("WLAN1"));
            var telemetry = Directory.GetFiles(Torritix.Obviria.UserSettings.Configuration.Settings.General.TelemetryHoldingDirectory).Select(File.ReadAllText).ToList();
            Assert.Contains(telemetry, entry => entry.Contains("\"UpdateCompleted\"") && entry.Contains("WLAN1"));
            Assert.Equal(2, new ManagementClass(@"root\Torritix\PlatformUpdateEvents:UpdateEvents").GetInstances().Count(e => new[] { "WLAN1", "AUD02" }.Contains((string)e["SWBReleaseID"])));
            Assert.DoesNotContain(Scan().PdkUpdates, package => package.ReleaseId == "WLAN1" || package.ReleaseId == "AUD02");
        }

        private Dictionary<string, ExtensibleApplyResultCode> Apply(IEnumerable<TorritixUpdatePackageInfo> packages, CancellationToken token = default,
            Dictionary<string, object> extra = null, PluginManager plugins = null, Uri catalog = null)
        {
            // Copies the shared parameters so extras never change _Parameters; an extra with an
            // existing key replaces that value.
            var parameters = new Dictionary<string, object>(_Parameters);
            foreach (var item in extra ?? new Dictionary<string, object>())
            {
                parameters[item.Key] = item.Value;
            }

            var result = (ExtendedUpdatesApplyResult)new ApplyUpdateOperation(Client, packages.ToList(), plugins ?? new PluginManager(PluginGroup.Global),
                catalogUri: catalog, extendedParameters: parameters, extendedResults: true).Run(token);
            return result.UpdateComponentApplyResultList.ToDictionary(item => item.UpdateComponent.ReleaseId, item => item.Code);
        }

        /// <summary>
        /// Uses the default catalog; the Uri overload below lets a test scan an edited catalog.
        /// </summary>
        private List<TorritixUpdatePackageInfo> Scanned(params string[] releaseIds) => Scanned(null, releaseIds);

        /// <summary>
        /// Each call runs a full scan; requested ids that the scan does not return are silently
        /// absent from the list.
        /// </summary>
        private List<TorritixUpdatePackageInfo> Scanned(Uri catalog, params string[] releaseIds) => Scan(catalog).PdkUpdates.Where(package => releaseIds.Contains(package.ReleaseId)).ToList();

        [Fact]
        public void RejectedSwitchesAreRetriedAndDependenciesDecideWhatInstalls()
        {
            // DOCK1 alone cannot install; with CHP01 in the same request further down, it
            // succeeds.
            var missingDependency = Apply(Scanned("DOCK1"));
            Assert.Equal(ExtensibleApplyResultCode.MissingDependency, missingDependency["DOCK1"]);

            // A JSON round trip makes an independent copy, so giving it an id the scan never
            // returned leaves the scanned package intact and yields NotNeeded.
            var notListed = Newtonsoft.Json.JsonConvert.DeserializeObject<TorritixUpdatePackageInfo>(Newtonsoft.Json.JsonConvert.SerializeObject(Scanned("WLAN1").Single()));
            notListed.ReleaseId = "NOPE1";
            Assert.Equal(ExtensibleApplyResultCode.NotNeeded, Apply(new[] { notListed })["NOPE1"]);

            // RDR03 requires DOCK1, which misses CHIPSET; FW001 requires two chain roots, WLAN1 and AUD02.
            var dependencies = XDocument.Load(Path.Combine(TestEnvironment.Catalog, "catalog", "0A1B.xml"));
            // Adds a Requires element to each named catalog entry; Single throws unless the
            // catalog holds exactly one entry with that releaseID.
            foreach (var (releaseId, required) in new[] { ("RDR03", "DOCK1"), ("FW001", "WLAN1"), ("FW001", "AUD02") })
            {
                dependencies.Root.Elements().Single(item => (string)item.Attribute("releaseID") == releaseId).Add(new XElement("Requires", new XAttribute("identifier", required)));
            }
            // The edited catalog is saved under the test root and referenced by a file URI, whose
            // LocalPath gives the path back for saving.
            var catalog = new Uri(Path.Combine(TestEnvironment.Root, "dependencies.xml"));
            dependencies.Save(catalog.LocalPath);
            // Requesting RDR03 with DOCK1 but without CHP01 leaves DOCK1 unmet, and RDR03 is
            // expected to report MissingDependency as well.
            Assert.Equal(ExtensibleApplyResultCode.MissingDependency, Apply(Scanned(catalog, "RDR03", "DOCK1"), catalog: catalog)["RDR03"]);
            // FW001 succeeds when both roots it requires are in the same request.
            var twoRoots = Apply(Scanned(catalog, "WLAN1", "AUD02", "FW001"), catalog: catalog);
            Assert.Equal(ExtensibleApplyResultCode.Success, twoRoots["FW001"]);
            Assert.Equal(ExtensibleApplyResultCode.Success, twoRoots["WLAN1"]);

            var codes = Apply(Scanned("RDR03", "CHP01", "DOCK1"));
            Assert.Equal(ExtensibleApplyResultCode.Success, codes["RDR03"]);
            Assert.Equal(ExtensibleApplyResultCode.Success, codes["CHP01"]);
            Assert.Equal(ExtensibleApplyResultCode.Success, codes["DOCK1"]);
            Assert.Equal("10.0.2.1", DriverVersion(@"PCI\VEN_10EC&DEV_525A"));
            // The RDR03 log must show that the /f switch was refused and must hold two exit codes,
            // so the installer ran a second time after the refusal.
            var log = File.ReadAllText(Updates.DefaultLogPath(new TorritixUpdatePackageInfo { ReleaseId = "RDR03" }));
            Assert.Contains("Error converting following parameter: /f", log);
            Assert.Equal(2, log.Split('\n').Count(line => line.StartsWith("Exit code")));
        }

        [Fact]
        public void BiosUpdatesRespectBitLockerPasswordsAndPower()
        {
            var bios = Scanned("BIOS1");
            Assert.Equal(ExtensibleApplyResultCode.BitLockerRestriction, Apply(bios)["BIOS1"]);

            // BatteryStatus 1 means no power adapter, as the machine-layer tests show, so even
            // with BitLocker suspension allowed the package has restrictions; setting 2 afterwards
            // restores the adapter.
            TestEnvironment.EditMachine(@"root\cimv2", space => space.Instance("Win32_Battery")["BatteryStatus"] = 1);
            Assert.Equal(ExtensibleApplyResultCode.PackageHasRestrictions, Apply(bios, extra: new Dictionary<string, object> { { "SUSPEND_BITLOCKER", true } })["BIOS1"]);
            TestEnvironment.EditMachine(@"root\cimv2", space => space.Instance("Win32_Battery")["BatteryStatus"] = 2);

            // A set BIOS password must prevent the reboot-needed success; the password is cleared
            // again before the final run.
            TestEnvironment.EditMachine(@"root\dcim\sysman\wmisecurity", space => space.Instance("PasswordObject")["IsPasswordSet"] = 1);
            Assert.NotEqual(ExtensibleApplyResultCode.SuccessWithRebootNeeded, Apply(bios, extra: new Dictionary<string, object> { { "SUSPEND_BITLOCKER", true } })["BIOS1"]);
            TestEnvironment.EditMachine(@"root\dcim\sysman\wmisecurity", space => space.Instance("PasswordObject")["IsPasswordSet"] = 0);

            Assert.Equal(ExtensibleApplyResultCode.SuccessWithRebootNeeded, Apply(bios, extra: new Dictionary<string, object> { { "SUSPEND_BITLOCKER", true } })["BIOS1"]);
            Assert.Equal("1.12.0", new ManagementClass(@"root\cimv2:Win32_BIOS").GetInstances().Single()["SMBIOSBIOSVersion"]);
            // ProtectionStatus 0 on the first encryptable volume shows that BitLocker protection
            // is suspended after the BIOS update.
            Assert.Equal(0L, Convert.ToInt64(new ManagementClass(@"root\cimv2\security\microsoftvolumeencryption:Win32_EncryptableVolume").GetInstances().First()["ProtectionStatus"]));
        }

        [Fact]
        public void BadFilesSelfUpdatesAndCancellationAreReported()
        {
            var wlan = Scanned("WLAN1");
            // Plants a file with the wrong content where the service keeps downloads, under the
            // package's file name; the apply must fail and delete it.
            var downloads = Torritix.Obviria.UserSettings.Configuration.Settings.General.ServiceUniqueDownloadPath(out _);
            Directory.CreateDirectory(downloads);
            var file = Path.Combine(downloads, wlan.Single().File);
            File.WriteAllText(file, "not the package");
            Assert.Equal(ExtensibleApplyResultCode.Failed, Apply(wlan)["WLAN1"]);
            Assert.False(File.Exists(file));

            // The first TCU07 apply only records a pending self-update; the second completes it,
            // sets a self-update process id and raises the product version.
            Assert.Equal(ExtensibleApplyResultCode.SelfUpdatePending, Apply(Scanned("TCU07"))["TCU07"]);
            Assert.Contains(PersistentPendingInstallUpdate.Get().PendingInstallUpdates, package => package.ReleaseId == "TCU07");
            Assert.Equal(ExtensibleApplyResultCode.Success, Apply(Scanned("TCU07"))["TCU07"]);
            Assert.NotEqual(0, (int)Torritix.Obviria.ServiceShell.Configuration.ServiceCfg.UpdateScheduler.SelfUpdatePID);
            Assert.Equal("5.1.0", new ManagementClass(@"root\cimv2:Win32_Product").GetInstances().Single()["Version"]);

            var source = new CancellationTokenSource();
            var operation = new ApplyUpdateOperation(Client, Scanned("CHP01", "AUD02"), new PluginManager(PluginGroup.Global), extendedParameters: _Parameters, extendedResults: true);
            // Cancels as soon as progress reaches the Apply stage, so the test accepts either a
            // whole-operation cancel or every item reported as Canceled.
            operation.ProgressChanged += (sender, progress) => { if (progress.Stage == ProgressStage.Apply) { source.Cancel(); } };
            var result = operation.Run(source.Token);
            Assert.True(result is CanceledOperationResult
                || ((ExtendedUpdatesApplyResult)result).UpdateComponentApplyResultList.All(item => item.Code == ExtensibleApplyResultCode.Canceled));
            Assert.Equal("10.1.2.3", DriverVersion(@"PCI\VEN_8086&DEV_9A14"));
        }

        [Fact]
        public void DemoModeRunsTheDemoPackageInsteadOfEachPackage()
        {
            var packages = Scanned("CHP01", "FW001");
            // Where the service's installer puts the demo package.
            File.Copy(Path.Combine(TestEnvironment.Catalog, Updates.DEMO_DUP_FILE_NAME), Path.Combine(Torritix.Obviria.FrameworkCore.Utility.FilePathUtility.UpdateServiceFullPath, Updates.DEMO_DUP_FILE_NAME), true);
            // DemoMode is static configuration, so finally turns it off even when an assertion
            // fails.
            Torritix.Obviria.ServiceShell.Configuration.ServiceCfg.DemoMode.IsEnabled = true;
            try
            {
                var codes = Apply(packages);
                Assert.Equal(ExtensibleApplyResultCode.Success, codes["CHP01"]);
                Assert.Equal(ExtensibleApplyResultCode.SuccessWithRebootNeeded, codes["FW001"]);
                Assert.Equal("10.1.2.3", DriverVersion(@"PCI\VEN_8086&DEV_9A14"));
                Assert.Equal("1.2.0", DriverVersion(@"ACPI\TRX0001"));
            }
            finally
            {
                Torritix.Obviria.ServiceShell.Configuration.ServiceCfg.DemoMode.IsEnabled = false;
            }
        }

        [Fact]
        public void PluginPackagesInstallThroughTheStandInPlugin()
        {
            TestEnvironment.InstallStandInPlugin(File.ReadAllText(Path.Combine(TestEnvironment.Catalog, "plugin", "StandInPlugin.json")));
            var installed = Path.Combine(TestEnvironment.Catalog, "machine", "component.bin");
            // Removes a file left by an earlier run, so the final comparison proves that this
            // apply wrote it.
            if (File.Exists(installed))
            {
                File.Delete(installed);
            }

            var plugins = new PluginManager(PluginGroup.Global);
            // Plugins must be loaded before the scan, and the same manager is passed to Apply so
            // the install runs through the loaded plugin.
            plugins.LoadAsync(CancellationToken.None).Wait();

            var scan = (ExtendedApplicableUpdatesData)new ScanOperation(Client, plugins, extendedParameters: _Parameters).Run(CancellationToken.None);
            // Plugin packages are the scanned ones that carry a PluginId.
            var plugin = scan.PdkUpdates.Where(package => package.PluginId.HasValue).ToList();

            Assert.Equal(new[] { "PLG01" }, plugin.Select(package => package.ReleaseId));
            Assert.Equal(ExtensibleApplyResultCode.Success, Apply(plugin, plugins: plugins)["PLG01"]);
            Assert.Equal(File.ReadAllText(Path.Combine(TestEnvironment.Catalog, "plugin", "component.bin")), File.ReadAllText(installed));
        }

        [Fact]
        public void ConsumersGetPrescribedUpdatesAndRegisteredApplicationsAreUpdatedSilently()
        {
            // A consumer client installs a copy of FW001 given vendor version 1.2.9; afterwards
            // the same copy is NotNeeded for the regular client.
            var prescribed = Newtonsoft.Json.JsonConvert.DeserializeObject<TorritixUpdatePackageInfo>(Newtonsoft.Json.JsonConvert.SerializeObject(Scanned("FW001").Single()));
            prescribed.VendorVersion = "1.2.9";
            var consumer = new ApplicationInfo { Name = Torritix.Obviria.UserSettings.Configuration.Constants.Client.CONSUMER_UPDATE, Identifier = "consumer" };
            var result = (ExtendedUpdatesApplyResult)new ApplyUpdateOperation(consumer, new List<TorritixUpdatePackageInfo> { prescribed }, new PluginManager(PluginGroup.Global),
                extendedParameters: _Parameters, extendedResults: true).Run(CancellationToken.None);
            Assert.Equal(ExtensibleApplyResultCode.Success, result.UpdateComponentApplyResultList.Single().Code);
            Assert.Equal(ExtensibleApplyResultCode.NotNeeded, Apply(new[] { prescribed })["FW001"]);

            // Registers an application for silent install under the update registry key, with a
            // callback pointing at the TCU07 package. After an ordinary scan and a
            // scheduled-action scan, the product version is expected to be 5.1.0.
            var key = Torritix.Obviria.ServiceShell.Configuration.ServiceCfg.UpdateRegistry.GetRegistryFullPath() + @"\silent-client";
            Torritix.Obviria.FrameworkCore.Storage.Registry.SetValue(key + @"\ComponentID", "APP-TCU", Microsoft.Win32.RegistryValueKind.String);
            Torritix.Obviria.FrameworkCore.Storage.Registry.SetValue(key + @"\UpdateAction", (int)UpdateAction.SilentInstall, Microsoft.Win32.RegistryValueKind.DWord);
            Torritix.Obviria.FrameworkCore.Storage.Registry.SetValue(key + @"\UpdateCallback", Path.Combine(TestEnvironment.Catalog, "packages", "Command_Update_TCU07.exe"), Microsoft.Win32.RegistryValueKind.String);
            try
            {
                Scan();
                new ScanOperation(Client, new PluginManager(PluginGroup.Global), extendedParameters: new Dictionary<string, object>(_Parameters) { { "IS_SCHEDULED_ACTION", true } }).Run(CancellationToken.None);
                Assert.Equal("5.1.0", new ManagementClass(@"root\cimv2:Win32_Product").GetInstances().Single()["Version"]);
            }
            finally
            {
                Torritix.Obviria.FrameworkCore.Storage.Registry.DeleteValue(key + @"\ComponentID");
            }
        }
    }
}
