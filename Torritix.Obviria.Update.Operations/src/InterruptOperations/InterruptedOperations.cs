using System.Collections.Generic;

using Newtonsoft.Json;

using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.Update.Operations.Domain;

namespace Torritix.Obviria.InterruptOperations
{
    public enum InterruptedOperationsTypes
    {
        ApplyUpdates,
    }

    public enum InterruptionTypes
    {
        CLI_GUI_Closure,
    }

    /// <summary>
    /// An operation that a closing client may interrupt, with the packages it was working on.
    /// </summary>
    public class InterruptedOperation
    {
        public InterruptionTypes InterruptionType { get; set; }

        public List<TorritixUpdatePackageInfo> Packages { get; set; }

        public string CatalogUri { get; set; }
    }

    /// <summary>
    /// Records operations that may be interrupted, so that the next run can resume them.
    /// </summary>
    public class InterruptedOperations
    {
        public void AddInterruptedOperation(InterruptedOperationsTypes operationType, InterruptionTypes interruptionType, List<TorritixUpdatePackageInfo> packages, string catalogUri)
        {
            var operations = Load();
            operations[operationType] = new InterruptedOperation { InterruptionType = interruptionType, Packages = packages, CatalogUri = catalogUri };
            Save(operations);
        }

        /// <summary>
        /// Replaces the interruption and packages of a recorded operation.
        /// </summary>
        public void UpdateInterruptionType(InterruptedOperationsTypes operationType, InterruptionTypes interruptionType, List<TorritixUpdatePackageInfo> packages, string catalogUri)
        {
            AddInterruptedOperation(operationType, interruptionType, packages, catalogUri);
        }

        public void RemoveInterruptedOperation(InterruptedOperationsTypes operationType)
        {
            var operations = Load();
            operations.Remove(operationType);
            Save(operations);
        }

        /// <summary>
        /// The recorded operations.
        /// </summary>
        public Dictionary<InterruptedOperationsTypes, InterruptedOperation> Load()
        {
            var json = (string)ServiceCfg.Records.InterruptedOperations;
            return string.IsNullOrEmpty(json) ? new Dictionary<InterruptedOperationsTypes, InterruptedOperation>() :
                JsonConvert.DeserializeObject<Dictionary<InterruptedOperationsTypes, InterruptedOperation>>(json);
        }

        private static void Save(Dictionary<InterruptedOperationsTypes, InterruptedOperation> operations)
        {
            ServiceCfg.Records.InterruptedOperations = JsonConvert.SerializeObject(operations);
        }
    }
}
