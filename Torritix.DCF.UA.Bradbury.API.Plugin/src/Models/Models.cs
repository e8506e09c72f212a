using System;

using Torritix.Obviria.Update.Operations;
using Torritix.Obviria.Update.Operations.Domain;

namespace Torritix.DCF.UA.Bradbury.API.Models
{
    /// <summary>
    /// The service's state and the running operation's progress.
    /// </summary>
    public class CurrentProgressInfo
    {
        public string ServiceState { get; set; }

        /// <summary>
        /// The running operation's name; empty when the service is idle.
        /// </summary>
        public string OperationName { get; set; } = string.Empty;

        public ProgressStage Stage { get; set; }
        public float StageCompletion { get; set; }
        public float Completion { get; set; }
        public string ItemName { get; set; }
        public int CurrentItem { get; set; }
        public int TotalItem { get; set; }
        public long BytesDownloaded { get; set; }
        public long TotalBytesToDownload { get; set; }

        public static CurrentProgressInfo From(string serviceState, string operationName, ProgressState progress)
        {
            return new CurrentProgressInfo
            {
                ServiceState = serviceState,
                OperationName = operationName ?? string.Empty,
                Stage = progress?.Stage ?? ProgressStage.None,
                StageCompletion = progress?.StageCompletion ?? 0,
                Completion = progress?.Completion ?? 0,
                ItemName = progress?.ItemName,
                CurrentItem = progress?.CurrentItem ?? 0,
                TotalItem = progress?.TotalItem ?? 0,
                BytesDownloaded = progress?.BytesDownloaded ?? 0,
                TotalBytesToDownload = progress?.TotalBytesToDownload ?? 0,
            };
        }
    }

    /// <summary>
    /// A progress change of a client's request; the last one is complete and carries the result or the error.
    /// </summary>
    public class OperationProgressChangedEventArgs : EventArgs
    {
        public string ClientRequestID { get; set; }
        public CurrentProgressInfo Progress { get; set; }
        public bool IsComplete { get; set; }
        public OperationResult Result { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// How a client application wants to hear of updates of its component.
    /// </summary>
    public class SelfUpdateClient
    {
        public string ComponentId { get; set; }

        public UpdateAction UpdateAction { get; set; }

        /// <summary>
        /// The Torritix-signed program that the service runs for a silent install.
        /// </summary>
        public string CallbackPath { get; set; }
    }
}
