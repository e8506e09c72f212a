/*
 * Keeps one in-memory scan outcome per catalog type, and the static ApplicabilityCachesManager
 * shares one cache for PDK and one for ISV. A caller asks IsEmptyExpiredOrDirty with the current
 * config, catalog and day window. When that returns true, the caller scans and stores the outcome
 * with SetData; otherwise it reuses GetData. Each cache guards its fields with a lock, but the
 * check and the later read are two separate lock sections, so another caller can change the data
 * in between.
 */
using System;
using System.Collections.Generic;

using Torritix.Obviria.Logger;
using Torritix.Obviria.Update.Operations.Domain.Models;
using Torritix.Obviria.Update.Plugin;

namespace Torritix.Obviria.Update.Operations.Domain
{
    public enum CacheCatalogType
    {
        Pdk,
        Isv,
    }

    public class ApplicabilityCacheConfig
    {
        /// <summary>
        /// Its CacheKey is what SetData records and what IsEmptyExpiredOrDirty compares against.
        /// </summary>
        public LegacyDcuConfig LegacyDcuConfig { get; set; }
    }

    /// <summary>
    /// The outcome of a scan, kept for the next one.
    /// </summary>
    public class ApplicabilityCacheData
    {
        public string CatalogChecksum { get; }
        public string CatalogSource { get; }
        public List<TorritixUpdatePackageInfo> TorritixUpdatePackageInfoList { get; }
        public List<TorritixUpdatePackageInfo> UpToDateTorritixUpdatePackageInfoList { get; }
        public List<TorritixUpdatePackageInfo> FailedTorritixUpdatePackageInfoList { get; }
        public List<IsvDevice> IsvDevicesList { get; }
        public PluginManager LocalPluginManager { get; }
        public Dictionary<Guid, ComponentRequestInfo> ComponentRequestInfoDictionary { get; }
        public bool IsBKCCompliant { get; }
        public string NumberOfDays { get; }

        /// <summary>
        /// Null lists and a null dictionary are replaced with empty ones so consumers can iterate
        /// without null checks, but the plugin manager stays null when none is given.
        /// </summary>
        public ApplicabilityCacheData(string catalogChecksum, string catalogLocation, string numberOfDays, bool isBkcCompliant,
            List<TorritixUpdatePackageInfo> updates = null, PluginManager localPluginManager = null, Dictionary<Guid, ComponentRequestInfo> pluginRequestInfo = null,
            List<TorritixUpdatePackageInfo> upToDateUpdates = null, List<TorritixUpdatePackageInfo> failedUpdates = null, List<IsvDevice> isv = null)
        {
            CatalogChecksum = catalogChecksum;
            CatalogSource = catalogLocation;
            NumberOfDays = numberOfDays;
            IsBKCCompliant = isBkcCompliant;
            TorritixUpdatePackageInfoList = updates ?? new List<TorritixUpdatePackageInfo>();
            LocalPluginManager = localPluginManager;
            ComponentRequestInfoDictionary = pluginRequestInfo ?? new Dictionary<Guid, ComponentRequestInfo>();
            UpToDateTorritixUpdatePackageInfoList = upToDateUpdates ?? new List<TorritixUpdatePackageInfo>();
            FailedTorritixUpdatePackageInfoList = failedUpdates ?? new List<TorritixUpdatePackageInfo>();
            IsvDevicesList = isv ?? new List<IsvDevice>();
        }
    }

    /// <summary>
    /// The last scan's outcome for one catalog type, reused while the catalog, the check and the day window are the same and it is young enough.
    /// </summary>
    public class ApplicabilityCache
    {
        /// <summary>
        /// How long an outcome is reused.
        /// </summary>
        public static readonly TimeSpan Lifetime = TimeSpan.FromDays(1);

        private static readonly ILog _Logger = LogManager.GetLogger(typeof(ApplicabilityCache));

        /// <summary>
        /// A single lock covers the data, key and timestamp together, so a reader never sees a
        /// SetData that is only half done.
        /// </summary>
        private readonly object _Lock = new object();
        private ApplicabilityCacheData _Data;
        private string _CacheKey;
        /// <summary>
        /// This is the UTC time of the last SetData, and the lifetime is counted from it.
        /// </summary>
        private DateTime _Stored;

        public bool IsEmpty
        {
            get
            {
                lock (_Lock)
                {
                    return _Data == null;
                }
            }
        }

        public bool IsEmptyExpiredOrDirty(ApplicabilityCacheConfig config, CatalogInfo catalogInfo, string numberOfDays)
        {
            lock (_Lock)
            {
                // The checks run in order and the first match is reported; for example, an outcome
                // stored 30 hours ago whose catalog also changed reports "expired". A null
                // catalogInfo or config compares as null, which marks the cache dirty unless the
                // stored value is null too. The day window is compared as a string, so "7" and
                // "07" differ.
                string reason = _Data == null ? "empty"
                    : DateTime.UtcNow - _Stored > Lifetime ? "expired"
                    : _Data.CatalogChecksum != catalogInfo?.CatalogFileHash ? "catalog changed"
                    : _CacheKey != config?.LegacyDcuConfig?.CacheKey ? "check changed"
                    : _Data.NumberOfDays != numberOfDays ? "day window changed"
                    : null;
                _Logger.Info(string.Format("Applicability cache: {0}", reason ?? "valid"));
                // True means the caller must scan again; false means GetData can be reused.
                return reason != null;
            }
        }

        public ApplicabilityCacheData GetData()
        {
            lock (_Lock)
            {
                return _Data;
            }
        }

        public void SetData(ApplicabilityCacheConfig config, ApplicabilityCacheData data)
        {
            lock (_Lock)
            {
                _Data = data;
                _CacheKey = config?.LegacyDcuConfig?.CacheKey;
                // The timestamp is taken when the outcome is stored, not when the scan started.
                _Stored = DateTime.UtcNow;
            }
        }

        public void ClearCache()
        {
            lock (_Lock)
            {
                // Only the data is cleared; the key and timestamp remain, but null data alone
                // already makes the checks report "empty".
                _Data = null;
            }
        }
    }

    public static class ApplicabilityCachesManager
    {
        /// <summary>
        /// Both caches are created once, when the class is first used, and the dictionary is never
        /// changed afterwards.
        /// </summary>
        private static readonly Dictionary<CacheCatalogType, ApplicabilityCache> _Caches = new Dictionary<CacheCatalogType, ApplicabilityCache>
        {
            { CacheCatalogType.Pdk, new ApplicabilityCache() },
            { CacheCatalogType.Isv, new ApplicabilityCache() },
        };

        /// <summary>
        /// A catalog type without an entry throws KeyNotFoundException.
        /// </summary>
        public static ApplicabilityCache GetCacheInstance(CacheCatalogType catalogType) => _Caches[catalogType];
    }
}
