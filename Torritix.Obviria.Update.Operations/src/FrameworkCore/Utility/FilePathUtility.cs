using System;
using System.IO;
using System.Linq;

namespace Torritix.Obviria.FrameworkCore.Utility
{
    /// <summary>
    /// The update service's folders.
    /// </summary>
    public static class FilePathUtility
    {
        public const string DOWNLOADS_DIRECTORY = "Downloads";
        public const string PLUGIN_DOWNLOADS_DIRECTORY = "PluginDownloads";

        /// <summary>
        /// The service's data folder.
        /// </summary>
        public static string UpdateServiceFullPath { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix", "UpdateService");

        public static string TempPath => Path.Combine(Path.GetTempPath(), "Torritix", "UpdateService");

        /// <summary>
        /// True when the file exists, is not empty when <paramref name="requireContent"/>, and matches <paramref name="sha256"/> when one is given.
        /// </summary>
        public static bool CheckFileExists(string filePath, string sha256, bool requireContent)
        {
            var file = new FileInfo(filePath);
            return file.Exists && (!requireContent || file.Length > 0)
                && (string.IsNullOrEmpty(sha256) || Torritix.Obviria.Verification.VerificationProvider.VerifyHash(filePath, sha256, "SHA256"));
        }

        /// <summary>
        /// Deletes the empty folders below <paramref name="path"/>, deepest first.
        /// </summary>
        public static void DeleteEmptySubDirectories(string path)
        {
            if (!Directory.Exists(path))
            {
                return;
            }

            foreach (var directory in Directory.GetDirectories(path, "*", SearchOption.AllDirectories).OrderByDescending(item => item.Length))
            {
                if (!Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    Directory.Delete(directory);
                }
            }
        }
    }
}
