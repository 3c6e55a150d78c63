/*
 * Defines the data contract of the JSON body sent to the collector: a payload of ids and reports,
 * each report holding an environment block and stories of typed entries. DataMember names keep the
 * keys short, and Order fixes their sequence in the output. Members marked EmitDefaultValue=false
 * are left out when null or zero, while all other members are written even as null or 0.
 * StoryEntry is the base of both events and attachments, and GetEnvInformation fills only the
 * machine fields of the environment.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Intel
{
    /// <summary>
    /// The body sent to the collector: one post of reports, each with its stories (one list of entries a session).
    /// </summary>
    [DataContract]
    internal class TelemetryPayload
    {
        /// <summary>
        /// Format version of the body, written as 1 unless it is changed.
        /// </summary>
        [DataMember(Name = "version", Order = 1)]
        internal int Version { get; set; } = 1;

        [DataMember(Name = "pid", Order = 2)]
        internal string PostID { get; set; }

        [DataMember(Name = "tid", Order = 3)]
        internal string TelemetryID { get; set; }

        /// <summary>
        /// Null when the device id type is "none"; it is still written as "did": null, since this
        /// member does not set EmitDefaultValue=false.
        /// </summary>
        [DataMember(Name = "did", Order = 4)]
        internal string DeviceID { get; set; }

        /// <summary>
        /// Where the device id came from, as Utils.GetDeviceId returns it: "store" or "none".
        /// </summary>
        [DataMember(Name = "dids", Order = 5)]
        internal string DeviceIDSource { get; set; }

        /// <summary>
        /// Starts as an empty list, so reports can be added to a new payload without a null check.
        /// </summary>
        [DataMember(Name = "reports", Order = 6)]
        internal List<Report> Reports { get; set; } = new List<Report>();

        [DataContract]
        internal class Report
        {
            /// <summary>
            /// Null when the user id type is "none", and then written as null, like the device id.
            /// </summary>
            [DataMember(Name = "uid", Order = 1)]
            internal string UserID { get; set; }

            [DataMember(Name = "env", Order = 2)]
            internal TelemetryEnvironment Environment { get; set; }

            /// <summary>
            /// Starts empty, so a new report takes Stories.Add at once.
            /// </summary>
            [DataMember(Name = "stories", Order = 3)]
            internal List<List<StoryEntry>> Stories { get; set; } = new List<List<StoryEntry>>();

            /// <summary>
            /// The KnownType attributes let the serializer write a StoryEvent or StoryAttachment
            /// held in a list typed as StoryEntry; DataContractJsonSerializer then adds a "__type"
            /// key to such an entry.
            /// </summary>
            [DataContract]
            [KnownType(typeof(StoryEvent))]
            [KnownType(typeof(StoryAttachment))]
            internal class StoryEntry
            {
                /// <summary>
                /// "beg", "evt", "end" or "atc".
                /// </summary>
                [DataMember(Name = "t", Order = 1)]
                internal string EventType { get; set; }

                /// <summary>
                /// Unix time in seconds, UTC.
                /// </summary>
                [DataMember(Name = "ts", Order = 2)]
                internal long Timestamp { get; set; }

                [DataMember(Name = "n", EmitDefaultValue = false, Order = 3)]
                internal string Name { get; set; }

                [DataMember(Name = "d", EmitDefaultValue = false, Order = 4)]
                internal Dictionary<string, string> EventDictionary { get; set; }

                internal StoryEntry() { }

                /// <summary>
                /// Shallow copy: the new entry shares the same EventDictionary instance, so a later
                /// change to that dictionary shows in both entries.
                /// </summary>
                internal StoryEntry(StoryEntry entry)
                {
                    EventType = entry.EventType;
                    Timestamp = entry.Timestamp;
                    Name = entry.Name;
                    EventDictionary = entry.EventDictionary;
                }
            }

            [DataContract]
            internal class StoryEvent : StoryEntry
            {
                /// <summary>
                /// Count and Sum are always written, even when 0, because neither sets
                /// EmitDefaultValue=false.
                /// </summary>
                [DataMember(Name = "c", Order = 5)]
                internal uint Count { get; set; }

                [DataMember(Name = "s", Order = 6)]
                internal double Sum { get; set; }

                internal StoryEvent(StoryEntry entry) : base(entry) { }
            }

            [DataContract]
            internal class StoryAttachment : StoryEntry
            {
                /// <summary>
                /// Guid and ContentEncoding are written even when null.
                /// </summary>
                [DataMember(Name = "g", Order = 5)]
                internal string Guid { get; set; }

                /// <summary>
                /// Bytes to upload (after compression, when the content is encoded).
                /// </summary>
                [DataMember(Name = "sz", Order = 6)]
                internal ulong Size { get; set; }

                [DataMember(Name = "ce", Order = 7)]
                internal string ContentEncoding { get; set; }

                /// <summary>
                /// Left out of the JSON when null, for a file without an extension.
                /// </summary>
                [DataMember(Name = "e", EmitDefaultValue = false, Order = 8)]
                internal string Extension { get; set; }

                internal StoryAttachment(StoryEntry entry) : base(entry) { }
            }
        }
    }

    /// <summary>
    /// The environment block of a report: the operating system, runtime and machine it was made on.
    /// </summary>
    [DataContract]
    internal class TelemetryEnvironment
    {
        [DataMember(Name = "sdk", Order = 1)]
        internal string SdkVersion { get; set; }

        [DataMember(Name = "app", Order = 2)]
        internal string AppVersion { get; set; }

        [DataMember(Name = "os", Order = 3)]
        internal string OsVersion { get; set; }

        [DataMember(Name = "rt", Order = 4)]
        internal string Runtime { get; set; }

        /// <summary>
        /// Reports the operating system's bitness, not the process's: a 32-bit process on a 64-bit
        /// system writes true.
        /// </summary>
        [DataMember(Name = "x64", Order = 5)]
        internal bool Is64BitOperatingSystem { get; set; }

        [DataMember(Name = "cpus", Order = 6)]
        internal int ProcessorCount { get; set; }

        /// <summary>
        /// The invariant culture has an empty name, which is still written as "lang": "".
        /// </summary>
        [DataMember(Name = "lang", Order = 7)]
        internal string Culture { get; set; }

        [DataMember(Name = "seg", EmitDefaultValue = false, Order = 8)]
        internal Dictionary<string, string> EnvDictionary { get; set; }

        /// <summary>
        /// Fills the fields taken from Environment and CultureInfo. SdkVersion, AppVersion and
        /// EnvDictionary stay null, so the caller must set them; if it does not, sdk and app are
        /// written as null and seg is left out.
        /// </summary>
        internal static TelemetryEnvironment GetEnvInformation()
        {
            return new TelemetryEnvironment
            {
                OsVersion = Environment.OSVersion.VersionString,
                Runtime = Environment.Version.ToString(),
                Is64BitOperatingSystem = Environment.Is64BitOperatingSystem,
                ProcessorCount = Environment.ProcessorCount,
                Culture = System.Globalization.CultureInfo.CurrentCulture.Name
            };
        }
    }
}
