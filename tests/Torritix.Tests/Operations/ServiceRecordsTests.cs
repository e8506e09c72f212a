/*
 * Covers records the service keeps between runs. These are the pending-install list stored as JSON
 * in the registry and the ignore list that decides retries. Best-known-configuration figures are
 * published to the registry and a WMI class, and scheduler events are kept in a JSON file. Further
 * tests cover telemetry gated by consent, version comparison, deferral validation, and decryption
 * of AES password blobs and DPAPI-protected credentials. The constructor resets the machine state
 * before every test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Torritix.Obviria.Configuration.Provider;
using Torritix.Obviria.FrameworkCore.Utility;
using Torritix.Obviria.Protection;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.Update.Operations.Domain;
using Torritix.Obviria.Update.Operations.Domain.LegacyDCU.Common;
using Torritix.Obviria.UpdateTelemetry.Platinum;
using Xunit;

namespace Torritix.Tests.Operations
{
    public class ServiceRecordsTests
    {
        public ServiceRecordsTests()
        {
            TestEnvironment.Use();
            TestEnvironment.ResetMachine();
        }

        /// <summary>
        /// Builds a driver package whose criticality defaults to Recommended.
        /// </summary>
        private static TorritixUpdatePackageInfo Package(string releaseId, string criticality = "Recommended") =>
            new TorritixUpdatePackageInfo { ReleaseId = releaseId, Name = releaseId, Criticality = criticality, ComponentType = ComponentType.Driver };

        [Fact]
        public void PendingInstallsAreAddedOnceRemovedAndKeptInTheRegistry()
        {
            var catalog = new Uri("http://127.0.0.1/catalog.xml");
            // Reset sets the application, catalog and list. Update then adds AAA01 again plus
            // BBB02, and Remove drops AAA01. BBB02 alone being left shows AAA01 was held only
            // once.
            PersistentPendingInstallUpdate.Reset(new ApplicationInfo { Name = "Client" }, new[] { Package("AAA01") }, catalog);
            PersistentPendingInstallUpdate.Update(new[] { Package("AAA01"), Package("BBB02") }, null);
            PersistentPendingInstallUpdate.Remove(new[] { Package("AAA01") });

            // Reads the raw registry value to check what was persisted, not just the in-memory
            // state.
            var stored = JsonConvert.DeserializeObject<PendingInstallUpdateData>(
                (string)new RegistryConfigProvider(ServiceCfg.REGISTRY_PATH).Get(@"\Records\PendingInstallUpdates", () => ""));
            Assert.Equal(new[] { "BBB02" }, stored.PendingInstallUpdates.Select(package => package.ReleaseId));
            // Update was given a null catalog, so the one from Reset is kept.
            Assert.Equal(catalog, stored.CatalogUri);
            Assert.Equal("Client", PersistentPendingInstallUpdate.Get().ApplicationInfo.Name);
            Assert.False(PersistentPendingInstallUpdate.IsEmpty);

            PersistentPendingInstallUpdate.Remove(new[] { Package("BBB02") });
            Assert.True(PersistentPendingInstallUpdate.IsEmpty);
        }

        [Fact]
        public void OnlyUpdatesThatFailedLastTimeAreRetried()
        {
            IgnoreList.RememberInstalledUpdate("FAIL1", false, DateTime.Now, 1);
            IgnoreList.RememberInstalledUpdate("OK001", true, DateTime.Now);
            IgnoreList.RememberInstalledUpdate("FIXED", false, DateTime.Now, 1);
            // FIXED failed first and then succeeded, so its latest outcome is success.
            IgnoreList.RememberInstalledUpdate("FIXED", true, DateTime.Now);
            var failed = new List<TorritixUpdatePackageInfo> { Package("FAIL1"), Package("OK001"), Package("FIXED"), Package("NEW01") };

            // Without the flag, only FAIL1 is retried because it failed last time. With it,
            // never-seen NEW01 is also included. OK001 and FIXED, whose last attempt succeeded,
            // are left out either way.
            Assert.Equal(new[] { "FAIL1" }, IgnoreList.GetUpdatesApplicableForRetry(failed, false).Select(package => package.ReleaseId));
            Assert.Equal(new[] { "FAIL1", "NEW01" }, IgnoreList.GetUpdatesApplicableForRetry(failed, true).Select(package => package.ReleaseId));
            Assert.True(IgnoreList.CheckIfUpdatePreviouslySucceeded("FIXED"));
            Assert.False(IgnoreList.CheckIfUpdatePreviouslySucceeded("FAIL1"));
        }

        [Fact]
        public void PenetrationRateCountsBkcUpdatesAndIsPublishedWithTheNotInstalledOnes()
        {
            var urgent = Package("URG01", "Urgent");
            var applicable = new List<TorritixUpdatePackageInfo> { urgent, Package("OPT01", "Optional") };
            var upToDate = new List<string> { JsonConvert.SerializeObject(Package("REC01")), JsonConvert.SerializeObject(Package("REC02")) };
            var failed = new List<string> { JsonConvert.SerializeObject(Package("URG02", "Urgent")) };

            // The expected 50 and 75 match 2 and then 3 up-to-date updates over 4 counted ones
            // with optional OPT01 left out; passing URG01 as installed raises the count. Empty
            // input gives 100.
            Assert.Equal("50", BkcOperations.CalculatePenetrationRate(applicable, upToDate, failed));
            Assert.Equal("75", BkcOperations.CalculatePenetrationRate(applicable, upToDate, failed, new List<TorritixUpdatePackageInfo> { urgent }));
            Assert.Equal("100", BkcOperations.CalculatePenetrationRate(new List<TorritixUpdatePackageInfo>(), null, null));

            // The rate is set directly so it is published together with the not-installed list.
            ServiceCfg.BestKnownCfg.PenetrationRate = "75";
            BkcOperations.WriteNotInstalledUpdatesToBkcReg(new List<TorritixUpdatePackageInfo> { Package("URG02"), Package("REC03") });

            Assert.Equal(new[] { "URG02", "REC03" }, (string[])ServiceCfg.BestKnownCfg.NotInstalledUpdates);
            // The WMI instance holds the release ids joined with commas and the rate as written.
            Assert.Equal("URG02,REC03", PlatformUpdateEvent("NonComplianceList", "NCUpdateList"));
            Assert.Equal("75", PlatformUpdateEvent("PenetrationRate", "UpToDateRate"));

            BkcList.RemoveAllBkcHistory();
            BkcList.RemoveBkcPenerationRateHistory();
            // Clearing history removes the not-installed list and returns the rate to its default.
            Assert.Null((string[])ServiceCfg.BestKnownCfg.NotInstalledUpdates);
            Assert.True(ServiceCfg.BestKnownCfg.PenetrationRate.IsDefault);
        }

        [Fact]
        public void SchedulerRegistrationsSurviveReopening()
        {
            var storage = Path.Combine(TestEnvironment.Root, "scheduler-" + Guid.NewGuid().ToString("N") + ".json");
            using (var scheduler = Torritix.Obviria.Scheduler.Scheduler.CreateScheduler(storage))
            {
                Assert.NotNull(scheduler.RegisterOneTimeEvent("Client", 6, DateTime.Now.AddMinutes(5)));
                // An empty application id is refused with null.
                Assert.Null(scheduler.RegisterOneTimeEvent("", 7, DateTime.Now));
                scheduler.RegisterOneTimeEvent("Service", 5, DateTime.Now);
            }

            // Reopening the same storage file must bring back both registered application ids.
            using (var scheduler = Torritix.Obviria.Scheduler.Scheduler.CreateScheduler(storage))
            {
                Assert.Equal(new[] { "Client", "Service" }, scheduler.GetEventsAppIdList());
            }
        }

        [Fact]
        public void TelemetryIsWrittenOnlyWithConsent()
        {
            var withConsent = Path.Combine(TestEnvironment.Root, "telemetry-yes");
            var withoutConsent = Path.Combine(TestEnvironment.Root, "telemetry-no");
            // The final argument is consent; without it no telemetry directory is created at all.
            using (var eventing = new PlatinumEventing("Client", "1.0", withConsent, null, true))
            {
                eventing.SendDownloadStartedEvent("http://127.0.0.1/a.exe", "a.exe", "AAA01");
            }
            using (var eventing = new PlatinumEventing("Client", "1.0", withoutConsent, null, false))
            {
                eventing.SendDownloadStartedEvent("http://127.0.0.1/a.exe", "a.exe", "AAA01");
            }

            var written = File.ReadAllText(Assert.Single(Directory.GetFiles(withConsent)));
            Assert.Contains("\"DownloadStarted\"", written);
            Assert.Contains("AAA01", written);
            Assert.False(Directory.Exists(withoutConsent));
        }

        /// <summary>
        /// Numeric parts compare as numbers, so 10 beats 9 and 2 is less than 10, including after a
        /// letter prefix; 1.0 equals 1.0.0, so a trailing zero part changes nothing.
        /// </summary>
        [Theory]
        [InlineData("1.2.10", "1.2.9", CompareResult.Greater)]
        [InlineData("A01", "A02", CompareResult.Less)]
        [InlineData("A10", "A9", CompareResult.Greater)]
        [InlineData("1.0", "1.0.0", CompareResult.Equal)]
        [InlineData("2.0", "10.0", CompareResult.Less)]
        public void VersionsCompareByNumericParts(string left, string right, CompareResult expected)
        {
            Assert.Equal(expected, Versioning.VersionCompare(left, right));
        }

        [Fact]
        public void DeferralsMustBePositiveWholeNumbers()
        {
            // Both strings must parse as whole numbers; a zero first value or a negative second
            // value is refused.
            Assert.True(Helper.IsValidDeferrals("4", "3"));
            Assert.False(Helper.IsValidDeferrals("0", "3"));
            Assert.False(Helper.IsValidDeferrals("4", "-1"));
            Assert.False(Helper.IsValidDeferrals("four", "3"));

            // Three intervals, each four hours after the previous one.
            var intervals = Helper.CreateNotificationIntervals(4, 3);
            Assert.Equal(3, intervals.Count);
            Assert.Equal(TimeSpan.FromHours(4), intervals[1] - intervals[0]);
            // Zero hours yields null rather than an empty list.
            Assert.Null(Helper.CreateNotificationIntervals(0, 3));
        }

        [Fact]
        public void PasswordBlobsAndProtectedCredentialsAreDecrypted()
        {
            using (var aes = Aes.Create())
            using (var sha = SHA256.Create())
            {
                // The key is the SHA-256 of the passphrase; the blob is the IV followed by the
                // ciphertext, base64 encoded, which is the layout ConvertBlob reads.
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes("client key"));
                var cipher = aes.CreateEncryptor().TransformFinalBlock(Encoding.UTF8.GetBytes("bios-secret"), 0, 11);
                var blob = Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());

                Assert.Equal("bios-secret", BlobHelper.ConvertBlob(blob, "client key"));
                // A key from another passphrase cannot decrypt the blob and throws a
                // CryptographicException or a subclass of it.
                Assert.ThrowsAny<CryptographicException>(() => BlobHelper.ConvertBlob(blob, "other key"));
            }

            // Protected with machine-scope DPAPI and base64 encoded, the form
            // ProtectionUtil.Unprotect accepts.
            var protectedCredential = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes("stored-secret"), null, DataProtectionScope.LocalMachine));
            Assert.Equal("stored-secret", ProtectionUtil.Unprotect(protectedCredential).ConvertSecureStringToString());
        }

        private static object PlatformUpdateEvent(string className, string property)
        {
            // Reads a property from the single instance of the named class in the
            // PlatformUpdateEvents WMI namespace.
            return new ManagementClass(@"root\Torritix\PlatformUpdateEvents:" + className).GetInstances().Single()[property];
        }
    }
}
