/*
 * CreateTelemetry builds an SDK config from the entry assembly, the settings and the build kind,
 * and starts the SDK on a pool thread. It wraps the result in SdkTelemetry, while a failure or a
 * null result yields NoTelemetry, so callers get an ITelemetry either way. SdkTelemetry hands out
 * its own numeric session ids, each mapped to an SDK session in a lock-guarded dictionary. It also
 * turns the program's enums and detail values into the string names and segments the SDK takes.
 * Close deinitializes the SDK at the end.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using DSASharedCore.Interfaces;
using DSASharedCore.Models;

namespace DSASharedCore.Controllers.Telemetry
{
    /// <summary>
    /// Builds the program's telemetry on the SDK of Intel.dll.
    /// </summary>
    public class TelemetryController : LoggingBaseClass
    {
        /// <summary>
        /// The program's telemetry id (names its policy and its data).
        /// </summary>
        public const string TELEMETRY_ID = "7d1f3c2a-9b84-4e6d-a5c0-2f8e61b4d973";
        /// <summary>
        /// appSettings key of the policy address (with {0} for the telemetry id).
        /// </summary>
        public const string POLICY_URL_SETTING = "TelemetryPolicyUrl";

        private static readonly TelemetryController _instance = new TelemetryController();

        private TelemetryController()
        {
        }

        public static TelemetryController GetInstance() => _instance;

        /// <summary>
        /// Initializes the SDK with the program's config (the store in the log folder, the policy address from
        /// appSettings); NoTelemetry when it can't start.
        /// </summary>
        public async Task<ITelemetry> CreateTelemetry(ISettingsRead settings, IBuildKind buildKind)
        {
            TraceMethodStart();
            try
            {
                // When GetEntryAssembly is null, as under some hosts, the name and version come
                // from this shared assembly instead.
                var entry = Assembly.GetEntryAssembly()?.GetName() ?? Assembly.GetExecutingAssembly().GetName();
                // The store lives in a Telemetry subfolder of the log directory. The segments tag
                // the data with the source environment and the build kind, which is "Prod", else
                // "Beta", else "Dev".
                var config = new Intel.TelemetryConfig
                {
                    TelemetryId = TELEMETRY_ID,
                    AppName = entry.Name,
                    AppVersion = entry.Version.ToString(),
                    StoreFolder = Path.Combine(settings.GetLogDirectory(), "Telemetry"),
                    Segments = new Dictionary<string, string>
                    {
                        { "environment", settings.GetSourceEnvironment().ToString() },
                        { "build", buildKind.IsProdBuild() ? "Prod" : buildKind.IsBetaBuild() ? "Beta" : "Dev" }
                    }
                };
                // PolicyUrl is set only when appSettings holds a non-blank TelemetryPolicyUrl;
                // otherwise the config keeps its own value.
                var policyUrl = ConfigurationManager.AppSettings[POLICY_URL_SETTING];
                if (!string.IsNullOrWhiteSpace(policyUrl))
                {
                    config.PolicyUrl = policyUrl;
                }
                // Off the caller's context: the tray blocks its UI thread on this task, which the SDK's awaits would need.
                var telemetry = await Task.Run(() => Intel.Telemetry.InitializeAsync(config)).ConfigureAwait(false);
                // A null result from the SDK is not logged as an error, but it still falls through
                // to NoTelemetry.
                if (telemetry != null)
                {
                    TraceMethodEnd("SDK telemetry");
                    return new SdkTelemetry(telemetry);
                }
            }
            catch (Exception ex)
            {
                // Any exception from building the config or starting the SDK is logged and
                // swallowed, leaving the caller with NoTelemetry.
                DsaSharedCore.Logging.TraceError("Telemetry could not start", ex, GetType());
            }
            TraceMethodEnd("no telemetry");
            return new NoTelemetry();
        }

        /// <summary>
        /// Records through SDK sessions named as the TelemetrySession, events named as the TelemetryEvent, with the
        /// details as segments; everything is flushed on Close.
        /// </summary>
        private class SdkTelemetry : ITelemetry
        {
            private readonly Intel.Telemetry _telemetry;
            /// <summary>
            /// Maps the ids handed to callers to open SDK sessions. Every access happens under lock
            /// (_sessions), so ids stay unique when sessions begin from several threads.
            /// </summary>
            private readonly Dictionary<uint, Intel.TelemetrySession> _sessions = new Dictionary<uint, Intel.TelemetrySession>();
            /// <summary>
            /// The counter is pre-incremented before each use, so the first id is 1 and 0 stays
            /// free to mean "no session".
            /// </summary>
            private uint _lastSessionId;

            internal SdkTelemetry(Intel.Telemetry telemetry)
            {
                _telemetry = telemetry;
            }

            /// <summary>
            /// The single-detail overloads wrap the pair in a one-entry dictionary and start the
            /// session at DateTime.Now, which is local time.
            /// </summary>
            public uint BeginSession(TelemetrySession session, TelemetrySessionDetail detail, BaseDetailValue value) =>
                BeginSession(DateTime.Now, session, detail, value);

            public uint BeginSession(DateTime start, TelemetrySession session, TelemetrySessionDetail detail, BaseDetailValue value) =>
                BeginSession(start, session, new Dictionary<TelemetrySessionDetail, BaseDetailValue> { { detail, value } });

            public uint BeginSession(DateTime start, TelemetrySession session, Dictionary<TelemetrySessionDetail, BaseDetailValue> details)
            {
                var sdkSession = _telemetry.CreateSession(start, session.ToString(), Segments(details));
                // When the SDK gives no session, 0 is returned and nothing is stored. RecordEvent
                // then records on the root telemetry, and EndSession ignores the id.
                if (sdkSession == null)
                {
                    return 0;
                }
                lock (_sessions)
                {
                    _sessions[++_lastSessionId] = sdkSession;
                    return _lastSessionId;
                }
            }

            public void RecordEvent(uint sessionId, TelemetryEvent telemetryEvent) =>
                RecordEvent(sessionId, telemetryEvent, new Dictionary<TelemetryEventDetail, BaseDetailValue>());

            public void RecordEvent(uint sessionId, TelemetryEvent telemetryEvent, TelemetryEventDetail detail, BaseDetailValue value) =>
                RecordEvent(sessionId, telemetryEvent, new Dictionary<TelemetryEventDetail, BaseDetailValue> { { detail, value } });

            public void RecordEvent(uint sessionId, TelemetryEvent telemetryEvent, Dictionary<TelemetryEventDetail, BaseDetailValue> details)
            {
                Intel.TelemetrySession session;
                lock (_sessions)
                {
                    _sessions.TryGetValue(sessionId, out session);
                }
                // An unknown id, such as 0 or one already ended, records the event outside any
                // session on the root telemetry rather than losing it.
                Intel.ITelemetry target = (Intel.ITelemetry)session ?? _telemetry;
                target.RecordEvent(telemetryEvent.ToString(), 1, 0, Segments(details));
            }

            public void RecordSingleEvent(TelemetrySession session, TelemetryEvent telemetryEvent) =>
                RecordSingleEvent(DateTime.Now, session, telemetryEvent, null);

            public void RecordSingleEvent(TelemetrySession session, TelemetryEvent telemetryEvent, Dictionary<TelemetryEventDetail, BaseDetailValue> details) =>
                RecordSingleEvent(DateTime.Now, session, telemetryEvent, details);

            public void RecordSingleEvent(DateTime start, TelemetrySession session, TelemetryEvent telemetryEvent, Dictionary<TelemetryEventDetail, BaseDetailValue> details) =>
                RecordSingle(start, session, null, telemetryEvent, details);

            public void RecordSingleEvent(TelemetrySession session, TelemetrySessionDetail detail, BaseDetailValue value, TelemetryEvent telemetryEvent) =>
                RecordSingle(DateTime.Now, session, new Dictionary<TelemetrySessionDetail, BaseDetailValue> { { detail, value } }, telemetryEvent, null);

            public void RecordSingleEvent(TelemetrySession session, Dictionary<TelemetrySessionDetail, BaseDetailValue> sessionDetails, TelemetryEvent telemetryEvent,
                Dictionary<TelemetryEventDetail, BaseDetailValue> details) =>
                RecordSingle(DateTime.Now, session, sessionDetails, telemetryEvent, details);

            /// <summary>
            /// Opens a session, records its one event and ends it straight away. A null
            /// sessionDetails or details becomes null segments through Segments.
            /// </summary>
            private void RecordSingle(DateTime start, TelemetrySession session, Dictionary<TelemetrySessionDetail, BaseDetailValue> sessionDetails,
                TelemetryEvent telemetryEvent, Dictionary<TelemetryEventDetail, BaseDetailValue> details)
            {
                var sessionId = BeginSession(start, session, sessionDetails);
                RecordEvent(sessionId, telemetryEvent, details);
                EndSession(sessionId);
            }

            public void EndSession(uint sessionId)
            {
                Intel.TelemetrySession session;
                lock (_sessions)
                {
                    // Ending an unknown or already ended id does nothing, so a second EndSession
                    // for the same id has no effect.
                    if (!_sessions.TryGetValue(sessionId, out session))
                    {
                        return;
                    }
                    _sessions.Remove(sessionId);
                }
                // The SDK session is ended after the lock is released, which keeps the SDK call
                // out of the critical section.
                session.EndSession();
            }

            public async Task<bool> Close()
            {
                lock (_sessions)
                {
                    // Open sessions are only forgotten here, so a later EndSession or RecordEvent
                    // with their ids behaves as it would for an unknown id.
                    _sessions.Clear();
                }
                return await _telemetry.DeinitializeAsync();
            }

            /// <summary>
            /// Keys become the enum member names and values become their GetValue text, with a null
            /// GetValue turned into "". Entries whose value is null are dropped, and a null
            /// dictionary gives null.
            /// </summary>
            private static Dictionary<string, string> Segments<T>(Dictionary<T, BaseDetailValue> details) =>
                details?.Where(d => d.Value != null).ToDictionary(d => d.Key.ToString(), d => d.Value.GetValue() ?? "");
        }
    }
}
