// Stand-in for the WMI service: a JSON file of namespaces, classes (properties with qualifiers) and instances.
// TORRITIX_WMI_REPOSITORY names the file; a missing file starts as a copy of machine.json beside this assembly.
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    internal static class Repository
    {
        public const string PATH_VARIABLE = "TORRITIX_WMI_REPOSITORY";

        private static string FilePath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable(PATH_VARIABLE);
                if (string.IsNullOrEmpty(path))
                {
                    throw new ManagementException(PATH_VARIABLE + " does not name the WMI repository file");
                }

                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                    File.Copy(Path.Combine(Path.GetDirectoryName(new Uri(typeof(Repository).Assembly.CodeBase).LocalPath), "machine.json"), path);
                }
                return path;
            }
        }

        /// <summary>
        /// Runs <paramref name="action"/> on the repository with the file locked against other processes, and saves it when <paramref name="write"/>.
        /// </summary>
        public static T Use<T>(bool write, Func<JObject, T> action)
        {
            var path = FilePath;
            for (int attempt = 0; ; attempt++)
            {
                FileStream stream;
                try
                {
                    stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (attempt < 200)
                {
                    Thread.Sleep(25);
                    continue;
                }

                using (stream)
                {
                    var root = JObject.Parse(new StreamReader(stream).ReadToEnd());
                    var result = action(root);
                    if (write)
                    {
                        stream.SetLength(0);
                        var writer = new StreamWriter(stream);
                        writer.Write(root.ToString(Formatting.Indented));
                        writer.Flush();
                    }
                    return result;
                }
            }
        }

        /// <summary>
        /// The namespace's object, e.g. <c>root\cimv2</c> (a leading <c>\\.\</c> is dropped), created when asked.
        /// </summary>
        public static JObject Namespace(JObject root, string path, bool create = false)
        {
            var name = NormalizeNamespace(path);
            var found = root.Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (found != null)
            {
                return (JObject)found.Value;
            }

            if (!create)
            {
                throw new ManagementException("Invalid namespace " + path);
            }

            var created = new JObject();
            root[name] = created;
            return created;
        }

        public static JObject Class(JObject root, string nameSpace, string className, bool create = false)
        {
            var space = Namespace(root, nameSpace);
            var found = space.Properties().FirstOrDefault(p => string.Equals(p.Name, className, StringComparison.OrdinalIgnoreCase));
            if (found != null)
            {
                return (JObject)found.Value;
            }

            if (!create)
            {
                throw new ManagementException("Not found: " + nameSpace + ":" + className);
            }

            var created = new JObject { ["Properties"] = new JObject(), ["Instances"] = new JArray() };
            space[className] = created;
            return created;
        }

        public static string NormalizeNamespace(string path)
        {
            path = path.Replace('/', '\\');
            if (path.StartsWith(@"\\"))
            {
                path = path.Substring(path.IndexOf('\\', 2) + 1);
            }

            return path.Trim('\\').ToLowerInvariant();
        }

        /// <summary>
        /// The names of the class's key properties.
        /// </summary>
        public static string[] Keys(JObject classObject)
        {
            return ((JObject)classObject["Properties"] ?? new JObject()).Properties()
                .Where(p => (bool?)p.Value.SelectToken("Qualifiers.Key") == true).Select(p => p.Name).ToArray();
        }

        /// <summary>
        /// Finds the stored instance with the same key values (with no keys: the same values) as <paramref name="values"/>.
        /// </summary>
        public static JObject FindInstance(JObject classObject, JObject values)
        {
            var keys = Keys(classObject);
            return ((JArray)classObject["Instances"]).OfType<JObject>().FirstOrDefault(instance => keys.Length == 0 ?
                JToken.DeepEquals(instance, values) : keys.All(key => JToken.DeepEquals(instance[key], values[key])));
        }
    }
}
