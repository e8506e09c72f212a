// Stand-in for the WMI service: the provider methods that the project invokes, acting on the stored instances.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    internal static class Methods
    {
        // Return codes of the BitLocker provider (FVE_E_*).
        private const uint LOCKED_VOLUME = 0x80310000;
        private const uint NOT_ENCRYPTED = 0x80310001;
        private const uint KEY_PROTECTOR_NOT_SET = 0x80310008;

        private delegate void Method(JObject root, JObject stored, ManagementBaseObject inParameters, ManagementBaseObject outParameters);

        /// <summary>
        /// SetSD here stores the descriptor and sets no ReturnValue, so reading ReturnValue gives
        /// null, while the WMI method returns one.
        /// </summary>
        private static readonly Dictionary<string, Method> _Methods = new Dictionary<string, Method>(StringComparer.OrdinalIgnoreCase)
        {
            ["__SystemSecurity.SetSD"] = (root, stored, inParameters, outParameters) =>
                stored["SD"] = JToken.FromObject(inParameters["SD"]),
            ["Win32_EncryptableVolume.GetProtectionStatus"] = (root, stored, inParameters, outParameters) =>
            {
                outParameters["ProtectionStatus"] = (uint)stored["ProtectionStatus"];
                outParameters["ReturnValue"] = IsLocked(stored) ? LOCKED_VOLUME : 0u;
            },
            ["Win32_EncryptableVolume.GetConversionStatus"] = (root, stored, inParameters, outParameters) =>
            {
                foreach (var name in new[] { "ConversionStatus", "EncryptionPercentage", "EncryptionFlags", "WipingStatus", "WipingPercentage" })
                {
                    outParameters[name] = (uint?)stored[name] ?? 0u;
                }
                outParameters["ReturnValue"] = IsLocked(stored) ? LOCKED_VOLUME : 0u;
            },
            ["Win32_EncryptableVolume.DisableKeyProtectors"] = (root, stored, inParameters, outParameters) =>
            {
                var result = CheckProtectorChange(stored);
                if (result == 0)
                {
                    stored["ProtectionStatus"] = 0;
                    stored["SuspendCount"] = JToken.FromObject(inParameters["DisableCount"] ?? 0u);
                }
                outParameters["ReturnValue"] = result;
            },
            ["Win32_EncryptableVolume.EnableKeyProtectors"] = (root, stored, inParameters, outParameters) =>
            {
                var result = CheckProtectorChange(stored);
                if (result == 0 && ((int?)stored["KeyProtectorCount"] ?? 0) == 0)
                {
                    result = KEY_PROTECTOR_NOT_SET;
                }

                if (result == 0)
                {
                    stored["ProtectionStatus"] = 1;
                    stored["SuspendCount"] = 0;
                }
                outParameters["ReturnValue"] = result;
            },
            ["Win32_Tpm.IsActivated"] = (root, stored, inParameters, outParameters) => ReadFlag(stored, "IsActivated", outParameters),
            ["Win32_Tpm.IsEnabled"] = (root, stored, inParameters, outParameters) => ReadFlag(stored, "IsEnabled", outParameters),
            ["Win32_Tpm.IsOwned"] = (root, stored, inParameters, outParameters) => ReadFlag(stored, "IsOwned", outParameters),
            ["SystemRestore.CreateRestorePoint"] = (root, stored, inParameters, outParameters) =>
            {
                var instances = (JArray)Repository.Class(root, @"root\default", "SystemRestore", true)["Instances"];
                instances.Add(new JObject
                {
                    ["SequenceNumber"] = instances.Count + 1,
                    ["Description"] = (string)inParameters["Description"],
                    ["RestorePointType"] = JToken.FromObject(inParameters["RestorePointType"]),
                    ["EventType"] = JToken.FromObject(inParameters["EventType"]),
                    ["CreationTime"] = DateTime.UtcNow.ToString("yyyyMMddHHmmss.ffffff+000"),
                });
                outParameters["ReturnValue"] = 0u;
            },
        };

        /// <summary>
        /// Runs the method on the stored instance of <paramref name="target"/> (on the class itself when it is a class object).
        /// </summary>
        public static ManagementBaseObject Invoke(JObject root, ManagementObject target, string methodName, ManagementBaseObject inParameters)
        {
            if (!_Methods.TryGetValue(target.ClassName + "." + methodName, out var method))
            {
                throw new ManagementException("Not supported: " + target.ClassName + "." + methodName);
            }

            var classObject = Repository.Class(root, target.NamespacePath, target.ClassName, true);
            var stored = target is ManagementClass ? classObject : Repository.FindInstance(classObject, target.Values)
                ?? throw new ManagementException("Not found: instance of " + target.ClassName);

            var outParameters = new ManagementBaseObject();
            method(root, stored, inParameters, outParameters);
            // The invoked object's values are refreshed from the stored instance here. A
            // System.Management ManagementObject keeps its old values until it is fetched again.
            if (!(target is ManagementClass))
            {
                target.Values = (JObject)stored.DeepClone();
            }

            return outParameters;
        }

        private static bool IsLocked(JObject volume)
        {
            return (bool?)volume["Locked"] == true;
        }

        private static uint CheckProtectorChange(JObject volume)
        {
            if (IsLocked(volume))
            {
                return LOCKED_VOLUME;
            }

            return ((uint?)volume["ConversionStatus"] ?? 0) == 0 ? NOT_ENCRYPTED : 0u;
        }

        private static void ReadFlag(JObject tpm, string name, ManagementBaseObject outParameters)
        {
            outParameters[name] = (bool?)tpm[name] ?? false;
            outParameters["ReturnValue"] = 0u;
        }
    }
}
