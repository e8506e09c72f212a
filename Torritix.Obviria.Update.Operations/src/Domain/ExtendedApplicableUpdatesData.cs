/*
 * Collects a scan's outcome while the scan builds it. One return code is set, auxiliary flags
 * accumulate, and an extended inventory error and the catalog-use switches are recorded. The
 * applicable packages are kept as objects, but the up-to-date and failed ones are stored as JSON
 * strings made when each is added. A fresh instance reports ScanFailed with no flags until
 * SetScanResultCode is called, so a scan that stops early still reads as failed. The list getters
 * return the live internal lists, so changes made through them alter the result itself.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Torritix.Obviria.Update.Operations.Domain
{
    /// <summary>
    /// The result of a scan: the applicable packages, the up-to-date and failed ones (as JSON), the return code and what went wrong.
    /// </summary>
    public class ExtendedApplicableUpdatesData : OperationResult
    {
        /// <summary>
        /// How a scan ended. Members that name one outcome share its value.
        /// </summary>
        public enum ScanReturnCodes
        {
            Success = 0,
            /// <summary>
            /// Both names are 0, so a switch cannot use them as two separate case labels.
            /// </summary>
            ScanSuccessful = Success,
            ScanFailed = 1,
            ScanNoUpdatesAvailable = 2,
            ScanSuccessButNoUpdatesAvailable = 3,
            BaseLocationNotFound = 4,
            InventoryComponentCollectionFailure = 5,
            SystemIdNotFound = 6,
        }

        /// <summary>
        /// Each member is its own bit, so several causes can be recorded together: a failed
        /// inventory (2) plus a bad catalog (8) is stored as 10.
        /// </summary>
        [Flags]
        public enum AuxiliaryScanCodes
        {
            None = 0,
            WasCachedResult = 1,
            ScanFailedInventory = 2,
            ScanFailedCatalogDownload = 4,
            ScanFailedBadCatalog = 8,
            ScanFailedIndexOutOfDate = 16,
            ScanFailedUnsupportedSystemId = 32,
            ScanFailedMissingSupportedXmlCatalogsFile = 64,
            CatalogLoadFailedCheckLogs = 128,
        }

        /// <summary>
        /// Why the inventory could not be read.
        /// </summary>
        public enum ExtendedAuxiliaryScanCodes
        {
            /// <summary>
            /// The values after None count up from 1 in declaration order, so inserting a member
            /// renumbers every member after it, and any stored or transmitted number changes
            /// meaning.
            /// </summary>
            None = 0,
            scanStateRootError,
            scanStateRootError2,
            scanStateSystemNodeError,
            scanStateMissingSystem,
            scanStateMissingSystem2,
            scanStateMissingOperatingSystem,
            scanStateMissingOperatingSystem2,
            scanStateMissingDevice,
            scanStateMissingDevice2,
            scanStateCorruptValues,
        }

        private readonly List<string> _UpToDateUpdates = new List<string>();
        private readonly List<string> _FailedUpdates = new List<string>();
        private readonly List<string> _DiagnosticMessages = new List<string>();
        private readonly List<SupportedCatalogInformation> _FailedCatalogs = new List<SupportedCatalogInformation>();
        /// <summary>
        /// With this default, a result whose code was never set reports failure, not success.
        /// </summary>
        private ScanReturnCodes _ReturnCode = ScanReturnCodes.ScanFailed;
        private AuxiliaryScanCodes _AuxiliaryFlags;
        private bool _IsCustomCatalogUsed;
        private bool _IsNMinusOneIndexCatalogUsed;

        public List<TorritixUpdatePackageInfo> PdkUpdates { get; private set; } = new List<TorritixUpdatePackageInfo>();

        /// <summary>
        /// Stays None unless set, and only the last value set is kept.
        /// </summary>
        public ExtendedAuxiliaryScanCodes ExtendedAuxiliaryErrorCode { get; private set; }

        public bool IsBkcCompliant { get; private set; }

        public static ExtendedApplicableUpdatesData CreateEmptyExtendedApplicableUpdatesData()
        {
            return new ExtendedApplicableUpdatesData();
        }

        /// <summary>
        /// Null is replaced by an empty list, so PdkUpdates is not null after this call.
        /// </summary>
        public void SetPdkUpdates(List<TorritixUpdatePackageInfo> pdkUpdates) => PdkUpdates = pdkUpdates ?? new List<TorritixUpdatePackageInfo>();

        public ScanReturnCodes GetReturnCode() => _ReturnCode;

        public void SetScanResultCode(ScanReturnCodes returnCode) => _ReturnCode = returnCode;

        /// <summary>
        /// Flags are ORed in and nothing here clears them: adding WasCachedResult (1) to a result
        /// holding 2 gives 3. TestAnyAuxiliaryFlags then answers true for a mask sharing any bit,
        /// for example 3 against 1|32.
        /// </summary>
        public void SetScanAuxiliaryFlags(AuxiliaryScanCodes flags) => _AuxiliaryFlags |= flags;

        /// <summary>
        /// True when any of <paramref name="flags"/> is set.
        /// </summary>
        public bool TestAnyAuxiliaryFlags(AuxiliaryScanCodes flags) => (_AuxiliaryFlags & flags) != 0;

        public void SetExtendedAuxiliaryErrorCode(ExtendedAuxiliaryScanCodes code) => ExtendedAuxiliaryErrorCode = code;

        public void IsCustomCatalogUsed(bool isUsed) => _IsCustomCatalogUsed = isUsed;

        public bool GetCustomCatalogInfo() => _IsCustomCatalogUsed;

        public void IsNMinusOneIndexCatalogUsed(bool isUsed) => _IsNMinusOneIndexCatalogUsed = isUsed;

        public bool GetNMinusOneIndexCatalogInfo() => _IsNMinusOneIndexCatalogUsed;

        public void SetIsBKCCompliant(bool isCompliant) => IsBkcCompliant = isCompliant;

        /// <summary>
        /// The package is serialized at this point, so later changes to the object do not appear in
        /// the stored JSON.
        /// </summary>
        public void AddUpToDateTorritixUpdatePackageInfo(TorritixUpdatePackageInfo package) => _UpToDateUpdates.Add(JsonConvert.SerializeObject(package));

        /// <summary>
        /// The up-to-date packages, each as JSON.
        /// </summary>
        public List<string> GetUpToDateTorritixUpdatePackageInfoList() => _UpToDateUpdates;

        /// <summary>
        /// The same snapshot rule holds here, and GetFailedTorritixUpdatePackageInfoList returns
        /// these strings, not the package objects.
        /// </summary>
        public void AddFailedTorritixUpdatePackageInfo(TorritixUpdatePackageInfo package) => _FailedUpdates.Add(JsonConvert.SerializeObject(package));

        /// <summary>
        /// The packages whose applicability could not be decided, each as JSON.
        /// </summary>
        public List<string> GetFailedTorritixUpdatePackageInfoList() => _FailedUpdates;

        public void AddDiagnosticMessage(string message) => _DiagnosticMessages.Add(message);

        /// <summary>
        /// The catalog object itself is added by reference, and GetFailedCatalogList returns this
        /// same list.
        /// </summary>
        public void AddFailedCatalog(SupportedCatalogInformation catalog) => _FailedCatalogs.Add(catalog);

        /// <summary>
        /// The catalogs that could not be used for this system.
        /// </summary>
        public List<SupportedCatalogInformation> GetFailedCatalogList() => _FailedCatalogs;
    }
}
