/*
 * Stores settings as values under one registry base key. The base class's key is appended to the
 * base path for each read, write and delete, which go through the storage library's Registry
 * helper. On the way in, ToStoredValue turns a value into an int, long, string array or string,
 * and WriteValue picks the registry value kind from that shape. On the way out, FromStoredValue
 * turns what was read back into the setting's type.
 */
using System;
using System.Globalization;

using Torritix.Obviria.FrameworkCore.Storage;

namespace Torritix.Obviria.Configuration.Provider
{
    /// <summary>
    /// Stores settings as registry values under a base key, e.g. <c>HKLM\SOFTWARE\Torritix\UpdateService</c>:
    /// numbers, flags and enums as DWORD or QWORD, string arrays as multi-strings, the rest as invariant text.
    /// </summary>
    public sealed class RegistryConfigProvider : ConfigProvider
    {
        private readonly String _BaseRegistryPath;

        public RegistryConfigProvider(String baseRegistryPath)
        {
            // Trailing backslashes and slashes are trimmed, so a base path given with or without
            // them ends the same way before fullKey is appended directly to it.
            _BaseRegistryPath = baseRegistryPath.TrimEnd('\\', '/');
        }

        protected override object ReadValue(String fullKey)
        {
            return Registry.GetValue(_BaseRegistryPath + fullKey, null);
        }

        protected override void WriteValue(String fullKey, object storedValue)
        {
            // The kind follows the CLR type that ToStoredValue produced: int becomes DWORD, long
            // becomes QWORD, a string array becomes a multi-string, and anything else, including
            // text, becomes a string value.
            var valueKind = storedValue is int ? Microsoft.Win32.RegistryValueKind.DWord :
                storedValue is long ? Microsoft.Win32.RegistryValueKind.QWord :
                storedValue is String[] ? Microsoft.Win32.RegistryValueKind.MultiString : Microsoft.Win32.RegistryValueKind.String;
            Registry.SetValue(_BaseRegistryPath + fullKey, storedValue, valueKind);
        }

        protected override void DeleteValue(String fullKey)
        {
            Registry.DeleteValue(_BaseRegistryPath + fullKey);
        }

        protected override object ToStoredValue(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case bool flag:
                    // A flag is stored as a DWORD 1 or 0, and FromStoredValue reads any non-zero
                    // DWORD back as true.
                    return flag ? 1 : 0;
                case Enum _:
                case int _:
                case short _:
                case byte _:
                    // Enums, shorts and bytes are widened to int so they are written as DWORD; for
                    // example, byte 7 is stored as int 7.
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                case long _:
                case String _:
                case String[] _:
                    return value;
                default:
                    // Any other type, such as DateTime or double, is stored as invariant text
                    // produced by ValueText.
                    return ValueText.ToText(value);
            }
        }

        protected override object FromStoredValue(object storedValue, Type valueType)
        {
            // A string read for a non-string setting is text that ValueText wrote, so it is parsed
            // by ValueText before the bool and enum branches run.
            if (storedValue is String text && valueType != typeof(String))
            {
                return ValueText.FromText(text, valueType);
            }

            if (valueType == typeof(bool))
            {
                return Convert.ToInt32(storedValue, CultureInfo.InvariantCulture) != 0;
            }

            if (valueType.IsEnum)
            {
                return Enum.ToObject(valueType, storedValue);
            }

            // A value already of the wanted type is returned as it is; otherwise it is converted,
            // for example a DWORD int read for a short setting.
            return valueType.IsInstanceOfType(storedValue) ? storedValue : Convert.ChangeType(storedValue, valueType, CultureInfo.InvariantCulture);
        }
    }
}
