/*
 * Static helpers that read and change the local machine's state: they create a System Restore
 * point while the restore-point creation frequency is briefly forced to zero, report the system
 * model, power source, BitLocker and TPM status, suspend and resume BitLocker key protectors on
 * boot volumes, and read BIOS password status over WMI. The static fields _System and _isServer
 * are shared by every model lookup, and SetClassForTest swaps them for fixed test values. The
 * volume list filled by SuspendBitLockerOnOSVolume is what ReEnableBitLockerOnOSVolume later takes
 * to resume protection on those same volumes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using Torritix.Obviria.FrameworkCore.WMI;
using Torritix.Obviria.FrameworkCore.Storage;
using Torritix.Obviria.Logger;
using Torritix.Obviria.Interop;

namespace Torritix.Obviria.Update.Operations.Domain
{
    /// <summary>
    /// Stateless apart from the two static system fields, so every member is called on the type and
    /// sees the same cached ComputerSystem.
    /// </summary>
    internal class LocalSystem
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(LocalSystem));
        /// <summary>
        /// CreateSystemRestore writes 0 here for the length of one restore-point creation and then
        /// puts back the earlier value, or removes the value if there was none.
        /// </summary>
        private const string _SystemRestoreFrequencyValuePath = @"HKLM\Software\Microsoft\Windows NT\CurrentVersion\SystemRestore\SystemRestorePointCreationFrequency";
        /// <summary>
        /// IsSystemRestoreEnabled reads this value and treats only a stored 1 as enabled.
        /// </summary>
        private const string _SystemRestoreEnabledValuePath = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore\RPSessionInterval";
        
        /// <summary>
        /// Single throws unless the WMI query returns exactly one ComputerSystem; as a static field
        /// initializer, that exception surfaces as a TypeInitializationException on first use of
        /// the class.
        /// </summary>
        static ComputerSystem _System = (from ComputerSystem cs in ComputerSystem.GetInstances() select cs).Single<ComputerSystem>();
        static bool _isServer = false;

        /// <summary>
        /// Returns true only when the begin and end calls both succeed; a disabled restore setting,
        /// either call failing, or any exception (logged) gives false.
        /// </summary>
        public static bool CreateSystemRestore(string restorePointName)
        {
            try
            {
                // Check SystemRestore enabled
                if (!IsSystemRestoreEnabled())
                {
                    _Logger.Info("System Restore is disabled");
                    return false;
                }

                // Save Current RestorePoint Creation Frequency
                bool hasRestoreFrequencyValue = Registry.GetValue(_SystemRestoreFrequencyValuePath, null) != null;
                // The old frequency is captured before the first CreateRestorePoint call, so the
                // finally block below can put it back on every path, including the early returns.
                int oldRestoreFrequency = SaveCurrentRestoreFrequency(hasRestoreFrequencyValue);

                // Begin and end must be issued as a pair with the same name; if begin fails, end
                // is not attempted.
                try
                {
                    // Begin the restore point
                    if (!SystemRestore.CreateRestorePoint(restorePointName, SystemRestore.SystemRestoreEventType.BeginSystemChange, SystemRestore.SystemRestorePointType.Device_Driver_Install))
                        return false;

                    // End the restore point
                    if (!SystemRestore.CreateRestorePoint(restorePointName, SystemRestore.SystemRestoreEventType.EndSystemChange, SystemRestore.SystemRestorePointType.Device_Driver_Install))
                        return false;
                }
                finally
                {
                    // Reset Current RestorePoint Creation Frequency, also when a restore point could not be made
                    RestoreCurrentRestoreFrequency(hasRestoreFrequencyValue, oldRestoreFrequency);
                }

                return true;
            }
            catch (Exception ex)
            {
                _Logger.Error(ex.ToString(), ex);
                return false;
            }
        }

        /// <summary>
        /// Save Current SystemRestorePointCreationFrequency 
        /// </summary>
        /// <param name="hasRestoreFrequencyValue"></param>
        /// <returns>return current SystemRestorePointCreationFrequency</returns>
        private static int SaveCurrentRestoreFrequency(bool hasRestoreFrequencyValue)
        {
            // Stays 0 when no value existed; that 0 is then ignored on restore because the value
            // is deleted instead.
            int oldRestoreFrequency = 0;
            if (hasRestoreFrequencyValue)
            {
                // The cast unboxes to int, so it expects the stored value to come back as an int.
                oldRestoreFrequency = (int)Registry.GetValue(_SystemRestoreFrequencyValuePath, 0);
                Registry.SetValue(_SystemRestoreFrequencyValuePath, 0, Microsoft.Win32.RegistryValueKind.DWord);
            }
            else
            {
                Registry.SetValue(_SystemRestoreFrequencyValuePath, 0, Microsoft.Win32.RegistryValueKind.DWord);
            }
            return oldRestoreFrequency;
        }

        private static bool IsSystemRestoreEnabled()
        {
            // A missing value becomes 0 and reads as disabled; e.g. a stored 1 gives true, while 0
            // or 2 give false.
            return (int)(Registry.GetValue(_SystemRestoreEnabledValuePath, null) ?? 0) == 1;
        }

        private static void RestoreCurrentRestoreFrequency(bool hasRestoreFrequencyValue, int oldRestoreFrequency)
        {
            // Mirrors SaveCurrentRestoreFrequency: an existing value gets its old number back, and
            // a value that did not exist before is deleted so the registry returns to its earlier
            // shape.
            if (hasRestoreFrequencyValue)
                Registry.SetValue(_SystemRestoreFrequencyValuePath, oldRestoreFrequency, Microsoft.Win32.RegistryValueKind.DWord);
            else
                Registry.DeleteValue(_SystemRestoreFrequencyValuePath);
        }

        /// <summary>
        /// Logs the model on every call, so each IsServer check also writes a log line.
        /// </summary>
        public static string SystemModel()
        {
            string systemModel = GetModel();
            _Logger.Info("SystemModelNumber [" + systemModel + "]");
            return systemModel;
        }

        /// <summary>
        /// Checks if the system is poweredge
        /// </summary>
        /// <returns></returns>
        public static bool IsServer()
        {
            // Case-insensitive substring match on the model string; in test mode with isServer
            // set, GetModel returns "PoweredgeTestModel", which matches and gives true.
            return Regex.IsMatch(SystemModel(), "poweredge", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Checks if the power adapter is connected
        /// </summary>
        /// <returns></returns>
        public static bool IsPowerAdapterConnected()
        {
            // False covers both running on battery and an unknown power state, as the log text
            // reflects.
            bool isPluggedIn = PlatformAPI.IsSystemPluggedIn();
            _Logger.Info(isPluggedIn ? "Power Adapter Status [Online]" : "Power Adapter Status [Offline or Unknown]");
            return isPluggedIn;
        }

        /// <summary>
        /// Checks if the bitlocker feature is enabled for any volume
        /// </summary>
        /// <returns></returns>
        public static bool IsBitLockerEnabledOnAnyVolume()
        {
            bool isBitlockerEnabled = false;
            // Walks all encryptable volumes, not just boot volumes, and stops at the first whose
            // status is ProtectionOn or ProtectionOff; a volume reporting ProtectionOff still
            // counts as BitLocker-enabled. With no volumes the result is false.
            foreach (EncryptableVolume volume in EncryptableVolume.GetInstances().Cast<EncryptableVolume>())
            {
                uint protectionStatus;
                volume.GetProtectionStatus(out protectionStatus);
                if (protectionStatus == (uint)BitLockerEncryptionStatus.ProtectionOn || protectionStatus == (uint)BitLockerEncryptionStatus.ProtectionOff)
                {
                    isBitlockerEnabled = true;
                    break;
                }
            }
            {
                string bitlockerStatusMessage = isBitlockerEnabled ? "BitLocker is Enabled on at least one drive" : "BitLocker is Disabled";
                _Logger.Info(bitlockerStatusMessage);            
                return isBitlockerEnabled;
            }
        }

        /// <summary>
        /// Checks If OS Exists  on any Encrypted BitLocker Volume
        /// </summary>
        /// <returns></returns>
        public static bool IsBitLockerEnabledOnAnyOSVolume(ref bool isBitlockerStatusLogged)
        {
            // Collects boot volumes that report ProtectionOn or ProtectionOff; only its emptiness
            // and count are used.
            List<EncryptableVolume> encryptedBootVolumes = new List<EncryptableVolume>();
            // Only boot volumes are kept; the join below matches them to BitLocker volumes by
            // DeviceID, so non-boot encrypted drives are ignored.
            IEnumerable<Volume> encryptableVolumes = Volume.GetInstances().Cast<Volume>().Where(volume => volume.BootVolume == true);
            uint protectionStatus;

            foreach (EncryptableVolume volume in
                     from EncryptableVolume encryptedvolume in EncryptableVolume.GetInstances().Cast<EncryptableVolume>()
                     join Volume osVolume in encryptableVolumes on encryptedvolume.DeviceID equals osVolume.DeviceID
                     select encryptedvolume)
            {
                volume.GetProtectionStatus(out protectionStatus);
                if (protectionStatus == (uint)BitLockerEncryptionStatus.ProtectionOn ||
                        protectionStatus == (uint)BitLockerEncryptionStatus.ProtectionOff)
                {
                    encryptedBootVolumes.Add(volume);
                }
            }
            // The ref flag lets a caller that polls repeatedly log the status only once; the
            // caller must pass the same variable on each call for this to work.
            if (!isBitlockerStatusLogged)
            {
                // The count is the number of boot volumes with ProtectionOn or ProtectionOff, e.g.
                // two such volumes log "at least [2] OS volume(s)".
                string volumeMessage = encryptedBootVolumes.Any() ? string.Format("BitLocker is enabled on at least [{0}] OS volume(s)", encryptedBootVolumes.Count) : "Bitlocker is not enabled on any OS volume";
                _Logger.Info(volumeMessage);
                isBitlockerStatusLogged = true;
            }
            return encryptedBootVolumes.Any();
        }
        /// <summary>
        /// Checks if BitLocker suspend operation is in progress
        /// </summary>
        /// <returns></returns>
        public static bool IsBitLockerOperationInProgress()
        {
            // Despite its name, this list holds boot volumes whose conversion is in progress, and
            // only its emptiness is returned.
            List<EncryptableVolume> encryptedBootVolumes = new List<EncryptableVolume>();
            IEnumerable<Volume> encryptableVolumes = Volume.GetInstances().Cast<Volume>().Where(volume => volume.BootVolume == true);
            uint getConversionStatusRetVal, conversionStatus, encryptionPercentage, encryptionFlags, wipingStatus, wipingPercentage;
            foreach (EncryptableVolume volume in
                     from EncryptableVolume encryptedVolume in EncryptableVolume.GetInstances().Cast<EncryptableVolume>()
                     join Volume osVolume in encryptableVolumes on encryptedVolume.DeviceID equals osVolume.DeviceID
                     select encryptedVolume)
            {
                // Conversion status is read per boot volume; conversionStatus is examined only
                // when the call returns 0.
                getConversionStatusRetVal = volume.GetConversionStatus(0, out conversionStatus, out encryptionPercentage, out encryptionFlags,
                     out wipingStatus, out wipingPercentage);
                if (getConversionStatusRetVal == 0)
                {
                    // check the conversion status
                    // refer https://msdn.microsoft.com/en-us/library/windows/desktop/aa376433(v=vs.85).aspx
                    if (conversionStatus == 2 || conversionStatus == 3)// 2(FULLY_ENCRYPTING) 3(ENCRYPTION_PAUSED)
                    {
                        _Logger.Info(!string.IsNullOrEmpty(volume.DriveLetter) ? "BitLocker activity is detected for Volume [" + volume.DriveLetter + "]" :
                           "BitLocker activity is detected for DeviceID [" + volume.DeviceID + "]");
                        encryptedBootVolumes.Add(volume);
                    }
                    else
                    {
                        _Logger.Info(!string.IsNullOrEmpty(volume.DriveLetter) ? "BitLocker activity is not detected for Volume [" + volume.DriveLetter + "]" : "BitLocker activity is not detected for DeviceID [" + volume.DeviceID + "]");
                    }
                }
                else if (getConversionStatusRetVal == (uint)BitLockerRetVal.OperationFailedDueLockedVolume)
                {
                    _Logger.Info(!string.IsNullOrEmpty(volume.DriveLetter) ? "BitLocker has a locked volume for " + volume.DriveLetter : "BitLocker has is has a locked DeviceID " + volume.DeviceID);
                }
                else
                {
                    // Any other return code is only a warning and the volume is treated as not
                    // converting.
                    _Logger.Warn(String.Format("Warning unable to check if BitLocker operation is in progress. BitLocker has return code: {0}", getConversionStatusRetVal));
                }
            }

            // True if at least one boot volume reported status 2 or 3.
            return encryptedBootVolumes.Any();
        }

        /// <summary>
        /// Suspend Bitlocker for OS volume
        /// </summary>
        /// <param name="bitLockerOsVolumes">Receives the OS volumes on which bitlocker has been suspended.</param>
        public static bool SuspendBitLockerOnOSVolume(out IList<EncryptableVolume> bitLockerOsVolumes)
        {
            // Set only after at least one successful suspend, so the result is false when no boot
            // volume is protected or every suspend fails.
            bool bitlockerEnabledOnOSVolume = false;
            // Assigned before any WMI work, so the caller always gets a list, empty when nothing
            // was suspended.
            bitLockerOsVolumes = new List<EncryptableVolume>();
            IEnumerable<Volume> encryptableVolumes = Volume.GetInstances().Cast<Volume>().Where(volume => volume.BootVolume == true);
            uint protectionStatus;

            foreach (EncryptableVolume volume in
                     from EncryptableVolume encryptedvolume in EncryptableVolume.GetInstances().Cast<EncryptableVolume>()
                     join Volume osVolume in encryptableVolumes on encryptedvolume.DeviceID equals osVolume.DeviceID
                     select encryptedvolume)
            {
                volume.GetProtectionStatus(out protectionStatus);
                if (protectionStatus == (uint)BitLockerEncryptionStatus.ProtectionOn ||
                        protectionStatus == (uint)BitLockerEncryptionStatus.ProtectionOff)
                {
                    uint suspendRetVal = volume.DisableKeyProtectors(1);//1 is Suspend
                    if (suspendRetVal == (uint)BitLockerRetVal.BitLockerSuccess)
                    {
                        _Logger.Info(!string.IsNullOrEmpty(volume.DriveLetter) ? "BitLocker has been suspended for volume for " + volume.DriveLetter :
                            "BitLocker has been suspended for DeviceID " + volume.DeviceID);
                        bitlockerEnabledOnOSVolume = true;
                        // Only successfully suspended volumes are recorded; locked volumes or
                        // failed suspends are left out and so will not be resumed later by
                        // ReEnableBitLockerOnOSVolume.
                        bitLockerOsVolumes.Add(volume);
                    }
                    else if (suspendRetVal == (uint)BitLockerRetVal.OperationFailedDueLockedVolume)
                    {
                        _Logger.Info(!string.IsNullOrEmpty(volume.DriveLetter) ? "BitLocker has a locked volume for " + volume.DriveLetter : "BitLocker has is has a locked DeviceID " + volume.DeviceID);
                    }
                    else
                    {
                        _Logger.Warn(String.Format("Unable to suspend BitLocker. Return code: {0}", suspendRetVal));
                    }
                }
            }
            return bitlockerEnabledOnOSVolume;
        }

        /// <summary>
        /// Reenable Bitlocker for OS volume
        /// </summary>
        /// <param name="bitLockerOsVolumes">Bitlocker instances on which protection was suspended</param>
        public static bool ReEnableBitLockerOnOSVolume(List<EncryptableVolume> bitLockerOsVolumes)
        {
            // Starts true and is cleared only by an unexpected return code, so an empty list,
            // missing key protectors or a non-encrypted volume all still report success.
            bool isBitLockerReEnabled = true;
            uint protectionStatus;
            foreach (EncryptableVolume volume in bitLockerOsVolumes)
            {
                // Volumes whose status is neither ProtectionOn nor ProtectionOff are skipped
                // without a log entry and do not affect the result.
                volume.GetProtectionStatus(out protectionStatus);
                if (protectionStatus == (uint)BitLockerEncryptionStatus.ProtectionOff ||
                        protectionStatus == (uint)BitLockerEncryptionStatus.ProtectionOn)
                {
                    // Called for ProtectionOn as well as ProtectionOff volumes, so an already
                    // protected volume also goes through the resume call.
                    uint enableRetVal = volume.EnableKeyProtectors();
                    if (enableRetVal == (uint)BitLockerRetVal.BitLockerSuccess)
                    {
                        _Logger.Info(!string.IsNullOrEmpty(volume.DriveLetter) ? "BitLocker protection is resumed for volume  " + volume.DriveLetter : "BitLocker protection is resumed for DeviceID " + volume.DeviceID);
                    }
                    else if (enableRetVal == (uint)BitLockerRetVal.ErrorKeyProtectorNotSet)
                    {
                        // No key protectors is logged as information and still counts as
                        // re-enabled.
                        _Logger.Info(!string.IsNullOrEmpty(volume.DriveLetter) ? "No key protectors exist for volume " + volume.DriveLetter : "No key protectors exist for DeviceID " + volume.DeviceID);
                    }
                    else if (enableRetVal == (uint)BitLockerRetVal.OperationFailedDueNonEncryptedVolume)
                    {
                        _Logger.Info(!string.IsNullOrEmpty(volume.DriveLetter) ? "Bitlocker is not enabled for volume " + volume.DriveLetter : "Bitlocker is not enabled for DeviceID " + volume.DeviceID);
                    }
                    else
                    {
                        _Logger.Warn(String.Format("Failed to resume BitLocker protection. Return code: {0}", enableRetVal));
                        isBitLockerReEnabled = false;
                    }
                }
            }
            return isBitLockerReEnabled;
        }

        /// <summary>
        /// Checks if TPM is utilized 
        /// </summary>
        /// <returns></returns>
        public static bool IsTrustedPlatformModuleUtilized()
        {
            // True only when the TPM reports activated, enabled and owned all at once; any one
            // false gives false.
            bool isTpmUtilized = false;
            Tpm objTpm = new Tpm();
            bool isTmpActivated;
            // The three query calls run in this order and their own return values are not checked;
            // only the out flags decide the result.
            objTpm.IsActivated(out isTmpActivated);
            bool isTmpEnabled;
            objTpm.IsEnabled(out isTmpEnabled);
            bool isTmpOwned;
            objTpm.IsOwned(out isTmpOwned);
            if (isTmpActivated && isTmpEnabled && isTmpOwned)
            {
                isTpmUtilized = true;
            }
            return isTpmUtilized;
        }

        /// <summary>
        /// This gets the system model from WMI.
        /// </summary>
        /// <returns>model</returns>
        private static string GetModel()
        {
            // The order matters: test mode with isServer set returns a name that IsServer matches,
            // test mode without it returns "TestModel", and otherwise the real WMI model is used.
            if (_System == null && _isServer) { return "PoweredgeTestModel"; }
            if (_System != null) { return _System.Model; }
            return "TestModel";
        }

        /// <summary>
        /// This gets the chasis sku number which is the machine model used in catalog.
        /// </summary>
        /// <returns>model</returns>
        private static string GetSystemSkuNumber()
        {
            // In test mode, where _System is null, a fixed placeholder is returned instead of the
            // WMI ChassisSKUNumber.
            if (_System != null) { return _System.ChassisSKUNumber; }
            return "TestSku";
        }

        /// <summary>
        /// This will be mocked for tests
        /// </summary>
        /// <param name="isServer"></param>
        public static void SetClassForTest(bool isServer = false)
        {
            // Both fields are static, so this switches every later model lookup in the process to
            // the test strings until the process ends.
            _System = null;
            _isServer = isServer;
        }

        /// <summary> Get BIOS admin/system password: WMI - " root\dcim\sysman\wmisecurity" </summary>
        /// <param name="passwordType">Admin/System</param>
        /// <returns> whether  the password is set or not </returns>
        public static BiosPasswordStatus GetBiosPasswordStatusFromWmi(string passwordType)
        {
            // Stays None when the WMI class cannot be opened or when no instance has a matching
            // NameId.
            BiosPasswordStatus passStatus = BiosPasswordStatus.None;
            try
            {
                // Opens the PasswordObject class in the local root\dcim\sysman\wmisecurity
                // namespace and enumerates all of its instances.
                using (var searcher = new ManagementClass(@"\\.\root\dcim\sysman\wmisecurity:PasswordObject"))
                {
                    foreach (ManagementBaseObject queryObj in searcher.GetInstances())
                    {
                        try
                        {
                            // Exact, case-sensitive comparison with the requested type; an
                            // instance that throws here, for example because of a null property
                            // value, is logged and the loop moves on to the next instance.
                            if (queryObj.Properties["NameId"].Value.ToString() != passwordType) { continue; }

                            // The first matching instance decides the result, and any later
                            // instances are not read.
                            return GetPasswordStatus(queryObj);
                        }
                        catch (Exception ex)
                        {
                            _Logger.Error("Unable to get Password Set value from WMI class instance", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _Logger.Error("Unable to get Password Set value from WMI class", ex);
            }
            return passStatus;
        }

        /// <summary> Determines whether the password is set or not </summary>
        /// <param name="instance">ManagementBaseObject instance which contains the fields PasswordId, NameId, IsPasswordSet, SecHandle, PropPolicy,IdByte</param>
        /// <returns> Returns the password status </returns>
        private static BiosPasswordStatus GetPasswordStatus(ManagementBaseObject instance)
        {
            BiosPasswordStatus passStatus = BiosPasswordStatus.None;
            if (instance != null || instance.Properties != null)
            {
                string passcheck = instance.Properties["IsPasswordSet"].Value.ToString();
                // The property is compared as text: "0" means Unset, "1" means Set, and any other
                // value gives None.
                switch (passcheck)
                {
                    case "0":
                        return BiosPasswordStatus.Unset;
                    case "1":
                        return BiosPasswordStatus.Set;
                    default:
                        return BiosPasswordStatus.None;
                }
            }
            return passStatus;
        }
    }
}
