// Stand-in for the WMI service: classes and instances kept in the JSON repository (see Repository.cs).
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public class ManagementPath
    {
        public string Path { get; }

        public ManagementPath(string path)
        {
            Path = path;
        }
    }

    public class ObjectGetOptions
    {
        public TimeSpan Timeout { get; }

        public ObjectGetOptions(object context, TimeSpan timeout, bool useAmendedQualifiers)
        {
            // The context and useAmendedQualifiers arguments are ignored here, unlike
            // System.Management.
            Timeout = timeout;
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private const string NAMESPACE_CLASS = "__Namespace";

        /// <summary>
        /// Saves the instance; one with the same key values is replaced. A <c>__Namespace</c> instance creates the namespace it names.
        /// </summary>
        public void Put()
        {
            // Both Put methods here return nothing, whereas System.Management's Put returns the
            // ManagementPath of the object written.
            Repository.Use(true, root =>
            {
                if (string.Equals(ClassName, NAMESPACE_CLASS, StringComparison.OrdinalIgnoreCase))
                {
                    Repository.Namespace(root, NamespacePath);
                    return Repository.Namespace(root, NamespacePath + "\\" + Values["Name"], true);
                }

                var classObject = Repository.Class(root, NamespacePath, ClassName);
                var instances = (JArray)classObject["Instances"];
                Repository.FindInstance(classObject, Values)?.Remove();
                instances.Add(Values.DeepClone());
                return classObject;
            });
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            // The method name is ignored and the object starts with no properties.
            // System.Management returns the method's input parameters and throws for a method the
            // class lacks.
            return new ManagementBaseObject();
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            return Repository.Use(true, root => Methods.Invoke(root, this, methodName, inParameters ?? new ManagementBaseObject()));
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path) : this(new ManagementPath(path), null)
        {
        }

        public ManagementClass(ManagementPath path, ObjectGetOptions options)
        {
            var separator = path.Path.LastIndexOf(':');
            NamespacePath = Repository.NormalizeNamespace(separator < 0 ? path.Path : path.Path.Substring(0, separator));
            ClassName = separator < 0 ? string.Empty : path.Path.Substring(separator + 1);
            Load();
        }

        public ManagementClass(string scope, string path, ObjectGetOptions options)
        {
            NamespacePath = Repository.NormalizeNamespace(scope);
            ClassName = path;
            Load();
        }

        public ManagementObject CreateInstance()
        {
            return new ManagementObject { NamespacePath = NamespacePath, ClassName = ClassName, Definitions = Definitions };
        }

        public IEnumerable<ManagementObject> GetInstances()
        {
            // A List is returned here rather than a ManagementObjectCollection as in
            // System.Management.
            return Repository.Use(false, root =>
            {
                var classObject = Repository.Class(root, NamespacePath, ClassName);
                var definitions = (JObject)classObject["Properties"] ?? new JObject();
                return ((JArray)classObject["Instances"]).OfType<JObject>().Select(values => new ManagementObject
                {
                    NamespacePath = NamespacePath,
                    ClassName = ClassName,
                    Definitions = definitions,
                    Values = values,
                }).ToList();
            });
        }

        /// <summary>
        /// Saves the class definition; its instances stay.
        /// </summary>
        public new void Put()
        {
            Repository.Use(true, root => Repository.Class(root, NamespacePath, ClassName, true)["Properties"] = Definitions.DeepClone());
        }

        /// <summary>
        /// Deletes the class with its instances.
        /// </summary>
        public void Delete()
        {
            Repository.Use(true, root =>
            {
                var classObject = Repository.Class(root, NamespacePath, ClassName);
                classObject.Parent.Remove();
                return classObject;
            });
        }

        private void Load()
        {
            if (string.IsNullOrEmpty(ClassName))
            {
                return;
            }

            Definitions = Repository.Use(false, root =>
            {
                var space = root.Properties().FirstOrDefault(p => string.Equals(p.Name, NamespacePath, StringComparison.OrdinalIgnoreCase))?.Value as JObject;
                var classObject = space?.Properties().FirstOrDefault(p => string.Equals(p.Name, ClassName, StringComparison.OrdinalIgnoreCase))?.Value;
                return (JObject)classObject?["Properties"]?.DeepClone() ?? new JObject();
            });
        }
    }
}
