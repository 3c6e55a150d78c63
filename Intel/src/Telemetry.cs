using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;


namespace Intel
{
    /// <summary>
    /// Class representing the Telemetry API.
    /// </summary>
    public class Telemetry : ITelemetry, IDisposable
    {
        public bool IsInitialized { get; private set; }

        public static bool HasSystemConsentFeature()
        {
            return false;
        }

        public static (int Major, int Minor) GetApiVersion()
        {
            var apiVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return (Major: apiVersion.Major, Minor: apiVersion.Minor);
        }

        /// <summary>
        /// Initializes a Telemetry object with a valid telemetry configuration and loads the telemetry policy.
        /// Can also use an existing policy (loaded from a stream). Necessary to call this API first and successfully to report telemetry.
        /// </summary>
        /// <param name="config">The telemetry configuration.</param>
        /// <param name="policy">An already loaded policy specification.</param>
        /// <returns>Returns Task<Telemetry>. If successful, the Task returns a valid and initialized Telemetry object.
        /// If failed, the Task returns null.</returns>
        public static async Task<Telemetry> InitializeAsync(TelemetryConfig config, Stream policy = null)
        {
            // A null config or one that fails its own validity check yields null rather than
            // throwing, so callers must test the result before use.
            if ((config == null) || (config.ConfigIsValid == false))
            {
                Trace.TraceError("telemetry configuration not valid");
                return null;
            }

            TelemetryCommon.ValidateStoreFolder(ref config);

            Telemetry telemetry = new Telemetry();
            // The policy is loaded once here with false and again on every flush with true; an
            // exception from this first load propagates out of InitializeAsync, unlike the flush
            // path which catches it.
            telemetry.telemetryPolicy = await new Policy(config, policy).LoadPolicyAsync(false);
            // IsInitialized is set before the options are parsed, but if parsing fails the object
            // is dropped and null is returned, so the flag is never observable in that case.
            telemetry.IsInitialized = true;

            // A fresh options object is the default when config.Options is null or empty; only a
            // non-empty string is deserialized over it.
            telemetry.telemetryOptions = new TelemetryOptions();
            if (string.IsNullOrEmpty(config.Options) == false)
            {
                if (Utils.DeserializeJsonToObject<TelemetryOptions>(config.Options, ref telemetry.telemetryOptions) == false)
                {
                    Trace.TraceError("failed to parse telemetry config options");
                    return null;
                }
            }

            // The default session is created with isDefault true, so it gets no name and no
            // session-start story entry.
            telemetry.defaultSession = new TelemetrySession(DateTime.Now, telemetry.telemetryPolicy.telemetryConfig.TelemetryId, true);

            return telemetry;
        }

        /// <summary>
        /// Closes a Telemetry object cleanly by flushing all outstanding data.
        /// On success the telemetry object is no longer initialized (and no more data will be accepted for upload).
        /// </summary>
        /// <returns>Returns Task<bool>. True if all data was flushed, false otherwise.</returns>
        public async Task<bool> DeinitializeAsync()
        {
            if (IsInitialized == false)
            {
                Trace.TraceError("Telemetry not initialized");
                return false;
            }

            // Flushes every session, not only the default one, so that no recorded data is left
            // behind once the object stops accepting data.
            bool ok = await FlushAsync(true);
            // On a failed flush the object stays initialized, so callers can retry
            // DeinitializeAsync or keep recording.
            if (ok == true)
            {
                IsInitialized = false;
            }

            return ok;
        }

