/*
 * Downloads update packages and verifies them before installation, returning a result per package
 * it reaches. Download first prepares the main and plugin download folders, securing each one when
 * the settings call asks for it. It then handles packages without a plugin id: user-activity
 * gating, a rooted-path check, a BIOS password gate, download unless already present, then size,
 * hash and signature checks, with failing files deleted and telemetry sent. Plugin packages come
 * next: each one is expanded through the applicability cache into request items, which are
 * path-checked, downloaded and checked with VerifyPluginDownload. The current and currentSize
 * counters run across both loops, so UpdateStage reports progress over all packages together.
 */
using Torritix.Obviria.FrameworkCore.Utility;
using Torritix.Obviria.ServiceShell.Logger;
using Torritix.Obviria.ServiceShell.Logger.Constants;
using Torritix.Obviria.ServiceShell.Proxy;
using Torritix.Obviria.Transfer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
namespace Torritix.Obviria.Update.Operations
{
    using Torritix.Obviria.UpdateTelemetry.Platinum;
    using Torritix.Obviria.Verification;
    using Domain;
    using System.Net;
    using Torritix.Obviria.Update.Plugin;
    using Torritix.Obviria.UserActivityMonitor;
    using Torritix.Obviria.UserSettings.Configuration;
    using Constants = Torritix.Obviria.UserSettings.Configuration.Constants;

    internal abstract partial class UpdateOperation : Operation
    {
        #region Methods

