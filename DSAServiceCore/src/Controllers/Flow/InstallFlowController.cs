/*
 * InstallDrivers marks every package Queued, then one background task walks the list in order, and
 * the single-permit semaphore lets only one install run at a time, even across batches. Install
 * moves a status from Queued to Installing under a lock on that status, the same lock
 * CancelInstall takes, so a package is either cancelled or started, never both. Each install goes
 * through the helper's install command with SessionId and the record id, and the exit code maps to
 * a final state. A restart-needed result writes registry state and can schedule the helper for the
 * next logon; a failure is recorded in telemetry. SessionId and TelemetrySessionId must be set
 * before InstallDrivers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DSAServiceCore.Models;
using DSASharedCore;
using DSASharedCore.Controllers;
using DSASharedCore.Controllers.Computer;
using DSASharedCore.Helpers;
using DSASharedCore.Models;
using Microsoft.Win32;

namespace DSAServiceCore.Controllers.Flow
{
    /// <summary>
    /// Installs a session's packages one at a time in the background, each by the helper's install command.
    /// </summary>
    public class InstallFlowController : LoggingBaseClass
    {
        /// <summary>
        /// The installer exit codes that mean "installed, restart needed" (ERROR_SUCCESS_REBOOT_REQUIRED, ERROR_SUCCESS_REBOOT_INITIATED).
        /// </summary>
        public static readonly int[] REBOOT_REQUIRED_EXIT_CODES = { 3010, 1641 };
        /// <summary>
        /// Windows runs each command under this key once, at the next logon, and then removes it.
        /// </summary>
        private const string RUN_ONCE_KEY = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";

        private readonly CachedSettingsController _settings;
        /// <summary>
        /// One permit, which serializes installs from separate InstallDrivers calls on this
        /// instance as well.
        /// </summary>
        private readonly SemaphoreSlim _oneAtATime = new SemaphoreSlim(1);

        public InstallFlowController(CachedSettingsController settings)
        {
            _settings = settings;
        }

        public ulong SessionId { get; set; }
        public uint TelemetrySessionId { get; set; }
        public string IntelSystemId { get; set; }
        public string DownloadDirectory { get; set; }

        public ConcurrentDictionary<int, InstallStatus> InstallProgressById { get; } = new ConcurrentDictionary<int, InstallStatus>();

        /// <summary>
        /// Queues the packages in order. An install that needs a restart records the install state that the next scan
        /// reads back, and with startScanIfRebootNeeded the page is opened again after the restart.
        /// </summary>
        public void InstallDrivers(List<AvailableSoftware> availableSoftware, bool startScanIfRebootNeeded, string operatingSystem)
        {
            TraceMethodStart($"{availableSoftware.Count} packages, session {SessionId}, system {IntelSystemId}, {operatingSystem}");
            // Statuses exist before the task starts, so CancelInstall can cancel any of them as
            // soon as this method returns.
            var queued = new List<(AvailableSoftware, InstallStatus)>();
            foreach (var software in availableSoftware)
            {
                var status = new InstallStatus { Status = InstallState.Queued };
                InstallProgressById[software.RecordId] = status;
                queued.Add((software, status));
            }
            // Not awaited; the caller returns while the packages install one by one in list order.
            Task.Run(async () =>
            {
                foreach (var (software, status) in queued)
                {
                    await _oneAtATime.WaitAsync();
                    try
                    {
                        // The whole batch is passed, so an install needing a restart records every
                        // package of the batch, not just itself.
                        Install(software, status, availableSoftware, startScanIfRebootNeeded);
                    }
                    finally
                    {
                        _oneAtATime.Release();
                    }
                }
            });
            TraceMethodEnd();
        }

        /// <summary>
        /// Cancels one install, or all with -1, that has not started.
        /// </summary>
        public void CancelInstall(int recordId)
        {
            TraceMethodStart($"recordId: {recordId}");
            foreach (var install in InstallProgressById)
            {
                if (recordId == -1 || install.Key == recordId)
                {
                    // Only Queued entries change; a package already Installing or finished keeps
                    // its state.
                    lock (install.Value)
                    {
                        if (install.Value.Status == InstallState.Queued)
                        {
                            install.Value.Status = InstallState.Cancelled;
                        }
                    }
                }
            }
            TraceMethodEnd();
        }

        private void Install(AvailableSoftware software, InstallStatus status, List<AvailableSoftware> batch, bool startScanIfRebootNeeded)
        {
            lock (status)
            {
                // Cancelled entries are skipped here.
                if (status.Status != InstallState.Queued)
                {
                    return;
                }
                status.Status = InstallState.Installing;
            }
            int exitCode;
            try
            {
                // Blocks until the helper returns an exit code, while the semaphore keeps the next
                // package waiting.
                exitCode = DsaApp.ServiceHelper.Install(SessionId, software.RecordId);
            }
            catch (Exception ex)
            {
                DsaSharedCore.Logging.TraceError($"Install of {software.RecordId} could not start", ex, GetType());
                // A helper that cannot be reached yields Common.ERROR_EXIT_CODE, which goes
                // through the same mapping as a real exit code.
                exitCode = Common.ERROR_EXIT_CODE;
            }
            // Written outside the lock; CancelInstall only touches Queued entries, so it cannot
            // race with this.
            status.Status = GetInstallState(exitCode);
            DsaSharedCore.Logging.TraceInformation($"Install of {software.RecordId} ended with {exitCode}: {status.Status}", GetType());
            if (status.Status == InstallState.RebootRequired)
            {
                // Each restart-needing install in the batch writes the same values again.
                RecordInstallState(batch, startScanIfRebootNeeded);
            }
            else if (status.Status == InstallState.Failed)
            {
                DsaSharedCore.Telemetry.RecordEvent(TelemetrySessionId, TelemetryEvent.InstallFailed, new Dictionary<TelemetryEventDetail, BaseDetailValue>
                {
                    { TelemetryEventDetail.DownloadProductId, new TelemetryIntValue(software.RecordId) },
                    { TelemetryEventDetail.InstallExitCode, new TelemetryIntValue(exitCode) }
                });
            }
        }

        /// <summary>
        /// Examples: 0 gives Installed, 3010 or 1641 give RebootRequired, and 1 or any negative
        /// code gives Failed.
        /// </summary>
        public static InstallState GetInstallState(int exitCode) =>
            exitCode == 0 ? InstallState.Installed : Array.IndexOf(REBOOT_REQUIRED_EXIT_CODES, exitCode) >= 0 ? InstallState.RebootRequired : InstallState.Failed;

        /// <summary>
        /// Records the installed packages, record id to file hash, under Common.IDSA_AVAILABLE_UPDATES_KEY
        /// (RegistryController.DeleteInstallStates clears it), in the 32-bit view where Detect reads it.
        /// </summary>
        private void RecordInstallState(List<AvailableSoftware> batch, bool startScanIfRebootNeeded)
        {
            using (var baseKey = DsaSharedCore.Registry.OpenBaseKey(RegistryHive.LocalMachine, false))
            {
                using (var key = baseKey.CreateSubKey(Common.IDSA_AVAILABLE_UPDATES_KEY))
                {
                    // The value name is the record id as text, so record 42 becomes "42"; a null
                    // hash is stored as an empty string, since SetValue rejects null.
                    batch.ForEach(software => key.SetValue(software.RecordId.ToString(), software.FileHash ?? string.Empty));
                }
                // Without the flag, only the install state is recorded.
                if (!startScanIfRebootNeeded)
                {
                    return;
                }
                using (var key = baseKey.CreateSubKey(Common.IDSA_REGISTRY_KEY))
                {
                    // Stored as a DWORD 1 under the program's key, in the same base key as the
                    // install state.
                    key.SetValue(Common.IDSA_IMMEDIATE_REBOOT_VALUE, 1, RegistryValueKind.DWord);
                }
            }
            // Written through Registry.LocalMachine rather than the base key opened above.
            using (var key = Registry.LocalMachine.CreateSubKey(RUN_ONCE_KEY))
            {
                // The value is named after the service, so repeated writes replace one entry; the
                // helper path is quoted so a path with spaces stays one argument.
                key.SetValue(Common.DSA_SERVICE_NAME, $"\"{DsaApp.ServiceHelper.HelperPath}\" {Common.START_ON_REBOOT_COMMAND}");
            }
        }
    }
}
