using Torritix.Obviria.Configuration;
using Torritix.Obviria.FrameworkCore.Utility;

namespace Torritix.Obviria.UserSettings.Configuration
{
    /// <summary>
    /// The settings the user or administrator chooses; exported and imported as the service's settings file.
    /// </summary>
    public static class Settings
    {
        private static readonly ConfigHandler _Handler = ConfigManager.GetHandler(typeof(Settings));

        public static class General
        {
            private static readonly ConfigHandler _Handler = ConfigManager.GetHandler(typeof(General));

            [Exportable, Importable]
            public static ConfigValue<bool> UserConsent { get => _Handler.Get(false); set => _Handler.Set(value); }

            /// <summary>
            /// Where telemetry events wait for the uploader.
            /// </summary>
            [Exportable, Importable(Optional = true)]
            public static ConfigValue<string> TelemetryHoldingDirectory
            {
                get => _Handler.Get(() => System.IO.Path.Combine(FilePathUtility.UpdateServiceFullPath, "Telemetry"));
                set => _Handler.Set(value);
            }

            /// <summary>
            /// The BIOS password, protected with DPAPI.
            /// </summary>
            public static ConfigValue<string> BIOSCredential { get => _Handler.Get(string.Empty); set => _Handler.Set(value); }

            /// <summary>
            /// Updates released within this many days are not offered.
            /// </summary>
            [Exportable, Importable]
            public static ConfigValue<string> ExcludeUpdatesFromLastNDays { get => _Handler.Get("0"); set => _Handler.Set(value); }

            /// <summary>
            /// Where packages are downloaded to; empty for the service's own folder, which the service secures.
            /// </summary>
            [Exportable, Importable]
            public static ConfigValue<string> DownloadPath { get => _Handler.Get(string.Empty); set => _Handler.Set(value); }

            public static string ServiceUniqueDownloadPath(out bool isSecure) => UniquePath(FilePathUtility.DOWNLOADS_DIRECTORY, out isSecure);

            public static string ServiceUniquePluginDownloadPath(out bool isSecure) => UniquePath(FilePathUtility.PLUGIN_DOWNLOADS_DIRECTORY, out isSecure);

            private static string UniquePath(string directory, out bool isSecure)
            {
                string downloadPath = DownloadPath;
                isSecure = string.IsNullOrEmpty(downloadPath);
                return System.IO.Path.Combine(isSecure ? FilePathUtility.UpdateServiceFullPath : downloadPath, directory);
            }

            /// <summary>
            /// Catalogs (paths or URLs) the scan looks in before the vendor's.
            /// </summary>
            [Exportable, Importable(Optional = true)]
            public static ConfigValue<string[]> CustomCatalogPaths { get => _Handler.Get(default(string[])); set => _Handler.Set(value); }

            /// <summary>
            /// Whether the vendor's catalog is used when no custom catalog fits.
            /// </summary>
            [Exportable, Importable]
            public static ConfigValue<bool> DefaultSourceLocation { get => _Handler.Get(true); set => _Handler.Set(value); }

            [Exportable, Importable]
            public static ConfigValue<bool> SuspendBitLocker { get => _Handler.Get(false); set => _Handler.Set(value); }

            public static class CustomProxySettings
            {
                private static readonly ConfigHandler _Handler = ConfigManager.GetHandler(typeof(CustomProxySettings));

                /// <summary>
                /// The proxy's URI; empty for a direct connection.
                /// </summary>
                [Exportable, Importable]
                public static ConfigValue<string> ProxyAddress { get => _Handler.Get(string.Empty); set => _Handler.Set(value); }

                [Exportable, Importable]
                public static ConfigValue<bool> EnableProxyFallbackToDirectConnection { get => _Handler.Get(false); set => _Handler.Set(value); }
            }
        }

        public static class Schedule
        {
            private static readonly ConfigHandler _Handler = ConfigManager.GetHandler(typeof(Schedule));

            [Exportable, Importable]
            public static ConfigValue<bool> SystemRestartDeferral { get => _Handler.Get(false); set => _Handler.Set(value); }

            /// <summary>
            /// Hours between deferrals of a restart.
            /// </summary>
            [Exportable, Importable]
            public static ConfigValue<string> DeferRestartInterval { get => _Handler.Get("1"); set => _Handler.Set(value); }

            [Exportable, Importable]
            public static ConfigValue<string> DeferRestartCount { get => _Handler.Get("3"); set => _Handler.Set(value); }
        }
    }
}
