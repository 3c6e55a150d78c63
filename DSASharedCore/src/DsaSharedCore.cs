/*
 * Holds process-wide entry points: the registry, download, logging and localization controllers
 * are each fetched once through their GetInstance call when the class initializes. Telemetry
 * starts as a NoTelemetry object that any caller may replace.
 */
using Microsoft.Win32;
using DSASharedCore.Interfaces;
using DSASharedCore.Controllers;
using DSASharedCore.Controllers.Computer;
using DSASharedCore.Controllers.Network;
using DSASharedCore.Controllers.Telemetry;

namespace DSASharedCore
{
    public static class DsaSharedCore
    {
        public static RegistryController Registry { get; } = RegistryController.GetInstance();
        public static DownloadController Download { get; } = DownloadController.GetInstance();
        public static LoggingController Logging { get; } = LoggingController.GetInstance();
        public static LocalizationController Localization { get; } = LocalizationController.GetInstance();
        public static ITelemetry Telemetry { get; set; } = new NoTelemetry();
    }
}
