/*
 * Each public Send...Event method packs its arguments into an anonymous object and hands it, with
 * a fixed event name, to Send. Send does nothing without consent; otherwise it wraps the fields
 * with the application name, version and UTC time, serializes them with Json.NET and writes them
 * as a new file in the holding directory. The proxy and timeout are only logged by the
 * constructor, and no network call is made here. Errors while writing are logged, not rethrown,
 * and Dispose has nothing to release.
 */
using System;
using System.IO;
using System.Net;

using Newtonsoft.Json;

using Torritix.Obviria.Logger;

namespace Torritix.Obviria.UpdateTelemetry.Platinum
{
    /// <summary>
    /// Component types as telemetry and WMI events number them; the names are those of the packages' component types.
    /// </summary>
    public enum EventComponentType
    {
        Driver = 1,
        Bios = 2,
        Firmware = 3,
        Application = 4,
        Utility = 5,
    }

    public enum EventType
    {
        Success = 1,
        Failure = 2,
        UpdateCompletion = 3,
    }

    /// <summary>
    /// Writes telemetry events, one JSON file each, into the holding directory that the uploader empties; only with the user's consent.
    /// </summary>
    public sealed class PlatinumEventing : IDisposable
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(PlatinumEventing));

        private readonly string _ApplicationName;
        private readonly string _ApplicationVersion;
        private readonly string _HoldingDirectory;
        /// <summary>
        /// Read only by Send and fixed at construction, so consent given later takes effect only
        /// through a new instance.
        /// </summary>
        private readonly bool _IsConsent;

        /// <param name="proxy">The proxy the uploader is to use; events themselves are only written here.</param>
        /// <param name="timeout">Seconds the uploader may take per event.</param>
        public PlatinumEventing(string ApplicationName, string ApplicationVersion, string holdingDirectory, WebProxy proxy, bool isConcent, int timeout = 60)
        {
            _ApplicationName = ApplicationName;
            _ApplicationVersion = ApplicationVersion;
            _HoldingDirectory = holdingDirectory;
            _IsConsent = isConcent;
            // proxy?.Address keeps a null proxy from throwing; string.Format prints the null
            // address as blank.
            _Logger.Debug(string.Format("Telemetry for '{0}' [consent {1}, proxy {2}, timeout {3}s]", ApplicationName, isConcent, proxy?.Address, timeout));
        }

        public void SendUpdateStartedEvent(string updateName, string componentType, string releaseId, string updateVersion, string customCatalogUsed,
            string systemId, string nMinusOneIndexCatalogUsed)
        {
            // Anonymous-type members take the parameter names, so the JSON keys follow them
            // exactly: updateName is written as "updateName", while the download-failed event
            // keeps capitals such as "FailureReason".
            Send("UpdateStarted", new { updateName, componentType, releaseId, updateVersion, customCatalogUsed, systemId, nMinusOneIndexCatalogUsed });
        }

        public void SendUpdateCompletedEvent(string updateName, string componentType, string releaseId, string updateVersion, string exitCode,
            string customCatalogUsed, string systemId, string nMinusOneIndexCatalogUsed, string executionArguments, string duration)
        {
            Send("UpdateCompleted", new { updateName, componentType, releaseId, updateVersion, exitCode, customCatalogUsed, systemId, nMinusOneIndexCatalogUsed, executionArguments, duration });
        }

        public void SendUpdateFailedEvent(string updateName, string componentType, string releaseId, string updateVersion, string exitCode,
            string customCatalogUsed, string systemId, string nMinusOneIndexCatalogUsed, string failureReason)
        {
            Send("UpdateFailed", new { updateName, componentType, releaseId, updateVersion, exitCode, customCatalogUsed, systemId, nMinusOneIndexCatalogUsed, failureReason });
        }

        public void SendDownloadStartedEvent(string address, string fileName, string releaseId)
        {
            Send("DownloadStarted", new { address, fileName, releaseId });
        }

        public void SendDownloadFailedEvent(string FailureReason, string SHA256checksum, string FileName, string FileSize, string ReleaseID, string Address)
        {
            Send("DownloadFailed", new { FailureReason, SHA256checksum, FileName, FileSize, ReleaseID, Address });
        }

        public void SendDownloadCompletedEvent(string PackageFile, string hash, string ReleaseID, string Address)
        {
            Send("DownloadCompleted", new { PackageFile, hash, ReleaseID, Address });
        }

        private void Send(string eventName, object fields)
        {
            // Without consent nothing happens at all: no directory is created and nothing is
            // logged.
            if (!_IsConsent)
            {
                return;
            }

            try
            {
                // CreateDirectory does nothing when the directory already exists, so calling it
                // for each event also recreates the folder if it has been removed.
                Directory.CreateDirectory(_HoldingDirectory);
                var entry = JsonConvert.SerializeObject(new
                {
                    Event = eventName,
                    Application = _ApplicationName,
                    Version = _ApplicationVersion,
                    Time = DateTime.UtcNow,
                    Fields = fields,
                });
                // The "N" format gives the GUID as 32 hex digits with no hyphens, e.g.
                // "UpdateStarted-<32 hex digits>.json", so each event gets its own file instead of
                // overwriting an earlier one.
                File.WriteAllText(Path.Combine(_HoldingDirectory, string.Format("{0}-{1:N}.json", eventName, Guid.NewGuid())), entry);
            }
            catch (Exception ex)
            {
                // Any failure, such as a null or unwritable holding directory or a full disk, only
                // produces this log entry; the event is lost.
                _Logger.Error(string.Format("Unable to write the {0} telemetry event", eventName), ex);
            }
        }

        /// <summary>
        /// The class holds no handles or connections, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
