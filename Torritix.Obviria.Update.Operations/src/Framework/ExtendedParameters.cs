using System;
using System.Collections.Generic;
using System.Linq;

namespace Torritix.Obviria.Update.Operations
{
    /// <summary>
    /// The named options a client may add to a request, each with the type its value must have.
    /// </summary>
    public static class ExtendedParameters
    {
        private static readonly Dictionary<string, Type> _KnownParameters = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "IS_SCHEDULED_ACTION", typeof(bool) },
            { "FORCE", typeof(bool) },
            { "FORCEUPDATE", typeof(bool) },
            { "RETRYFAILED", typeof(bool) },
            { "RING_ENABLED", typeof(bool) },
            { "DEFAULT_SOURCELOCATION", typeof(bool) },
            { "SUPPRESS_NOTIFICATION", typeof(bool) },
            { "SUSPEND_BITLOCKER", typeof(bool) },
            { "PROXY_FALLBACK_TO_DIRECT_CONNECTION", typeof(bool) },
            { "BASE_DOWNLOAD_LOCATION", typeof(string) },
            { "BIOS_PASSWORD_BLOB", typeof(string) },
            { "BIOS_PASSWORD_ENCRYPTION_KEY", typeof(string) },
            { "SYSTEM_BIOSPASSWORD", typeof(string) },
        };

        public static bool CheckExtendedParamsExists(Dictionary<string, object> extendedParameters)
        {
            return extendedParameters != null && extendedParameters.Count > 0;
        }

        /// <summary>
        /// The value of a known parameter when it has the expected type; otherwise null.
        /// </summary>
        public static object GetValidExtendedParameter(string name, Dictionary<string, object> extendedParameters)
        {
            if (!CheckExtendedParamsExists(extendedParameters) || !_KnownParameters.TryGetValue(name, out var expectedType))
            {
                return null;
            }

            var value = extendedParameters.FirstOrDefault(item => string.Equals(item.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
            return expectedType.IsInstanceOfType(value) ? value : null;
        }

        /// <summary>
        /// The known parameters with values of the expected type.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, object>> EnumerateExtendedParameters(Dictionary<string, object> extendedParameters)
        {
            return (extendedParameters ?? new Dictionary<string, object>())
                .Where(item => GetValidExtendedParameter(item.Key, extendedParameters) != null).ToList();
        }
    }
}
