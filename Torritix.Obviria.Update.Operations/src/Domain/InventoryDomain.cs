using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

using Torritix.Obviria.FrameworkCore.Utility;
using Torritix.Obviria.Logger;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.Transfer;
using Torritix.Obviria.Update.Operations.Domain.Models;
using Torritix.Obviria.UserSettings.Configuration;
using Torritix.Obviria.Verification;

namespace Torritix.Obviria.Update.Operations.Domain
{
    /// <summary>
    /// The vendor's inventory collector: where it lives, where it writes, and the scan options that change what it collects.
    /// </summary>
    public static class InventoryCollector
    {
        public const string EXECUTABLE_NAME = "InvColPC.exe";

        /// <summary>
        /// Remediation options of the current scan; set, the scan is not answered from or kept in the cache.
        /// </summary>
        public static string RemediationParameters { get; set; }

        /// <summary>
        /// A component id the current scan is limited to; set, the scan is not answered from or kept in the cache.
        /// </summary>
        public static string ComponentIdParameter { get; set; }

        public static string Directory => Path.Combine(FilePathUtility.UpdateServiceFullPath, InventoryDomainManifest.SanitizeRelativePaths(ServiceCfg.ICRootDir));

        public static string ExecutablePathName => Path.Combine(Directory, EXECUTABLE_NAME);

        public static string GetNewInventoryDirectory() => Path.Combine(FilePathUtility.UpdateServiceFullPath, "Inventory");

        public static bool IsRemediationParametersSet() => !string.IsNullOrEmpty(RemediationParameters);

        public static bool IsComponentIdParameterSet() => !string.IsNullOrEmpty(ComponentIdParameter);
    }

    /// <summary>
    /// The machine's identity and inventory.
    /// </summary>
    public class InventoryDomain
    {
        private const string INVENTORY_PATTERN = "inventory-*.xml";

        private static readonly ILog _Logger = LogManager.GetLogger(typeof(InventoryDomain));

        /// <summary>
        /// The client's choice, for the current operation, of whether the vendor's catalog may be used; null leaves it to the setting.
        /// </summary>
        public static bool? IsDefaultSourceLocationFromApi { get; set; }

        public static bool IsDefaultSourceLocation => IsDefaultSourceLocationFromApi ?? (bool)Settings.General.DefaultSourceLocation;

        public static string GetSystemId() => WmiQuery.GetSystemDetailsWmi().SystemId;

        public bool ICExist(string executablePath) => File.Exists(executablePath);

