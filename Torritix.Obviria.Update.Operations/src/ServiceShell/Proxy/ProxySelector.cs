/*
 * Chooses an HTTP proxy for a request and checks whether a proxy answers. A null proxy stands for
 * a direct connection, and the test treats it as usable.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

using Torritix.Obviria.Logger;
using Torritix.Obviria.Update.Operations.Domain;
using Torritix.Obviria.UserSettings.Configuration;

namespace Torritix.Obviria.ServiceShell.Proxy
{
    public static class ProxySelector
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(ProxySelector));

        /// <summary>
        /// The proxy for <paramref name="target"/>: the given one, else the configured one; null for a direct connection.
        /// </summary>
        public static WebProxy GetAutoSelectedWebProxy(Uri target, ProxyInfo proxyInfo = null)
        {
            var address = proxyInfo?.Address?.ToString();
            if (string.IsNullOrEmpty(address))
            {
                // The configured address is used only when the caller's ProxyInfo is null or has
                // no address.
                address = Settings.General.CustomProxySettings.ProxyAddress;
            }

            if (string.IsNullOrEmpty(address))
            {
                return null;
            }

            var proxy = new WebProxy(address);
            // Credentials come only from proxyInfo, so they are also applied when the address came
            // from the settings. A configured address alone gives a proxy without credentials.
            if (!string.IsNullOrEmpty(proxyInfo?.UserName))
            {
                proxy.Credentials = new NetworkCredential(proxyInfo.UserName, proxyInfo.Password);
            }

            _Logger.Debug(string.Format("Proxy for {0}: {1}", target, proxy.Address));
            return proxy;
        }

        /// <summary>
        /// True with no proxy; otherwise whether one request to <paramref name="url"/> through it gets an answer.
        /// </summary>
        public static async Task<bool> TestWebProxyAsync(WebProxy proxy, string url)
        {
            if (proxy == null)
            {
                return true;
            }

            try
            {
                // Any HTTP response counts as an answer, even an error status, because SendAsync
                // does not throw on status codes. Only a connection failure or the 10-second
                // timeout returns false.
                using (var client = new HttpClient(new HttpClientHandler { Proxy = proxy, UseProxy = true }) { Timeout = TimeSpan.FromSeconds(10) })
                using (await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, url)).ConfigureAwait(false))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                _Logger.Warn(string.Format("Proxy {0} does not answer: {1}", proxy.Address, ex.Message));
                return false;
            }
        }
    }
}
