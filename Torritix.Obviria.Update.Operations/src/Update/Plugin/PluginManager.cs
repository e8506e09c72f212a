/*
 * Finds and instantiates plugin types in the DLLs of a group's folder, and wraps each instance in
 * a PluginHood. Each hood gets a PluginContext rooted at the plugin's own folder under the
 * service's plugin download path. LoadAsync and UnloadAsync each run on the thread pool, and each
 * replaces the manager's list as a whole, so readers see either the old list or the new one. Load
 * errors are logged per file, and only cancellation stops the scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using Torritix.Obviria.FrameworkCore.Utility;
using Torritix.Obviria.Logger;
using Torritix.Obviria.Update.Custom;

namespace Torritix.Obviria.Update.Plugin
{
    /// <summary>
    /// Global plugins come with the service; local ones are found for the scan.
    /// </summary>
    public enum PluginGroup
    {
        Global,
        Local,
    }

    /// <summary>
    /// A loaded plugin with the context the service hosts it in.
    /// </summary>
    public class PluginHood
    {
        public ICustomPlugin Plugin { get; }

        public PluginContext PluginContext { get; }

        public PluginHood(ICustomPlugin plugin, PluginContext pluginContext)
        {
            Plugin = plugin;
            PluginContext = pluginContext;
        }
    }

    /// <summary>
    /// Reports progress to its handlers on the reporting thread.
    /// </summary>
    public class MarshalProgress<T> : IProgress<T>
    {
        public event EventHandler<T> ProgressChanged;

        public void Report(T value)
        {
            // Handlers run synchronously on whatever thread calls Report. With no subscribers the
            // call does nothing.
            ProgressChanged?.Invoke(this, value);
        }
    }

    /// <summary>
    /// Loads the plugins of one group from its folder, one <see cref="PluginHood"/> per plugin type.
    /// </summary>
    public class PluginManager
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(PluginManager));

        private List<PluginHood> _PluginHoodList = new List<PluginHood>();

        public PluginGroup Group { get; }

        public IReadOnlyList<PluginHood> PluginHoodList => _PluginHoodList;

        public PluginManager(PluginGroup group)
        {
            Group = group;
        }

        /// <summary>
        /// The folder the group's plugin assemblies are loaded from.
        /// </summary>
        public static string GetPluginDirectory(PluginGroup group)
        {
            return Path.Combine(FilePathUtility.UpdateServiceFullPath, group == PluginGroup.Global ? "Plugins" : "LocalPlugins");
        }

        public Task LoadAsync(CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                var directory = GetPluginDirectory(Group);
                var downloadFolder = UserSettings.Configuration.Settings.General.ServiceUniquePluginDownloadPath(out _);
                var hoods = new List<PluginHood>();
                // A missing folder gives an empty scan, which still replaces any list already
                // loaded.
                foreach (var file in Directory.Exists(directory) ? Directory.GetFiles(directory, "*.dll") : new string[0])
                {
                    // This is checked only between files. The exception passes the catch filter
                    // below, so the task ends canceled and the previous list is kept.
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        // Interfaces report IsAbstract, so ICustomPlugin itself is excluded. If a
                        // later type in the same file fails to construct, the catch skips the rest
                        // of that file, but hoods already added from it stay.
                        foreach (var type in Assembly.LoadFrom(file).GetTypes().Where(type => typeof(ICustomPlugin).IsAssignableFrom(type) && !type.IsAbstract))
                        {
                            var plugin = (ICustomPlugin)Activator.CreateInstance(type);
                            hoods.Add(new PluginHood(plugin, new PluginContext(Path.Combine(downloadFolder, plugin.UniqueID.ToString("N")))));
                            _Logger.Info(string.Format("Loaded {0} plugin {1} [{2}] from '{3}'", Group, type.FullName, plugin.UniqueID, file));
                        }
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        _Logger.Error(string.Format("Unable to load plugins from '{0}'", file), ex);
                    }
                }
                // The list is assigned once after the scan rather than filled in place, so
                // PluginHoodList never exposes a half-built list.
                _PluginHoodList = hoods;
            }, cancellationToken);
        }

        public Task UnloadAsync()
        {
            return Task.Run(() =>
            {
                // Only plugins that implement IDisposable are disposed. A throw from Dispose
                // faults the task before the list is cleared.
                foreach (var hood in _PluginHoodList)
                {
                    (hood.Plugin as IDisposable)?.Dispose();
                }
                _PluginHoodList = new List<PluginHood>();
                _Logger.Info(string.Format("Unloaded the {0} plugins", Group));
            });
        }
    }
}
