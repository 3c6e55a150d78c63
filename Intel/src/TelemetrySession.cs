using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;


namespace Intel
{
    /// <summary>
    /// Class representing the telemetry session (not the session for the whole app). Events and attachments are recorded per session,
    /// and several sessions can exist at the same time next to the default session.
    /// </summary>
    public class TelemetrySession : ITelemetry, IDisposable
    {
        /// <summary>
        /// The name of the session. Default sessions have no name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Accesses the telemetry session events, attachments and temporary files. These are only returned once the session
        /// has ended; while the session is still active, null is returned.
        /// </summary>
        internal List<TelemetryPayload.Report.StoryEntry> SessionEvents
        {
            // Returns null while the session is active, so events are handed out only after
            // EndSession.
            get
            {
                lock (sessionStateLock)
                {
                    if (sessionActive == true)
                    {
                        Trace.TraceWarning("no session event(s) returned: telemetry session still active");
                        return null;
                    }
                }
                // The live list is returned, not a copy, and it is read outside eventsLock.
                return sessionEvents;
            }
            private set { }
        }
        internal List<KeyValuePair<AttachmentMetadata, string>> SessionAttachments
        {
            get
            {
                lock (sessionStateLock)
                {
                    if (sessionActive == true)
                    {
                        Trace.TraceWarning("no session attachment(s) returned: telemetry session still active");
                        return null;
                    }
                }
                // The live list is returned outside attachmentsLock; callers iterate it under
                // attachmentsLock.
                return sessionAttachments;
            }
            private set { }
        }
        internal List<string> SessionTempfiles
        {
            get
            {
                lock (sessionStateLock)
                {
                    if (sessionActive == true)
                    {
                        Trace.TraceWarning("no session tempfile(s) returned: telemetry session still active");
                        return null;
                    }
                }
                // The live list is returned outside tempFilesLock; callers iterate it under
                // tempFilesLock.
                return tempFiles;
            }
            private set { }
        }


        internal TelemetrySession(DateTime timestamp, string telemetryId, bool isDefault, string name = null, Dictionary<string, string> segments = null)
        {
            sessionActive = false;
            this.telemetryId = telemetryId;
            this.isDefault = isDefault;

            // The session is active from construction on; only EndSession clears the flag.
            sessionActive = true;
            sessionStartTimestamp = timestamp;

            if (isDefault == false)
            {
                Name = name;

                // add special event for report
                var storyEntry = TelemetryCommon.CreateStoryEntry(timestamp, TelemetryCommon.StoryEntryType.SessionStart, name, segments);
                // A failed start entry is traced but does not fail construction; the session still
                // accepts data.
                if (storyEntry != null)
                {
                    lock (eventsLock)
                    {
                        sessionEvents.Add(storyEntry);
                    }
                }
                else
                {
                    Trace.TraceError("failed to create StoryEntry for session start");
                }
            }
        }

        /// <summary>
        /// Ends a session. The session is also ended when the session object is disposed of.
        /// </summary>
        public void EndSession()
        {
            EndSession(DateTime.Now);
        }

        /// <summary>
        /// Same as above but accepts custom timestamps.
        /// </summary>
        public void EndSession(DateTime timestamp)
        {
            // Calling EndSession on an ended session only traces a warning, which keeps repeated
            // Dispose calls harmless.
            lock (sessionStateLock)
            {
                if (sessionActive == false)
                {
                    Trace.TraceWarning("telemetry session not active");
                    return;
                }
            }

            // The end time may not precede the start or any timestamp already recorded by
            // RecordEvent or AttachFile, so the story stays ordered; this throws rather than
            // returning false.
            if ((timestamp < sessionStartTimestamp) || (timestamp < storyEntryTimestampMax))
            {
                Trace.TraceError("timestamp for EndSession too small");
                throw new ArgumentException("Invalid timestamp");
            }

            lock (sessionStateLock)
            {
                // Another thread may have ended it since the check above; only one adds the end entry.
                if (sessionActive == false)
                {
                    return;
                }
                // The session becomes inactive before the end entry is added, which unlocks the
                // session getters for a flush.
                sessionActive = false;
            }
            // The default session records no start entry, so it gets no end entry either.
            if (isDefault == true)
            {
                return;
            }

            var storyEntry = TelemetryCommon.CreateStoryEntry(timestamp, TelemetryCommon.StoryEntryType.SessionEnd);
            if (storyEntry != null)
            {
                lock(eventsLock)
                {
                    sessionEvents.Add(storyEntry);
                }
            }
            else
            {
                Trace.TraceError("failed to create StoryEntry for session end");
            }

        }

