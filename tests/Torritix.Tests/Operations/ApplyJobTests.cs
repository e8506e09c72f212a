using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using Torritix.Obviria.Update.Operations;
using Torritix.Obviria.Update.Operations.Domain;
using Torritix.Obviria.Update.Plugin;
using Xunit;

namespace Torritix.Tests.Operations
{
    public class ApplyJobTests
    {
        private static readonly ApplicationInfo Client = new ApplicationInfo { Name = "Test Client", Identifier = "test-client", Version = "1.0", TelemetryConsent = true };

        private readonly Dictionary<string, object> _Parameters = new Dictionary<string, object>
        {
            { "BASE_DOWNLOAD_LOCATION", new Uri(TestEnvironment.Catalog + "/").AbsoluteUri },
        };

        public ApplyJobTests()
        {
            TestEnvironment.Use();
            TestEnvironment.ResetMachine();
            Torritix.Obviria.Transfer.RemoteFile.baseDownloadLocation = (string)_Parameters["BASE_DOWNLOAD_LOCATION"];
            ApplicabilityCachesManager.GetCacheInstance(CacheCatalogType.Pdk).ClearCache();
        }

        private ExtendedApplicableUpdatesData Scan()
        {
            return (ExtendedApplicableUpdatesData)new ScanOperation(Client, new PluginManager(PluginGroup.Global), extendedParameters: _Parameters).Run(CancellationToken.None);
        }

        private static string DriverVersion(string deviceId) =>
            (string)new ManagementClass(@"root\cimv2:Win32_PnPSignedDriver").GetInstances().Single(item => (string)item["DeviceID"] == deviceId)["DriverVersion"];

        [Fact]
        public void ScanFindsWhatTheMachineNeedsAndAnswersAgainFromTheCache()
        {
            var first = Scan();
            Assert.Equal(ExtendedApplicableUpdatesData.ScanReturnCodes.Success, first.GetReturnCode());
            Assert.Equal(new[] { "AUD02", "BIOS1", "CHP01", "DOCK1", "FW001", "RDR03", "TCU07", "WLAN1" }, first.PdkUpdates.Select(package => package.ReleaseId).OrderBy(id => id));
            Assert.False(first.TestAnyAuxiliaryFlags(ExtendedApplicableUpdatesData.AuxiliaryScanCodes.WasCachedResult));

            var second = Scan();
            Assert.True(second.TestAnyAuxiliaryFlags(ExtendedApplicableUpdatesData.AuxiliaryScanCodes.WasCachedResult));
            Assert.Equal(8, second.PdkUpdates.Count);
        }

        [Fact]
        public void TwoDriversAreDownloadedCheckedInstalledAndRecorded()
        {
            var requested = Scan().PdkUpdates.Where(package => package.ReleaseId == "WLAN1" || package.ReleaseId == "AUD02").ToList();

            var result = (ExtendedUpdatesApplyResult)new ApplyUpdateOperation(Client, requested, new PluginManager(PluginGroup.Global),
                extendedParameters: _Parameters, extendedResults: true).Run(CancellationToken.None);

            var codes = result.UpdateComponentApplyResultList.ToDictionary(item => item.UpdateComponent.ReleaseId, item => item.Code);
            Assert.Equal(ExtensibleApplyResultCode.Success, codes["WLAN1"]);
            Assert.Equal(ExtensibleApplyResultCode.SuccessWithRebootNeeded, codes["AUD02"]);
            Assert.True(result.IsRebootRequired);
            Assert.Equal("22.110.0.1", DriverVersion(@"PCI\VEN_8086&DEV_A0F0"));
            Assert.True(IgnoreList.CheckIfUpdatePreviouslySucceeded("WLAN1"));
            Assert.Equal(2, new ManagementClass(@"root\Torritix\PlatformUpdateEvents:UpdateEvents").GetInstances().Count(e => new[] { "WLAN1", "AUD02" }.Contains((string)e["SWBReleaseID"])));
            Assert.DoesNotContain(Scan().PdkUpdates, package => package.ReleaseId == "WLAN1" || package.ReleaseId == "AUD02");
        }
    }
}
