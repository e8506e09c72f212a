/*
 * Downloads from an http(s) or file: URI into a ".part" file, then moves it onto the target, so
 * the target receives only a finished copy. The proxy comes from ProxySelector, and a failed
 * proxied download can be retried without the proxy. Also keeps the download server location and
 * unpacks archives with external tools, judging success by exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;

using Torritix.Obviria.Logger;
using Torritix.Obviria.ServiceShell.Proxy;
using Torritix.Obviria.Update.Operations.Domain;

namespace Torritix.Obviria.Transfer
{
    /// <summary>
    /// A finished transfer.
    /// </summary>
    public interface IFileTransferOperation
    {
        Uri RemoteUri { get; }

        string LocalPath { get; }

        long BytesTransferred { get; }
    }

    /// <summary>
    /// Fetches files over http(s) or from file: URIs, and unpacks CABs and DUPs.
    /// </summary>
    public static class RemoteFile
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(RemoteFile));
        /// <summary>
        /// HttpClient timeout for each request. Callers that pass useLongTimeOut get _LongTimeout
        /// instead.
        /// </summary>
        private static readonly TimeSpan _Timeout = TimeSpan.FromSeconds(100);
        private static readonly TimeSpan _LongTimeout = TimeSpan.FromMinutes(30);

        /// <summary>
        /// The vendor's download server: a host (https is used) or an absolute URI.
        /// </summary>
        public static string baseDownloadLocation = "downloads.vendor.example";

        /// <summary>
        /// Whether a download that fails through the proxy is tried again without it.
        /// </summary>
        public static bool _ProxyFallbackToDirectConnection;

        private sealed class FileTransferOperation : IFileTransferOperation
        {
            public Uri RemoteUri { get; set; }

            public string LocalPath { get; set; }

            public long BytesTransferred { get; set; }
        }

        /// <summary>
        /// Takes <paramref name="location"/> as the download server when it names a usable host or URI; otherwise keeps the current one.
        /// </summary>
        public static void CheckBaseDownloadLocation(string location)
        {
            if (!string.IsNullOrWhiteSpace(location)
                && Uri.TryCreate(location.Contains("://") ? location : "https://" + location, UriKind.Absolute, out var uri)
                && (uri.IsFile || Uri.CheckHostName(uri.Host) != UriHostNameType.Unknown))
            {
                _Logger.Info(string.Format("Base download location [{0}]", location));
                baseDownloadLocation = location;
            }
            else
            {
                _Logger.Warn(string.Format("Base download location [{0}] is not usable, keeping [{1}]", location, baseDownloadLocation));
            }
        }

        /// <summary>
        /// The protocol to reach the download server with: the scheme of a URI location, else https.
        /// </summary>
        public static string GetDefaultProtocol()
        {
            return baseDownloadLocation.Contains("://") ? new Uri(baseDownloadLocation).Scheme : Uri.UriSchemeHttps;
        }

        public static bool Download(string applicationId, Uri remote, string local, ProxyInfo proxyInfo, CancellationToken cancellationToken, Action<IFileTransferOperation> progress)
        {
            return Download(applicationId, remote, local, proxyInfo, cancellationToken, false, progress);
        }

        /// <summary>
        /// Downloads <paramref name="remote"/> to <paramref name="local"/>, calling <paramref name="progress"/> when it is complete;
        /// false, with no partial file left, when it fails or is canceled.
        /// </summary>
        public static bool Download(string applicationId, Uri remote, string local, ProxyInfo proxyInfo, CancellationToken? cancellationToken,
            bool useLongTimeOut = false, Action<IFileTransferOperation> progress = null, bool isCatalog = false)
        {
            // With a null token the download cannot be canceled.
            var token = cancellationToken ?? CancellationToken.None;
            // For "C:\x\a.cab" the data goes first to "C:\x\a.cab.part". File.Create in Copy
            // overwrites any earlier partial file.
            var partial = local + ".part";
            _Logger.Info(string.Format("[{0}] Downloading {1}{2} to {3}", applicationId, isCatalog ? "catalog " : "", remote, local));
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(local)));
                long bytes;
                if (remote.IsFile)
                {
                    // A file: URI is read from its local path with no proxy and no timeout, so
                    // only the token can stop it.
                    bytes = Copy(File.OpenRead(remote.LocalPath), partial, token);
                }
                else
                {
                    var proxy = ProxySelector.GetAutoSelectedWebProxy(remote, proxyInfo);
                    try
                    {
                        bytes = HttpDownload(remote, partial, proxy, useLongTimeOut ? _LongTimeout : _Timeout, token);
                    }
                    catch (Exception ex) when (proxy != null && _ProxyFallbackToDirectConnection && !token.IsCancellationRequested)
                    {
                        // The retry runs only when a proxy was used, the fallback switch is on and
                        // the failure was not a cancellation. It rewrites the .part file from the
                        // start. If the retry also fails, the outer catch returns false.
                        _Logger.Warn(string.Format("Download through proxy {0} failed ({1}), trying a direct connection", proxy.Address, ex.Message));
                        bytes = HttpDownload(remote, partial, null, useLongTimeOut ? _LongTimeout : _Timeout, token);
                    }
                }

                // File.Move fails when the target exists, so any old copy is deleted first.
                // File.Delete does not treat a missing target as an error.
                File.Delete(local);
                File.Move(partial, local);
                // Progress is reported once, with the total byte count, after the file is in
                // place. It is never called on failure.
                progress?.Invoke(new FileTransferOperation { RemoteUri = remote, LocalPath = local, BytesTransferred = bytes });
                return true;
            }
            catch (Exception ex)
            {
                // Every failure ends here as false, cancellation included, after the partial file
                // is removed.
                _Logger.Warn(string.Format("Download of {0} failed: {1}", remote, ex.Message));
                TryDelete(partial);
                return false;
            }
        }

        /// <summary>
        /// Unpacks a cabinet file with the system's cabinet tool.
        /// </summary>
        public static bool ExtractAllFilesFromCab(string file, string destination, Action<float> progress)
        {
            Directory.CreateDirectory(destination);
            // Runs cabextract quietly into the destination folder. The result is true only for
            // exit code 0.
            return Run("cabextract", string.Format("-q -d \"{0}\" \"{1}\"", destination, file), progress);
        }

        /// <summary>
        /// Unpacks a DUP with its extract switch.
        /// </summary>
        public static bool ExtractAllFilesFromDup(string file, string destination, Action<float> progress)
        {
            Directory.CreateDirectory(destination);
            // Runs the downloaded DUP itself as an executable, with its silent-extract switches.
            return Run(file, string.Format("/s /e=\"{0}\"", destination), progress);
        }

        private static long HttpDownload(Uri remote, string partial, WebProxy proxy, TimeSpan timeout, CancellationToken token)
        {
            // UseProxy is off when no proxy is given, so null means a direct connection rather
            // than the system's default proxy.
            var handler = new HttpClientHandler { Proxy = proxy, UseProxy = proxy != null };
            using (var client = new HttpClient(handler) { Timeout = timeout })
            using (var response = client.GetAsync(remote, HttpCompletionOption.ResponseHeadersRead, token).GetAwaiter().GetResult())
            {
                // With ResponseHeadersRead the call returns once the headers arrive, so the body
                // is streamed to disk rather than buffered. A non-success status throws here and
                // reaches the proxy fallback or Download's catch.
                response.EnsureSuccessStatusCode();
                return Copy(response.Content.ReadAsStreamAsync().GetAwaiter().GetResult(), partial, token);
            }
        }

        private static long Copy(Stream source, string target, CancellationToken token)
        {
            // Takes ownership of source, which is disposed even when creating the target fails.
            using (source)
            using (var output = File.Create(target))
            {
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Cancellation is checked after each read of up to 81920 bytes. A canceled
                    // copy stops within one buffer with OperationCanceledException.
                    token.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, read);
                    total += read;
                }
                return total;
            }
        }

        private static bool Run(string fileName, string arguments, Action<float> progress)
        {
            try
            {
                using (var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true }))
                {
                    // Waits for the tool with no timeout. Progress gets 1.0 after the tool exits,
                    // whatever its exit code, but not when the tool could not start.
                    process.WaitForExit();
                    _Logger.Info(string.Format("{0} {1} exited with {2}", fileName, arguments, process.ExitCode));
                    progress?.Invoke(1.0f);
                    return process.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                _Logger.Error(string.Format("Unable to run {0}", fileName), ex);
                return false;
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                // Only IOException is ignored. Deleting a file that does not exist is not an
                // error.
                File.Delete(path);
            }
            catch (IOException)
            {
            }
        }
    }
}
