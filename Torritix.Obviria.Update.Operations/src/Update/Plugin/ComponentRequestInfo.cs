using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

using Torritix.Obviria.Update.Custom;

namespace Torritix.Obviria.Update.Plugin
{
    /// <summary>
    /// A file's expected hash.
    /// </summary>
    public class HashInfo
    {
        public byte[] Data { get; set; }

        public HashAlgorithmName AlgorithmName { get; set; }
    }

    /// <summary>
    /// What a plugin asks the host to download: groups of files, each group one package.
    /// </summary>
    public class ComponentRequestInfo
    {
        public List<ComponentRequestGroupInfo> GroupList { get; set; } = new List<ComponentRequestGroupInfo>();

        /// <summary>
        /// The group with the identifier of a package; null when there is none.
        /// </summary>
        public ComponentRequestGroupInfo GetGroup(string uniqueId)
        {
            return GroupList.FirstOrDefault(group => string.Equals(group.UniqueID, uniqueId, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class ComponentRequestGroupInfo
    {
        public string UniqueID { get; set; }

        public string ReleaseId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Version { get; set; }

        public List<ComponentRequestItemInfo> RequestItemList { get; set; } = new List<ComponentRequestItemInfo>();
    }

    /// <summary>
    /// One file: its name under the plugin's download folder, where to get it, its size and hash.
    /// </summary>
    public class ComponentRequestItemInfo
    {
        public string FileName { get; set; }

        public Uri RequestUri { get; set; }

        public long FileSize { get; set; }

        public HashInfo Hash { get; set; }

        /// <summary>
        /// The file's full path, set by the host under the plugin's download folder.
        /// </summary>
        public string FilePathName { get; set; }

        /// <summary>
        /// True when the file stays inside the plugin's download folder, comes from an absolute URI and has a hash.
        /// </summary>
        public bool IsValid(PluginContext context)
        {
            if (string.IsNullOrEmpty(FileName) || RequestUri == null || !RequestUri.IsAbsoluteUri || Hash?.Data == null)
            {
                return false;
            }

            var folder = Path.GetFullPath(context.DownloadFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(Path.Combine(context.DownloadFolder, FileName)).StartsWith(folder, StringComparison.Ordinal)
                && (FilePathName == null || Path.GetFullPath(FilePathName).StartsWith(folder, StringComparison.Ordinal));
        }

        /// <summary>
        /// The item as handed back to the plugin; an invalid item is never reported as downloaded.
        /// </summary>
        public ResponseItemInfo ToResponseItemInfoWithValidation(PluginContext context, ResponseState state)
        {
            return new ResponseItemInfo(FileName, FilePathName, IsValid(context) ? state : ResponseState.UnableToDownload);
        }
    }
}
