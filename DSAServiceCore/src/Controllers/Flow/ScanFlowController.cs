/*
 * Runs one complete scan and returns its DetectionResult, in this order: gather the machine's
 * inventory and write its report, decide whether the machine is vendor-built, fetch the catalog
 * from the backend, and match the catalog against the devices. It then counts the allowed updates,
 * passes that count to DsaApp.AutoCheckScan and records a ScanResult telemetry event. A failure
 * that carries telemetry, whether one exception or a group of them, is recorded as a ScanFailure
 * event for each exception and then rethrown unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DSAServiceCore.Controllers.Computer;
using DSAServiceCore.Controllers.Network;
using DSAServiceCore.Models;
using DSASharedCore;
using DSASharedCore.Controllers;
using DSASharedCore.Controllers.Computer;
using DSASharedCore.Models;

namespace DSAServiceCore.Controllers.Flow
{
    /// <summary>
    /// One scan: gathers the machine, writes its report, fetches the catalog and matches it to the devices.
    /// </summary>
    public class ScanFlowController : LoggingBaseClass
    {
        private readonly CachedSettingsController _settings;
        private readonly uint _telemetrySessionId;

        public ScanFlowController(CachedSettingsController settings, uint telemetrySessionId)
        {
            _settings = settings;
            _telemetrySessionId = telemetrySessionId;
        }

        /// <summary>
        /// userLanguage is used only for the telemetry event; isUserInitiatedScan is passed only to
        /// RecordScan.
        /// </summary>
        public DetectionResult Scan(UserLanguage userLanguage, bool isUserInitiatedScan)
        {
            TraceMethodStart($"userLanguage: {userLanguage}, isUserInitiatedScan: {isUserInitiatedScan}");
            try
            {
                var inventoryController = new SystemInventoryController(new SystemGatherController(_settings), _telemetrySessionId);
                var inventory = inventoryController.GatherSystemInventory();
                var result = new DetectionResult
                {
                    SystemInventory = inventory,
                    OperatingSystem = inventory.OperatingSystem,
                    SystemInventoryReportPath = inventoryController.WriteReport(_settings.GetLogDirectory()),
                    IsIntelSystem = _settings.GetOverrideIntelDetection() || IsVendorName(inventory.SystemManufacturer) || IsVendorName(inventory.MotherboardManufacturer)
                };
                // This stays null unless the system counts as vendor-built, so it depends on
                // IsIntelSystem being set first.
                result.IntelSystemId = result.IsIntelSystem ? inventory.MotherboardProduct : null;

                var catalog = BackendController.Get(_settings, "catalog");
                try
                {
                    result.AvailableSoftware = new AvailableSoftwareController(_telemetrySessionId).GetAvailableSoftware(inventory.Devices, catalog, result.IsIntelSystem);
                }
                catch (Exception ex)
                {
                    // Only the matching step is wrapped here, and the failure kind tells
                    // vendor-built systems apart from the rest.
                    throw new ExceptionWithTelemetry(new TelemetryScanFailureKind(result.IsIntelSystem ? TelemetryScanFailureKindEnum.GetDriversIntelSystem : TelemetryScanFailureKindEnum.GetDrivers), ex);
                }
                // Only offers that are both newer and allowed are counted. For example, three
                // updates where one is not allowed give 2.
                result.UpdatesAvailable = result.AvailableSoftware.Count(s => s.IsUpdate && s.UpdateAllowed);
                DsaApp.AutoCheckScan.RecordScan(result.UpdatesAvailable, isUserInitiatedScan);

                DsaSharedCore.Telemetry.RecordEvent(_telemetrySessionId, TelemetryEvent.ScanResult, new Dictionary<TelemetryEventDetail, BaseDetailValue>
                {
                    { TelemetryEventDetail.UpdateCount, new TelemetryIntValue(result.UpdatesAvailable) },
                    { TelemetryEventDetail.UserLanguage, new TelemetryUserLanguageValue(userLanguage) }
                });
                TraceMethodEnd($"{result.UpdatesAvailable} updates");
                return result;
            }
            catch (ExceptionWithTelemetry ex)
            {
                RecordFailure(ex);
                // A bare throw keeps the original exception and its stack trace for the caller.
                throw;
            }
            catch (ExceptionsWithTelemetry ex)
            {
                ex.ExceptionList.ForEach(RecordFailure);
                throw;
            }
        }

        private void RecordFailure(ExceptionWithTelemetry ex)
        {
            DsaSharedCore.Logging.TraceError($"Scan failed: {ex.ApiFailureKind.GetValue()}", ex, GetType());
            // The exception's own details, or an empty set when it has none, are copied into a new
            // dictionary. The indexer then adds ScanFailureKind and overwrites any entry with that
            // key.
            var details = new Dictionary<TelemetryEventDetail, BaseDetailValue>(ex.TelemetryEventDetails ?? new Dictionary<TelemetryEventDetail, BaseDetailValue>())
            {
                [TelemetryEventDetail.ScanFailureKind] = ex.ApiFailureKind
            };
            DsaSharedCore.Telemetry.RecordEvent(_telemetrySessionId, TelemetryEvent.ScanFailure, details);
        }

        private static bool IsVendorName(string manufacturer) => manufacturer != null && manufacturer.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
