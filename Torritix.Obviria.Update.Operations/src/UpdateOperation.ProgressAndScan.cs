/*
 * Tracks weighted progress for an update operation and runs the inventory and catalog scan steps
 * that report into it. Each entry in StagesToPerform carries an integer weight. EnterStage and
 * ExitStage move _CurrentStageIndex forward and set overall Completion from the summed weights of
 * finished stages. The UpdateStage overloads scale a fraction of the current stage into that total
 * through GetCompletion, then write it to ProgressState inside its Access scope.
 * GetPdkUpdatesWithCaching enters Initialize, selects a catalog, and then either reads the
 * applicability cache or runs a fresh scan. GetSystemInventory refreshes the collector if it is
 * missing before gathering inventory inside the Inventory stage. ExitStage throws unless the stage
 * it is given is the one GetProgress reports, so each stage must be entered before it is exited.
 */
namespace Torritix.Obviria.Update.Operations
{
    // ServiceShell
    using Torritix.Obviria.ServiceShell.Configuration;
    using System;
    using System.Threading;
    using System.Linq;
    using System.Xml;
    using FrameworkCore.Utility;
    // ServiceShell.Logger

    // PDK
    using Plugin;

    // Standard
    using System.Collections.Generic;
    using System.IO;
    using Domain;
    using Domain.Models;
    using Torritix.Obviria.Transfer;
    using Settings = UserSettings.Configuration.Settings;
    using Constants = UserSettings.Configuration.Constants;

    /// <summary>
    /// Used as a common base for the various update operations.
    /// </summary>
    internal abstract partial class UpdateOperation : Operation
    {
        // Methods ----------------------------------------------------------------------------------

        /// <summary>
        /// Enters a the new stage of the current operation.
        /// </summary>
        /// <param name="stage">The new stage.</param>
        /// <param name="itemName">The from which the progress is being reported.</param>
        protected void EnterStage(ProgressStage stage, string itemName = null, bool skipStageProcessing = false)
        {
            // Every public progress method returns here before touching any state when
            // skipStageProcessing is set, so neither the stage index nor ProgressState changes.
            if (skipStageProcessing) return;
            // NaN means no total was computed, so a failed weight calculation leaves the previous
            // Completion in place.
            var total = float.NaN;

            try
            {
                // The scan only moves forward from the current index to the first entry with the
                // requested stage. Entering a stage that was already passed or is not listed runs
                // the index to StagesToPerform.Length, and then every weight counts as completed.
                while (_CurrentStageIndex < StagesToPerform.Length && StagesToPerform[_CurrentStageIndex].Stage != stage)
                {
                    ++_CurrentStageIndex;
                }

                var TotalWeight = StagesToPerform.Aggregate(0, (value, item) => value + item.Weight);

                // Only the stages before the current index count. With weights 10, 30 and 60 and
                // the index on the second stage, completed weight is 10 of 100, so Completion
                // becomes 0.1.
                _CompletedStageWeights = StagesToPerform.Take(_CurrentStageIndex)
                    .Aggregate(0, (value, item) => value + item.Weight);

                // The completed weight is cast to float first so the fraction is not truncated. A
                // zero total weight gives NaN or infinity, and the range check below refuses to
                // store either.
                total = (float)_CompletedStageWeights / TotalWeight;

            }
            catch (Exception ex)
            {
                // Errors in the weight math, such as a null stage list, are logged and not
                // rethrown, so the stage name and counters below are still reset.
                _Logger.Error(ex);
            }

            // All ProgressState writes in this class are grouped inside one Access scope. The
            // private UpdateStage depends on its callers already holding it.
            using (ProgressState.Access())
            {
                ProgressState.Stage = stage;
                // Entering a stage clears a missing name to empty, whereas the UpdateStage
                // overloads keep the old name on null.
                if (itemName != null)
                    ProgressState.ItemName = itemName;
                else
                    ProgressState.ItemName = string.Empty;

                // Per-item and per-byte counters restart at zero so figures from the previous
                // stage are not shown under the new one.
                ProgressState.CurrentItem = 0;
                ProgressState.TotalItem = 0;
                ProgressState.StageCompletion = 0.0f;
                ProgressState.BytesDownloaded = 0;
                ProgressState.TotalBytesToDownload = 0;
                ProgressState.ItemId = string.Empty;
                // Completion is only stored when it is a number no greater than 1; otherwise the
                // previous figure stays.
                if (!float.IsNaN(total) && total <= 1.0f)
                {
                    ProgressState.Completion = total;
                }

                _Logger.Debug($"Enter stage [{stage}]");
            }
        }

