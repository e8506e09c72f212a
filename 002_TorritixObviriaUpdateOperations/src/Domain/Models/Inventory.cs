using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Torritix.Obviria.Update.Operations.Domain.Models
{
    /// <summary>
    /// An installed component as the inventory collector reports it.
    /// </summary>
    public class InventoryDevice
    {
        public String ComponentId { get; set; }
        public String DeviceId { get; set; }
        public String Name { get; set; }
        public String Version { get; set; }
    }

    /// <summary>
    /// The inventory collector's report (<c>SVMInventory</c>): the system, its operating system and its components.
    /// </summary>
    public class Inventory
    {
        public String SystemId { get; set; }

        public String OperatingSystemArchitecture { get; set; }

        public List<InventoryDevice> Devices { get; set; } = new List<InventoryDevice>();

        /// <summary>
        /// Reads an inventory file; a malformed one raises the messages that the scan maps to its auxiliary error codes.
        /// </summary>
        public static Inventory Load(String path)
        {
            var root = XDocument.Load(path).Root;
            if (root?.Name != "SVMInventory")
                throw new ApplicationException("Inventory missing or incorrect root node");

            var system = root.Element("System") ?? throw new ApplicationException("Missing System Node");
            var operatingSystem = root.Element("OperatingSystem") ?? throw new ApplicationException("Missing OperatingSystem node");
            var devices = root.Elements("Device").ToList();
            if (devices.Count == 0)
                throw new ApplicationException("Missing Device nodes");

            return new Inventory
            {
                SystemId = (String)system.Attribute("systemID") ?? throw new ApplicationException("Inventory missing or corrupt system info data"),
                OperatingSystemArchitecture = (String)operatingSystem.Attribute("osArch") ?? throw new ApplicationException("Inventory missing or corrupt OS data"),
                Devices = devices.Select(device => new InventoryDevice
                {
                    ComponentId = (String)device.Attribute("componentID"),
                    DeviceId = (String)device.Attribute("deviceID"),
                    Name = (String)device.Attribute("display"),
                    Version = (String)device.Attribute("version")
                        ?? throw new ApplicationException("Invalid inventory data found: no version for " + (String)device.Attribute("display")),
                }).ToList(),
            };
        }

        /// <summary>
        /// The version of the component with this component or device id; null when the machine does not have it.
        /// </summary>
        public String FindVersion(String target)
        {
            return Devices.FirstOrDefault(device => String.Equals(device.ComponentId, target, StringComparison.OrdinalIgnoreCase)
                || String.Equals(device.DeviceId, target, StringComparison.OrdinalIgnoreCase))?.Version;
        }
    }
}