        /// <summary>
        /// Flushes telemetry events/attachments and uploads them to the Cloud. If the policy can't be loaded or is not valid,
        /// the telemetry events and attachments are saved in a local store location specified by the config.StoreFolder parameter.
        /// The data there is uploaded on the next successful upload cycle.
        /// </summary>
        /// <param name="flushAll">Flushes all sessions (if true is passed). Otherwise, only the default session
        /// is flushed (the session that the telemetry API was initialized with).</param>
        /// <returns>Returns Task<bool>. True in the Task<bool> result means success or failure otherwise.</returns>
        public async Task<bool> FlushAsync(bool flushAll)
        {
            if (IsInitialized == false)
            {
                Trace.TraceError("Telemetry not initialized");
                return false;
            }

            TelemetryPayload telemetryPayload;
            // The payload is built under sessionsLock so that CreateSession cannot add to the
            // session list while it is being read.
            lock (sessionsLock)
            {
                telemetryPayload = TelemetryCommon.CreateTelemetryPayload(this, flushAll);
            }

            Attachments attachments = new Attachments();
            // SessionAttachments returns null while a session is still active, so the default
            // session contributes attachments only after it has been ended.
            if (defaultSession.SessionAttachments != null)
            {
                // The list is copied, so the additions from other sessions below stay out of the
                // default session's own attachment list.
                attachments.AttachmentsList = new List<KeyValuePair<AttachmentMetadata, string>>(defaultSession.SessionAttachments);
            }
            lock (sessionsLock)
            {
                foreach (var session in sessions)
                {
                    // Each session's attachmentsLock is taken inside sessionsLock; any other code
                    // taking both must use the same order to avoid deadlock.
                    lock (session.attachmentsLock)
                    {
                        // Active sessions return null here and are skipped; their attachments stay
                        // with the session for a later flush.
                        if (session.SessionAttachments != null)
                        {
                            foreach (var sessionAttachment in session.SessionAttachments)
                            {
                                attachments.AttachmentsList.Add(sessionAttachment);
                            }
                        }
                    }
                }
            }

            bool policyloaded = true;
            try
            {
                // Passing true reloads the policy on every flush, so a policy that becomes valid
                // later allows the upload on a later call.
                await telemetryPolicy.LoadPolicyAsync(true);
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Caught exception: {ex.Message}");
                policyloaded = false;
            }
            // Either a load exception or a policy judged invalid sends the data to the local store
            // instead of the cloud.
            if ((policyloaded == false) || (telemetryPolicy.PolicyValid == false))
            {
                // Policy load failed or policy not valid for this enabling mode.
                // Save telemetry to disk.
                Trace.TraceWarning("Can't upload to cloud at this moment.  Save data to disk for now.");
                // Temp files are recorded with the stored attachments only on this path, so a
                // later successful upload of the stored entry can delete them.
                if (defaultSession.SessionTempfiles != null)
                {
                    attachments.TempsList = new List<string>(defaultSession.SessionTempfiles);
                }
                lock (sessionsLock)
                {
                    foreach (var session in sessions)
                    {
                        lock (session.tempFilesLock)
                        {
                            if (session.SessionTempfiles != null)
                            {
                                foreach (var sessionTemp in session.SessionTempfiles)
                                {
                                    attachments.TempsList.Add(sessionTemp);
                                }
                            }
                        }
                    }
                }
                // On a failed save nothing is reset, so the same events and attachments are
                // offered again on the next flush.
                bool ok = await SaveToStoreAsync(telemetryPayload, attachments);
                if (ok == true)
                {
                    // reset the default telemetry session, remove inactive sessions
                    defaultSession = new TelemetrySession(DateTime.Now, telemetryPolicy.telemetryConfig.TelemetryId, true);
                    lock (sessionsLock)
                    {
                        // Iterating backwards keeps indices valid while RemoveAt shifts later
                        // elements down.
                        for (int i = sessions.Count - 1; i >= 0; i--)
                        {
                            // Only ended sessions are dropped; active sessions stay in the list
                            // and keep collecting data.
                            if (sessions[i].sessionActive == false)
                            {
                                sessions.RemoveAt(i);
                            }
                        }
                    }
                }
                return ok;
            }

            // Policy load succeeded, policy OK for this enabling mode.
            // Try upload to the cloud.

            var storedTelemetryList = await ReadTelemetryListFromStoreAsync();
            // Data stored by earlier failed flushes is uploaded before the current payload; a
            // failed upload leaves its file in place for the next flush.
            foreach (var storedTelemetry in storedTelemetryList)
            {
                Trace.TraceInformation($"uploading telemetry data from store file: '{storedTelemetry.Key}'");
                (bool successStoredTelemetry, string responseStoredTelemetry) = await TelemetryCommon.UploadTelemetryAsync(this, storedTelemetry.Value);
                Trace.TraceInformation($"telemetry upload {(successStoredTelemetry ? "succeeded" : "failed")}. response: {(string.IsNullOrEmpty(responseStoredTelemetry) ? "<none>" : responseStoredTelemetry)}");
                // A store file is deleted only after its own upload succeeded, independent of the
                // other files.
                if (successStoredTelemetry && File.Exists(storedTelemetry.Key))
                {
                    File.Delete(storedTelemetry.Key);
                    Trace.TraceInformation($"deleted telemetry store file '{storedTelemetry.Key}'");
                }
            }

            var storedAttachmentsList = await ReadAttachmentsListFromStoreAsync();
            foreach (var storedAttachments in storedAttachmentsList)
            {
                Trace.TraceInformation($"uploading attachments from store file: '{storedAttachments.Key}'");
                (int totalStoredAttachments, int uploadedStoredAttachments) = await TelemetryCommon.UploadAttachmentsAsync(this, storedAttachments.Value.AttachmentsList);
                Trace.TraceInformation($"{uploadedStoredAttachments}/{totalStoredAttachments} attachments uploaded");
                // All-or-nothing per store file: if even one attachment fails, for example 2 of 3
                // uploaded, the store file and its temp files are kept and the whole entry is
                // retried.
                if (uploadedStoredAttachments == totalStoredAttachments)
                {
                    if (File.Exists(storedAttachments.Key))
                    {
                        File.Delete(storedAttachments.Key);
                        Trace.TraceInformation($"deleted attachments store file '{storedAttachments.Key}'");
                    }
                    foreach (var tempFile in storedAttachments.Value.TempsList)
                    {
                        if (File.Exists(tempFile))
                        {
                            File.Delete(tempFile);
                            Trace.TraceInformation($"deleted temporary file '{tempFile}'");
                        }
                    }
                }
            }

            (bool successTelemetry, string responseTelemetry) = await TelemetryCommon.UploadTelemetryAsync(this, telemetryPayload);

            Trace.TraceInformation($"telemetry upload {(successTelemetry ? "succeeded" : "failed")}. response: {(string.IsNullOrEmpty(responseTelemetry) ? "<none>" : responseTelemetry)}");

            (int totalAttachments, int uploadedAttachments) = await TelemetryCommon.UploadAttachmentsAsync(this, attachments.AttachmentsList);

            Trace.TraceInformation($"{uploadedAttachments}/{totalAttachments} attachments uploaded");

            // Reset happens only if the telemetry upload succeeded and every attachment was
            // uploaded; otherwise sessions and temp files are kept so the next flush sends them
            // again.
            if (successTelemetry && (totalAttachments == uploadedAttachments))
            {
                // Temp files go before the default session is replaced, because the new session no
                // longer references them.
                defaultSession.DeleteTempFiles();

                // reset the default telemetry session, remove inactive sessions
                defaultSession = new TelemetrySession(DateTime.Now, telemetryPolicy.telemetryConfig.TelemetryId, true);
                lock (sessionsLock)
                {
                    for (int i = sessions.Count - 1; i >= 0; i--)
                    {
                        if (sessions[i].sessionActive == false)
                        {
                            // Ended sessions delete their temp files here since their data has
                            // just been uploaded; active sessions keep theirs.
                            sessions[i].DeleteTempFiles();
                            sessions.RemoveAt(i);
                        }
                    }
                }
                return true;
            }
            Trace.TraceError("Uploads failed");
            return false;
        }

