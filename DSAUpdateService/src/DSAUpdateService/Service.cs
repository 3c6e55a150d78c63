/*
 * Windows service that, on start, reads the installed DSA version, sets up logging and telemetry,
 * opens a WCF host for the Update service and schedules an update check. OnStart returns at once
 * and leaves the work to a background task, so startup errors are logged rather than reported to
 * the service controller. The check first runs ten minutes after startup and then reschedules
 * itself every 24 hours. It calls Update.SelfUpdate(details) when the installed version is behind,
 * and deletes the downloaded installer on every path except a successful update.
 * _installedDsaVersion is shared between startup and the poll: null means DSA is not installed,
 * and each poll refreshes it.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Collections.Generic;
using DSASharedCore;
using DSASharedCore.Controllers;
using DSASharedCore.Controllers.Computer;
using DSASharedCore.Controllers.Network;
using DSASharedCore.Controllers.Telemetry;
using DSASharedCore.Helpers;
using DSASharedCore.Models;
using DSAServiceCore.Controllers;
using DSAServiceCore.Controllers.Network;
using DSAServiceCore.Models;
using DSAServiceCore.WcfModels;

namespace DSAUpdateService
{
    public class Service : ServiceBase
    {
        public static void Main()
        {
            // The start time is captured before ServiceBase.Run so that the app-start telemetry
            // session opened later can be dated from process launch rather than from when
            // telemetry became ready.
            _appStartTime = DateTime.Now;
            // Registered before the service runs, so exceptions on background tasks, including the
            // poll loop, reach the handler below.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);
            ServiceBase.Run(new Service());
        }

        protected override void OnStart(string[] args)
        {
            // The task is not awaited, so the service controller sees the start complete
            // immediately. OnStartTask catches its own exceptions, so a failure there does not
            // stop the service.
            Task.Run(() => OnStartTask());
        }

        private async Task OnStartTask()
        {
            try
            {
                // Read first, because GetSettings uses IsDsaInstalled to choose where the log
                // goes.
                _installedDsaVersion = Common.GetInstalledDsaVersion(out _getDsaVersionException);
                GetSettings();
                DsaSharedCore.Logging.Initialize(_logDirectory, "UpdateService.log", false, true);
                // Telemetry must be created before BeginSession below. If creation throws, the
                // outer catch skips the host and the update poll entirely.
                DsaSharedCore.Telemetry = await TelemetryController.GetInstance().CreateTelemetry(new SettingsReadController(), new BuildKindController());
                uint appStartTelemetrySessionId = DsaSharedCore.Telemetry.BeginSession(_appStartTime, TelemetrySession.AppStart, TelemetrySessionDetail.AppName, new TelemetryAppNameValue(TelemetryAppNameValueEnum.Update));
                // The user agent is set before any poll can start a download.
                DownloadController.DsaUserAgent = SelfVersion.DsaUpdateServiceVersionString;
                DsaSharedCore.Logging.TraceInformation(string.Format("Starting version {0}", SelfVersion.DsaUpdateServiceVersion), GetType());
                if (_getDsaVersionException != null)
                {
                    DsaSharedCore.Logging.TraceError("Exception determining if DSA is installed", _getDsaVersionException, GetType());
                }
                if (IsDsaInstalled())
                {
                    DsaSharedCore.Logging.TraceInformation("DSA is installed", GetType());
                }
                else
                {
                    DsaSharedCore.Logging.TraceInformation("DSA is not installed", GetType());
                }
                LogSettings();
                try
                {
                    // This has its own catch, so a failure to open the WCF listener still lets the
                    // update poll be scheduled.
                    _updateCommunicationHost = new ServiceHost(typeof(DSAUpdateCommunicationService.Update));
                    _updateCommunicationHost.Open();
                    DsaSharedCore.Logging.TraceInformation("Update communication WCF service started", GetType());
                }
                catch (System.Exception exception)
                {
                    DsaSharedCore.Logging.TraceError("Failed to start update communication WCF service listener", exception, GetType());
                }
                // Only schedules the first poll; the method returns before any update check runs.
                InitializeUpdateCheck();
                DsaSharedCore.Telemetry.EndSession(appStartTelemetrySessionId);
                DsaSharedCore.Logging.TraceInformation("Successful startup", GetType());
            }
            catch (Exception exception)
            {
                DsaSharedCore.Logging.TraceError("OnStart exception", exception, GetType());
            }
        }

        /// <summary>
        /// Pausing only logs; the scheduled poll loop keeps running.
        /// </summary>
        protected override void OnPause()
        {
            DsaSharedCore.Logging.TraceInformation("Service paused", GetType());
        }

        protected override void OnContinue()
        {
            DsaSharedCore.Logging.TraceInformation("Service continued", GetType());
        }

        /// <summary>
        /// Telemetry is flushed before the host closes. Close is tried only when the host is not
        /// faulted, and the finally block aborts whenever the host did not reach Closed, including
        /// when Close threw. The poll loop is not cancelled here.
        /// </summary>
        protected override void OnStop()
        {
            LoggingBaseClass.TraceMethodStart(GetType());
            // This blocks until telemetry is flushed. If telemetry creation failed during startup,
            // Telemetry is still the NoTelemetry it starts as.
            DsaSharedCore.Telemetry.Close().Wait();
            if (_updateCommunicationHost != null)
            {
                try
                {
                    if (_updateCommunicationHost.State != CommunicationState.Faulted)
                    {
                        _updateCommunicationHost.Close();
                    }
                }
                finally
                {
                    if (_updateCommunicationHost.State != CommunicationState.Closed)
                    {
                        _updateCommunicationHost.Abort();
                    }
                }
            }
            LoggingBaseClass.TraceMethodEnd(GetType());
        }

        /// <summary>
        /// Shutdown notifications are accepted, but nothing is done here, so the telemetry flush
        /// and host close in OnStop are not triggered from this method.
        /// </summary>
        protected override void OnShutdown()
        {
        }

        public Service()
        {
            InitializeComponent();
            // Runs after InitializeComponent, because it uses ServiceName as the event source.
            InitializeEventLog();
        }

        private void InitializeComponent()
        {
            this.CanHandleSessionChangeEvent = true;
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
            this.ServiceName = Common.DSA_UPDATE_SERVICE_NAME;
        }

        private void InitializeEventLog() 
        {
            try 
            {
                this._eventLog = new EventLog();
                if (!EventLog.SourceExists(ServiceName)) 
                { 
                    // A null log name places the source in the Application log. Creating or
                    // checking a source can throw, for example without sufficient rights; the
                    // catch below then leaves the event log without a source.
                    EventLog.CreateEventSource(ServiceName, null);
                }
                this._eventLog.Source = ServiceName;
            }
            catch (Exception exception)
            {
                DsaSharedCore.Logging.TraceError("InitializeEventLog failed", exception, GetType());
            }
        }

        private void InitializeUpdateCheck()
        {
            // Fire-and-forget: the first check runs 600,000 ms (ten minutes) after startup, on a
            // thread-pool task.
            Task.Run(async () =>
            {
                await Task.Delay(UPDATE_CHECK_POLL_START_DELAY_MS);
                UpdateCheckPoll();
            });
            DsaSharedCore.Logging.TraceInformation("Update Check poll started", GetType());
        }

        private void UpdateCheckPoll()
        {
            LoggingBaseClass.TraceMethodStart(GetType());
            // The poll event is recorded on every run, before any version work, so it counts
            // checks rather than updates.
            DsaSharedCore.Telemetry.RecordSingleEvent(TelemetrySession.UpdatePoll, TelemetryEvent.UpdatePoll);
            try
            {
                _installedDsaVersion = Common.GetInstalledDsaVersion(out _getDsaVersionException);

                Version installedVersion = IsDsaInstalled() ?
                    new Version(_installedDsaVersion) : new Version(0, 0, 0, 0);

                DsaVersionDetails latestVersion = null;
                try
                {
                    ConfigurationController controller = new ConfigurationController(new SettingsReadController());
                    latestVersion = controller.GetVersion();
                }
                catch (System.Exception exception)
                {
                    DsaSharedCore.Logging.TraceError("Failed to get latest DSA version", exception, GetType());
                }

                // A failed or empty fetch leaves latestVersion null, which skips the update but
                // still deletes the leftover installer and reschedules.
                if (latestVersion != null && 
                    !DsaVersionController.IsUpToDate(latestVersion.VersionNumber, installedVersion))
                {
                    uint updateTelemetrySessionId = DsaSharedCore.Telemetry.BeginSession(
                        TelemetrySession.Update, TelemetrySessionDetail.UpdateType, 
                        new TelemetryUpdateValue(TelemetryUpdateKindEnum.Poll));
                    DsaSharedCore.Logging.TraceInformation(string.Format(
                        "IDSA is out-of-date. Current version: {0}, Latest version: {1}",
                        installedVersion, latestVersion.VersionNumber), GetType());
                    DSAUpdateCommunicationService.Update updateService = 
                        new DSAUpdateCommunicationService.Update();
                    // This overload skips the version check, which has just been done here against
                    // installedVersion.
                    SelfUpdateResult result = updateService.SelfUpdate(latestVersion);
                    var updateEventDetails = new Dictionary<TelemetryEventDetail, BaseDetailValue>()
                    {
                        { TelemetryEventDetail.UpdateCurrentVersion, new TelemetryStringValue(installedVersion.ToString())},
                        { TelemetryEventDetail.UpdateLatestVersion, new TelemetryStringValue(latestVersion.VersionNumber.ToString()) }
                    };
                    // On success the method returns before cleanup and before scheduling the next
                    // poll. The installer started from the downloaded file may still be running, and
                    // no further poll is queued in this process.
                    if (result == SelfUpdateResult.Success)
                    {
                        LoggingBaseClass.TraceMethodEnd(GetType(), result);
                        DsaSharedCore.Telemetry.RecordEvent(updateTelemetrySessionId, TelemetryEvent.UpdateSuccess, updateEventDetails);
                        DsaSharedCore.Telemetry.EndSession(updateTelemetrySessionId);
                        return;
                    }
                    else
                    {
                        DsaSharedCore.Telemetry.RecordEvent(updateTelemetrySessionId, TelemetryEvent.UpdateError, updateEventDetails);
                        DsaSharedCore.Telemetry.EndSession(updateTelemetrySessionId);
                    }
                }
                // Reached when the installed version is up to date, the version fetch failed or
                // the update failed.
                DeleteDownloadedInstaller();
            }
            catch (Exception exception)
            {
                DsaSharedCore.Logging.TraceError("Exception in UpdateCheckPoll", exception, GetType());
            }
			// Each run queues the next one rather than using a timer. The 86,400,000 ms interval
			// is therefore counted from the end of this run, and it is queued even after an
			// exception. Each poll runs on a new task, so the stack does not grow.
			Task.Run(async () =>
			{
				await Task.Delay(UPDATE_CHECK_POLL_INTERVAL_MS);
				UpdateCheckPoll();
			});
			LoggingBaseClass.TraceMethodEnd(GetType());
        }

        private bool IsDsaInstalled()
        {
            // Null means the installed-version lookup found nothing; the exception from that
            // lookup is kept separately.
            return _installedDsaVersion != null;
        }

        private void GetSettings()
        {
            // The settings reader is consulted for the log directory only when DSA is installed;
            // otherwise the logging default is used.
            if (IsDsaInstalled()) 
            { 
                SettingsReadController settingsController = new SettingsReadController();
                _logDirectory = settingsController.GetLogDirectory();
            }
            else
            { 
                _logDirectory = DsaSharedCore.Logging.GetDefaultLoggingDirectory();
            }
        }

        private void LogSettings()
        {
            // Build-kind flags are logged only for non-production builds; the log directory is
            // logged for every build.
            if (!Common.IsProdBuild())
            {
                DsaSharedCore.Logging.TraceInformation(string.Format("IsDevBuild: {0}", Common.IsDevBuild()), GetType());
                DsaSharedCore.Logging.TraceInformation(string.Format("IsBetaBuild: {0}", Common.IsBetaBuild()), GetType());
            }
            DsaSharedCore.Logging.TraceInformation("LogDirectory: " + _logDirectory, GetType());
        }

        private void DeleteDownloadedInstaller()
        {
            DSAUpdateCommunicationService.Update updateService = 
                   new DSAUpdateCommunicationService.Update();
            string downloadedInstallerFilename = updateService.GetDownloadedInstallerFilename();
            try
            {
                FileHelper fileHelper = new FileHelper();
                // The path must be reported as SafeFile before it is deleted. Any other answer
                // throws, is logged as a warning and leaves the file in place. A missing file is
                // not an error.
                if (fileHelper.IsDirectorySafe(downloadedInstallerFilename) !=
                    FileHelper.PathSafetyEnum.SafeFile)
                {
                    throw new System.Exception(downloadedInstallerFilename + " is not safe");
                }
                
                if (System.IO.File.Exists(downloadedInstallerFilename))
                {
                    System.IO.File.Delete(downloadedInstallerFilename);
                    DsaSharedCore.Logging.TraceInformation("Deleted " + downloadedInstallerFilename, GetType());
                }
            }
            catch (System.Exception exception)
            {
                DsaSharedCore.Logging.TraceWarning("Failed to delete " + downloadedInstallerFilename, exception, GetType());
            }
        }

        /// <summary>
        /// Everything is inside a bare catch, so a failure while logging or recording telemetry is
        /// swallowed and the handler itself never throws.
        /// </summary>
        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            try
            {
                DsaSharedCore.Logging.TraceError(string.Format("Unhandled exception: IsTerminating {0}",
                    args.IsTerminating), (Exception)args.ExceptionObject, typeof(Service));
                var unhandledExceptionSessionDetails = new Dictionary<TelemetrySessionDetail, BaseDetailValue>()
                {
                    { TelemetrySessionDetail.AppName, new TelemetryAppNameValue(TelemetryAppNameValueEnum.Update) }
                };
                var unhandledExceptionEventDetails = new Dictionary<TelemetryEventDetail, BaseDetailValue>()
                {
                    { TelemetryEventDetail.AppName, new TelemetryAppNameValue(TelemetryAppNameValueEnum.Update) },
                    { TelemetryEventDetail.ExceptionType, new TelemetryStringValue(args.ExceptionObject.GetType().ToString()) }
                };
                DsaSharedCore.Telemetry.RecordSingleEvent(TelemetrySession.UnhandledException, 
                                                          unhandledExceptionSessionDetails, 
                                                          TelemetryEvent.UnhandledException, 
                                                          unhandledExceptionEventDetails);
            }
            catch
            { }
        }

        private EventLog _eventLog;
        private ServiceHost _updateCommunicationHost;
        private Exception _getDsaVersionException;
        /// <summary>
        /// Null means DSA is not installed; OnStartTask sets this and UpdateCheckPoll refreshes it.
        /// </summary>
        private string _installedDsaVersion;
        private string _logDirectory;
        /// <summary>
        /// Static because the static Main sets it before any Service instance exists.
        /// </summary>
        private static DateTime _appStartTime;

        /// <summary>
        /// 10 * 60 * 1000 = 600,000 ms. The 24-hour value, 86,400,000, also fits easily in an int,
        /// whose maximum is about 2.1 billion.
        /// </summary>
        private const int UPDATE_CHECK_POLL_START_DELAY_MS = 10 * 60 * 1000; // 10 minutes
        private const int UPDATE_CHECK_POLL_INTERVAL_MS = 24 * 60 * 60 * 1000; // 24 hours
    }
}