        /// <summary>
        /// Runs the inventory collector (fetching it first when it is missing) and returns the inventory it wrote; null when it could not run.
        /// </summary>
        public static string GetLatestInventoryXmlFile(string applicationId, CancellationToken cancellationToken, Action<float> progress, ProxyInfo proxy, PdkCatalog catalog)
        {
            if (!File.Exists(InventoryCollector.ExecutablePathName) && catalog != null)
            {
                FallbackToOlderICWorkflow(applicationId, proxy, cancellationToken, catalog);
            }

            if (!File.Exists(InventoryCollector.ExecutablePathName))
            {
                _Logger.Error("The inventory collector is not available");
                return null;
            }

            var output = Path.Combine(InventoryCollector.GetNewInventoryDirectory(), string.Format("inventory-{0:yyyyMMddHHmmssfff}.xml", DateTime.Now));
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(output));
            using (var process = Process.Start(new ProcessStartInfo(InventoryCollector.ExecutablePathName, string.Format("/o=\"{0}\"", output)) { UseShellExecute = false, CreateNoWindow = true }))
            {
                while (!process.WaitForExit(200))
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        process.Kill();
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                }
                progress?.Invoke(1.0f);
                _Logger.Info(string.Format("[{0}] Inventory collector exited with {1}", applicationId, process.ExitCode));
                return process.ExitCode == 0 && File.Exists(output) ? output : null;
            }
        }

        /// <summary>
        /// The newest inventory that is still in the inventory folder; null when there is none.
        /// </summary>
        public static Inventory GetExistingInventory()
        {
            var latest = LatestInventoryFiles().FirstOrDefault();
            return latest == null ? null : Inventory.Load(latest);
        }

        public static Inventory GetInventory(string applicationId, CancellationToken cancellationToken, Action<float> progress, PdkCatalog catalog)
        {
            var file = GetLatestInventoryXmlFile(applicationId, cancellationToken, progress, null, catalog);
            return file == null ? null : Inventory.Load(file);
        }

        /// <summary>
        /// Moves the inventories out of the inventory folder into its archive.
        /// </summary>
        public static void ArchiveInventoryXmlFile()
        {
            var archive = Path.Combine(InventoryCollector.GetNewInventoryDirectory(), "Archive");
            foreach (var file in LatestInventoryFiles())
            {
                System.IO.Directory.CreateDirectory(archive);
                File.Copy(file, Path.Combine(archive, Path.GetFileName(file)), true);
                File.Delete(file);
            }
        }

        /// <summary>
        /// Downloads the inventory collector's cabinet named by the catalog and unpacks it into the collector's folder.
        /// </summary>
        public static void FallbackToOlderICWorkflow(string applicationId, ProxyInfo proxy, CancellationToken cancellationToken, PdkCatalog catalog)
        {
            if (string.IsNullOrEmpty(catalog?.ICCabSourceURL) || catalog.BaseLocationUri == null)
            {
                _Logger.Warn("The catalog names no inventory collector");
                return;
            }

            var cab = Path.Combine(FilePathUtility.TempPath, Path.GetFileName(catalog.ICCabSourceURL));
            if (RemoteFile.Download(applicationId, new Uri(catalog.BaseLocationUri, catalog.ICCabSourceURL), cab, proxy, cancellationToken, true)
                && RemoteFile.ExtractAllFilesFromCab(cab, InventoryCollector.Directory, null))
            {
                ServiceCfg.LastICVersion = catalog.Version.ToString();
                _Logger.Info("Inventory collector updated from " + catalog.ICCabSourceURL);
            }
            Updates.TryDeleteFile(cab);
        }

        private static IEnumerable<string> LatestInventoryFiles()
        {
            var directory = InventoryCollector.GetNewInventoryDirectory();
            return System.IO.Directory.Exists(directory) ? System.IO.Directory.GetFiles(directory, INVENTORY_PATTERN).OrderByDescending(file => file) : Enumerable.Empty<string>();
        }
    }

    public enum ReturnCode
    {
        Succeeded,
        UpToDate,
        DownloadFailed,
        VerificationFailed,
    }

    public class ICOperationInfo
    {
        public ReturnCode ReturnCode { get; set; }

        public long DownloadSize { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// Brings the inventory collector up to date file by file from its manifest (<c>Files/File</c> with path, size and sha256).
    /// </summary>
    public static class InventoryDomainManifest
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(InventoryDomainManifest));

        public static bool IsOptimizedICDownloadEnabled { get; set; }

        public static bool IsSuccessfulReturnCode(ReturnCode returnCode) => returnCode == ReturnCode.Succeeded || returnCode == ReturnCode.UpToDate;

        /// <summary>
        /// A relative path with no root and no parent steps.
        /// </summary>
        public static string SanitizeRelativePaths(string path)
        {
            return string.Join(Path.DirectorySeparatorChar.ToString(),
                (path ?? string.Empty).Split('\\', '/').Where(part => part.Length > 0 && part != "." && part != ".." && !part.EndsWith(":")));
        }

        public static ICOperationInfo UpdateInventoryCollectorFromCatalogManifest(string applicationId, ProxyInfo proxy, CancellationToken cancellationToken, PdkCatalog catalog)
        {
            var temp = Path.Combine(FilePathUtility.TempPath, SanitizeRelativePaths(ServiceCfg.ICRootDir));
            var manifestPath = Path.Combine(temp, "manifest.xml");
            if (!RemoteFile.Download(applicationId, new Uri(catalog.BaseLocationUri, catalog.ICManifestSourceURL), manifestPath, proxy, cancellationToken))
            {
                return new ICOperationInfo { ReturnCode = ReturnCode.DownloadFailed, Message = "The manifest could not be downloaded" };
            }

            var manifestUri = new Uri(catalog.BaseLocationUri, catalog.ICManifestSourceURL);
            long size = 0;
            foreach (var file in XDocument.Load(manifestPath).Root.Elements("File"))
            {
                var relative = SanitizeRelativePaths((string)file.Attribute("path"));
                var target = Path.Combine(InventoryCollector.Directory, relative);
                var sha256 = (string)file.Attribute("sha256");
                if (File.Exists(target) && VerificationProvider.VerifyHash(target, sha256, "SHA256"))
                {
                    continue;
                }

                var download = Path.Combine(temp, relative);
                if (!RemoteFile.Download(applicationId, new Uri(manifestUri, (string)file.Attribute("path")), download, proxy, cancellationToken))
                {
                    return new ICOperationInfo { ReturnCode = ReturnCode.DownloadFailed, DownloadSize = size, Message = relative + " could not be downloaded" };
                }

                if (!VerificationProvider.VerifyHash(download, sha256, "SHA256"))
                {
                    return new ICOperationInfo { ReturnCode = ReturnCode.VerificationFailed, DownloadSize = size, Message = relative + " has a wrong hash" };
                }

                size += new FileInfo(download).Length;
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(download, target, true);
            }
            _Logger.Info(string.Format("Inventory collector manifest applied, {0} bytes downloaded", size));
            return new ICOperationInfo { ReturnCode = size > 0 ? ReturnCode.Succeeded : ReturnCode.UpToDate, DownloadSize = size, Message = "OK" };
        }
    }
}
