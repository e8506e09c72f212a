/*
 * Static configuration containers used by the configuration tests. Each property reads and writes
 * through a ConfigHandler that ConfigManager.GetHandler returns for the declaring type: the getter
 * passes its own literal to Get, and the setter passes the assigned value to Set. The attributes
 * differ per property so tests can cover export, import, optional import, read-only and provider
 * cases. Nested classes get handlers keyed by their own type.
 */
using System;
using Torritix.Obviria.Configuration;

namespace Torritix.Tests.Configuration
{
    /// <summary>
    /// Empty type whose only use here is as the argument of the Provider attribute on
    /// TestCfg.Secret.
    /// </summary>
    public sealed class SecretStore
    {
    }

    public static class TestCfg
    {
        /// <summary>
        /// The onInitialized callback maps Renamed to the key "StoredName", so that property is not
        /// stored under its own name.
        /// </summary>
        private static readonly ConfigHandler _Handler = ConfigManager.GetHandler(typeof(TestCfg), onInitialized: handler => handler.SetKeyNameForProperty(nameof(Renamed), "StoredName"));

        [Exportable, Importable]
        public static ConfigValue<int> Count { get => _Handler.Get(3); set => _Handler.Set(value); }

        [Exportable, Importable]
        public static ConfigValue<bool> Enabled { get => _Handler.Get(false); set => _Handler.Set(value); }

        [Exportable, Importable]
        public static ConfigValue<DateTime> When { get => _Handler.Get(DateTime.MinValue); set => _Handler.Set(value); }

        /// <summary>
        /// Ids is the only Importable marked Optional, and its getter passes a null array.
        /// </summary>
        [Exportable, Importable(Optional = true)]
        public static ConfigValue<string[]> Ids { get => _Handler.Get(default(string[])); set => _Handler.Set(value); }

        [Exportable, ConfigReadOnly]
        public static ConfigValue<string> Locked { get => _Handler.Get("locked"); set => _Handler.Set(value); }

        public static ConfigValue<string> Renamed { get => _Handler.Get("renamed"); set => _Handler.Set(value); }

        [Exportable, Importable, Provider(typeof(SecretStore))]
        public static ConfigValue<string> Secret { get => _Handler.Get("none"); set => _Handler.Set(value); }

        public static class Proxy
        {
            /// <summary>
            /// Shadows the outer _Handler, so Host is served by a handler for typeof(Proxy), not
            /// for TestCfg.
            /// </summary>
            private static readonly ConfigHandler _Handler = ConfigManager.GetHandler(typeof(Proxy));

            [Exportable, Importable]
            public static ConfigValue<string> Host { get => _Handler.Get("direct"); set => _Handler.Set(value); }
        }
    }

    public static class OtherCfg
    {
        private static readonly ConfigHandler _Handler = ConfigManager.GetHandler(typeof(OtherCfg));

        public static ConfigValue<int> Level { get => _Handler.Get(1); set => _Handler.Set(value); }
    }

    public static class LazyCfg
    {
        private static readonly ConfigHandler _Handler = ConfigManager.GetHandler(typeof(LazyCfg));

        public static class Inner
        {
            private static readonly ConfigHandler _Handler = ConfigManager.GetHandler(typeof(Inner));

            public static ConfigValue<int> Level { get => _Handler.Get(1); set => _Handler.Set(value); }
        }
    }
}
