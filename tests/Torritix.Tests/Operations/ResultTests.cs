/*
 * Checks the result model of scans and installs. Each ExtensibleApplyResultCode is classified into
 * installed, reboot and user-activity flags and converted to a legacy ApplyResultCode. A package
 * must round-trip through the JSON strings the scan results store. Auxiliary scan flags must
 * accumulate across calls and match any overlapping mask.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Torritix.Obviria.Update.Operations.Domain;
using Xunit;

namespace Torritix.Tests.Operations
{
    public class ResultTests
    {
        /// <summary>
        /// Builds a driver package whose name is derived from its release id.
        /// </summary>
        private static TorritixUpdatePackageInfo Package(string releaseId) =>
            new TorritixUpdatePackageInfo { ReleaseId = releaseId, Name = "Driver " + releaseId, ComponentType = ComponentType.Driver };

        /// <summary>
        /// Each row gives the extended code, the three flags ApplyResultCodeUnit should report and
        /// the legacy code it converts to; for example Rebooting counts as installed with a reboot
        /// and becomes SuccessRebootRequired, while RestartCompletionReboot needs a reboot but is
        /// not installed and becomes Failed.
        /// </summary>
        [Theory]
        [InlineData(ExtensibleApplyResultCode.Success, true, false, false, ApplyResultCode.Success)]
        [InlineData(ExtensibleApplyResultCode.SuccessWithRebootNeeded, true, true, false, ApplyResultCode.SuccessRebootRequired)]
        [InlineData(ExtensibleApplyResultCode.Rebooting, true, true, false, ApplyResultCode.SuccessRebootRequired)]
        [InlineData(ExtensibleApplyResultCode.RestartCompletionReboot, false, true, false, ApplyResultCode.Failed)]
        [InlineData(ExtensibleApplyResultCode.UserActivityInProgress, false, false, true, ApplyResultCode.Pending)]
        [InlineData(ExtensibleApplyResultCode.Canceled, false, false, false, ApplyResultCode.Canceled)]
        [InlineData(ExtensibleApplyResultCode.NotNeeded, false, false, false, ApplyResultCode.NotNeeded)]
        [InlineData(ExtensibleApplyResultCode.MissingDependency, false, false, false, ApplyResultCode.Failed)]
        public void ApplyResultCodesAreClassifiedAndConvertedToLegacyCodes(ExtensibleApplyResultCode code, bool installed, bool reboot, bool userActivity, ApplyResultCode legacy)
        {
            var unit = new ApplyResultCodeUnit(code);
            Assert.Equal(installed, unit.IsPackageInstalled);
            Assert.Equal(reboot, unit.IsRebootRequired);
            Assert.Equal(userActivity, unit.IsInterruptedByUserActivity);

            // The reboot flag given to the extended result must carry over unchanged to the
            // converted legacy result.
            var extended = new ExtendedUpdatesApplyResult(new List<ExtensibleUpdateComponentApplyResult>
            {
                new ExtensibleUpdateComponentApplyResult(code, Package("AAA01")),
            }, null, reboot);
            var converted = extended.ConvertToLegacyResults();

            Assert.Equal(legacy, converted.UpdateComponentApplyResultList.Single().Code);
            // Conversion keeps the package, so its release id survives on the legacy component.
            Assert.Equal("AAA01", converted.UpdateComponentApplyResultList.Single().UpdateComponent.ReleaseId);
            Assert.Equal(reboot, converted.IsRebootRequired);
        }

        [Fact]
        public void PackagesSurviveTheJsonOfScanResults()
        {
            var results = ExtendedApplicableUpdatesData.CreateEmptyExtendedApplicableUpdatesData();
            var package = Package("BBB02");
            package.PluginId = Guid.NewGuid();
            package.Dependencies = new DependencyInfo { Requires = { "dep" } };
            package.DownloadUri = new Uri("http://127.0.0.1/pkg.exe");
            // Up-to-date packages are kept as JSON strings rather than objects.
            results.AddUpToDateTorritixUpdatePackageInfo(package);

            // Deserializing the stored string shows which fields survive the round trip: plugin
            // id, dependencies and download URI.
            var copy = JsonConvert.DeserializeObject<TorritixUpdatePackageInfo>(results.GetUpToDateTorritixUpdatePackageInfoList().Single());

            // ComponentType is checked with its == operator for both a match and a mismatch.
            Assert.True(copy.ComponentType == ComponentType.Driver);
            Assert.False(copy.ComponentType == ComponentType.Bios);
            Assert.Equal(package.PluginId, copy.PluginId);
            Assert.Equal(new[] { "dep" }, copy.Dependencies.Requires);
            Assert.Equal(package.DownloadUri, copy.DownloadUri);
        }

        [Fact]
        public void AuxiliaryFlagsAccumulateAndAreTestedForAny()
        {
            var results = ExtendedApplicableUpdatesData.CreateEmptyExtendedApplicableUpdatesData();
            results.SetScanAuxiliaryFlags(ExtendedApplicableUpdatesData.AuxiliaryScanCodes.ScanFailedInventory);
            results.SetScanAuxiliaryFlags(ExtendedApplicableUpdatesData.AuxiliaryScanCodes.WasCachedResult);

            // Both set flags accumulate: a mask matches if it shares any flag, so BadCatalog
            // combined with Inventory matches through Inventory alone.
            Assert.True(results.TestAnyAuxiliaryFlags(ExtendedApplicableUpdatesData.AuxiliaryScanCodes.ScanFailedBadCatalog | ExtendedApplicableUpdatesData.AuxiliaryScanCodes.ScanFailedInventory));
            Assert.True(results.TestAnyAuxiliaryFlags(ExtendedApplicableUpdatesData.AuxiliaryScanCodes.WasCachedResult));
            // A mask made only of flags never set does not match.
            Assert.False(results.TestAnyAuxiliaryFlags(ExtendedApplicableUpdatesData.AuxiliaryScanCodes.ScanFailedIndexOutOfDate | ExtendedApplicableUpdatesData.AuxiliaryScanCodes.ScanFailedUnsupportedSystemId));
        }
    }
}