        /// <summary>
        /// Overall completion comes from bytesDownloaded over totalBytesToDownload, while
        /// ProgressState shows the single item's byte counts. This overload never pauses after the
        /// update.
        /// </summary>
        protected void UpdateStage(long itemBytesDownloaded, long itemTotalBytesToDownload, long bytesDownloaded, long totalBytesToDownload, string itemName = null, bool skipStageProcessing = false, string ItemReleaseId = null)
        {
            if (skipStageProcessing) return;
            var completion = GetCompletion(() =>
            {
                {
                    // Float division means a zero total gives NaN for zero bytes and infinity
                    // otherwise, and the private writer ignores both. For example, 25 of 100 bytes
                    // makes the current stage 0.25 complete.
                    var val = (float)bytesDownloaded / totalBytesToDownload;
                    return val;
                }
            });

            using (ProgressState.Access())
            {
                // The displayed bytes belong to the one item, while completion was derived from
                // the overall counts above.
                ProgressState.BytesDownloaded = itemBytesDownloaded;
                ProgressState.TotalBytesToDownload = itemTotalBytesToDownload;
                // This call stays inside the Access scope because the private overload writes
                // ProgressState without taking the scope itself.
                UpdateStage(completion, itemName, ItemReleaseId);
                _Logger.Debug($"Update stage [{ProgressState.Stage}] [{ProgressState.StageCompletion}]/[{ProgressState.Completion}] Item Bytes [{ProgressState.BytesDownloaded}/{ProgressState.TotalBytesToDownload}]");                
            }
        }

