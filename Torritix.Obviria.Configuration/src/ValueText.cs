/*
 * Converts setting values to invariant-culture text and back. String arrays and DateTime have
 * their own formats, a type whose TypeDescriptor converter can parse strings goes through that
 * converter, and any other type goes through XmlSerializer. ToText and FromText make the same
 * branch choice for a given type, which is what lets text round-trip.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;

namespace Torritix.Obviria.Configuration
{
    /// <summary>
    /// Turns setting values into invariant text and back; a type that its converter cannot parse from text goes as XML.
    /// </summary>
    internal static class ValueText
    {
        /// <summary>
        /// Array elements are joined with a newline; for example, {"a","b"} becomes "a\nb". An
        /// element that itself contains a newline comes back as two elements, and an empty array
        /// comes back as one empty string.
        /// </summary>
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
                    // The "o" round-trip format keeps the DateTimeKind, and FromText parses with
                    // RoundtripKind, so a UTC time comes back as UTC.
                    return time.ToString("o", CultureInfo.InvariantCulture);
                default:
                    var converter = TypeDescriptor.GetConverter(value.GetType());
                    // This is the same CanConvertFrom test that FromText uses, so both directions
                    // take the converter branch or both take the XML branch.
                    if (converter.CanConvertFrom(typeof(String)))
                    {
                        return converter.ConvertToInvariantString(value);
                    }

                    var writer = new StringWriter(CultureInfo.InvariantCulture);
                    // XmlSerializer needs a public type with a parameterless constructor and
                    // throws InvalidOperationException for any other type.
                    new XmlSerializer(value.GetType()).Serialize(writer, value);
                    return writer.ToString();
            }
        }

        public static object FromText(String text, Type type)
        {
            if (type == typeof(String[]))
            {
                return text.Split(ARRAY_DELIMITER);
            }

            if (type == typeof(DateTime))
            {
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }

            var converter = TypeDescriptor.GetConverter(type);
            return converter.CanConvertFrom(typeof(String)) ?
                converter.ConvertFromInvariantString(text) :
                new XmlSerializer(type).Deserialize(new StringReader(text));
        }
    }
}
