using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Torritix.Obviria.Protection
{
    /// <summary>
    /// Secrets kept by the service, protected with DPAPI for the machine.
    /// </summary>
    public static class ProtectionUtil
    {
        /// <summary>
        /// Unprotects a base64 DPAPI blob of UTF-8 text; nothing stored gives an empty secret.
        /// </summary>
        public static SecureString Unprotect(string protectedText)
        {
            var bytes = string.IsNullOrEmpty(protectedText) ? new byte[0] :
                ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.LocalMachine);
            var secure = new SecureString();
            foreach (var character in Encoding.UTF8.GetString(bytes))
            {
                secure.AppendChar(character);
            }
            Array.Clear(bytes, 0, bytes.Length);
            secure.MakeReadOnly();
            return secure;
        }

        public static string ConvertSecureStringToString(this SecureString secure)
        {
            var pointer = Marshal.SecureStringToGlobalAllocUnicode(secure);
            try
            {
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }

    /// <summary>
    /// Password blobs that a client encrypts with a key it passes beside them.
    /// </summary>
    public static class BlobHelper
    {
        /// <summary>
        /// Decrypts a base64 blob of a 16-byte IV and AES-256-CBC ciphertext whose key is the SHA-256 of <paramref name="key"/>.
        /// </summary>
        public static string ConvertBlob(string blob, string key)
        {
            var data = Convert.FromBase64String(blob);
            using (var aes = Aes.Create())
            using (var sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                var iv = new byte[16];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                using (var reader = new StreamReader(new CryptoStream(new MemoryStream(data, 16, data.Length - 16), decryptor, CryptoStreamMode.Read), Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
