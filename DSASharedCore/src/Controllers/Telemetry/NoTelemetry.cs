/*
 * Implements ITelemetry with members that do nothing, so callers can record unconditionally
 * without checking whether telemetry started. Every BeginSession returns 0, the same id
 * SdkTelemetry uses for "no session". Close reports success at once.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DSASharedCore.Interfaces;
using DSASharedCore.Models;

namespace DSASharedCore.Controllers.Telemetry
{
    /// <summary>
    /// Telemetry that records nothing: the default, and what is used when the SDK can't start.
    /// </summary>
    public class NoTelemetry : ITelemetry
    {
        /// <summary>
        /// A session id of 0, when passed back to RecordEvent or EndSession here, is ignored like
        /// any other id.
        /// </summary>
        public uint BeginSession(TelemetrySession session, TelemetrySessionDetail detail, BaseDetailValue value) => 0;
        public uint BeginSession(DateTime start, TelemetrySession session, TelemetrySessionDetail detail, BaseDetailValue value) => 0;
        public uint BeginSession(DateTime start, TelemetrySession session, Dictionary<TelemetrySessionDetail, BaseDetailValue> details) => 0;
        /// <summary>
        /// Events and their details are discarded; the dictionaries are never read, so null is
        /// accepted.
        /// </summary>
        public void RecordEvent(uint sessionId, TelemetryEvent telemetryEvent) { }
        public void RecordEvent(uint sessionId, TelemetryEvent telemetryEvent, TelemetryEventDetail detail, BaseDetailValue value) { }
        public void RecordEvent(uint sessionId, TelemetryEvent telemetryEvent, Dictionary<TelemetryEventDetail, BaseDetailValue> details) { }
        /// <summary>
        /// Single events are discarded without opening a session.
        /// </summary>
        public void RecordSingleEvent(TelemetrySession session, TelemetryEvent telemetryEvent) { }
        public void RecordSingleEvent(TelemetrySession session, TelemetryEvent telemetryEvent, Dictionary<TelemetryEventDetail, BaseDetailValue> details) { }
        public void RecordSingleEvent(DateTime start, TelemetrySession session, TelemetryEvent telemetryEvent, Dictionary<TelemetryEventDetail, BaseDetailValue> details) { }
        public void RecordSingleEvent(TelemetrySession session, TelemetrySessionDetail detail, BaseDetailValue value, TelemetryEvent telemetryEvent) { }
        public void RecordSingleEvent(TelemetrySession session, Dictionary<TelemetrySessionDetail, BaseDetailValue> sessionDetails, TelemetryEvent telemetryEvent,
            Dictionary<TelemetryEventDetail, BaseDetailValue> details) { }
        public void EndSession(uint sessionId) { }
        /// <summary>
        /// Returns a completed task with true, so awaiting Close at shutdown neither waits nor
        /// reports a failure.
        /// </summary>
        public Task<bool> Close() => Task.FromResult(true);
    }
}
