using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Torritix.Client.Framework.Common;
using Torritix.DCF.UA.Bradbury.API.Models;
using Torritix.Obviria.Update.Operations.Domain;

namespace Torritix.DCF.UA.Bradbury.API.Interfaces
{
    /// <summary>
    /// The update service's API as the Client Framework agent publishes it to client applications.
    /// </summary>
    public interface IBradburyAPIs
    {
        /// <summary>
        /// Each progress change of the running operation; the last one carries its result.
        /// </summary>
        event EventHandler<OperationProgressChangedEventArgs> RaiseProgressChangedEvent;

        /// <summary>
        /// A scan found a catalog that differs from the one the last scan used.
        /// </summary>
        event EventHandler CatalogChangedEvent;

        /// <summary>
        /// An update of a registered application's component is available.
        /// </summary>
        event EventHandler<SelfUpdateNotificationInfo> SelfUpdateNotification;

        AgentPluginInfo GetAgentPluginInfo();

        Task<CurrentProgressInfo> CheckServiceStateAsync();

        Task GetApplicableUpdatesDataAsync(string clientRequestID, ApplicationInfo appinfo, ProxyInfo proxyCredentials = null, Uri catalogLocation = null, Dictionary<string, object> extendedParameters = null);

        Task ApplyUpdatesAsync(string clientRequestID, ApplicationInfo appinfo, List<TorritixUpdatePackageInfo> updateComponents, ProxyInfo proxyCredentials = null, Uri catalogLocation = null, Dictionary<string, object> extendedParameters = null);

        Task DownloadUpdatesAsync(string clientRequestID, ApplicationInfo appinfo, List<TorritixUpdatePackageInfo> updateComponents, ProxyInfo proxyCredentials = null, Uri catalogLocation = null, Dictionary<string, object> extendedParameters = null);

        Task<DateTime> GetLastCheckForUpdateAsync(string clientRequestID, ApplicationInfo appinfo);

        Task<List<string>> GetInstalledComponentListAsync(string clientRequestID, ApplicationInfo appinfo);

        Task CancelCurrentOperationAsync(string clientRequestID, ApplicationInfo appinfo);

        Task<bool> RegisterForSelfUpdate(string clientRequestID, ApplicationInfo appinfo, SelfUpdateClient client);

        Task<bool> UnRegisterForSelfUpdate(string clientRequestID, ApplicationInfo appinfo, string componentId);

        void OnStartPlugin();

        void OnStopPlugin();
    }
}
