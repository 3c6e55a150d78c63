/*
 * Defines an exception that pairs a scan failure kind with a dictionary of telemetry details, so
 * code that catches it can report both alongside the usual message and inner exception. Each
 * constructor sets both properties. Where details are passed in, the caller's dictionary reference
 * is stored, not copied.
 */
using System.Collections.Generic;

namespace DSASharedCore.Models
{
    public class ExceptionWithTelemetry : System.Exception
    {
        public Dictionary<TelemetryEventDetail, BaseDetailValue> TelemetryEventDetails { get; set; }
        public TelemetryScanFailureKind ApiFailureKind { get; set; }

        /// <summary>
        /// Leaves the message at the base Exception default, and stores the details as given, which
        /// may be null if the caller passes null.
        /// </summary>
        public ExceptionWithTelemetry(TelemetryScanFailureKind apiFailureKind,
            Dictionary<TelemetryEventDetail, BaseDetailValue> telemetryEventDetails)
        {
            ApiFailureKind = apiFailureKind;
            TelemetryEventDetails = telemetryEventDetails;
        }

        public ExceptionWithTelemetry(TelemetryScanFailureKind apiFailureKind,
            Dictionary<TelemetryEventDetail, BaseDetailValue> telemetryEventDetails, string message) : base(message)
        {
            ApiFailureKind = apiFailureKind;
            TelemetryEventDetails = telemetryEventDetails;
        }

        /// <summary>
        /// The message is read from innerException, so a null innerException throws before the body
        /// runs. Details start as an empty dictionary that callers can add to later.
        /// </summary>
        public ExceptionWithTelemetry(TelemetryScanFailureKind apiFailureKind, System.Exception innerException)
            : base(innerException.Message, innerException)
        {
            ApiFailureKind = apiFailureKind;
            TelemetryEventDetails = new Dictionary<TelemetryEventDetail, BaseDetailValue>();
        }


        public ExceptionWithTelemetry(TelemetryScanFailureKind apiFailureKind,
            Dictionary<TelemetryEventDetail, BaseDetailValue> telemetryEventDetails, System.Exception innerException)
            : base(innerException.Message, innerException)
        {
            ApiFailureKind = apiFailureKind;
            TelemetryEventDetails = telemetryEventDetails;
        }

    }
}
