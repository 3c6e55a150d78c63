/*
 * Defines the failure-kind enums and the BaseDetailValue wrappers that turn a failure kind or a
 * user language into a telemetry string. Each wrapper holds one readonly value set in its
 * constructor, and GetValue returns that value's ToString result, so telemetry carries enum member
 * names.
 */
namespace DSASharedCore.Models
{
    public enum TelemetryScanFailureKindEnum
    {
        GetBios,
        GetDevicesDrivers,
        GetDrivers,
        GetDriversIntelSystem,
        GetOptaneRst,
        GetPrograms,
        GetScsiDevicesDrivers,
        NoDevices,
        OsNotSupported,
        Unclassified
    }

    public enum TelemetryOptaneRstFailureKindEnum
    {
        /// <summary>
        /// These values are reported through TelemetryOptaneRstFailureKind, separately from
        /// TelemetryScanFailureKindEnum.
        /// </summary>
        CpuIdFromProcessor,
        FindCpuId,
        LoadWmiWin32Processor,
        ProcessorFormat
    }

    public class TelemetryScanFailureKind : BaseDetailValue
    {
        private readonly TelemetryScanFailureKindEnum _value;

        public override string GetValue()
        {
            // For example, TelemetryScanFailureKindEnum.NoDevices yields "NoDevices", so renaming
            // a member changes the reported string.
            return _value.ToString();
        }

        public TelemetryScanFailureKind(TelemetryScanFailureKindEnum value)
        {
            _value = value;
        }
    }

    public class TelemetryOptaneRstFailureKind : BaseDetailValue
    {
        private readonly TelemetryOptaneRstFailureKindEnum _value;

        public override string GetValue()
        {
            return _value.ToString();
        }

        public TelemetryOptaneRstFailureKind(TelemetryOptaneRstFailureKindEnum value)
        {
            _value = value;
        }
    }

    public class TelemetryUserLanguageValue : BaseDetailValue
    {
        private readonly UserLanguage _value;

        public override string GetValue()
        {
            // Returns whatever ToString produces for the stored UserLanguage value.
            return _value.ToString();
        }

        public TelemetryUserLanguageValue(UserLanguage value)
        {
            _value = value;
        }
    }
}
