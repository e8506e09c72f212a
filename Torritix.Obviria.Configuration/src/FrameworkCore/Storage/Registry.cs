using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Torritix.Obviria.FrameworkCore.Storage
{
    /// <summary>
    /// Reads and writes registry values by full path, e.g. <c>HKLM\SOFTWARE\Torritix\Value</c>; <c>\</c> and <c>/</c> both separate.
    /// </summary>
    public static class Registry
    {
        private static readonly Dictionary<String, RegistryKey> _Hives = new Dictionary<String, RegistryKey>(StringComparer.OrdinalIgnoreCase)
        {
            { "HKLM", Microsoft.Win32.Registry.LocalMachine },
            { "HKEY_LOCAL_MACHINE", Microsoft.Win32.Registry.LocalMachine },
            { "HKCU", Microsoft.Win32.Registry.CurrentUser },
            { "HKEY_CURRENT_USER", Microsoft.Win32.Registry.CurrentUser },
            { "HKU", Microsoft.Win32.Registry.Users },
            { "HKEY_USERS", Microsoft.Win32.Registry.Users },
        };

        /// <summary>
        /// Returns the value at <paramref name="fullPath"/>, or <paramref name="defaultValue"/> when the key or value does not exist.
        /// </summary>
        public static object GetValue(String fullPath, object defaultValue)
        {
            SplitValuePath(fullPath, out var hive, out var keyPath, out var valueName);
            using (var key = hive.OpenSubKey(keyPath))
            {
                return key?.GetValue(valueName, defaultValue) ?? defaultValue;
            }
        }

        /// <summary>
        /// Writes the value at <paramref name="fullPath"/>, creating its key when needed.
        /// </summary>
        public static void SetValue(String fullPath, object value, RegistryValueKind valueKind)
        {
            SplitValuePath(fullPath, out var hive, out var keyPath, out var valueName);
            using (var key = hive.CreateSubKey(keyPath))
            {
                key.SetValue(valueName, value, valueKind);
            }
        }

        /// <summary>
        /// Deletes the value at <paramref name="fullPath"/> if it exists.
        /// </summary>
        public static void DeleteValue(String fullPath)
        {
            SplitValuePath(fullPath, out var hive, out var keyPath, out var valueName);
            using (var key = hive.OpenSubKey(keyPath, true))
            {
                key?.DeleteValue(valueName, false);
            }
        }

        /// <summary>
        /// Returns the full paths of the sub keys of <paramref name="keyPath"/>; none when it does not exist.
        /// </summary>
        public static IEnumerable<String> EnumerateKeys(String keyPath)
        {
            var parts = Split(keyPath);
            using (var key = GetHive(parts[0]).OpenSubKey(String.Join("\\", parts.Skip(1))))
            {
                return (key?.GetSubKeyNames() ?? new String[0]).Select(name => String.Join("\\", parts.Concat(new[] { name }))).ToList();
            }
        }

        private static String[] Split(String path)
        {
            return path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static RegistryKey GetHive(String name)
        {
            if (_Hives.TryGetValue(name, out var hive))
            {
                return hive;
            }

            throw new ArgumentException(String.Format("Unknown registry hive '{0}'", name));
        }

        private static void SplitValuePath(String fullPath, out RegistryKey hive, out String keyPath, out String valueName)
        {
            var parts = Split(fullPath);
            if (parts.Length < 2)
            {
                throw new ArgumentException(String.Format("'{0}' is not a registry value path", fullPath));
            }

            hive = GetHive(parts[0]);
            keyPath = String.Join("\\", parts.Skip(1).Take(parts.Length - 2));
            valueName = parts[parts.Length - 1];
        }
    }
}
