/*
 * Turns a catalog XML file into an object. Load checks that the root element is Manifest, copies
 * the root's location, protocol, version and inventory-collector attributes, and maps each
 * SoftwareComponent child through ReadComponent into a ComponentInfo. A base location passed by
 * the caller replaces the catalog's own, and an empty string counts as none. SystemIds is computed
 * from Components each time it is read, so it reflects whatever that list holds at that moment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

using Torritix.Obviria.Update.Operations.Domain.LegacyDCU.UpdatesAnalyzer.UpdateObjects;
using Torritix.Obviria.Update.Operations.Domain.Models;

namespace Torritix.Obviria.Update.Operations.Domain.DUP
{
    /// <summary>
    /// The content of a system or ISV catalog (<c>Manifest</c> root): where its packages are and its components.
    /// </summary>
    public class DupCatalogManifest
    {
        public ClientCatalogType CatalogType { get; set; }

        public string BaseLocation { get; set; }

        public string BaseLocationAccessProtocols { get; set; }

        public string Version { get; set; }

        /// <summary>
        /// The inventory collector's cabinet, relative to the base location, for catalogs used without the index.
        /// </summary>
        public string ICCabSourceURL { get; set; }

        /// <summary>
        /// Starts empty, so SystemIds works on an instance built without Load; Load replaces this
        /// list with the parsed one.
        /// </summary>
        public List<ComponentInfo> Components { get; set; } = new List<ComponentInfo>();

        /// <summary>
        /// The system ids any component of the catalog supports.
        /// </summary>
        public IEnumerable<string> SystemIds => Components.SelectMany(component => component.SystemIds).Distinct(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads a catalog file; null when its root is not a <c>Manifest</c>. <paramref name="baseLocation"/>, when given, replaces the catalog's own.
        /// </summary>
        public static DupCatalogManifest Load(string path, string baseLocation, ClientCatalogType type)
        {
            // XDocument.Load throws on a missing file or malformed XML and nothing here catches
            // it, so a null result only means a well-formed file with another root.
            var root = XDocument.Load(path).Root;
            // The comparison is against an XName with no namespace, so a Manifest root inside an
            // XML namespace also returns null.
            if (root?.Name != "Manifest")
            {
                return null;
            }

            return new DupCatalogManifest
            {
                CatalogType = type,
                BaseLocation = string.IsNullOrEmpty(baseLocation) ? (string)root.Attribute("baseLocation") : baseLocation,
                BaseLocationAccessProtocols = (string)root.Attribute("baseLocationAccessProtocols"),
                Version = (string)root.Attribute("version"),
                ICCabSourceURL = (string)root.Attribute("icCab"),
                Components = root.Elements("SoftwareComponent").Select(ReadComponent).ToList(),
            };
        }

        /// <summary>
        /// A missing attribute gets a fallback instead of failing: Identifier falls back to
        /// releaseID, Description to name, Size to 0, HashAlgorithm to SHA256, the three flags to
        /// false, and an absent releaseDate to 2000-01-01. A present but malformed date, size or
        /// boolean still throws and aborts the whole Load.
        /// </summary>
        private static ComponentInfo ReadComponent(XElement element)
        {
            // Casting a missing attribute to string yields null, and the ?? fallbacks below depend
            // on that.
            string Text(string name) => (string)element.Attribute(name);
            // sharedModules "a,,b" gives [a, b], but entries are not trimmed, so "a, b" gives "a"
            // and " b". A Requires element without an identifier adds a null entry.
            return new ComponentInfo
            {
                Identifier = Text("identifier") ?? Text("releaseID"),
                ReleaseId = Text("releaseID"),
                Name = Text("name"),
                Description = Text("description") ?? Text("name"),
                VendorVersion = Text("vendorVersion"),
                TorritixVersion = Text("torritixVersion"),
                ReleaseDate = DateTime.Parse(Text("releaseDate") ?? "2000-01-01", CultureInfo.InvariantCulture),
                Criticality = Text("criticality"),
                ComponentType = Text("componentType"),
                Category = Text("category"),
                Path = Text("path"),
                Size = (long?)element.Attribute("size") ?? 0,
                HashValue = Text("hash"),
                HashAlgorithm = Text("hashAlgorithm") ?? "SHA256",
                TargetComponentId = Text("target"),
                SystemIds = element.Elements("SystemId").Select(system => system.Value.Trim()).ToList(),
                Requires = element.Elements("Requires").Select(requirement => (string)requirement.Attribute("identifier")).ToList(),
                SharedModules = (Text("sharedModules") ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList(),
                IsPrescribed = (bool?)element.Attribute("prescribed") ?? false,
                IsRebootRequiredToContinue = (bool?)element.Attribute("rebootRequiredToContinue") ?? false,
                IsPowerAdapterRequired = (bool?)element.Attribute("powerAdapterRequired") ?? false,
                ImportantInfoUrl = Text("importantInfoUrl"),
            };
        }
    }
}
