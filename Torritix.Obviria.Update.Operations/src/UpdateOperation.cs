/*
 * Classifies the outcome of running an update package from its exit code and logs it, with a
 * log-file fallback for argument errors. GetApplyResultCode is the single mapping from package and
 * exit code to an ExtensibleApplyResultCode. Both GetUpdateComponentApplyResult and
 * LogExecutionStatus call it, so the returned result and the logged reboot and status values
 * always agree. IsDupArgumentError first checks exit codes for 3.X packages, then reads the
 * package log through ReadLogFile. It also records that log as a diagnostic activity before
 * scanning it for parameter-error phrases.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Torritix.Obviria.Update.Operations.Domain;
using Torritix.Obviria.ServiceShell.Logger;

namespace Torritix.Obviria.Update.Operations
{
    internal abstract partial class UpdateOperation : Operation
    {
        private const string TELEMETRY_INFORMATION_UNAVAILABLE = "N/A";
        private const string TELEMETRY_EVENT_INSTALLSUCCESSCODE = "0";
        /// <summary>
        /// These three values identify one specific driver component, by inventory ID or by both
        /// name parts, that GetApplyResultCode reports as needing a reboot even on a plain success
        /// code.
        /// </summary>
        private const string THUNDERBOLT_COMPONENT_ID = "103992";
        private const string THUNDERBOLT_NAME = "Thunderbolt";
        private const string THUNDERBOLT_DRIVER = "Driver";
        /// Zero-based stage index counter
        private int _CurrentStageIndex = 0;

        /// Holds sum of stage weights that are already executed/finished
        private int _CompletedStageWeights = 0;
        private const int IMMEDIATE_REBOOT_INTERVAL = 30;
        private const int PLUGIN_INITIALIZATION_TIMEOUT = 60000;  // in milliseconds
        private const string EXE_EXTENSION = ".exe";
        private const int EXECUTION_TIMEOUT = 120000;

        // Used to postpone self update detection notification event
        private const int SELF_UPDATE_NOTIFICATION_DELAY = 300;          // in milliseconds
        private const string TORRITIX_COM = "vendor.example";

        // Conversion factor for download sizes
        private const double _1MB = 1048576;
        private const double _1KB = 1024;

        // Whitelisted URLs
        private const string DOWNLOADS_URL = "downloads.vendor.example";
        private const string DL_DOWNLOAD_URL = "dl.vendor.example";
        private const string TORRITIX_UPDATER_DOWNLOAD_URL = "updater.vendor.example";

        /// <summary>
        /// Static, so one value is shared by every instance of every subclass.
        /// </summary>
        internal static string SecureFilePath { get; set; }
        /// <summary>
        /// Returns true when the failure looks caused by bad command-line arguments. For 3.X
        /// packages, exit code 10 or 11 answers immediately without touching the log; any other
        /// exit code falls through to the log scan.
        /// </summary>
        private bool IsDupArgumentError(TorritixUpdatePackageInfo package, int exitCode)
        {
            if (Updates.Is3XDup(package))
            {
                /* For legacy 3.0.X DUPs the exit code 10, 11 will be considered as dup error.
                 * This is a known and handled error code.
                 */
                if (exitCode == 10 || exitCode == 11)
                {
                    return true;
                }
            }

            // An empty result covers a blank path, a missing file, an empty file and a read that
            // failed on every retry; all of these count as not an argument error.
            string logFileContents = ReadLogFile(package);
            if (string.IsNullOrEmpty(logFileContents))
            {
                return false;
            }

            // The full log is recorded with Status Failed and Reboot No before any pattern
            // matching, so it is logged whether or not a pattern below matches.
            _Logger.ActivityDiagnostic(ApplicationName, logFileContents,
                                       new LogPropertyDictionary
                                       {
                                           {"Type", "Install"},
                                           {"Process", "DUP"},
                                           {"ReleaseID", package.ReleaseId},
                                           {"Name", package.Name},
                                           {"VendorVersion", package.VendorVersion},
                                           {"Criticality", package.Criticality},
                                           {"Date", package.ReleaseDate},
                                           {"UpdateType", package.ComponentType},
                                           {"Category", package.Category.Name},
                                           {"Reboot", RebootRequiredEnum.No},
                                           {"ExitCode", exitCode},
                                           {"Status", InstallStatusEnum.Failed}
                                       });

            // Each check is a case-insensitive substring search, and any one match is enough, so
            // the order of the three checks does not change the result.
            if (Regex.Match(logFileContents, "error converting following parameter", RegexOptions.IgnoreCase | RegexOptions.Compiled).Success)
            {
                /* For legacy 3.0.X DUPs there is no way for us to depend on the exit codes. They dumb them down.
                 * We will fallback to log file searches to identify DUP parameter errors for such cases.
                 */
                return true;
            }

            if (Regex.Match(logFileContents, "invalid option", RegexOptions.IgnoreCase | RegexOptions.Compiled).Success)
            {
                /* For legacy 3.0.X DUPs there is no way for us to depend on the exit codes. They dumb them down.
                 * We will fallback to log file searches to identify DUP with invalid options.
                 */
                return true;
            }

            if (Regex.Match(logFileContents, "invalid param", RegexOptions.IgnoreCase | RegexOptions.Compiled).Success)
            {
                /* For legacy 3.0.X DUPs there is no way for us to depend on the exit codes. They dumb them down.
                 * We will fallback to log file searches to identify DUP parameter errors for such cases.
                 */
                return true;
            }

            // Reached when the log was read but none of the three phrases appear in it.
            return false;
        }

        /// <summary>
        /// Maps an exit code to a result, with the checks tried in order. For example, a Driver
        /// package whose ComponentIdMatchingInventory is the constant ID and that exits with the
        /// Success code yields SuccessWithRebootNeeded instead of Success. A 3.X package exiting
        /// with 9 is also treated as success needing a reboot. Exit code 7 yields
        /// FailureAlreadyInProgress only for a Bios package; a Driver exiting with 7 falls to
        /// Failure. Every unlisted code is Failure.
        /// </summary>
        private ExtensibleApplyResultCode GetApplyResultCode(TorritixUpdatePackageInfo package, int exitCode)
        {
            if ((int)DupParserDefines.BundleReturnCodes.Success == exitCode)
            {
                // RSP 34121 - Need to check Thunderbolt and see if it really does need reboot
                if ((ComponentType.Driver == package.ComponentType) && ((package.ComponentIdMatchingInventory == THUNDERBOLT_COMPONENT_ID) ||
                    (package.Name.Contains(THUNDERBOLT_NAME) && package.Name.Contains(THUNDERBOLT_DRIVER))))
                {
                    return ExtensibleApplyResultCode.SuccessWithRebootNeeded;
                }
                else
                {
                    return ExtensibleApplyResultCode.Success;
                }
            }
            else if (((int)DupParserDefines.BundleReturnCodes.RequiresReboot == exitCode) || (Updates.Is3XDup(package) && (9 == exitCode)))
            {
                return ExtensibleApplyResultCode.SuccessWithRebootNeeded;
            }
            else if ((int)DupParserDefines.BundleReturnCodes.Rebooting == exitCode)
            {
                return ExtensibleApplyResultCode.Rebooting;
            }
            else if ((7 == exitCode) && (ComponentType.Bios == package.ComponentType))
            {
                return ExtensibleApplyResultCode.FailureAlreadyInProgress;
            }
            else
            {
                return ExtensibleApplyResultCode.Failure;
            }
        }

        private ExtensibleUpdateComponentApplyResult GetUpdateComponentApplyResult(TorritixUpdatePackageInfo package, int exitCode)
        {
            // Pairs the classified code with the package it came from.
            return new ExtensibleUpdateComponentApplyResult(GetApplyResultCode(package, exitCode), package);
        }

        /// <summary>
        /// Turns the classified result into a log level plus reboot and status fields. Rebooting is
        /// reported the same way as SuccessWithRebootNeeded: Success with Reboot Yes.
        /// FailureAlreadyInProgress differs from the default branch only in its message text.
        /// </summary>
        private void LogExecutionStatus(string applicationName, TorritixUpdatePackageInfo package, int exitCode)
        {
            InstallStatusEnum status;
            RebootRequiredEnum reboot;
            // Every switch branch assigns both status and reboot, which lets them be used below
            // without initial values.
            switch (GetApplyResultCode(package, exitCode))
            {
                case ExtensibleApplyResultCode.Success:
                    _Logger.Info("Install successful: '" + package.Name + "' [" + package.ReleaseId + "]");
                    reboot = RebootRequiredEnum.No;
                    status = InstallStatusEnum.Success;
                    break;

                case ExtensibleApplyResultCode.SuccessWithRebootNeeded:
                    _Logger.Info("Install requires reboot: '" + package.Name + "' [" + package.ReleaseId + "]");
                    reboot = RebootRequiredEnum.Yes;
                    status = InstallStatusEnum.Success;
                    break;

                case ExtensibleApplyResultCode.Rebooting:
                    _Logger.Info("Install is rebooting: '" + package.Name + "' [" + package.ReleaseId + "]");
                    reboot = RebootRequiredEnum.Yes;
                    status = InstallStatusEnum.Success;
                    break;

                case ExtensibleApplyResultCode.FailureAlreadyInProgress:
                    _Logger.Warn(string.Format("BIOS Install failed '{0}' [{1}] (exit code = {2})", package.Name, package.ReleaseId, exitCode));
                    reboot = RebootRequiredEnum.No;
                    status = InstallStatusEnum.Failed;
                    break;

                default:
                    _Logger.Warn(string.Format("Install failed: '{0}' [{1}] (exit code = {2})", package.Name, package.ReleaseId, exitCode));
                    reboot = RebootRequiredEnum.No;
                    status = InstallStatusEnum.Failed;
                    break;
            }
            // Uses the same property keys as the diagnostic record in IsDupArgumentError, but with
            // the computed reboot and status instead of fixed failure values.
            LogPropertyDictionary properties = new LogPropertyDictionary()
                {
					{"Type", "Install"},
					{"Process", "DUP"},
					{"ReleaseID", package.ReleaseId},
					{"Name", package.Name},
					{"VendorVersion", package.VendorVersion},
					{"Criticality", package.Criticality},
					{"Date", package.ReleaseDate},
					{"UpdateType", package.ComponentType},
					{"Category", package.Category.Name},
					{"Reboot", reboot},
					{"ExitCode", exitCode},
					{"Status", status}
                };

            // The activity title carries only the release ID and component type; the name and
            // outcome are in the properties.
            _Logger.ActivityNormal(applicationName, string.Format("Install Update: {0} ({1})", package.ReleaseId, package.ComponentType), properties);
        }

        /// <summary>
        /// Each subclass supplies its own stage list; the stage index and completed-weight fields
        /// track progress through it.
        /// </summary>
        protected abstract StageWeight[] StagesToPerform { get; }

        /// <summary>
        /// Reads the package's default log path, retrying up to five times when reading throws. It
        /// returns whatever text was read, or an empty string.
        /// </summary>
        string ReadLogFile(TorritixUpdatePackageInfo package)
        {
            string logFileContents = string.Empty;
            string logFilePath = Updates.DefaultLogPath(package);

            // A blank path and a path to a missing file share the same error message; in both
            // cases nothing is read.
            if (!string.IsNullOrWhiteSpace(logFilePath) && File.Exists(logFilePath))
            {
                const int retries = 5;
                // The first attempt reads immediately; attempts two to five each wait a random 500
                // to 999 ms before reading.
                for (int i = 1; i <= retries; i++)
                {
                    _Logger.Info(string.Format("Reading log file attempt:{0} [{1}]", i, logFilePath));
                    try
                    {
                        // slight delay to allow the log file to be flushed to disk
                        if (i > 1) Thread.Sleep(new Random().Next(500, 1000));
                        // Success breaks out at once, so later attempts run only after an
                        // exception.
                        logFileContents = File.ReadAllText(logFilePath);
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Only the stack trace is kept, at debug level, and the loop moves on.
                        // After five failures the method returns the initial empty string.
                        _Logger.Error("Error reading log file [" + logFilePath + "]");
                        _Logger.Debug(ex.StackTrace ?? "");
                        continue;
                    }
                }
            }
            else
            {
                _Logger.Error("Invalid log file path [" + logFilePath + "]");
            }

            return logFileContents;
        }
    }
}
