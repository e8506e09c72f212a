using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Torritix.Obviria.FrameworkCore.Utility;
using Torritix.Obviria.Logger;
using Torritix.Obviria.ServiceShell.Configuration;
using Xunit;

// The tests share static settings, the registry folder and the stand-in machine: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.Tests
{
    /// <summary>
    /// Points the Mono registry, the WMI stand-in's repository, the service's folders and log at folders of the test run,
    /// so that no test touches the machine's own store, and configures the service's settings containers.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly String Root = Path.Combine(Path.GetTempPath(), "torritix-tests-" + Guid.NewGuid().ToString("N"));

        public static readonly String WmiRepository = Path.Combine(Root, "wmi.json");

        /// <summary>
        /// What stubs/catalog/build.py built beside the tests.
        /// </summary>
        public static readonly String Catalog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog");

        static TestEnvironment()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("TORRITIX_WMI_REPOSITORY", WmiRepository);
            // Package stand-ins run as their own processes and find the WMI stand-in beside the tests.
            Environment.SetEnvironmentVariable("MONO_PATH", AppDomain.CurrentDomain.BaseDirectory);
            LogManager.LogDirectory = Path.Combine(Root, "log");
            FilePathUtility.UpdateServiceFullPath = Path.Combine(Root, "service");
            ServiceConfiguration.Configure();
        }

        public static void Use()
        {
        }

        /// <summary>
        /// Puts the stand-in machine back to machine.json.
        /// </summary>
        public static void ResetMachine()
        {
            File.Delete(WmiRepository);
        }

        /// <summary>
        /// Changes the stand-in machine: <paramref name="edit"/> gets the namespace object of <paramref name="nameSpace"/>.
        /// </summary>
        public static void EditMachine(String nameSpace, Action<JObject> edit)
        {
            if (!File.Exists(WmiRepository))
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "machine.json"), WmiRepository);
            }

            var root = JObject.Parse(File.ReadAllText(WmiRepository));
            edit((JObject)root[nameSpace]);
            File.WriteAllText(WmiRepository, root.ToString());
        }

        /// <summary>
        /// Puts the stand-in plugin, with its description, into the service's global plugin folder.
        /// </summary>
        public static void InstallStandInPlugin(String description)
        {
            var folder = Torritix.Obviria.Update.Plugin.PluginManager.GetPluginDirectory(Torritix.Obviria.Update.Plugin.PluginGroup.Global);
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugin", "Torritix.Stubs.StandInPlugin.dll"), Path.Combine(folder, "Torritix.Stubs.StandInPlugin.dll"), true);
            File.WriteAllText(Path.Combine(folder, "StandInPlugin.json"), description);
        }

        public static JObject Instance(this JObject nameSpace, String className, int index = 0)
        {
            return (JObject)nameSpace[className]["Instances"][index];
        }
    }
}
