using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Torritix.Obviria.FrameworkCore.Storage;
using Torritix.Obviria.Update.Operations;
using Torritix.Obviria.Update.Operations.Domain;
using Xunit;

namespace Torritix.Tests.Operations
{
    public class MachineLayerTests
    {
        private const string CIMV2 = @"root\cimv2";
        private const string ENCRYPTION = @"root\cimv2\security\microsoftvolumeencryption";
        /// <summary>
        /// Registry path of the system restore settings, ending in a backslash so value names can
        /// be appended.
        /// </summary>
        private const string RESTORE_PATH = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore\";

        public MachineLayerTests()
        {
            TestEnvironment.Use();
            // Resetting per test keeps EditMachine changes from leaking into the next test.
            TestEnvironment.ResetMachine();
        }

        [Fact]
        public void SystemDetailsComeFromTheStandInMachine()
        {
            var details = WmiQuery.GetSystemDetailsWmi();

            Assert.Equal("Microsoft", details.Vendor);
            Assert.Equal("10.0.22631", details.Version);
            Assert.Equal("0A1B", details.SystemId);
            Assert.Equal("x64", details.Architecture);
        }

        /// <summary>
        /// In these rows, an id containing G and a three-character id are both refused as an empty
        /// string; 32-bit maps to x86, ARM 64-bit to x64, and null to an empty string.
        /// </summary>
        [Theory]
        [InlineData("0A1G", "32-bit", "", "x86")]
        [InlineData("0A1", "ARM 64-bit", "", "x64")]
        [InlineData(null, null, "", "")]
        public void SystemDetailsRefuseInvalidIdsAndMapArchitectures(string sku, string architecture, string expectedId, string expectedArchitecture)
        {
            TestEnvironment.EditMachine(CIMV2, space =>
            {
                space.Instance("Win32_ComputerSystem")["SystemSKUNumber"] = sku;
                space.Instance("Win32_OperatingSystem")["OSArchitecture"] = architecture;
                // With Manufacturer removed, Vendor is expected to be empty in every row.
                space.Instance("Win32_OperatingSystem").Remove("Manufacturer");
            });

            var details = WmiQuery.GetSystemDetailsWmi();

            Assert.Equal(expectedId, details.SystemId);
            Assert.Equal(expectedArchitecture, details.Architecture);
            Assert.Equal("", details.Vendor);
        }

        [Fact]
        public void PlatformUpdateEventsKeepOneInstancePerReleaseIdAndOnlyTheLatestLists()
        {
            PlatformUpdateEventsProvider.Update_UpdateEventsWmiClass("REL01", 1, 2, 0);
            PlatformUpdateEventsProvider.Update_UpdateEventsWmiClass("REL02", 1, 2, 0);
            // A second write for REL01 replaces its values rather than adding an instance, so two
            // instances remain and REL01 holds 3, 4, 5.
            PlatformUpdateEventsProvider.Update_UpdateEventsWmiClass("REL01", 3, 4, 5);
            PlatformUpdateEventsProvider.Update_NonComplianceListWmiClass("A,B");
            // The list and rate classes keep only the last value written, here C and 75.
            PlatformUpdateEventsProvider.Update_NonComplianceListWmiClass("C");
            PlatformUpdateEventsProvider.Update_PenetrationRateWmiClass("50");
            PlatformUpdateEventsProvider.Update_PenetrationRateWmiClass("75");

            var events = Instances("UpdateEvents");
            Assert.Equal(new[] { "REL01", "REL02" }, events.Select(e => (string)e["SWBReleaseID"]).OrderBy(id => id));
            var rel01 = events.Single(e => (string)e["SWBReleaseID"] == "REL01");
            Assert.Equal(new object[] { 3, 4, 5 }, new[] { rel01["ComponentType"], rel01["EventType"], rel01["ExecutionReturnCode"] });
            Assert.Equal(new object[] { "C" }, Instances("NonComplianceList").Select(i => i["NCUpdateList"]));
            Assert.Equal(new object[] { "75" }, Instances("PenetrationRate").Select(i => i["UpToDateRate"]));
        }

        [Fact]
        public void SystemRestoreRecordsBeginAndEndPointsOnlyWhenEnabled()
        {
            // An RPSessionInterval of 0 means system restore is off: creation returns false and no
            // restore point is written.
            Registry.SetValue(RESTORE_PATH + "RPSessionInterval", 0, Microsoft.Win32.RegistryValueKind.DWord);
            Assert.False(LocalSystem.CreateSystemRestore("disabled"));
            Assert.Empty(new ManagementClass(@"root\default:SystemRestore").GetInstances());

            Registry.SetValue(RESTORE_PATH + "RPSessionInterval", 1, Microsoft.Win32.RegistryValueKind.DWord);
            // With no creation frequency set beforehand, none is left afterwards; a preset 1440
            // further down is kept as it was.
            Registry.DeleteValue(RESTORE_PATH + "SystemRestorePointCreationFrequency");
            Assert.True(LocalSystem.CreateSystemRestore("first"));
            Assert.Null(Registry.GetValue(RESTORE_PATH + "SystemRestorePointCreationFrequency", null));

            Registry.SetValue(RESTORE_PATH + "SystemRestorePointCreationFrequency", 1440, Microsoft.Win32.RegistryValueKind.DWord);
            Assert.True(LocalSystem.CreateSystemRestore("second"));
            Assert.Equal(1440, Registry.GetValue(RESTORE_PATH + "SystemRestorePointCreationFrequency", null));

            var points = new ManagementClass(@"root\default:SystemRestore").GetInstances().ToList();
            Assert.Equal(new[] { "first", "first", "second", "second" }, points.Select(p => (string)p["Description"]));
            // Each successful call writes two points with the same description, event type 100
            // then 101, giving four points for two calls.
            Assert.Equal(new long[] { 100, 101, 100, 101 }, points.Select(p => Convert.ToInt64(p["EventType"])));
        }

