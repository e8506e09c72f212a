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
