/*
 * Copies every value of another ISettingsRead into readonly fields once, at construction, and then
 * answers each getter from those copies. A session therefore keeps the values it started with even
 * if the source changes later. Wrap a source such as SettingsReadController once per session;
 * construction performs all seven reads up front.
 */
using DSASharedCore.Interfaces;
using DSASharedCore.Models;

namespace DSASharedCore.Controllers.Computer
{
    /// <summary>
    /// A snapshot of the settings, taken once, so that one session works with the same values throughout.
    /// </summary>
    public class CachedSettingsController : ISettingsRead
    {
        private readonly string _logDirectory;
        private readonly string _downloadDirectory;
        private readonly LanguageSetting _languageSetting;
        private readonly int _concurrentDownloads;
        private readonly AutoCheckScanFrequency _autoCheckScanFrequency;
        private readonly SourceEnvironment _sourceEnvironment;
        private readonly bool _overrideIntelDetection;

        /// <summary>
        /// Each getter of the source is called exactly once, here, and its answer is kept as is,
        /// defaults included; a null settings argument throws before any field is set.
        /// </summary>
        public CachedSettingsController(ISettingsRead settings)
        {
            _logDirectory = settings.GetLogDirectory();
            _downloadDirectory = settings.GetDownloadDirectory();
            _languageSetting = settings.GetLanguageSetting();
            _concurrentDownloads = settings.GetConcurrentDownloads();
            _autoCheckScanFrequency = settings.GetAutoCheckScanFrequency();
            _sourceEnvironment = settings.GetSourceEnvironment();
            _overrideIntelDetection = settings.GetOverrideIntelDetection();
        }

        /// <summary>
        /// No getter goes back to the source.
        /// </summary>
        public string GetLogDirectory() => _logDirectory;
        public string GetDownloadDirectory() => _downloadDirectory;
        public LanguageSetting GetLanguageSetting() => _languageSetting;
        public int GetConcurrentDownloads() => _concurrentDownloads;
        public AutoCheckScanFrequency GetAutoCheckScanFrequency() => _autoCheckScanFrequency;
        public SourceEnvironment GetSourceEnvironment() => _sourceEnvironment;
        public bool GetOverrideIntelDetection() => _overrideIntelDetection;
    }
}
