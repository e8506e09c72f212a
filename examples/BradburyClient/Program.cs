// Plays the Client Framework agent: loads the Bradbury API plugin, prints every event, and calls one API per verb.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Interfaces;
using Torritix.DCF.UA.Bradbury.API.Models;
using Torritix.DCF.UA.Bradbury.API.Plugin;
using Torritix.Obviria.Update.Operations;
using Torritix.Obviria.Update.Operations.Domain;

public static class Program
{
    private const string USAGE = "usage: BradburyClient state|scan|download|apply|last-check|installed|register|unregister|cancel [--catalog URI] [--base URI] [--scheduled] [ARGS]\n" +
        "  download|apply RELEASE_ID...   register COMPONENT_ID Notify|SilentInstall [CALLBACK]   unregister COMPONENT_ID";

    /// <summary>
    /// The caller identity passed to every plugin call that takes one.
    /// </summary>
    private static readonly ApplicationInfo Client = new ApplicationInfo { Name = "Torritix Command Update", Identifier = "bradbury-client", Version = "1.0", TelemetryConsent = false };
    /// <summary>
    /// Run resets and waits on this, and Print sets it when an operation's completion event
    /// arrives, so each step sees the result of the one before it.
    /// </summary>
    private static readonly ManualResetEventSlim Completed = new ManualResetEventSlim();
    /// <summary>
    /// The Result of the last completion event; download and apply read it right after their scan.
    /// </summary>
    private static OperationResult _LastResult;

    public static int Main(string[] args)
    {
        var options = args.ToList();
        // TakeOption removes both the option and its value, so the options left hold only the verb
        // and its arguments. For example, "--catalog U scan A" leaves ["scan", "A"] with catalog
        // U.
        Uri catalog = TakeOption(options, "--catalog") is string location ? new Uri(location) : null;
        var parameters = new Dictionary<string, object>();
        if (TakeOption(options, "--base") is string baseLocation)
        {
            parameters["BASE_DOWNLOAD_LOCATION"] = baseLocation;
        }
        // List.Remove deletes the first "--scheduled" only and reports whether it found one.
        if (options.Remove("--scheduled"))
        {
            parameters["IS_SCHEDULED_ACTION"] = true;
        }

        if (options.Count == 0)
        {
            Console.Error.WriteLine(USAGE);
            return 2;
        }

        // The stub Agent writes plugin logs to standard error, keeping them apart from the events
        // printed on standard output.
        var plugin = new BradburyAPIPlugin(new Agent());
        plugin.OnStartPlugin();
        plugin.RaiseProgressChangedEvent += (sender, e) => Print(e);
        plugin.CatalogChangedEvent += (sender, e) => Console.WriteLine("event: catalog changed");
        plugin.SelfUpdateNotification += (sender, e) => Console.WriteLine("event: self-update available for component {0}: {1} {2}", e.ComponentId, e.ReleaseId, e.VendorVersion);
        var verb = options[0];
        var arguments = options.Skip(1).ToList();
        try
        {
            switch (verb)
            {
                case "state":
                    var state = plugin.CheckServiceStateAsync().Result;
                    // An empty OperationName prints as "none".
                    Console.WriteLine("service state: {0}, operation: {1}", state.ServiceState, state.OperationName == "" ? "none" : state.OperationName);
                    break;
                case "scan":
                    Run(() => plugin.GetApplicableUpdatesDataAsync("scan", Client, null, catalog, parameters));
                    break;
                case "download":
                case "apply":
                    // The packages must come from a scan's PdkUpdates, so download and apply first
                    // scan with the same catalog and parameters. Release ids the scan did not
                    // return are dropped without notice: "apply A B" with only A applicable
                    // applies only A. The cast throws if the scan ended with another result type,
                    // such as a CanceledOperationResult.
                    Run(() => plugin.GetApplicableUpdatesDataAsync("scan", Client, null, catalog, parameters));
                    var packages = ((ExtendedApplicableUpdatesData)_LastResult).PdkUpdates.Where(package => arguments.Contains(package.ReleaseId)).ToList();
                    // The verb selects the plugin call and also serves as its request id.
                    Run(() => verb == "apply" ? plugin.ApplyUpdatesAsync(verb, Client, packages, null, catalog, parameters) : plugin.DownloadUpdatesAsync(verb, Client, packages, null, catalog, parameters));
                    break;
                case "last-check":
                    Console.WriteLine("last check: {0:yyyy-MM-dd HH:mm:ss}", plugin.GetLastCheckForUpdateAsync("last-check", Client).Result);
                    break;
                case "installed":
                    Console.WriteLine("installed: {0}", string.Join(", ", plugin.GetInstalledComponentListAsync("installed", Client).Result));
                    break;
                case "register":
                    // Enum.Parse is case-sensitive here, so "notify" fails. The callback path is
                    // optional and becomes null when absent.
                    var client = new SelfUpdateClient { ComponentId = arguments[0], UpdateAction = (UpdateAction)Enum.Parse(typeof(UpdateAction), arguments[1]), CallbackPath = arguments.ElementAtOrDefault(2) };
                    Console.WriteLine("registered: {0}", plugin.RegisterForSelfUpdate("register", Client, client).Result);
                    break;
                case "unregister":
                    Console.WriteLine("unregistered: {0}", plugin.UnRegisterForSelfUpdate("unregister", Client, arguments[0]).Result);
                    break;
                case "cancel":
                    // Print was attached first, so it runs before this handler. This handler then
                    // asks for a cancel at every scan progress event that is not the completion,
                    // not just the first.
                    plugin.RaiseProgressChangedEvent += (sender, e) => { if (e.ClientRequestID == "scan" && !e.IsComplete) { plugin.CancelCurrentOperationAsync("cancel", Client).Wait(); } };
                    Run(() => plugin.GetApplicableUpdatesDataAsync("scan", Client, null, catalog, parameters));
                    break;
                default:
                    Console.Error.WriteLine(USAGE);
                    return 2;
            }
        }
        finally
        {
            // Stops the plugin on every way out of the switch, including the usage return and
            // exceptions.
            plugin.OnStopPlugin();
        }
        return 0;
    }

