/*
 * Reads operating system and computer system details through WMI providers created from the
 * "WindowsManagement.Principal" service factory, and packs them into a WmiQuery through the static
 * GetSystemDetailsWmi. Each private getter creates and disposes its own provider, reads one
 * property and normalizes it. On any exception a getter logs at debug level and returns an empty
 * string, so building the details does not throw from these getters, but any field may come back
 * empty.
 */
namespace Torritix.Obviria.Update.Operations
{
    using System;
    using System.Linq;

    using Torritix.Obviria.Logger;
    using Torritix.Obviria.ServiceShell.Core;
    using Torritix.Obviria.WindowsManagement;

    public class WmiQuery
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(WmiQuery));

        public string Vendor { get; protected set; }

        public string Version { get; protected set; }

        public string SystemId { get; protected set; }

        public string Architecture { get; protected set; }

        /// <summary>
        /// The constructor is private, so callers obtain instances through GetSystemDetailsWmi.
        /// </summary>
        private WmiQuery(
            string vendor,
            string version,
            string systemId,
            string architecture)
        {
            this.Vendor = vendor;
            this.Version = version;
            this.SystemId = systemId;
            this.Architecture = architecture;
        }

        public static WmiQuery GetSystemDetailsWmi()
        {
            string systemId = GetSystemIdFromWmi();
            string version = GetSystemVersionFromWmi();
            string architecture = GetSystemArchFromWmi();
            string manufacturer = GetSystemVendorFromWmi();
            // The manufacturer is passed first because the constructor takes vendor, version,
            // systemId, architecture in that order. Reordering these arguments would silently swap
            // the properties.
            var systemDetails = new WmiQuery(manufacturer, version, systemId, architecture);
            return systemDetails;
        }

        private static string GetSystemVersionFromWmi()
        {
            try
            {
                IWin32_OperatingSystem operatingSystemProvider;
                using (ServiceFactoryPool.Get("WindowsManagement.Principal").Create(out operatingSystemProvider))
                {
                    var win32OS = operatingSystemProvider.Get();
                    // A null Version throws here; the catch below turns that into an empty string.
                    return win32OS.Version.ToUpperInvariant();
                }
            }
            catch (Exception exp)
            {
                _Logger.Debug("Unable to get system version from WMI", exp);
            }

            return string.Empty;
        }

        private static string GetSystemArchFromWmi()
        {
            try
            {
                string Architecture;

                IWin32_OperatingSystem operatingSystemProvider;
                using (ServiceFactoryPool.Get("WindowsManagement.Principal").Create(out operatingSystemProvider))
                {
                    var win32OS = operatingSystemProvider.Get();

                    Architecture = win32OS.OSArchitecture;
                    // Any OSArchitecture text containing "64", such as "64-bit", becomes "x64".
                    // Every other value becomes "x86", and a null value throws and yields an empty
                    // string.
                    if (Architecture.Contains("64"))
                    {
                        Architecture = "x64";
                    }
                    else
                    {
                        Architecture = "x86";
                    }
                }
                
                return Architecture;
            }
            catch (Exception exp)
            {
                _Logger.Debug("Unable to get system Architecture from WMI", exp);
            }

            return string.Empty;
        }

        private static string GetSystemVendorFromWmi()
        {
            try
            {
                IWin32_OperatingSystem operatingSystemProvider;
                using (ServiceFactoryPool.Get("WindowsManagement.Principal").Create(out operatingSystemProvider))
                {
                    var win32OS = operatingSystemProvider.Get();
                    // Keeps only the first space-separated word, e.g. "Alpha Beta Inc" gives
                    // "Alpha". A name without spaces is returned whole.
                    return win32OS.Manufacturer.Split(' ')[0];
                }
            }
            catch (Exception exp)
            {
                _Logger.Debug("Unable to get system vendor from WMI", exp);
            }

            return string.Empty;
        }

        private static string GetSystemIdFromWmi()
        {
            try
            {
                string wmiValue;

                IComputerSystem computerSystemProvider;
                using (ServiceFactoryPool.Get("WindowsManagement.Principal").Create(out computerSystemProvider))
                {
                    var win32System = computerSystemProvider.Get();
                    wmiValue = win32System.SystemSKUNumber;

                    // An invalid SKU leaves the using block without returning, so the method falls
                    // through to the empty string.
                    if (IsValidSystemId(wmiValue))
                    {
                        return wmiValue.ToUpperInvariant();
                    }
                }
            }
            catch (Exception exp)
            {
                _Logger.Debug("Unable to get system ID from WMI", exp);
            }

            return string.Empty;
        }

        /// <summary>
        /// Accepts only exactly four hexadecimal characters, ignoring case. For example, "0a1f"
        /// passes and the caller returns it as "0A1F", while "0A1G", "123" and whitespace-only
        /// values fail.
        /// </summary>
        private static bool IsValidSystemId(string systemId)
        {
            if (string.IsNullOrWhiteSpace(systemId))
            {
                return false;
            }

            if (systemId.Length != 4)
            {
                return false;
            }

            return systemId.ToUpperInvariant().ToCharArray().All(c => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F'));
        }
    }
}
