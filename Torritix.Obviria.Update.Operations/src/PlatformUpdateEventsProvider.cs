namespace Torritix.Obviria.Update.Operations
{
    using System;
    using System.Management;
    using System.Runtime.InteropServices;

    using Torritix.Obviria.Logger;
    using Torritix.Obviria.ServiceShell.Core;
    using Torritix.Obviria.WindowsManagement;


    /// <summary>
    /// This class provides APIs to integrate with PlatformUpdateEvent WMI providers.
    /// This class is applicable on Windows Agent only.
    /// </summary>
    public class PlatformUpdateEventsProvider
    {
        // WMI path of the PlatformUpdateEvents namespace
        private const string PLATFORM_UPDATE_EVENTS_WMI_PATH = @"Root\Torritix\PlatformUpdateEvents";

        // WMI class name - Window Management Instrumentation (WMI) is the infrastructure for management data and operations on Windows-based operating systems.
        private const string WMI_CLASS_VALUE = "__Class";

        // WMI Namespace
        private const string NAMESPACE_VALUE = "__Namespace";

        // Security descriptor string (SDDL) applied to the WMI namespaces.
        private const string SECURITY_IDENTIFIER = @"O:BAG:BAD:P(A;;0X6003F;;;BA)(A;;0X00013;;;LS)(A;;0X00013;;;NS)S:(AU;SAFA;"
                            + "0X6001F" + ";;;WD)";

        // WMI namespace
        private const string WMI_NAMESPACE = @"Root\Torritix";

        /// <summary>
        /// Appended to a namespace path, this gives that namespace's __SystemSecurity class, e.g.
        /// "Root\Torritix:__SystemSecurity"; its SetSD method replaces the namespace's security
        /// descriptor.
        /// </summary>
        private const string systemSecurityClass = ":__SystemSecurity";

        private const string setSDMethodName = "SetSD";

        private const string securityDescritorPropertyName = "SD";

        private const string setSDReturnValueName = "ReturnValue";

        [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(
            [In] string StringSecurityDescriptor,
            [In] uint StringSDRevision,
            out IntPtr SecurityDescriptor,
            out int SecurityDescriptorSize);

        private static readonly ILog _Logger = LogManager.GetLogger(typeof(PlatformUpdateEventsProvider));
        
        /// <summary>Set the NonCompliance List Information</summary>
        /// <param name="nonComplianceList">Update ReleaseId of the NonCompliance Packages</param>
        public static void Update_NonComplianceListWmiClass(string nonComplianceList)
        {
            // Failures are only logged, never rethrown. The caller gets no signal that WMI was
            // left unchanged.
            try
            {
                INonComplianceList nonComplianceListInstance;
                using (ServiceFactoryPool.Get("WindowsManagement.Principal").Create(out nonComplianceListInstance))
                {
                    // The namespaces must exist before the class is looked up or created. Each
                    // call also reapplies the namespace security.
                    AddPlatformUpdateEventsWmiNamespace();

                    // NCUpdateList is the key, so writing a new list into an existing class would
                    // add a second instance beside the old one. Deleting the class first leaves
                    // only the latest list.
                    if (nonComplianceListInstance.Get() != null)
                    {
                        ResetExistingWmiClass(@"\\.\root\torritix\PlatformUpdateEvents:NonComplianceList");
                    }

                    // This must run after the reset, because the delete removes the class
                    // definition as well as its instances.
                    AddNonComplianceListWmiClass();
                    nonComplianceListInstance.CreateInstance(nonComplianceList);
                    _Logger.Debug("Created/updated NonComplianceList wmi class");
                }
            }
            catch (Exception exception)
            {
                _Logger.Error(string.Format("Error while creating/updating NonCompliance WMI class: {0}", exception));
            }
        }

        /// <summary>Set the PenetrationRate value.</summary>
        /// <param name="penetrationRate">Penetration Rate</param>
        public static void Update_PenetrationRateWmiClass(string penetrationRate)
        {
            try
            {
                IPenetrationRate penetrationRateInstance;
                using (ServiceFactoryPool.Get("WindowsManagement.Principal").Create(out penetrationRateInstance))
                {
                    AddPlatformUpdateEventsWmiNamespace();

                    // UpToDateRate is the key, so the class is cleared here for the same reason as
                    // the non-compliance list. This keeps a single rate instance.
                    if (penetrationRateInstance.Get() != null)
                    {
                         ResetExistingWmiClass(@"\\.\root\torritix\PlatformUpdateEvents:PenetrationRate");
                    }

                    AddPenetrationRateWmiClass();
                    penetrationRateInstance.CreateInstance(penetrationRate);
                    _Logger.Debug("Created/updated PenetrationRate wmi class");
                }
            }
            catch (Exception exception)
            {
                _Logger.Error(string.Format("Error while creating/updating Penetration WMI class: {0}", exception));
            }
        }

        /// <summary>Create/Update UpdateEvents WMI class.</summary>
        /// <param name="updateReleaseId">SWB Release ID</param>
        /// <param name="componentType">Component Type</param>
        /// <param name="eventType">Update Event Type</param>
        /// <param name="executionReturnCode">Return Code</param>
        public static void Update_UpdateEventsWmiClass(string updateReleaseId, int componentType, int eventType, int executionReturnCode)
        {
            try
            {
                IUpdateEvents updateEvents;
                using (ServiceFactoryPool.Get("WindowsManagement.Principal").Create(out updateEvents))
                {
                    AddPlatformUpdateEventsWmiNamespace();
                    // UpdateEvents is never reset. SWBReleaseID is its key, so each release id has
                    // one instance. Writing the same id again overwrites that instance's event
                    // type, component type and return code.
                    AddUpdateEventWmiClass();
                    updateEvents.CreateInstance(updateReleaseId, componentType, eventType, executionReturnCode);
                    _Logger.Debug("Created/updated UpdateEvents wmi class instance");
                }
            }
            catch (Exception exception)
            {
                _Logger.Error(string.Format("Error while creating/updating UpdateEvents WMI class: {0}", exception));
            }
        }

        #region PRIVATE METHODS
        /// <summary>Create platform update event WMI class</summary>
        private static void AddPlatformUpdateEventsWmiNamespace()
        {
            // One catch covers every step. If creating Root\Torritix fails, the child namespace
            // and both security updates are skipped too.
            try
            {
                // Create/Update Torritix WMI namespace
                ManagementClass wmiClass = new ManagementClass("Root", NAMESPACE_VALUE, null);
                // Putting a __Namespace instance creates the namespace or updates it if it already
                // exists, so this is safe to repeat on every call. The parent has to be created
                // before the child below.
                ManagementObject wmiInstance = wmiClass.CreateInstance();
                wmiInstance.Properties["Name"].Value = "Torritix";
                wmiInstance.Put();

                // Create/Update PlatformUpdateEvents WMI namespace
                ManagementClass platformWMiClass = new ManagementClass(WMI_NAMESPACE, NAMESPACE_VALUE, null);
                ManagementObject platformWmiInstance = platformWMiClass.CreateInstance();
                platformWmiInstance.Properties["Name"].Value = "PlatformUpdateEvents";
                platformWmiInstance.Put();

                // Set/Update the platform update events WMI namespace security
                SetNamespaceSecurity(WMI_NAMESPACE);
                SetNamespaceSecurity(PLATFORM_UPDATE_EVENTS_WMI_PATH);
            }
            catch (Exception exception)
            {
                _Logger.Error(string.Format("Error while creating/updating PlatformUpdateEvents WMI namespace: {0}", exception));
            }
        }

        /// <summary>Create NonComplianceList WMI class.</summary>
        private static void AddNonComplianceListWmiClass()
        {
            try
            {
                // Create/Update NonComplianceList WMI class
                ManagementClass platformWMiClass = new ManagementClass(PLATFORM_UPDATE_EVENTS_WMI_PATH, string.Empty, null)
                {
                    [WMI_CLASS_VALUE] = "NonComplianceList",
                    Properties =
                    {
                        { "NCUpdateList", CimType.String, false }
                    }
                };
                // The Key qualifier makes this value the instance's identity, so each distinct
                // list string is a separate instance.
                platformWMiClass.Properties["NCUpdateList"].Qualifiers.Add("Key", true);

                // Save class
                platformWMiClass.Put();
            }
            catch (Exception exception)
            {
                _Logger.Error(string.Format("Error occurred while creating/updating NonComplianceList wmi class: {0}", exception));
            }
        }

        /// <summary>Create PenetrationRate WMI class.</summary>
        private static void AddPenetrationRateWmiClass()
        {
            try
            {
                // Create/Update PenetrationRate WMI class
                ManagementClass platformWMiClass = new ManagementClass(PLATFORM_UPDATE_EVENTS_WMI_PATH, string.Empty, null)
                {
                    [WMI_CLASS_VALUE] = "PenetrationRate",
                    Properties =
                    {
                        { "UpToDateRate", CimType.String, false }
                    }
                };
                // The rate string is the key, so a different rate value is a different instance.
                platformWMiClass.Properties["UpToDateRate"].Qualifiers.Add("Key", true);

                // Save class
                platformWMiClass.Put();
            }
            catch (Exception exception)
            {
                _Logger.Error(string.Format("Error occurred while creating/updating PenetrationRate wmi class: {0}", exception));
            }
        }

        /// <summary>Create UpdateEvents WMI class</summary>
        private static void AddUpdateEventWmiClass()
        {
            try
            {
                // Create/Update UpdateEvents WMI class
                ManagementClass platformWMiClass = new ManagementClass(PLATFORM_UPDATE_EVENTS_WMI_PATH, string.Empty, null)
                {
                    [WMI_CLASS_VALUE] = "UpdateEvents",
                    Properties =
                    {
                        { "EventType", CimType.SInt32, false },
                        { "ComponentType", CimType.SInt32, false },
                        { "SWBReleaseID", CimType.String, false }
                    }
                };
                platformWMiClass.Properties["SWBReleaseID"].Qualifiers.Add("Key", true);
                // This property is added outside the initializer and without a Key qualifier. Only
                // SWBReleaseID identifies an UpdateEvents instance.
                platformWMiClass.Properties.Add("ExecutionReturnCode", CimType.SInt32, false);
                
                // Save class
                platformWMiClass.Put();
                _Logger.Debug("Created/updated UpdateEvents wmi class");
            }
            catch (Exception exception)
            {
                _Logger.Error(string.Format("Error occurred while creating/updating UpdateEvents wmi class: {0}", exception));
            }
        }

        /// <summary>Clears the WMI class.</summary>
        /// <param name="wmiClass">The WMI class.</param>
        private static void ResetExistingWmiClass(string wmiClass)
        {
            try
            {
                using (ManagementClass managementClass = new ManagementClass(wmiClass))
                {
                    if (managementClass.GetInstances() != null)
                    {
                        managementClass.Delete();
                        managementClass.Put();
                    }
                }
            }
            catch (Exception exception)
            {
                _Logger.Error(string.Format("Error occurred while clearing the {0} wmi class: {1} ", wmiClass, exception));
            }
        }

        /// <summary>Set security for the WMI namespace.
        /// Every object must have access control list (ACL) applied to it to define access control requirements. In WMI, namespaces are objects that have an ACL defined for them, and an ACL is governed by a security descriptor.
        /// You use security descriptors, which are composed of the following components:
        /// 1) The owner of the object,
        /// 2) The primary group for the object,
        /// 3) A discretionary access control list (DACL) that identifies the users and groups allowed or denied access, and
        /// 4) A system access control list (SACL) that controls the logging of attempts to access an object.
        /// The security descriptor consists of the following values: 
        /// O:BA - Owned by the built-in administrators
        /// G:BA - Group is the built-in administrators
        /// D:P - Starts a protected discretionary access control list (DACL)
        ///     (A;;0X6003F;;;BA) - Allows full namespace access to built-in administrators
        ///     (A;;0X00013;;;LS) - Allows limited access to the local service account
        ///     (A;;0X00013;;;NS) - Allows limited access to the network service account
        /// S: - Starts the system access control list (SACL)
        ///     (AU;SAFA;0X6001F;;;WD) - Audits successful and failed access by everyone
        /// </summary>
        /// <param name="wmiNamespaceName">The WMI namespace name.</param>
        private static void SetNamespaceSecurity(string wmiNamespaceName)
        {
            // This is declared outside the outer try so that the outer finally can release the
            // unmanaged descriptor whatever step fails.
            IntPtr bOut = IntPtr.Zero;
            try
            {
                ManagementPath defPath = new ManagementPath(wmiNamespaceName + systemSecurityClass);
                int cbSd;
                // The class is read with a 25-second timeout and with amended qualifiers.
                ObjectGetOptions objectGetOptions = new ObjectGetOptions(null, new TimeSpan(0, 0, 0, 25), true);
                ManagementClass managementClass = new ManagementClass(defPath, objectGetOptions);

                try
                {
                    // Revision 1 (SDDL_REVISION_1) is the only revision this API accepts. On
                    // success, cbSd receives the size in bytes of the self-relative descriptor.
                    if (!ConvertStringSecurityDescriptorToSecurityDescriptor(SECURITY_IDENTIFIER, 1, out bOut, out cbSd))
                    {
                        int nErrorCode = Marshal.GetLastWin32Error();
                        _Logger.Error(string.Format("ConvertStringSecurityDescriptorToSecurityDescriptor API Error: {0}", nErrorCode));
                    }

                    // SetSD takes the descriptor as a byte array, so the unmanaged cbSd bytes are
                    // copied into managed memory.
                    byte[] buffer = new byte[cbSd];
                    Marshal.Copy(bOut, buffer, 0, cbSd);

                    ManagementBaseObject inParams = managementClass.GetMethodParameters(setSDMethodName);
                    inParams[securityDescritorPropertyName] = buffer;

                    ManagementBaseObject outParams = managementClass.InvokeMethod(setSDMethodName, inParams, null);
                    // SetSD returns 0 on success. A non-zero result is only logged, and the method
                    // carries on to the debug line.
                    if ((uint)outParams[setSDReturnValueName] != 0)
                    {
                        _Logger.Error("SetNamespaceSecurity error, SetSD returns: " + outParams[setSDReturnValueName]);
                    }

                    _Logger.Debug("New string security descriptor has been set");
                }
                catch (Exception ex)
                {
                    _Logger.Error("SetNamespaceSecurity error", ex);
                }
                finally
                {
                    // Only the management class is disposed here. The unmanaged descriptor is
                    // released in the outer finally, which also runs if building the class throws.
                    managementClass.Dispose();
                }
            }
            finally
            {
                if (bOut != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(bOut);
                    bOut = IntPtr.Zero;
                }
            }
        }
        #endregion
    }
}