        /// <summary>
        /// Downloads <paramref name="packages"/> to the configured download path.
        /// </summary>
        /// <param name="packages">The packages.</param>
        /// <param name="extendedParameters">The extended parameters.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>
        /// The download results.
        /// </returns>
        protected List<UpdateComponentDownloadResult> Download(List<TorritixUpdatePackageInfo> packages, Dictionary<string, object> extendedParameters, CancellationToken cancellationToken)
        {
            // This same list is returned on every early exit, so a caller can get fewer results
            // than packages, and none at all when a folder cannot be secured.
            List<UpdateComponentDownloadResult> downloadResults = new List<UpdateComponentDownloadResult>();

            try
            {
                bool isSecureDownloadPath;
                string downloadPath = Settings.General.ServiceUniqueDownloadPath(out isSecureDownloadPath);

                //if download path was generated, need to secure it
                if (isSecureDownloadPath)
                {
                    // The report call runs before the success test, so the securing outcome is
                    // logged whether or not it worked; on failure the method returns before any
                    // package is looked at.
                    bool secureDirectorySuccess =
                        SecureFileUtility.SecureDirectoryTree(new DirectoryInfo(downloadPath), true, true, _Logger);

                    SecureFileUtility.ReportSecureDirectoryTreeResults(_Logger, downloadPath);

                    if (!secureDirectorySuccess)
                    {
                        _Logger.Error("The download directory could not be secured, so the download was canceled");
                        return downloadResults;
                    }
                }
                else  //otherwise, make sure the path exists
                {
                    if (!Directory.Exists(downloadPath))
                    {
                        Directory.CreateDirectory(downloadPath);
                    }
                }

                // The plugin folder gets the same treatment on its own flag, and both folders must
                // be ready before any package, plugin or not, is handled.
                string downloadPluginPath = Settings.General.ServiceUniquePluginDownloadPath(out bool isPluginPathSecure);

                if (isPluginPathSecure)
                {
                    bool secureDirectorySuccess =
                           SecureFileUtility.SecureDirectoryTree(new DirectoryInfo(downloadPluginPath), true, true, _Logger);

                    SecureFileUtility.ReportSecureDirectoryTreeResults(_Logger, downloadPluginPath);

                    if (!secureDirectorySuccess)
                    {
                        _Logger.Error("The plugin download directory could not be secured, so the download was canceled");
                        return downloadResults;
                    }
                }
                else
                {
                    if (!Directory.Exists(downloadPluginPath))
                    {
                        Directory.CreateDirectory(downloadPluginPath);
                    }
                }

                // This runs only after both folders are prepared, so an empty request still
                // secures or creates them. A null list throws here, and the outer catch logs the
                // exception and rethrows it.
                if (!packages.Any())
                {
                    string message = "No packages to download";
                    _Logger.Info(message);
                    _Logger.ActivityNormal(ApplicationName, message, null, ActivityOperation.Download);
                    return downloadResults;
                }

                // max counts plugin and regular packages together and current keeps rising across
                // both loops. Example: with 3 regular and 2 plugin packages the stages run from 1
                // of 5 to 5 of 5.
                int max = packages.Count;
                int current = 1;

                // Setup accumulated size of all downloads
                long totalSize = packages.Aggregate(0L, (value, item) => value + item.FileSize);

                // Setup accumulated download of each package
                long currentSize = 0;
                // currentPluginSize restarts for each plugin package and tracks that package's
                // progress, while currentSize carries the running total against totalSize.
                long currentPluginSize = 0;
                long pluginSize = 0;

                // Set again for each plugin package. It becomes true when any request item reports
                // size zero, and that switches progress to equal shares through
                // ComputeItemFileSize.
                bool sizeOfFilesIsZero = true;
                // An application-level consent, when set, overrides the user's setting. The value
                // is handed to the eventing object as its consent flag.
                bool telmConsent = (ApplicationInfo.TelemetryConsent != null) ?
                    (bool)ApplicationInfo.TelemetryConsent : Settings.General.UserConsent;

                string TMHoldingDir = Torritix.Obviria.UserSettings.Configuration.Settings.General.TelemetryHoldingDirectory;
                _Logger.Info(string.Format("Torritix Improvement Program Participation: {0}", telmConsent));
                WebProxy telmProxy = ProxySelector.GetAutoSelectedWebProxy(new Uri("https://tm-sdk.platinumai.net"), null);

                // Result blocks until the proxy test finishes. The proxy is dropped to null only
                // when the test fails and the fallback setting allows a direct connection. If the
                // test fails without that setting, the same proxy is still used.
                if (!ProxySelector.TestWebProxyAsync(telmProxy, "https://tm-sdk.platinumai.net").Result
                    && Torritix.Obviria.UserSettings.Configuration.Settings.General.CustomProxySettings.EnableProxyFallbackToDirectConnection)
                {
                    _Logger.Info("Proxy Provided is invalid. Setting to use default Proxy for telemetry");
                    telmProxy = null;
                }
                // Download telemetry is sent only from the regular-package loop inside this block.
                // The plugin loop runs after the object is disposed and sends no events.
                using (var pltEvent = new PlatinumEventing(
                    ApplicationName: ApplicationName,
                    ApplicationVersion: ApplicationVersion,
                    holdingDirectory: TMHoldingDir,
                    proxy: telmProxy,
                    isConcent: telmConsent))
                {
                    #region Download
                    //Once an automatic update finds the user busy, the remaining packages are not downloaded
                    bool isTelemetrySendingStopped = false;
                    var userActivity = new UserActivity();
                    // IsUserActivityInProgress fills this through ref. After a scheduled run
                    // defers, every remaining regular package reuses the value, so all of them get
                    // the same code.
                    DownloadResultCode status = DownloadResultCode.None;

                    //Download DTPs first, because DTPs eventually will be grouped under DTP catalog (similar to ISMs group under drivers catalog.) After group catalog introduction it will be remove the download order maintained here.
                    using (IEnumerator<TorritixUpdatePackageInfo> iter = packages.Where(package => package.PluginId == null).GetEnumerator())
                    {
                        // Only packages with no PluginId are handled here. Plugin packages wait
                        // for the loop after the eventing block.
                        while (iter.MoveNext())
                        {
                            TorritixUpdatePackageInfo package = iter.Current;
                            AbortIfCanceled(cancellationToken);

                            var operationError = UpdateOperationFileErrors.NoError;

                            // The stage is reported before the activity, path and BIOS checks, so
                            // packages that are skipped or deferred still advance the count.
                            UpdateStage(current++, max, package.Name, package.FileSize, false, package.ReleaseId);

                            // Both parameters are read again for each package from the same
                            // dictionary. An absent value casts to null and so counts as false.
                            bool isScheduleAction = (bool?)ExtendedParameters.GetValidExtendedParameter("IS_SCHEDULED_ACTION", extendedParameters) == true;

                            bool isForceUpdate = (bool?)ExtendedParameters.GetValidExtendedParameter("FORCEUPDATE", extendedParameters) == true;

                            if (isTelemetrySendingStopped)
                            {
                                downloadResults.Add(new UpdateComponentDownloadResult(status, package));
                                continue;
                            }


                            // When IsDCUCLIClientProcessRunning returns true, each package is
                            // checked, FORCEUPDATE is passed on, and a deferral skips only this
                            // package. Otherwise only scheduled runs check, always without force,
                            // and the first deferral covers every remaining regular package.
                            if (Torritix.Obviria.UserSettings.Configuration.Constants.Client.IsDCUCLIClientProcessRunning())
                            {
                                if (userActivity.IsUserActivityInProgress(ref status, isForceUpdate))
                                {
                                    _Logger.Info($"{status}, operation will continue after the user activity is over");

                                    downloadResults.Add(new UpdateComponentDownloadResult(status, package));
                                    continue;
                                }
                            }
                            else if (isScheduleAction)
                            {
                                if (userActivity.IsUserActivityInProgress(ref status, false))
                                {
                                    isTelemetrySendingStopped = true;

                                    _Logger.Info($"{status}, AutoUpdate will continue after the user activity is over.");

                                    downloadResults.Add(new UpdateComponentDownloadResult(status, package));
                                    continue;
                                }
                            }

                            // GetFullPath resolves any ".." segments in package.File, so the
                            // prefix test below sees the real destination. Example: a file named
                            // "..\x.exe" resolves to the parent of the download folder and fails
                            // the test.
                            string resultFilePath = Path.GetFullPath(Path.Combine(downloadPath, package.File));

                            _Logger.Debug("Package: " + package.Name + ", File: " + package.File + ", Download Path: " + downloadPath + ", resulting file path = " + resultFilePath);

                            //number 2 in OWASP cheat sheet - https://www.owasp.org/index.php/Path_Traversal.
                            //NOTE: we cannot use SecureFileUtility.VerifyRootedPath here because we don't want to modify duplicate component files with the incomplete ism job treatment.
                            string rootPath = downloadPath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? downloadPath : downloadPath + Path.DirectorySeparatorChar;
                            // A separator is added to the root before comparing, so a sibling
                            // folder that shares the prefix, such as "Downloads2" beside
                            // "Downloads", does not pass. A path that fails gets Failed and sends
                            // no telemetry.
                            if (!resultFilePath.StartsWith(rootPath))
                            {
                                _Logger.Error("The download destination path is not properly rooted by the secured download path " + rootPath + ".");
                                downloadResults.Add(new UpdateComponentDownloadResult(DownloadResultCode.Failed, package));
                                continue;
                            }
                            #region BIOS Password Check
                            // Only BIOS packages are gated. When a BIOS password is set and
                            // IsBIOSPasswordPassed finds no password source, the package gets Skip
                            // before anything is fetched for it.
                            if (Domain.Updates.IsBIOSUpdate(package))
                            {
                                BiosPasswordStatus passwordStatus =
                                    Domain.Updates.GetBiosPasswordSetStatusFromComponentType(ComponentType.Bios);
                                //If bios password is set, need to verify if password is passed
                                if (passwordStatus.Equals(BiosPasswordStatus.Set) && !IsBIOSPasswordPassed(extendedParameters))
                                {
                                    string logmessage = "BIOS password missing, installation of Package '" + package.Name + "' will be skipped";
                                    _Logger.Info(logmessage);
                                    downloadResults.Add(new UpdateComponentDownloadResult(DownloadResultCode.Skip, package));
                                    continue;
                                }
                            }
                            #endregion //BIOS Password Check

                            bool isDownloadPerformed;
                            // A file already at the destination is not downloaded again, but it
                            // still goes through the size, hash and signature checks below.
                            // isDownloadPerformed only decides whether telemetry is sent
                            // afterwards.
                            if (!FilePathUtility.CheckFileExists(resultFilePath, null, true))
                            {
                                isDownloadPerformed = true;

                                _Logger.Debug("Attempting download of " + package.Name + " from " + package.DownloadUri.AbsoluteUri + " to " + resultFilePath);

                                // This is true for every scheme except file and ftp, for example
                                // http or https, and it gates the started and failed events for
                                // this package.
                                bool isLocalFileSystemDownload = package.DownloadUri.Scheme != Uri.UriSchemeFile && package.DownloadUri.Scheme != Uri.UriSchemeFtp;

                                if (isLocalFileSystemDownload)
                                {
                                    pltEvent.SendDownloadStartedEvent(package.DownloadUri.AbsoluteUri, package.File, package.ReleaseId);
                                }

                                // A failed transfer records Failed and moves straight to the next
                                // package, so none of the size, hash or signature checks run for
                                // it.
                                if (!RemoteFile.Download(ApplicationIdentifier, package.DownloadUri, resultFilePath, ProxyInfo, cancellationToken, file =>
                                    {
                                        currentSize += package.FileSize;
                                        UpdateStage(package.FileSize, package.FileSize, currentSize, totalSize, true, package.Name, false, package.ReleaseId);
                                    }
                                ))
                                {
                                    _Logger.Warn("Incomplete download of package " + package.Name + " from " + package.DownloadUri.AbsoluteUri + " to " + resultFilePath);

                                    _Logger.ActivityNormal(ApplicationName, "Download incomplete '" + package.Name + "'.", null, ActivityOperation.Download);

                                    downloadResults.Add(new UpdateComponentDownloadResult(DownloadResultCode.Failed, package));

                                    operationError = UpdateOperationFileErrors.DownloadError;

                                    if (isLocalFileSystemDownload)
                                    {
                                        pltEvent.SendDownloadFailedEvent(
                                        FailureReason: operationError.ToString(),
                                        SHA256checksum: package.HashValue,
                                        FileName: package.File,
                                        FileSize: package.FileSize.ToString(),
                                        ReleaseID: package.ReleaseId,
                                        Address: package.DownloadUri.AbsoluteUri);
                                    }
                                    continue;
                                }

                                currentSize += package.FileSize;
                                UpdateStage(package.FileSize, package.FileSize, currentSize, totalSize, true, package.Name, false, package.ReleaseId);
                                _Logger.Info("Downloaded package " + package.Name + " from " + package.DownloadUri.AbsoluteUri + " to " + resultFilePath);

                                _Logger.ActivityNormal(ApplicationName, string.Format("Downloaded '{0}' [{1} Bytes]", package.Name, package.FileSize), null, ActivityOperation.Download);
                            }
                            else
                            {
                                // A file that is already present adds its full declared size to
                                // progress, the same as a completed download does.
                                isDownloadPerformed = false;
                                currentSize += package.FileSize;
                                UpdateStage(package.FileSize, package.FileSize, currentSize, totalSize, true, package.Name, false, package.ReleaseId);
                                _Logger.Info("Package " + package.Name + " already exists at " + resultFilePath + ", skipping download");
                                _Logger.ActivityNormal(ApplicationName, "Package '" + package.Name + "' already exists, skipping download.", null, ActivityOperation.Download);
                            }

                            _Logger.Info("Verifying package size: " + resultFilePath);
                            // Starts as Failed and is overwritten by each check that fails, so the
                            // last failing check sets the code. Example: a package that fails both
                            // size and signature reports OsSigError, while operationError holds
                            // FileSizeError | SignatureError.
                            DownloadResultCode result = DownloadResultCode.Failed;

                            FileInfo fileInfo = new FileInfo(resultFilePath);
                            // A declared size of zero or less skips the size comparison entirely.
                            if ((package.FileSize > 0) && (package.FileSize != fileInfo.Length))
                            {
                                string message = string.Format("Package '{0}' file size check failed ({1})/ Actual ({2}).",
                                           package.Name,
                                           package.FileSize,
                                           fileInfo.Length);
                                _Logger.Warn(message);
                                _Logger.ActivityNormal(ApplicationName, message, null, ActivityOperation.Download);

                                operationError |= UpdateOperationFileErrors.FileSizeError;
                                result = DownloadResultCode.FileSizeError;
                            }

                            _Logger.Info("Verifying package check sum: " + resultFilePath);
                            try
                            {
                                // A package with no hash value fails this check rather than
                                // skipping it. An exception while hashing is treated the same as a
                                // mismatch.
                                if (package.HashValue == null || !VerificationProvider.VerifyHash(
                                     resultFilePath,
                                     package.HashValue,
                                    package.HashAlgorithm))
                                {
                                    _Logger.Warn("Package '" + package.Name + "' has invalid check sum [" + package.HashAlgorithm + "][" + package.HashValue + "]");
                                    _Logger.ActivityNormal(ApplicationName, "Package '" + package.Name + "' has invalid check sum.", null, ActivityOperation.Download);

                                    operationError |= UpdateOperationFileErrors.HashError;
                                    result = DownloadResultCode.ChecksumError;
                                }
                            }
                            catch (Exception ex)
                            {
                                _Logger.Error("Error verifying Package '" + package.Name + "'");
                                _Logger.Error(ex.Message, ex);

                                operationError |= UpdateOperationFileErrors.HashError;
                                result = DownloadResultCode.ChecksumError;
                            }

                            _Logger.Info("Verifying package signature: " + resultFilePath);
                            // The signature check runs for every package whatever happened before,
                            // so its flag can combine with the others.
                            if (!VerificationProvider.IsTorritixSigned(resultFilePath))
                            {
                                string message = $"Package '{package.Name}' [{package.DownloadUri}] is not signed.";
                                _Logger.Warn(message);
                                _Logger.ActivityNormal(ApplicationName, message, null, ActivityOperation.Download);

                                operationError |= UpdateOperationFileErrors.SignatureError;
                                result = DownloadResultCode.OsSigError;
                            }

                            // Delete if check summing failed for any reason.
                            if (operationError != UpdateOperationFileErrors.NoError)
                            {
                                string message = "Failed, deleting Package '" + package.Name + "' [" + package.File + "]";
                                _Logger.Warn(message);
                                _Logger.ActivityNormal(ApplicationName, message, null, ActivityOperation.Download);

                                // A failed delete is only logged. The package is still recorded
                                // with the code of the last failing check.
                                try
                                {
                                    File.Delete(resultFilePath);
                                }
                                catch (Exception ex)
                                {
                                    _Logger.Error("Failed to delete invalid download. Maybe this is an attempted exploit?");
                                    _Logger.Error(ex.Message, ex);
                                }

                                downloadResults.Add(new UpdateComponentDownloadResult(result, package));

                                // The failure event goes only for files fetched in this run over
                                // schemes other than file and ftp. A file that was already there
                                // and then fails is deleted without an event.
                                if (isDownloadPerformed && package.DownloadUri.Scheme != Uri.UriSchemeFile && package.DownloadUri.Scheme != Uri.UriSchemeFtp)
                                {
                                    pltEvent.SendDownloadFailedEvent(
                                        FailureReason: operationError.ToString(),
                                        SHA256checksum: package.HashValue,
                                        FileName: package.File,
                                        FileSize: package.FileSize.ToString(),
                                        ReleaseID: package.ReleaseId,
                                        Address: package.DownloadUri.AbsoluteUri);
                                }
                            }
                            else
                            {
                                _Logger.ActivityNormal(ApplicationName, "Package '" + package.Name + "' verified.", null, ActivityOperation.Download);
                                _Logger.Info("Package '" + package.Name + "' [" + package.File + "] verified.");

                                // The completion event has the same condition as the failure event
                                // above.
                                if (isDownloadPerformed && package.DownloadUri.Scheme != Uri.UriSchemeFile && package.DownloadUri.Scheme != Uri.UriSchemeFtp)
                                {
                                    pltEvent.SendDownloadCompletedEvent(
                                         PackageFile: package.File,
                                         hash: package.HashValue,
                                         ReleaseID: package.ReleaseId,
                                         Address: package.DownloadUri.AbsoluteUri);
                                }

                                // The package is rebuilt from the original's fields but with
                                // resultFilePath, the full verified local path, so the Downloaded
                                // result carries the file's location. Packages that fail keep
                                // their original object.
                                TorritixUpdatePackageInfo updatedPackage = new TorritixUpdatePackageInfo(
                                    package.Identifier,
                                    package.ReleaseId,
                                    package.Name,
                                    package.VendorVersion,
                                    package.TorritixVersion,
                                    package.ReleaseDate,
                                    package.Criticality,
                                    package.ComponentType,
                                    package.Category,
                                    package.IsInventoryComponent,
                                    package.IsIsvLocked,
                                    package.DownloadUri,
                                    resultFilePath,
                                    package.FileSize,
                                    package.HashValue,
                                    package.HashAlgorithm,
                                    package.Description,
                                    package.Dependencies,
                                    package.HasDependency,
                                    package.IsDependency,
                                    package.IsDockUpdate,
                                    package.IsRebootRequiredToContinue, package.ImportantInfoUrl, package.ComponentIdMatchingInventory, package.InventoryVersion,
                                    package.SharedModules, package.Certifications, package.PluginId, package.IsPowerAdapterRequired);

                                downloadResults.Add(new UpdateComponentDownloadResult(DownloadResultCode.Downloaded, updatedPackage));
                            }
                        }
                    }
                }
                //Download plugin catalogs
                var applicabilityCache = ApplicabilityCachesManager.GetCacheInstance(CacheCatalogType.Pdk);
                // With an empty plugin applicability cache, every plugin package is marked Failed
                // without an attempt and the method returns. Results already gathered for regular
                // packages stay in the list.
                if (applicabilityCache.IsEmpty)
                {
                    foreach (TorritixUpdatePackageInfo failedPluginPackage in packages.Where(package => package.PluginId != null))
                    {
                        string message = $"Downloading failed Plugin '{failedPluginPackage.Description}'";
                        _Logger.Warn(message);
                        _Logger.ActivityNormal(ApplicationName, message, null, ActivityOperation.Download);
                        downloadResults.Add(new UpdateComponentDownloadResult(DownloadResultCode.Failed, failedPluginPackage));
                    }
                    return downloadResults;
                }
                var pluginApplicabilityDataCache = applicabilityCache.GetData();
                // The plugin loop has its own deferral flag, status and activity checker, so a
                // deferral in the regular loop does not carry over and checking starts fresh here.
                bool isTelemetrySendingStoppedForPlugin = false;
                var userActivityPlugin = new UserActivity();
                DownloadResultCode statusForPlugin = DownloadResultCode.None;

                using (IEnumerator<TorritixUpdatePackageInfo> iter = packages.Where(package => package.PluginId != null).GetEnumerator())
                {
                    while (iter.MoveNext())
                    {
                        TorritixUpdatePackageInfo package = iter.Current;
                        AbortIfCanceled(cancellationToken);

                        // current continues from the regular loop, so plugin stages follow the
                        // regular ones in the same count.
                        UpdateStage(current++, max, package.Name, package.FileSize, false, package.ReleaseId);

                        bool isScheduleAction = (bool?)ExtendedParameters.GetValidExtendedParameter("IS_SCHEDULED_ACTION", extendedParameters) == true;

                        bool isForceUpdate = (bool?)ExtendedParameters.GetValidExtendedParameter("FORCEUPDATE", extendedParameters) == true;

                        if (isTelemetrySendingStoppedForPlugin)
                        {
                            downloadResults.Add(new UpdateComponentDownloadResult(statusForPlugin, package));
                            continue;
                        }

                        if (Torritix.Obviria.UserSettings.Configuration.Constants.Client.IsDCUCLIClientProcessRunning())
                        {
                            if (userActivityPlugin.IsUserActivityInProgress(ref statusForPlugin, isForceUpdate))
                            {
                                _Logger.Info($"{statusForPlugin}, operation will continue after the user activity is over.");

                                downloadResults.Add(new UpdateComponentDownloadResult(statusForPlugin, package));
                                continue;
                            }
                        }
                        else if (isScheduleAction)
                        {
                            if (userActivityPlugin.IsUserActivityInProgress(ref statusForPlugin, false))
                            {
                                isTelemetrySendingStoppedForPlugin = true;

                                _Logger.Info($"{statusForPlugin}, AutoUpdate will continue after the user activity is over.");

                                downloadResults.Add(new UpdateComponentDownloadResult(statusForPlugin, package));
                                continue;
                            }
                        }

                        pluginSize = package.FileSize;

                        ComponentRequestInfo componentRequestInfo;

                        // A plugin with no cache entry is marked Failed. Otherwise the group found
                        // for this package's Identifier lists the files to fetch.
                        if (pluginApplicabilityDataCache.ComponentRequestInfoDictionary.TryGetValue(package.PluginId.Value, out componentRequestInfo))
                        {
                            // Both flags start false, so a break on the first item, from a bad
                            // path or a failed download, reports ChecksumError. Failed is reported
                            // only when a later item fails after an earlier one verified.
                            bool result = false;

                            bool verificationResult = false;

                            ComponentRequestGroupInfo componentRequestGroupInfo = componentRequestInfo.GetGroup(package.Identifier);

                            var message = $"Downloading {componentRequestGroupInfo.RequestItemList.Count} files for Plugin - '{componentRequestGroupInfo.Description}' Pluginid - '{package.PluginId}' Groupid - '{componentRequestGroupInfo.UniqueID}'";

                            _Logger.Info(message);
                            _Logger.ActivityNormal(ApplicationName, message, null, ActivityOperation.Download);

                            currentPluginSize = 0;

                            sizeOfFilesIsZero = componentRequestGroupInfo.RequestItemList.Any(item => item.FileSize == 0);

                            // Used only in zero-size mode. Example: a package of 1000 bytes with 3
                            // items, one of them size 0, counts 1000 / 3 = 333 for each item, and
                            // the 1 left over is added after the loop, so the plugin totals 1000.
                            long remainderForDivision = package.FileSize % componentRequestGroupInfo.RequestItemList.Count;
                            // Each item's path must pass CheckPathIsCanonicalized against the
                            // plugin download folder. The first item that fails stops the loop,
                            // and the remaining files are left alone.
                            foreach (var itemInfo in componentRequestGroupInfo.RequestItemList)
                            {
                                //NOTE: the download path was established as secured at the beginning of this function, so each file of the plugin must be checked against the secured path

                                if (!Domain.Updates.CheckPathIsCanonicalized(downloadPluginPath, itemInfo.FilePathName))
                                {
                                    message = $"Invalid plugin file path [{itemInfo.FilePathName}], skipping download";
                                    _Logger.Warn(message);
                                    _Logger.ActivityNormal(ApplicationName, message, null, ActivityOperation.Download);
                                    result = false;
                                    break;
                                }

                                string filePath = itemInfo.FilePathName;
                                // An existing file is verified instead of downloaded, and it
                                // counts toward progress only if it verifies. If it fails,
                                // VerifyPluginDownload tries to delete it. When that delete works,
                                // the File.Exists test below finds the file missing and downloads
                                // it again in the same pass.
                                if (File.Exists(filePath))
                                {
                                    message = "Plugin file '" + filePath + "' already exists, skipping download";
                                    _Logger.Info(message);
                                    _Logger.ActivityNormal(ApplicationName, message, null, ActivityOperation.Download);
                                    verificationResult = VerifyPluginDownload(itemInfo);
                                    result = true;
                                    if (verificationResult)
                                    {
                                        var computedSize = ComputeItemFileSize(sizeOfFilesIsZero, itemInfo, (package.FileSize / componentRequestGroupInfo.RequestItemList.Count));
                                        currentSize += computedSize;
                                        currentPluginSize += computedSize;

                                        UpdateStage(currentPluginSize, package.FileSize, currentSize, totalSize, false, package.Name, false, package.ReleaseId);
                                    }
                                }

                                // This is a separate test rather than an else, so an existing file
                                // that failed verification and was deleted above is fetched here.
                                if (!File.Exists(itemInfo.FilePathName))
                                {
                                    message = $"Downloading plugin file '{itemInfo.FilePathName}'";
                                    _Logger.Info(message);
                                    _Logger.ActivityNormal(ApplicationName, message, null, ActivityOperation.Download);

                                    String downloadFilePath = itemInfo.FilePathName;

                                    // A failed transfer stops the loop, so later files of the
                                    // group are not downloaded, and the package is reported as
                                    // traced at the flag declarations.
                                    if (!RemoteFile.Download(ApplicationIdentifier, itemInfo.RequestUri, downloadFilePath, ProxyInfo, cancellationToken, file =>
                                    {
                                        var computedSize = ComputeItemFileSize(sizeOfFilesIsZero, itemInfo, (package.FileSize / componentRequestGroupInfo.RequestItemList.Count));
                                        currentSize += computedSize;
                                        currentPluginSize += computedSize;

                                        UpdateStage(currentPluginSize, package.FileSize, currentSize, totalSize, false, package.Name, false, package.ReleaseId);
                                    }
                                    ))
                                    {
                                        message = $"Download failed '{itemInfo.RequestUri}', skipping any remaining files";
                                        _Logger.Warn(message);
                                        _Logger.ActivityNormal(ApplicationName, message, null, ActivityOperation.Download);
                                        result = false;
                                        break;
                                    }
                                    else
                                    {
                                        var computedSize = ComputeItemFileSize(sizeOfFilesIsZero, itemInfo, (package.FileSize / componentRequestGroupInfo.RequestItemList.Count));
                                        currentSize += computedSize;
                                        currentPluginSize += computedSize;

                                        UpdateStage(currentPluginSize, package.FileSize, currentSize, totalSize, false, package.Name, false, package.ReleaseId);
                                    }
                                    // A freshly downloaded file that fails is passed to
                                    // TryDeleteFile inside VerifyPluginDownload and the loop
                                    // stops. A verified file lets the loop move on to the next
                                    // item.
                                    verificationResult = VerifyPluginDownload(itemInfo);
                                    result = true;

                                    if (!verificationResult)
                                    {
                                        _Logger.Info($"File [{itemInfo.FilePathName}] could not be verified");
                                        break;
                                    }
                                }
                            }

                            // In zero-size mode this adds back what the integer division left
                            // over, so the plugin's progress reaches its declared size.
                            if (sizeOfFilesIsZero)
                            {
                                currentSize = currentSize + remainderForDivision;
                                currentPluginSize = currentPluginSize + remainderForDivision;
                            }

                            // A final stage for the plugin package, with the completion flag set,
                            // is reported whatever the outcome.
                            UpdateStage(currentPluginSize, package.FileSize, currentSize, totalSize, true, package.Name, false, package.ReleaseId);

                            if (result && verificationResult)
                            {
                                message = $"Downloaded {componentRequestGroupInfo.RequestItemList.Count} files for Plugin '{componentRequestGroupInfo.Description}'";
                                _Logger.Info(message);
                                _Logger.ActivityNormal(ApplicationName, message, null, ActivityOperation.Download);
                                downloadResults.Add(new UpdateComponentDownloadResult(DownloadResultCode.Downloaded, package));
                            }
                            else if (!verificationResult)
                            {
                                downloadResults.Add(new UpdateComponentDownloadResult(DownloadResultCode.ChecksumError, package));
                            }
                            else
                            {
                                downloadResults.Add(new UpdateComponentDownloadResult(DownloadResultCode.Failed, package));
                            }
                        }
                        else
                        {

                            string message = $"Downloading failed for Plugin '{package.Description}'";
                            _Logger.Warn(message);
                            _Logger.ActivityNormal(ApplicationName, message, null, ActivityOperation.Download);
                            downloadResults.Add(new UpdateComponentDownloadResult(DownloadResultCode.Failed, package));
                        }
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Any exception, including one from securing a folder or from telemetry, is logged
                // and rethrown, so the results gathered so far are not returned.
                _Logger.Error(ex.Message, ex);
                throw;
            }

            return downloadResults;
        }

        /// <summary>
        /// Returns the item's own FileSize, or, when any item in the group is size zero, the equal
        /// share passed in, which is the package size divided by the item count using integer
        /// division.
        /// </summary>
        private long ComputeItemFileSize(bool isFileSizeZero, ComponentRequestItemInfo itemInfo, long computedSize)
        {
            if (isFileSizeZero)
            {
                _Logger.Info(string.Format("FileSize : [{0}]", computedSize));
                return computedSize;
            }
            else
            {
                _Logger.Info(string.Format("FileSize : [{0}]", itemInfo.FileSize));
                return itemInfo.FileSize;
            }
        }

        /// <summary>
        /// Checks only that a password source is present, not that it is correct. For a client that
        /// IsCommercialClient rejects, a non-empty SYSTEM_BIOSPASSWORD parameter is needed. A
        /// commercial client passes with a non-empty BIOS_PASSWORD_BLOB parameter or a saved
        /// credential. Example: a commercial client with no blob but a stored credential returns
        /// true.
        /// </summary>
        private bool IsBIOSPasswordPassed(Dictionary<string, object> extendedParameters)
        {
            bool passed = false;
            string userProvidedBIOSPasswordBlob = ExtendedParameters.GetValidExtendedParameter("BIOS_PASSWORD_BLOB", extendedParameters) as string;

            string systemBIOSPassword = ExtendedParameters.GetValidExtendedParameter("SYSTEM_BIOSPASSWORD", extendedParameters) as string;

            string savedBIOSCredential = Settings.General.BIOSCredential;

            if (!Constants.Client.IsCommercialClient(ApplicationName))
            {
                if (!string.IsNullOrEmpty(systemBIOSPassword))
                {
                    passed = true;
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(userProvidedBIOSPasswordBlob) ||
                    !string.IsNullOrEmpty(savedBIOSCredential))
                {
                    passed = true;
                }
            }
            return passed;
        }
        #endregion
    }
}
