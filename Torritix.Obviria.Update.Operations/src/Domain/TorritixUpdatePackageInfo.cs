/*
 * Describes one catalog update package as a plain set of settable properties, filled either
 * through the long constructor or one by one after the empty one. Other code reads it to decide
 * how to handle the package. Updates builds the installer log path from ReleaseId and treats a
 * TorritixVersion starting with "3.0." as a 3.0 DUP. A Bios ComponentType means a power adapter
 * and a BIOS password check. IsBkcSupportedPackage decides by Criticality alone.
 */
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
        private static readonly string[] _BkcCriticalities = { "Urgent", "Recommended" };

        public string Identifier { get; set; }
        public string ReleaseId { get; set; }
        public string Name { get; set; }
        public string VendorVersion { get; set; }
        public string TorritixVersion { get; set; }
        public DateTime ReleaseDate { get; set; }
        /// <summary>
        /// IsBkcSupportedPackage compares this, ignoring case, against "Urgent" and "Recommended";
        /// any other value, null included, makes it false.
        /// </summary>
        public string Criticality { get; set; }
        public ComponentType ComponentType { get; set; }
        public Category Category { get; set; }
        public bool IsInventoryComponent { get; set; }
        public bool IsIsvLocked { get; set; }
        public Uri DownloadUri { get; set; }
        /// <summary>
        /// Updates.MakeDemoPackage copies the demo DUP over the path held here, overwriting an
        /// existing file.
        /// </summary>
        public string File { get; set; }
        public long FileSize { get; set; }
        public string HashValue { get; set; }
        public string HashAlgorithm { get; set; }
        public string Description { get; set; }
        public DependencyInfo Dependencies { get; set; }
        public bool HasDependency { get; set; }
        public bool IsDependency { get; set; }
        public bool IsDockUpdate { get; set; }
        public bool IsRebootRequiredToContinue { get; set; }
        public string ImportantInfoUrl { get; set; }
        public string ComponentIdMatchingInventory { get; set; }
        public string InventoryVersion { get; set; }
        public List<string> SharedModules { get; set; }
        public List<string> Certifications { get; set; }
        public Guid? PluginId { get; set; }
        /// <summary>
        /// Updates.RequiresPowerAdapter ORs this with a Bios ComponentType, so a BIOS package needs
        /// the adapter even when this is false.
        /// </summary>
        public bool IsPowerAdapterRequired { get; set; }
        public bool IsBitLockerSuspended { get; set; }
        public int SortOrder { get; set; }

        /// <summary>
        /// Leaves every property at its default: null strings, lists, Uri and Dependencies, false
        /// flags, zero numbers and DateTime.MinValue.
        /// </summary>
        public TorritixUpdatePackageInfo()
        {
        }

        /// <summary>
        /// Assigns each argument to its property as given; IsBitLockerSuspended and SortOrder have
        /// no parameter and stay false and 0.
        /// </summary>
        public TorritixUpdatePackageInfo(string identifier, string releaseId, string name, string vendorVersion, string torritixVersion,
            DateTime releaseDate, string criticality, ComponentType componentType, Category category, bool isInventoryComponent,
            bool isIsvLocked, Uri downloadUri, string file, long fileSize, string hashValue, string hashAlgorithm, string description,
            DependencyInfo dependencies, bool hasDependency, bool isDependency, bool isDockUpdate, bool isRebootRequiredToContinue,
            string importantInfoUrl, string componentIdMatchingInventory, string inventoryVersion, List<string> sharedModules,
            List<string> certifications, Guid? pluginId, bool isPowerAdapterRequired)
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
            // Ordinal ignore-case match against the two listed values: "urgent" gives true,
            // "Optional" gives false.
            return Array.Exists(_BkcCriticalities, criticality => string.Equals(criticality, Criticality, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Yields "Name [ReleaseId]", for example "BIOS [A07]"; string.Format prints a null part as
        /// empty.
        /// </summary>
        public override string ToString() => string.Format("{0} [{1}]", Name, ReleaseId);
    }
}