        /// <summary>
        /// Records a telemetry event in the default session.
        /// </summary>
        /// <param name="name">The event name.</param>
        /// <param name="count">The count associated with this event (default of 1).</param>
        /// <param name="sum">The sum associated with this event (default of 0).</param>
        /// <param name="segments">Optional dictionary of key, value string pairs associated with this event.</param>
        /// <returns>Returns bool. If successful, the function returns true.
        /// If failed, the function returns false.</returns>
        public bool RecordEvent(string name, uint count = 1, double sum = 0, Dictionary<string, string> segments = null)
        {
            return RecordEvent(DateTime.Now, name, count, sum, segments);
        }

        /// <summary>
        /// Same as above but accepts custom event timestamps.
        /// </summary>
        public bool RecordEvent(DateTime timestamp, string name, uint count = 1, double sum = 0, Dictionary<string, string> segments = null)
        {
            // Also guards defaultSession, which is only assigned after the policy load and options
            // parsing in InitializeAsync.
            if ((IsInitialized == false) || (defaultSession == null))
            {
                Trace.TraceError("Telemetry not initialized");
                return false;
            }

            return defaultSession.RecordEvent(timestamp, name, count, sum, segments);
        }

        /// <summary>
        /// Attaches a buffer of bytes to the default session. If successful, the attachment is saved as a temporary file, later to be uploaded.
        /// </summary>
        /// <param name="guid">Receives the generated guid of the attachment.</param>
        /// <param name="name">The attachment item name (for example name of the attached log file, crash dump name, etc).</param>
        /// <param name="payload">The actual byte buffer. This can be a crash dump, log file, screen-capture, executable, anything.</param>
        /// <param name="segments">Optional dictionary of key, value string pairs associated with this attachment. Used for describing the attached item.</param>
        /// <returns>Returns bool. If successful, the function returns true.
        /// If failure, the function returns false.</returns>
        public bool Attach(ref string guid, string name, byte[] payload, Dictionary<string, string> segments = null)
        {
            return Attach(ref guid, DateTime.Now, name, payload, segments);
        }

