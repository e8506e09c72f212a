using System;

using Newtonsoft.Json;

namespace Torritix.Obviria.FrameworkCore.Serialization
{
    public static class Json
    {
        public static String SerializeJSON<T>(T value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static String Serialize<T>(T value)
        {
            return SerializeJSON(value);
        }
    }
}
