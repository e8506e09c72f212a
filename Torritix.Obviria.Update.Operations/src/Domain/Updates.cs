using System;
using System.IO;

using Torritix.Obviria.FrameworkCore.Utility;
using Torritix.Obviria.Logger;

namespace Torritix.Obviria.Update.Operations.Domain
{
    /// <summary>
    /// DUP exit codes.
    /// </summary>
    public static class DupParserDefines
    {
        public enum BundleReturnCodes
        {
            Success = 0,
            Error = 1,
            RequiresReboot = 2,
            Rebooting = 6,
            PasswordValidationError = 7,
        }
    }

    /// <summary>
    /// Facts about update packages and their files.
    /// </summary>
    public static class Updates
    {
        public const string DEMO_DUP_FILE_NAME = "DemoDup.exe";

        private static readonly ILog _Logger = LogManager.GetLogger(typeof(Updates));

        /// <summary>
        /// Where a package's installer writes its log.
        /// </summary>
        public static string DefaultLogPath(TorritixUpdatePackageInfo package)
        {
            return Path.Combine(FilePathUtility.UpdateServiceFullPath, "Logs", package.ReleaseId + ".log");
        }

        /// <summary>
        /// True for packages of the 3.0 DUP framework, whose exit codes and switches differ.
        /// </summary>
        public static bool Is3XDup(TorritixUpdatePackageInfo package)
        {
            return package.TorritixVersion?.StartsWith("3.0.", StringComparison.Ordinal) == true;
        }

        public static bool IsBIOSUpdate(TorritixUpdatePackageInfo package) => package.ComponentType == ComponentType.Bios;

        public static bool RequiresPowerAdapter(TorritixUpdatePackageInfo package) => package.IsPowerAdapterRequired || IsBIOSUpdate(package);

        /// <summary>
        /// Replaces the package's file with the service's demo DUP, which installs nothing; false when there is none.
        /// </summary>
        public static bool MakeDemoPackage(TorritixUpdatePackageInfo package)
        {
            var demoDup = Path.Combine(FilePathUtility.UpdateServiceFullPath, DEMO_DUP_FILE_NAME);
            try
            {
                File.Copy(demoDup, package.File, true);
                return true;
            }
            catch (Exception ex)
            {
                _Logger.Warn(string.Format("Unable to make '{0}' a demo package: {1}", package.File, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// The name <c>VerificationProvider.VerifyHash</c> knows a plugin file's hash algorithm by.
        /// </summary>
        public static string MapHash(System.Security.Cryptography.HashAlgorithmName algorithmName)
        {
            return string.IsNullOrEmpty(algorithmName.Name) ? "SHA256" : algorithmName.Name.ToUpperInvariant();
        }

        public static bool TryDeleteFile(string file)
        {
            try
            {
                File.Delete(file);
                return true;
            }
            catch (Exception ex)
            {
                _Logger.Warn(string.Format("Unable to delete '{0}': {1}", file, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// True when <paramref name="path"/> resolves to a place inside <paramref name="root"/>.
        /// </summary>
        public static bool CheckPathIsCanonicalized(string root, string path)
        {
            var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(Path.Combine(root, path)).StartsWith(fullRoot, StringComparison.Ordinal);
        }

        /// <summary>
        /// Whether a BIOS admin or system password is set, for BIOS packages.
        /// </summary>
        public static BiosPasswordStatus GetBiosPasswordSetStatusFromComponentType(ComponentType componentType)
        {
            if (componentType != ComponentType.Bios)
            {
                return BiosPasswordStatus.None;
            }

            var admin = LocalSystem.GetBiosPasswordStatusFromWmi("Admin");
            var system = LocalSystem.GetBiosPasswordStatusFromWmi("System");
            if (admin == BiosPasswordStatus.Set || system == BiosPasswordStatus.Set)
            {
                return BiosPasswordStatus.Set;
            }

            return admin == BiosPasswordStatus.Unset || system == BiosPasswordStatus.Unset ? BiosPasswordStatus.Unset : BiosPasswordStatus.None;
        }
    }
}
