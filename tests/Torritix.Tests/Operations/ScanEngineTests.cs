/*
 * Tests the catalog scan against a file-based server directory the constructor builds. That
 * directory holds an index mapping two system ids to one group manifest, and a manifest of four
 * driver components, and RemoteFile's base download location points at it. Tests pick a catalog by
 * system id, then run applicability against written inventories under a day window. They also
 * check the applicability cache's dirty checks and the error messages for malformed inventories.
 * The last test scans TestEnvironment's catalog with a collected inventory.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Torritix.Obviria.Transfer;
using Torritix.Obviria.Update.Operations.Domain;
using Torritix.Obviria.Update.Operations.Domain.LegacyDCU.UpdatesAnalyzer;
using Torritix.Obviria.Update.Operations.Domain.Models;
using Torritix.Obviria.UserSettings.Configuration;
using Xunit;

namespace Torritix.Tests.Operations
{
    public class ScanEngineTests
    {
        /// <summary>
        /// Each test gets its own server directory, because xUnit builds a new class instance per
        /// test.
        /// </summary>
        private readonly string _Server = Path.Combine(TestEnvironment.Root, "server-" + Guid.NewGuid().ToString("N"));

        public ScanEngineTests()
        {
            TestEnvironment.Use();
            // Configuration is reset so settings changed by one test do not leak into the next.
            Torritix.Obviria.Configuration.ConfigManager.ResetAll(typeof(Torritix.Obviria.ServiceShell.Configuration.ServiceCfg));
            Directory.CreateDirectory(Path.Combine(_Server, "catalog"));
            RemoteFile.baseDownloadLocation = new Uri(_Server).AbsoluteUri;
            // One group manifest serves two system ids; its bkc and icCab attributes feed
            // isBkcCompliant and the index entry's ICCabSourceURL.
            File.WriteAllText(Path.Combine(_Server, "catalog", "CatalogIndexPC.xml"),
                $"<ManifestIndex version='1.2' baseLocation='{new Uri(_Server).AbsoluteUri}'>" +
                "<GroupManifest path='catalog/0A1B.xml' bkc='true' icCab='ic/InventoryCollector.cab'><SystemId>0A1B</SystemId><SystemId>0C2D</SystemId></GroupManifest></ManifestIndex>");
            // OLD01 targets a device the inventory has at 1.0 and SAME1 one already at 1.5. GONE1
            // targets a device the inventory lacks. NEW01 targets a device at 2.0 but was released
            // two days ago, inside a 7-day window.
            File.WriteAllText(Path.Combine(_Server, "catalog", "0A1B.xml"), "<Manifest version='1.2'>" +
                Component("OLD01", "DEV-A", "2.0", "2026-01-01") + Component("SAME1", "DEV-B", "1.5", "2026-01-01") +
                Component("GONE1", "DEV-X", "9.0", "2026-01-01") + Component("NEW01", "DEV-C", "3.0", DateTime.Now.AddDays(-2).ToString("yyyy-MM-dd")) +
                "</Manifest>");
        }

        /// <summary>
        /// Builds one SoftwareComponent element listing only system id 0A1B.
        /// </summary>
        private static string Component(string releaseId, string target, string version, string releaseDate) =>
            $"<SoftwareComponent releaseID='{releaseId}' name='{releaseId}' vendorVersion='{version}' releaseDate='{releaseDate}' componentType='Driver' category='Test' " +
            $"path='packages/{releaseId}.exe' size='10' hash='00' target='{target}'><SystemId>0A1B</SystemId></SoftwareComponent>";

        private string Inventory(string body)
        {
            var path = Path.Combine(_Server, "inventory-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(path, body);
            return path;
        }

        /// <summary>
        /// DEV-C is given through componentID rather than deviceID, yet NEW01 still matches it in
        /// the applicability test.
        /// </summary>
        private string ValidInventory() => Inventory("<SVMInventory><System systemID='0A1B'/><OperatingSystem osArch='x64'/>" +
            "<Device deviceID='DEV-A' display='A' version='1.0'/><Device deviceID='DEV-B' display='B' version='1.5'/><Device componentID='DEV-C' display='C' version='2.0'/></SVMInventory>");

        [Fact]
        public void SystemCatalogIsChosenBySystemId()
        {
            var results = ExtendedApplicableUpdatesData.CreateEmptyExtendedApplicableUpdatesData();
            // The lookup ignores case: lowercase 0a1b finds the 0A1B group.
            var found = CatalogDomain.GetSystemCatalogInfo(results, "test", null, CancellationToken.None, "", true, "0a1b", out var indexEntry);

            Assert.Equal(4, found.Manifest.Components.Count);
            // The source path is the index baseLocation joined with the group path.
            Assert.Equal(new Uri(new Uri(_Server + "/"), "catalog/0A1B.xml").ToString(), found.SourceCatalogPath);
            Assert.Equal("ic/InventoryCollector.cab", indexEntry.ICCabSourceURL);
            Assert.True(CatalogDomain.isBkcCompliant);
            Assert.Equal(new Uri(_Server + "/"), CatalogDomain.ComputeBaseLocationURI(found));

            var missing = ExtendedApplicableUpdatesData.CreateEmptyExtendedApplicableUpdatesData();
            // An unknown id returns null, sets ScanFailedUnsupportedSystemId and records exactly
            // one failed catalog.
            Assert.Null(CatalogDomain.GetSystemCatalogInfo(missing, "test", null, CancellationToken.None, "", true, "FFFF", out _));
            Assert.True(missing.TestAnyAuxiliaryFlags(ExtendedApplicableUpdatesData.AuxiliaryScanCodes.ScanFailedUnsupportedSystemId));
            Assert.Single(missing.GetFailedCatalogList());

            var custom = ExtendedApplicableUpdatesData.CreateEmptyExtendedApplicableUpdatesData();
            // With an explicit catalog path, 0C2D still fails although the index lists it; the
            // components inside carry only 0A1B.
            Assert.Null(CatalogDomain.GetSystemCatalogInfo(custom, "test", null, CancellationToken.None, Path.Combine(_Server, "catalog", "0A1B.xml"), true, "0C2D", out _));
            Assert.True(custom.TestAnyAuxiliaryFlags(ExtendedApplicableUpdatesData.AuxiliaryScanCodes.ScanFailedUnsupportedSystemId));
            // With the boolean argument false, even the matching 0A1B returns null.
            Assert.Null(CatalogDomain.GetSystemCatalogInfo(custom, "test", null, CancellationToken.None, "", false, "0A1B", out _));
        }

        [Fact]
        public void OnlyComponentsTheMachineHasAtAnOlderVersionApplyOutsideTheDayWindow()
        {
            var catalog = CatalogDomain.GetSystemCatalogInfo(ExtendedApplicableUpdatesData.CreateEmptyExtendedApplicableUpdatesData(), "test", null, CancellationToken.None, "", true, "0A1B", out _);
            // Settings are shared, so the window is set before the config is built and restored in
            // finally.
            Settings.General.ExcludeUpdatesFromLastNDays = "7";
            try
            {
                var results = ExtendedApplicableUpdatesData.CreateEmptyExtendedApplicableUpdatesData();
                var config = ApplicabilityConfig.GetPdkUpdateConfig("test", null, new LegacyDcuConfigParameters(results, ValidInventory(), CatalogDomain.ComputeBaseLocationURI(catalog), catalog: catalog));

                // For a client other than COMMAND_UPDATE, OLD01 and NEW01 both apply in manifest
                // order; SAME1 is already at 1.5 and GONE1 has no matching device.
                Assert.Equal(new[] { "OLD01", "NEW01" }, Applicability.GetPdkUpdates(config, "Other client").Select(component => component.ReleaseId));
                // For COMMAND_UPDATE, NEW01's release two days ago falls inside the 7-day window,
                // leaving only OLD01.
                var packages = Applicability.MapToTorritixUpdateComponentInfos(Applicability.GetPdkUpdates(config, Torritix.Obviria.UserSettings.Configuration.Constants.Client.COMMAND_UPDATE), config.BaseLocationUri, config);

                var package = Assert.Single(packages);
                Assert.Equal("OLD01", package.ReleaseId);
                // InventoryVersion is the version installed on the machine, 1.0, not the catalog's
                // 2.0.
                Assert.Equal("1.0", package.InventoryVersion);
                // The download URI is the base location joined with the component path.
                Assert.Equal(new Uri(new Uri(_Server + "/"), "packages/OLD01.exe"), package.DownloadUri);
                // SAME1 is recorded as up to date in the results passed in through the config
                // parameters.
                Assert.Contains("SAME1", results.GetUpToDateTorritixUpdatePackageInfoList().First());
            }
            finally
            {
                Settings.General.ExcludeUpdatesFromLastNDays = "0";
            }
        }

        [Fact]
        public void CacheAnswersUntilTheCatalogChanges()
        {
            var cache = new ApplicabilityCache();
            var catalogPath = Path.Combine(_Server, "catalog", "0A1B.xml");
            var catalog = new CatalogInfo(catalogPath, catalogPath, null);
            var config = new ApplicabilityCacheConfig { LegacyDcuConfig = new LegacyDcuConfig { ApplicationId = "test" } };
            // A cache with nothing stored reports empty, expired or dirty.
            Assert.True(cache.IsEmptyExpiredOrDirty(config, catalog, "0"));

            // Stored under the catalog's file hash, path and window 0, so a lookup with window 7
            // or another application id counts as dirty.
            cache.SetData(config, new ApplicabilityCacheData(catalog.CatalogFileHash, catalogPath, "0", false));
            Assert.False(cache.IsEmptyExpiredOrDirty(config, catalog, "0"));
            Assert.True(cache.IsEmptyExpiredOrDirty(config, catalog, "7"));
            Assert.True(cache.IsEmptyExpiredOrDirty(new ApplicabilityCacheConfig { LegacyDcuConfig = new LegacyDcuConfig { ApplicationId = "other" } }, catalog, "0"));

            // Appending to the catalog changes its file, so a CatalogInfo built from it afterwards
            // no longer matches the stored entry.
            File.AppendAllText(catalogPath, " ");
            Assert.True(cache.IsEmptyExpiredOrDirty(config, new CatalogInfo(catalogPath, catalogPath, null), "0"));
            cache.ClearCache();
            Assert.True(cache.IsEmpty);
        }

        [Fact]
        public void MalformedInventoriesRaiseTheMessagesTheScanMaps()
        {
            // An empty file fails in the XML parser itself; the next three fail Inventory.Load's
            // own checks for the root element, the System node and the Device nodes.
            Assert.Equal("Root element is missing.", Assert.Throws<XmlException>(() => Torritix.Obviria.Update.Operations.Domain.Models.Inventory.Load(Inventory(""))).Message);
            Assert.Equal("Inventory missing or incorrect root node", Assert.Throws<ApplicationException>(() => Torritix.Obviria.Update.Operations.Domain.Models.Inventory.Load(Inventory("<Other/>"))).Message);
            Assert.Equal("Missing System Node", Assert.Throws<ApplicationException>(() => Torritix.Obviria.Update.Operations.Domain.Models.Inventory.Load(Inventory("<SVMInventory><OperatingSystem osArch='x64'/></SVMInventory>"))).Message);
            Assert.Equal("Missing Device nodes", Assert.Throws<ApplicationException>(() => Torritix.Obviria.Update.Operations.Domain.Models.Inventory.Load(Inventory("<SVMInventory><System systemID='0A1B'/><OperatingSystem osArch='x64'/></SVMInventory>"))).Message);
        }

        [Fact]
        public void StandInCatalogAndCollectorFindTheUpdatesTheMachineNeeds()
        {
            // Machine state is reset and the base download location is pointed at
            // TestEnvironment's catalog instead of the generated server.
            TestEnvironment.ResetMachine();
            RemoteFile.baseDownloadLocation = new Uri(TestEnvironment.Catalog + "/").AbsoluteUri;
            var results = ExtendedApplicableUpdatesData.CreateEmptyExtendedApplicableUpdatesData();
            var catalog = CatalogDomain.GetSystemCatalogInfo(results, "test", null, CancellationToken.None, "", true, InventoryDomain.GetSystemId(), out var indexEntry);
            // The collector directory is deleted so no earlier inventory remains there.
            if (Directory.Exists(InventoryCollector.Directory))
            {
                Directory.Delete(InventoryCollector.Directory, true);
            }

            var inventory = InventoryDomain.GetLatestInventoryXmlFile("test", CancellationToken.None, null, null, indexEntry);

            Assert.NotNull(inventory);
            var config = ApplicabilityConfig.GetPdkUpdateConfig("test", null, new LegacyDcuConfigParameters(results, inventory, CatalogDomain.ComputeBaseLocationURI(catalog), catalog: catalog));
            // Sorted before comparing, since only the set of applicable release ids is checked.
            Assert.Equal(new[] { "AUD02", "BIOS1", "CHP01", "DOCK1", "FW001", "RDR03", "TCU07", "WLAN1" },
                Applicability.GetPdkUpdates(config, "test").Select(component => component.ReleaseId).OrderBy(id => id));
        }
    }
}
