using System;
using System.ComponentModel;
using System.Globalization;

namespace Torritix.Obviria.Configuration
{
    /// <summary>
    /// Turns setting values into invariant text and back.
    /// </summary>
    internal static class ValueText
    {
        private const char ARRAY_DELIMITER = '\n';

        public static String ToText(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case String[] array:
                    return String.Join(ARRAY_DELIMITER.ToString(), array);
                case DateTime time:
                    return time.ToString("o", CultureInfo.InvariantCulture);
                default:
                    return TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);
            }
        }

        public static object FromText(String text, Type type)
        {
            if (type == typeof(String[]))
                return text.Split(ARRAY_DELIMITER);

            if (type == typeof(DateTime))
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
        }
    }
}
