/*
 * Runs the program as a Windows service. Main registers a crash handler and hands the process to
 * the service control manager. OnStart pushes all startup onto a background task, which sets up
 * logging and telemetry in that order, then the version values, the auto check scan, the REST
 * listener, the WCF host and the session purge timer. OnStop reads the same instance fields to
 * tear these down, and each field is null-checked in case startup failed before setting it. The
 * start time lives in a static field because Main records it before any Service instance exists.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using DSAServiceCore;
using DSARestService;
using DSASharedCore;
using DSASharedCore.Controllers;
using DSASharedCore.Controllers.Computer;
using DSASharedCore.Controllers.Network;
using DSASharedCore.Controllers.Telemetry;
using DSASharedCore.Helpers;
using DSASharedCore.Models;

namespace DSAService
{
    /// <summary>
    /// The program's start: hosts the REST API for the web page and the WCF service Dsa for the tray and the helper,
    /// runs the background scans and purges expired sessions.
    /// </summary>
    public class Service : ServiceBase
    {
        public static void Main()
        {
            // Taken first, so the AppStart telemetry session begun later measures from process
            // start rather than from the point where telemetry exists.
            _appStartTime = DateTime.Now;
            // Registered before Run, so crashes during startup reach the handler too; until
            // OnStartTask creates telemetry, the handler's telemetry call throws and its empty
            // catch swallows it.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);
            // Blocks until the service stops.
            ServiceBase.Run(new Service());
        }

        protected override void OnStart(string[] args)
        {
            // The SCM expects OnStart to return promptly, so the startup work runs on a background task and its
            // failures are only logged.
            Task.Run(() => OnStartTask());
        }

        private async Task OnStartTask()
        {
            try
            {
                var settings = new SettingsReadController();
                // Comes before everything else because every later step, including the telemetry
                // setup, writes to this log.
                DsaSharedCore.Logging.Initialize(settings.GetLogDirectory(), "Service.log", false, true);
                // Awaited here because BeginSession on the next line needs the telemetry object.
                DsaSharedCore.Telemetry = await TelemetryController.GetInstance().CreateTelemetry(settings, new BuildKindController());
                uint appStartTelemetrySessionId = DsaSharedCore.Telemetry.BeginSession(_appStartTime, TelemetrySession.AppStart, TelemetrySessionDetail.AppName,
                    new TelemetryAppNameValue(TelemetryAppNameValueEnum.Service));

                Common.DsaVersion = Assembly.GetExecutingAssembly().GetName().Version;
                Common.DsaVersionString = Common.DsaVersion.ToString();
                // The version string doubles as the user agent for later downloads.
                DownloadController.DsaUserAgent = Common.DsaVersionString;
                DsaSharedCore.Logging.TraceInformation($"Starting version {Common.DsaVersionString}", GetType());
                if (!Common.IsProdBuild())
                {
                    DsaSharedCore.Logging.TraceInformation($"IsDevBuild: {Common.IsDevBuild()}, IsBetaBuild: {Common.IsBetaBuild()}", GetType());
                }

                // Started before the listeners; its first check waits for the configured start
                // delay, which is 300 seconds by default.
                DsaApp.AutoCheckScan.Start();

                _restHttpListener = new RestHttpListener();
                // A listener that fails to start is not logged here, and startup carries on
                // without it.
                if (_restHttpListener.StartListening())
                {
                    DsaSharedCore.Logging.TraceInformation($"REST API listening on port {_restHttpListener.HttpPort}", GetType());
                }

                // Its own try, so a WCF failure still lets the purge timer start and the AppStart
                // session end.
                try
                {
                    _dsaCommunicationHost = new ServiceHost(typeof(DSACommunicationService.Dsa));
                    _dsaCommunicationHost.Open();
                    DsaSharedCore.Logging.TraceInformation("Dsa communication WCF service started", GetType());
                }
                catch (Exception exception)
                {
                    DsaSharedCore.Logging.TraceError("Failed to start Dsa communication WCF service listener", exception, GetType());
                }

                // Fires first after 10 minutes and then every 10 minutes, on a thread-pool thread.
                _purgeSessionsTimer = new Timer(_ => PurgeSessions(), null, SESSION_PURGE_INTERVAL, SESSION_PURGE_INTERVAL);

                // An exception earlier in the method skips this, so that session is never ended.
                DsaSharedCore.Telemetry.EndSession(appStartTelemetrySessionId);
                DsaSharedCore.Logging.TraceInformation("Successful startup", GetType());
            }
            catch (Exception exception)
            {
                DsaSharedCore.Logging.TraceError("OnStart exception", exception, GetType());
            }
        }

        protected override void OnStop()
        {
            LoggingBaseClass.TraceMethodStart(GetType());
            // The timer is disposed first, so no purge starts while the listeners shut down.
            _purgeSessionsTimer?.Dispose();
            DsaApp.AutoCheckScan.Stop();
            _restHttpListener?.StopListening();
            if (_dsaCommunicationHost != null)
            {
                try
                {
                    // Close is skipped on a faulted host, and the finally block aborts any host
                    // not left Closed, whether it was faulted or Close threw.
                    if (_dsaCommunicationHost.State != CommunicationState.Faulted)
                    {
                        _dsaCommunicationHost.Close();
                    }
                }
                finally
                {
                    if (_dsaCommunicationHost.State != CommunicationState.Closed)
                    {
                        _dsaCommunicationHost.Abort();
                    }
                }
            }
            // Blocks OnStop until telemetry finishes closing, so its result can be logged.
            bool result = DsaSharedCore.Telemetry.Close().Result;
            LoggingBaseClass.TraceMethodEnd(GetType(), result);
        }

        public Service()
        {
            this.CanShutdown = true;
            this.ServiceName = Common.DSA_SERVICE_NAME;
        }

        private void PurgeSessions()
        {
            try
            {
                // Exceptions are caught because one escaping a System.Threading.Timer callback
                // would be unhandled and end the process.
                SessionsContainer.GetInstance().PurgeSessions();
            }
            catch (Exception exception)
            {
                DsaSharedCore.Logging.TraceError("Failed to purge sessions", exception, GetType());
            }
        }

        /// <summary>
        /// Records crashes in the log and in telemetry; a failure here must not raise a second unhandled exception.
        /// </summary>
        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            try
            {
                // Logged before the telemetry call, so a telemetry failure still leaves the log
                // line.
                DsaSharedCore.Logging.TraceError($"Unhandled exception: IsTerminating {args.IsTerminating}", (Exception)args.ExceptionObject, typeof(Service));
                DsaSharedCore.Telemetry.RecordSingleEvent(TelemetrySession.UnhandledException,
                    new Dictionary<TelemetrySessionDetail, BaseDetailValue> { { TelemetrySessionDetail.AppName, new TelemetryAppNameValue(TelemetryAppNameValueEnum.Service) } },
                    TelemetryEvent.UnhandledException,
                    new Dictionary<TelemetryEventDetail, BaseDetailValue> { { TelemetryEventDetail.ExceptionType, new TelemetryStringValue(args.ExceptionObject.GetType().ToString()) } });
            }
            catch
            { }
        }

        private static readonly TimeSpan SESSION_PURGE_INTERVAL = TimeSpan.FromMinutes(10);
        private static DateTime _appStartTime;
        private RestHttpListener _restHttpListener;
        private ServiceHost _dsaCommunicationHost;
        private Timer _purgeSessionsTimer;
    }
}
