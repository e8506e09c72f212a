using System;
using System.Collections.Generic;

namespace Torritix.Obviria.Update.Operations.Domain
{
    /// <summary>
    /// An update package from the catalog: what it updates, where to get it and how to check it.
    /// </summary>
    public class TorritixUpdatePackageInfo
    {
        // Criticalities that the best known configuration counts.
        private static readonly String[] _BkcCriticalities = { "Urgent", "Recommended" };

        public String Identifier { get; set; }
        public String ReleaseId { get; set; }
        public String Name { get; set; }
        public String VendorVersion { get; set; }
        public String TorritixVersion { get; set; }
        public DateTime ReleaseDate { get; set; }
        public String Criticality { get; set; }
        public ComponentType ComponentType { get; set; }
        public Category Category { get; set; }
        public bool IsInventoryComponent { get; set; }
        public bool IsIsvLocked { get; set; }
        public Uri DownloadUri { get; set; }
        public String File { get; set; }
        public long FileSize { get; set; }
        public String HashValue { get; set; }
        public String HashAlgorithm { get; set; }
        public String Description { get; set; }
        public DependencyInfo Dependencies { get; set; }
        public bool HasDependency { get; set; }
        public bool IsDependency { get; set; }
        public bool IsDockUpdate { get; set; }
        public bool IsRebootRequiredToContinue { get; set; }
        public String ImportantInfoUrl { get; set; }
        public String ComponentIdMatchingInventory { get; set; }
        public String InventoryVersion { get; set; }
        public List<String> SharedModules { get; set; }
        public List<String> Certifications { get; set; }
        public Guid? PluginId { get; set; }
        public bool IsPowerAdapterRequired { get; set; }
        public bool IsBitLockerSuspended { get; set; }
        public int SortOrder { get; set; }

        public TorritixUpdatePackageInfo()
        {
        }

        public TorritixUpdatePackageInfo(String identifier, String releaseId, String name, String vendorVersion, String torritixVersion,
            DateTime releaseDate, String criticality, ComponentType componentType, Category category, bool isInventoryComponent,
            bool isIsvLocked, Uri downloadUri, String file, long fileSize, String hashValue, String hashAlgorithm, String description,
            DependencyInfo dependencies, bool hasDependency, bool isDependency, bool isDockUpdate, bool isRebootRequiredToContinue,
            String importantInfoUrl, String componentIdMatchingInventory, String inventoryVersion, List<String> sharedModules,
            List<String> certifications, Guid? pluginId, bool isPowerAdapterRequired)
        {
            Identifier = identifier;
            ReleaseId = releaseId;
            Name = name;
            VendorVersion = vendorVersion;
            TorritixVersion = torritixVersion;
            ReleaseDate = releaseDate;
            Criticality = criticality;
            ComponentType = componentType;
            Category = category;
            IsInventoryComponent = isInventoryComponent;
            IsIsvLocked = isIsvLocked;
            DownloadUri = downloadUri;
            File = file;
            FileSize = fileSize;
            HashValue = hashValue;
            HashAlgorithm = hashAlgorithm;
            Description = description;
            Dependencies = dependencies;
            HasDependency = hasDependency;
            IsDependency = isDependency;
            IsDockUpdate = isDockUpdate;
            IsRebootRequiredToContinue = isRebootRequiredToContinue;
            ImportantInfoUrl = importantInfoUrl;
            ComponentIdMatchingInventory = componentIdMatchingInventory;
            InventoryVersion = inventoryVersion;
            SharedModules = sharedModules;
            Certifications = certifications;
            PluginId = pluginId;
            IsPowerAdapterRequired = isPowerAdapterRequired;
        }

        /// <summary>
        /// True for the criticalities that the best known configuration tracks.
        /// </summary>
        public bool IsBkcSupportedPackage()
        {
            return Array.Exists(_BkcCriticalities, criticality => String.Equals(criticality, Criticality, StringComparison.OrdinalIgnoreCase));
        }

        public override String ToString() => String.Format("{0} [{1}]", Name, ReleaseId);
    }
}