        /// <summary>
        /// Same as above but using the passed in timestamps.
        /// </summary>
        public bool Attach(ref string guid, DateTime timestamp, string name, byte[] payload, Dictionary<string, string> segments = null)
        {
            if ((IsInitialized == false) || (defaultSession == null))
            {
                Trace.TraceError("Telemetry not initialized");
                return false;
            }

            return defaultSession.Attach(ref guid, timestamp, name, payload, segments);
        }

        /// <summary>
        /// Attaches a local file to the default session.
        /// </summary>
        /// <param name="guid">Receives the generated guid of the attachment.</param>
        /// <param name="name">The attachment item name (for example name of the attached log file, crash dump name, etc).</param>
        /// <param name="file">The fully qualified path in the local filesystem of the file to attach.</param>
        /// <param name="segments">Optional dictionary of key, value string pairs associated with this attachment. Used for describing the attached item.</param>
        /// <returns>Returns bool. If successful, the function returns true.
        /// If failure, the function returns false.</returns>
        public bool AttachFile(ref string guid, string name, string file, Dictionary<string, string> segments = null)
        {
            return AttachFile(ref guid, DateTime.Now, name, file, segments);
        }

        /// <summary>
        /// Same as above but accepts custom timestamps.
        /// </summary>
        public bool AttachFile(ref string guid, DateTime timestamp, string name, string file, Dictionary<string, string> segments = null)
        {
            if ((IsInitialized == false) || (defaultSession == null))
            {
                Trace.TraceError("Telemetry not initialized");
                return false;
            }

            return defaultSession.AttachFile(ref guid, timestamp, name, file, segments);
        }

        /// <summary>
        /// Creates and returns a new TelemetrySession session as opposed to the default session that is directly created with the Telemetry object.
        /// There can be more than one session in existence at once.
        /// </summary>
        /// <param name="name">The name of the session (optional parameter).</param>
        /// <param name="segments">Optional dictionary of key, value string pairs associated with this session.</param>
        /// <returns>Returns a TelemetrySession object. If successful, returns a valid telemetry session, else null.</returns>
        public TelemetrySession CreateSession(string name = null, Dictionary<string, string> segments = null)
        {
            return CreateSession(DateTime.Now, name, segments);
        }

