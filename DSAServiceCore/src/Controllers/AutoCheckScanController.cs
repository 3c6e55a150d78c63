/*
 * Schedules background driver scans with a timer whose start delay and interval come from
 * appSettings. Each tick rereads the scan frequency, compares it with the time of the last
 * background scan, and runs a scan inside its own telemetry session. Every scan, background or
 * user-started, reports back through RecordScan, and readers get a copy of that record under a
 * lock. User scans do not move the background schedule, because that schedule is kept in a
 * separate timestamp.
 */
using System;
using System.Configuration;
using System.Threading;
using DSAServiceCore.Controllers.Flow;
using DSAServiceCore.WcfModels;
using DSASharedCore;
using DSASharedCore.Controllers;
using DSASharedCore.Controllers.Computer;
using DSASharedCore.Models;

namespace DSAServiceCore.Controllers
{
    /// <summary>
    /// Runs the background scans that AutoCheckScanFrequency asks for, and keeps the details of the last scan of any kind.
    /// </summary>
    public class AutoCheckScanController : LoggingBaseClass
    {
        /// <summary>
        /// Guards _lastScan only.
        /// </summary>
        private readonly object _lock = new object();
        private AutoDetectDetails _lastScan = new AutoDetectDetails();
        /// <summary>
        /// MinValue makes the first tick after Start scan at once, unless the frequency is Never.
        /// </summary>
        private DateTime _lastBackgroundScanUtc = DateTime.MinValue;
        private Timer _timer;

        /// <summary>
        /// Starts checking, first after the appSettings value AutoCheckScanStartDelaySeconds (default 300), then every
        /// AutoCheckScanIntervalSeconds (default 3600): a background scan runs when the last one is older than the frequency.
        /// </summary>
        public void Start()
        {
            var delay = TimeSpan.FromSeconds(ReadSeconds("AutoCheckScanStartDelaySeconds", 300));
            var interval = TimeSpan.FromSeconds(ReadSeconds("AutoCheckScanIntervalSeconds", 3600));
            // Scans only happen on ticks. With the defaults and Daily, the first scan runs at 5
            // minutes, and the next on the first hourly tick at which a full day has passed.
            _timer = new Timer(_ => CheckScan(), null, delay, interval);
            DsaSharedCore.Logging.TraceInformation($"Auto check scan started: first check in {delay}, then every {interval}", GetType());
        }

        public void Stop()
        {
            // Dispose does not wait, so a scan already running finishes on its own.
            _timer?.Dispose();
            _timer = null;
        }

        public AutoDetectDetails GetAutoDetectDetails()
        {
            lock (_lock)
            {
                // A copy is returned, so callers see the three values of one scan and cannot
                // change the stored record.
                return new AutoDetectDetails { AvailableUpdates = _lastScan.AvailableUpdates, Ticks = _lastScan.Ticks, UserInitiatedScan = _lastScan.UserInitiatedScan };
            }
        }

        /// <summary>
        /// Called at the end of every scan.
        /// </summary>
        public void RecordScan(int availableUpdates, bool userInitiatedScan)
        {
            lock (_lock)
            {
                // The whole object is replaced rather than changed field by field, so a locked
                // reader never sees values from two scans mixed.
                _lastScan = new AutoDetectDetails { AvailableUpdates = availableUpdates, Ticks = DateTime.UtcNow.Ticks, UserInitiatedScan = userInitiatedScan };
            }
        }

        /// <summary>
        /// How long after a scan the next background scan is due; null for Never.
        /// </summary>
        public static TimeSpan? GetScanPeriod(AutoCheckScanFrequency frequency)
        {
            switch (frequency)
            {
                case AutoCheckScanFrequency.Daily:
                    return TimeSpan.FromDays(1);
                case AutoCheckScanFrequency.Weekly:
                    return TimeSpan.FromDays(7);
                case AutoCheckScanFrequency.Monthly:
                    // A month is counted as 30 days.
                    return TimeSpan.FromDays(30);
                default:
                    // Covers Never and any other value.
                    return null;
            }
        }

        private void CheckScan()
        {
            try
            {
                // Settings are read afresh on each tick, so a frequency change takes effect at the
                // next tick without a restart.
                var settings = new CachedSettingsController(DsaApp.Settings);
                var period = GetScanPeriod(settings.GetAutoCheckScanFrequency());
                // Example: with Weekly, a background scan 3 days ago gives 3 days < 7 days, so the
                // tick returns.
                if (period == null || DateTime.UtcNow - _lastBackgroundScanUtc < period)
                {
                    return;
                }
                // The setting is matched to UserLanguage by name; a name UserLanguage lacks falls
                // back to en.
                if (!Enum.TryParse(settings.GetLanguageSetting().ToString(), out UserLanguage language))
                {
                    language = UserLanguage.en;
                }
                DsaSharedCore.Logging.TraceInformation("Starting background scan", GetType());
                // Set before the scan runs, so a failed scan waits a full period instead of
                // retrying on every tick.
                _lastBackgroundScanUtc = DateTime.UtcNow;
                var sessionId = DsaSharedCore.Telemetry.BeginSession(TelemetrySession.Scan, TelemetrySessionDetail.AppName, new TelemetryAppNameValue(TelemetryAppNameValueEnum.Service));
                new ScanFlowController(settings, sessionId).Scan(language, false);
                DsaSharedCore.Telemetry.EndSession(sessionId);
            }
            catch (Exception ex)
            {
                DsaSharedCore.Logging.TraceError("Background scan failed", ex, GetType());
            }
        }

        /// <summary>
        /// Parsed with the invariant culture, so "1.5" means 1.5 seconds on any locale; a missing
        /// or unparsable value gives the default.
        /// </summary>
        private static double ReadSeconds(string setting, double defaultSeconds) =>
            double.TryParse(ConfigurationManager.AppSettings[setting], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var seconds) ? seconds : defaultSeconds;
    }
}
