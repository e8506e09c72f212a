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
        public string ComponentId { get; set; }
        public string DeviceId { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
    }

    /// <summary>
    /// The inventory collector's report (<c>SVMInventory</c>): the system, its operating system and its components.
    /// </summary>
    public class Inventory
    {
        public string SystemId { get; set; }

        public List<InventoryDevice> Devices { get; set; } = new List<InventoryDevice>();

        /// <summary>
        /// Reads an inventory file; a malformed one raises the messages that the scan maps to its auxiliary error codes.
        /// </summary>
        public static Inventory Load(string path)
        {
            var root = XDocument.Load(path).Root;
            if (root?.Name != "SVMInventory")
            {
                throw new ApplicationException("Inventory missing or incorrect root node");
            }

            var system = root.Element("System") ?? throw new ApplicationException("Missing System Node");
            var operatingSystem = root.Element("OperatingSystem") ?? throw new ApplicationException("Missing OperatingSystem node");
            var devices = root.Elements("Device").ToList();
            if (devices.Count == 0)
            {
                throw new ApplicationException("Missing Device nodes");
            }

            if (operatingSystem.Attribute("osArch") == null)
            {
                throw new ApplicationException("Inventory missing or corrupt OS data");
            }

            return new Inventory
            {
                SystemId = (string)system.Attribute("systemID") ?? throw new ApplicationException("Inventory missing or corrupt system info data"),
                Devices = devices.Select(device => new InventoryDevice
                {
                    ComponentId = (string)device.Attribute("componentID"),
                    DeviceId = (string)device.Attribute("deviceID"),
                    Name = (string)device.Attribute("display"),
                    Version = (string)device.Attribute("version")
                        ?? throw new ApplicationException("Invalid inventory data found: no version for " + (string)device.Attribute("display")),
                }).ToList(),
            };
        }

        /// <summary>
        /// The version of the component with this component or device id; null when the machine does not have it.
        /// </summary>
        public string FindVersion(string target)
        {
            return Devices.FirstOrDefault(device => string.Equals(device.ComponentId, target, StringComparison.OrdinalIgnoreCase)
                || string.Equals(device.DeviceId, target, StringComparison.OrdinalIgnoreCase))?.Version;
        }
    }
}
