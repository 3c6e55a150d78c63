/*
 * Data contracts for a multipart direct upload. DirectUploadParams carries an upload id, bucket,
 * path, expiry and a list of chunks, each with a presigned URL, byte offset and size. The complete
 * and abort payloads repeat the id, bucket and path, and the complete payload adds a list of ETag
 * strings. Order fixes the sequence in which members are serialized.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;


namespace Intel {
    /// <summary>
    /// Response parameters to a multipart upload message
    /// </summary>
    [DataContract]
    internal class DirectUploadParams
    {
        /// <summary>
        /// EmitDefaultValue = false leaves "payload" out of the output when PayloadFile is null.
        /// </summary>
        [DataMember(Name = "payload", EmitDefaultValue = false, Order = 1)]
        internal string PayloadFile { get; set; }

        [DataMember(Name = "id", Order = 2)]
        internal string Id { get; set; }

        [DataMember(Name = "bucket", Order = 3)]
        internal string S3Bucket { get; set; }

        [DataMember(Name = "path", Order = 4)]
        internal string S3Path { get; set; }

        [DataMember(Name = "expires", Order = 5)]
        internal long Expiration { get; set; }

        /// <summary>
        /// System.Runtime.Serialization deserializers create objects without running constructors
        /// or initializers, so this empty-list default applies only to instances built in code.
        /// </summary>
        [DataMember(Name = "chunks", Order = 6)]
        internal List<ChunkInfo> Chunks { get; set; } = new List<ChunkInfo>();

        [DataContract]
        internal class ChunkInfo
        {
            [DataMember(Name = "eTag", Order = 1)]
            internal string ETag { get; set; }

            /// <summary>
            /// IsRequired makes deserialization fail when "url", "offset" or "size" is absent.
            /// </summary>
            [DataMember(Name = "url", IsRequired = true, Order = 2)]
            internal string PresignedUrl { get; set; }

            [DataMember(Name = "offset", IsRequired = true, Order = 3)]
            internal ulong Offset { get; set; }

            [DataMember(Name = "size", IsRequired = true, Order = 4)]
            internal ulong Size {get;set;}
        }
    }

    [DataContract]
    internal class CompleteMultipartDirectUploadRequestPayload {
        [DataMember(Name = "id", Order = 1)]
        internal string Id { get; set; }

        [DataMember(Name = "bucket", Order = 2)]
        internal string S3Bucket { get; set; }

        [DataMember(Name = "path", Order = 3)]
        internal string S3Path { get; set; }

        /// <summary>
        /// The ETags are serialized under the name "parts".
        /// </summary>
        [DataMember(Name = "parts", Order = 4)]
        internal List<string> ETags { get; set; } = new List<string>();
    }

    [DataContract]
    internal class AbortMultipartDirectUploadRequestPayload {
        /// <summary>
        /// Unlike the complete payload, abort sends no ETag list.
        /// </summary>
        [DataMember(Name = "id", Order = 1)]
        internal string Id { get; set; }

        [DataMember(Name = "bucket", Order = 2)]
        internal string S3Bucket { get; set; }

        [DataMember(Name = "path", Order = 3)]
        internal string S3Path { get; set; }

    }
}
