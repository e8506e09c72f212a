using Torritix.Obviria.Configuration;
using Torritix.Obviria.Configuration.Provider;
using Torritix.Obviria.UserSettings.Configuration;

namespace Torritix.Obviria.ServiceShell.Configuration
{
    /// <summary>
    /// Binds the service's settings containers to the registry under <see cref="ServiceCfg.REGISTRY_PATH"/>.
    /// </summary>
    public static class ServiceConfiguration
    {
        public static readonly string SettingsRegistryPath = ServiceCfg.REGISTRY_PATH + @"\Settings";
        public static readonly string MiscSettingsRegistryPath = ServiceCfg.REGISTRY_PATH + @"\Misc";

        /// <summary>
        /// Configures <see cref="ServiceCfg"/>, <see cref="Settings"/> and <see cref="MiscSettings"/>; a container already configured stays as it is.
        /// </summary>
        public static void Configure()
        {
            ConfigManager.Configure(typeof(ServiceCfg), new RegistryConfigProvider(ServiceCfg.REGISTRY_PATH));
            ConfigManager.Configure(typeof(Settings), new RegistryConfigProvider(SettingsRegistryPath));
            ConfigManager.Configure(typeof(MiscSettings), new RegistryConfigProvider(MiscSettingsRegistryPath));
        }
    }
}
