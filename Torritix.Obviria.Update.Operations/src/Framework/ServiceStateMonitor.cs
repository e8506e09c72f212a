/*
 * Tracks the update service's state and busy category and relays client notifications, all through
 * one shared instance from StateMonitorFactory. Operation.Run sets Operational_Busy when it
 * starts. When it finishes, it goes back to Operational_Ready only if the state is still Busy,
 * then resets BusyCategory to None.
 */
using System;

using Torritix.Obviria.Logger;

namespace Torritix.Obviria.Update.Operations
{
    /// <summary>
    /// The update service's state, what it is busy with, and the notifications it broadcasts to its clients.
    /// </summary>
    public sealed class ServiceStateMonitor
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(ServiceStateMonitor));

        public enum ServiceStates
        {
            Operational_Ready,
            Operational_Busy,
            Operational_UpdatesToBeApplied,
            Operational_RebootIsPending,
            RebootPending,
            RequiredRebootPending,
            RequiredRebootCancel,
            SelfUpdating,
            ChainedUpdating,
            Error,
        }

        public enum OperationCategory
        {
            None,
            Scan,
            Download,
            Update,
        }

        public enum SSMNotificationTypes
        {
            SendSelfUpdateAvailablNotification,
        }

        private ServiceStates _CurrentServiceState = ServiceStates.Operational_Ready;

        public ServiceStates CurrentServiceState
        {
            get { return _CurrentServiceState; }
            set
            {
                // Every assignment is logged with old and new state, even when the value does not
                // change.
                _Logger.Info(string.Format("Service state [{0}] -> [{1}]", _CurrentServiceState, value));
                _CurrentServiceState = value;
            }
        }

        /// <summary>
        /// Starts as None, the first member; Operation.Run resets it to None after each run.
        /// </summary>
        public OperationCategory BusyCategory { get; set; }

        /// <summary>
        /// Raised with the content of every notification sent to the clients.
        /// </summary>
        public event EventHandler<string> NotificationSent;

        public static bool IsSelfUpdate(ServiceStates state) => state == ServiceStates.SelfUpdating;

        public static bool IsChainedUpdate(ServiceStates state) => state == ServiceStates.ChainedUpdating;

        public void SendNotification(string content)
        {
            _Logger.Debug("Sending notification: " + content);
            // Handlers run synchronously on the caller's thread; with none attached the content is
            // only logged.
            NotificationSent?.Invoke(this, content);
        }
    }

    public static class StateMonitorFactory
    {
        /// <summary>
        /// Created once when the type initializes; every GetInstance call returns this same object.
        /// </summary>
        private static readonly ServiceStateMonitor _Instance = new ServiceStateMonitor();

        /// <summary>
        /// The service's one monitor.
        /// </summary>
        public static ServiceStateMonitor GetInstance() => _Instance;
    }
}
