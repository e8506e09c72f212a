/*
 * Wraps BitLocker's WMI volume class. GetInstances lists the volumes, two properties identify
 * them, and four methods invoke WMI methods on the bound instance through WmiObject.Invoke. Each
 * returns the uint ReturnValue and copies named output parameters into out arguments. The enums
 * are uint-based, so those return codes and status values can be cast to them.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace Torritix.Obviria.FrameworkCore.WMI
{
    public enum BitLockerEncryptionStatus : uint
    {
        ProtectionOff = 0,
        ProtectionOn = 1,
        ProtectionUnknown = 2,
    }

    public enum BitLockerRetVal : uint
    {
        BitLockerSuccess = 0,
        /// <summary>
        /// Values above int.MaxValue, such as 0x80310000, require the uint underlying type.
        /// </summary>
        OperationFailedDueLockedVolume = 0x80310000,
        OperationFailedDueNonEncryptedVolume = 0x80310001,
        ErrorKeyProtectorNotSet = 0x80310008,
    }

    /// <summary>
    /// Win32_EncryptableVolume, a volume that BitLocker can protect.
    /// </summary>
    public sealed class EncryptableVolume : WmiObject
    {
        private EncryptableVolume(ManagementObject managementObject) : base(managementObject)
        {
        }

        public static IEnumerable<EncryptableVolume> GetInstances()
        {
            return GetInstances(@"root\cimv2\security\microsoftvolumeencryption:Win32_EncryptableVolume", instance => new EncryptableVolume(instance));
        }

        public string DeviceID => Get<string>(nameof(DeviceID));

        public string DriveLetter => Get<string>(nameof(DriveLetter));

        public uint GetProtectionStatus(out uint protectionStatus)
        {
            var returnValue = Invoke(nameof(GetProtectionStatus), out var outParameters);
            protectionStatus = Convert.ToUInt32(outParameters["ProtectionStatus"]);
            return returnValue;
        }

        public uint GetConversionStatus(uint precisionFactor, out uint conversionStatus, out uint encryptionPercentage, out uint encryptionFlags,
            out uint wipingStatus, out uint wipingPercentage)
        {
            // The precision factor goes in as the PrecisionFactor input. All five outputs are read
            // after the call whatever the return code, and Convert.ToUInt32 turns a null output
            // into 0.
            var returnValue = Invoke(nameof(GetConversionStatus), out var outParameters, ("PrecisionFactor", precisionFactor));
            conversionStatus = Convert.ToUInt32(outParameters["ConversionStatus"]);
            encryptionPercentage = Convert.ToUInt32(outParameters["EncryptionPercentage"]);
            encryptionFlags = Convert.ToUInt32(outParameters["EncryptionFlags"]);
            wipingStatus = Convert.ToUInt32(outParameters["WipingStatus"]);
            wipingPercentage = Convert.ToUInt32(outParameters["WipingPercentage"]);
            return returnValue;
        }

        /// <summary>
        /// Suspends protection for <paramref name="disableCount"/> restarts.
        /// </summary>
        public uint DisableKeyProtectors(uint disableCount)
        {
            // Only the return code is used, so the output object is discarded.
            return Invoke(nameof(DisableKeyProtectors), out _, ("DisableCount", disableCount));
        }

        public uint EnableKeyProtectors()
        {
            // Takes no inputs, so the params array is empty and no parameter is set.
            return Invoke(nameof(EnableKeyProtectors), out _);
        }
    }
}