        /// <summary>
        /// Same as above but accepts custom timestamps.
        /// </summary>
        public TelemetrySession CreateSession(DateTime timestamp, string name = null, Dictionary<string, string> segments = null)
        {
            if (IsInitialized == false)
            {
                Trace.TraceError("Telemetry not initialized");
                return null;
            }

            // A null or empty name is allowed and gives an unnamed session; a non-empty name must
            // pass the same check as event names.
            if ((string.IsNullOrEmpty(name) == false) && (Utils.IsValidStoryEntryName(name) == false))
            {
                Trace.TraceError("session name invalid");
                return null;
            }

            // isDefault false makes the constructor add a session-start story entry carrying the
            // name and segments.
            TelemetrySession session = new TelemetrySession(timestamp, telemetryPolicy.telemetryConfig.TelemetryId, false, name, segments);
            // The session joins the list under sessionsLock so a concurrent flush sees either none
            // or all of it.
            lock (sessionsLock)
            {
                sessions.Add(session);
            }

            return session;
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
            // Managed and unmanaged resources are basically destroyed the same way - after all the telemetry must be flushed.
            // Disposed by the caller, the flush runs off the caller's context, which a UI thread blocked here could not give
            // back to it; the finalizer has no context and flushes on its own thread.
            (disposing ? Task.Run(() => DeinitializeAsync()) : DeinitializeAsync()).GetAwaiter().GetResult();
            disposed = true;
        }

        /// <summary>
        /// Stores a Json serialized telemetry to be attempted for upload on next upload call.
        /// </summary>
        /// <param name="telemetryPayload">The telemetry object.</param>
        /// <param name="attachments">The attachments object.</param>
        /// <returns>Returns Task<bool> where the boolean result is true on success and false on error.</returns>
        private async Task<bool> SaveToStoreAsync(TelemetryPayload telemetryPayload, Attachments attachments)
        {
            if (telemetryPayload == null)
            {
                Trace.TraceError("TelemetryPayload can't be null");
                return false;
            }

            // Store layout is StoreFolder/AppName/TelemetryId with "telemetry" and "attachments"
            // subfolders; the read methods rebuild the same paths and must stay in step.
            string appFolder = Path.Combine(telemetryPolicy.telemetryConfig.StoreFolder, telemetryPolicy.telemetryConfig.AppName, telemetryPolicy.telemetryConfig.TelemetryId);
            string telemetryFolder = Path.Combine(appFolder, "telemetry");
            if (Directory.Exists(telemetryFolder) == false)
            {
                Directory.CreateDirectory(telemetryFolder);
            }

            string json = Utils.SerializeObjectToJson<TelemetryPayload>(telemetryPayload);
            if (string.IsNullOrEmpty(json) == false)
            {
                // Both files are named after the payload PostID, so the telemetry and attachments
                // saved by one flush share a file name; FileMode.Create overwrites an existing
                // file with that name.
                using (FileStream stream = File.Open(Path.Combine(telemetryFolder, telemetryPayload.PostID) + ".json", FileMode.Create))
                {
                    byte[] telemetryBytes = Encoding.UTF8.GetBytes(json);
                    await stream.WriteAsync(telemetryBytes, 0, telemetryBytes.Length);
                }
            }

            if (attachments != null)
            {
                string attachmentsFolder = Path.Combine(appFolder, "attachments");
                if (Directory.Exists(attachmentsFolder) == false)
                {
                    Directory.CreateDirectory(attachmentsFolder);
                }

                json = Utils.SerializeObjectToJson<Attachments>(attachments);
                if (string.IsNullOrEmpty(json) == false)
                {
                    using (FileStream stream = File.Open(Path.Combine(attachmentsFolder, telemetryPayload.PostID) + ".json", FileMode.Create))
                    {
                        byte[] attachmentsBytes = Encoding.UTF8.GetBytes(json);
                        await stream.WriteAsync(attachmentsBytes, 0, attachmentsBytes.Length);
                    }
                }
            }

            // Returns true even when serialization produced an empty string and nothing was
            // written.
            return true;
        }

