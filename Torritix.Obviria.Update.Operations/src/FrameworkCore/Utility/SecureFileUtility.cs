/*
 * Restricts a folder tree to its owner by calling the C library's chmod on each entry, counting
 * successes and failures, and keeps a summary per folder for later logging. SecureDirectoryTree
 * does the work and stores its tally under the folder's full path.
 * ReportSecureDirectoryTreeResults reads that tally back, so it has something to report only after
 * a SecureDirectoryTree call for the same folder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;

using Torritix.Obviria.Logger;

namespace Torritix.Obviria.FrameworkCore.Utility
{
    /// <summary>
    /// Makes the service's folders accessible to the service account alone.
    /// </summary>
    public static class SecureFileUtility
    {
        // Owner-only permissions for folders and files.
        private const uint DIRECTORY_MODE = 0x1C0;
        /// <summary>
        /// 0x1C0 is octal 0700 and 0x180 is octal 0600: folders keep the owner's read, write and
        /// search bits, and files get only read and write.
        /// </summary>
        private const uint FILE_MODE = 0x180;

        /// <summary>
        /// Shared between threads, and a later call for the same folder overwrites the earlier
        /// summary.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _Results = new ConcurrentDictionary<string, string>();

        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, uint mode);

        /// <summary>
        /// Creates the folder when needed and restricts it (and, as asked, its folders and files) to the owner.
        /// </summary>
        public static bool SecureDirectoryTree(DirectoryInfo directory, bool includeSubdirectories, bool includeFiles, ILog log)
        {
            int secured = 0, failed = 0;
            // A thrown exception adds one failure on top of the counts so far. For example, three
            // successful chmod calls followed by a failing GetFiles give '3 secured, 1 failed' and
            // a result of false.
            try
            {
                directory.Create();
                Secure(directory.FullName, DIRECTORY_MODE, ref secured, ref failed);
                // With includeSubdirectories false, only direct children are touched, and that
                // holds for files as well.
                var option = includeSubdirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                foreach (var subdirectory in directory.GetDirectories("*", option))
                {
                    Secure(subdirectory.FullName, DIRECTORY_MODE, ref secured, ref failed);
                }
                if (includeFiles)
                {
                    foreach (var file in directory.GetFiles("*", option))
                    {
                        Secure(file.FullName, FILE_MODE, ref secured, ref failed);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Unable to secure '{0}'", directory.FullName), ex);
                failed++;
            }

            _Results[directory.FullName] = string.Format("{0} secured, {1} failed", secured, failed);
            return failed == 0;
        }

        /// <summary>
        /// Logs what the last <see cref="SecureDirectoryTree"/> of <paramref name="path"/> did.
        /// </summary>
        public static void ReportSecureDirectoryTreeResults(ILog log, string path)
        {
            log.Info(string.Format("Secured '{0}': {1}", path, _Results.TryGetValue(Path.GetFullPath(path), out var result) ? result : "not secured"));
        }

        private static void Secure(string path, uint mode, ref int secured, ref int failed)
        {
            if (chmod(path, mode) == 0)
            {
                secured++;
            }
            else
            {
                failed++;
            }
        }
    }
}
