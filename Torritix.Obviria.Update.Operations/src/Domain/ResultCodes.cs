using System;

namespace Torritix.Obviria.Update.Operations.Domain
{
    /// <summary>
    /// The outcome of installing one package. Members that name one outcome share its value.
    /// </summary>
    public enum ExtensibleApplyResultCode
    {
        Debug = 0,
        Success = 1,
        SuccessWithRebootNeeded = 2,
        SuccessRebootRequired = SuccessWithRebootNeeded,
        RequiresReboot = SuccessWithRebootNeeded,
        RebootRequired = SuccessWithRebootNeeded,
        RebootPending = 3,
        Rebooting = 4,
        Failure = 5,
        Failed = Failure,
        Error = 6,
        FailureAlreadyInProgress = 7,
        Canceled = 8,
        NotNeeded = 9,
        DownloadFailed = 10,
        InvalidCheckSum = 11,
        ChecksumVerificationError = 12,
        UnsignedPackage = 13,
        MissingDependency = 14,
        PackageHasRestrictions = 15,
        BitLockerRestriction = 16,
        UnSupportedLaptopModel = 17,
        CommandLineParametersFailed = 18,
        DependencyValidationFailed = 19,
        DeviceValidationFailed = 20,
        SystemRequirementValidationFailed = 21,
        BiosValidationRequirementValidationFailed = 22,
        ComparisonCheckFailed = 23,
        InstallationIncomplete = 24,
        PendingInstallation = 25,
        SelfUpdatePending = 26,
        ResumePendingInstallations = 27,
        RestartCompletionReboot = 28,
        InterruptWithoutCompletion = 29,
        UserActivityInProgress = 30,
    }

    /// <summary>
    /// The outcome of downloading and checking one package. Members that name one outcome share its value.
    /// </summary>
    public enum DownloadResultCode
    {
        None = 0,
        Success = 1,
        Downloaded = Success,
        ValidPackage = Success,
        Skip = 2,
        Failed = 3,
        ChecksumError = 4,
        FileSizeError = 5,
        OsSigError = 6,
        SupportedDeviceValidationFailed = 7,
        CommandLineParametersFailed = 8,
        DependencyValidationFailed = 9,
        DeviceValidationFailed = 10,
        SystemRequirementValidationFailed = 11,
        BiosValidationRequirementValidationFailed = 12,
        ComparisonCheckFailed = 13,
        UserActivityInProgress = 14,
    }

    /// <summary>
    /// What was found wrong with a downloaded file.
    /// </summary>
    [Flags]
    public enum UpdateOperationFileErrors
    {
        NoError = 0,
        DownloadError = 1,
        FileSizeError = 2,
        HashError = 4,
        SignatureError = 8,
    }

    /// <summary>
    /// The outcome of installing one package as clients that do not ask for extended results know it.
    /// </summary>
    public enum ApplyResultCode
    {
        Success,
        SuccessRebootRequired,
        Failed,
        Canceled,
        NotNeeded,
        Pending,
    }
}
