/*
 * Exposes per-session install operations against the shared sessions container: reading what an
 * installer needs for one record, recording where an archive was extracted, starting installs of
 * selected records, reporting per-record install status, and cancelling. GetInstallDetail and
 * SetArchiveExtractPath fail quietly, returning null or simply returning, for an unknown session
 * or record. Start, GetProgress and Cancel throw ArgumentException for bad input and rewrap
 * ArgumentExceptions from the install controller as plain Exception. Install details point at the
 * session's download directory, so that directory must have been stored beforehand for the
 * returned path to be usable.
 */
using DSAServiceCore.Models;
using DSAServiceCore.WcfModels;
using DSASharedCore;
using DSASharedCore.Controllers;
using DSASharedCore.Helpers;
using DSASharedCore.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DSARestService
{
    public class Install : LoggingBaseClass
    {
        /// <summary>
        /// Unlike a cached field, this property fetches the singleton on every access.
        /// </summary>
        private SessionsContainer SessionsContainer => DSARestService.SessionsContainer.GetInstance();

        /// <summary>
        /// Gets install details
        /// </summary>
        /// <param name="sessionId">Session id for associated activity</param>
        /// <param name="recordId">Download center record id</param>
        public InstallDetail GetInstallDetail(ulong sessionId, int recordId)
        {
            if (!SessionsContainer.Sessions.ContainsKey(sessionId))
            {
                // An unknown session yields null rather than an exception.
                return null;
            }

            var session = SessionsContainer.Sessions[sessionId];
            // Find returns the first record with this id, or null when none matches, which also
            // yields null below.
            var software = session.SessionData.DetectionResult.AvailableSoftware.Find(au => au.RecordId == recordId);
            if (software == null)
            {
                return null;
            }
            try
            {
                // DownloadDirectory is the session-wide folder, not a per-record one; the file
                // name, size, hash and parameters come from the matched record.
                return new InstallDetail
                {
                    DownloadDirectory = session.SessionData.SessionDownloadDirectory,
                    FileName = software.FileName,
                    FileSize = software.FileSize,
                    FileHash = software.FileHash,
                    CommandParameters = software.CommandParameters,
                    HardwareSignature = software.DeviceHardwareId
                };
            }
            catch(Exception ex)
            {
                // Any failure while building the detail is logged and reported to the caller as
                // null.
                DsaSharedCore.Logging.TraceError(ex, GetType(), "", MethodBase.GetCurrentMethod().Name);
                return null;
            }
        }

        public void SetArchiveExtractPath(ulong sessionId, int recordId, string extractPath)
        {
            if (!SessionsContainer.Sessions.ContainsKey(sessionId))
            {
                // An unknown session leaves everything unchanged without any error.
                return;
            }

            var session = SessionsContainer.Sessions[sessionId];
            try
            {
                var software = session.SessionData.DetectionResult.AvailableSoftware.Find(au => au.RecordId == recordId);
                // The path is stored on the detected record itself, so later reads of that record
                // see it; any exception in this block is logged and not rethrown.
                software.ArchiveExtractPath = extractPath;
            }
            catch (Exception ex)
            {
                DsaSharedCore.Logging.TraceError(ex, GetType(), "", MethodBase.GetCurrentMethod().Name);
            }
        }

        public TelemetryInstallKindEnum Start(ulong sessionId, List<int> ids, bool startScanIfRebootNeeded = true)
        {
            if (!SessionsContainer.Sessions.ContainsKey(sessionId))
            {
                throw new ArgumentException($"unknown sessionId {sessionId}", nameof(sessionId));
            }

            var session = SessionsContainer.Sessions[sessionId];

            // Every id must match a detected record, or the whole request is rejected before any
            // install starts; unlike downloads, no directory check is made here.
            if ( !ids.All(id => session.SessionData.DetectionResult.AvailableSoftware.Any(au => au.RecordId == id)) )
            {
                throw new ArgumentException("unknown ids " + ids.FlattenList(), nameof(ids));
            }

            try
            {
                var softwareToStartInstall = session.SessionData.DetectionResult.AvailableSoftware.Where(au => ids.Contains(au.RecordId)).ToList();
                // The operating system from detection and the scan-on-reboot flag, which defaults
                // to true, are passed through to the controller with the selected records.
                session.SessionData.InstallFlowController.InstallDrivers(softwareToStartInstall, startScanIfRebootNeeded, session.SessionData.DetectionResult.OperatingSystem);
                // Same count-based rule as downloads: ids.Count equal to UpdatesAvailable gives
                // All, otherwise Selected.
                return ids.Count == session.SessionData.DetectionResult.UpdatesAvailable ? TelemetryInstallKindEnum.All : TelemetryInstallKindEnum.Selected;
            }
            catch (ArgumentException ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        internal Dictionary<string, object> GetProgress(ulong sessionId)
        {
            if (!SessionsContainer.Sessions.ContainsKey(sessionId))
            {
                throw new ArgumentException($"unknown sessionid {sessionId}");
            }
            
            try
            {
                var session = SessionsContainer.Sessions[sessionId];
                var installList = new List<ClientModels.InstallStatus>();

                // A null map means no installs are tracked yet and gives an empty "Installs" list.
                var installProgressById = session.SessionData.InstallFlowController.InstallProgressById;
                if (installProgressById != null)
                {
                    foreach (var record in installProgressById.Keys)
                    {
                        ClientModels.InstallStatus returnStatus = new ClientModels.InstallStatus { Id = record };
                        DSAServiceCore.Models.InstallStatus installStatus = installProgressById[record];
                        // Only the status, as its integer value, is reported; installs carry no
                        // size or byte counts.
                        returnStatus.Status = (int)installStatus.Status;
                        installList.Add(returnStatus);
                    }
                }

                return new Dictionary<string, object> { { "Installs", installList } };
            }
            catch (ArgumentException ex)
            {
                throw new Exception(ex.Message, ex);
            }
            
        }

        /// <summary>
        /// Cancels install(s)
        /// </summary>
        /// <param name="sessionId">Session id for the install</param>
        /// <param name="downloadCenterRecordId">Id for which install to cancel. -1 indicates all installs</param>
        public object Cancel(ulong sessionId, int downloadCenterRecordId)
        {
            if (!SessionsContainer.Sessions.ContainsKey(sessionId))
            {
                throw new ArgumentException($"unknown sessionid {sessionId}", nameof(sessionId));
            }

            var session = SessionsContainer.Sessions[sessionId];

            // -1 means cancel every install and skips the id check; any other id must belong to a
            // detected record.
            if( downloadCenterRecordId != -1 && session.SessionData.DetectionResult.AvailableSoftware.All(au => au.RecordId != downloadCenterRecordId) )
            {
                throw new ArgumentException($"unknown id {downloadCenterRecordId}", nameof(downloadCenterRecordId));
            }

            try
            {
                session.SessionData.InstallFlowController.CancelInstall(downloadCenterRecordId);
                // A fresh empty object serves as the non-null result of a successful cancel.
                return new object();
            }
            catch (ArgumentException ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }
        
    }
}
