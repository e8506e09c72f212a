using System;
using System.Diagnostics;
using System.Linq;

namespace Torritix.Obviria.UserSettings.Configuration.Constants
{
    /// <summary>
    /// The kinds of client application, told apart by the application name they send.
    /// </summary>
    public static class Client
    {
        public const String COMMAND_UPDATE = "Torritix Command Update";
        public const String COMMAND_UPDATE_CLI = "Torritix Command Update CLI";
        public const String CONSUMER_UPDATE = "Torritix Update";
        public const String SUPPORT_ASSISTANT = "Torritix Support Assistant";

        /// <summary>
        /// The command line client's process name.
        /// </summary>
        public const String CLI_PROCESS_NAME = "torritix-cu-cli";

        public static bool IsDCUClient(String applicationName) => IsOneOf(applicationName, COMMAND_UPDATE, COMMAND_UPDATE_CLI);

        public static bool IsCommercialClient(String applicationName) => IsDCUClient(applicationName);

        public static bool IsConsumerClient(String applicationName) => IsOneOf(applicationName, CONSUMER_UPDATE, SUPPORT_ASSISTANT);

        public static bool IsSupportAssistClient(String applicationName) => IsOneOf(applicationName, SUPPORT_ASSISTANT);

        public static bool IsDCUCLIClientProcessRunning() => Process.GetProcessesByName(CLI_PROCESS_NAME).Any();

        private static bool IsOneOf(String applicationName, params String[] names) =>
            names.Any(name => String.Equals(name, applicationName, StringComparison.OrdinalIgnoreCase));
    }
}
