/*
 * Exercises plugin handling from load to install. The constructor writes a payload file, hashes it
 * with SHA-256 and installs a plugin description pointing at that file with its hash and size. One
 * test loads the plugins, evaluates them into a single package plus download requests, copies the
 * payload into place as if downloaded and lets the plugin install it. A second test checks the
 * request-item validation that refuses file names leaving the download folder and items without a
 * hash.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Torritix.Obviria.Update.Custom;
using Torritix.Obviria.Update.Operations.Domain;
using Torritix.Obviria.Update.Operations.Domain.LegacyDCU.UpdatesAnalyzer;
using Torritix.Obviria.Update.Plugin;
using Xunit;

namespace Torritix.Tests.Operations
{
    public class PluginHostTests
    {
        /// <summary>
        /// The PluginId the package evaluated from the installed plugin description is expected to
        /// carry.
        /// </summary>
        private static readonly Guid StandInPluginId = new Guid("6f1d3c2a-8e4b-4d7f-9a51-2c0b7e9d4a10");
        private readonly string _Payload = Path.Combine(TestEnvironment.Root, "plugin-payload.bin");
        private readonly string _InstalledFile = Path.Combine(TestEnvironment.Root, "plugin-component", "component.bin");

        public PluginHostTests()
        {
            TestEnvironment.Use();
            // The payload is rewritten for each test, and the installed file is deleted so that
            // the later content check shows the plugin itself wrote it.
            File.WriteAllText(_Payload, "component version 2");
            if (File.Exists(_InstalledFile))
            {
                File.Delete(_InstalledFile);
            }

            string sha256;
            using (var sha = SHA256.Create())
            {
                // Lowercase hex digest, two characters per byte, the form written into the
                // description's sha256 field.
                sha256 = string.Concat(sha.ComputeHash(File.ReadAllBytes(_Payload)).Select(b => b.ToString("x2")));
            }

            TestEnvironment.InstallStandInPlugin(new JObject
            {
                ["releaseId"] = "PLG01", ["name"] = "Stand-in component", ["version"] = "2.0", ["installTo"] = _InstalledFile, ["rebootRequired"] = true,
                ["file"] = new JObject { ["name"] = "component.bin", ["uri"] = new Uri(_Payload).AbsoluteUri, ["sha256"] = sha256, ["size"] = new FileInfo(_Payload).Length },
            }.ToString());
        }

        [Fact]
        public async Task LoadedPluginIsEvaluatedIntoPackagesAndInstallsWhatWasDownloaded()
        {
            var manager = new PluginManager(PluginGroup.Global);
            await manager.LoadAsync(CancellationToken.None);
            var hood = Assert.Single(manager.PluginHoodList);

            // The out requests map a plugin id to groups keyed by package identifier; this first
            // evaluation passes null where the later one passes the manager.
            var packages = Applicability.GetPluginUpdates(manager, null, "test", null, CancellationToken.None, out var requests);

            var package = Assert.Single(packages);
            Assert.Equal(StandInPluginId, package.PluginId);
            Assert.Equal("PLG01", package.Identifier);
            var item = Assert.Single(requests[StandInPluginId].GetGroup(package.Identifier).RequestItemList);
            // Request items resolve into the plugin context's download folder under the file name
            // from the description.
            Assert.Equal(Path.Combine(hood.PluginContext.DownloadFolder, "component.bin"), item.FilePathName);

            Directory.CreateDirectory(hood.PluginContext.DownloadFolder);
            // Copying the payload to the request's target path simulates a finished download,
            // which is why the response item is built with ResponseState.Downloaded.
            File.Copy(_Payload, item.FilePathName, true);
            var result = await hood.Plugin.UpdateAsync(new ResponseInfo(new[] { item.ToResponseItemInfoWithValidation(hood.PluginContext, ResponseState.Downloaded) }),
                new MarshalProgress<UpdateProgressInfo>(), CancellationToken.None);

            // The description sets rebootRequired, so the install result must ask for a system
            // reboot.
            Assert.True(result.RebootSystem);
            Assert.Equal("component version 2", File.ReadAllText(_InstalledFile));
            // Once installed, the component counts as current, so a second evaluation yields no
            // packages.
            Assert.Empty(Applicability.GetPluginUpdates(manager, manager, "test", null, CancellationToken.None, out requests));

            await manager.UnloadAsync();
            Assert.Empty(manager.PluginHoodList);
        }

        [Fact]
        public void RequestItemsOutsideTheDownloadFolderOrWithoutHashAreRefused()
        {
            var context = new PluginContext(Path.Combine(TestEnvironment.Root, "plugin-downloads"));
            var hash = new HashInfo { AlgorithmName = HashAlgorithmName.SHA256, Data = new byte[32] };
            var valid = new ComponentRequestItemInfo { FileName = "a.bin", RequestUri = new Uri("http://127.0.0.1/a.bin"), Hash = hash };
            // Combining with a parent-directory segment gives a file name that resolves outside
            // the download folder.
            var escaping = new ComponentRequestItemInfo { FileName = Path.Combine("..", "a.bin"), RequestUri = valid.RequestUri, Hash = hash };
            var unhashed = new ComponentRequestItemInfo { FileName = "a.bin", RequestUri = valid.RequestUri };

            Assert.True(valid.IsValid(context));
            Assert.False(escaping.IsValid(context));
            Assert.False(unhashed.IsValid(context));
            // A failed validation overrides the requested Downloaded state with UnableToDownload.
            Assert.Equal(ResponseState.UnableToDownload, escaping.ToResponseItemInfoWithValidation(context, ResponseState.Downloaded).State);
            // MapHash turns a HashAlgorithmName into its plain algorithm name string.
            Assert.Equal("SHA256", Updates.MapHash(hash.AlgorithmName));
        }
    }
}
