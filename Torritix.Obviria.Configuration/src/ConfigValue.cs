using System;

namespace Torritix.Obviria.Configuration
{
    /// <summary>
    /// A setting's value, and whether it is the default (nothing stored). Assigning a default value puts the key back to its default.
    /// </summary>
    public sealed class ConfigValue<T>
    {
        /// <summary>
        /// The value that puts a key back to its default.
        /// </summary>
        public static ConfigValue<T> Default => new ConfigValue<T>(default(T), true);

        public T Value { get; }

        public bool IsDefault { get; }

        public ConfigValue(T value, bool isDefault = false)
        {
            Value = value;
            IsDefault = isDefault;
        }

        public static implicit operator T(ConfigValue<T> configValue)
        {
            return configValue == null ? default(T) : configValue.Value;
        }

        public static implicit operator ConfigValue<T>(T value)
        {
            return new ConfigValue<T>(value);
        }

        public override String ToString()
        {
            return Value?.ToString() ?? String.Empty;
        }
    }
}
