using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.DCF.UA.Bradbury.API.Interfaces;
using Torritix.DCF.UA.Bradbury.API.Models;
using Torritix.DCF.UA.Bradbury.API.Plugin.Proxy;
using Torritix.Obviria.Update.Operations.Domain;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Torritix.DCF.UA.Bradbury.API.Plugin
{
    /// <summary>
    /// Bradbury Client APIs Plugin API class.
    /// </summary>
    [PluginInfo(Id = PLUGIN_ID, Name = PLUGIN_NAME, Version = PLUGIN_VERSION)]
    [Descriptor(Description = PLUGIN_DESCRIPTION)]
    [Publisher(Name = PUBLISHER_COMPANY, Website = PUBLISHER_WEBSITE, Support = PUBLISHER_SUPPORT)]
    [PublishedInterface(typeof(IBradburyAPIs))]

    public class BradburyAPIPlugin : IBradburyAPIs
    {
        private const string PLUGIN_NAME = "BradburyAPIPlugin";
        private const string PLUGIN_VERSION = "1.0.0";
        private const string PLUGIN_ID = "{CCF985CD-2AAA-4048-94D9-BA515206DD0F}";
        private const string PLUGIN_DESCRIPTION = "Bradbury Update Client APIs Plugin";
        private const string PUBLISHER_COMPANY = "Torritix";
        private const string PUBLISHER_WEBSITE = "https://www.torritix.example/";
        private const string PUBLISHER_SUPPORT = "Torritix support";

        public event EventHandler<OperationProgressChangedEventArgs> RaiseProgressChangedEvent
        {
            add
            {
                lock (_ProgressEventLock)
                {
                    _RaiseProgressChangedEvent += value;
                }
            }
            remove
            {
                lock (_ProgressEventLock)
                {
                    _RaiseProgressChangedEvent -= value;
                }
            }
        }
        public event EventHandler CatalogChangedEvent;
        public event EventHandler<SelfUpdateNotificationInfo> SelfUpdateNotification;

        private event EventHandler<OperationProgressChangedEventArgs> _RaiseProgressChangedEvent;
        private readonly object _ProgressEventLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="BradburyAPIPlugin"/> class.
        /// </summary>
        /// <param name="agent">The agent.</param>
        public BradburyAPIPlugin(IAgent agent)
        {
            agent.CreateLog(PLUGIN_NAME).Info("BradburyAPIPlugin - Constructed");
            BradburyOperations.RaiseProgressChangedEventProxy += BradburyOperations_RaiseProgressChangedEvent;
            BradburyOperations.CatalogChangedEventProxy += BradburyOperations_CatalogChangedEventHandler;
            BradburyOperations.SelfUpdateNotificationEventProxy += BradburyOperation_SelfUpdateNotificationInfoEventHandler;
        }

        private void BradburyOperations_RaiseProgressChangedEvent(object sender, OperationProgressChangedEventArgs e)
        {
            lock (_ProgressEventLock)
            {
                _RaiseProgressChangedEvent?.Invoke(this, e);
            }
        }
        private void BradburyOperations_CatalogChangedEventHandler(object sender, EventArgs e)
        {
            CatalogChangedEvent?.Invoke(this, e);
        }
        private void BradburyOperation_SelfUpdateNotificationInfoEventHandler(object sender, SelfUpdateNotificationInfo e)
        {
            SelfUpdateNotification?.Invoke(this, e);
        }

        /// <summary>
        /// Gets the agent plugin information.
        /// </summary>
        /// <returns>return the plugin information</returns>
        public AgentPluginInfo GetAgentPluginInfo()
        {
            return new AgentPluginInfo
            {
                PluginName = PLUGIN_NAME,
                PluginGuid = new Guid(PLUGIN_ID),
                PluginVersion = PLUGIN_VERSION,
                PluginApiVersion = PLUGIN_VERSION,
                PluginDescription = PLUGIN_DESCRIPTION
            };
        }

        #region IBradburyAPIs

        /// <summary>
        /// To Check if 360 Service in idle state
        /// </summary>
        /// <returns>return the Service state</returns>
        public Task<CurrentProgressInfo> CheckServiceStateAsync()
        {
            return BradburyOperations.CheckServiceStateAsync();
        }
        /// <summary>
        /// Gets the applicable driver updates asynchronous.
        /// </summary>
        /// <param name="clientRequestID">The client request identifier.</param>
        /// <param name="appinfo">The application information.</param>
        /// <param name="proxyCredentials">The proxy credentials.</param>
        /// <param name="catalogLocation">The catalog location.</param>
        /// <param name="extendedParameters">The extended parameters.</param>
        /// <returns>
        /// Task of GetApplicableUpdatesAsync
        /// </returns>
        public async Task GetApplicableUpdatesDataAsync(string clientRequestID, ApplicationInfo appinfo, ProxyInfo proxyCredentials = null, Uri catalogLocation = null, Dictionary<string, object> extendedParameters = null)
        {
            if (BradburyOperations.GetApplicableUpdatesDataAsyncPrecheck(clientRequestID, appinfo, proxyCredentials, catalogLocation, extendedParameters))
            {
                await BradburyOperations.GetApplicableUpdatesDataAsync(clientRequestID, appinfo, proxyCredentials, catalogLocation, extendedParameters);
            }
        }
        /// <summary>
        /// Applies the driver updates asynchronous.
        /// </summary>
        /// <param name="clientRequestID">The client request identifier.</param>
        /// <param name="appinfo">The application information.</param>
        /// <param name="updateComponents">The update components.</param>
        /// <param name="proxyCredentials">The proxy credentials.</param>
        /// <param name="catalogLocation">The catalog location.</param>
        /// <param name="extendedParameters">The extended parameters.</param>
        /// <returns>
        /// Task of ApplyUpdatesAsync
        /// </returns>
        public async Task ApplyUpdatesAsync(string clientRequestID, ApplicationInfo appinfo, List<TorritixUpdatePackageInfo> updateComponents, ProxyInfo proxyCredentials = null, Uri catalogLocation = null, Dictionary<string, object> extendedParameters = null)
        {
            if (BradburyOperations.ApplyUpdatesAsyncPrecheck(clientRequestID, appinfo, updateComponents, proxyCredentials, catalogLocation, extendedParameters))
            {
                await BradburyOperations.ApplyUpdatesAsync(clientRequestID, appinfo, updateComponents, proxyCredentials, catalogLocation, extendedParameters);
            }
        }
        /// <summary>
        /// Download the driver updates asynchronous.
        /// </summary>
        /// <param name="clientRequestID">The client request identifier.</param>
        /// <param name="appinfo">The application information.</param>
        /// <param name="updateComponents">The update components.</param>
        /// <param name="proxyCredentials">The proxy credentials.</param>
        /// <param name="catalogLocation">The catalog location.</param>
        /// <param name="extendedParameters">The extended parameters.</param>
        /// <returns>
        /// Task of DownloadUpdatesAsync
        /// </returns>
        public async Task DownloadUpdatesAsync(string clientRequestID, ApplicationInfo appinfo, List<TorritixUpdatePackageInfo> updateComponents, ProxyInfo proxyCredentials = null, Uri catalogLocation = null, Dictionary<string, object> extendedParameters = null)
        {
            if (BradburyOperations.DownloadUpdatesAsyncPrecheck(clientRequestID, appinfo, updateComponents, proxyCredentials, catalogLocation, extendedParameters))
            {
                await BradburyOperations.DownloadUpdatesAsync(clientRequestID, appinfo, updateComponents, proxyCredentials, catalogLocation, extendedParameters);
            }
        }

        /// <summary>
        /// Gets the last checked for update.
        /// </summary>
        /// <param name="clientRequestID">The client request identifier.</param>
        /// <param name="appinfo">The application information.</param>
        /// <returns>
        /// Task of GetLastCheckForUpdate
        /// </returns>
        public Task<DateTime> GetLastCheckForUpdateAsync(string clientRequestID, ApplicationInfo appinfo)
        {
            return BradburyOperations.GetLastCheckForUpdate(clientRequestID, appinfo);
        }
        /// <summary>
        /// Gets the installed component list.
        /// </summary>
        /// <param name="clientRequestID">The client request identifier.</param>
        /// <param name="appinfo">The application information.</param>
        /// <returns>
        /// GetInstalledComponentListAsync
        /// </returns>
        public Task<List<string>> GetInstalledComponentListAsync(string clientRequestID, ApplicationInfo appinfo)
        {
            return BradburyOperations.GetInstalledComponentList(clientRequestID, appinfo);
        }
        /// <summary>
        /// Cancels the operation.
        /// </summary>
        /// <param name="clientRequestID">The client request identifier.</param>
        /// <param name="appinfo">The application information.</param>
        /// <returns>
        /// Task of CancelCurrentOperation
        /// </returns>
        public Task CancelCurrentOperationAsync(string clientRequestID, ApplicationInfo appinfo)
        {
            return BradburyOperations.CancelCurrentOperation(clientRequestID, appinfo);
        }
        /// <summary>
        /// Registers for self update.
        /// </summary>
        /// <param name="clientRequestID">The client request identifier.</param>
        /// <param name="appinfo">The application information.</param>
        /// <param name="client">The client.</param>
        /// <returns>
        /// Task of RegisterForSelfUpdate
        /// </returns>
        public Task<bool> RegisterForSelfUpdate(string clientRequestID, ApplicationInfo appinfo, SelfUpdateClient client)
        {
            return BradburyOperations.RegisterForSelfUpdate(clientRequestID, appinfo, client);
        }
        /// <summary>
        /// Unregisters from self update.
        /// </summary>
        /// <param name="clientRequestID">The client request identifier.</param>
        /// <param name="appinfo">The application information.</param>
        /// <param name="componentId">The component identifier.</param>
        /// <returns>
        /// Task of UnRegisterForSelfUpdate
        /// </returns>
        public Task<bool> UnRegisterForSelfUpdate(string clientRequestID, ApplicationInfo appinfo, string componentId)
        {
            return BradburyOperations.UnRegisterForSelfUpdate(clientRequestID, appinfo, componentId);
        }
        /// <summary>
        /// Called when [start plugin].
        /// </summary>
        public void OnStartPlugin()
        {
        }

        /// <summary>
        /// Called when [stop plugin].
        /// </summary>
        public void OnStopPlugin()
        {
            BradburyOperations.RaiseProgressChangedEventProxy -= BradburyOperations_RaiseProgressChangedEvent;
            BradburyOperations.CatalogChangedEventProxy -= BradburyOperations_CatalogChangedEventHandler;
            BradburyOperations.SelfUpdateNotificationEventProxy -= BradburyOperation_SelfUpdateNotificationInfoEventHandler;
        }

        #endregion
    }
}
