/*
 * Installs a batch of update packages one at a time and returns one apply result for each package
 * that it handles, in the order the packages were given. Install first copies and verifies any
 * payload stored outside the default download folder. It then checks user activity, cancellation,
 * the power adapter, BitLocker and demo mode before running the package's installer. The installer
 * runs through one of three executors: BIOS/firmware, 3.x, or legacy. Each executor retries with a
 * smaller or different switch set chosen by an attempt number. SecureFilePath is shared state:
 * Install resets it for each package, and every executor reads it to decide whether to run the
 * verified copy or the original file. The final result code drives the reboot-pending state, the
 * remembered installed/failed lists, telemetry and the WMI update events.
 */
using Torritix.Obviria.Configuration;
using Torritix.Obviria.Execution;
using Torritix.Obviria.FrameworkCore.Utility;
using Torritix.Obviria.FrameworkCore.WMI;
using Torritix.Obviria.Protection;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.ServiceShell.Logger;
using Torritix.Obviria.ServiceShell.Proxy;
using Torritix.Obviria.Update.Operations.Domain;
using Torritix.Obviria.UpdateTelemetry;
using Torritix.Obviria.UpdateTelemetry.Platinum;
using Torritix.Obviria.UserActivityMonitor;
using Torritix.Obviria.UserSettings.Configuration;
using Torritix.Obviria.Verification;
using Constants = Torritix.Obviria.UserSettings.Configuration.Constants;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Torritix.Obviria.Update.Operations
{
    internal abstract partial class UpdateOperation : Operation
    {
        /// <summary>
        /// Processes packages sequentially. isBitLockerSuspensionRequested allows BIOS packages to
        /// proceed by suspending BitLocker. ignoreUpdateIfFailed controls whether failures are
        /// written to the remembered-updates list. Any package skipped by a gate still gets a
        /// result explaining why, and the loop moves on to the next package.
        /// </summary>
        private List<ExtensibleUpdateComponentApplyResult> Install(IEnumerable<TorritixUpdatePackageInfo> packages, CancellationToken cancellationToken, bool isCustomCatalogUsed, bool isNMinusOneIndexCatalogUsed, bool isBitLockerSuspensionRequested = false, bool ignoreUpdateIfFailed = true)
        {
            var applyResults = new List<ExtensibleUpdateComponentApplyResult>();

            // Once a scheduled run detects user activity, this stays true for the rest of the
            // call. Every later package is then recorded with the same deferral code, and the
            // activity check is not repeated.
            bool isResponseTimeout = false;
            UserActivity userActivity = new UserActivity();
            // IsUserActivityInProgress overwrites this through ref. The last value written is
            // reused as the result code for packages skipped after a scheduled deferral.
            ExtensibleApplyResultCode code = ExtensibleApplyResultCode.Debug;

            // Holds the OS volumes whose BitLocker protection was suspended. It lives across
            // packages so that a failed BIOS install can re-enable them afterwards.
            List<EncryptableVolume> encryptableVolumes = new List<EncryptableVolume>();
            // A single random folder name is generated per call. Every package copied from a
            // non-default location in this call goes under the same subfolder of the default
            // download path, keeping its own file name.
            string secureFilePathForNonDefaultLocation = Path.GetRandomFileName();
            bool isOsVolume = false;

            foreach (var package in packages)
            {
                // Must be cleared for each package. Otherwise the executors would run the verified
                // copy left over from a previous package instead of this package's file.
                SecureFilePath = String.Empty;
                // Post-increment: the stage reports the counter's current value, then advances it
                // for the next package.
                UpdateStage(_CurrentPackage++, _TotalPackage, package.Name, 0, false, package.ReleaseId);

                // For payloads outside the default folder, the hash and signature are checked on
                // the copy, not on the original. The executors then run that same copy through
                // SecureFilePath, so the file that was verified is the file that executes.
                if (!IsInDefaultDownloadPath(package.File))
                {
                    _Logger.Info("Since the download location is customized, validating the legitimacy of the payload before execution");
                    try
                    {
                        // If the host application did not store the packages in "C:\ProgramData\Torritix\UpdateService\Download\"
                        SecureFilePath = Path.Combine(DefaultDownloadPath, secureFilePathForNonDefaultLocation, Path.GetFileName(package.File));
                        if (!Directory.Exists(Path.GetDirectoryName(SecureFilePath)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(SecureFilePath));
                        }
                        // Overwrites any earlier copy with the same name in the shared random
                        // subfolder.
                        File.Copy(package.File, SecureFilePath, true);

                        _Logger.Info("Verifying package check sum: " + SecureFilePath);
                        try
                        {
                            // A missing hash value is treated as an invalid check sum rather than
                            // an error, and the package is skipped without running the signature
                            // check.
                            if (package.HashValue == null || !VerificationProvider.VerifyHash(SecureFilePath, package.HashValue, package.HashAlgorithm))
                            {
                                _Logger.Warn("Package '" + package.Name + "' has invalid check sum [" + package.HashAlgorithm + "][" + package.HashValue + "]");
                                _Logger.ActivityNormal(ApplicationName, "Package '" + package.Name + "' has invalid check sum.", methodName: "Install");
                                applyResults.Add(new ExtensibleUpdateComponentApplyResult(ExtensibleApplyResultCode.InvalidCheckSum, package));
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception thrown while hashing is reported as Error, keeping it
                            // distinct from a hash mismatch (InvalidCheckSum).
                            _Logger.Error("Error verifying Package '" + package.Name + "'");
                            _Logger.Error(ex.Message, ex);
                            applyResults.Add(new ExtensibleUpdateComponentApplyResult(ExtensibleApplyResultCode.Error, package));
                            continue;
                        }

                        _Logger.Info("Verifying package signature: " + SecureFilePath);
                        // The signature check runs only after the hash has matched. An unsigned
                        // copy is skipped with UnsignedPackage.
                        if (!VerificationProvider.IsTorritixSigned(SecureFilePath))
                        {
                            var errorMessage = string.Format("Package '{0}' [{1}] is not signed.", package.Name, package.DownloadUri);
                            _Logger.Warn(errorMessage);
                            _Logger.ActivityNormal(ApplicationName, errorMessage, methodName: "Install");
                            applyResults.Add(new ExtensibleUpdateComponentApplyResult(ExtensibleApplyResultCode.UnsignedPackage, package));
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches failures in creating the directory or copying the file. The
                        // package is recorded as Error and never executed.
                        _Logger.Error("Installation failed. Could not secure the payload", ex);
                        applyResults.Add(new ExtensibleUpdateComponentApplyResult(ExtensibleApplyResultCode.Error, package));
                        continue;
                    }
                }

                // The request is expected to be an UpdatesApplyRequest. The cast sits outside any
                // try block, so any other request type throws out of Install.
                var extendedParameters = ((UpdatesApplyRequest)OperationRequest).ExtendedParameters;
                // Comparing the nullable value to true makes a missing or null parameter count as
                // false, for both flags.
                var isScheduled = (bool?)ExtendedParameters.GetValidExtendedParameter("IS_SCHEDULED_ACTION", extendedParameters) == true;
                var forceUpdate = (bool?)ExtendedParameters.GetValidExtendedParameter("FORCEUPDATE", extendedParameters) == true;

                // Set by an earlier scheduled deferral in this call. For example, if package 2 of
                // 4 is deferred, packages 3 and 4 are recorded with package 2's code here.
                if (isResponseTimeout)
                {
                    applyResults.Add(new ExtensibleUpdateComponentApplyResult(code, package));
                    continue;
                }

                // While the CLI client process is running, the activity check honours FORCEUPDATE.
                // A deferral here does not set isResponseTimeout, so each remaining package is
                // checked again.
                if (Constants.Client.IsDCUCLIClientProcessRunning())
                {
                    if (userActivity.IsUserActivityInProgress(ref code, forceUpdate))
                    {
                        _Logger.Info(String.Format("{0}, operation will continue after the user activity is over", code));
                        applyResults.Add(new ExtensibleUpdateComponentApplyResult(code, package));
                        continue;
                    }
                }
                else if (isScheduled && userActivity.IsUserActivityInProgress(ref code, false))
                {
                    isResponseTimeout = true;
                    _Logger.Info(String.Format("{0}, AutoUpdate will continue after the user activity is over.", code));
                    applyResults.Add(new ExtensibleUpdateComponentApplyResult(code, package));
                    continue;
                }


                // The cancellation token is not passed to the executors, so cancellation is
                // honoured between packages only. An installer that has already started runs to
                // completion.
                if (cancellationToken.IsCancellationRequested)
                {
                    string infoMessage = "Operation canceled by user. Package '" + package.Name + "' will not be installed";
                    _Logger.ActivityNormal(ApplicationName, infoMessage, methodName: "Install");
                    _Logger.Info(infoMessage);
                    applyResults.Add(new ExtensibleUpdateComponentApplyResult(ExtensibleApplyResultCode.Canceled, package));
                    continue;
                }

                // Packages flagged as requiring AC power are skipped with PackageHasRestrictions
                // when no adapter is connected.
                if (Updates.RequiresPowerAdapter(package) && !LocalSystem.IsPowerAdapterConnected())
                {
                    var infoMessage = "Package '" + package.Name + "' requires an attached power adapter, skipping installation";
                    _Logger.ActivityNormal(ApplicationName, infoMessage, methodName: "Install");
                    _Logger.Info(infoMessage);
                    applyResults.Add(new ExtensibleUpdateComponentApplyResult(ExtensibleApplyResultCode.PackageHasRestrictions, package));
                    continue;
                }

                // BIOS-only gate. Any exception from the BitLocker queries or from suspension is
                // recorded as Error, and the package is skipped.
                if (Updates.IsBIOSUpdate(package))
                {
                    try
                    {
                        // An encryption or decryption operation that is still running blocks the
                        // package, whether or not suspension was requested.
                        if (LocalSystem.IsBitLockerOperationInProgress())
                        {
                            var infoMessage = "Package '" + package.Name + "' may lock user out of operating system while BitLocker operation is in progress, please wait for activity to complete and re-apply update(s) again";
                            _Logger.ActivityNormal(ApplicationName, infoMessage, methodName: "Install");
                            _Logger.Info(infoMessage);
                            applyResults.Add(new ExtensibleUpdateComponentApplyResult(ExtensibleApplyResultCode.BitLockerRestriction, package));
                            continue;
                        }

                        // When BitLocker is on for an OS volume, the BIOS package proceeds only if
                        // suspension was requested and succeeds. Otherwise it gets
                        // BitLockerRestriction.
                        if (LocalSystem.IsBitLockerEnabledOnAnyOSVolume(ref isOsVolume))
                        {
                            if (isBitLockerSuspensionRequested)
                            {
                                IList<EncryptableVolume> encryptableOSVolumes;
                                if (LocalSystem.SuspendBitLockerOnOSVolume(out encryptableOSVolumes))
                                {
                                    var infoMessage = "Bitlocker protection suspended, will get re-enabled after reboot";
                                    _Logger.ActivityNormal(ApplicationName, infoMessage, methodName: "Install");
                                    _Logger.Info(infoMessage);
                                    // Keeps the suspended volumes so that they can be re-enabled
                                    // if the BIOS installer fails. The package is flagged as
                                    // having caused the suspension.
                                    encryptableVolumes = (List<EncryptableVolume>)encryptableOSVolumes;
                                    package.IsBitLockerSuspended = true;
                                }
                                else
                                {
                                    var infoMessage = "Unable to suspend BitLocker protection, Package '" + package.Name + "' may lock user out of operating system while BitLocker protection is ON, please retry applying update(s) again to continue installation";
                                    _Logger.ActivityNormal(ApplicationName, infoMessage, methodName: "Install");
                                    _Logger.Info(infoMessage);
                                    applyResults.Add(new ExtensibleUpdateComponentApplyResult(ExtensibleApplyResultCode.BitLockerRestriction, package));
                                    continue;
                                }
                            }
                            else
                            {
                                // Suspension was not requested, so the package is blocked, and the
                                // message asks the user to re-run with suspension selected.
                                var infoMessage = "Package '" + package.Name + "' may lock user out of operating system while BitLocker is in use, please select 'Suspend BitLocker' option and re-apply updates to continue installation";
                                _Logger.ActivityNormal(ApplicationName, infoMessage, methodName: "Install");
                                _Logger.Info(infoMessage);
                                applyResults.Add(new ExtensibleUpdateComponentApplyResult(ExtensibleApplyResultCode.BitLockerRestriction, package));
                                continue;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _Logger.Error(ex.ToString(), ex);
                        applyResults.Add(new ExtensibleUpdateComponentApplyResult(ExtensibleApplyResultCode.Error, package));
                        continue;
                    }
                }

                // In demo or test mode the package is first converted into a demo package. If that
                // fails, the package is recorded as ChecksumVerificationError and never run.
                if ((ServiceCfg.DemoMode.IsEnabled || MiscSettings.Test.TestMode) && !Updates.MakeDemoPackage(package))
                {
                    _Logger.Warn("Install, Failed '" + package.Name + "' [" + (String.IsNullOrWhiteSpace(SecureFilePath) ? package.File : SecureFilePath) + "], error making demo DUP");
                    _Logger.ActivityNormal(ApplicationName, "Failed to install '" + package.Name + "', error making demo DUP", methodName: "Install");

                    // Ignore package
                    applyResults.Add(new ExtensibleUpdateComponentApplyResult(ExtensibleApplyResultCode.ChecksumVerificationError, package));
                    // Deletes the original downloaded file, not the verified copy in
                    // SecureFilePath.
                    Updates.TryDeleteFile(package.File);
                    continue;
                }

                _Logger.Info(string.Format("Using Custom Catalog '{0}'", isCustomCatalogUsed));
                _Logger.Info(string.Format("Using N Minus One Index Catalog '{0}'", isNMinusOneIndexCatalogUsed));

                // Get the Telemetry consent if the flag is sent by the host, else get the default value from the registry
                bool telemetryConsent = ApplicationInfo.TelemetryConsent.HasValue ? ApplicationInfo.TelemetryConsent.GetValueOrDefault() : Settings.General.UserConsent;
                ConfigValue<string> telemetryHoldingDirectory = Settings.General.TelemetryHoldingDirectory;

                _Logger.Info(string.Format("Torritix Improvement Program Participation: {0}", telemetryConsent));

                // Proxy processing. It can be null if Update Service decides to use default proxy (if auto selected proxy is bad)
                var proxy = ProxySelector.GetAutoSelectedWebProxy(new Uri("https://tm-sdk.platinumai.net"));

                // Blocks on the asynchronous proxy test. If the proxy fails and direct fallback is
                // enabled, proxy becomes null. If fallback is disabled, the failing proxy is kept.
                if (!ProxySelector.TestWebProxyAsync(proxy, "https://tm-sdk.platinumai.net").Result)
                {
                    if (Settings.General.CustomProxySettings.EnableProxyFallbackToDirectConnection)
                    {
                        _Logger.Info("Proxy Provided is invalid. Setting to use default Proxy for telemetry");
                        proxy = null;
                    }
                }

                // A new eventing instance is created for each package and disposed when that
                // package finishes. Start, completed and failed events for one package all go
                // through the same instance.
                using (PlatinumEventing eventing = new PlatinumEventing(ApplicationName, ApplicationVersion, telemetryHoldingDirectory, proxy, telemetryConsent, 60))
                {
                    string arguments = String.Empty;
                    var sysid = InventoryDomain.GetSystemId();
                    var customCatalogUsed = isCustomCatalogUsed ? "Yes" : "No";
                    var nMinusOneIndexCatalogUsed = isNMinusOneIndexCatalogUsed ? "Yes" : "No";
                    // The started event is sent before the first installer attempt, whatever the
                    // outcome turns out to be.
                    eventing.SendUpdateStartedEvent(TELEMETRY_INFORMATION_UNAVAILABLE, package.ComponentType.Name, package.ReleaseId, TELEMETRY_INFORMATION_UNAVAILABLE, customCatalogUsed, sysid, nMinusOneIndexCatalogUsed);

                    _Logger.Info("Installing '" + package.Name + "' [" + (String.IsNullOrWhiteSpace(SecureFilePath) ? package.File : SecureFilePath) + "]");
                    _Logger.ActivityNormal(ApplicationName, "Installing '" + package.Name + "' [" + package.ReleaseId + "]", methodName: "Install");

                    ExtensibleUpdateComponentApplyResult result;
                    int exitcode = 0;
                    // BIOS and firmware packages get up to three attempts: 1 is /s /l, 2 is /s,
                    // and 3 is /s /f. Each later attempt runs only if the previous one did not
                    // install. For example, if firmware attempt 1 exits with
                    // PasswordValidationError, attempt 2 passes true so that a password is
                    // supplied.
                    if (package.ComponentType == ComponentType.Bios || package.ComponentType == ComponentType.Firmware)
                    {
                        // Run with /s /l
                        result = ExecuteBiosFirmwareDup(package, out exitcode, 1, out arguments);
                        // ApplyResultCodeUnit interprets the result code. IsPackageInstalled
                        // decides whether the next attempt runs.
                        var applyResult = new ApplyResultCodeUnit(result.Code);

                        if (!applyResult.IsPackageInstalled)
                        {
                            // Run with /s
                            if (package.ComponentType == ComponentType.Firmware && exitcode == (int)DupParserDefines.BundleReturnCodes.PasswordValidationError)
                            {
                                // The password flag is chosen from the exit code of the attempt
                                // that just ran. A password error on attempt 2 therefore makes
                                // attempt 3 supply the password too.
                                result = ExecuteBiosFirmwareDup(package, out exitcode, 2, out arguments, true);
                            }
                            else
                            {
                                result = ExecuteBiosFirmwareDup(package, out exitcode, 2, out arguments);
                            }

                            applyResult = new ApplyResultCodeUnit(result.Code);
                        }

                        if (!applyResult.IsPackageInstalled)
                        {
                            // Run with /s /f
                            if (package.ComponentType == ComponentType.Firmware && exitcode == (int)DupParserDefines.BundleReturnCodes.PasswordValidationError)
                            {
                                result = ExecuteBiosFirmwareDup(package, out exitcode, 3, out arguments, true);
                            }
                            else
                            {
                                result = ExecuteBiosFirmwareDup(package, out exitcode, 3, out arguments);
                            }

                            applyResult = new ApplyResultCodeUnit(result.Code);
                        }

                        // All BIOS attempts have failed, so the protection suspended earlier for
                        // this call is resumed right away. A successful BIOS install leaves it
                        // suspended, matching the earlier message that it is re-enabled after
                        // reboot.
                        if (!applyResult.IsPackageInstalled && package.ComponentType == ComponentType.Bios && isBitLockerSuspensionRequested && encryptableVolumes.Any())
                        {
                            if (LocalSystem.ReEnableBitLockerOnOSVolume(encryptableVolumes))
                            {
                                _Logger.Info("Bitlocker protection is successfully resumed!");
                            }
                            else
                            {
                                _Logger.Info("Failed to resume Bitlocker protection for OS volume/s!");
                            }
                        }
                    }
                    else if (Updates.Is3XDup(package))
                    {
                        // Run in silent mode with logging
                        result = Execute3XDup(package, out exitcode, out arguments);
                        // A 3.x package makes one run with /s /f /l. If that fails because the
                        // installer rejected its arguments, it falls back to legacy attempt 3,
                        // which is a bare /s.
                        var applyResult = new ApplyResultCodeUnit(result.Code);
                        if (!applyResult.IsPackageInstalled && IsDupArgumentError(package, exitcode))
                        {
                            // Ignoring the failure if silent mode or logging is not supported by the installer. This means the bundles may not have been up to date with Torritix standards
                            result = ExecuteLegacyDup(package, out exitcode, 3, out arguments);
                        }
                    }
                    else
                    {
                        // Run with /s /f /l
                        result = ExecuteLegacyDup(package, out exitcode, 1, out arguments);
                        // Legacy packages step from attempt 1 (/s /f /l, plus /i for applications)
                        // to 2 (/s /l) to 3 (/s). Each step happens only when the previous exit
                        // code is an argument error. Any other failure ends the chain with that
                        // result.
                        var applyResult = new ApplyResultCodeUnit(result.Code);

                        if (!applyResult.IsPackageInstalled)
                        {
                            if (IsDupArgumentError(package, exitcode))
                            {
                                // Run in silent mode
                                result = ExecuteLegacyDup(package, out exitcode, 2, out arguments);
                                applyResult = new ApplyResultCodeUnit(result.Code);
                            }
                        }

                        if (!applyResult.IsPackageInstalled)
                        {
                            if (IsDupArgumentError(package, exitcode))
                            {
                                // Run in silent mode without logging
                                // Ignoring the failure if silent mode or logging is not supported by the installer. This means the bundles may not have been up to date with Torritix standards
                                result = ExecuteLegacyDup(package, out exitcode, 3, out arguments);
                            }
                        }
                    }
                    // The final result is recorded before the reboot and success bookkeeping, so
                    // it is returned even if that bookkeeping later throws.
                    applyResults.Add(result);

                    if (result.Code == ExtensibleApplyResultCode.RequiresReboot)
                    {
                        // Set the reboot pending time
                        _Monitor.CurrentServiceState = ServiceStateMonitor.ServiceStates.RebootPending;
                        // Stores the current boot time alongside the RebootPending state.
                        ServiceCfg.RequiredRebootPending = BootTime.GetUtcBootTime(false);
                    }

                    var apply = new ApplyResultCodeUnit(result.Code);
                    if (apply.IsPackageInstalled)
                    {
                        _Logger.Debug("Execution Arguments: " + arguments);
                        _Logger.Debug("System ID: " + sysid);
                        eventing.SendUpdateCompletedEvent(TELEMETRY_INFORMATION_UNAVAILABLE, package.ComponentType.Name, package.ReleaseId, TELEMETRY_INFORMATION_UNAVAILABLE, exitcode.ToString(), customCatalogUsed, sysid.ToString(), nMinusOneIndexCatalogUsed, arguments.ToString(), TELEMETRY_INFORMATION_UNAVAILABLE);
                        // The component type name is parsed into EventComponentType, so it must
                        // match a member name of that enum, or Enum.Parse throws.
                        PlatformUpdateEventsProvider.Update_UpdateEventsWmiClass(package.ReleaseId, (int)(EventComponentType)Enum.Parse(typeof(EventComponentType), package.ComponentType.Name), Convert.ToInt32(EventType.Success), exitcode);

                        if (package.ComponentType == ComponentType.Bios)
                        {
                            // A successful BIOS install is stored as JSON in the eventing settings
                            // instead of in the remembered installed list. Every other component
                            // type is remembered with success true and its exit code.
                            ServiceCfg.Eventing.BiosUpdatedInfo = new BiosUpdatedInfo(ApplicationName, ApplicationVersion, package.VendorVersion, package.ReleaseId, exitcode, arguments, sysid).ToJsonString();
                            _Logger.Info("Ignored, Remember Installed Updates: '" + package.ReleaseId + "' for '" + package.Name + "' skipping for component type BIOS");
                        }
                        else
                        {
                            _Logger.Info("Remember Installed Updates: '" + package.ReleaseId + "' for '" + package.Name + "'");
                            IgnoreList.RememberInstalledUpdate(package.ReleaseId, true, DateTime.Now, exitcode);
                        }

                        // The downloaded file is deleted only after a successful install. Failed
                        // packages keep their file.
                        Updates.TryDeleteFile(package.File);
                    }
                    else
                    {
                        if (ignoreUpdateIfFailed) // Do not Bad List the BIOS update if its a user initiated update
                        {
                            // This equals "not BIOS, or BIOS with an exit code in
                            // BIOSReturnCodeIgnoreList". So a BIOS failure is remembered only for
                            // the listed exit codes, while any other failure is always remembered
                            // when ignoreUpdateIfFailed is true.
                            if (!Updates.IsBIOSUpdate(package) || (Updates.IsBIOSUpdate(package) && BIOSReturnCodeIgnoreList.Contains(exitcode)))
                            {
                                _Logger.Info("Remember Failed Updates: '" + package.ReleaseId + "' for '" + package.Name + "'");
                                IgnoreList.RememberInstalledUpdate(package.ReleaseId, false, DateTime.Now, exitcode);
                            }
                        }
                        eventing.SendUpdateFailedEvent(TELEMETRY_INFORMATION_UNAVAILABLE, package.ComponentType.Name, package.ReleaseId, TELEMETRY_INFORMATION_UNAVAILABLE, exitcode.ToString(), customCatalogUsed, sysid.ToString(), nMinusOneIndexCatalogUsed, TELEMETRY_INFORMATION_UNAVAILABLE);
                        PlatformUpdateEventsProvider.Update_UpdateEventsWmiClass(package.ReleaseId, (int)(EventComponentType)Enum.Parse(typeof(EventComponentType), package.ComponentType.Name), Convert.ToInt32(EventType.Failure), exitcode);
                    }
                }
            }
            return applyResults;
        }

        /// <summary>
        /// Decides whether a payload can be run in place or must be copied and verified first. An
        /// empty default path counts as "inside", so no copy is made.
        /// </summary>
        private bool IsInDefaultDownloadPath(string file)
        {
            if (string.IsNullOrEmpty(DefaultDownloadPath))
            {
                return true;
            }

            try
            {
                // Normalises the base path to exactly one trailing separator, so a sibling folder
                // is not treated as inside. For example, with base "C:\Data\Download\", the file
                // "C:\Data\Download2\a.exe" fails the prefix test, while "C:\Data\Download\a.exe"
                // passes. The comparison ignores case.
                var basePath = Path.GetFullPath(DefaultDownloadPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return Path.GetFullPath(file).StartsWith(basePath, StringComparison.InvariantCultureIgnoreCase);
            }
            catch (Exception)
            {
                // Any path that GetFullPath cannot resolve is treated as outside the default
                // folder, which sends the package down the copy-and-verify branch.
                return false;
            }
        }

        /// <summary>
        /// Runs a 3.x package once with silent, force and logging switches. It returns the result
        /// mapped from the exit code and also outputs the raw exit code and the switches used.
        /// </summary>
        private ExtensibleUpdateComponentApplyResult Execute3XDup(TorritixUpdatePackageInfo package, out int exitcode, out string executionArguments)
        {
            var serviceMonitor = StateMonitorFactory.GetInstance();
            // An Error service state is switched to SelfUpdating before the run. Any other state
            // is left as it is.
            if (serviceMonitor.CurrentServiceState == ServiceStateMonitor.ServiceStates.Error)
            {
                // Change state to 'Self-updating' for 3.x packages
                serviceMonitor.CurrentServiceState = ServiceStateMonitor.ServiceStates.SelfUpdating;
            }

            var logDirectory = "\"" + Updates.DefaultLogPath(package) + "\"";
            string arguments = ("/s /f /l=" + logDirectory);
            // Cuts the string at the first '=', so the recorded arguments are "/s /f /l" without
            // the log path. These stripped arguments are what get persisted and sent to telemetry.
            executionArguments = arguments.Remove(arguments.IndexOf("="));

            _Logger.Info("Execute3XDup, arguments: " + arguments);

            // Persisted before the process starts, so the information is already stored if the run
            // replaces the running service.
            PersistExecutionInfoForSelfUpdate(package, executionArguments);

            var currentOperation = ExecutionFactory.CreateExecution(string.IsNullOrWhiteSpace(SecureFilePath) ? package.File : SecureFilePath, arguments, waitForExit: true, noWindow: true);
            try
            {
                // The PID capture is hooked up only for packages whose shared modules include the
                // core module. A null SharedModules list counts as not including it.
                if (package.SharedModules?.Contains(TORRITIX_CORE_MODULE_ID) == true)
                {
                    _Logger.Info("Monitoring the self update process...");
                    currentOperation.ExecutionStarted += ExecOp_ExecutionStarted;
                }
                currentOperation.Start();
                exitcode = currentOperation.ExitCode;
                LogExecutionStatus(ApplicationName, package, currentOperation.ExitCode);
            }
            finally
            {
                // Removing a handler that was never added has no effect on a C# event, so the
                // finally block can unsubscribe unconditionally.
                currentOperation.ExecutionStarted -= ExecOp_ExecutionStarted;
            }

            return GetUpdateComponentApplyResult(package, currentOperation.ExitCode);
        }

        private void ExecOp_ExecutionStarted(object sender, ExecutionEventArgs e)
        {
            // A null event argument or a null process stores a PID of 0.
            var process = e?.ExecutionProcess;
            ServiceCfg.UpdateScheduler.SelfUpdatePID = process?.Id ?? 0;
        }

        private void PersistExecutionInfoForSelfUpdate(TorritixUpdatePackageInfo package, string executionArguments)
        {
            var serviceMonitor = StateMonitorFactory.GetInstance();
            // Writes an entry only when consent is given (host value first, then the stored
            // setting) and the current service state counts as a self-update.
            if ((ApplicationInfo.TelemetryConsent ?? Settings.General.UserConsent) &&
                ServiceStateMonitor.IsSelfUpdate(serviceMonitor.CurrentServiceState))
            {
                _Logger.Debug("Storing self update execution info");
                List<SelfUpdateInfo> data = new List<SelfUpdateInfo>();
                // A one-element list is built holding this package's release ID and the stripped
                // arguments.
                SelfUpdateInfo info = new SelfUpdateInfo(package.ReleaseId, executionArguments);
                data.Add(info);
                SelfUpdateDataOperations.Update(data);
            }
        }

        /// <summary>
        /// Builds switches from the attempt number. For an application on attempt 1, the command
        /// line is /s /f /i /l="path", and the recorded arguments are "/s /f /i /l". Attempt 3, or
        /// any other value, gives "/s ".
        /// </summary>
        private ExtensibleUpdateComponentApplyResult ExecuteLegacyDup(TorritixUpdatePackageInfo package, out int exitcode, int attempt, out string executionArguments)
        {
            var arguments = "/s ";
            var logDirectory = "\"" + Updates.DefaultLogPath(package) + "\"";
            if (attempt == 1)
            {
                arguments += "/f ";
                if (package.Category == Category.Application)
                {
                    arguments += "/i ";
                }
            }

            if (attempt == 1 || attempt == 2)
            {
                arguments = arguments + "/l=" + logDirectory;
            }

            var logArgumentIndex = arguments.IndexOf("=");
            // Attempt 3 contains no '=', so the arguments are recorded unchanged.
            executionArguments = logArgumentIndex >= 0 ? arguments.Remove(logArgumentIndex) : arguments;

            _Logger.Info(string.Format("ExecuteLegacyDup (attempt = {0}), arguments: {1}", attempt, arguments));

            PersistExecutionInfoForSelfUpdate(package, executionArguments);

            var currentOperation = ExecutionFactory.CreateExecution(string.IsNullOrWhiteSpace(SecureFilePath) ? package.File : SecureFilePath, arguments, waitForExit: true, noWindow: true);

            // Get direct access to the Monitor object
            var serviceMonitor = StateMonitorFactory.GetInstance();

            try
            {
                if (package.SharedModules?.Contains(TORRITIX_CORE_MODULE_ID) == true)
                {
                    _Logger.Info("Monitoring the self update process...");
                    currentOperation.ExecutionStarted += ExecOp_ExecutionStarted;
                }
                currentOperation.Start();
                exitcode = currentOperation.ExitCode;
                LogExecutionStatus(ApplicationName, package, currentOperation.ExitCode);
            }
            finally
            {
                currentOperation.ExecutionStarted -= ExecOp_ExecutionStarted;
            }
            return GetUpdateComponentApplyResult(package, currentOperation.ExitCode);
        }

        /// <summary>
        /// Runs a BIOS or firmware installer with switches chosen by attempt. Attempt 1 is /s
        /// /l="path", recorded as "/s /l". Attempt 2 is "/s ". Attempt 3 is "/s /f ". Any other
        /// attempt value gives "/s ". A password is added for BIOS packages, and for firmware only
        /// when firmwareUpdateRequirePassword is true.
        /// </summary>
        private ExtensibleUpdateComponentApplyResult ExecuteBiosFirmwareDup(TorritixUpdatePackageInfo package, out int exitcode, int attempt, out string executionArguments, bool firmwareUpdateRequirePassword = false)
        {
            var arguments = "/s ";
            executionArguments = arguments;
            var logDirectory = "\"" + Updates.DefaultLogPath(package) + "\"";
            var isBios = false;
            if (attempt == 1)
            {
                arguments = arguments + "/l=" + logDirectory;
                executionArguments = arguments.Remove(arguments.IndexOf("="));
            }
            else if (attempt == 3)
            {
                arguments += "/f ";
                executionArguments = arguments;
            }

            string plainText = null;
            if (package.ComponentType == ComponentType.Bios || (package.ComponentType == ComponentType.Firmware && firmwareUpdateRequirePassword))
            {
                isBios = package.ComponentType == ComponentType.Bios;

                var values = ((UpdatesApplyRequest)OperationRequest).ExtendedParameters;
                var biosPasswordBlob = ExtendedParameters.GetValidExtendedParameter("BIOS_PASSWORD_BLOB", values) as string;
                var biosPasswordEncryptionKey = ExtendedParameters.GetValidExtendedParameter("BIOS_PASSWORD_ENCRYPTION_KEY", values) as string;
                // Password sources in order of precedence: the SYSTEM_BIOSPASSWORD extended
                // parameter, then the blob and key pair (both must be present), then the stored
                // BIOSCredential setting.
                var biosCredential = ExtendedParameters.GetValidExtendedParameter("SYSTEM_BIOSPASSWORD", values) as string;
                if (biosCredential != null)
                {
                    _Logger.Debug("Attempting to use the system BIOS password passed as an extended parameter");
                    plainText = ProtectionUtil.Unprotect(biosCredential).ConvertSecureStringToString();
                }
                else
                {
                    if (biosPasswordBlob != null && biosPasswordEncryptionKey != null)
                    {
                        _Logger.Debug("Attempting to use the value passed as an extended parameter");
                        plainText = BlobHelper.ConvertBlob(biosPasswordBlob, biosPasswordEncryptionKey);
                    }
                    else
                    {
                        _Logger.Debug("Attempting to use the registry value");
                        plainText = ProtectionUtil.Unprotect(Settings.General.BIOSCredential).ConvertSecureStringToString();
                    }
                }
            }

            IExecutionOperation currentOperation;

            // The log line is written before the password is appended, so only a mask is logged.
            // The recorded arguments get just the " /p" marker, without the value.
            if (!String.IsNullOrEmpty(plainText))
            {
                _Logger.Info(string.Format("ExecuteBiosFirmwareDup (attempt = {0}), arguments: {1} /p=********", attempt, arguments));
                arguments = arguments + " /p=\"" + plainText + "\"";
                executionArguments = executionArguments + " /p";
            }
            else
            {
                _Logger.Info(string.Format("ExecuteBiosFirmwareDup (attempt = {0}), arguments: {1}", attempt, arguments));
            }
            // Reboot suppression is requested only for BIOS packages. Firmware runs without it,
            // even when a password is supplied.
            currentOperation = ExecutionFactory.CreateExecution(string.IsNullOrWhiteSpace(SecureFilePath) ? package.File : SecureFilePath, arguments, waitForExit: true, noWindow: true, suppressReboot: isBios);

            // Drops the local references to the password and the full command line once the
            // execution object has been created, before the process is started.
            plainText = null;
            arguments = null;
            currentOperation.Start();
            exitcode = currentOperation.ExitCode;

            // In demo mode the real exit code is replaced with RequiresReboot after the run. The
            // outer flow then sets the reboot-pending state and counts the package as installed or
            // not according to that code.
            if (ServiceCfg.DemoMode.IsEnabled)
            {
                _Logger.Debug(string.Format("Demo Mode: Forcing exit code to 'RequiresReboot' for package of type '{0}'", package.Category));
                exitcode = (int)DupParserDefines.BundleReturnCodes.RequiresReboot;
            }

            LogExecutionStatus(ApplicationName, package, exitcode);

            // The exit code passed here is the possibly overridden one, so the returned result and
            // the out exitcode stay consistent.
            return GetUpdateComponentApplyResult(package, exitcode);
        }
    }
}
