using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

using Torritix.Obviria.Configuration.Transform;

namespace Torritix.Obviria.Configuration.Provider
{
    /// <summary>
    /// Stores the values of the keys that the container handlers add, with an optional writable view (staged writes)
    /// and an optional cache (a copy of the stored values that reads are served from).
    /// </summary>
    public abstract class ConfigProvider : IDisposable
    {
        private readonly Dictionary<String, bool> _KeyToReadOnlyMap = new Dictionary<String, bool>();
        private readonly object _Lock = new object();

        private Type _TopContainerType;
        private Dictionary<String, object> _WritableView;
        private Dictionary<String, object> _Cache;
        private String _CacheOwner;

        /// <summary>
        /// Reads a stored value, null when there is none.
        /// </summary>
        protected abstract object ReadValue(String fullKey);

        protected abstract void WriteValue(String fullKey, object storedValue);

        protected abstract void DeleteValue(String fullKey);

        /// <summary>
        /// Turns a setting's value into what the store keeps.
        /// </summary>
        protected abstract object ToStoredValue(object value);

        protected abstract object FromStoredValue(object storedValue, Type valueType);

        /// <summary>
        /// Import and export go through the handler tree of the container this provider was configured for.
        /// </summary>
        public bool SupportsImportExport => _TopContainerType != null;

        public bool HasUnsavedChanges
        {
            get
            {
                lock (_Lock)
                {
                    return _WritableView?.Count > 0;
                }
            }
        }

        public void OnConfigure(Type topContainerType, Type providerType = null)
        {
            _TopContainerType = topContainerType;
            AddKeysOfTree(topContainerType);
        }

        /// <summary>
        /// A container's handler adds its keys when it is created, on the container's first use; creates them for the whole tree.
        /// </summary>
        private static void AddKeysOfTree(Type containerType)
        {
            ConfigManager.FindHandler(containerType);
            foreach (var nestedType in containerType.GetTypeInfo().DeclaredNestedTypes)
            {
                AddKeysOfTree(nestedType.AsType());
            }
        }

        public void AddFullKey(String fullKey, bool isReadOnly)
        {
            lock (_Lock)
            {
                _KeyToReadOnlyMap[fullKey] = isReadOnly;
            }
        }

        public ConfigValue<T> Get<T>(String fullKey, Func<T> getDefaultValue)
        {
            object storedValue;
            lock (_Lock)
            {
                if (_WritableView == null || !_WritableView.TryGetValue(fullKey, out storedValue))
                {
                    if (_Cache == null || !_Cache.TryGetValue(fullKey, out storedValue))
                    {
                        storedValue = ReadValue(fullKey);
                    }
                }
            }

            return storedValue == null ?
                new ConfigValue<T>(getDefaultValue(), true) :
                new ConfigValue<T>((T)FromStoredValue(storedValue, typeof(T)));
        }

        public void Set<T>(String fullKey, ConfigValue<T> value, bool overrideReadOnly)
        {
            lock (_Lock)
            {
                if (!overrideReadOnly && _KeyToReadOnlyMap.TryGetValue(fullKey, out var isReadOnly) && isReadOnly)
                {
                    throw new InvalidOperationException(String.Format("'{0}' is read-only", fullKey));
                }

                var storedValue = value == null || value.IsDefault ? null : ToStoredValue(value.Value);
                if (_WritableView != null)
                {
                    _WritableView[fullKey] = storedValue;
                }
                else
                {
                    Store(fullKey, storedValue);
                }
            }
        }

        public bool CreateWritableView()
        {
            lock (_Lock)
            {
                if (_WritableView != null)
                {
                    return false;
                }

                _WritableView = new Dictionary<String, object>();
                return true;
            }
        }

        public void PersistDirtyViewItems()
        {
            lock (_Lock)
            {
                foreach (var item in _WritableView ?? new Dictionary<String, object>())
                {
                    Store(item.Key, item.Value);
                }
                _WritableView?.Clear();
            }
        }

        public void DeleteWritableView()
        {
            lock (_Lock)
            {
                _WritableView = null;
            }
        }

        /// <summary>
        /// Copies the stored values; with <paramref name="whenNotExists"/> an existing cache is kept and false returned.
        /// </summary>
        public bool CreateCache(bool whenNotExists, String owner)
        {
            lock (_Lock)
            {
                if (_Cache != null && whenNotExists)
                {
                    return false;
                }

                _Cache = _KeyToReadOnlyMap.Keys.ToDictionary(key => key, ReadValue);
                _CacheOwner = owner;
                return true;
            }
        }

        /// <summary>
        /// Drops the cache when <paramref name="requester"/> is the one that created it.
        /// </summary>
        public bool DeleteCache(String requester)
        {
            lock (_Lock)
            {
                if (_Cache == null || _CacheOwner != requester)
                {
                    return false;
                }

                _Cache = null;
                _CacheOwner = null;
                return true;
            }
        }

        /// <summary>
        /// Puts every key that is not read-only back to its default.
        /// </summary>
        public bool ResetWritableKeys()
        {
            lock (_Lock)
            {
                foreach (var key in _KeyToReadOnlyMap.Where(item => !item.Value).Select(item => item.Key))
                {
                    Store(key, null);
                }
                return true;
            }
        }

        /// <summary>
        /// Runs <paramref name="action"/> and then restores every key to its value from before it.
        /// </summary>
        public void PerformWithSnapshot(Action action)
        {
            Dictionary<String, object> snapshot;
            lock (_Lock)
            {
                snapshot = _KeyToReadOnlyMap.Keys.ToDictionary(key => key, ReadValue);
            }

            try
            {
                action();
            }
            finally
            {
                lock (_Lock)
                {
                    foreach (var item in snapshot)
                    {
                        Store(item.Key, item.Value);
                    }
                }
            }
        }

        public bool Export(ConfigExporter configExporter, String version)
        {
            ConfigManager.FindHandler(_TopContainerType).Export(configExporter, version);
            return true;
        }

        public bool Import(ConfigImporter configImporter, Action<ReadOnlyDictionary<String, ImportResult>, String> postImportAction)
        {
            var results = ConfigManager.FindHandler(_TopContainerType).Import(configImporter, out var version);
            postImportAction?.Invoke(results, version);
            return true;
        }

        public virtual void Dispose()
        {
            lock (_Lock)
            {
                _WritableView = null;
                _Cache = null;
                _KeyToReadOnlyMap.Clear();
                _TopContainerType = null;
            }
        }

        private void Store(String fullKey, object storedValue)
        {
            if (storedValue == null)
            {
                DeleteValue(fullKey);
            }
            else
            {
                WriteValue(fullKey, storedValue);
            }

            if (_Cache != null)
            {
                _Cache[fullKey] = storedValue;
            }
        }
    }
}
