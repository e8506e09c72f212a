using System;
using System.Collections.Generic;

namespace Torritix.Obviria.Update.Operations.Domain.LegacyDCU.UpdatesAnalyzer.UpdateObjects
{
    /// <summary>
    /// A software component of a catalog, and the inventory entry it updates.
    /// </summary>
    public class ComponentInfo
    {
        public string Identifier { get; set; }
        public string ReleaseId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string VendorVersion { get; set; }
        public string TorritixVersion { get; set; }
        public DateTime ReleaseDate { get; set; }
        public string Criticality { get; set; }
        public string ComponentType { get; set; }
        public string Category { get; set; }

        /// <summary>
        /// The package file, relative to the base location.
        /// </summary>
        public string Path { get; set; }

        public long Size { get; set; }
        public string HashValue { get; set; }
        public string HashAlgorithm { get; set; }

        /// <summary>
        /// The inventory component (component id or device id) the package updates.
        /// </summary>
        public string TargetComponentId { get; set; }

        public List<string> SystemIds { get; set; } = new List<string>();
        public List<string> Requires { get; set; } = new List<string>();
        public List<string> SharedModules { get; set; } = new List<string>();
        public bool IsPrescribed { get; set; }
        public bool IsRebootRequiredToContinue { get; set; }
        public bool IsPowerAdapterRequired { get; set; }
        public string ImportantInfoUrl { get; set; }

        /// <summary>
        /// The version the inventory reports for the target, once compared.
        /// </summary>
        public string InventoryVersion { get; set; }
    }
}
