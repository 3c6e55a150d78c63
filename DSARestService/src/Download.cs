/*
 * Exposes per-session download operations: choosing the folder downloads go into, starting
 * downloads of selected detected software, reporting per-record progress, and cancelling. Each
 * method looks up its session in the singleton SessionsContainer and works on that session's
 * SessionData, so the methods share state through that object rather than through fields of this
 * class. A download directory must be stored first, by SetSessionDownloadDirectory or by the
 * settings branch of ResolveDownloadDirectory, because Start rejects a blank one. Validation
 * failures at the top of a method surface as ArgumentException, while ArgumentExceptions raised
 * inside the try blocks are rewrapped as plain Exception.
 */
using DSAServiceCore;
using DSAServiceCore.Models;
using DSASharedCore;
using DSASharedCore.Controllers;
using DSASharedCore.Helpers;
using DSASharedCore.Interfaces;
using DSASharedCore.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace DSARestService
{
    public class Download : LoggingBaseClass
    {
        /// <summary>
        /// The singleton is captured once when this object is built and reused by every method for
        /// that object's lifetime.
        /// </summary>
        private readonly SessionsContainer _sessionsContainer = SessionsContainer.GetInstance();
        /// <summary>
        /// Sets the session's download directory
        /// </summary>
        /// <param name="sessionId">Session id</param>
        /// <param name="downloadDirectory">Desired download directory</param>
        public void SetSessionDownloadDirectory(ulong sessionId, string downloadDirectory)
        {
            TraceMethodStart($"sessionId: {sessionId}, downloadDirectory: {downloadDirectory}");
            // An unknown session is rejected before any state changes; the throw sits outside the
            // try, so callers see an ArgumentException rather than the wrapped form.
            if (!_sessionsContainer.Sessions.ContainsKey(sessionId))
            {
                DsaSharedCore.Logging.TraceWarning($"Unknown session {sessionId}", GetType(), "", MethodBase.GetCurrentMethod().Name);
                throw new ArgumentException($"unknown sessionId {sessionId}");
            }

            try
            {
                var sessionData = _sessionsContainer.Sessions[sessionId].SessionData;
                // The given folder is treated as a root and a fixed subfolder is appended, e.g.
                // "D:\Downloads" becomes "D:\Downloads\Intel Driver and Support Assistant". A null
                // root makes Path.Combine throw ArgumentNullException, which the ArgumentException
                // handler below rewraps.
                downloadDirectory = GetFullDownloadPath(downloadDirectory);
                DsaSharedCore.Logging.TraceInformation($"Setting downloadDirectory to {downloadDirectory} for session {sessionId}", GetType(), "", MethodBase.GetCurrentMethod().Name);
                // The session record and the install flow controller each hold a copy of the path;
                // both are assigned together so they stay equal.
                sessionData.SessionDownloadDirectory = downloadDirectory;
                sessionData.InstallFlowController.DownloadDirectory = downloadDirectory;
            }
            catch (ArgumentException ex)
            {
                DsaSharedCore.Logging.TraceError($"Failed to set session download directory {ex}", GetType(), "", MethodBase.GetCurrentMethod().Name);
                // The exception type changes to plain Exception, while the message and the
                // original as inner exception are kept.
                throw new Exception(ex.Message, ex);
            }
            catch (Exception ex)
            {
                DsaSharedCore.Logging.TraceError($"Failed to set session download directory {ex}", GetType(), "", MethodBase.GetCurrentMethod().Name);
                // Other failures are rethrown unchanged, keeping their original stack trace.
                throw;
            }
            // Reached only when the directory was stored without error.
            TraceMethodEnd();
        }

        /// <summary>
        /// Downloads software associated with the provided ids
        /// </summary>
        /// <param name="sessionId">Session id</param>
        /// <param name="ids">List of detection result ids</param>
        public TelemetryDownloadKindEnum Start(ulong sessionId, List<int> ids)
        {
            TraceMethodStart($"sessionId: {sessionId}, ids: {ids}");
            if (!_sessionsContainer.Sessions.ContainsKey(sessionId))
            {
                throw new ArgumentException($"unknown sessionId {sessionId}", nameof(sessionId));
            }

            var session = _sessionsContainer.Sessions[sessionId];

            // A directory has to be set before downloading; null, empty or whitespace-only paths
            // are rejected.
            if (string.IsNullOrWhiteSpace(session.SessionData.SessionDownloadDirectory))
            {
                throw new ArgumentException("unknown session download directory", nameof(session.SessionData.SessionDownloadDirectory));
            }

            // Every requested id must match a RecordId in the detected software, so one unknown id
            // rejects the whole request before any download starts. An empty list passes this
            // check.
            if (!ids.All(id => session.SessionData.DetectionResult.AvailableSoftware.Any(au => au.RecordId == id)) )
            {
                throw new ArgumentException("unknown ids " + ids.FlattenList(), nameof(ids));
            }

            try
            {
                // Selection follows the order of AvailableSoftware, not of ids, and a record whose
                // id appears twice in ids is still selected once.
                var softwareToDownload = session.SessionData.DetectionResult.AvailableSoftware.Where(au => ids.Contains(au.RecordId)).ToList();

                session.SessionData.DownloadFlowController.DownloadDrivers(softwareToDownload, session.SessionData.SessionDownloadDirectory);
            }
            catch (ArgumentException ex)
            {
                throw new Exception(ex.Message, ex);
            }
            TraceMethodEnd();
            // The telemetry kind compares counts only: with UpdatesAvailable at 3, ids [4, 7, 9]
            // gives All and [4] gives Selected. Duplicates count too, so [4, 4, 4] also gives All.
            return ids.Count == session.SessionData.DetectionResult.UpdatesAvailable ? TelemetryDownloadKindEnum.All : TelemetryDownloadKindEnum.Selected;
        }

        /// <summary>
        /// Resolves the download directory for the specified session
        /// </summary>
        /// <param name="sessionId">Session id</param>
        public void ResolveDownloadDirectory(ulong sessionId)
        {
            TraceMethodStart($"sessionId: {sessionId}");
            if (!_sessionsContainer.Sessions.ContainsKey(sessionId))
            {
                throw new ArgumentException($"unknown sessionid {sessionId}");
            }

            try
            {
                // A download directory in the settings takes precedence over the user's system
                // folder.
                string downloadDirectory = DsaApp.Settings.GetDownloadDirectory();
                if (!string.IsNullOrWhiteSpace(downloadDirectory))  //Settings file has a download directory property, use this
                {
                    var sessionData = _sessionsContainer.Sessions[sessionId].SessionData;
                    downloadDirectory = GetFullDownloadPath(downloadDirectory);
                    DsaSharedCore.Logging.TraceInformation($"Set session ({sessionId}) download directory to {downloadDirectory}", GetType(), "", MethodBase.GetCurrentMethod().Name);
                    sessionData.SessionDownloadDirectory = downloadDirectory;
                    sessionData.InstallFlowController.DownloadDirectory = downloadDirectory;
                }
                else                                                                //Settings file has no download directory, use the current user's
                {
                    // In this branch the session directory is not assigned here; the lookup is
                    // handed to the service helper, and the log line is written after that call
                    // returns.
                    DsaApp.ServiceHelper.ResolveSystemDownloadDirectory(sessionId);
                    DsaSharedCore.Logging.TraceInformation($"Started DSAServiceHelper to retrieve user's download directory for session {sessionId}", GetType(), "", MethodBase.GetCurrentMethod().Name);
                }
            }
            catch (ArgumentException ex)
            {
                throw new Exception(ex.Message, ex);
            }
            TraceMethodEnd();
        }

        /// <summary>
        /// Builds a snapshot of the session's download progress, one client status per record id,
        /// returned under the single key "Downloads".
        /// </summary>
        internal Dictionary<string, object> GetProgress(ulong sessionId)
        {
            TraceMethodStart($"sessionId: {sessionId}");
            if (!_sessionsContainer.Sessions.ContainsKey(sessionId))
            {
                throw new ArgumentException($"unknown sessionid {sessionId}");
            }

            Dictionary<string, object> returnValue;

            try
            {
                var session = _sessionsContainer.Sessions[sessionId];
                var downloadList = new List<ClientModels.DownloadStatus>();
                var downloadProgressByRecordId = session.SessionData.DownloadFlowController.DownloadProgressByRecordId;
                // With no progress map yet, the result holds an empty list instead of failing.
                if (downloadProgressByRecordId != null)
                {
                    foreach (var record in downloadProgressByRecordId.Keys)
                    {
                        ClientModels.DownloadStatus returnStatus = new ClientModels.DownloadStatus { Id = record };
                        DSAServiceCore.Models.DownloadStatus downloadStatus = downloadProgressByRecordId[record];
                        returnStatus.Size = downloadStatus.Size;
                        returnStatus.BytesDownloaded = downloadStatus.BytesDownloaded;
                        // The status enum is passed to the client as its integer value.
                        returnStatus.Status = (int)downloadStatus.Status;
                        downloadList.Add(returnStatus);
                    }
                }

                returnValue = new Dictionary<string, object> { { "Downloads", downloadList } };
            }
            catch (ArgumentException ex)
            {
                throw new Exception(ex.Message, ex);
            }

            TraceMethodEnd($"{returnValue}");
            return returnValue;
        }

        /// <summary>
        /// Cancels download(s)
        /// </summary>
        /// <param name="sessionId">Session id for the download</param>
        /// <param name="downloadCenterRecordId">Id for which download to cancel. -1 indicates all downloads</param>
        public object Cancel(ulong sessionId, int downloadCenterRecordId)
        {
            TraceMethodStart();
            if (!_sessionsContainer.Sessions.ContainsKey(sessionId))
            {
                throw new ArgumentException($"unknown sessionid {sessionId}", nameof(sessionId));
            }

            var session = _sessionsContainer.Sessions[sessionId];

            // -1 means cancel everything and skips the id check; any other id must belong to a
            // detected software record.
            if( downloadCenterRecordId != -1 && session.SessionData.DetectionResult.AvailableSoftware.All(au => au.RecordId != downloadCenterRecordId) )
            {
                throw new ArgumentException($"unknown id {downloadCenterRecordId}", nameof(downloadCenterRecordId));
            }

            try
            {
                // The controller performs the cancellation; only ArgumentExceptions from it are
                // rewrapped.
                session.SessionData.DownloadFlowController.CancelDownload(downloadCenterRecordId);
            }
            catch (ArgumentException ex)
            {
                throw new Exception(ex.Message, ex);
            }
            TraceMethodEnd();
            // A fresh empty object serves as the non-null result of a successful cancel.
            return new object();
        }

        private string GetFullDownloadPath(string rootDownloadDirectory)
        {
            // The fixed subfolder keeps this application's downloads together under whichever root
            // was chosen.
            return Path.Combine(rootDownloadDirectory, "Intel Driver and Support Assistant");
        }
    }
}
