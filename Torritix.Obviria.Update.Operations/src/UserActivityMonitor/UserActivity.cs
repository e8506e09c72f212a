using Torritix.Obviria.Logger;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.Update.Operations.Domain;

namespace Torritix.Obviria.UserActivityMonitor
{
    /// <summary>
    /// Whether the interactive user is busy, as the user's session records it for the service.
    /// </summary>
    public class UserActivity
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(UserActivity));

        /// <summary>
        /// True, with <paramref name="code"/> set to the user-activity result, when the user is busy and <paramref name="force"/> is not set.
        /// </summary>
        public bool IsUserActivityInProgress(ref ExtensibleApplyResultCode code, bool force)
        {
            if (!IsBusy(force))
            {
                return false;
            }

            code = ExtensibleApplyResultCode.UserActivityInProgress;
            return true;
        }

        public bool IsUserActivityInProgress(ref DownloadResultCode code, bool force)
        {
            if (!IsBusy(force))
            {
                return false;
            }

            code = DownloadResultCode.UserActivityInProgress;
            return true;
        }

        private static bool IsBusy(bool force)
        {
            var isBusy = !force && (bool)ServiceCfg.UserActivity.IsUserBusy;
            _Logger.Info(string.Format("User activity in progress [{0}] (forced [{1}])", isBusy, force));
            return isBusy;
        }
    }
}
