/*
 * Registers top-level static classes with a default provider and optional extended providers keyed
 * by type, and builds ConfigHandler instances wired to them. GetHandler walks up the declaring
 * types to a registered class, creates the handler, runs the caller's callback and only then
 * assigns the providers. FindHandler caches, per type, the value of that type's static
 * ConfigHandler field. Configure must come before GetHandler for a class tree. The other
 * operations look up a registered class and make the same call on the default provider and on each
 * extended provider, combining their boolean results.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

using System.Runtime.CompilerServices;

using Torritix.Obviria.Configuration.Provider;
using Torritix.Obviria.Configuration.Transform;

namespace Torritix.Obviria.Configuration
{
    public static class ConfigManager
    {
        /// <summary>
        /// Holds only the top-level classes passed to Configure; nested types reach their entry
        /// through GetHandler's DeclaringType walk.
        /// </summary>
        private static readonly Dictionary<Type, ConfigHandlerInfo> _TypeToConfigHandlerInfoMap;
        private sealed class ConfigHandlerInfo
        {
            public ConfigProvider DefaultConfigProvider { get; }

            public Dictionary<Type, ConfigProvider> ExtendedConfigProviders { get; }

            public bool SkipRootHandlerName { get; }

            public ConfigHandlerInfo(ConfigProvider configProvider, bool skipRootHandlerName, Dictionary<Type, ConfigProvider> extendedConfigProviders)
            {
                DefaultConfigProvider = configProvider;
                SkipRootHandlerName = skipRootHandlerName;
                ExtendedConfigProviders = extendedConfigProviders;
            }
        }

        static ConfigManager()
        {
            _TypeToConfigHandlerInfoMap = new Dictionary<Type, ConfigHandlerInfo>();
        }

        private static readonly ConcurrentDictionary<Type, ConfigHandler> _TypeToConfigHandlerMap = new ConcurrentDictionary<Type, ConfigHandler>();

        /// <summary>
        /// Returns the type's one static field of type ConfigHandler, or null when there is none;
        /// more than one such field makes SingleOrDefault throw. The result, null included, is
        /// cached per type.
        /// </summary>
        internal static ConfigHandler FindHandler(Type containerType)
        {
            return _TypeToConfigHandlerMap.GetOrAdd(containerType, key =>
                (ConfigHandler)key.GetTypeInfo().DeclaredFields.SingleOrDefault(field => field.FieldType == typeof(ConfigHandler))?.GetValue(null));
        }

        /// <summary>
        /// Example: for Settings.Ui.Colors with Settings configured, the loop checks Colors, Ui and
        /// then Settings, and uses the Settings entry. If no type in the chain is registered, the
        /// method throws.
        /// </summary>
        public static ConfigHandler GetHandler(Type containerType, String nameOverride = null, Action<ConfigHandler> onInitialized = null)
        {
            Type scopeType = containerType;
            do
            {
                ConfigHandlerInfo handlerInfo;
                if(_TypeToConfigHandlerInfoMap.TryGetValue(scopeType, out handlerInfo))                  
                {
                    var handler = new ConfigHandler(containerType, nameOverride, handlerInfo.SkipRootHandlerName);
                    onInitialized?.Invoke(handler);
                    handler?.SetConfigProvider(handlerInfo.DefaultConfigProvider, handlerInfo.ExtendedConfigProviders);
                    return handler;
                }
            } while ((scopeType = scopeType.DeclaringType) != null);
            
            throw new InvalidOperationException("Cannot access settings before settings have been initialized");
        }
        
        /// <summary>
        /// wasGood starts from the default provider, where a null provider counts as false, and is
        /// ANDed with each extended provider. Because &amp; does not short-circuit, every provider
        /// is called even after a failure. Example: default true and one extended false gives
        /// false. An unregistered type returns false.
        /// </summary>
        public static bool CreateWritableView(Type containerType)
        {
            if (_TypeToConfigHandlerInfoMap.TryGetValue(containerType, out var handlerInfo))
            {
                bool wasGood = handlerInfo.DefaultConfigProvider?.CreateWritableView() == true;

                foreach (var extConfigProvider in handlerInfo.ExtendedConfigProviders ?? new Dictionary<Type, ConfigProvider>())
                {
                    wasGood &= extConfigProvider.Value?.CreateWritableView() == true;
                }

                return wasGood;
            }

            return false;
        }

        public static void PersistDirtyViewItems(Type containerType)
        {
            if (_TypeToConfigHandlerInfoMap.TryGetValue(containerType, out var handlerInfo))
            {
                handlerInfo.DefaultConfigProvider?.PersistDirtyViewItems();

                foreach (var extConfigProvider in handlerInfo.ExtendedConfigProviders ?? new Dictionary<Type, ConfigProvider>())
                {
                    extConfigProvider.Value?.PersistDirtyViewItems();
                }
            }
        }

        /// <summary>
        /// The result combines the same way as CreateWritableView; owner defaults to the calling
        /// member's name and is passed to each provider.
        /// </summary>
        public static bool CreateCache(Type containerType, bool whenNotExists, [CallerMemberName]String owner = null)
        {
            if (_TypeToConfigHandlerInfoMap.TryGetValue(containerType, out var handlerInfo))
            {
                bool wasGood = handlerInfo.DefaultConfigProvider?.CreateCache(whenNotExists, owner) == true;

                foreach (var extConfigProvider in handlerInfo.ExtendedConfigProviders ?? new Dictionary<Type, ConfigProvider>())
                {
                    wasGood &= extConfigProvider.Value?.CreateCache(whenNotExists, owner) == true;
                }

                return wasGood;
            }

            return false;
        }

        public static bool DeleteCache(Type containerType, [CallerMemberName]String requester = null)
        {
            if (_TypeToConfigHandlerInfoMap.TryGetValue(containerType, out var handlerInfo))
            {
                bool wasGood = handlerInfo.DefaultConfigProvider?.DeleteCache(requester) == true;

                foreach (var extConfigProvider in handlerInfo.ExtendedConfigProviders ?? new Dictionary<Type, ConfigProvider>())
                {
                    wasGood &= extConfigProvider.Value?.DeleteCache(requester) == true;
                }

                return wasGood;
            }

            return false;
        }

        public static void DeleteWritableView(Type containerType)
        {
            if (_TypeToConfigHandlerInfoMap.TryGetValue(containerType, out var handlerInfo))
            {
                handlerInfo.DefaultConfigProvider?.DeleteWritableView();

                foreach (var extConfigProvider in handlerInfo.ExtendedConfigProviders ?? new Dictionary<Type, ConfigProvider>())
                {
                    extConfigProvider.Value?.DeleteWritableView();
                }
            }
        } 
        
        /// <summary>
        /// A static class compiles as abstract and sealed, which is what this check tests. The
        /// entry is stored before OnConfigure runs. A repeat call for a type already registered is
        /// ignored, and its providers are not notified again.
        /// </summary>
        public static void Configure(Type topContainerType, ConfigProvider configProvider, 
            bool skipRootHanlderName = true, Dictionary<Type, ConfigProvider> extendedConfigProviders = null)
        {
            TypeInfo typeInfo = topContainerType.GetTypeInfo();
            if ((typeInfo.IsAbstract && typeInfo.IsSealed) && !topContainerType.IsNested)
            {
                if (_TypeToConfigHandlerInfoMap.ContainsKey(topContainerType) == false)
                {
                    _TypeToConfigHandlerInfoMap[topContainerType] = new ConfigHandlerInfo(configProvider, skipRootHanlderName, extendedConfigProviders);
                    configProvider.OnConfigure(topContainerType);

                    foreach (var extConfigProvider in extendedConfigProviders ?? new Dictionary<Type, ConfigProvider>())
                    {
                        extConfigProvider.Value?.OnConfigure(typeInfo, extConfigProvider.Key);
                    }
                }
            }
            else
            {
                throw new ArgumentException("Top container type must be a not nested static class");
            }
        }

        /// <summary>
        /// Disposes each provider of the entry and removes it, so later GetHandler calls for that
        /// tree throw until Configure runs again.
        /// </summary>
        public static void RemoveConfiguredProvder(Type topContainerType)
        {
            if (_TypeToConfigHandlerInfoMap.TryGetValue(topContainerType, out var handlerInfo))
            {
                handlerInfo.DefaultConfigProvider?.Dispose();

                foreach (var extConfigProvider in handlerInfo.ExtendedConfigProviders ?? new Dictionary<Type, ConfigProvider>())
                {
                    extConfigProvider.Value?.Dispose();
                }

                _TypeToConfigHandlerInfoMap.Remove(topContainerType);
            }
        }

        public static bool ResetAll(Type containerType)
        {
            if (_TypeToConfigHandlerInfoMap.TryGetValue(containerType, out var handlerInfo))
            {
                bool wasGood = handlerInfo.DefaultConfigProvider?.ResetWritableKeys() == true;

                foreach (var extConfigProvider in handlerInfo.ExtendedConfigProviders ?? new Dictionary<Type, ConfigProvider>())
                {
                    wasGood &= extConfigProvider.Value?.ResetWritableKeys() == true;
                }

                return wasGood;
            }

            return false;
        }

        /// <summary>
        /// When the registered default provider supports import/export, it alone exports and its
        /// result is returned. Otherwise, including for unregistered types, the type's own
        /// ConfigHandler exports the tree and the method returns true.
        /// </summary>
        public static bool Export(Type containerType, ConfigExporter configExporter, String version)
        {

            if (_TypeToConfigHandlerInfoMap.TryGetValue(containerType, out var handlerInfo))
            {
                if(handlerInfo.DefaultConfigProvider?.SupportsImportExport == true)
                {
                    return handlerInfo.DefaultConfigProvider?.Export(configExporter, version) == true;
                }
            }

            FindHandler(containerType).Export(configExporter, version);
            return true;
        }

        /// <summary>
        /// With a supporting default provider, every provider imports from the same stream, which
        /// is rewound before each extended provider, and the results are ANDed. Otherwise the
        /// handler imports directly; its version and results are discarded and postImportAction is
        /// not called.
        /// </summary>
        public static bool Import(Type containerType, ConfigImporter configImporter, Action<ReadOnlyDictionary<String, ImportResult>, String> postImportAction)
        {
            if (_TypeToConfigHandlerInfoMap.TryGetValue(containerType, out var handlerInfo) &&
                handlerInfo.DefaultConfigProvider.SupportsImportExport)
            {
                bool wasGood = handlerInfo.DefaultConfigProvider?.Import(configImporter, postImportAction) == true;
                foreach (var extConfigProvider in handlerInfo.ExtendedConfigProviders ?? new Dictionary<Type, ConfigProvider>())
                {
                    configImporter.ResetStream();
                    wasGood &= extConfigProvider.Value?.Import(configImporter, postImportAction) == true;
                }
                return wasGood;
            }
            
            FindHandler(containerType).Import(configImporter, out _);
            return true;
        }

        /// <summary>
        /// Results are ORed, so one provider with unsaved changes makes the answer true. The method
        /// returns false for unregistered types and for default providers without import/export
        /// support.
        /// </summary>
        public static bool HasUnsavedChanges(Type containerType)
        {
            if (_TypeToConfigHandlerInfoMap.TryGetValue(containerType, out var handlerInfo) 
                && handlerInfo.DefaultConfigProvider.SupportsImportExport )
            {
                bool wasGood = handlerInfo.DefaultConfigProvider?.HasUnsavedChanges == true;
                foreach (var extConfigProvider in handlerInfo.ExtendedConfigProviders ?? new Dictionary<Type, ConfigProvider>())
                {
                    wasGood |= extConfigProvider.Value?.HasUnsavedChanges == true;
                }
                return wasGood;
            }

            return false;
        }

        public static void PerformWithSnapshot(Type containerType, Action action)
        {
            if (_TypeToConfigHandlerInfoMap.TryGetValue(containerType, out var handlerInfo))
            {
                // The action runs once, inside the snapshots of the extended providers and, around them, the default one.
                foreach (var extConfigProvider in (handlerInfo.ExtendedConfigProviders ?? new Dictionary<Type, ConfigProvider>()).Values.Where(provider => provider != null))
                {
                    // The copy is needed because the lambda captures the variable: capturing
                    // action itself would make the new delegate call itself. With extended
                    // providers A then B, the result is B(A(action)), and the default provider
                    // then wraps that.
                    var innerAction = action;
                    action = () => extConfigProvider.PerformWithSnapshot(innerAction);
                }

                handlerInfo.DefaultConfigProvider?.PerformWithSnapshot(action);
            }
        }
    }
}
