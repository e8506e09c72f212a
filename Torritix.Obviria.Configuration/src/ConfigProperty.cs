/*
 * Describes one setting property of a configuration container class for import and export. The
 * constructor reads the property's Provider, ConfigReadOnly, Exportable and Importable attributes
 * once. The methods then export the stored value or write a new one through the handler that
 * ConfigManager finds for the declaring class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Torritix.Obviria.Configuration.Provider;
using Torritix.Obviria.Configuration.Transform;

namespace Torritix.Obviria.Configuration
{
    /// <summary>
    /// Non-generic view of ConfigProperty&lt;T&gt;, so properties of different value types can be
    /// handled together.
    /// </summary>
    internal interface IConfigProperty
    {
        String Name { get; }

        IEnumerable<Type> ProviderAttributes { get; }

        bool IsReadOnly { get; }

        bool IsExportable { get; }

        bool IsImportable { get; }

        bool IsImportOptional { get; }

        void AddExportValue(String fullKey, ConfigProvider configProvider, ConfigExporter configExporter);

        void SetDefaultValue();

        void SetValue(String value);
    }

    /// <summary>
    /// A <see cref="ConfigValue{T}"/> property of a container class, described by its attributes.
    /// </summary>
    internal sealed class ConfigProperty<T> : IConfigProperty
    {
        private readonly PropertyInfo _PropertyInfo;

        public String Name => _PropertyInfo.Name;

        public IEnumerable<Type> ProviderAttributes { get; }

        public bool IsReadOnly { get; }

        public bool IsExportable { get; }

        public bool IsImportable { get; }

        public bool IsImportOptional { get; }

        public ConfigProperty(PropertyInfo propertyInfo)
        {
            _PropertyInfo = propertyInfo;
            // Every Provider attribute counts, since the attribute allows multiple uses.
            ProviderAttributes = propertyInfo.GetCustomAttributes<ProviderAttribute>().Select(attribute => attribute.ProviderType).ToList();
            IsReadOnly = propertyInfo.GetCustomAttribute<ConfigReadOnlyAttribute>() != null;
            IsExportable = propertyInfo.GetCustomAttribute<ExportableAttribute>() != null;
            var importable = propertyInfo.GetCustomAttribute<ImportableAttribute>();
            // A read-only property is never importable, even with an Importable attribute, while
            // IsImportOptional only reflects that attribute's Optional flag.
            IsImportable = importable != null && !IsReadOnly;
            IsImportOptional = importable?.Optional == true;
        }

        public void AddExportValue(String fullKey, ConfigProvider configProvider, ConfigExporter configExporter)
        {
            // When nothing is stored, Get marks the value as default, so the exporter gets null
            // text and the default flag, and the default function's result is never written.
            var value = configProvider.Get<T>(fullKey, () => default(T));
            configExporter.WriteValue(Name, value.IsDefault ? null : ValueText.ToText(value.Value), value.IsDefault);
        }

        public void SetDefaultValue()
        {
            // ConfigValue<T>.Default is flagged as default, which ConfigProvider.Set turns into
            // removing the stored value.
            Handler.Set(ConfigValue<T>.Default, false, Name, Name);
        }

        public void SetValue(String value)
        {
            // The text is converted to T by ValueText before the handler stores it.
            Handler.Set(new ConfigValue<T>((T)ValueText.FromText(value, typeof(T))), false, Name, Name);
        }

        /// <summary>
        /// Looked up on each use from the class that declares the property rather than kept in a
        /// field.
        /// </summary>
        private ConfigHandler Handler => ConfigManager.FindHandler(_PropertyInfo.DeclaringType);
    }
}
