/*
 * Each setter funnels into Write, which stores the value under the HKLM settings key, logs it and
 * records a SettingChanged telemetry event with the setting's kind and value. Enums are stored by
 * name, the bool as "True" or "False", and ConcurrentDownloads as a number.
 */
using System.Collections.Generic;
using DSASharedCore;
using DSASharedCore.Controllers.Computer;
using DSASharedCore.Helpers;
using DSASharedCore.Models;
using Microsoft.Win32;

namespace DSAServiceCore.Controllers.Computer
{
    /// <summary>
    /// Writes the settings where SettingsReadController reads them, and records each change in telemetry.
    /// </summary>
    public class SettingsWriteController : SettingsReadController
    {
        public void SetLogDirectory(string value) => Write(LOG_DIRECTORY_VALUE, value, TelemetrySettingKindEnum.LogDirectory, new TelemetryStringValue(value));
        public void SetDownloadDirectory(string value) => Write(DOWNLOAD_DIRECTORY_VALUE, value, TelemetrySettingKindEnum.DownloadDirectory, new TelemetryStringValue(value));
        /// <summary>
        /// The boxed int makes SetValue store a DWORD; every other setter stores a string.
        /// </summary>
        public void SetConcurrentDownloads(int value) => Write(CONCURRENT_DOWNLOADS_VALUE, value, TelemetrySettingKindEnum.ConcurrentDownloads, new TelemetryIntValue(value));
        public void SetAutoCheckScanFrequency(AutoCheckScanFrequency value) => Write(AUTO_CHECK_SCAN_FREQUENCY_VALUE, value.ToString(), TelemetrySettingKindEnum.AutoCheckScanFrequency, new TelemetryAutoScanValue(value));
        public void SetLanguageSetting(LanguageSetting value) => Write(LANGUAGE_VALUE, value.ToString(), TelemetrySettingKindEnum.Language, new TelemetryLanguageValue(value));
        public void SetSourceEnvironment(SourceEnvironment value) => Write(SOURCE_ENVIRONMENT_VALUE, value.ToString(), TelemetrySettingKindEnum.SourceEnvironment, new TelemetrySourceEnvironmentValue(value));
        public void SetOverrideIntelDetection(bool value) => Write(OVERRIDE_INTEL_DETECTION_VALUE, value.ToString(), TelemetrySettingKindEnum.OverrideIntelDetection, new TelemetryBoolValue(value));

        private void Write(string valueName, object value, TelemetrySettingKindEnum kind, BaseDetailValue telemetryValue)
        {
            // CreateSubKey opens the key or creates it, so the first write works on a machine that
            // has no settings yet.
            using (var key = Registry.LocalMachine.CreateSubKey(Common.IDSA_SETTINGS_KEY))
            {
                // A null value is written as an empty string, since RegistryKey.SetValue rejects
                // null.
                key.SetValue(valueName, value ?? string.Empty);
            }
            DsaSharedCore.Logging.TraceInformation($"Setting {valueName} set to {value}", GetType());
            // Runs only after the registry write succeeds; a write that throws records no event.
            DsaSharedCore.Telemetry.RecordSingleEvent(TelemetrySession.Settings, TelemetryEvent.SettingChanged, new Dictionary<TelemetryEventDetail, BaseDetailValue>
            {
                { TelemetryEventDetail.SettingKind, new TelemetrySettingKind(kind) },
                { TelemetryEventDetail.SettingValue, telemetryValue }
            });
        }
    }
}
