/*
 * Runs a device scan for a session and turns the result into a dictionary for the client.
 * GetProductsAndDownloads stores the scan result on the session and marks software that was
 * already downloaded. CreateProductsAndDownloadsResponse then reads that stored result. Under a
 * static lock, it loads hashes from a previous scan out of the registry and deletes saved install
 * states. Comparing the allowed updates against those hashes yields the restart flags. Device
 * models come from PopulateDevices, and manufacturer support details are looked up only when some
 * device is flagged Is4Id.
 */
using DSAServiceCore.Controllers.Flow;
using DSAServiceCore.Models;
using DSASharedCore;
using DSASharedCore.Controllers;
using DSASharedCore.Controllers.Computer;
using DSASharedCore.Helpers;
using DSASharedCore.Interfaces;
using DSASharedCore.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DSARestService
{
    /// <summary>
    /// Detection (RESTful API) class.
    /// </summary>
    public class Detect : LoggingBaseClass
    {
        /// <summary>
        /// Object used for locking while performing a device scan
        /// </summary>
        private static readonly object _rebootScanLock = new object();

        /// <summary>
        /// Performs a device scan and retrieves the status and available downloads.
        /// </summary>
        /// <param name="userLanguage"> The client language </param>
        /// <param name="session"> A session. </param>
        /// <returns> A structure containing the status of the devices and available downloads. </returns>
        public Dictionary<string, object> GetProductsAndDownloads(UserLanguage userLanguage, Session session)
        {
            TraceMethodStart($"session: {session}, userLanguage: {userLanguage}");

            // Sets the thread culture first, so the localized fallback device name and the date
            // pattern used later follow the client's language.
            DsaSharedCore.Localization.SetThreadCulture(userLanguage);

            var scanFlowController = new ScanFlowController(session.SessionData.CachedSettings, session.TelemetrySessionId);
            // Later steps read the scan result back from the session rather than from a local
            // variable, so this assignment must come first.
            session.SessionData.DetectionResult = scanFlowController.Scan(userLanguage, true);

            // This check runs after the scan, so a missing directory throws even though the
            // session already holds the new detection result.
            if (string.IsNullOrWhiteSpace(session.SessionData.SessionDownloadDirectory))
            {
                throw new NoSessionDownloadDirectoryException(
                    exceptionMessage: "unknown session download directory");
            }

            var availableSoftwareController = new DSAServiceCore.Controllers.AvailableSoftwareController(session.TelemetrySessionId);
            // Fills PreviouslyDownloaded on the stored software list, which PopulateDevices later
            // copies into each update.
            availableSoftwareController.SetPreviouslyDownloadedState(session.SessionData.DetectionResult.AvailableSoftware, session.SessionData.SessionDownloadDirectory);

            TraceMethodEnd();

            return CreateProductsAndDownloadsResponse(session, userLanguage);
        }

        /// <summary>
        /// Populates the device objects
        /// </summary>
        /// <param name="availableSoftware"> The list of available software </param>
        /// <param name="userLanguage"> The language settings </param>
        /// <param name="isIntelSystem"> Whether this is an intel system </param>
        /// <returns></returns>
        public List<ClientModels.Device> PopulateDevices(List<AvailableSoftware> availableSoftware, UserLanguage userLanguage, bool isIntelSystem)
        {
            var devices = new List<ClientModels.Device>();
            // Computed once and applied to every release date in the loop.
            var cleanLongDatePattern = DsaSharedCore.Localization.CleanLongDatePattern(userLanguage);

            foreach (var software in availableSoftware)
            {
                // Builds one device and one update per software entry, so both share the same
                // RecordId as their Id.
                var device = new ClientModels.Device
                {
                    CurrentDriverVersion = software.DisplayInstalledVersion,
                    UnmodifiedCurrentDriverVersion = software.InstalledVersion,
                    Category = software.Category.ToString(),
                    Id = software.RecordId,
                    Name = software.DeviceName ?? Resources.Resources.UnknownDeviceName
                };

                var updatedDriver = new ClientModels.AvailableUpdate
                {
                    Id = software.RecordId,
                    Name = software.Name,
                    Description = software.Details,
                    ExtendedDescription = software.ExtendedDetails,
                    Version = software.DisplayVersion,
                    FileSize = software.FileSize,
                    IsUpdate = software.IsUpdate,
                    UpdateAllowed = software.UpdateAllowed,
                    ReleaseDate = software.ReleaseDate.ToString(cleanLongDatePattern),
                    Is4Id = !isIntelSystem && (software.IsMatchedInstalledGraphicsDriverOemCustomized ?? false),
                    IsBlockedByDependency = software.IsBlockedByDependency,
                    PreviouslyDownloaded = software.PreviouslyDownloaded,
                    LearnMoreRecordId = software.LearnMoreRecordId,
                    DownloadUrl = software.DownloadUrl,
                    DcRecordUrl = software.DcRecordUrl,
                    UnmodifiedVersion = software.Version
                };

                device.UpdatedDriver = updatedDriver;

                // Entries that require DISM get a fixed pre-install message identifier, and the
                // client must opt in before installing.
                if (software.RunDism)
                {
                    device.UpdatedDriver.ShowMessagePreInstall = true;
                    device.UpdatedDriver.PreInstallMessage = "Optane16";
                    device.UpdatedDriver.RequirePreInstallOptIn = true;
                }

                devices.Add(device);
            }

            return devices;
        }

        /// <summary>
        /// Creates the response for the Detect endpoint
        /// </summary>
        /// <param name="session"> The session </param>
        /// <param name="userLanguage"> The language settings </param>
        /// <returns></returns>
        private Dictionary<string, object> CreateProductsAndDownloadsResponse(Session session, UserLanguage userLanguage)
        {
            TraceMethodStart($"session: {session}, userLanguage: {userLanguage}");

            var availableSoftware = session.SessionData.DetectionResult.AvailableSoftware;

            Dictionary<int, string> previousScanData;

            // The lock object is static, so concurrent calls from any Detect instance cannot
            // interleave reading the previous scan data with deleting install states.
            lock (_rebootScanLock)
            {
                previousScanData = GetPreviousScanData(session.TelemetrySessionId);

                // A failed delete is logged and recorded as handled-exception telemetry, and the
                // response is still built.
                try
                {
                    var registryController = RegistryController.GetInstance();
                    registryController.DeleteInstallStates(session.TelemetrySessionId, TelemetryHandledExceptionKindEnum.OtherDetection);
                }
                catch (Exception e)
                {
                    DsaSharedCore.Logging.TraceError("Failed to delete install states", e, GetType());

                    var telemetryDetails = new Dictionary<TelemetryEventDetail, BaseDetailValue>
                {
                    {TelemetryEventDetail.ErrorType, new TelemetryStringValue(e.GetType().ToString())},
                    {TelemetryEventDetail.HandledExceptionKind, new TelemetryHandledExceptionKind(TelemetryHandledExceptionKindEnum.OtherDetection)}
                };
                    DsaSharedCore.Telemetry.RecordEvent(session.TelemetrySessionId, TelemetryEvent.HandledException, telemetryDetails);
                }
            }
            // A restart is any non-null result. A registry key whose value names are all
            // non-numeric yields an empty map, which still counts as a restart with nothing to
            // compare.
            var isRestart = previousScanData != null;
            var updateListChanged = false;

            if (isRestart)
            {
                // Compares only updates that are both updates and allowed, keyed by RecordId.
                // Duplicate RecordIds would make ToDictionary throw.
                updateListChanged = UpdateListChanged(availableSoftware.Where(u => u.IsUpdate && u.UpdateAllowed).ToDictionary(x => x.RecordId, x => x.FileHash), previousScanData);
            }

            var devices = PopulateDevices(availableSoftware, userLanguage, session.SessionData.DetectionResult.IsIntelSystem);

            // The manufacturer entries stay null unless the lookup below finds a match.
            var result = new Dictionary<string, object>
            {
                {"sessionId", session.Id.ToString()},
                {"isRestart", isRestart},
                {"updateListChanged", updateListChanged},
                {"Inventory",  session.SessionData.DetectionResult.SystemInventory.RootNode},
                {"Devices", devices},
                {"ManufacturerName", null},
                {"ManufacturerSupportLink", null},
                {"ManufacturerSoftwareLink", null}
            };

            // The manufacturer lookup, with its controller setup, runs only when at least one
            // update is flagged Is4Id.
            if (devices.Any(device => device.UpdatedDriver.Is4Id))
            {
                var oemController = new DSAServiceCore.Controllers.Network.OemSupportController(session.SessionData.CachedSettings);
                // Reuses the stored system inventory instead of gathering a new one, so the
                // manufacturer names come from this scan.
                var systemInventoryController = new DSAServiceCore.Controllers.Computer.SystemInventoryController(new DSAServiceCore.Controllers.SystemGatherController(session.SessionData.CachedSettings), 0u)
                {
                    SystemInventory = session.SessionData.DetectionResult.SystemInventory
                };
                var oemSupport = oemController.GetManufacturer(systemInventoryController.GetSystemManufacturer(), systemInventoryController.GetMotherboardManufacturer());

                if (oemSupport != null)
                {
                    result["ManufacturerName"] = oemSupport.ManufacturerName;
                    result["ManufacturerSupportLink"] = oemSupport.SupportLink;
                    result["ManufacturerSoftwareLink"] = oemSupport.SoftwareLink;
                }
            }

            TraceMethodEnd();

            return result;
        }

        /// <summary>
        /// Gets previous scan data from the registry
        /// </summary>
        /// <param name="telemetrySessionId"> The telemetry session id </param>
        /// <returns></returns>
        private Dictionary<int, string> GetPreviousScanData(uint telemetrySessionId)
        {
            try
            {
                using var key = RegistryController.GetInstance().GetRegistryKey(Microsoft.Win32.RegistryHive.LocalMachine, Common.IDSA_AVAILABLE_UPDATES_KEY, false, false);
                // A missing key or a key with no values means there was no previous scan, so null
                // is returned.
                if (key == null || key.ValueCount <= 0)
                {
                    return null;
                }

                var valueNames = key.GetValueNames();
                var previousScanData = new Dictionary<int, string>();

                foreach (var valueName in valueNames)
                {
                    var hash = key.GetValue(valueName).ToString();
                    // Value names that are not integers are skipped. Each remaining name maps its
                    // record id to the stored hash text.
                    if (int.TryParse(valueName, out var recordId))
                    {
                        previousScanData.Add(recordId, hash);
                    }
                }

                return previousScanData;
            }
            catch (Exception e)
            {
                DsaSharedCore.Logging.TraceError("Failed to get previous scan data", e, GetType());

                var telemetryDetails = new Dictionary<TelemetryEventDetail, BaseDetailValue>
                {
                    {TelemetryEventDetail.ErrorType, new TelemetryStringValue(e.GetType().ToString())},
                    {TelemetryEventDetail.HandledExceptionKind, new TelemetryHandledExceptionKind(TelemetryHandledExceptionKindEnum.RestartScanData)}
                };
                DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.HandledException, telemetryDetails);

                // Any read error is logged and reported, then treated as "no previous scan", so
                // isRestart becomes false.
                return null;
            }
        }

        /// <summary>
        /// Compares the two dictionaries to see if the lists are different
        /// </summary>
        /// <param name="currentScanData"> The data from the latest scan </param>
        /// <param name="previousScanData"> The previous state </param>
        /// <returns></returns>
        private static bool UpdateListChanged(Dictionary<int, string> currentScanData, Dictionary<int, string> previousScanData)
        {
            // Only current records are checked, so updates that have disappeared since the
            // previous scan do not count as a change.
            var updateListChanged = false;

            foreach (var recordId in currentScanData.Keys)
            {
                // A new record id means the list changed. With current {5:"a",9:"c"} and previous
                // {5:"a"}, record 9 returns true.
                if (!previousScanData.ContainsKey(recordId))
                {
                    updateListChanged = true;
                    break;
                }

                // A hash that differs for the same id also counts as a change. With current
                // {5:"a"} and previous {5:"a",7:"b"}, the result is false.
                if (previousScanData[recordId] != currentScanData[recordId])
                {
                    updateListChanged = true;
                    break;
                }
            }

            return updateListChanged;
        }
    }
}
