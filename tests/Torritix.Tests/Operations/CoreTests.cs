/*
 * Unit-level tests for the package comparers, the extended-parameter lookups, and where service
 * and user settings land in the registry. Stored settings are read back through fresh providers
 * rather than through the configuration classes that wrote them.
 */
using System.Collections.Generic;
using System.Linq;
using Torritix.Obviria.Configuration.Provider;
using Torritix.Obviria.FrameworkCore.Storage;
using Torritix.Obviria.FrameworkCore;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.ServiceShell.Notifications;
using Torritix.Obviria.Update.Operations;
using Torritix.Obviria.Update.Operations.Domain;
using Torritix.Obviria.UserSettings.Configuration;
using Xunit;

namespace Torritix.Tests.Operations
{
    public class CoreTests
    {
        public CoreTests()
        {
            TestEnvironment.Use();
        }

        [Fact]
        public void ComparersMatchTheSameReleaseOrTheSameReleaseId()
        {
            var scanned = new List<TorritixUpdatePackageInfo>
            {
                new TorritixUpdatePackageInfo { ReleaseId = "AAA01", VendorVersion = "2.0" },
                new TorritixUpdatePackageInfo { ReleaseId = "BBB02", VendorVersion = "1.0" },
            };
            var requested = new List<TorritixUpdatePackageInfo>
            {
                new TorritixUpdatePackageInfo { ReleaseId = "aaa01", VendorVersion = "2.0" },
                new TorritixUpdatePackageInfo { ReleaseId = "BBB02", VendorVersion = "0.9" },
                new TorritixUpdatePackageInfo { ReleaseId = "CCC03", VendorVersion = "1.0" },
                new TorritixUpdatePackageInfo { ReleaseId = "CCC03", VendorVersion = "1.1" },
            };

            // PackageInfoComparer matches id and version, with the id compared case-insensitively:
            // aaa01 2.0 matches AAA01 2.0, while BBB02 0.9 does not match BBB02 1.0. Intersect
            // yields elements of the first list, hence the Same check.
            var valid = scanned.Intersect(requested, new PackageInfoComparer()).ToList();
            // Except by release id drops aaa01 and, being a set operation, returns CCC03 only
            // once, leaving BBB02 and CCC03.
            var invalid = requested.Except(valid, new PackageInfoRelIdComparer()).ToList();

            Assert.Same(scanned[0], Assert.Single(valid));
            Assert.Equal(new[] { "BBB02", "CCC03" }, invalid.Select(package => package.ReleaseId));
        }

        [Fact]
        public void ExtendedParametersAreKnownNamesWithValuesOfTheExpectedType()
        {
            var parameters = new Dictionary<string, object>
            {
                { "FORCE", true },
                { "SUSPEND_BITLOCKER", "yes" },
                { "BASE_DOWNLOAD_LOCATION", "http://127.0.0.1/" },
                { "UNKNOWN", true },
            };

            Assert.True(ExtendedParameters.CheckExtendedParamsExists(parameters));
            Assert.False(ExtendedParameters.CheckExtendedParamsExists(new Dictionary<string, object>()));
            // Names match case-insensitively, and a value of the wrong type counts as absent:
            // SUSPEND_BITLOCKER is given the string "yes", so it yields null just like the unknown
            // name.
            Assert.Equal(true, ExtendedParameters.GetValidExtendedParameter("force", parameters));
            Assert.Null(ExtendedParameters.GetValidExtendedParameter("SUSPEND_BITLOCKER", parameters));
            Assert.Null(ExtendedParameters.GetValidExtendedParameter("UNKNOWN", parameters));
            Assert.Null(ExtendedParameters.GetValidExtendedParameter("FORCE", null));
            // Only valid entries are enumerated, in insertion order; the string URL is accepted
            // for BASE_DOWNLOAD_LOCATION.
            Assert.Equal(new[] { "FORCE", "BASE_DOWNLOAD_LOCATION" }, ExtendedParameters.EnumerateExtendedParameters(parameters).Select(item => item.Key));
        }

        [Fact]
        public void ServiceSettingsAreStoredUnderTheServiceKey()
        {
            ServiceCfg.UpdateScheduler.SelfUpdateInstalledReleaseIdArray = new[] { "AAA01" };
            Settings.General.ExcludeUpdatesFromLastNDays = "7";
            MiscSettings.Test.TestMode = true;
            ServiceCfg.UpdateScheduler.PendingNotification = new PendingNotification(new ApplicationInfo { Name = "Client" }, NotificationType.SystemRestart);
            try
            {
                // Reads the notification back through a new provider on the service registry path,
                // so the value must have reached the registry.
                var pending = (PendingNotification)new RegistryConfigProvider(ServiceCfg.REGISTRY_PATH).Get(@"\UpdateScheduler\PendingNotification", () => default(PendingNotification));
                Assert.Equal(NotificationType.SystemRestart, pending.NotificationType);
                Assert.Equal("Client", pending.ApplicationInfo.Name);
                // The array is stored as a single registry value holding the string array.
                Assert.Equal(new[] { "AAA01" }, Registry.GetValue(ServiceCfg.REGISTRY_PATH + @"\UpdateScheduler\SelfUpdateInstalledReleaseIdArray", null));

                var settingsSeenAfresh = new RegistryConfigProvider(ServiceConfiguration.SettingsRegistryPath);
                Assert.Equal("7", (string)settingsSeenAfresh.Get(@"\General\ExcludeUpdatesFromLastNDays", () => "0"));
                Assert.True((bool)new RegistryConfigProvider(ServiceConfiguration.MiscSettingsRegistryPath).Get(@"\Test\TestMode", () => false));
            }
            finally
            {
                // Puts all four settings back whether or not the assertions pass.
                ServiceCfg.UpdateScheduler.SelfUpdateInstalledReleaseIdArray = null;
                Settings.General.ExcludeUpdatesFromLastNDays = new Torritix.Obviria.Configuration.ConfigValue<string>(null, true);
                MiscSettings.Test.TestMode = false;
                ServiceCfg.UpdateScheduler.PendingNotification = null;
            }
        }
    }
}
