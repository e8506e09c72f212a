/*
 * Carries an operation's inputs. The base holds the calling application, which Operation exposes
 * through ApplicationInfo, and the entry point name; UpdatesApplyRequest adds the packages, reboot
 * consent and extended options.
 */
using System.Collections.Generic;

using Torritix.Obviria.Update.Operations.Domain;

namespace Torritix.Obviria.Update.Operations
{
    /// <summary>
    /// Who asks for an operation, and through which entry point.
    /// </summary>
    public class OperationRequest
    {
        public ApplicationInfo ApplicationInfo { get; }

        public string InvocationName { get; }

        public OperationRequest(ApplicationInfo applicationInfo, string invocationName)
        {
            ApplicationInfo = applicationInfo;
            InvocationName = invocationName;
        }
    }

    /// <summary>
    /// A request to install packages.
    /// </summary>
    public class UpdatesApplyRequest : OperationRequest
    {
        public List<TorritixUpdatePackageInfo> UpdateComponents { get; }

        public bool RebootConsent { get; }

        /// <summary>
        /// May be null or hold unknown names; read it through the ExtendedParameters helpers, which
        /// return only known names with values of the expected type.
        /// </summary>
        public Dictionary<string, object> ExtendedParameters { get; }

        public UpdatesApplyRequest(ApplicationInfo applicationInfo, string invocationName, List<TorritixUpdatePackageInfo> updateComponents,
            bool rebootConsent, Dictionary<string, object> extendedParameters) : base(applicationInfo, invocationName)
        {
            // Keeps the caller's list itself, so later changes to it show here.
            UpdateComponents = updateComponents;
            RebootConsent = rebootConsent;
            ExtendedParameters = extendedParameters;
        }
    }
}
