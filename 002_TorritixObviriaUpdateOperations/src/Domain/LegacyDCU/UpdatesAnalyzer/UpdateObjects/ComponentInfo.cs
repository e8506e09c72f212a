using System;
using System.Collections.Generic;

namespace Torritix.Obviria.Update.Operations.Domain.LegacyDCU.UpdatesAnalyzer.UpdateObjects
{
    /// <summary>
    /// A software component of a catalog, and the inventory entry it updates.
    /// </summary>
    public class ComponentInfo
    {
        public String Identifier { get; set; }
        public String ReleaseId { get; set; }
        public String Name { get; set; }
        public String Description { get; set; }
        public String VendorVersion { get; set; }
        public String TorritixVersion { get; set; }
        public DateTime ReleaseDate { get; set; }
        public String Criticality { get; set; }
        public String ComponentType { get; set; }
        public String Category { get; set; }

        /// <summary>
        /// The package file, relative to the base location.
        /// </summary>
        public String Path { get; set; }

        public long Size { get; set; }
        public String HashValue { get; set; }
        public String HashAlgorithm { get; set; }

        /// <summary>
        /// The inventory component (component id or device id) the package updates.
        /// </summary>
        public String TargetComponentId { get; set; }

        public List<String> SystemIds { get; set; } = new List<String>();
        public List<String> Requires { get; set; } = new List<String>();
        public List<String> SharedModules { get; set; } = new List<String>();
        public bool IsPrescribed { get; set; }
        public bool IsRebootRequiredToContinue { get; set; }
        public bool IsPowerAdapterRequired { get; set; }
        public String ImportantInfoUrl { get; set; }

        /// <summary>
        /// The version the inventory reports for the target, once compared.
        /// </summary>
        public String InventoryVersion { get; set; }
    }
}