        /// <summary>
        /// Writes a telemetry event, associated with this session.
        /// </summary>
        /// <param name="name">The name of the event.</param>
        /// <param name="count">The count associated with this event.</param>
        /// <param name="sum">The sum associated with this event.</param>
        /// <param name="segments">Additional segmentation/detail for this event.</param>
        /// <returns>Returns true on success, false on failure.</returns>
        public bool RecordEvent(string name, uint count = 1, double sum = 0, Dictionary<string, string> segments = null)
        {
            return RecordEvent(DateTime.Now, name, count, sum, segments);
        }

        /// <summary>
        /// Same as above but accepts custom event timestamps.
        /// </summary>
        public bool RecordEvent(DateTime timestamp, string name, uint count = 1, double sum = 0, Dictionary<string, string> segments = null)
        {
            lock (sessionStateLock)
            {
                if (sessionActive == false)
                {
                    Trace.TraceError("telemetry session not active");
                    return false;
                }
            }

            // Events before the session start are rejected; the max timestamp is raised only by
            // an event that is recorded.
            if (timestamp < sessionStartTimestamp)
            {
                Trace.TraceError("timestamp for RecordEvent too small");
                return false;
            }

            if (string.IsNullOrEmpty(name) == true)
            {
                Trace.TraceError("event name is null or empty.");
                return false;
            }
            if (Utils.IsValidStoryEntryName(name) == false)
            {
                Trace.TraceError("event name invalid");
                return false;
            }
            // count is a uint, so this rejects only zero.
            if (count < 1)
            {
                Trace.TraceError("invalid event count: {0}", count);
                return false;
            }

            var storyEvent = TelemetryCommon.CreateStoryEvent(timestamp, name, count, sum, segments);
            if (storyEvent == null)
            {
                Trace.TraceError("failed to create StoryEvent");
                return false;
            }
            if (timestamp > storyEntryTimestampMax)
            {
                storyEntryTimestampMax = timestamp;
            }
            // Checked again with the add: an event is either refused or in the session before it
            // ends, so a flush that ends the session takes it.
            lock (sessionStateLock)
            {
                if (sessionActive == false)
                {
                    Trace.TraceError("telemetry session not active");
                    return false;
                }
                lock (eventsLock)
                {
                    sessionEvents.Add(storyEvent);
                }
            }
            return true;
        }

        /// <summary>
        /// Attaches a buffer of bytes as a memory based file attachment to the telemetry session. If successful, this is written to
        /// a temporary file on disk. The id returned in the guid variable is a guid which is a unique identifier of this attachment.
        /// Additional segments (keys and string values) can be passed in to describe the attachment.
        /// </summary>
        /// <param name="guid">Receives the generated guid of the attachment.</param>
        /// <param name="name">The attachment name, for example name of the attached log file.</param>
        /// <param name="payload">The memory buffer to attach as bytes.</param>
        /// <param name="segments">Any additional segmentation information (keys and values as strings) to help describe the attachment - could be a log file or a core dump or anything else.
        /// It is logical to describe a Windows memory dump file by adding attributes such as StackTop for the crash dump, ThreadId for the thread used to record the memory dump, OSName for the OS the dump was
        /// collected under, OSVersion for the OS version, ProcessId, etc.</param>
        public bool Attach(ref string guid, string name, byte[] payload, Dictionary<string, string> segments = null)
        {
            return Attach(ref guid, DateTime.Now, name, payload, segments);
        }

        /// <summary>
        /// Same as above but accepts custom timestamps.
        /// </summary>
        public bool Attach(ref string guid, DateTime timestamp, string name, byte[] payload, Dictionary<string, string> segments = null)
        {
            if ((payload == null) || (payload.Length == 0))
            {
                Trace.TraceError("payload null or empty");
                return false;
            }

            // The buffer goes to a system temp file that is tracked for deletion, then is attached
            // like any file.
            string tempFile = Path.GetTempFileName();
            File.WriteAllBytes(tempFile, payload);
            Trace.TraceInformation($"created temporary file '{tempFile}'");
            lock (tempFilesLock)
            {
                // The temp file is tracked even if AttachFile below fails, so it is still cleaned
                // up later.
                tempFiles.Add(tempFile);
            }

            return AttachFile(ref guid, timestamp, name, tempFile, segments);
        }

