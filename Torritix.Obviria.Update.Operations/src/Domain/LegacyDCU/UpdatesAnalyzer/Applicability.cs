/*
 * Holds the logger and plugin category shared by both parts of Applicability. It also turns the
 * download requests of loaded plugins into packages. GetPluginUpdates evaluates each plugin,
 * points each requested file into that plugin's download folder, and emits one package per group.
 * The request dictionary it returns is keyed by plugin id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Torritix.Obviria.Logger;
using Torritix.Obviria.Update.Plugin;

namespace Torritix.Obviria.Update.Operations.Domain.LegacyDCU.UpdatesAnalyzer
{
    /// <summary>
    /// Decides which updates apply to this machine.
    /// </summary>
    public static partial class Applicability
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(Applicability));

        /// <summary>
        /// One shared instance is assigned to every plugin package.
        /// </summary>
        private static readonly Category PluginCategory = new Category("Plugin");

        /// <summary>
        /// Asks each loaded plugin (global first, each plugin once) which files it needs: one package per requested group, with the
        /// requests by plugin id in <paramref name="pluginRequestInfo"/>.
        /// </summary>
        public static List<TorritixUpdatePackageInfo> GetPluginUpdates(PluginManager globalPluginManager, PluginManager localPluginManager, string applicationId,
            ProxyInfo proxyInfo, CancellationToken cancellationToken, out Dictionary<Guid, ComponentRequestInfo> pluginRequestInfo)
        {
            var packages = new List<TorritixUpdatePackageInfo>();
            var requests = new Dictionary<Guid, ComponentRequestInfo>();
            // The out parameter refers to the same dictionary the loop fills, so it ends up
            // holding every recorded request.
            pluginRequestInfo = requests;
            // Global plugins come first, and a null manager contributes no plugins.
            var hoods = (globalPluginManager?.PluginHoodList ?? new List<PluginHood>()).Concat(localPluginManager?.PluginHoodList ?? new List<PluginHood>());
            // The filter runs lazily as each plugin is reached, so a plugin id already recorded is
            // skipped. A plugin that failed or returned null is not recorded, so a later copy of
            // it is evaluated again.
            foreach (var hood in hoods.Where(hood => !requests.ContainsKey(hood.Plugin.UniqueID)))
            {
                // Cancellation is checked before each plugin, and it propagates rather than being
                // logged.
                cancellationToken.ThrowIfCancellationRequested();
                ComponentRequestInfo request;
                try
                {
                    request = hood.Plugin.EvaluateAsync(hood.PluginContext, cancellationToken).GetAwaiter().GetResult();
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    // Any other failure skips only this plugin; the rest are still asked.
                    _Logger.Error(string.Format("[{0}] Plugin {1} could not be evaluated", applicationId, hood.Plugin.UniqueID), ex);
                    continue;
                }
                // A null request means the plugin needs nothing, and the plugin is not recorded.
                if (request == null)
                {
                    continue;
                }

                foreach (var item in request.GroupList.SelectMany(group => group.RequestItemList))
                {
                    // A null file name leaves the path as the download folder itself.
                    item.FilePathName = System.IO.Path.Combine(hood.PluginContext.DownloadFolder, item.FileName ?? string.Empty);
                }
                requests[hood.Plugin.UniqueID] = request;
                // Each group's FileSize sums its items, but DownloadUri comes from the first item
                // only. ReleaseDate is the time of evaluation, so it differs on every call.
                packages.AddRange(request.GroupList.Select(group => new TorritixUpdatePackageInfo
                {
                    Identifier = group.UniqueID,
                    ReleaseId = group.ReleaseId,
                    Name = group.Name,
                    Description = group.Description,
                    VendorVersion = group.Version,
                    ComponentType = ComponentType.Application,
                    Category = PluginCategory,
                    PluginId = hood.Plugin.UniqueID,
                    FileSize = group.RequestItemList.Sum(item => item.FileSize),
                    DownloadUri = group.RequestItemList.FirstOrDefault()?.RequestUri,
                    ReleaseDate = DateTime.Now,
                }));
                _Logger.Info(string.Format("[{0}] Plugin {1} requests {2} group(s)", applicationId, hood.Plugin.UniqueID, request.GroupList.Count));
            }
            return packages;
        }
    }
}
