/*
 * Two update operations built on the UpdateOperation base; each names its progress stages with
 * weights and does its work in Main. The scan validates a base download location from the extended
 * parameters when one is given, runs a cached applicability scan through the global plug-in
 * manager and catalog, and resets the shared download location afterwards. The download enters its
 * one stage, downloads the requested packages and wraps the results.
 */
namespace Torritix.Obviria.Update.Operations
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Threading;

    using Torritix.Obviria.Transfer;
    using Torritix.Obviria.Update.Operations.Domain;
    using Torritix.Obviria.Update.Operations.Domain.Models;
    using Torritix.Obviria.Update.Plugin;

    /// <summary>
    /// Scans for the updates that apply to this machine.
    /// </summary>
    internal class ScanOperation : UpdateOperation
    {
        private readonly PluginManager _GlobalPluginManager;
        private readonly Uri _CatalogUri;
        private readonly Dictionary<string, object> _ExtendedParameters;

        public ScanOperation(ApplicationInfo applicationInfo, PluginManager globalPluginManager, ProxyInfo proxyInfo = null, Uri catalogUri = null,
            Dictionary<string, object> extendedParameters = null, [CallerMemberName] string invocationName = null) :
            base(new OperationRequest(applicationInfo, invocationName), proxyInfo, extendedParameters)
        {
            _GlobalPluginManager = globalPluginManager;
            _CatalogUri = catalogUri;
            _ExtendedParameters = extendedParameters;
        }

        /// <summary>
        /// The three stages have weights 1, 2 and 3, and Main does not enter any of them itself.
        /// </summary>
        protected override StageWeight[] StagesToPerform => new[]
        {
            new StageWeight(ProgressStage.Initialize, 1),
            new StageWeight(ProgressStage.InventoryRetrieval, 2),
            new StageWeight(ProgressStage.ApplicabilityChecking, 3),
        };

        protected override OperationResult Main(CancellationToken cancellationToken)
        {
            // The location is checked only when GetValidExtendedParameter returns a value.
            var baseDownloadLocationParameter = ExtendedParameters.GetValidExtendedParameter("BASE_DOWNLOAD_LOCATION", _ExtendedParameters);
            if (baseDownloadLocationParameter != null)
            {
                RemoteFile.CheckBaseDownloadLocation((string)baseDownloadLocationParameter);
            }

            // The finally restores the static RemoteFile.baseDownloadLocation to its fixed value
            // whether the scan returns, throws or is cancelled. This keeps this scan's location
            // from carrying into later operations.
            try
            {
                var results = GetPdkUpdatesWithCaching(UpdateOperationType.GetPdkUpdates, ApplicationName, _GlobalPluginManager, _CatalogUri, false, cancellationToken, _ExtendedParameters);
                // Reached only when the scan returns; an exception skips it.
                ReportOperationComplete();
                return results;
            }
            finally
            {
                RemoteFile.baseDownloadLocation = "downloads.vendor.example";
            }
        }
    }

    /// <summary>
    /// Downloads and verifies the requested packages.
    /// </summary>
    internal class DownloadOperation : UpdateOperation
    {
        private readonly List<TorritixUpdatePackageInfo> _UpdateComponents;
        private readonly Dictionary<string, object> _ExtendedParameters;

        /// <summary>
        /// The request is built from the same components and extended parameters that Main later
        /// downloads.
        /// </summary>
        public DownloadOperation(ApplicationInfo applicationInfo, List<TorritixUpdatePackageInfo> updateComponents, ProxyInfo proxyInfo = null,
            Dictionary<string, object> extendedParameters = null, [CallerMemberName] string invocationName = null) :
            base(new UpdatesApplyRequest(applicationInfo, invocationName, updateComponents, false, extendedParameters), proxyInfo, extendedParameters)
        {
            _UpdateComponents = updateComponents;
            _ExtendedParameters = extendedParameters;
        }

        protected override StageWeight[] StagesToPerform => new[] { new StageWeight(ProgressStage.Download, 1) };

        protected override OperationResult Main(CancellationToken cancellationToken)
        {
            // Enter, download, exit and report run in sequence. If Download throws, ExitStage and
            // ReportOperationComplete are skipped and the exception propagates.
            EnterStage(ProgressStage.Download, "Downloading Updates");
            var results = Download(_UpdateComponents, _ExtendedParameters, cancellationToken);
            ExitStage(ProgressStage.Download);
            ReportOperationComplete();
            return new UpdatesDownloadResult(results);
        }
    }
}
