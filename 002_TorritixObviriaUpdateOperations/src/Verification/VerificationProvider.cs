using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Torritix.Obviria.Logger;

namespace Torritix.Obviria.Verification
{
    /// <summary>
    /// Checks downloaded files: their hash, and that Torritix signed them with a certificate the machine trusts.
    /// </summary>
    public static class VerificationProvider
    {
        private const String PUBLISHER = "Torritix";

        private static readonly ILog _Logger = LogManager.GetLogger(typeof(VerificationProvider));

        /// <summary>
        /// True when the file's hash with <paramref name="algorithm"/> (SHA256 when none is named) is <paramref name="hash"/> in hex, in any case.
        /// </summary>
        public static bool VerifyHash(String file, String hash, String algorithm)
        {
            using (var hasher = HashAlgorithm.Create(String.IsNullOrEmpty(algorithm) ? "SHA256" : algorithm.ToUpperInvariant())
                ?? throw new ArgumentException(String.Format("Unknown hash algorithm '{0}'", algorithm)))
            using (var stream = File.OpenRead(file))
            {
                var actual = String.Concat(hasher.ComputeHash(stream).Select(value => value.ToString("x2")));
                return String.Equals(actual, hash?.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// True when the file carries an Authenticode signature whose signer is Torritix and whose chain the machine trusts;
        /// false for a file without a signature. A file that cannot be read throws.
        /// </summary>
        public static bool IsTorritixSigned(String file)
        {
            X509Certificate2 signer;
            using (File.OpenRead(file))
            {
            }
            try
            {
                signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
            }
            catch (CryptographicException ex)
            {
                _Logger.Warn(String.Format("'{0}' carries no signature: {1}", file, ex.Message));
                return false;
            }
            if (!String.Equals(signer.GetNameInfo(X509NameType.SimpleName, false), PUBLISHER, StringComparison.OrdinalIgnoreCase)
                && !String.Equals(signer.GetNameInfo(X509NameType.DnsName, false), PUBLISHER, StringComparison.OrdinalIgnoreCase)
                && !signer.Subject.Contains("O=" + PUBLISHER))
            {
                _Logger.Warn(String.Format("'{0}' is signed by {1}", file, signer.Subject));
                return false;
            }

            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                var trusted = chain.Build(signer);
                _Logger.Info(String.Format("'{0}' is signed by {1}, chain trusted [{2}]", file, signer.Subject, trusted));
                return trusted;
            }
        }
    }
}
