/*
 * Asks WMI's SystemRestore class to record a restore point event by calling its static
 * CreateRestorePoint method with a description and two enum codes.
 */
using System;
using System.Management;

namespace Torritix.Obviria.FrameworkCore.WMI
{
    /// <summary>
    /// The SystemRestore class of root\default.
    /// </summary>
    public static class SystemRestore
    {
        public enum SystemRestoreEventType
        {
            BeginSystemChange = 100,
            EndSystemChange = 101,
        }

        public enum SystemRestorePointType
        {
            Device_Driver_Install = 10,
        }

        /// <summary>
        /// Records a restore point event; true when WMI accepts it.
        /// </summary>
        public static bool CreateRestorePoint(string description, SystemRestoreEventType eventType, SystemRestorePointType restorePointType)
        {
            using (var managementClass = new ManagementClass(@"root\default:SystemRestore"))
            {
                // Fills the method's own parameter object. The enums are cast to uint before they
                // are stored, and a ReturnValue of 0 is the only success.
                var parameters = managementClass.GetMethodParameters("CreateRestorePoint");
                parameters["Description"] = description;
                parameters["EventType"] = (uint)eventType;
                parameters["RestorePointType"] = (uint)restorePointType;
                return Convert.ToUInt32(managementClass.InvokeMethod("CreateRestorePoint", parameters, null)["ReturnValue"]) == 0;
            }
        }
    }
}
