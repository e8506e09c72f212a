using System;

namespace Torritix.Obviria.Configuration
{
    /// <summary>
    /// The property is written by an export.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ExportableAttribute : Attribute
    {
    }

    /// <summary>
    /// The property is read by an import; an optional one is not reset when the import lacks it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ImportableAttribute : Attribute
    {
        public bool Optional { get; set; }
    }

    /// <summary>
    /// The property's key refuses writes that do not override read-only.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ConfigReadOnlyAttribute : Attribute
    {
    }

    /// <summary>
    /// The property is stored by the extended provider given to <see cref="ConfigManager.Configure"/> under <paramref name="providerType"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class ProviderAttribute : Attribute
    {
        public Type ProviderType { get; }

        public ProviderAttribute(Type providerType)
        {
            ProviderType = providerType;
        }
    }
}
