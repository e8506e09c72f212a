/*
 * Checks the helpers the updater uses to fetch and vetting packages: downloads from a local HTTP
 * listener and from file URIs, hash comparison, the publisher signature check, and whether a path
 * stays inside its root. xUnit runs the constructor before each test. Each test therefore starts
 * with TestEnvironment's static setup applied and its WMI repository file deleted. LoopbackServer
 * returns the package bytes for one path and a 404 for any other path.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Obviria.Transfer;
using Torritix.Obviria.Update.Operations.Domain;
using Torritix.Obviria.Update.Verification;
using Torritix.Obviria.Verification;
using Xunit;

namespace Torritix.Tests.Operations
{
    public class TransferTests
    {
        /// <summary>
        /// A real signed package from the catalog folder built beside the tests; the download, hash
        /// and signature tests all reuse its bytes.
        /// </summary>
        private static readonly string Package = Path.Combine(TestEnvironment.Catalog, "packages", "Wireless_Driver_WLAN1.exe");

        public TransferTests()
        {
            // The call does nothing itself, but touching TestEnvironment runs its static
            // constructor first, which redirects the registry, log and service folders into the
            // temporary run folder.
            TestEnvironment.Use();
            TestEnvironment.ResetMachine();
        }

        [Fact]
        public void DownloadsOverLoopbackHttpAndFromFileUris()
        {
            // A fresh folder per run, so the final file-list check sees only what this test wrote.
            var folder = Path.Combine(TestEnvironment.Root, "download-" + Guid.NewGuid().ToString("N"));
            using (var server = new LoopbackServer(File.ReadAllBytes(Package)))
            {
                IFileTransferOperation transfer = null;
                // The completion callback hands back the finished transfer, which the next line
                // reads for its byte count.
                Assert.True(RemoteFile.Download("test", new Uri(server.Prefix + "pkg.exe"), Path.Combine(folder, "http.exe"), null, CancellationToken.None, done => transfer = done));
                Assert.Equal(new FileInfo(Package).Length, transfer.BytesTransferred);

                // The listener answers this path with 404, and Download must report false instead
                // of throwing.
                Assert.False(RemoteFile.Download("test", new Uri(server.Prefix + "missing.exe"), Path.Combine(folder, "missing.exe"), null, CancellationToken.None));
                // The token is already canceled, so the download must fail before any file is
                // kept.
                Assert.False(RemoteFile.Download("test", new Uri(server.Prefix + "pkg.exe"), Path.Combine(folder, "canceled.exe"), null, new CancellationToken(true)));
            }
            // This runs after the listener is disposed, so the file URI download cannot be using
            // HTTP.
            Assert.True(RemoteFile.Download("test", new Uri(Package), Path.Combine(folder, "file.exe"), null, CancellationToken.None));

            Assert.Equal(File.ReadAllBytes(Package), File.ReadAllBytes(Path.Combine(folder, "http.exe")));
            Assert.Equal(File.ReadAllBytes(Package), File.ReadAllBytes(Path.Combine(folder, "file.exe")));
            // Only two names may remain, so the 404 and canceled downloads must leave no file
            // behind. The names are sorted because Directory.GetFiles gives no order.
            Assert.Equal(new[] { "file.exe", "http.exe" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name));
        }

        [Fact]
        public void HashesMatchInAnyCaseAndOnlyTheRightContent()
        {
            var file = Path.Combine(TestEnvironment.Root, "hash.txt");
            File.WriteAllText(file, "abc");
            const string sha256 = "BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD";

            Assert.True(VerificationProvider.VerifyHash(file, sha256, "sha256"));
            // The algorithm name is null here, yet the lowercase digest still matches, so
            // VerifyHash must choose an algorithm that fits this digest when none is named.
            Assert.True(VerificationProvider.VerifyHash(file, sha256.ToLowerInvariant(), null));
            Assert.True(VerificationProvider.VerifyHash(file, "a9993e364706816aba3e25717850c26c9cd0d89d", "SHA1"));
            // The digest begins with 'B', so the replacement always changes it, and any wrong
            // digest must fail.
            Assert.False(VerificationProvider.VerifyHash(file, sha256.Replace('B', 'C'), "SHA256"));
        }

        [Fact]
        public void OnlyPackagesSignedByTorritixAreAccepted()
        {
            Assert.True(VerificationProvider.IsTorritixSigned(Package));
            // The wrapper must return false both for a file with no signature and for one signed
            // by another publisher.
            Assert.False(VerificationWrapper.SafeIsTorritixSigned(Path.Combine(TestEnvironment.Catalog, "samples", "unsigned.exe")));
            Assert.False(VerificationWrapper.SafeIsTorritixSigned(Path.Combine(TestEnvironment.Catalog, "samples", "other-publisher.exe")));

            var tampered = Path.Combine(TestEnvironment.Root, "tampered.exe");
            var image = File.ReadAllBytes(Package);
            // Inverting every bit of one byte changes the signed image, so the signature must no
            // longer verify.
            image[600] ^= 0xFF;
            File.WriteAllBytes(tampered, image);
            Assert.False(VerificationProvider.IsTorritixSigned(tampered));
            // The unwrapped check throws for a missing file instead of returning false.
            Assert.Throws<FileNotFoundException>(() => VerificationProvider.IsTorritixSigned(Path.Combine(TestEnvironment.Root, "missing.exe")));
        }

        [Fact]
        public void PathsMustStayInsideTheirRoot()
        {
            var root = Path.Combine(TestEnvironment.Root, "plugins");
            Assert.True(Updates.CheckPathIsCanonicalized(root, Path.Combine("plugin", "file.bin")));
            Assert.False(Updates.CheckPathIsCanonicalized(root, Path.Combine("..", "escaped.bin")));
            // The sibling folder's name starts with the root's name, so the check must compare
            // whole folders, not a text prefix.
            Assert.False(Updates.CheckPathIsCanonicalized(root, Path.Combine("..", "plugins-other", "file.bin")));
        }

        private sealed class LoopbackServer : IDisposable
        {
            private readonly HttpListener _Listener = new HttpListener();

            public string Prefix { get; }

            public LoopbackServer(byte[] content)
            {
                // Random.Next excludes its upper bound, so the port is between 20000 and 39999.
                var port = new Random().Next(20000, 40000);
                Prefix = "http://127.0.0.1:" + port + "/";
                _Listener.Prefixes.Add(Prefix);
                _Listener.Start();
                // The loop runs on a pool thread. Each blocking GetContext serves one request, and
                // the loop repeats until Dispose stops the listener.
                Task.Run(() =>
                {
                    while (_Listener.IsListening)
                    {
                        var context = _Listener.GetContext();
                        context.Response.StatusCode = context.Request.Url.AbsolutePath == "/pkg.exe" ? 200 : 404;
                        if (context.Response.StatusCode == 200)
                        {
                            context.Response.OutputStream.Write(content, 0, content.Length);
                        }

                        context.Response.Close();
                    }
                });
            }

            public void Dispose()
            {
                _Listener.Stop();
            }
        }
    }
}
