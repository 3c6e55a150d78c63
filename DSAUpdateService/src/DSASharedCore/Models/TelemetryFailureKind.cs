/*
 * Wraps telemetry detail values (scan failure kinds, Optane/RST failure kinds and a user language)
 * as BaseDetailValue subclasses, each holding one value fixed at construction and returning its
 * ToString text from GetValue.
 */
using DSASharedCore.Models;
using System;
using DSASharedCore.Services;
namespace DSASharedCore.Models
{
    public class TelemetryScanFailureKind : BaseDetailValue
    {
        private readonly TelemetryScanFailureKindEnum _value;
        public override String GetValue()
        {
            // Enum ToString gives the member name, so GetBios yields "GetBios"; a cast number with
            // no matching member yields its digits instead.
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
        public override String GetValue()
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
        public override String GetValue()
        {
            return _value.ToString();
        }
        public TelemetryUserLanguageValue(UserLanguage value)
        {
            _value = value;
        }
    }
    /// <summary>
    /// Member names are the text GetValue returns, so renaming a member changes that string.
    /// </summary>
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
    /// <summary>
    /// The same naming rule holds here.
    /// </summary>
    public enum TelemetryOptaneRstFailureKindEnum
    {
        CpuIdFromProcessor,
        FindCpuId,
        LoadWmiWin32Processor,
        ProcessorFormat
    }
}