        /// <summary>
        /// Attaches a fully qualified (including path) file name to the telemetry session. A generated guid (unique id) is returned which can be later used to reference the specified file. Additional segments are possible as needed.
        /// </summary>
        /// <param name="guid">Receives the generated guid of the attachment.</param>
        /// <param name="name">The attachment name, for example name of the attached log file.</param>
        /// <param name="file">The name of the file to attach.</param>
        /// <param name="segments">Any additional segmentation information (keys and values as strings) to help describe the attachment - could be a log file or a core dump or anything else.
        /// It is logical to describe a Windows memory dump file by adding attributes such as StackTop for the crash dump, ThreadId for the thread used to record the memory dump, OSName for the OS the dump was
        /// collected under, OSVersion for the OS version, ProcessId, etc.</param>
        public bool AttachFile(ref string guid, string name, string file, Dictionary<string, string> segments = null)
        {
            return AttachFile(ref guid, DateTime.Now, name, file, segments);
        }

        /// <summary>
        /// Same as above but accepts custom timestamps.
        /// </summary>
        public bool AttachFile(ref string guid, DateTime timestamp, string name, string file, Dictionary<string, string> segments = null)
        {
            lock (sessionStateLock)
            {
                if (sessionActive == false)
                {
                    Trace.TraceError("telemetry session not active");
                    return false;
                }
            }

            if (timestamp < sessionStartTimestamp)
            {
                Trace.TraceError("timestamp for AttachFile too small");
                return false;
            }

            if (string.IsNullOrEmpty(name) == true)
            {
                Trace.TraceError("event name is null or empty.");
                return false;
            }
            if (Utils.IsValidStoryEntryName(name) == false)
            {
                Trace.TraceError("event name invalid");
                return false;
            }

            if (File.Exists(file) == false)
            {
                Trace.TraceError($"file not found: '{file}'");
                return false;
            }

            FileInfo info = new FileInfo(file);
            // Empty files are rejected, so an attachment always has a size of at least one byte.
            if (info.Length <= 0)
            {
                Trace.TraceError("file size error");
                return false;
            }

            // Caller segments are copied so the extension and size defaults added below never
            // change the caller's dictionary.
            Dictionary<string, string> attachmentSegments = (segments != null) ? new Dictionary<string, string>(segments) : null;
            if (attachmentSegments == null)
            {
                attachmentSegments = new Dictionary<string, string>();
                // The extension is stored without dots, e.g. ".log" becomes "log"; a file with no
                // extension yields an empty string.
                attachmentSegments[Telemetry.Attachment_Dictionary_Key_FileExtension] = info.Extension.TrimStart(new char[] {'.'}).TrimEnd(new char[] {'.'});
                attachmentSegments[Telemetry.Attachment_Dictionary_Key_Size] = info.Length.ToString();
            }
            else
            {
                if (attachmentSegments.ContainsKey(Telemetry.Attachment_Dictionary_Key_FileExtension) == true)
                {
                    // A caller-given extension is normalized the same way, e.g. ".zip." becomes
                    // "zip".
                    attachmentSegments[Telemetry.Attachment_Dictionary_Key_FileExtension] = attachmentSegments[Telemetry.Attachment_Dictionary_Key_FileExtension].TrimStart(new char[] {'.'}).TrimEnd(new char[] {'.'});
                }
                else
                {
                    attachmentSegments[Telemetry.Attachment_Dictionary_Key_FileExtension] = info.Extension.TrimStart(new char[] { '.' }).TrimEnd(new char[] { '.' });
                }

                // A caller-given size is kept; otherwise the size is the original file length in
                // bytes.
                if (attachmentSegments.ContainsKey(Telemetry.Attachment_Dictionary_Key_Size) == false)
                {
                    attachmentSegments[Telemetry.Attachment_Dictionary_Key_Size] = info.Length.ToString();
                }
            }

            if (attachmentSegments.ContainsKey(Telemetry.Attachment_Dictionary_Key_ContentEncoding) == true)
            {
                // Only the exact values "zlib" and "gzip" trigger compression; any other encoding
                // value passes the file through unchanged.
                if ((attachmentSegments[Telemetry.Attachment_Dictionary_Key_ContentEncoding] == "zlib") || (attachmentSegments[Telemetry.Attachment_Dictionary_Key_ContentEncoding] == "gzip"))
                {
                    string tempFile = Utils.Compress(info.FullName, attachmentSegments[Telemetry.Attachment_Dictionary_Key_ContentEncoding]);
                    if (string.IsNullOrEmpty(tempFile) == true)
                    {
                        Trace.TraceError($"failed to compress file: '{info.FullName}'");
                        return false;
                    }
                    else
                    {
                        // From here info points at the compressed file, so the uploaded path and
                        // the length in the metadata are the compressed ones, while the size
                        // segment set above keeps the uncompressed length.
                        info = new FileInfo(tempFile);
                        if (info.Exists == true)
                        {
                            // tempFile has the final size after compression
                            Trace.TraceInformation($"created temporary file '{tempFile}'");
                            lock (tempFilesLock)
                            {
                                tempFiles.Add(tempFile);
                            }
                        }
                    }
                }
            }

            // A new lowercase guid is written into the caller's variable before metadata creation,
            // so the caller sees a new value even when this call then fails.
            guid = Guid.NewGuid().ToString()?.ToLowerInvariant();

            var attachmentMetadata = TelemetryCommon.CreateAttachmentMetadata(timestamp, telemetryId, name, guid, (ulong)info.Length, attachmentSegments);
            if (attachmentMetadata == null)
            {
                Trace.TraceError("failed to create AttachmentMetadata");
                return false;
            }
            if (timestamp > storyEntryTimestampMax)
            {
                storyEntryTimestampMax = timestamp;
            }
            lock (attachmentsLock)
            {
                // Checked again with the add, as in RecordEvent; a flush reads the list under
                // attachmentsLock after the session ended.
                lock (sessionStateLock)
                {
                    if (sessionActive == false)
                    {
                        Trace.TraceError("telemetry session not active");
                        return false;
                    }
                }
                // Each entry pairs the metadata with the path of the file to upload, which is the
                // compressed temp file when compression ran.
                sessionAttachments.Add(new KeyValuePair<AttachmentMetadata, string>(attachmentMetadata, info.FullName));
            }

            return true;
        }

