/*
 * Tests ConfigManager on the static TestCfg container through a registry provider. The static
 * constructor configures it once and maps SecretStore to a second provider, so TestCfg.Secret is
 * expected under SECRET_PATH. xUnit runs the instance constructor before every test, and its
 * ResetAll returns the values to their defaults. Each test writes through the container's static
 * members and checks the values read back and the registry contents. Because the container is
 * shared, a test that changes something ResetAll cannot undo restores it itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using Torritix.Obviria.Configuration;
using Torritix.Obviria.Configuration.Provider;
using Torritix.Obviria.Configuration.Transform;
using Torritix.Obviria.FrameworkCore.Storage;
using Xunit;

namespace Torritix.Tests.Configuration
{
    public class ConfigManagerTests
    {
        private const string BASE_PATH = @"HKLM\SOFTWARE\TorritixTests\TestCfg";
        private const string SECRET_PATH = @"HKLM\SOFTWARE\TorritixTests\Secrets";

        static ConfigManagerTests()
        {
            TestEnvironment.Use();
            ConfigManager.Configure(typeof(TestCfg), new RegistryConfigProvider(BASE_PATH), true,
                new Dictionary<Type, ConfigProvider> { { typeof(SecretStore), new RegistryConfigProvider(SECRET_PATH) } });
        }

        public ConfigManagerTests()
        {
            ConfigManager.ResetAll(typeof(TestCfg));
        }

        [Fact]
        public void ContainerReadsDefaultsAndPersistsWritesInTheRegistry()
        {
            // After the constructor's reset the item has no stored value, so it reports IsDefault
            // and reads its default 3.
            Assert.True(TestCfg.Count.IsDefault);
            Assert.Equal(3, (int)TestCfg.Count);

            TestCfg.Count = 7;
            TestCfg.Enabled = true;
            var when = new DateTime(2026, 12, 18, 10, 30, 15, 123, DateTimeKind.Utc);
            TestCfg.When = when;
            TestCfg.Ids = new[] { "a", "b" };
            TestCfg.Renamed = "moved";
            TestCfg.Proxy.Host = "proxy:8080";
            TestCfg.Secret = "s3";

            Assert.Equal(7, (int)TestCfg.Count);
            Assert.True((bool)TestCfg.Enabled);
            Assert.Equal(when, (DateTime)TestCfg.When);
            Assert.Equal(new[] { "a", "b" }, (string[])TestCfg.Ids);
            // The registry holds 7 as an int and true as 1. Renamed is stored under StoredName,
            // and the nested Proxy scope's Host is read here with '/' separators.
            Assert.Equal(7, Registry.GetValue(BASE_PATH + @"\Count", null));
            Assert.Equal(1, Registry.GetValue(BASE_PATH + @"\Enabled", null));
            Assert.Equal("moved", Registry.GetValue(BASE_PATH + @"\StoredName", null));
            Assert.Equal("proxy:8080", Registry.GetValue(BASE_PATH + "/Proxy/Host", null));
            Assert.Equal("s3", Registry.GetValue(SECRET_PATH + @"\Secret", null));
            Assert.Null(Registry.GetValue(BASE_PATH + @"\Secret", null));

            // A ConfigValue built with true as its second argument acts as a reset: the 0 is not
            // kept, reads give the default 3, and the registry value is removed.
            TestCfg.Count = new ConfigValue<int>(0, true);
            TestCfg.Ids = null;
            Assert.Equal(3, (int)TestCfg.Count);
            Assert.Null((string[])TestCfg.Ids);
            Assert.Null(Registry.GetValue(BASE_PATH + @"\Count", null));
        }

        [Fact]
        public void ReadOnlyKeyRefusesWritesUnlessOverridden()
        {
            // Locked is read-only, so a plain assignment throws and leaves "locked". Passing true
            // as Set's second argument writes it anyway.
            Assert.Throws<InvalidOperationException>(() => TestCfg.Locked = "changed");
            Assert.Equal("locked", (string)TestCfg.Locked);

            ConfigManager.GetHandler(typeof(TestCfg)).Set<string>("changed", true, nameof(TestCfg.Locked));
            Assert.Equal("changed", (string)TestCfg.Locked);

            // ResetAll does not restore Locked, as ResetAllPutsBackEveryWritableKey shows. Without
            // this line, later tests would read "changed".
            ConfigManager.GetHandler(typeof(TestCfg)).Set(ConfigValue<string>.Default, true, nameof(TestCfg.Locked));
        }

        [Fact]
        public void ExportThenImportRoundTripsTheValues()
        {
            TestCfg.Count = 12;
            TestCfg.Ids = new[] { "x" };
            TestCfg.Proxy.Host = "proxy";
            TestCfg.Secret = "secret";
            var stream = new MemoryStream();
            // The export carries the version "2.1". Enabled is set after the reset so that the
            // import has to take it back to its default.
            Assert.True(ConfigManager.Export(typeof(TestCfg), new ConfigExporter(stream), "2.1"));

            ConfigManager.ResetAll(typeof(TestCfg));
            TestCfg.Enabled = true;
            var imports = new List<(ReadOnlyDictionary<string, ImportResult> Results, string Version)>();
            Assert.True(ConfigManager.Import(typeof(TestCfg), new ConfigImporter(stream), (results, version) => imports.Add((results, version))));

            // The callback is expected to run twice, and only the first call is checked. Scope
            // results are keyed with a "scope:" prefix.
            Assert.Equal(2, imports.Count);
            Assert.Equal("2.1", imports[0].Version);
            Assert.Equal(ImportResult.ExplicitValue, imports[0].Results[nameof(TestCfg.Count)]);
            Assert.Equal(ImportResult.DefaultValue, imports[0].Results[nameof(TestCfg.Enabled)]);
            Assert.Equal(ImportResult.NotExportableValue, imports[0].Results[nameof(TestCfg.Locked)]);
            Assert.Equal(ImportResult.ValidScope, imports[0].Results["scope:Proxy"]);
            Assert.Equal(12, (int)TestCfg.Count);
            Assert.False((bool)TestCfg.Enabled);
            Assert.Equal(new[] { "x" }, (string[])TestCfg.Ids);
            Assert.Equal("proxy", (string)TestCfg.Proxy.Host);
            Assert.Equal("secret", (string)TestCfg.Secret);
        }

        [Fact]
        public void ImportSkipsUnrecognizedItemsAndResetsMissingValues()
        {
            TestCfg.Enabled = true;
            TestCfg.Ids = new[] { "kept" };
            TestCfg.Proxy.Host = "proxy";
            // Count 5 is taken. Bogus and the Unknown scope are reported and skipped, so the 9
            // inside Unknown does not override Count. The childless Proxy scope is reported as
            // empty.
            var results = Import(
                "<Scope Name='TestCfg' Version='1'>" +
                "<Value Name='Count'>5</Value><Value Name='Bogus'>1</Value>" +
                "<Scope Name='Unknown'><Value Name='Count'>9</Value><Scope Name='Deeper'><Value Name='X'>1</Value></Scope></Scope>" +
                "<Scope Name='Proxy'/></Scope>");

            Assert.Equal(5, (int)TestCfg.Count);
            Assert.Equal(ImportResult.UnrecognizedValue, results["Bogus"]);
            Assert.Equal(ImportResult.UnrecognizedScope, results["scope:Unknown"]);
            Assert.Equal(ImportResult.EmptyScope, results["scope:Proxy"]);
            // Items left out of the XML are reset: Enabled to false and Proxy.Host to "direct".
            // Ids gets no result and keeps its value.
            Assert.Equal(ImportResult.MissingValue, results[nameof(TestCfg.Enabled)]);
            Assert.Equal(ImportResult.MissingValue, results[nameof(TestCfg.Proxy.Host)]);
            Assert.False(results.ContainsKey(nameof(TestCfg.Ids)));
            Assert.False((bool)TestCfg.Enabled);
            Assert.Equal("direct", (string)TestCfg.Proxy.Host);
            Assert.Equal(new[] { "kept" }, (string[])TestCfg.Ids);

            TestCfg.Proxy.Host = "proxy";
            // A scope that is absent altogether is reported as MissingScope, and its items are
            // still reset.
            results = Import("<Scope Name='TestCfg'><Value Name='Count'>6</Value></Scope>");
            Assert.Equal(ImportResult.MissingScope, results["scope:Proxy"]);
            Assert.Equal("direct", (string)TestCfg.Proxy.Host);

            // XML with no enclosing Scope element is rejected, and the Import helper lets the
            // exception through.
            Assert.Throws<InvalidFormatException>(() => Import("<Value Name='Count'>5</Value>"));
        }

        [Fact]
        public void WritableViewStagesWritesUntilPersistedOrDiscarded()
        {
            // While the view exists, writes stay in memory, and the registry has no Count until
            // PersistDirtyViewItems writes the staged 9.
            Assert.True(ConfigManager.CreateWritableView(typeof(TestCfg)));
            try
            {
                TestCfg.Count = 9;
                Assert.Equal(9, (int)TestCfg.Count);
                Assert.Null(Registry.GetValue(BASE_PATH + @"\Count", null));
                Assert.True(ConfigManager.HasUnsavedChanges(typeof(TestCfg)));

                ConfigManager.PersistDirtyViewItems(typeof(TestCfg));
                Assert.False(ConfigManager.HasUnsavedChanges(typeof(TestCfg)));
                Assert.Equal(9, Registry.GetValue(BASE_PATH + @"\Count", null));

                // This write is only staged, so deleting the view discards it and Count reads the
                // persisted 9. The finally block also keeps a failed assert from leaving the view
                // active for later tests.
                TestCfg.Count = 10;
            }
            finally
            {
                ConfigManager.DeleteWritableView(typeof(TestCfg));
            }
            Assert.Equal(9, (int)TestCfg.Count);
        }

        [Fact]
        public void CacheServesItsCopyUntilItsOwnerDeletesIt()
        {
            TestCfg.Count = 4;
            Assert.True(ConfigManager.CreateCache(typeof(TestCfg), false, "owner"));
            Registry.SetValue(BASE_PATH + @"\Count", 8, Microsoft.Win32.RegistryValueKind.DWord);
            // The cache was made after Count was written as 4, so the direct registry write of 8
            // is not seen.
            Assert.Equal(4, (int)TestCfg.Count);

            // While the cache exists, another owner can neither create one nor delete it. Once
            // "owner" deletes it, reads return to the registry's 8.
            Assert.False(ConfigManager.CreateCache(typeof(TestCfg), true, "other"));
            Assert.False(ConfigManager.DeleteCache(typeof(TestCfg), "other"));
            Assert.True(ConfigManager.DeleteCache(typeof(TestCfg), "owner"));
            Assert.Equal(8, (int)TestCfg.Count);
        }

        [Fact]
        public void ResetAllPutsBackEveryWritableKey()
        {
            TestCfg.Count = 5;
            ConfigManager.GetHandler(typeof(TestCfg)).Set<string>("changed", true, nameof(TestCfg.Locked));

            // ResetAll returns true and restores Count to 3, but the overridden Locked survives,
            // so the test resets Locked itself.
            Assert.True(ConfigManager.ResetAll(typeof(TestCfg)));
            Assert.Equal(3, (int)TestCfg.Count);
            Assert.Equal("changed", (string)TestCfg.Locked);
            ConfigManager.GetHandler(typeof(TestCfg)).Set(ConfigValue<string>.Default, true, nameof(TestCfg.Locked));
        }

        [Fact]
        public void ResetAllReachesContainersNotReadBefore()
        {
            const string path = @"HKLM\SOFTWARE\TorritixTests\LazyCfg";
            Registry.SetValue(path + @"\Inner\Level", 5, Microsoft.Win32.RegistryValueKind.DWord);
            ConfigManager.Configure(typeof(LazyCfg), new RegistryConfigProvider(path));

            // The 5 was stored before Configure and the container has never been read, yet
            // ResetAll is expected to clear it, so Level reads its default 1.
            Assert.True(ConfigManager.ResetAll(typeof(LazyCfg)));
            Assert.Equal(1, (int)LazyCfg.Inner.Level);
        }

        [Fact]
        public void SnapshotRestoresValuesAndRemovedProviderForgetsTheContainer()
        {
            ConfigManager.Configure(typeof(OtherCfg), new RegistryConfigProvider(@"HKLM\SOFTWARE\TorritixTests\OtherCfg"));
            OtherCfg.Level = 2;
            ConfigManager.PerformWithSnapshot(typeof(OtherCfg), () =>
            {
                OtherCfg.Level = 5;
                Assert.Equal(5, (int)OtherCfg.Level);
            });
            // The snapshot taken before the action is put back after it, so the 5 is undone.
            Assert.Equal(2, (int)OtherCfg.Level);

            var runs = 0;
            ConfigManager.PerformWithSnapshot(typeof(TestCfg), () =>
            {
                runs++;
                TestCfg.Secret = "changed";
            });
            Assert.Equal(1, runs);
            // The action runs exactly once, and the Secret item under SECRET_PATH is restored too,
            // to its reset value "none".
            Assert.Equal("none", (string)TestCfg.Secret);

            // Once its provider is removed, the container is no longer known: GetHandler throws
            // and ResetAll returns false.
            ConfigManager.RemoveConfiguredProvder(typeof(OtherCfg));

            Assert.Throws<InvalidOperationException>(() => ConfigManager.GetHandler(typeof(OtherCfg)));
            Assert.False(ConfigManager.ResetAll(typeof(OtherCfg)));
        }

        /// <summary>
        /// Each callback call overwrites imported, so the last call's results are returned, or null
        /// if the callback never ran.
        /// </summary>
        private static ReadOnlyDictionary<string, ImportResult> Import(string xml)
        {
            ReadOnlyDictionary<string, ImportResult> imported = null;
            ConfigManager.Import(typeof(TestCfg), new ConfigImporter(new MemoryStream(Encoding.UTF8.GetBytes(xml))), (results, version) => imported = results);
            return imported;
        }
    }
}
