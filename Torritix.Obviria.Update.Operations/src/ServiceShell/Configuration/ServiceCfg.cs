using System;

using Torritix.Obviria.Configuration;
using Torritix.Obviria.ServiceShell.Notifications;

namespace Torritix.Obviria.ServiceShell.Configuration
{
    /// <summary>
    /// The update service's own state, kept under <see cref="REGISTRY_PATH"/>.
    /// </summary>
    public static class ServiceCfg
    {
        public const string REGISTRY_PATH = @"HKLM\SOFTWARE\Torritix\UpdateService";

        private static readonly ConfigHandler _Handler = ConfigManager.GetHandler(typeof(ServiceCfg));

        public static ConfigValue<DateTime> LastCheckTimestamp { get => _Handler.Get(DateTime.MinValue); set => _Handler.Set(value); }

        public static ConfigValue<DateTime> LastUpdateTimestamp { get => _Handler.Get(DateTime.MinValue); set => _Handler.Set(value); }

        public static ConfigValue<string> LastICVersion { get => _Handler.Get(string.Empty); set => _Handler.Set(value); }

        /// <summary>
        /// The inventory collector's folder, relative to the service's temporary folder.
        /// </summary>
        public static ConfigValue<string> ICRootDir { get => _Handler.Get("InventoryCollector"); set => _Handler.Set(value); }

        public static ConfigValue<bool> IsXMLEnabled { get => _Handler.Get(true); set => _Handler.Set(value); }

        /// <summary>
        /// The boot time at which a reboot became required.
        /// </summary>
        public static ConfigValue<DateTime> RequiredRebootPending { get => _Handler.Get(DateTime.MinValue); set => _Handler.Set(value); }

        public static ConfigValue<DateTime> PrescribedUpdateRebootPending { get => _Handler.Get(DateTime.MinValue); set => _Handler.Set(value); }

        public static class BestKnownCfg
        {
            private static readonly ConfigHandler _Handler = ConfigManager.GetHandler(typeof(BestKnownCfg));

            public static ConfigValue<bool> BkcCompliant { get => _Handler.Get(false); set => _Handler.Set(value); }

            public static ConfigValue<string> PenetrationRate { get => _Handler.Get(string.Empty); set => _Handler.Set(value); }

            /// <summary>
            /// The release ids of the best known configuration's updates that are not installed.
            /// </summary>
            public static ConfigValue<string[]> NotInstalledUpdates { get => _Handler.Get(default(string[])); set => _Handler.Set(value); }
        }

        public static class DemoMode
        {
            private static readonly ConfigHandler _Handler = ConfigManager.GetHandler(typeof(DemoMode));

            public static ConfigValue<bool> IsEnabled { get => _Handler.Get(false); set => _Handler.Set(value); }
        }

        public static class Eventing
        {
            private static readonly ConfigHandler _Handler = ConfigManager.GetHandler(typeof(Eventing));

            /// <summary>
            /// The last BIOS update, as JSON, for the event sent after the reboot.
            /// </summary>
            public static ConfigValue<string> BiosUpdatedInfo { get => _Handler.Get(string.Empty); set => _Handler.Set(value); }
        }

        public static class UpdateScheduler
        {
            private static readonly ConfigHandler _Handler = ConfigManager.GetHandler(typeof(UpdateScheduler));

            public static ConfigValue<AutoUpdateState> CurrentUpdateState { get => _Handler.Get(AutoUpdateState.Default); set => _Handler.Set(value); }

            /// <summary>
            /// The last notification sent to a client, until the client has shown it.
            /// </summary>
            public static ConfigValue<PendingNotification> PendingNotification { get => _Handler.Get(default(PendingNotification)); set => _Handler.Set(value); }

            public static ConfigValue<PrescribedRemindMeLaterInterval> PrescribedRemindMeLaterIntervalMinutes
            {
                get => _Handler.Get(PrescribedRemindMeLaterInterval.FiveMinutes);
                set => _Handler.Set(value);
            }

            public static ConfigValue<bool> IsMandatoryUpdatesRebootPending { get => _Handler.Get(false); set => _Handler.Set(value); }

            public static ConfigValue<string> MaximumDeferralRestartTime { get => _Handler.Get(string.Empty); set => _Handler.Set(value); }

            /// <summary>
            /// The deferral times of a scheduled restart, as JSON.
            /// </summary>
            public static ConfigValue<string> RestartDeferralTimestamps { get => _Handler.Get(string.Empty); set => _Handler.Set(value); }

            public static ConfigValue<string[]> SelfUpdateInstalledReleaseIdArray { get => _Handler.Get(default(string[])); set => _Handler.Set(value); }

            public static ConfigValue<int> SelfUpdatePID { get => _Handler.Get(0); set => _Handler.Set(value); }

            public static ConfigValue<string> ServiceSchedulerStorageFullPath
            {
                get => _Handler.Get(() => System.IO.Path.Combine(FrameworkCore.Utility.FilePathUtility.UpdateServiceFullPath, "Scheduler.json"));
                set => _Handler.Set(value);
            }
        }

        /// <summary>
        /// What the service remembers across restarts, each as JSON.
        /// </summary>
        public static class Records
        {
            private static readonly ConfigHandler _Handler = ConfigManager.GetHandler(typeof(Records));

            public static ConfigValue<string> PendingInstallUpdates { get => _Handler.Get(string.Empty); set => _Handler.Set(value); }

            public static ConfigValue<string> InstalledUpdates { get => _Handler.Get(string.Empty); set => _Handler.Set(value); }

            public static ConfigValue<string> SelfUpdateData { get => _Handler.Get(string.Empty); set => _Handler.Set(value); }

            public static ConfigValue<string> InterruptedOperations { get => _Handler.Get(string.Empty); set => _Handler.Set(value); }
        }

        /// <summary>
        /// What the interactive user's session records about the user for the service.
        /// </summary>
        public static class UserActivity
        {
            private static readonly ConfigHandler _Handler = ConfigManager.GetHandler(typeof(UserActivity));

            public static ConfigValue<bool> IsUserBusy { get => _Handler.Get(false); set => _Handler.Set(value); }
        }

        /// <summary>
        /// The applications registered for self-update notifications, one key each.
        /// </summary>
        public static class UpdateRegistry
        {
            public const string COMPONENT_ID = "ComponentID";
            public const string UPDATE_ACTION = "UpdateAction";
            public const string UPDATE_CALLBACK = "UpdateCallback";

            public static string GetRegistryFullPath() => REGISTRY_PATH + @"\" + nameof(UpdateRegistry);
        }
    }

    public static class MiscSettings
    {
        private static readonly ConfigHandler _Handler = ConfigManager.GetHandler(typeof(MiscSettings));

        public static class Test
        {
            private static readonly ConfigHandler _Handler = ConfigManager.GetHandler(typeof(Test));

            /// <summary>
            /// Packages are installed as demo packages, as in demo mode.
            /// </summary>
            public static ConfigValue<bool> TestMode { get => _Handler.Get(false); set => _Handler.Set(value); }
        }
    }
}