        /// <summary>
        /// Tempfiles need to be deleted only when the whole upload succeeds (else we persist them to disk for future upload tries).
        /// </summary>
        internal void DeleteTempFiles()
        {
            // Deleted files stay in the list; later calls just skip them through the File.Exists
            // check.
            lock (tempFilesLock)
            {
                foreach (var tempFile in tempFiles)
                {
                    if (File.Exists(tempFile) == true)
                    {
                        File.Delete(tempFile);
                        Trace.TraceInformation($"deleted temporary file '{tempFile}'");
                    }
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed == true)
            {
                return;
            }
            // !!disposing is not used!! Managed and unmanaged resources are basically destroyed the same way - after all the telemetry must be flushed
            EndSession();
            disposed = true;        
        }

        ~TelemetrySession()
        {
            try
            {
                Dispose(false);
            }
            catch (Exception ex)
            {
                Trace.TraceError($"~TelemetrySession() caught exception: {ex.Message}");
            }
        }

        private bool isDefault;
        private string telemetryId;
        internal bool sessionActive;
        private readonly object sessionStateLock = new object();
        private readonly object eventsLock = new object();
        private List<TelemetryPayload.Report.StoryEntry> sessionEvents = new List<TelemetryPayload.Report.StoryEntry>();
        internal readonly object attachmentsLock = new object();
        private List<KeyValuePair<AttachmentMetadata, string>> sessionAttachments = new List<KeyValuePair<AttachmentMetadata, string>>();
        internal readonly object tempFilesLock = new object();
        private List<string> tempFiles = new List<string>();
        private bool disposed;
        /// <summary>
        /// The constructor overwrites this with the given timestamp.
        /// </summary>
        private DateTime sessionStartTimestamp = DateTime.Now;
        /// <summary>
        /// Tracks the latest event or attachment time so EndSession cannot end before it.
        /// </summary>
        private DateTime storyEntryTimestampMax = DateTime.MinValue;

    }
}