        /// <summary>
        /// Retrieve all previously cached telemetry that were on disk due to failed uploads.
        /// </summary>
        /// <returns>Returns Task<Dictionary<string, TelemetryPayload>>.</returns>
        private async Task<Dictionary<string, TelemetryPayload>> ReadTelemetryListFromStoreAsync()
        {
            Dictionary<string, TelemetryPayload> telemetryList = new Dictionary<string, TelemetryPayload>();

            var telemetryFoldername = Path.Combine(telemetryPolicy.telemetryConfig.StoreFolder, telemetryPolicy.telemetryConfig.AppName, telemetryPolicy.telemetryConfig.TelemetryId, "telemetry");
            if (Directory.Exists(telemetryFoldername) == true)
            {
                IEnumerable<string> filenames = Directory.EnumerateFiles(telemetryFoldername, "*.json", SearchOption.TopDirectoryOnly);
                foreach (string file in filenames)
                {
                    using (FileStream stream = File.Open(file, FileMode.Open))
                    {
                        byte[] bytes = new byte[stream.Length];
                        // The whole file is read in one buffer sized to its length, with
                        // stream.Length cast to int.
                        await stream.ReadAsync(bytes, 0, (int)stream.Length);
                        string json = System.Text.Encoding.UTF8.GetString(bytes);
                        TelemetryPayload payload = new TelemetryPayload();
                        // Files that fail to deserialize are skipped and left on disk, so they are
                        // read again on every flush.
                        if (Utils.DeserializeJsonToObject<TelemetryPayload>(json, ref payload) == true)
                        {
                            // The key is the full path, which the flush uses to delete the file
                            // after a successful upload.
                            telemetryList[file] = payload;
                        }
                    }
                }
            }
            return telemetryList;
        }

        /// <summary>
        /// Retrieve all previously cached attachments that were on disk due to failed uploads.
        /// </summary>
        /// <returns>Returns Task<Dictionary<string, Attachments>>.</returns>
        private async Task<Dictionary<string, Attachments>> ReadAttachmentsListFromStoreAsync()
        {
            Dictionary<string, Attachments> attachmentsList = new Dictionary<string, Attachments>();

            var attachmentsFoldername = Path.Combine(telemetryPolicy.telemetryConfig.StoreFolder, telemetryPolicy.telemetryConfig.AppName, telemetryPolicy.telemetryConfig.TelemetryId, "attachments");
            if (Directory.Exists(attachmentsFoldername) == true)
            {
                IEnumerable<string> filenames = Directory.EnumerateFiles(attachmentsFoldername, "*.json", SearchOption.TopDirectoryOnly);
                foreach (string file in filenames)
                {
                    using (FileStream stream = File.Open(file, FileMode.Open))
                    {
                        byte[] bytes = new byte[stream.Length];
                        await stream.ReadAsync(bytes, 0, (int)stream.Length);
                        string json = System.Text.Encoding.UTF8.GetString(bytes);
                        Attachments attachments = new Attachments();
                        if (Utils.DeserializeJsonToObject<Attachments>(json, ref attachments) == true)
                        {
                            // The key is the full path, which the flush uses to delete this store
                            // file after all its attachments were uploaded.
                            attachmentsList[file] = attachments;
                        }
                    }
                }
            }
            return attachmentsList;
        }

        public Telemetry() { }
        ~Telemetry()
        {
            try
            {
                // Finalizer path: any exception from the blocking flush is caught and traced so it
                // does not escape the finalizer thread.
                Dispose(false);
            }
            catch (Exception ex)
            {
                Trace.TraceError($"~Telemetry() caught exception: {ex.Message}");
            }
        }

        internal readonly object sessionsLock = new object();
        internal List<TelemetrySession> sessions = new List<TelemetrySession>();

        /// <summary>
        /// Short segment keys added to attachment metadata: size in bytes, file extension without
        /// dots, and content encoding.
        /// </summary>
        public const string Attachment_Dictionary_Key_Size = "sz";
        public const string Attachment_Dictionary_Key_FileExtension = "e";
        public const string Attachment_Dictionary_Key_ContentEncoding = "ce";

        internal TelemetryOptions telemetryOptions;
        internal Policy telemetryPolicy;
        internal TelemetrySession defaultSession;
        private bool disposed;
    }
}
