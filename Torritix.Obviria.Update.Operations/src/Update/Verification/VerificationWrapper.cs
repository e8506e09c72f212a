/*
 * Turns the signature check into a plain boolean. Any exception from
 * VerificationProvider.IsTorritixSigned is logged as a warning with only its message and reported
 * as false, so callers need no try block.
 */
using System;

using Torritix.Obviria.Logger;
using Torritix.Obviria.Verification;

namespace Torritix.Obviria.Update.Verification
{
    public static class VerificationWrapper
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(VerificationWrapper));

        /// <summary>
        /// As <see cref="VerificationProvider.IsTorritixSigned"/>, false where that throws (no signature, no file).
        /// </summary>
        public static bool SafeIsTorritixSigned(string file)
        {
            try
            {
                return VerificationProvider.IsTorritixSigned(file);
            }
            catch (Exception ex)
            {
                _Logger.Warn(string.Format("'{0}' is not signed: {1}", file, ex.Message));
                return false;
            }
        }
    }
}
