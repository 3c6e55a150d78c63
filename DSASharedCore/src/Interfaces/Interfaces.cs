/*
 * Declares three contracts used by the shared code: recording telemetry, reading settings and
 * telling which kind of build is running. They contain only signatures. Telemetry calls are keyed
 * by the enums in DSASharedCore.Models. The id that BeginSession returns is handed back to
 * RecordEvent and EndSession.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DSASharedCore.Models;

namespace DSASharedCore.Interfaces
{
    /// <summary>
    /// The program's telemetry: sessions named by TelemetrySession, events by TelemetryEvent, details by their enums.
    /// Session id 0 stands for no session: its events go to the default session.
    /// </summary>
    public interface ITelemetry
    {
        /// <summary>
        /// Each BeginSession overload returns the id that RecordEvent and EndSession take. The
        /// overloads differ only in whether a start time is given and whether one detail or a
        /// dictionary of details is passed.
        /// </summary>
        uint BeginSession(TelemetrySession session, TelemetrySessionDetail detail, BaseDetailValue value);
        uint BeginSession(DateTime start, TelemetrySession session, TelemetrySessionDetail detail, BaseDetailValue value);
        uint BeginSession(DateTime start, TelemetrySession session, Dictionary<TelemetrySessionDetail, BaseDetailValue> details);
        void RecordEvent(uint sessionId, TelemetryEvent telemetryEvent);
        void RecordEvent(uint sessionId, TelemetryEvent telemetryEvent, TelemetryEventDetail detail, BaseDetailValue value);
        void RecordEvent(uint sessionId, TelemetryEvent telemetryEvent, Dictionary<TelemetryEventDetail, BaseDetailValue> details);
        /// <summary>
        /// RecordSingleEvent takes a session kind rather than an id from BeginSession. Its
        /// overloads add event details, a start time or session details.
        /// </summary>
        void RecordSingleEvent(TelemetrySession session, TelemetryEvent telemetryEvent);
        void RecordSingleEvent(TelemetrySession session, TelemetryEvent telemetryEvent, Dictionary<TelemetryEventDetail, BaseDetailValue> details);
        void RecordSingleEvent(DateTime start, TelemetrySession session, TelemetryEvent telemetryEvent, Dictionary<TelemetryEventDetail, BaseDetailValue> details);
        void RecordSingleEvent(TelemetrySession session, TelemetrySessionDetail detail, BaseDetailValue value, TelemetryEvent telemetryEvent);
        void RecordSingleEvent(TelemetrySession session, Dictionary<TelemetrySessionDetail, BaseDetailValue> sessionDetails, TelemetryEvent telemetryEvent,
            Dictionary<TelemetryEventDetail, BaseDetailValue> details);
        void EndSession(uint sessionId);
        /// <summary>
        /// Ends all sessions and flushes them.
        /// </summary>
        Task<bool> Close();
    }

    /// <summary>
    /// The program's settings, as kept under Common.IDSA_SETTINGS_KEY.
    /// </summary>
    public interface ISettingsRead
    {
        /// <summary>
        /// Each getter returns one setting, typed by the matching enum in DSASharedCore.Models
        /// where one exists. The contract has no setter.
        /// </summary>
        string GetLogDirectory();
        string GetDownloadDirectory();
        LanguageSetting GetLanguageSetting();
        int GetConcurrentDownloads();
        AutoCheckScanFrequency GetAutoCheckScanFrequency();
        SourceEnvironment GetSourceEnvironment();
        bool GetOverrideIntelDetection();
    }

    /// <summary>
    /// One method per build kind, named like the Prod, Beta and Dev members of SourceEnvironment.
    /// </summary>
    public interface IBuildKind
    {
        bool IsBetaBuild();
        bool IsDevBuild();
        bool IsProdBuild();
    }
}
