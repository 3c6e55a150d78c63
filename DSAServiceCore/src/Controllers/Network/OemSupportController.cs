using System;
using System.Linq;
using DSAServiceCore.Models;
using DSASharedCore.Controllers;
using DSASharedCore.Controllers.Computer;

namespace DSAServiceCore.Controllers.Network
{
    /// <summary>
    /// Looks up the support links of the PC's maker in the backend's list.
    /// </summary>
    public class OemSupportController : LoggingBaseClass
    {
        private readonly CachedSettingsController _settings;

        public OemSupportController(CachedSettingsController settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// The entry whose names the system manufacturer, else the board manufacturer, contains; null when the backend
        /// lists neither.
        /// </summary>
        public OemSupport GetManufacturer(string systemManufacturer, string motherboardManufacturer)
        {
            TraceMethodStart($"systemManufacturer: {systemManufacturer}, motherboardManufacturer: {motherboardManufacturer}");
            var list = BackendController.Get(_settings, "oem");
            foreach (var manufacturer in new[] { systemManufacturer, motherboardManufacturer }.Where(m => !string.IsNullOrWhiteSpace(m)))
            {
                var entry = list.FirstOrDefault(e => e["names"].Any(n => manufacturer.IndexOf((string)n, StringComparison.OrdinalIgnoreCase) >= 0));
                if (entry != null)
                {
                    var oem = new OemSupport
                    {
                        ManufacturerName = (string)entry["manufacturer"],
                        SupportLink = (string)entry["supportLink"],
                        SoftwareLink = (string)entry["softwareLink"]
                    };
                    TraceMethodEnd(oem.ManufacturerName);
                    return oem;
                }
            }
            TraceMethodEnd("none");
            return null;
        }
    }
}
