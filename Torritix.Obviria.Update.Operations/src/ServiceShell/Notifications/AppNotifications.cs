using System;
using System.Threading.Tasks;

using Newtonsoft.Json;

using Torritix.Obviria.FrameworkCore;
using Torritix.Obviria.Logger;
using Torritix.Obviria.Update.Operations;
using Torritix.Obviria.Update.Operations.Domain;

namespace Torritix.Obviria.ServiceShell.Notifications
{
    public enum NotificationResult
    {
        Sent,
        Failed,
    }

    /// <summary>
    /// A notification sent to a client application, kept until the client has shown it.
    /// </summary>
    public class PendingNotification
    {
        public ApplicationInfo ApplicationInfo { get; set; }

        public NotificationType NotificationType { get; set; }

        public PendingNotification()
        {
        }

        public PendingNotification(ApplicationInfo applicationInfo, NotificationType notificationType)
        {
            ApplicationInfo = applicationInfo;
            NotificationType = notificationType;
        }
    }

    /// <summary>
    /// Delivers notifications to the client applications through the service state monitor.
    /// </summary>
    public static class AppNotifications
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(AppNotifications));

        /// <summary>
        /// Sends <c>type;application-as-JSON</c> on the monitor's notification channel.
        /// </summary>
        public static Task<NotificationResult> QueueEvent(ApplicationInfo applicationInfo, NotificationType notificationType)
        {
            return Task.Run(() =>
            {
                try
                {
                    StateMonitorFactory.GetInstance().SendNotification(string.Format("{0};{1}", notificationType, JsonConvert.SerializeObject(applicationInfo)));
                    return NotificationResult.Sent;
                }
                catch (Exception ex)
                {
                    _Logger.Error(string.Format("Unable to send the {0} notification", notificationType), ex);
                    return NotificationResult.Failed;
                }
            });
        }
    }
}
