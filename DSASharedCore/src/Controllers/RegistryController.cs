using System;
using DSASharedCore.Helpers;
using DSASharedCore.Models;
using Microsoft.Win32;

namespace DSASharedCore.Controllers
{
    /// <summary>
    /// Reads the registry for all programs, and clears the install state the install flow records.
    /// </summary>
    public class RegistryController
    {
        private static readonly RegistryController _instance = new RegistryController();

        private RegistryController()
        {
        }

        public static RegistryController GetInstance() => _instance;

        /// <summary>
        /// Opens a key in the 64-bit view (on a 64-bit Windows) or the 32-bit view; null when it does not exist.
        /// </summary>
        public RegistryKey GetRegistryKey(RegistryHive hive, string keyPath, bool use64BitView = true, bool writable = false)
        {
            using (var baseKey = OpenBaseKey(hive, use64BitView))
            {
                return baseKey.OpenSubKey(keyPath, writable);
            }
        }

        public RegistryKey OpenBaseKey(RegistryHive hive, bool use64BitView = true) =>
            RegistryKey.OpenBaseKey(hive, use64BitView && Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

        public string GetStringValue(RegistryKey key, string valueName) => key?.GetValue(valueName)?.ToString();

        public string[] GetMultiStringValue(RegistryKey key, string valueName) => key?.GetValue(valueName) as string[];

        /// <summary>
        /// Null when the key or value is missing or is not a number.
        /// </summary>
        public int? GetIntValue(RegistryKey key, string valueName)
        {
            var value = key?.GetValue(valueName);
            if (value is int intValue)
            {
                return intValue;
            }
            return int.TryParse(value?.ToString(), out var parsed) ? parsed : (int?)null;
        }

        /// <summary>
        /// Clears the install state that an install needing a reboot recorded: the list of installed updates and the
        /// start-on-reboot flag, in the 32-bit view where Detect reads them.
        /// </summary>
        public void DeleteInstallStates(uint telemetrySessionId, TelemetryHandledExceptionKindEnum exceptionKind)
        {
            using (var baseKey = OpenBaseKey(RegistryHive.LocalMachine, false))
            {
                baseKey.DeleteSubKeyTree(Common.IDSA_AVAILABLE_UPDATES_KEY, false);
                using (var key = baseKey.OpenSubKey(Common.IDSA_REGISTRY_KEY, true))
                {
                    key?.DeleteValue(Common.IDSA_IMMEDIATE_REBOOT_VALUE, false);
                }
            }
            DsaSharedCore.Logging.TraceInformation($"Install states deleted ({exceptionKind}, session {telemetrySessionId})", GetType());
        }
    }
}
