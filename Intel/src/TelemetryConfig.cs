using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Intel
{
    /// <summary>
    /// The configuration a Telemetry object is initialized with.
    /// </summary>
    public class TelemetryConfig
    {
        /// <summary>
        /// The telemetry id (a GUID) that names the policy and the collected data.
        /// </summary>
        public string TelemetryId { get; set; }
        public string AppName { get; set; }
        public string AppVersion { get; set; }
        /// <summary>
        /// Where data that could not be uploaded is kept until a later flush.
        /// </summary>
        public string StoreFolder { get; set; }
        public string InternetProxy { get; set; }
        /// <summary>
        /// Replaces the authority host of the policy's addresses when set.
        /// </summary>
        public string CollectorUrl { get; set; }
        /// <summary>
        /// The policy address, with {0} for the telemetry id.
        /// </summary>
        public string PolicyUrl { get; set; } = Policy.policyUrl;
        /// <summary>
        /// JSON text of the TelemetryOptions.
        /// </summary>
        public string Options { get; set; }
        /// <summary>
        /// Key, value pairs added to the environment of every report.
        /// </summary>
        public Dictionary<string, string> Segments { get; set; }

        public bool ConfigIsValid => Utils.IsValidGuid(TelemetryId) && !string.IsNullOrWhiteSpace(AppName) && !string.IsNullOrWhiteSpace(AppVersion)
                                     && !string.IsNullOrWhiteSpace(PolicyUrl);
    }

    /// <summary>
    /// Options parsed from TelemetryConfig.Options.
    /// </summary>
    [DataContract]
    public class TelemetryOptions
    {
        public const string IdTypeDefault = "default";
        public const string IdTypeNone = "none";

        /// <summary>
        /// "default" keeps one id in the store folder; "none" sends no id.
        /// </summary>
        [DataMember(Name = "post_device_id_type", EmitDefaultValue = false)]
        public string PostDeviceIdType { get; set; }

        [DataMember(Name = "post_user_id_type", EmitDefaultValue = false)]
        public string PostUserIdType { get; set; }

        /// <summary>
        /// How many chunks of one attachment upload at once; 0 or less means one per processor.
        /// </summary>
        [DataMember(Name = "attachment_upload_worker_threads_count", EmitDefaultValue = false)]
        public int AttachmentUploadWorkerThreadsCount { get; set; }

        [DataMember(Name = "sse_kms_key_id", EmitDefaultValue = false)]
        public string SseKmsKeyId { get; set; }

        public string GetPostDeviceIdType() => NormalizeIdType(PostDeviceIdType);

        public string GetPostUserIdType() => NormalizeIdType(PostUserIdType);

        private static string NormalizeIdType(string idType) => string.Equals(idType, IdTypeNone, StringComparison.OrdinalIgnoreCase) ? IdTypeNone : IdTypeDefault;
    }
}
