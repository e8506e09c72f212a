using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Newtonsoft.Json;

using Torritix.Obviria.Logger;
using Torritix.Obviria.ServiceShell.Configuration;

namespace Torritix.Obviria.Update.Operations.Domain
{
    /// <summary>
    /// The packages waiting to be installed (after a reboot, or self-updates queued for the next run).
    /// </summary>
    public class PendingInstallUpdateData
    {
        public ApplicationInfo ApplicationInfo { get; set; }

        public Uri CatalogUri { get; set; }

        public List<TorritixUpdatePackageInfo> PendingInstallUpdates { get; set; } = new List<TorritixUpdatePackageInfo>();
    }

    /// <summary>
    /// Keeps <see cref="PendingInstallUpdateData"/> in the service's records.
    /// </summary>
    public static class PersistentPendingInstallUpdate
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(PersistentPendingInstallUpdate));

        public static bool IsEmpty => !(Get()?.PendingInstallUpdates?.Count > 0);

        /// <summary>
        /// The pending packages, null when none were recorded.
        /// </summary>
        public static PendingInstallUpdateData Get()
        {
            var json = (string)ServiceCfg.Records.PendingInstallUpdates;
            return string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<PendingInstallUpdateData>(json);
        }

        /// <summary>
        /// Replaces the record with <paramref name="packages"/> for <paramref name="applicationInfo"/>.
        /// </summary>
        public static void Reset(ApplicationInfo applicationInfo, IEnumerable<TorritixUpdatePackageInfo> packages, Uri catalogUri)
        {
            Save(new PendingInstallUpdateData { ApplicationInfo = applicationInfo, CatalogUri = catalogUri, PendingInstallUpdates = packages.ToList() });
        }

        /// <summary>
        /// Adds the packages whose release ids are not pending yet.
        /// </summary>
        public static void Update(IEnumerable<TorritixUpdatePackageInfo> packages, Uri catalogUri)
        {
            var data = Get() ?? new PendingInstallUpdateData();
            data.CatalogUri = catalogUri ?? data.CatalogUri;
            data.PendingInstallUpdates.AddRange(packages.Where(package =>
                !data.PendingInstallUpdates.Any(pending => pending.ReleaseId == package.ReleaseId)));
            Save(data);
        }

        public static void Remove(IEnumerable<TorritixUpdatePackageInfo> packages)
        {
            var data = Get();
            if (data == null)
            {
                return;
            }

            var releaseIds = new HashSet<string>(packages.Select(package => package.ReleaseId));
            data.PendingInstallUpdates.RemoveAll(pending => releaseIds.Contains(pending.ReleaseId));
            Save(data);
        }

        private static void Save(PendingInstallUpdateData data)
        {
            _Logger.Info(string.Format("Pending installs [{0}]", string.Join(",", data.PendingInstallUpdates.Select(package => package.ReleaseId))));
            ServiceCfg.Records.PendingInstallUpdates = JsonConvert.SerializeObject(data);
        }
    }

    /// <summary>
    /// The last install attempt of each release id, so that installed updates are not offered again and failed ones can be retried.
    /// </summary>
    public static class IgnoreList
    {
        private sealed class InstallRecord
        {
            public bool Success { get; set; }

            public DateTime Date { get; set; }

            public int ExitCode { get; set; }
        }

        public static void RememberInstalledUpdate(string releaseId, bool success, DateTime date, int exitCode = 0)
        {
            var records = Load();
            records[releaseId] = new InstallRecord { Success = success, Date = date, ExitCode = exitCode };
            ServiceCfg.Records.InstalledUpdates = JsonConvert.SerializeObject(records);
        }

        public static bool CheckIfUpdatePreviouslySucceeded(string releaseId)
        {
            return Load().TryGetValue(releaseId, out var record) && record.Success;
        }

        /// <summary>
        /// The packages whose last install failed; with <paramref name="includeNeverAttempted"/> also those never tried.
        /// </summary>
        public static List<TorritixUpdatePackageInfo> GetUpdatesApplicableForRetry(List<TorritixUpdatePackageInfo> failedPackages, bool includeNeverAttempted)
        {
            var records = Load();
            return (failedPackages ?? new List<TorritixUpdatePackageInfo>()).Where(package => records.TryGetValue(package.ReleaseId, out var record) ?
                !record.Success : includeNeverAttempted).ToList();
        }

        /// <summary>
        /// The release ids whose last install succeeded.
        /// </summary>
        public static List<string> GetInstalledReleaseIds()
        {
            return Load().Where(record => record.Value.Success).Select(record => record.Key).ToList();
        }

        private static Dictionary<string, InstallRecord> Load()
        {
            var json = (string)ServiceCfg.Records.InstalledUpdates;
            return string.IsNullOrEmpty(json) ? new Dictionary<string, InstallRecord>() : JsonConvert.DeserializeObject<Dictionary<string, InstallRecord>>(json);
        }
    }

    public class SelfUpdateData
    {
        public List<SelfUpdateInfo> SelfUpdatePackages { get; set; } = new List<SelfUpdateInfo>();
    }

    /// <summary>
    /// The self-update packages being installed, kept across the service's restart for their telemetry.
    /// </summary>
    public static class SelfUpdateDataOperations
    {
        public static void Update(List<SelfUpdateInfo> packages)
        {
            var data = Get() ?? new SelfUpdateData();
            data.SelfUpdatePackages.RemoveAll(item => packages.Any(package => package.ReleaseId == item.ReleaseId));
            data.SelfUpdatePackages.AddRange(packages);
            ServiceCfg.Records.SelfUpdateData = JsonConvert.SerializeObject(data);
        }

        /// <summary>
        /// The recorded packages, null when there are none.
        /// </summary>
        public static SelfUpdateData Get()
        {
            var json = (string)ServiceCfg.Records.SelfUpdateData;
            return string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<SelfUpdateData>(json);
        }

        public static void Clear()
        {
            ServiceCfg.Records.SelfUpdateData = Torritix.Obviria.Configuration.ConfigValue<string>.Default;
        }
    }

    /// <summary>
    /// The best known configuration (BKC): how many of its updates are installed, and which are not.
    /// </summary>
    public static class BkcOperations
    {
        /// <summary>
        /// The percentage, as text, of the BKC updates among the applicable, up-to-date and failed ones that are up to date.
        /// </summary>
        public static string CalculatePenetrationRate(List<TorritixUpdatePackageInfo> applicableUpdates, List<string> upToDateUpdates, List<string> failedUpdates)
        {
            return CalculatePenetrationRate(applicableUpdates, upToDateUpdates, failedUpdates, new List<TorritixUpdatePackageInfo>());
        }

        /// <summary>
        /// As the scan's rate, with <paramref name="installedUpdates"/> (among the applicable ones) counted as up to date.
        /// </summary>
        public static string CalculatePenetrationRate(List<TorritixUpdatePackageInfo> applicableUpdates, List<string> upToDateUpdates, List<string> failedUpdates,
            List<TorritixUpdatePackageInfo> installedUpdates)
        {
            Func<List<string>, int> countBkc = list => (list ?? new List<string>())
                .Count(json => JsonConvert.DeserializeObject<TorritixUpdatePackageInfo>(json).IsBkcSupportedPackage());
            var upToDate = countBkc(upToDateUpdates) + (installedUpdates ?? new List<TorritixUpdatePackageInfo>()).Count(package => package.IsBkcSupportedPackage());
            var total = countBkc(upToDateUpdates) + countBkc(failedUpdates) + (applicableUpdates ?? new List<TorritixUpdatePackageInfo>()).Count(package => package.IsBkcSupportedPackage());

            return total == 0 ? "100" : (100.0 * upToDate / total).ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Records the release ids of the BKC updates not installed and publishes them and the rate through WMI.
        /// </summary>
        public static void WriteNotInstalledUpdatesToBkcReg(List<TorritixUpdatePackageInfo> notInstalledUpdates)
        {
            var releaseIds = notInstalledUpdates.Select(package => package.ReleaseId).Distinct().ToArray();
            ServiceCfg.BestKnownCfg.NotInstalledUpdates = releaseIds;
            PlatformUpdateEventsProvider.Update_NonComplianceListWmiClass(string.Join(",", releaseIds));
            PlatformUpdateEventsProvider.Update_PenetrationRateWmiClass(ServiceCfg.BestKnownCfg.PenetrationRate);
        }
    }

    public static class BkcList
    {
        public static void RemoveBkcPenerationRateHistory()
        {
            ServiceCfg.BestKnownCfg.PenetrationRate = Torritix.Obviria.Configuration.ConfigValue<string>.Default;
        }

        public static void RemoveAllBkcHistory()
        {
            ServiceCfg.BestKnownCfg.NotInstalledUpdates = null;
        }
    }

    /// <summary>
    /// The service itself as a client application, for the events it schedules for itself.
    /// </summary>
    public static class ClientApplicationInfo
    {
        public const string NAME = "Torritix Client Management Service";

        public static ApplicationInfo GetAppInfo()
        {
            return new ApplicationInfo
            {
                Name = NAME,
                Identifier = NAME,
                Version = typeof(ClientApplicationInfo).Assembly.GetName().Version.ToString(),
            };
        }
    }
}