        /// <summary>
        /// BatteryStatus 2 counts as on mains and 1 as on battery; with no Win32_Battery instance,
        /// the adapter is taken as connected.
        /// </summary>
        [Theory]
        [InlineData(2, true)]
        [InlineData(1, false)]
        [InlineData(null, true)]
        public void PowerAdapterFollowsTheBattery(int? batteryStatus, bool expected)
        {
            TestEnvironment.EditMachine(CIMV2, space =>
            {
                if (batteryStatus == null)
                {
                    space.Instance("Win32_Battery").Remove();
                }
                else
                {
                    space.Instance("Win32_Battery")["BatteryStatus"] = batteryStatus;
                }
            });

            Assert.Equal(expected, LocalSystem.IsPowerAdapterConnected());
        }

        [Fact]
        public void BitLockerIsSuspendedAndResumedOnTheOsVolume()
        {
            bool logged = false;
            Assert.True(LocalSystem.IsBitLockerEnabledOnAnyVolume());
            // logged is passed by reference for the helper to set; its value is not checked here.
            Assert.True(LocalSystem.IsBitLockerEnabledOnAnyOSVolume(ref logged));
            Assert.False(LocalSystem.IsBitLockerOperationInProgress());

            // Suspension reports the volumes it suspended, here only C:, and ProtectionStatus
            // drops to 0 until re-enabling sets it back to 1.
            Assert.True(LocalSystem.SuspendBitLockerOnOSVolume(out var suspended));
            Assert.Equal(new[] { "C:" }, suspended.Select(v => v.DriveLetter));
            Assert.Equal(0L, (long)EncryptionVolume("C:")["ProtectionStatus"]);

            Assert.True(LocalSystem.ReEnableBitLockerOnOSVolume(suspended.ToList()));
            Assert.Equal(1L, (long)EncryptionVolume("C:")["ProtectionStatus"]);
        }

        [Fact]
        public void BitLockerRefusesLockedAndBusyVolumes()
        {
            // A locked first volume and a second volume with ProtectionStatus 2 make suspension
            // fail with nothing suspended.
            TestEnvironment.EditMachine(ENCRYPTION, space =>
            {
                space.Instance("Win32_EncryptableVolume")["Locked"] = true;
                space.Instance("Win32_EncryptableVolume", 1)["ProtectionStatus"] = 2;
            });
            Assert.False(LocalSystem.SuspendBitLockerOnOSVolume(out var suspended));
            Assert.Empty(suspended);
            Assert.False(LocalSystem.IsBitLockerOperationInProgress());

            TestEnvironment.EditMachine(ENCRYPTION, space =>
            {
                space.Instance("Win32_EncryptableVolume")["Locked"] = false;
                // ConversionStatus 2 counts as an operation in progress; with that and no key
                // protectors, suspend and re-enable both return true, yet ProtectionStatus stays
                // 0.
                space.Instance("Win32_EncryptableVolume")["ConversionStatus"] = 2;
                space.Instance("Win32_EncryptableVolume")["KeyProtectorCount"] = 0;
            });
            Assert.True(LocalSystem.IsBitLockerOperationInProgress());
            Assert.True(LocalSystem.SuspendBitLockerOnOSVolume(out suspended));
            Assert.True(LocalSystem.ReEnableBitLockerOnOSVolume(suspended.ToList()));
            Assert.Equal(0L, (long)EncryptionVolume("C:")["ProtectionStatus"]);
        }

        [Fact]
        public void TpmModelAndBiosPasswordsComeFromTheStandInMachine()
        {
            Assert.True(LocalSystem.IsTrustedPlatformModuleUtilized());
            Assert.False(LocalSystem.IsServer());
            // By default the Admin password reports Unset and the Owner password reports None.
            Assert.Equal(BiosPasswordStatus.Unset, LocalSystem.GetBiosPasswordStatusFromWmi("Admin"));
            Assert.Equal(BiosPasswordStatus.None, LocalSystem.GetBiosPasswordStatusFromWmi("Owner"));

            TestEnvironment.EditMachine(@"root\cimv2\security\microsofttpm", space => space.Instance("Win32_Tpm")["IsOwned"] = false);
            // Instance 1 of PasswordObject is the one the test later reads as the System password.
            TestEnvironment.EditMachine(@"root\dcim\sysman\wmisecurity", space => space.Instance("PasswordObject", 1)["IsPasswordSet"] = 1);

            Assert.False(LocalSystem.IsTrustedPlatformModuleUtilized());
            Assert.Equal(BiosPasswordStatus.Set, LocalSystem.GetBiosPasswordStatusFromWmi("System"));
        }

        private static List<ManagementObject> Instances(string className)
        {
            // All three provider classes live in the same PlatformUpdateEvents namespace.
            return new ManagementClass(@"root\Torritix\PlatformUpdateEvents:" + className).GetInstances().ToList();
        }

        private static ManagementObject EncryptionVolume(string driveLetter)
        {
            // Single throws unless exactly one volume has the drive letter.
            return new ManagementClass(ENCRYPTION + ":Win32_EncryptableVolume").GetInstances().Single(v => (string)v["DriveLetter"] == driveLetter);
        }
    }
}
