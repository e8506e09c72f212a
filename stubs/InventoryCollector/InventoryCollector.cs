// Stand-in for the vendor's inventory collector: reads the machine through WMI (the System.Management stand-in) and
// writes the inventory XML that the update service parses. Usage: InvColPC.exe /o=<inventory file>
using System;
using System.Linq;
using System.Management;
using System.Xml.Linq;

public static class InventoryCollector
{
    public static int Main(string[] args)
    {
        var output = args.Where(arg => arg.StartsWith("/o=", StringComparison.OrdinalIgnoreCase)).Select(arg => arg.Substring(3).Trim('"')).FirstOrDefault();
        if (output == null)
        {
            Console.Error.WriteLine("usage: InvColPC.exe /o=<inventory file>");
            return 1;
        }

        var system = Instances("Win32_ComputerSystem").First();
        var operatingSystem = Instances("Win32_OperatingSystem").First();
        var sku = ((string)system["SystemSKUNumber"] ?? "").ToUpperInvariant();
        var inventory = new XElement("SVMInventory", new XAttribute("timeStamp", DateTime.UtcNow.ToString("o")),
            new XElement("System", new XAttribute("systemID", sku), new XAttribute("Model", system["Model"] ?? "")),
            new XElement("OperatingSystem", new XAttribute("osArch", ((string)operatingSystem["OSArchitecture"] ?? "").Contains("64") ? "x64" : "x86"),
                new XAttribute("version", operatingSystem["Version"] ?? "")),
            Instances("Win32_BIOS").Select(bios => Device("BIOS", null, "System BIOS", bios["SMBIOSBIOSVersion"])),
            Instances("Win32_PnPSignedDriver").Select(driver => Device(null, driver["DeviceID"], driver["DeviceName"], driver["DriverVersion"])),
            Instances("Win32_Product").Select(product => Device(product["IdentifyingNumber"], null, product["Name"], product["Version"])));
        inventory.Save(output);
        return 0;
    }

    private static XElement Device(object componentId, object deviceId, object name, object version)
    {
        var device = new XElement("Device", new XAttribute("display", name ?? ""), new XAttribute("version", version ?? ""));
        if (componentId != null)
        {
            device.Add(new XAttribute("componentID", componentId));
        }
        if (deviceId != null)
        {
            device.Add(new XAttribute("deviceID", deviceId));
        }
        return device;
    }

    private static ManagementObject[] Instances(string className)
    {
        try
        {
            return new ManagementClass(@"root\cimv2:" + className).GetInstances().ToArray();
        }
        catch (ManagementException)
        {
            return new ManagementObject[0];
        }
    }
}