    /// <summary>
    /// Returns the value that follows name, or null when name is missing or is the last item; the
    /// list is changed only when a value is taken.
    /// </summary>
    private static string TakeOption(List<string> options, string name)
    {
        var index = options.IndexOf(name);
        if (index < 0 || index + 1 >= options.Count)
        {
            return null;
        }

        var value = options[index + 1];
        options.RemoveRange(index, 2);
        return value;
    }

    private static void Run(Func<Task> call)
    {
        // Resetting before the call keeps a completion from an earlier operation from satisfying
        // the wait.
        Completed.Reset();
        call().Wait();
        // The task can finish before its completion event, so this waits for Print's Set as well.
        // A ten-minute timeout passes without any report, and _LastResult then still holds the
        // earlier result.
        Completed.Wait(TimeSpan.FromMinutes(10));
    }

    private static void Print(OperationProgressChangedEventArgs e)
    {
        if (!e.IsComplete)
        {
            // The 0% format multiplies by 100 and pads to four characters, so a Completion of 0.5
            // prints as " 50%".
            Console.WriteLine("[{0}] {1,-22} {2,4:0%} {3}", e.ClientRequestID, e.Progress.Stage, e.Progress.Completion, e.Progress.ItemName);
            return;
        }

        // A null ErrorMessage prints just "done".
        Console.WriteLine("[{0}] done{1}", e.ClientRequestID, e.ErrorMessage == null ? "" : ": " + e.ErrorMessage);
        switch (e.Result)
        {
            case ExtendedApplicableUpdatesData scan:
                Console.WriteLine("  scan result: {0}", scan.GetReturnCode());
                foreach (var package in scan.PdkUpdates)
                {
                    Console.WriteLine("  {0}  {1,-12} {2} {3} (installed {4})", package.ReleaseId, package.ComponentType, package.Name, package.VendorVersion, package.InventoryVersion);
                }

                break;
            case UpdatesDownloadResult download:
                foreach (var item in download.UpdateComponentDownloadResultList)
                {
                    Console.WriteLine("  {0}  {1}", item.UpdateComponent.ReleaseId, item.Code);
                }

                break;
            case ExtendedUpdatesApplyResult apply:
                foreach (var item in apply.UpdateComponentApplyResultList)
                {
                    Console.WriteLine("  {0}  {1}", item.UpdateComponent.ReleaseId, item.Code);
                }

                Console.WriteLine("  reboot required: {0}", apply.IsRebootRequired);
                break;
            case CanceledOperationResult _:
                Console.WriteLine("  canceled");
                break;
        }
        // Stored for every completion event, whatever its type, before Set lets Run return.
        _LastResult = e.Result;
        Completed.Set();
    }
}
