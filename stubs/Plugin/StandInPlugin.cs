// Stand-in for a third-party custom provisioning (PDK) plugin: it requests one file described by StandInPlugin.json
// beside its assembly and, on update, installs it (copies it where its component lives).
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Torritix.Obviria.Update.Custom;
using Torritix.Obviria.Update.Plugin;

namespace Torritix.Stubs
{
    public class StandInPlugin : ICustomPlugin
    {
        private readonly JObject _Description = JObject.Parse(File.ReadAllText(
            Path.Combine(Path.GetDirectoryName(new Uri(typeof(StandInPlugin).Assembly.CodeBase).LocalPath), "StandInPlugin.json")));

        public Guid UniqueID => new Guid("6f1d3c2a-8e4b-4d7f-9a51-2c0b7e9d4a10");

        public Task<ComponentRequestInfo> EvaluateAsync(PluginContext context, CancellationToken cancellationToken)
        {
            var file = (JObject)_Description["file"];
            var installed = (string)_Description["installTo"];
            var request = new ComponentRequestInfo();
            if (!File.Exists(installed) || !string.Equals(Sha256(installed), (string)file["sha256"], StringComparison.OrdinalIgnoreCase))
            {
                request.GroupList.Add(new ComponentRequestGroupInfo
                {
                    UniqueID = (string)_Description["releaseId"],
                    ReleaseId = (string)_Description["releaseId"],
                    Name = (string)_Description["name"],
                    Description = (string)_Description["name"],
                    Version = (string)_Description["version"],
                    RequestItemList =
                    {
                        new ComponentRequestItemInfo
                        {
                            FileName = (string)file["name"],
                            RequestUri = new Uri((string)file["uri"]),
                            FileSize = (long)file["size"],
                            Hash = new HashInfo { AlgorithmName = HashAlgorithmName.SHA256, Data = FromHex((string)file["sha256"]) },
                        },
                    },
                });
            }
            return Task.FromResult(request);
        }

        public Task<ResultInfo> UpdateAsync(ResponseInfo response, IProgress<UpdateProgressInfo> progress, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                var downloaded = response.Items.Single(item => item.State == ResponseState.Downloaded);
                progress?.Report(new UpdateProgressInfo { Completion = 0.5f, Message = "Installing " + downloaded.FileName });
                cancellationToken.ThrowIfCancellationRequested();
                var target = (string)_Description["installTo"];
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(downloaded.FilePathName, target, true);
                progress?.Report(new UpdateProgressInfo { Completion = 1.0f, Message = "Installed " + downloaded.FileName });
                return new ResultInfo { RebootSystem = (bool?)_Description["rebootRequired"] ?? false };
            }, cancellationToken);
        }

        private static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
            }
        }

        private static byte[] FromHex(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(index => Convert.ToByte(hex.Substring(index * 2, 2), 16)).ToArray();
        }
    }
}