        /// <summary>
        /// Updates the current stages progress.
        /// </summary>
        /// <param name="itemBytesDownloaded">The item bytes downloaded.</param>
        /// <param name="itemTotalBytesToDownload">The item total bytes to download.</param>
        /// <param name="bytesDownloaded">The bytes downloaded.</param>
        /// <param name="totalBytesToDownload">The total bytes to download.</param>
        /// <param name="itemName">Name of the item.</param>
        /// <param name="skipStageProcessing">if set to <c>true</c> [skip stage processing].</param>
        protected void UpdateStage(long itemBytesDownloaded, long itemTotalBytesToDownload,
            long bytesDownloaded, long totalBytesToDownload, bool isFinalDownloadEvent, string itemName = null, bool skipStageProcessing = false, string itemReleaseId = null)
        {
            if (skipStageProcessing) return;
            // The fraction is computed exactly as in the overload above, from overall rather than
            // per-item bytes.
            var completion = GetCompletion(() =>
            {
                {
                    var val = (float)bytesDownloaded / totalBytesToDownload;
                    return val;
                }
            });

            using (ProgressState.Access())
            {
                ProgressState.BytesDownloaded = itemBytesDownloaded;
                ProgressState.TotalBytesToDownload = itemTotalBytesToDownload;
                UpdateStage(completion, itemName, itemReleaseId);
                _Logger.Debug($"Update stage [{ProgressState.Stage}] [{ProgressState.StageCompletion}]/[{ProgressState.Completion}] Item Bytes [{ProgressState.BytesDownloaded}/{ProgressState.TotalBytesToDownload}]");
            }

            // The pause runs after the Access scope is released, so it holds up only the calling
            // thread and not other readers of ProgressState.
            if (isFinalDownloadEvent)
            {
                // Wait briefly to account for communication delay after the WCA is exhausted of its operations and is ready to return with a success result code.
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Updates the current stages progress.
        /// </summary>
        /// <param name="bytesDownloaded">The bytes downloaded.</param>
        /// <param name="totalBytesToDownload">The total bytes to download.</param>
        /// <param name="itemName">Name of the item.</param>
        /// <param name="skipStageProcessing">if set to <c>true</c> [skip stage processing].</param>
        protected void UpdateStage(long bytesDownloaded, long totalBytesToDownload, 
            string itemName = null, bool skipStageProcessing = false, string itemReleaseId = null, bool isFinalDownloadEvent = false)
        {
            if (skipStageProcessing) return;
            var completion = GetCompletion(() =>
            {
                {
                    // Here the same pair of counts drives both the completion fraction and the
                    // byte counts shown below.
                    var val = (float)bytesDownloaded / totalBytesToDownload;
                    return val;
                }
            });

            using (ProgressState.Access())
            {
                ProgressState.BytesDownloaded = bytesDownloaded;
                ProgressState.TotalBytesToDownload = totalBytesToDownload;
                UpdateStage(completion, itemName, itemReleaseId);
                _Logger.Debug($"Update stage [{ProgressState.Stage}] [{ProgressState.StageCompletion}]/[{ProgressState.Completion}] Item Bytes [{ProgressState.BytesDownloaded}/{ProgressState.TotalBytesToDownload}]");
            }
            // This pause is shorter than the 500 ms one in the other byte overload and also runs
            // outside the Access scope.
            if (isFinalDownloadEvent)
            {
                // Wait for few milliseconds to account for communication delays between service and console as they are in diff sessions
                // To avoid progress message flakiness
                Thread.Sleep(102);
            }
        }

        /// <summary>
        /// Updates the current stages progress.
        /// </summary>
        /// <param name="currentItem">The items completed in the current stage.</param>
        /// <param name="totalItem">The total number of items in the current stage.</param>
        /// <param name="itemName">The name of the item that was downloaded, or null to leave unchanged.</param>
        protected void UpdateStage(int currentItem, int totalItem, string itemName = null, long totalSize = 0, bool skipStageProcessing = false, string itemId = null)
        {
            if (skipStageProcessing) return;
            // When a total size is given, item counts no longer drive completion. Item 0 or 1
            // resets stage completion to 0, and later items give NaN, which leaves it unchanged.
            // Without a size, 3 of 4 items gives 0.75; with weights 10, 30 and 60 and the second
            // stage current, overall completion becomes (10 + 30 × 0.75) / 100 = 0.325.
            var completion = GetCompletion(() => totalSize > 0 ? currentItem <= 1 ? 0.0f : float.NaN :
             (float)currentItem / totalItem);

            using (ProgressState.Access())
            {
                ProgressState.CurrentItem = currentItem;
                ProgressState.TotalItem = totalItem;
                // Bytes downloaded goes back to 0, and the total records the size passed in, or 0
                // when none is given.
                ProgressState.BytesDownloaded = 0;
                ProgressState.TotalBytesToDownload = totalSize;
                // This call runs inside Access, and the 500 ms pause that follows happens after
                // the scope ends. Unlike the byte overloads, this overload pauses on every call.
                UpdateStage(completion, itemName, itemId);
                _Logger.Debug($"Update stage [{ProgressState.Stage}] [{ProgressState.StageCompletion}]/[{ProgressState.Completion}] Item [{ProgressState.CurrentItem}/{ProgressState.TotalItem}]");
            }

            // Wait briefly to account for communication delay after the WCA is exhausted of its operations and is ready to return with a success result code.
            Thread.Sleep(500);
        }
        /// <summary>
        /// Updates the current stages progress.
        /// </summary>
        /// <param name="stageCompletion">The completion for the current stage.</param>
        /// <param name="itemName">The name of the item for which download progress is being reported, or null to leave unchanged.</param>
        protected void UpdateStage(float stageCompletion, string itemName = null, bool skipStageProcessing = false)
        {
            if (skipStageProcessing) return;
            // The caller's fraction is used as given. Values above 1 or NaN are dropped by the
            // private writer, and passing a null id keeps the current ItemId.
            var completion = GetCompletion(() =>
            {
                { var val = stageCompletion; return val; }
            });

            using (ProgressState.Access())
            {
                UpdateStage(completion, itemName, null);
                _Logger.Debug($"Update stage [{ProgressState.Stage}] [{ProgressState.StageCompletion}]/[{ProgressState.Completion}]");
            }
        }

        /// <summary>
        /// Exits the specified stage.
        /// </summary>
        /// <param name="stage">The stage to exit. This must be the current stage.</param>
        protected void ExitStage(ProgressStage stage, bool skipStageProcessing = false)
        {
            if (skipStageProcessing) return;
            // The requested stage must match the stage recorded by the last EnterStage. Entering
            // under skipStageProcessing and then exiting without it would throw.
            var currentStage = GetProgress().Stage;
            if (stage != currentStage)
                throw new Exception("Attempt to exit a stage that was not started.");

            var total = float.NaN;

            try
            {
                // This sum includes the current stage's own weight, so with weights 10, 30 and 60
                // and the second stage current, Completion becomes 0.4. The index is not advanced
                // here; the next EnterStage moves it. If the index is already past the end, Take
                // still sums every weight, giving 1.0.
                _CompletedStageWeights = StagesToPerform.Take(_CurrentStageIndex + 1)
                    .Aggregate(0, (value, item) => value + item.Weight);

                var TotalWeight = StagesToPerform.Aggregate(0, (value, item) => value + item.Weight);
                total = (float)_CompletedStageWeights / TotalWeight;

            }
            catch (Exception ex)
            {
                _Logger.Error(ex);
            }

            using (ProgressState.Access())
            {
                // Stage completion is forced to full, whatever fraction was last reported.
                ProgressState.StageCompletion = 1.0f;
                if (!float.IsNaN(total) && total <= 1.0f)
                {
                    ProgressState.Completion = total;
                }

                _Logger.Debug($"Stage [{stage}] complete");
            }
        }

        /// <summary>
        /// Called to report that the operation is complete.
        /// </summary>
        protected void ReportOperationComplete()
        {
            // Overall completion is set to 1 directly, without consulting stage weights, so stages
            // that were never entered do not hold it below 1.
            using (ProgressState.Access())
            {
                ProgressState.Completion = 1.0f;
            }
        }

        /// <summary>
        /// Returns both the stage fraction and the weighted overall fraction. The callback runs
        /// inside the try, so an exception from it is logged and both values stay NaN.
        /// </summary>
        private Completion GetCompletion(Func<float> getStageCompletion)
        {
            var stage = float.NaN;
            var total = float.NaN;
            try
            {
                stage = getStageCompletion();
                // A NaN stage fraction skips the weighting, so the total also stays NaN and the
                // writer changes neither field.
                if (!float.IsNaN(stage))
                {
                    var TotalWeight = StagesToPerform.Aggregate(0, (value, item) => value + item.Weight);
                    // Overall completion is (completed weight + current weight × stage fraction) /
                    // total weight. An index past the end of StagesToPerform throws here; the
                    // error is logged and the total stays NaN, but the stage fraction is still
                    // returned.
                    total = (_CompletedStageWeights + StagesToPerform[_CurrentStageIndex].Weight * stage) / TotalWeight;
                }

            }
            catch (Exception ex)
            {
                _Logger.Error(ex);
            }

            return new Completion(stage, total);
        }

        /// <summary>
        /// The caller must hold ProgressState.Access(), because the fields are written directly. A
        /// null name or id keeps the existing value.
        /// </summary>
        private void UpdateStage(Completion completion, string itemName, string itemId = null)
        {
            if (itemName != null)
                ProgressState.ItemName = itemName;


            if (itemId != null)
                ProgressState.ItemId = itemId;

            // Values above 1, including infinity from a zero divisor, are ignored. Negative values
            // are not filtered.
            if (!float.IsNaN(completion.Stage) && completion.Stage <= 1.0f)
            {
                ProgressState.StageCompletion = completion.Stage;
            }

            if (!float.IsNaN(completion.Total) && completion.Total <= 1.0f)
            {
                ProgressState.Completion = completion.Total;
            }
        }



        /// <summary>
        /// The proxy is passed to the inventory, catalog and applicability calls in this file. As a
        /// get-only auto-property it can only be assigned in a constructor or initializer.
        /// </summary>
        protected ProxyInfo ProxyInfo { get; }
        


        /// <summary>
        /// Update Inventory Collector from catalog manifest
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <param name="catalog"></param>
        protected void UpdateInventoryCollectorFromCatalog(CancellationToken cancellationToken, PdkCatalog catalog)
        {
            // The flag is cleared first so a call that takes the older workflow never leaves it
            // set from an earlier run.
            InventoryDomainManifest.IsOptimizedICDownloadEnabled = false;
            // An empty protocol list is filled in on the catalog object itself, so later readers
            // of the same catalog see the default as well.
            if (catalog != null && string.IsNullOrEmpty(catalog.BaseLocationProtocols))
            {
                catalog.BaseLocationProtocols = RemoteFile.GetDefaultProtocol();
            }
            // With a null catalog or protocol list, the lifted comparison null >= 0 is false, so
            // the optimized path is skipped.
            var isHTTPSProtocol = catalog?.BaseLocationProtocols?.IndexOf("HTTPS", StringComparison.OrdinalIgnoreCase) >= 0;
            // Takes the first path segment after any leading slashes; a base location of
            // "//server/catalogs" gives "server". The test below is a case-insensitive substring
            // match against each entry of ALLOWED_DOMAINS.
            var isPublicHostedCatalogDomain = catalog?.BaseLocation?.TrimStart('\\', '/')?.Split('\\', '/')?.FirstOrDefault();
            var isTorritixDomain = isPublicHostedCatalogDomain != null && ALLOWED_DOMAINS.Any(domain => isPublicHostedCatalogDomain?.IndexOf(domain, StringComparison.OrdinalIgnoreCase) >= 0);

            _Logger.Info("Catalog BaseLocationProtocol: " + catalog?.BaseLocationProtocols + ", Catalog BaseLocation: " + catalog?.BaseLocation + " ");
            _Logger.Info($"isHTTPSProtocol: {isHTTPSProtocol}, isTorritixDomain: {isTorritixDomain}");
            // The optimized download needs HTTPS in the protocol list, an allowed domain and a
            // non-blank manifest source URL. If any is missing, control falls through to the older
            // workflow at the end.
            if (isHTTPSProtocol && isTorritixDomain)
            {
                if (!string.IsNullOrWhiteSpace(catalog?.ICManifestSourceURL))
                {
                    InventoryDomainManifest.IsOptimizedICDownloadEnabled = true;
                    _Logger.Info("Entering into optimized IC download");
                    var icOperationInfoOptimized = InventoryDomainManifest.UpdateInventoryCollectorFromCatalogManifest(ApplicationIdentifier, ProxyInfo, cancellationToken, catalog);
                    // Only an exact Succeeded records the version, deletes the temporary collector
                    // folder and prunes empty directories in the new inventory folder. A code that
                    // IsSuccessfulReturnCode accepts but is not Succeeded takes neither branch.
                    if (icOperationInfoOptimized.ReturnCode == ReturnCode.Succeeded)
                    {
                        _Logger.Info($"Updating the LastICVersion registry key to {catalog.Version}");
                        ServiceCfg.LastICVersion = catalog.Version.ToString();
                        var tempIcDirectory = System.IO.Path.Combine(FrameworkCore.Utility.FilePathUtility.TempPath, InventoryDomainManifest.SanitizeRelativePaths(ServiceCfg.ICRootDir));
                        if (Directory.Exists(tempIcDirectory))
                        {
                            _Logger.Info("Deleting the temp directory " + tempIcDirectory);
                            Directory.Delete(tempIcDirectory, true);
                        }
                        FilePathUtility.DeleteEmptySubDirectories(InventoryCollector.GetNewInventoryDirectory());
                    }
                    else if (!InventoryDomainManifest.IsSuccessfulReturnCode(icOperationInfoOptimized.ReturnCode))
                    {
                        // The older workflow runs here only for codes the manifest logic treats as
                        // failures.
                        _Logger.Info($"Falling back to older IC workflow as the return code is {icOperationInfoOptimized.ReturnCode}");
                        InventoryDomain.FallbackToOlderICWorkflow(ApplicationIdentifier, ProxyInfo, cancellationToken, catalog);
                    }
                    // The message follows IsSuccessfulReturnCode rather than the exact Succeeded
                    // check, so a run that fell back is still logged as a failed download.
                    var prefixMessage = !InventoryDomainManifest.IsSuccessfulReturnCode(icOperationInfoOptimized.ReturnCode)
                                    ? "IC download failed. "
                                    : "IC download successfully completed. ";
                    _Logger.Info($"Exiting the optimised IC download");
                    long size = icOperationInfoOptimized.DownloadSize;
                    _Logger.Info($"{prefixMessage} Total download size : {(size / _1MB).ToString("0.00")} MB" + $" | {(size / _1KB).ToString("0.00")} KB, Status : {icOperationInfoOptimized.ReturnCode}, Message : {icOperationInfoOptimized.Message}");
                    // Returning here stops the older workflow at the end from running again after
                    // the optimized attempt.
                    return;
                }
            }
            InventoryDomain.FallbackToOlderICWorkflow(ApplicationIdentifier, ProxyInfo, cancellationToken, catalog);
        }


        /// <summary>
        /// Gets the system inventory, based on running the data collection tool.
        /// Note: this assumes it will fail if already running, which ... either is true, or the import will fail anyway.
        /// </summary>
        /// <returns>The inventory collection result or null if it could not be obtained.</returns>
        protected Inventory GetSystemInventory(CancellationToken cancellationToken)
        {
            string icPath = InventoryCollector.ExecutablePathName;
            PdkCatalog selectedCatalog = null;
            // When the collector executable is missing, a catalog is downloaded and the collector
            // refreshed before the Inventory stage is entered, so that work is not counted in the
            // stage's progress.
            if (!new InventoryDomain().ICExist(icPath))
            {
                /// This 'code block' will run when IC is not present
                /// This will likely not going to happen, but in case something wrong has happened to the IC
                var extendedApplicableUpdatesData = ExtendedApplicableUpdatesData.CreateEmptyExtendedApplicableUpdatesData();
                var catalogPath = CatalogDomain.Downloadcatalog(extendedApplicableUpdatesData);
                var systemId = InventoryDomain.GetSystemId();
                selectedCatalog = CatalogDomain.GetCatalogInformationFromIndexCatalog(extendedApplicableUpdatesData, catalogPath, null, cancellationToken, systemId);
                UpdateInventoryCollectorFromCatalog(cancellationToken, selectedCatalog);
            }

            EnterStage(ProgressStage.Inventory);

            // An existing inventory is reused as it is; collectors run only when none is found.
            var inventory = InventoryDomain.GetExistingInventory();
            if (inventory == null)
            {
                // The catalog chosen in the missing-collector branch is reused, so each call
                // downloads the catalog at most once.
                if (selectedCatalog == null)
                {
                    var extendedApplicableUpdatesData = ExtendedApplicableUpdatesData.CreateEmptyExtendedApplicableUpdatesData();
                    var catalogPath = CatalogDomain.Downloadcatalog(extendedApplicableUpdatesData);
                    var systemId = InventoryDomain.GetSystemId();
                    selectedCatalog = CatalogDomain.GetCatalogInformationFromIndexCatalog(extendedApplicableUpdatesData, catalogPath, null, cancellationToken, systemId);
                }
                //run the inventory collectors
                inventory = InventoryDomain.GetInventory(ApplicationIdentifier, cancellationToken, progress =>
                {
                    // Collector progress arrives as fractions and goes to the float overload,
                    // which scales them by the Inventory stage weight.
                    UpdateStage(progress);
                }, selectedCatalog);
            }
            // The stage is closed even when no inventory could be produced, in which case null is
            // returned.
            ExitStage(ProgressStage.Inventory);

            return inventory;
        }

        protected string GetInventoryFilePath(CancellationToken cancellationToken, System.Action<float> updateStage = null, PdkCatalog inventoryComponent = null)
        {
            // The optional progress callback, this operation's proxy and the given catalog are
            // passed through unchanged.
            return InventoryDomain.GetLatestInventoryXmlFile(ApplicationIdentifier, cancellationToken, updateStage, this.ProxyInfo, inventoryComponent);
        }

        /// <summary>
        /// Gets the applicability configuration for platform updates.
        /// </summary>
        /// <returns>The platform update configuration.</returns>
        protected LegacyDcuConfig GetPdkConfig(ExtendedApplicableUpdatesData results, ProxyInfo proxy, string inventoryFile, Uri baseLocationUri, CatalogInfo selectedCatalog)
        {
            var releaseId = string.Empty;
            // The release id is always empty, and no separate ISV base location is passed. The
            // false argument is the only difference from GetPdkIgnoreCustomListsConfig.
            var pdkConfigParameters = new LegacyDcuConfigParameters(results, inventoryFile, baseLocationUri, null, releaseId, false, selectedCatalog);
            return ApplicabilityConfig.GetPdkUpdateConfig(ApplicationIdentifier, proxy, pdkConfigParameters);
        }

        protected LegacyDcuConfig GetPdkIgnoreCustomListsConfig(ExtendedApplicableUpdatesData results, ProxyInfo proxy, string inventoryFile, Uri baseLocationUri, CatalogInfo selectedCatalog)
        {
            var releaseId = string.Empty;
            // This builder matches GetPdkConfig except that the sixth argument is true.
            var pdkConfigParameters = new LegacyDcuConfigParameters(results, inventoryFile, baseLocationUri, null, releaseId, true, selectedCatalog);
            return ApplicabilityConfig.GetPdkUpdateConfig(ApplicationIdentifier, proxy, pdkConfigParameters);
        }

        protected LegacyDcuConfig GetIsvConfig(ProxyInfo proxy, string inventoryFile, Uri baseLocationUri, CatalogInfo isvCatalog)
        {
            Uri isvBaseLocation = null;
            var releaseId = string.Empty;
            // No scan results and a null ISV base location are passed, so the base location comes
            // only from baseLocationUri and the given catalog.
            var isvConfigParameters = new LegacyDcuConfigParameters(null, inventoryFile, baseLocationUri, isvBaseLocation, releaseId, false, isvCatalog);
            return ApplicabilityConfig.GetIsvUpdateConfig(ApplicationIdentifier, proxy, isvConfigParameters);
        }

        
        /// <summary>
        /// Gets updates while retrieving applicability information from and storing information to the cache appropriately.
        /// </summary>
        /// <param name="updateOperationType">Type of the update operation.</param>
        /// <param name="applicationName">Name of the application.</param>
        /// <param name="globalPluginManager"></param>
        /// <param name="catalogUri"></param>
        /// <param name="skipStageProcessing"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        protected ExtendedApplicableUpdatesData GetPdkUpdatesWithCaching(UpdateOperationType updateOperationType, string applicationName, PluginManager globalPluginManager, System.Uri catalogUri, bool skipStageProcessing, CancellationToken cancellationToken
            , Dictionary<string, Object> extendedParameters = null)

        {
            // Scan up-front
            var results = ExtendedApplicableUpdatesData.CreateEmptyExtendedApplicableUpdatesData();

            // Declared outside the try so the scheduled-action check after the catch blocks can
            // read it.
            bool IsScheduledAction = false;
            try
            {
                // Each flag is true only when its parameter holds exactly true; a missing or null
                // entry counts as false.
                var forceRefresh = (bool?)ExtendedParameters.GetValidExtendedParameter("FORCE", extendedParameters) == true;
                var retryFailed = (bool?)ExtendedParameters.GetValidExtendedParameter("RETRYFAILED", extendedParameters) == true;
                IsScheduledAction = (bool?)ExtendedParameters.GetValidExtendedParameter("IS_SCHEDULED_ACTION", extendedParameters) == true;
                var ringIsEnabled = (bool?)ExtendedParameters.GetValidExtendedParameter("RING_ENABLED", extendedParameters) == true;

                ServiceShell.Logger.LogExtension.ActivityNormal(_Logger, applicationName, "Checking for updates", methodName: nameof(GetPdkUpdatesWithCaching));
                _Logger.Debug("Checking for updates from " + applicationName);

                // The no-catalog and cached paths exit Initialize themselves. The XML rejection
                // below returns while still inside that stage.
                EnterStage(ProgressStage.Initialize, skipStageProcessing: skipStageProcessing);

                string catalogLocation = string.Empty;
                if (catalogUri != null)
                {
                    // A file URI becomes its local path and any other URI its absolute form, and
                    // the .xml suffix check below applies to either.
                    catalogLocation = catalogUri.IsFile ? catalogUri.LocalPath : catalogUri.AbsoluteUri;
                }
                
                // An XML catalog is refused unless XML is enabled. Returning from inside the try
                // also skips the scheduled-action self-update check at the end.
                if(!String.IsNullOrEmpty(catalogLocation) && catalogLocation.EndsWith(".xml",StringComparison.InvariantCultureIgnoreCase) && !ServiceCfg.IsXMLEnabled)
                {
                    _Logger.Error(string.Format("API catalogLocation is an XML file and IsXMLEnabled is set to {0}", ServiceCfg.IsXMLEnabled));
                    results.SetScanAuxiliaryFlags(ExtendedApplicableUpdatesData.AuxiliaryScanCodes.ScanFailedMissingSupportedXmlCatalogsFile);
                    results.SetScanResultCode(ExtendedApplicableUpdatesData.ScanReturnCodes.ScanFailed);
                    return results;
                }
                if (ringIsEnabled)
                {
                    results.IsNMinusOneIndexCatalogUsed(true);
                }
                else
                {
                    results.IsNMinusOneIndexCatalogUsed(false);
                }

                string systemId = InventoryDomain.GetSystemId();
                PdkCatalog manifestUsedByIC;
                // Catalog selection also records auxiliary flags on results, and
                // SetNoCatalogResult reads them. manifestUsedByIC is passed on only to a fresh
                // scan.
                CatalogInfo selectedCatalog = CatalogDomain.GetSystemCatalogInfo(results, applicationName, ProxyInfo, cancellationToken, catalogLocation, InventoryDomain.IsDefaultSourceLocation, systemId, out manifestUsedByIC);

                if(selectedCatalog !=null)
                {
                      // A catalog counts as custom whenever its source path lacks DOWNLOADS_URL.
                      // When no catalog is selected, neither flag is set.
                      if(selectedCatalog.SourceCatalogPath.Contains(DOWNLOADS_URL))
                    {
                        results.IsCustomCatalogUsed(false);
                    }
                    else
                    {
                        results.IsCustomCatalogUsed(true);
                    }
                }

                AbortIfCanceled(cancellationToken);
                // With no catalog but a known system id, Initialize and Analyze are both closed so
                // progress still reaches the end of Analyze before returning. An empty system id
                // goes on to the cache check.
                if (selectedCatalog == null && !string.IsNullOrEmpty(systemId))
                {
                    ExitStage(ProgressStage.Initialize, skipStageProcessing);

                    SetNoCatalogResult(results, systemId);

                    EnterStage(ProgressStage.Analyze, skipStageProcessing: skipStageProcessing);
                    ExitStage(ProgressStage.Analyze, skipStageProcessing);

                    return results;
                }

                ApplicabilityCacheConfig applicabilityCacheConfig = GetPdkApplicabilityCacheConfig(ProxyInfo);
                ApplicabilityCache applicabilityCache = ApplicabilityCachesManager.GetCacheInstance(CacheCatalogType.Pdk);

                // Only a client matched by IsDCUClient uses the configured exclusion window; every
                // other application passes "0".
                var lastNDaysToIgnore = Constants.Client.IsDCUClient(ApplicationName) ? (string)Settings.General.ExcludeUpdatesFromLastNDays : "0";

                // If new scan flag  --rempediation is set then we do not rely on cache. We will do a fresh scan
                if (!applicabilityCache.IsEmptyExpiredOrDirty(applicabilityCacheConfig, selectedCatalog, lastNDaysToIgnore)
                    && !InventoryCollector.IsRemediationParametersSet()
                    && !forceRefresh
                    && !retryFailed
                    && !InventoryCollector.IsComponentIdParameterSet())
                {
                    // Cached results are used only when the cache is usable for this catalog and
                    // no remediation, force, retry-failed or component-id request is present. Any
                    // one of those forces a fresh scan.
                    GetCachedScanResults(results, applicationName, skipStageProcessing, applicabilityCache);
                }
                else
                {
                    GetNewScanResults(results, updateOperationType, applicationName, globalPluginManager, cancellationToken, skipStageProcessing, catalogLocation,
                        selectedCatalog, manifestUsedByIC, systemId, applicabilityCache, applicabilityCacheConfig, extendedParameters);
                }
            }
            catch (ApplicationException ex)
            {
                // Only ApplicationException and XmlException become a failed scan here; other
                // exceptions propagate to the caller.
                _Logger.Error("Application Exception occurred: " +ex.Message);
                // Set an error state, and tell the service its done.
                results.SetScanResultCode(ExtendedApplicableUpdatesData.ScanReturnCodes.ScanFailed);
                // The auxiliary code is chosen from the exception message text, so the same helper
                // serves both catch blocks.
                SetExtendedAuxiliaryErrorCode(results,ex.Message);
            }
            catch (XmlException ex)
            {
                _Logger.Error("Application Exception occurred: " + ex.Message);
                // Set an error state, and tell the service its done.
                results.SetScanResultCode(ExtendedApplicableUpdatesData.ScanReturnCodes.ScanFailed);
                SetExtendedAuxiliaryErrorCode(results, ex.Message);
            }

            if (IsScheduledAction)
            {
                // This runs after a completed scan or a handled failure, but not after the early
                // returns inside the try.
                CheckSelfUpdateNotificationForClients(results);
            }

            return results;
        }

        private static void SetNoCatalogResult(ExtendedApplicableUpdatesData results, string systemId)
        {
            // The index-out-of-date and unsupported-system-id flags are checked first, so they win
            // over inventory or download failures when several flags are set.
            if (results.TestAnyAuxiliaryFlags(ExtendedApplicableUpdatesData.AuxiliaryScanCodes.ScanFailedIndexOutOfDate | ExtendedApplicableUpdatesData.AuxiliaryScanCodes.ScanFailedUnsupportedSystemId))
            {
                // A null failed-catalog list makes this comparison false, so that case reports no
                // updates available.
                if (results.GetFailedCatalogList()?.Count > 0)
                {
                    // When some catalogs failed, the outcome depends on whether XML catalogs are
                    // allowed: disabled is a failure, and enabled is a success with nothing
                    // applicable.
                    if(!ServiceCfg.IsXMLEnabled)
                    {
                        results.SetScanResultCode(ExtendedApplicableUpdatesData.ScanReturnCodes.ScanFailed);
                        _Logger.Warn("Use of XML catalog is restricted.");
                    }
                    else
                    {
                        results.SetScanResultCode(ExtendedApplicableUpdatesData.ScanReturnCodes.ScanSuccessButNoUpdatesAvailable);
                        _Logger.Warn("System ID " + systemId + " is not supported by available catalog(s)");
                    }
                }
                else
                {
                    results.SetScanResultCode(ExtendedApplicableUpdatesData.ScanReturnCodes.ScanNoUpdatesAvailable);
                    _Logger.Warn("System ID " + systemId + " is not supported by any catalog");
                }
            }
            else if (results.TestAnyAuxiliaryFlags(ExtendedApplicableUpdatesData.AuxiliaryScanCodes.ScanFailedInventory
                | ExtendedApplicableUpdatesData.AuxiliaryScanCodes.ScanFailedCatalogDownload
                | ExtendedApplicableUpdatesData.AuxiliaryScanCodes.ScanFailedBadCatalog))
            {
                // Inventory, download and bad-catalog failures end as ScanFailed, and so does any
                // case no flag explains.
                results.SetScanResultCode(ExtendedApplicableUpdatesData.ScanReturnCodes.ScanFailed);
            }
            else
            {
                /// Straggler cases
                results.SetScanResultCode(ExtendedApplicableUpdatesData.ScanReturnCodes.ScanFailed);
            }
        }

        /// <summary>
        /// Gets the applicable updates from cache.
        /// </summary>
        /// <param name="results">The results.</param>
        /// <param name="applicationName">Name of the application.</param>
        /// <param name="skipStageProcessing">if set to <c>true</c> [skip stage processing].</param>
        private void GetCachedScanResults(ExtendedApplicableUpdatesData results, string applicationName, bool skipStageProcessing, ApplicabilityCache cache)
        {
            // When we get the Analysis from the cache ...
            ExitStage(ProgressStage.Initialize, skipStageProcessing);

            // Analyze is entered and exited around the cache read so progress passes both stages
            // without a scan. Initialize must still be current, or the ExitStage above throws.
            EnterStage(ProgressStage.Analyze, skipStageProcessing: skipStageProcessing);

            List<TorritixUpdatePackageInfo> applicableUpdates, failedUpdates;
            // The applicable, up-to-date and failed lists all come from this one cache data
            // object.
            ApplicabilityCacheData data = cache.GetData();
            applicableUpdates = data.TorritixUpdatePackageInfoList;
            List<TorritixUpdatePackageInfo> upToDateUpdates = data.UpToDateTorritixUpdatePackageInfoList;
            failedUpdates = data.FailedTorritixUpdatePackageInfoList;

            // The null-conditional Count lets a null applicable list be logged. The up-to-date and
            // failed lists are iterated directly below.
            _Logger.Info($"{applicableUpdates?.Count} applicable updates were retrieved from the cache for catalog {data.CatalogSource}");
            ServiceShell.Logger.LogExtension.ActivityNormal(_Logger, applicationName, "Applicable updates were retrieved from the cache.", methodName:
                nameof(GetCachedScanResults));
            // Analyze is closed before results are filled in, so progress shows it complete by the
            // time the data is returned.
            ExitStage(ProgressStage.Analyze, skipStageProcessing);
            results.SetPdkUpdates(applicableUpdates);
            upToDateUpdates.ForEach(update => results.AddUpToDateTorritixUpdatePackageInfo(update));
            failedUpdates.ForEach(update => results.AddFailedTorritixUpdatePackageInfo(update));
            // Success is paired with the WasCachedResult flag so a reused result can be told apart
            // from a fresh scan. BKC compliance is also taken from the cache.
            results.SetScanResultCode(ExtendedApplicableUpdatesData.ScanReturnCodes.ScanSuccessful);
            results.SetScanAuxiliaryFlags(ExtendedApplicableUpdatesData.AuxiliaryScanCodes.WasCachedResult);
            results.SetIsBKCCompliant(data.IsBKCCompliant);
        }
    }
}
