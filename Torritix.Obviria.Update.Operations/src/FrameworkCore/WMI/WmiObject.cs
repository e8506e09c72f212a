/*
 * Base for typed WMI wrappers. It holds one ManagementObject and lets subclasses list a class's
 * instances, read properties converted to a .NET type, and invoke instance methods that return the
 * uint ReturnValue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;

namespace Torritix.Obviria.FrameworkCore.WMI
{
    /// <summary>
    /// A WMI instance read through <see cref="ManagementObject"/>.
    /// </summary>
    public abstract class WmiObject
    {
        private readonly ManagementObject _Object;

        protected WmiObject(ManagementObject managementObject)
        {
            _Object = managementObject;
        }

        protected static IEnumerable<T> GetInstances<T>(string classPath, Func<ManagementObject, T> create)
        {
            using (var managementClass = new ManagementClass(classPath))
            {
                // ToList runs the query while the class is still undisposed. Returning the lazy
                // Select would enumerate after the using block ends.
                return managementClass.GetInstances().Select(create).ToList();
            }
        }

        protected T Get<T>(string propertyName)
        {
            var value = _Object[propertyName];
            // A null property gives default(T): null for string, false for bool, 0 for uint.
            return value == null ? default(T) : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Invokes <paramref name="methodName"/> on the instance and returns its <c>ReturnValue</c>.
        /// </summary>
        protected uint Invoke(string methodName, out ManagementBaseObject outParameters, params (string Name, object Value)[] inParameters)
        {
            var parameters = _Object.GetMethodParameters(methodName);
            // Each tuple sets the input parameter of that name; with no tuples, parameters is
            // never touched.
            foreach (var parameter in inParameters)
            {
                parameters[parameter.Name] = parameter.Value;
            }

            outParameters = _Object.InvokeMethod(methodName, parameters, null);
            return Convert.ToUInt32(outParameters["ReturnValue"], CultureInfo.InvariantCulture);
        }
    }
}
