/*
 * Declares the JSON data contracts behind attachment upload and the local store. Attachments pairs
 * each AttachmentMetadata, which carries post and telemetry ids with a story attachment, with a
 * local file path, and adds temporary file paths. A flush that cannot upload serializes it to the
 * store folder and later reads it back. PresignedUrlResponse maps a reply object.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Intel
{
    [DataContract]
    internal class AttachmentMetadata
    {
        [DataMember(Name = "version", IsRequired = true, Order = 1)]
        internal int Version { get; set; } = 1; // WARNING: do not change the version lightly (especially only major and not minor since versioning must be symmetric)

        [DataMember(Name = "pid", IsRequired = true, Order = 2)]
        internal string PostID { get; set; }

        [DataMember(Name = "tid", IsRequired = true, Order = 3)]
        internal string TelemetryID { get; set; }

        [DataMember(Name = "attachment", IsRequired = true, Order = 4)]
        internal TelemetryPayload.Report.StoryAttachment Attachment { get; set; }
    }

    [DataContract]
    internal class Attachments
    {
        /// <summary>
        /// Both lists start empty, so a flush can Add other sessions' entries even when the default
        /// session contributed none.
        /// </summary>
        [DataMember(Name = "attachments")]
        internal List<KeyValuePair<AttachmentMetadata, string>> AttachmentsList { get; set; } = new List<KeyValuePair<AttachmentMetadata, string>>();

        [DataMember(Name = "temps")]
        internal List<string> TempsList { get; set; } = new List<string>();
    }

    [DataContract]
    internal class PresignedUrlResponse
    {
        [DataMember(Name = "error", IsRequired = true, Order = 1)]
        internal bool ErrorOccurred { get; set; } = true;

        [DataMember(Name = "id", EmitDefaultValue = false, Order = 2)]
        internal string Id { get; set; }

        [DataMember(Name = "url", EmitDefaultValue = false, Order = 3)]
        internal string Url { get; set; }

        /// <summary>
        /// Shares Order 3 with url, so the serializer orders the two by name: url before urls.
        /// </summary>
        [DataMember(Name = "urls", EmitDefaultValue = false, Order = 3)]
        internal List<string> Urls { get; set; }

        [DataMember(Name = "bucket", IsRequired = true, Order = 4)]
        internal string Bucket { get; set; }

        [DataMember(Name = "path", IsRequired = true, Order = 5)]
        internal string Path { get; set; }

        [DataMember(Name = "expires", IsRequired = true, Order = 6)]
        internal long Expires { get; set; }
    }
}
