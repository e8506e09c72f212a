using System;
using System.Threading;

using Torritix.Obviria.Logger;
using Torritix.Obviria.Update.Operations.Domain;

namespace Torritix.Obviria.Update.Operations
{
    /// <summary>
    /// What a canceled operation returns.
    /// </summary>
    public sealed class CanceledOperationResult : OperationResult
    {
    }

    /// <summary>
    /// An operation of the update service, run one at a time while the service is busy.
    /// </summary>
    public abstract class Operation
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(Operation));

        protected Operation(OperationRequest operationRequest)
        {
            OperationRequest = operationRequest;
            ProgressState.Changed += (sender, state) => ProgressChanged?.Invoke(this, state);
        }

        public OperationRequest OperationRequest { get; }

        public ApplicationInfo ApplicationInfo => OperationRequest.ApplicationInfo;

        public string ApplicationName => ApplicationInfo?.Name;

        public string ApplicationIdentifier => ApplicationInfo?.Identifier;

        public string ApplicationVersion => ApplicationInfo?.Version;

        protected ProgressState ProgressState { get; } = new ProgressState();

        /// <summary>
        /// Raised with a copy of the progress on every change.
        /// </summary>
        public event EventHandler<ProgressState> ProgressChanged;

        public ProgressState GetProgress() => ProgressState.Snapshot();

        protected abstract OperationResult Main(CancellationToken cancellationToken);

        /// <summary>
        /// Runs the operation with the service marked busy; a canceled run returns a <see cref="CanceledOperationResult"/>.
        /// </summary>
        public OperationResult Run(CancellationToken cancellationToken)
        {
            var monitor = StateMonitorFactory.GetInstance();
            monitor.CurrentServiceState = ServiceStateMonitor.ServiceStates.Operational_Busy;
            _Logger.Info(string.Format("Running {0} for '{1}'", GetType().Name, ApplicationName));
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                return Main(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                _Logger.Info(string.Format("{0} canceled", GetType().Name));
                return new CanceledOperationResult();
            }
            finally
            {
                if (monitor.CurrentServiceState == ServiceStateMonitor.ServiceStates.Operational_Busy)
                {
                    monitor.CurrentServiceState = ServiceStateMonitor.ServiceStates.Operational_Ready;
                }

                monitor.BusyCategory = ServiceStateMonitor.OperationCategory.None;
            }
        }
    }
}
