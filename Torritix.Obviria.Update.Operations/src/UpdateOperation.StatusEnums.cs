using Torritix.Obviria.Logger;
using Torritix.Obviria.Scheduler;
using Torritix.Obviria.ServiceShell.Core;
using Torritix.Obviria.Transfer;
using Torritix.Obviria.UserSettings;
using Torritix.Obviria.Update.Plugin;
using Torritix.Obviria.Verification;
using Torritix.Obviria.WindowsManagement;
using System.Net.NetworkInformation;

namespace Torritix.Obviria.Update.Operations
{
    internal abstract partial class UpdateOperation : Operation
    {
        /// <summary>
        /// Enumaration class to represent the Install Status
        /// </summary>
        private enum InstallStatusEnum
        {
            /// <summary>
            /// Install success
            /// </summary>
            Success,

            /// <summary>
            /// Install failed
            /// </summary>
            Failed
        }

        /// <summary>
        /// Enumaration class to represent the Reboot Required Status
        /// </summary>
        private enum RebootRequiredEnum
        {
            /// <summary>
            /// Reboot is required
            /// </summary>
            Yes,

            /// <summary>
            /// Reboot is not required
            /// </summary>
            No
        }
    }
}
