using DSAServiceCore.Controllers;
using DSAServiceCore.Controllers.Computer;

namespace DSAServiceCore
{
    /// <summary>
    /// Static access point to the service's own controllers, in the manner of DsaSharedCore.
    /// </summary>
    public static class DsaApp
    {
        /// <summary>
        /// The settings: read as ISettingsRead, written only by the service.
        /// </summary>
        public static SettingsWriteController Settings { get; } = new SettingsWriteController();
        public static AutoCheckScanController AutoCheckScan { get; } = new AutoCheckScanController();
        public static ServiceHelperController ServiceHelper { get; } = new ServiceHelperController();
    }
}
