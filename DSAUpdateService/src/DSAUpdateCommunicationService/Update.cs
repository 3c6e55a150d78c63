/*
 * Checks the installed DSA version against the latest version that the configuration controller
 * reports. When the installed version is behind, it downloads the installer to a fixed file next
 * to this assembly and starts it. The parameterless SelfUpdate does the version comparison and the
 * telemetry, then hands off to SelfUpdate(details). That overload runs CreateDownloadFile,
 * DownloadInstaller and Install in that order and stops at the first step that fails. Each failure
 * is logged and mapped to a SelfUpdateResult value instead of being thrown, so callers only ever
 * branch on the returned result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using DSASharedCore;
using DSASharedCore.Controllers;
using DSASharedCore.Controllers.Computer;
using DSASharedCore.Controllers.Network;
using DSASharedCore.Helpers;
using DSASharedCore.Models;
using DSAServiceCore.Controllers;
using DSAServiceCore.Controllers.Network;
using DSAServiceCore.Models;
using DSAServiceCore.WcfModels;

namespace DSAUpdateCommunicationService
{
    /// <summary>
    /// Used both as the WCF service type hosted by the update service and as a plain object that
    /// the poller constructs directly. It declares no fields of its own, so each new instance
    /// behaves the same.
    /// </summary>
    public class Update : LoggingBaseClass, IUpdate, ISelfUpdate
    {
        /* <summary>
         * Check if the system DSA needs to be updated and then perform 
         * the update if needed.
         */
        public SelfUpdateResult SelfUpdate()
        {
            TraceMethodStart();

            Exception exception;
            // A null string means the installed version could not be read, and the out parameter
            // carries whatever exception caused that.
            var currentVersionString = Common.GetInstalledDsaVersion(out exception);
            Version currentVersion;
            if (currentVersionString != null)
            {
                try
                {
                    currentVersion = new Version(currentVersionString);
                }
                catch (System.Exception internalException)
                {
                    DsaSharedCore.Logging.TraceError("Failed to get local DSA Version", internalException, GetType());
                    return SelfUpdateResult.FailedToGetLocalVersion;
                }
            }
            else
            {
                DsaSharedCore.Logging.TraceError("Failed to get local DSA Version", exception, GetType());
                return SelfUpdateResult.FailedToGetLocalVersion;
            }

            // Starts as null so that a thrown fetch and a fetch that returns nothing both end up
            // in the single null check below.
            DsaVersionDetails latestDsaVersionDetails = null;
            try
            {
                ConfigurationController controller = new ConfigurationController(new SettingsReadController());
                latestDsaVersionDetails = controller.GetVersion();
            }
            catch (System.Exception internalException)
            {
                DsaSharedCore.Logging.TraceError("Failed to get latest DSA version", internalException, GetType());
            }

            if (latestDsaVersionDetails == null)
            {
                TraceMethodEnd(string.Format("{0}", SelfUpdateResult.FailedToGetServerVersion));
                return SelfUpdateResult.FailedToGetServerVersion;
            }

            // currentVersion is definitely assigned here, because both branches that fail to set
            // it have already returned.
            if (!DsaVersionController.IsUpToDate(latestDsaVersionDetails.VersionNumber, currentVersion))
            {
                // The session is tagged RestApi, which separates updates requested through this
                // service from the Poll kind that the service's own timer uses.
                uint updateTelemetrySessionId = DsaSharedCore.Telemetry.BeginSession(
                    TelemetrySession.Update, TelemetrySessionDetail.UpdateType, 
                    new TelemetryUpdateValue(TelemetryUpdateKindEnum.RestApi));
                var updateEventDetails = new Dictionary<TelemetryEventDetail, BaseDetailValue>()
                { 
                    { TelemetryEventDetail.UpdateCurrentVersion, new TelemetryStringValue(currentVersion.ToString())},
                    { TelemetryEventDetail.UpdateLatestVersion, new TelemetryStringValue(latestDsaVersionDetails.VersionNumber.ToString()) }
                };
                DsaSharedCore.Logging.TraceInformation(string.Format(
                    "IDSA is out-of-date. Current version: {0}, Latest version: {1}",
                    currentVersion, latestDsaVersionDetails.VersionNumber), GetType());
                // Calls the overload, which repeats none of the version checks above; it only
                // downloads and installs.
                SelfUpdateResult result = SelfUpdate(latestDsaVersionDetails);
                if (result == SelfUpdateResult.Success)
                {
                    DsaSharedCore.Telemetry.RecordEvent(updateTelemetrySessionId, TelemetryEvent.UpdateSuccess, updateEventDetails);
                }
                else
                {
                    DsaSharedCore.Telemetry.RecordEvent(updateTelemetrySessionId, TelemetryEvent.UpdateError, updateEventDetails);
                }
                // The session is closed on both outcomes, after exactly one success or error event
                // has been recorded.
                DsaSharedCore.Telemetry.EndSession(updateTelemetrySessionId);
                TraceMethodEnd(string.Format("{0}", result));
                return result;
            }
            else
            {
                TraceMethodEnd(string.Format("{0}", SelfUpdateResult.NoUpdateNeeded));
                return SelfUpdateResult.NoUpdateNeeded;
            }
        }

        // Same as SelfUpdate(), but without the version check
        public SelfUpdateResult SelfUpdate(DsaVersionDetails latestDsaVersionDetails)
        {
            TraceMethodStart();
            string downloadFilename = GetDownloadedInstallerFilename();
            // Short-circuit order matters: the download is only attempted once a fresh,
            // access-restricted empty file exists. Result blocks until the async download
            // completes, and DownloadInstaller turns its own exceptions into false.
            if (!CreateDownloadFile(downloadFilename) ||
                !DownloadInstaller(latestDsaVersionDetails, downloadFilename).Result)
            {
                TraceMethodEnd(string.Format("{0}", SelfUpdateResult.FailedToDownloadFile));
                return SelfUpdateResult.FailedToDownloadFile;
            }
            // Reached only after the download has returned true, so the installer file is
            // complete.
            SelfUpdateResult result = Install(downloadFilename);
            TraceMethodEnd(string.Format("{0}", result));
            return result;
        }

        public string GetDownloadedInstallerFilename()
        {
            // The path is fixed, so concurrent updates would share one file. It is the service's
            // own folder, which only administrators may write, so nothing can be planted beside
            // the installer that runs as the system account.
            return Path.Combine(Path.GetDirectoryName(new Uri(typeof(Update).Assembly.CodeBase).LocalPath), "IDSAUpdate.exe");
        }

        private bool CreateDownloadFile(string downloadFilename)
        {
            try
            {
                // An old installer is removed first, because FileMode.CreateNew below throws if
                // the file already exists.
                if (File.Exists(downloadFilename))
                {
                    File.Delete(downloadFilename);
                }
                FileSecurity security = new FileSecurity();
                // The first argument cuts off inheritance from the parent folder and the second
                // discards inherited rules, so only the two rules added here apply to the new
                // file.
                security.SetAccessRuleProtection(true, false);
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    FileSystemRights.FullControl, AccessControlType.Allow));
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    FileSystemRights.FullControl, AccessControlType.Allow));
                // The empty using block only creates the file with the access list above and
                // closes it at once, leaving an empty file for the download to write into.
                // CreateNew still throws if a file reappeared after the delete.
                using (new FileStream(downloadFilename, FileMode.CreateNew, FileSystemRights.FullControl,
                                      FileShare.None, 4096, FileOptions.None, security))
                {
                }
                return true;
            }
            catch (System.Exception exception)
            {
                DsaSharedCore.Logging.TraceError("Failed to create " + downloadFilename, exception, GetType());
                return false;
            }
        }

        private SelfUpdateResult Install(string installerFilename)
        {
            try
            {
                // Process.Start returns null when no new process was started. Success here means
                // only that the installer was launched; its exit code is never awaited or checked.
                if (Process.Start(installerFilename, "-install -q -norestart") == null)
                {
                    DsaSharedCore.Logging.TraceError("Process.Start returned null for " + installerFilename, GetType());
                    return SelfUpdateResult.FailedToStartInstaller;
                }
                DsaSharedCore.Logging.TraceInformation("Started " + installerFilename, GetType());
                return SelfUpdateResult.Success;
            }
            catch (System.Exception exception)
            {
                DsaSharedCore.Logging.TraceError("Failed to start " + installerFilename, exception, GetType());
                return SelfUpdateResult.FailedToStartInstaller;
            }
        }

        private async Task<bool> DownloadInstaller(DsaVersionDetails latestDsaVersionDetails,
                                                   string downloadFilename)
        {
            try
            {
                // A malformed or null URL makes this constructor throw, which the catch below
                // reports as a failed download.
                Uri downloadUri = new Uri(latestDsaVersionDetails.DownloadUrl);
                // The expected size and hash travel with the URL to the download controller. Any
                // exception it throws becomes a false result below.
                await DownloadController.GetInstance().DownloadToFile(downloadUri, 
                                                                    downloadFilename,
                                                                    latestDsaVersionDetails.DownloadSize,
                                                                    latestDsaVersionDetails.DownloadHash);
                DsaSharedCore.Logging.TraceInformation("Downloaded installer to " + downloadFilename, GetType());
                return true;
            }
            catch (System.Exception exception)
            {
                DsaSharedCore.Logging.TraceError("Failed to download file at url: " + latestDsaVersionDetails.DownloadUrl, exception, GetType());
                return false;
            }
        }
    }
}
