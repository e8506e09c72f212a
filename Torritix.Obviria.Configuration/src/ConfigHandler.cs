/*
 * Maps the ConfigValue<T> properties of a static container class, and of the handlers in its
 * nested classes, onto backslash-separated keys held by configuration providers, and moves their
 * values through export and import. The constructor collects the properties and computes base keys
 * for this handler and its enclosing handlers. SetConfigProvider must run next: it registers each
 * full key with a provider and fills the property-to-provider map that Get, Set and ExportTree
 * read. Export and Import walk the nested-handler tree recursively, either writing scopes and
 * values or reading an item stream and recording one ImportResult per property and per scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.ObjectModel;

using System.Runtime.CompilerServices;

using System.Reflection;
using Torritix.Obviria.FrameworkCore;

using Torritix.Obviria.Configuration.Provider;
using Torritix.Obviria.Configuration.Transform;

namespace Torritix.Obviria.Configuration
{
    public sealed class ConfigHandler
    {
        internal const String STRING_KEY_DELIMITER = "\\";
        internal const char CHAR_KEY_DELIMITER = '\\';

        private readonly Type _ContainerType;
        private readonly String _NameOverride;

        /// <summary>
        /// Built from every handler name in the chain, root included; in this class it appears only
        /// in the Import error message.
        /// </summary>
        private String _UnabridgedBaseKey;
        /// <summary>
        /// Same chain as _UnabridgedBaseKey but without the root name when skipRootHandlerName is
        /// set; GetFullKey prefixes every property key with it.
        /// </summary>
        private String _BaseKey;

        private readonly List<IConfigProperty> _PropertyList;

        private Dictionary<String, IConfigProperty> _PropertyMap;

        private Dictionary<String, IConfigProperty> PropertyMap
        {
            get
            {
                return _PropertyMap ?? (_PropertyMap = _PropertyList.ToDictionary(item => item.Name, item => item));
            }
        }

        private List<ConfigProvider> ConfigProviders;

        /// <summary>
        /// Property name to the provider that stores it, filled by SetConfigProvider; a property
        /// that matched no provider has no entry.
        /// </summary>
        private readonly Dictionary<String, ConfigProvider> _PropToProviderMap;

        private List<ConfigHandler> _NestedHandlerList;
        
        /// <summary>
        /// Built on first use from directly nested types that own a static ConfigHandler field;
        /// types without one are dropped, so deeper levels are reached only through a handler at
        /// each level in between.
        /// </summary>
        private List<ConfigHandler> NestedHandlerList
        {
            get
            {
                return _NestedHandlerList ?? 
                    (_NestedHandlerList =
                    _ContainerType.GetTypeInfo().DeclaredNestedTypes.
                        Select(typeInfo => typeInfo.AsType()).
                        Select(ConfigManager.FindHandler).
                        Where(handler => handler != null).ToList());
            }
        }

        private Dictionary<String, ConfigHandler> _NestedHandlerMap;

        /// <summary>
        /// Keyed by the nested type's simple name, the same scope name that ExportTree writes and
        /// ImportTree matches.
        /// </summary>
        private Dictionary<String, ConfigHandler> NestedHandlerMap
        {
            get
            {
                return _NestedHandlerMap ?? 
                    (_NestedHandlerMap = NestedHandlerList.ToDictionary(item => item._ContainerType.Name, item => item));
            }
        }
        
        internal ConfigHandler(Type containerType, String nameOverride, bool skipRootHandlerName)
        {
            _ContainerType = containerType;
            _NameOverride = nameOverride;

            // Only properties whose type is a closed ConfigValue<T> are kept; each becomes a
            // ConfigProperty<T>, created by reflection with the PropertyInfo as its constructor
            // argument, and the nulls for other properties are filtered out.
            _PropertyList = 
                containerType.GetTypeInfo().DeclaredProperties.Select(propertyInfo =>
                {
                    Type configPropertyGenericType = typeof(ConfigProperty<>);
                    Type propertyType = propertyInfo.PropertyType;

                    if (propertyType.GetTypeInfo().IsGenericType &&
                       (propertyType.GetGenericTypeDefinition() == typeof(ConfigValue<>)))
                    {
                        var valueType = propertyType.GenericTypeArguments[0];
                        return (IConfigProperty)Activator.CreateInstance(
                            configPropertyGenericType.MakeGenericType(valueType), new Object[] { propertyInfo });
                    }

                    return null;
                }).Where(configProperty => configProperty != null).ToList();
            _PropToProviderMap = new Dictionary<string, ConfigProvider>();     
           
            // get base configKeys
            StringBuilder stringBuilderFull = new StringBuilder();
            StringBuilder stringBuilderPartial = new StringBuilder();
            bool isRootHandler = true;
            // This handler comes first and its declaring types' handlers follow; after Reverse
            // this handler is last, so its name ends the key. For Settings.Ui with
            // skipRootHandlerName true, the order is Settings then Ui: the full builder yields
            // "\Settings" then "\Settings\Ui", and the partial builder yields "" then "\Ui".
            foreach (var handlerInfo in Enumerable.Repeat(this, 1).
                    Concat(ObjectExtension.System_Type.DeclaringTypes(containerType).Select(ConfigManager.FindHandler)).Reverse())
            {
                var namePart = handlerInfo._NameOverride ?? handlerInfo._ContainerType.Name;

                stringBuilderFull.Append(CHAR_KEY_DELIMITER);
                stringBuilderFull.Append(namePart);
                // Enclosing handlers created earlier already hold their keys, so only unset keys
                // are filled.
                if(handlerInfo._UnabridgedBaseKey == null)
                    handlerInfo._UnabridgedBaseKey = stringBuilderFull.ToString();
                
                // The first handler in the reversed order counts as the root, and its name is left
                // out of the partial key when skipRootHandlerName is true.
                if (!skipRootHandlerName || !isRootHandler)
                {
                    stringBuilderPartial.Append(CHAR_KEY_DELIMITER);
                    stringBuilderPartial.Append(namePart);
                }
                isRootHandler = false;

                if (handlerInfo._BaseKey != null)
                    continue;

                handlerInfo._BaseKey = stringBuilderPartial.ToString();
            }
        }

        public void SetConfigProvider(ConfigProvider provider, Dictionary<Type, ConfigProvider> extendedConfigProviders)
        { 
            // Rebuilt on each call, with the extended providers first and the default provider
            // last.
            ConfigProviders = new List<ConfigProvider>();

            if (extendedConfigProviders != null)
                ConfigProviders.AddRange(extendedConfigProviders.Values);

            if (provider != null)
                ConfigProviders.Add(provider);
            
            // A property goes to the first extended provider whose key type appears among its
            // provider attribute types, in attribute order; otherwise it goes to the default
            // provider, or to none when that is null. The chosen provider also receives the full
            // key and the read-only flag.
            foreach (var prop in _PropertyList)
            {
                var providerAttributes = prop.ProviderAttributes;
                if (providerAttributes != null && providerAttributes.Any() && extendedConfigProviders != null 
                        && providerAttributes.Intersect(extendedConfigProviders.Keys).Any()) 
                {
                    var type = providerAttributes.Intersect(extendedConfigProviders.Keys).FirstOrDefault();
                    var ext = extendedConfigProviders[type];

                    ext.AddFullKey(GetFullKey(prop.Name), prop.IsReadOnly);
                    _PropToProviderMap[prop.Name] = ext;
                }
                else if(provider != null)
                {
                    provider.AddFullKey(GetFullKey(prop.Name), prop.IsReadOnly);
                    _PropToProviderMap[prop.Name] = provider;
                }
            }
        }

        public ConfigValue<T> Get<T>(T defaultValue, [CallerMemberName] string propertyName = null, [CallerMemberName] string callerName = null)
        {
            return Get(() => defaultValue, 
                propertyName, callerName);
        }

        /// <summary>
        /// Both names default to the calling member, such as a property getter. The provider is
        /// looked up by propertyName, then by callerName if that finds none, but the key always
        /// comes from propertyName. Example: a Width getter calling Get(100) reads key _BaseKey +
        /// "\Width" and passes a delegate that returns 100.
        /// </summary>
        public ConfigValue<T> Get<T>(Func<T> getDefaultValue, [CallerMemberName] string propertyName = null, [CallerMemberName] string callerName = null)
        {
            ConfigProvider configProvider;
            _PropToProviderMap.TryGetValue(propertyName, out configProvider);
            if (configProvider == null)
                _PropToProviderMap.TryGetValue(callerName, out configProvider);

            return (configProvider.Get<T>( 
                GetFullKey(propertyName), getDefaultValue));
        }

        /// <summary>
        /// Uses the same lookup as Get; overrideReadOnly is passed through to the provider for keys
        /// registered as read-only.
        /// </summary>
        public void Set<T>(ConfigValue<T> value, bool overrideReadOnly = false, [CallerMemberName] string propertyName = null, [CallerMemberName] string callerName = null)
        {
            ConfigProvider configProvider;
            _PropToProviderMap.TryGetValue(propertyName, out configProvider);
            if (configProvider == null)
                _PropToProviderMap.TryGetValue(callerName, out configProvider);

            configProvider.Set<T>(
                GetFullKey(propertyName), value, overrideReadOnly);
        }

        public void Export(ConfigExporter configExporter, String version)
        {
            configExporter.Start();
            try
            {
                ExportTree(configExporter, version);
            }
            finally
            {
                configExporter.Finish();
            }
        }

        /// <summary>
        /// The first item must be the root ScopeItem; its version is returned, and its name is
        /// recorded as a valid scope before ImportTree reads the rest. RecordMissingScopeItems then
        /// marks the scopes that were never seen. Result keys are property names and
        /// "scope:"-prefixed scope names.
        /// </summary>
        public ReadOnlyDictionary<String, ImportResult> Import(ConfigImporter configImporter, out String version)
        {
            version = String.Empty;

            ScopeItem scopeItem = configImporter.Read() as ScopeItem;
            if (scopeItem != null)
            {
                version = scopeItem.Version;

                var results = new Dictionary<String, ImportResult>();
                results["scope:" + scopeItem.Name] = ImportResult.ValidScope;
                ImportTree(configImporter.Read(), configImporter, ref results);

                RecordMissingScopeItems(_ContainerType.Name, results);

                return new ReadOnlyDictionary<String, ImportResult>(results);
            }

            // Any other first item, or a stream whose first Read returns null, is rejected before
            // any value changes.
            throw new InvalidFormatException(String.Format(
                "ScopeItem was expected for '{0}' handler", _UnabridgedBaseKey));
        }

        /// <summary>
        /// A scope is written only when this handler has exportable properties or nested handlers;
        /// only the root call passes a version, and nested handlers export with null.
        /// </summary>
        private void ExportTree(ConfigExporter configExporter, String version = null)
        {
            var exportableProperties = _PropertyList.Where(p => p.IsExportable);
            if (exportableProperties.Any() || NestedHandlerList.Any())
            {
                String containerName = _ContainerType.Name;

                configExporter.EnterScope(containerName, version);
                try
                {
                    ObjectExtension.System_Collections_IEnumerable.Execute(exportableProperties,
                        property =>
                        {
                            ConfigProvider configProvider;
                            _PropToProviderMap.TryGetValue(property.Name, out configProvider);
                            property.AddExportValue(GetFullKey(property.Name), configProvider, configExporter);
                        });

                    ObjectExtension.System_Collections_IEnumerable.Execute(NestedHandlerList, handler => { handler.ExportTree(configExporter); });
                }
                finally
                {
                    configExporter.ExitScope(containerName);
                }
            }
        }

        /// <summary>
        /// Consumes items up to and including the unrecognized scope's Ending, or until the stream
        /// ends. A Beginning recurses to consume an inner scope whole, so an inner Ending does not
        /// end the outer skip; property items and empty scopes are discarded.
        /// </summary>
        private void SkipBadScope(ImportItem badItem, ConfigImporter configImporter)
        {
            do
            {
                ScopeItem scopeItem = badItem as ScopeItem;
                if (scopeItem != null)
                {
                    switch(scopeItem.Occurence)
                    {
                        case ScopeOccurence.Empty:
                            break;

                        case ScopeOccurence.Beginning:
                            SkipBadScope(configImporter.Read(), configImporter);
                            break;

                        case ScopeOccurence.Ending:
                            return;

                        default:
                            throw new ArgumentOutOfRangeException("Occurence");
                    }
                }

            } while ((badItem = configImporter.Read()) != null);
        }

        /// <summary>
        /// Marks this scope missing when it has importable properties but no "scope:" + name
        /// result, and resets its required values. It then recurses into each nested handler under
        /// that handler's type name, so the whole tree is covered.
        /// </summary>
        private void RecordMissingScopeItems(String name, Dictionary<String, ImportResult> results)
        {
            if (_PropertyList.Any(p => p.IsImportable) && (!results.TryGetValue(            
                "scope:" + name, out var _)))
            {
                results["scope:" + name] = ImportResult.MissingScope;
                RecordMissingScopeValues(results);
            }

            if (NestedHandlerMap != null)
            {
                foreach (var keyValuePair in NestedHandlerMap)
                {
                    keyValuePair.Value.RecordMissingScopeItems(keyValuePair.Key, results);
                }
            }
        }

        /// <summary>
        /// Runs when a scope ends. Each importable, non-optional property that has no result yet is
        /// recorded as MissingValue and reset to its default; results already recorded are left
        /// alone.
        /// </summary>
        private void RecordMissingValues(Dictionary<String, ImportResult> results)
        {
            var missingPropertyMap = PropertyMap?.Where(p => p.Value.IsImportable && !p.Value.IsImportOptional);

            if(missingPropertyMap != null)
            {
                foreach (var keyValuePair in missingPropertyMap)
                {
                    if (results.TryGetValue(keyValuePair.Key, out ImportResult _) == false)
                    {
                        results.Add(keyValuePair.Key, ImportResult.MissingValue);
                        keyValuePair.Value.SetDefaultValue();
                    }
                }
            }
        }
        
        /// <summary>
        /// Unlike RecordMissingValues, this overwrites any earlier result for each required
        /// property, because the whole scope was absent.
        /// </summary>
        private void RecordMissingScopeValues(Dictionary<String, ImportResult> results)
        {
            var missingPropertyMap = PropertyMap?.Where(p => p.Value.IsImportable && !p.Value.IsImportOptional);
            if(missingPropertyMap != null)
            {
                foreach (var keyValuePair in missingPropertyMap)
                {
                    results[keyValuePair.Key] = ImportResult.MissingValue;
                    keyValuePair.Value.SetDefaultValue();
                }
            }
        }

        /// <summary>
        /// importItem is the first unread item; reading stops at this scope's Ending or at the end
        /// of the stream. For a known nested scope, the recursive call consumes everything through
        /// that scope's own Ending before this loop continues.
        /// </summary>
        private void ImportTree(ImportItem importItem, ConfigImporter configImporter, ref Dictionary<String, ImportResult> results)
        {
            if (results == null)
            {
                results = new Dictionary<String, ImportResult>();
            }

            do
            {
                ScopeItem scopeItem = importItem as ScopeItem;
                if (scopeItem != null)
                {
                    switch (scopeItem.Occurence)
                    {
                        case ScopeOccurence.Beginning:
                            ConfigHandler handler;
                            if (NestedHandlerMap.TryGetValue(scopeItem.Name, out handler))
                            {
                                handler.ImportTree(configImporter.Read(), configImporter, ref results);

                                // Recorded so that RecordMissingScopeItems later treats the scope
                                // as seen.
                                results["scope:" + scopeItem.Name] =
                                    ImportResult.ValidScope;
                            }
                            else
                            {
                                results["scope:" + scopeItem.Name] =
                                    ImportResult.UnrecognizedScope;
                                SkipBadScope(configImporter.Read(), configImporter);
                            }
                            break;

                        case ScopeOccurence.Ending:
                            RecordMissingValues(results);
                            return;

                        case ScopeOccurence.Empty:
                            if (NestedHandlerMap.TryGetValue(scopeItem.Name, out handler))
                            {
                                results["scope:" + scopeItem.Name] =
                                    ImportResult.EmptyScope;
                                // An empty scope carries no values, so the nested handler's
                                // required properties are reset and recorded as missing.
                                handler.RecordMissingValues(results);
                            }
                            else
                            {
                                results["scope:" + scopeItem.Name] =
                                    ImportResult.UnrecognizedScope;
                            }
                            break;

                        default:
                            throw new ArgumentOutOfRangeException("Occurence");
                    }
                }
                else
                {
                    PropertyItem propertyItem = importItem as PropertyItem;
                    if (propertyItem != null)
                    {
                        IConfigProperty configProperty;
                        if (PropertyMap.TryGetValue(propertyItem.Name, out configProperty))
                        {
                            if (configProperty.IsImportable == false)
                            {
                                results[propertyItem.Name] = ImportResult.NotExportableValue;
                            }
                            else
                            {
                                if (propertyItem.IsDefault)
                                {
                                    configProperty.SetDefaultValue();
                                    results[propertyItem.Name] = ImportResult.DefaultValue;
                                }
                                else
                                {
                                    configProperty.SetValue(propertyItem.Value);
                                    results[propertyItem.Name] = ImportResult.ExplicitValue;
                                }
                            }
                        }
                        else
                        {
                            results[propertyItem.Name] = ImportResult.UnrecognizedValue;
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException(String.Format("Unexpected '{0}' import item", importItem.GetType().Name));
                    }
                }

            } while ((importItem = configImporter.Read()) != null);
        }

        /// <summary>
        /// Example: with _BaseKey "\Ui", "Width" becomes "\Ui\Width", or "\Ui\W" after
        /// SetKeyNameForProperty("Width", "W"). With an empty _BaseKey, as for a skipped root, the
        /// result is "\Width", because Join still inserts the separator.
        /// </summary>
        private String GetFullKey(String lastKeyPart)
        {
            String namePart = lastKeyPart;

            if(_NameOverrideMap?.TryGetValue(lastKeyPart, out namePart) == true)
            {
                return String.Join(STRING_KEY_DELIMITER, _BaseKey, namePart);
            }

            return String.Join(STRING_KEY_DELIMITER, _BaseKey, lastKeyPart);
        }

        Dictionary<String, String> _NameOverrideMap;
        /// <summary>
        /// To change the keys registered with providers, call this before SetConfigProvider, for
        /// example in ConfigManager.GetHandler's onInitialized callback, which runs first.
        /// </summary>
        public void SetKeyNameForProperty(String propertyName, String keyName)
        {
            if (_NameOverrideMap == null)
            {
                _NameOverrideMap = new Dictionary<String, String>();
            }
            _NameOverrideMap[propertyName] = keyName;
        }
    }
}
