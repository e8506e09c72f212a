/*
 * Holds the per-package outcomes of downloads and installs and maps extended install codes to
 * legacy ones. ApplyResultCodeUnit classifies one extended code against two fixed code sets.
 * ConvertToLegacyResults runs every package through it to build an UpdatesApplyResult. Package
 * order and the reboot flag are kept, and the validation scan results are dropped.
 */
using System.Collections.Generic;
using System.Linq;

namespace Torritix.Obviria.Update.Operations.Domain
{
    /// <summary>
    /// The install outcome of one package.
    /// </summary>
    public class ExtensibleUpdateComponentApplyResult
    {
        public ExtensibleApplyResultCode Code { get; }

        public TorritixUpdatePackageInfo UpdateComponent { get; }

        public ExtensibleUpdateComponentApplyResult(ExtensibleApplyResultCode code, TorritixUpdatePackageInfo updateComponent)
        {
            Code = code;
            UpdateComponent = updateComponent;
        }
    }

    /// <summary>
    /// The download outcome of one package.
    /// </summary>
    public class UpdateComponentDownloadResult
    {
        public DownloadResultCode Code { get; }

        public TorritixUpdatePackageInfo UpdateComponent { get; }

        public UpdateComponentDownloadResult(DownloadResultCode code, TorritixUpdatePackageInfo updateComponent)
        {
            Code = code;
            UpdateComponent = updateComponent;
        }
    }

    /// <summary>
    /// Classifies an install result code.
    /// </summary>
    public class ApplyResultCodeUnit
    {
        /// <summary>
        /// The three reboot codes here also count as installed, so ToLegacyCode maps them to
        /// SuccessRebootRequired.
        /// </summary>
        private static readonly ExtensibleApplyResultCode[] _InstalledCodes =
        {
            ExtensibleApplyResultCode.Success, ExtensibleApplyResultCode.SuccessWithRebootNeeded,
            ExtensibleApplyResultCode.RebootPending, ExtensibleApplyResultCode.Rebooting,
        };

        /// <summary>
        /// RestartCompletionReboot requires a reboot but is not in the installed set, so
        /// ToLegacyCode falls through its checks to Failed for it.
        /// </summary>
        private static readonly ExtensibleApplyResultCode[] _RebootCodes =
        {
            ExtensibleApplyResultCode.SuccessWithRebootNeeded, ExtensibleApplyResultCode.RebootPending,
            ExtensibleApplyResultCode.Rebooting, ExtensibleApplyResultCode.RestartCompletionReboot,
        };

        public ExtensibleApplyResultCode Code { get; }

        public ApplyResultCodeUnit(ExtensibleApplyResultCode code)
        {
            Code = code;
        }

        public bool IsPackageInstalled => _InstalledCodes.Contains(Code);

        public bool IsRebootRequired => _RebootCodes.Contains(Code);

        public bool IsInterruptedByUserActivity => Code == ExtensibleApplyResultCode.UserActivityInProgress;

        /// <summary>
        /// The code as clients without extended results know it.
        /// </summary>
        public ApplyResultCode ToLegacyCode()
        {
            // Success is tested first because it is also in the installed set and would otherwise
            // become SuccessRebootRequired.
            if (Code == ExtensibleApplyResultCode.Success)
            {
                return ApplyResultCode.Success;
            }

            // For example, RebootPending and Rebooting reach this branch and become
            // SuccessRebootRequired.
            if (IsPackageInstalled)
            {
                return ApplyResultCode.SuccessRebootRequired;
            }

            switch (Code)
            {
                case ExtensibleApplyResultCode.Canceled:
                    return ApplyResultCode.Canceled;
                case ExtensibleApplyResultCode.NotNeeded:
                    return ApplyResultCode.NotNeeded;
                case ExtensibleApplyResultCode.InstallationIncomplete:
                case ExtensibleApplyResultCode.PendingInstallation:
                case ExtensibleApplyResultCode.SelfUpdatePending:
                case ExtensibleApplyResultCode.ResumePendingInstallations:
                case ExtensibleApplyResultCode.UserActivityInProgress:
                    // Unfinished states, including an install interrupted by user activity, are
                    // reported to legacy clients as Pending.
                    return ApplyResultCode.Pending;
                default:
                    // Every other code, RestartCompletionReboot among them, is reported as Failed.
                    return ApplyResultCode.Failed;
            }
        }
    }

    /// <summary>
    /// The result of an apply operation with the extended code of every package.
    /// </summary>
    public class ExtendedUpdatesApplyResult : OperationResult
    {
        public List<ExtensibleUpdateComponentApplyResult> UpdateComponentApplyResultList { get; }

        public ExtendedApplicableUpdatesData ValidationScanResults { get; }

        public bool IsRebootRequired { get; }

        public ExtendedUpdatesApplyResult(List<ExtensibleUpdateComponentApplyResult> updateComponentApplyResultList,
            ExtendedApplicableUpdatesData validationScanResults, bool isRebootRequired = false)
        {
            // The list is kept as given; a null list makes ConvertToLegacyResults throw when it
            // enumerates.
            UpdateComponentApplyResultList = updateComponentApplyResultList;
            ValidationScanResults = validationScanResults;
            // The reboot flag is set by the caller and is not derived from the package codes.
            IsRebootRequired = isRebootRequired;
        }

        public UpdatesApplyResult ConvertToLegacyResults()
        {
            // This builds a new list with one legacy entry per package, in the same order, and
            // copies the reboot flag unchanged.
            return new UpdatesApplyResult(UpdateComponentApplyResultList
                .Select(result => new UpdateComponentApplyResult(new ApplyResultCodeUnit(result.Code).ToLegacyCode(), result.UpdateComponent)).ToList(),
                IsRebootRequired);
        }
    }

    /// <summary>
    /// The install outcome of one package with its legacy code.
    /// </summary>
    public class UpdateComponentApplyResult
    {
        public ApplyResultCode Code { get; }

        public TorritixUpdatePackageInfo UpdateComponent { get; }

        public UpdateComponentApplyResult(ApplyResultCode code, TorritixUpdatePackageInfo updateComponent)
        {
            Code = code;
            UpdateComponent = updateComponent;
        }
    }

    /// <summary>
    /// The result of an apply operation with legacy codes.
    /// </summary>
    public class UpdatesApplyResult : OperationResult
    {
        public List<UpdateComponentApplyResult> UpdateComponentApplyResultList { get; }

        public bool IsRebootRequired { get; }

        public UpdatesApplyResult(List<UpdateComponentApplyResult> updateComponentApplyResultList, bool isRebootRequired)
        {
            UpdateComponentApplyResultList = updateComponentApplyResultList;
            // Legacy results get their reboot flag from ConvertToLegacyResults, which copies it
            // from the extended result.
            IsRebootRequired = isRebootRequired;
        }
    }

    /// <summary>
    /// The result of a download operation.
    /// </summary>
    public class UpdatesDownloadResult : OperationResult
    {
        public List<UpdateComponentDownloadResult> UpdateComponentDownloadResultList { get; }

        public UpdatesDownloadResult(List<UpdateComponentDownloadResult> updateComponentDownloadResultList)
        {
            UpdateComponentDownloadResultList = updateComponentDownloadResultList;
        }
    }
}
