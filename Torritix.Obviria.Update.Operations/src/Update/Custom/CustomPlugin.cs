using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Torritix.Obviria.Update.Plugin;

namespace Torritix.Obviria.Update.Custom
{
    /// <summary>
    /// A custom provisioning (PDK) plugin: it says which files it needs, and installs them once the service has downloaded them.
    /// </summary>
    public interface ICustomPlugin
    {
        /// <summary>
        /// The plugin's identity, which is the <c>PluginId</c> of its packages.
        /// </summary>
        Guid UniqueID { get; }

        /// <summary>
        /// The groups of files that the plugin needs for this machine; none when it is up to date.
        /// </summary>
        Task<ComponentRequestInfo> EvaluateAsync(PluginContext context, CancellationToken cancellationToken);

        /// <summary>
        /// Installs the downloaded files.
        /// </summary>
        Task<ResultInfo> UpdateAsync(ResponseInfo response, IProgress<UpdateProgressInfo> progress, CancellationToken cancellationToken);
    }

    /// <summary>
    /// What the service hosts a plugin with: its download folder and the host's stages.
    /// </summary>
    public class PluginContext
    {
        /// <summary>
        /// The folder the plugin's files are downloaded to.
        /// </summary>
        public string DownloadFolder { get; }

        /// <summary>
        /// Raised when the host reaches a stage for one of the plugin's files.
        /// </summary>
        public event EventHandler<StateChangedEventArgs> StateChanged;

        public PluginContext(string downloadFolder)
        {
            DownloadFolder = downloadFolder;
        }

        public void OnStateChanged(StateChangedEventArgs e)
        {
            StateChanged?.Invoke(this, e);
        }
    }

    public enum HostStage
    {
        Evaluated,
        DownloadComplete,
    }

    public class StateChangedEventArgs : EventArgs
    {
        public HostStage Stage { get; }

        public ResponseItemInfo Item { get; }

        public StateChangedEventArgs(HostStage stage, ResponseItemInfo item)
        {
            Stage = stage;
            Item = item;
        }
    }

    public enum ResponseState
    {
        Downloaded,
        UnableToDownload,
    }

    /// <summary>
    /// One requested file as the host hands it back: where it is and whether it was downloaded.
    /// </summary>
    public class ResponseItemInfo
    {
        public string FileName { get; }

        public string FilePathName { get; }

        public ResponseState State { get; }

        public ResponseItemInfo(string fileName, string filePathName, ResponseState state)
        {
            FileName = fileName;
            FilePathName = filePathName;
            State = state;
        }
    }

    public class ResponseInfo
    {
        public IReadOnlyList<ResponseItemInfo> Items { get; }

        public ResponseInfo(IReadOnlyList<ResponseItemInfo> items)
        {
            Items = items;
        }
    }

    public class ResultInfo
    {
        public bool RebootSystem { get; set; }
    }

    public class UpdateProgressInfo
    {
        public float Completion { get; set; }

        public string Message { get; set; }
    }
}
