/*
 * Converts values to JSON text with Newtonsoft.Json's default settings; Serialize only forwards to
 * SerializeJSON.
 */
using Newtonsoft.Json;

namespace Torritix.Obviria.FrameworkCore.Serialization
{
    public static class Json
    {
        public static string SerializeJSON<T>(T value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static string Serialize<T>(T value)
        {
            return SerializeJSON(value);
        }
    }
}
