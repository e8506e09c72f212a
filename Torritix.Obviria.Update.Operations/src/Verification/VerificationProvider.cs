using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

using Torritix.Obviria.Logger;

namespace Torritix.Obviria.Verification
{
    /// <summary>
    /// Checks downloaded files: their hash, and that Torritix signed them with a certificate the machine trusts.
    /// </summary>
    public static class VerificationProvider
    {
        private const string PUBLISHER = "Torritix";

        private static readonly ILog _Logger = LogManager.GetLogger(typeof(VerificationProvider));

        /// <summary>
        /// True when the file's hash with <paramref name="algorithm"/> (SHA256 when none is named) is <paramref name="hash"/> in hex, in any case.
        /// </summary>
        public static bool VerifyHash(string file, string hash, string algorithm)
        {
            return string.Equals(ComputeHash(file, algorithm), hash?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The file's hash with <paramref name="algorithm"/> (SHA256 when none is named), in lower-case hex.
        /// </summary>
        public static string ComputeHash(string file, string algorithm)
        {
            using (var hasher = HashAlgorithm.Create(string.IsNullOrEmpty(algorithm) ? "SHA256" : algorithm.ToUpperInvariant())
                ?? throw new ArgumentException(string.Format("Unknown hash algorithm '{0}'", algorithm)))
            using (var stream = File.OpenRead(file))
            {
                return string.Concat(hasher.ComputeHash(stream).Select(value => value.ToString("x2")));
            }
        }

        /// <summary>
        /// True when the file carries an Authenticode signature that is intact, covers the file as it is, names Torritix as
        /// the signer and chains to a certificate the machine trusts; false for a file without a signature. A file that cannot
        /// be read throws.
        /// </summary>
        public static bool IsTorritixSigned(string file)
        {
            var image = File.ReadAllBytes(file);
            var signature = ReadSignature(image, out var signedLength);
            if (signature == null)
            {
                _Logger.Warn(string.Format("'{0}' carries no signature", file));
                return false;
            }

            X509Certificate2 signer;
            try
            {
                signature.CheckSignature(true);
                signer = signature.SignerInfos[0].Certificate;
            }
            catch (CryptographicException ex)
            {
                _Logger.Warn(string.Format("'{0}' has a broken signature: {1}", file, ex.Message));
                return false;
            }

            if (!string.Equals(signer.GetNameInfo(X509NameType.SimpleName, false), PUBLISHER, StringComparison.OrdinalIgnoreCase)
                && !signer.Subject.Contains("O=" + PUBLISHER))
            {
                _Logger.Warn(string.Format("'{0}' is signed by {1}", file, signer.Subject));
                return false;
            }

            if (!DigestMatches(image, signedLength, signature.ContentInfo.Content))
            {
                _Logger.Warn(string.Format("'{0}' was changed after it was signed", file));
                return false;
            }

            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                var trusted = chain.Build(signer);
                _Logger.Info(string.Format("'{0}' is signed by {1}, chain trusted [{2}]", file, signer.Subject, trusted));
                return trusted;
            }
        }

        /// <summary>
        /// The PKCS #7 signature in a PE file's certificate table; null when the file is no PE file or has none.
        /// </summary>
        private static SignedCms ReadSignature(byte[] image, out int signedLength)
        {
            signedLength = 0;
            if (image.Length < 0x40 || image[0] != 'M' || image[1] != 'Z')
            {
                return null;
            }

            int header = BitConverter.ToInt32(image, 0x3C);
            int certificateEntry = CertificateEntryOffset(image, header);
            if (certificateEntry + 8 > image.Length)
            {
                return null;
            }

            int tableOffset = BitConverter.ToInt32(image, certificateEntry), tableLength = BitConverter.ToInt32(image, certificateEntry + 4);
            if (tableOffset <= 0 || tableLength <= 8 || tableOffset + tableLength > image.Length)
            {
                return null;
            }

            var signature = new SignedCms();
            signature.Decode(image.Skip(tableOffset + 8).Take(tableLength - 8).ToArray());
            signedLength = tableOffset;
            return signature;
        }

        private static int CertificateEntryOffset(byte[] image, int header)
        {
            int optionalHeader = header + 24;
            bool isPe32Plus = BitConverter.ToUInt16(image, optionalHeader) == 0x20B;
            return optionalHeader + (isPe32Plus ? 112 : 96) + 4 * 8;
        }

        /// <summary>
        /// Whether the signed digest (the end of the SpcIndirectDataContent) is the Authenticode hash of the image: every byte
        /// before the certificate table but the checksum and the certificate table's directory entry.
        /// </summary>
        private static bool DigestMatches(byte[] image, int signedLength, byte[] signedContent)
        {
            int header = BitConverter.ToInt32(image, 0x3C);
            int checksum = header + 24 + 64, certificateEntry = CertificateEntryOffset(image, header);
            var sha256Oid = new byte[] { 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01 };
            using (HashAlgorithm hasher = ContainsSequence(signedContent, sha256Oid) ? SHA256.Create() : SHA1.Create())
            {
                hasher.TransformBlock(image, 0, checksum, null, 0);
                hasher.TransformBlock(image, checksum + 4, certificateEntry - checksum - 4, null, 0);
                hasher.TransformFinalBlock(image, certificateEntry + 8, signedLength - certificateEntry - 8);
                return signedContent.Skip(signedContent.Length - hasher.Hash.Length).SequenceEqual(hasher.Hash);
            }
        }

        private static bool ContainsSequence(byte[] data, byte[] sequence)
        {
            return Enumerable.Range(0, data.Length - sequence.Length + 1).Any(index => data.Skip(index).Take(sequence.Length).SequenceEqual(sequence));
        }
    }
}
