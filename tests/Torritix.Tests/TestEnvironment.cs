using System;
using System.IO;

namespace Torritix.Tests
{
    /// <summary>
    /// Points the Mono registry at a folder of the test run, so that no test touches the machine's own store.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly String Root = Path.Combine(Path.GetTempPath(), "torritix-tests-" + Guid.NewGuid().ToString("N"));

        static TestEnvironment()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }

        public static void Use()
        {
        }
    }
}
