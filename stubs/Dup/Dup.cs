// Stand-in for a vendor update package (DUP): a console program that takes the DUP switches, writes its log,
// applies its package's change to the WMI stand-in and exits with its package's exit code. The package's
// description (Package.Json) is compiled into each package file by stubs/catalog/build.py; with the empty one
// of DemoPackage.cs it installs nothing and exits 0 (the demo package, DemoDup.exe).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using Newtonsoft.Json.Linq;

public static class Dup
{
    public static int Main(string[] args)
    {
        var package = JObject.Parse(Package.Json);
        var switches = args.Select(arg => arg.Trim()).ToList();
        Func<string, string> value = name => switches.Where(arg => arg.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
            .Select(arg => arg.Substring(name.Length + 1).Trim('"')).FirstOrDefault();

        var log = new List<string> { string.Format("{0} {1}", package.Value<string>("name") ?? "Demo package", package.Value<string>("version")),
            "Command line: " + string.Join(" ", args) };
        int exitCode = Run(package, switches, value, log);
        log.Add("Exit code = " + exitCode);

        var logPath = value("/l");
        if (!string.IsNullOrEmpty(logPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logPath)));
            File.AppendAllLines(logPath, log);
        }
        return exitCode;
    }

    private static int Run(JObject package, List<string> switches, Func<string, string> value, List<string> log)
    {
        var rejected = (package["rejectSwitches"] ?? new JArray()).Values<string>()
            .FirstOrDefault(rejectedSwitch => switches.Any(arg => arg.Equals(rejectedSwitch, StringComparison.OrdinalIgnoreCase)));
        if (rejected != null)
        {
            log.Add("Error converting following parameter: " + rejected);
            return package.Value<int?>("rejectExitCode") ?? 1;
        }

        // With /e the package writes only its own description as package.json, where a real update
        // package would unpack its payload files into the folder.
        var extractFolder = value("/e");
        if (extractFolder != null)
        {
            Directory.CreateDirectory(extractFolder);
            File.WriteAllText(Path.Combine(extractFolder, "package.json"), package.ToString());
            log.Add("Extracted to " + extractFolder);
            return 0;
        }

        var password = package.Value<string>("password");
        if (password != null && value("/p") != password)
        {
            log.Add("BIOS password is missing or wrong");
            return 7;
        }

        foreach (JObject change in package["changes"] ?? new JArray())
        {
            var instances = new ManagementClass(change.Value<string>("namespace") + ":" + change.Value<string>("class")).GetInstances();
            var keys = (JObject)change["where"];
            foreach (var instance in instances.Where(item => keys.Properties().All(key => Equals(item[key.Name]?.ToString(), key.Value.ToString()))))
            {
                foreach (var property in ((JObject)change["set"]).Properties())
                {
                    instance[property.Name] = property.Value.ToString();
                    log.Add(string.Format("{0}.{1} = {2}", change.Value<string>("class"), property.Name, property.Value));
                }
                instance.Put();
            }
        }
        return package.Value<int?>("exitCode") ?? 0;
    }
}
