/*
 * Recognizes client kinds by comparing an application name, ignoring case, with four fixed names,
 * and checks whether the command line client's process is running.
 */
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
        public const string COMMAND_UPDATE = "Torritix Command Update";
        public const string COMMAND_UPDATE_CLI = "Torritix Command Update CLI";
        public const string CONSUMER_UPDATE = "Torritix Update";
        public const string SUPPORT_ASSISTANT = "Torritix Support Assistant";

        /// <summary>
        /// The command line client's process name.
        /// </summary>
        public const string CLI_PROCESS_NAME = "torritix-cu-cli";

        public static bool IsDCUClient(string applicationName) => IsOneOf(applicationName, COMMAND_UPDATE, COMMAND_UPDATE_CLI);

        /// <summary>
        /// Commercial clients are exactly the two command update names.
        /// </summary>
        public static bool IsCommercialClient(string applicationName) => IsDCUClient(applicationName);

        /// <summary>
        /// Support Assistant appears here and in IsSupportAssistClient, so both checks are true for
        /// it.
        /// </summary>
        public static bool IsConsumerClient(string applicationName) => IsOneOf(applicationName, CONSUMER_UPDATE, SUPPORT_ASSISTANT);

        public static bool IsSupportAssistClient(string applicationName) => IsOneOf(applicationName, SUPPORT_ASSISTANT);

        /// <summary>
        /// True when any process on this machine has that name, whoever started it.
        /// </summary>
        public static bool IsDCUCLIClientProcessRunning() => Process.GetProcessesByName(CLI_PROCESS_NAME).Any();

        /// <summary>
        /// A null or unknown name matches nothing and yields false.
        /// </summary>
        private static bool IsOneOf(string applicationName, params string[] names) =>
            names.Any(name => string.Equals(name, applicationName, StringComparison.OrdinalIgnoreCase));
    }
}
