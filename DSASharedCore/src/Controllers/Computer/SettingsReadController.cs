/*
 * Each getter calls Read afresh, which opens the settings key under HKEY_LOCAL_MACHINE, reads one
 * value as a string and disposes the key, so a registry change shows on the next call. Read turns
 * any exception into null, and every getter maps null or an unusable value to its fallback instead
 * of throwing.
 */
using System;
using DSASharedCore.Helpers;
using DSASharedCore.Interfaces;
using DSASharedCore.Models;
using Microsoft.Win32;

namespace DSASharedCore.Controllers.Computer
{
    /// <summary>
    /// Reads the settings from the registry under Common.IDSA_SETTINGS_KEY, each time it is asked; an absent or
    /// unreadable value gives its default.
    /// </summary>
    public class SettingsReadController : ISettingsRead
    {
        public const string LOG_DIRECTORY_VALUE = "LogDirectory";
        public const string DOWNLOAD_DIRECTORY_VALUE = "DownloadDirectory";
        public const string LANGUAGE_VALUE = "Language";
        public const string CONCURRENT_DOWNLOADS_VALUE = "ConcurrentDownloads";
        public const string AUTO_CHECK_SCAN_FREQUENCY_VALUE = "AutoCheckScanFrequency";
        public const string SOURCE_ENVIRONMENT_VALUE = "SourceEnvironment";
        public const string OVERRIDE_INTEL_DETECTION_VALUE = "OverrideIntelDetection";

        public const int DEFAULT_CONCURRENT_DOWNLOADS = 3;
        public const AutoCheckScanFrequency DEFAULT_AUTO_CHECK_SCAN_FREQUENCY = AutoCheckScanFrequency.Weekly;

        public string GetLogDirectory()
        {
            var value = Read(LOG_DIRECTORY_VALUE);
            return string.IsNullOrWhiteSpace(value) ? DsaSharedCore.Logging.GetDefaultLoggingDirectory() : value;
        }

        /// <summary>
        /// Empty when not set: the user's own Downloads folder is then used.
        /// </summary>
        public string GetDownloadDirectory() => Read(DOWNLOAD_DIRECTORY_VALUE) ?? string.Empty;

        public LanguageSetting GetLanguageSetting() => ReadEnum(LANGUAGE_VALUE, LanguageSetting.unset);

        public int GetConcurrentDownloads()
        {
            // Only a whole number above zero is kept: "5" gives 5, while null, "0", "-2" or "abc"
            // give DEFAULT_CONCURRENT_DOWNLOADS, which is 3.
            return int.TryParse(Read(CONCURRENT_DOWNLOADS_VALUE), out var value) && value > 0 ? value : DEFAULT_CONCURRENT_DOWNLOADS;
        }

        public AutoCheckScanFrequency GetAutoCheckScanFrequency() => ReadEnum(AUTO_CHECK_SCAN_FREQUENCY_VALUE, DEFAULT_AUTO_CHECK_SCAN_FREQUENCY);

        public SourceEnvironment GetSourceEnvironment() => ReadEnum(SOURCE_ENVIRONMENT_VALUE, SourceEnvironment.Prod);

        /// <summary>
        /// bool.TryParse accepts "true" or "false" in any letter case; anything else, or no value
        /// at all, gives false.
        /// </summary>
        public bool GetOverrideIntelDetection() => bool.TryParse(Read(OVERRIDE_INTEL_DETECTION_VALUE), out var value) && value;

        /// <summary>
        /// Enum.IsDefined with a string matches only an exact, case-sensitive member name, so
        /// "Weekly" parses but "weekly" or a number such as "1" gives defaultValue; the check also
        /// keeps Enum.Parse from throwing on unknown text.
        /// </summary>
        private static T ReadEnum<T>(string valueName, T defaultValue) where T : struct
        {
            var text = Read(valueName);
            return text != null && Enum.IsDefined(typeof(T), text) ? (T)Enum.Parse(typeof(T), text) : defaultValue;
        }

        private static string Read(string valueName)
        {
            // The key is disposed on every path, and any exception thrown while opening or reading
            // it becomes null.
            try
            {
                using (var key = DsaSharedCore.Registry.GetRegistryKey(RegistryHive.LocalMachine, Common.IDSA_SETTINGS_KEY))
                {
                    return DsaSharedCore.Registry.GetStringValue(key, valueName);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
