/*
 * Runs the tray app. Startup allows one instance only, checks the .NET version, then sets up
 * logging, telemetry, culture and Windows 10 toast registration. It then opens a named-pipe WCF
 * host and starts a polling loop. Each CheckForNewScan pass runs on a thread-pool task and asks a
 * service client for the last scan details. It updates the taskbar tooltip through the Dispatcher
 * and shows a toast or balloon when an automatic scan newer than the last notification found
 * updates. Each pass schedules exactly one next pass, so one poll chain runs. OnExit closes the
 * host and disposes the icon.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using WPFLocalizeExtension.Engine;
using DSACommunicationServiceProxy;
using DSASharedCore;
using DSASharedCore.Controllers;
using DSASharedCore.Controllers.Computer;
using DSASharedCore.Controllers.Telemetry;
using DSASharedCore.Helpers;
using DSASharedCore.Models;
using DSATray.Notifications;
using DSATray.Resources;
using DSATray.TrayCommunicationService;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Toolkit.Uwp.Notifications;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using Tray = DSATray.TrayCommunicationService.Tray;

namespace DSATray
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Registered as the app user model ID for the Windows 10 notification activator.
        /// </summary>
        private const string APP_ID = "Intel.Dsa.Tray";
        /// <summary>
        /// Milliseconds to wait after startup before the first poll.
        /// </summary>
        private const int SCAN_CHECK_START_DELAY_MS = 100;
        /// <summary>
        /// Used when the interval setting is missing or not an integer.
        /// </summary>
        private const int DEFAULT_SCAN_CHECK_INTERVAL_MS = 1000;
        /// <summary>
        /// An appSettings key read on every poll as a lower bound on ticks that were already
        /// notified.
        /// </summary>
        private const string LAST_NOTIFIED_TICKS_SETTING = "LastNotifiedTicks";
        private const string SCAN_CHECK_INTERVAL_SETTING = "ScanCheckIntervalMs";
        /// <summary>
        /// Placeholder in the ToolTipTextLastChecked resource that is replaced with the last scan
        /// time or the "never" text.
        /// </summary>
        private const string TIMESTAMP_REPLACEMENT_VALUE = "{timestamp}";

        public string CultureSetting { get; set; }
        /// <summary>
        /// The UI culture name captured in SetCulture before the thread's UI culture is
        /// overwritten.
        /// </summary>
        public string SystemCulture { get; private set; }

        private TaskbarIcon _taskbarIcon;
        /// <summary>
        /// Milliseconds between the end of one poll and the start of the next.
        /// </summary>
        private int _scanCheckInterval;
        /// <summary>
        /// Culture name used for localization and for formatting the tooltip timestamp; set to
        /// "en-US" if the language setting cannot be read.
        /// </summary>
        private string _cultureSetting;
        /// <summary>
        /// Set on the first EndpointNotFoundException, so repeated failures of that kind are logged
        /// and recorded once until a poll succeeds again.
        /// </summary>
        private bool _pollingFailedEndpointMissing;
        /// <summary>
        /// UTC ticks of the last notification in this process; combined with the config value
        /// through Math.Max.
        /// </summary>
        private long _lastNotifiedTicks;
        /// <summary>
        /// Lets the unhandled-exception handler skip logging when the exception comes before
        /// InitLogging has finished.
        /// </summary>
        private bool _logInitialized;
        /// <summary>
        /// Stays null if the ServiceHost constructor throws; OnExit checks for that.
        /// </summary>
        private ServiceHost _trayCommunicationHost;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Taken before base.OnStartup so the telemetry session's start time covers framework
            // startup.
            DateTime startupTime = DateTime.Now;

            base.OnStartup(e);

            // Hooked before the instance and version checks so exceptions in the rest of startup
            // reach the handler.
            Dispatcher.UnhandledException += Dispatcher_UnhandledException;

            // The count includes this process, so more than one means another process with the
            // same name is running.
            if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
            {
                Current.Shutdown();
                return;
            }

            // Without the required .NET version only the icon is loaded to show the reboot
            // balloon; logging, telemetry, the WCF host and polling are not started.
            if (!Common.IsRequiredDotNetVersionInstalled())
            {
                _taskbarIcon = (TaskbarIcon)FindResource("MyNotifyIcon");
                NotifyUserRebootWin7();
                return;
            }

            uint sessionId = InitApplication(startupTime);

            InitTrayWcfHost();

            // Ends the startup telemetry session once the host is started; polling goes on by
            // itself.
            DsaSharedCore.Telemetry.EndSession(sessionId);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (_trayCommunicationHost != null)
            {
                try
                {
                    // Close is skipped on a faulted host. The finally block aborts any host that
                    // did not reach Closed, including when Close threw.
                    if (_trayCommunicationHost.State != CommunicationState.Faulted)
                    {
                        _trayCommunicationHost.Close();
                    }
                }
                finally
                {
                    if (_trayCommunicationHost.State != CommunicationState.Closed)
                    {
                        _trayCommunicationHost.Abort();
                    }
                }
            }

            // Disposal failures are logged rather than rethrown so the exit log line and
            // base.OnExit still run.
            try
            {
                if (_taskbarIcon != null)
                {
                    _taskbarIcon.Dispose();
                }
                else
                {
                    DsaSharedCore.Logging.TraceWarning("Taskbar icon object not set", GetType());
                }
            }
            catch (Exception ex)
            {
                DsaSharedCore.Logging.TraceError("Failed to dispose taskbar icon", ex, GetType());
            }

            DsaSharedCore.Logging.TraceInformation($"Exiting with exit code {e.ApplicationExitCode}", GetType());

            base.OnExit(e);
        }

        private uint InitApplication(DateTime startupTime)
        {
            // Logging comes first so every later step can log. Telemetry must exist before
            // SetCulture, which records telemetry events when it fails.
            InitLogging();

            DsaSharedCore.Telemetry = TelemetryController.GetInstance()
                .CreateTelemetry(new SettingsReadController(), new BuildKindController()).Result;
            uint sessionId = DsaSharedCore.Telemetry.BeginSession(startupTime, TelemetrySession.AppProcessStartup,
                TelemetrySessionDetail.AppAction,
                new TelemetryAppNameValue(TelemetryAppNameValueEnum.Tray));

            SetCulture();

            if (Common.IsWin10)
            {
                // The AUMID and COM activator are registered before any toast can be shown from
                // the poll loop.
                DesktopNotificationManagerCompat.RegisterAumidAndComServer<DsaNotificationActivator>(APP_ID);
                DesktopNotificationManagerCompat.RegisterActivator<DsaNotificationActivator>();

                DsaSharedCore.Logging.TraceInformation("Registered notification handlers", GetType());
            }

            _taskbarIcon = (TaskbarIcon)FindResource("MyNotifyIcon");

            // A missing or non-numeric value, for example "abc", gives the 1000 ms default.
            if (!int.TryParse(ConfigurationManager.AppSettings[SCAN_CHECK_INTERVAL_SETTING], out _scanCheckInterval))
            {
                _scanCheckInterval = DEFAULT_SCAN_CHECK_INTERVAL_MS;
            }

            // The first poll runs on the thread pool after 100 ms, so startup returns without
            // waiting for the service.
            Task.Run(async () =>
            {
                await Task.Delay(SCAN_CHECK_START_DELAY_MS);
                CheckForNewScan();
            });
            return sessionId;
        }

        private void InitLogging()
        {
            string logDirectory = new SettingsReadController().GetLogDirectory();

            DsaSharedCore.Logging.Initialize(logDirectory, Common.TRAY_LOG_FILE);

            // Set only after Initialize returns, so the exception handler never logs into
            // uninitialised logging.
            _logInitialized = true;

            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            DsaSharedCore.Logging.TraceInformation("Started version " + version, GetType());
        }

        private void SetCulture()
        {
            // A separate timestamp used only for this method's telemetry events.
            DateTime startupTime = DateTime.Now;

            SystemCulture = CultureInfo.CurrentUICulture.Name;

            DSASharedCore.Models.LanguageSetting languageSetting = DSASharedCore.Models.LanguageSetting.Unknown;

            try
            {
                // If the read throws, languageSetting stays Unknown and that value is recorded in
                // telemetry.
                languageSetting = new SettingsReadController().GetLanguageSetting();

                _cultureSetting =
                    DsaSharedCore.Localization.GetCultureFromLanguageSetting(languageSetting, CultureInfo.CurrentUICulture.Name);
            }
            catch (Exception ex)
            {
                _cultureSetting = "en-US";

                DsaSharedCore.Logging.TraceError("Failed to get user's language setting. Falling back to English", ex, GetType());

                Dictionary<TelemetryEventDetail, BaseDetailValue> telemetryDetails = new Dictionary<TelemetryEventDetail, BaseDetailValue>
                {
                    {TelemetryEventDetail.HandledExceptionKind, new TelemetryHandledExceptionKind(TelemetryHandledExceptionKindEnum.GetLanguageSetting)},
                    {TelemetryEventDetail.ExceptionTypeName, new TelemetryStringValue(ex.GetType().ToString())},
                    {TelemetryEventDetail.LanguageValue, new TelemetryLanguageValue(languageSetting)}
                };
                DsaSharedCore.Telemetry.RecordSingleEvent(startupTime, TelemetrySession.AppProcessStartupDetails, TelemetryEvent.HandledExceptionOccurred, telemetryDetails);
            }

            try
            {
                // GetCultureInfo throws for an unrecognised name. Such a failure is logged and
                // recorded, and the UI keeps its current culture.
                LocalizeDictionary.Instance.Culture = CultureInfo.GetCultureInfo(_cultureSetting);

                // Sets the default Language of every FrameworkElement so WPF formats bound values
                // in the chosen culture. Overriding the same type's metadata twice throws, so this
                // runs once.
                FrameworkElement.LanguageProperty.OverrideMetadata(
                    typeof(FrameworkElement),
                    new FrameworkPropertyMetadata(
                        XmlLanguage.GetLanguage(LocalizeDictionary.Instance.Culture.IetfLanguageTag)
                    )
                );

                // Only the calling (UI) thread's UI culture changes; thread-pool polls keep their
                // own.
                Thread.CurrentThread.CurrentUICulture = LocalizeDictionary.Instance.Culture;
            }
            catch (Exception ex)
            {
                DsaSharedCore.Logging.TraceError("Setting language failed for " + _cultureSetting, ex, GetType());

                Dictionary<TelemetryEventDetail, BaseDetailValue> telemetryDetails = new Dictionary<TelemetryEventDetail, BaseDetailValue>
                {
                    {TelemetryEventDetail.HandledExceptionKind, new TelemetryHandledExceptionKind(TelemetryHandledExceptionKindEnum.SetLanguage)},
                    {TelemetryEventDetail.ExceptionTypeName, new TelemetryStringValue(ex.GetType().ToString())},
                    {TelemetryEventDetail.LanguageString, new TelemetryStringValue(_cultureSetting)}
                };
                DsaSharedCore.Telemetry.RecordSingleEvent(startupTime, TelemetrySession.AppProcessStartupDetails, TelemetryEvent.HandledExceptionOccurred, telemetryDetails);
            }
        }

        private void InitTrayWcfHost()
        {
            try
            {
                // Exposes the Tray service's ITray contract on a named pipe with no transport
                // security at Common.TRAY_SERVICE_ENDPOINT.
                _trayCommunicationHost = new ServiceHost(typeof(Tray));
                _trayCommunicationHost.AddServiceEndpoint(typeof(ITray), new NetNamedPipeBinding(NetNamedPipeSecurityMode.None), Common.TRAY_SERVICE_ENDPOINT);
                _trayCommunicationHost.Open();

                DsaSharedCore.Logging.TraceInformation("Tray communication WCF service started", GetType());
            }
            catch (Exception ex)
            {
                // A failure leaves the app running without the host; if Open threw, OnExit later
                // aborts the unopened host.
                DsaSharedCore.Logging.TraceError("Failed to start tray communication WCF service", ex, GetType());
            }
        }

        private string GetToolTipText(int updatesAvailable, DateTime lastCheck)
        {
            // Builds a title line, an update-count line and a last-checked line. For example, 3
            // updates formats ToolTipTextUpdates with 3, while 0 and 1 use their own fixed
            // resources.
            StringBuilder sb = new StringBuilder();

            sb.Append(DSATray.Resources.Resources.ToolTipTextTitle + Environment.NewLine);

            if (updatesAvailable == 0)
            {
                sb.Append(DSATray.Resources.Resources.ToolTipTextNoUpdates);
            }
            else if (updatesAvailable == 1)
            {
                sb.Append(DSATray.Resources.Resources.ToolTipText1Update);
            }
            else
            {
                sb.Append(string.Format(DSATray.Resources.Resources.ToolTipTextUpdates, updatesAvailable));
            }

            string lastChecked = Environment.NewLine + DSATray.Resources.Resources.ToolTipTextLastChecked;
            // lastChecked starts with a newline, so a found placeholder is always at an index
            // above zero.
            if (lastChecked.IndexOf(TIMESTAMP_REPLACEMENT_VALUE, StringComparison.InvariantCulture) > 0)
            {
                // A scan tick count of 0 gives DateTime.MinValue, which is shown as the "never"
                // text.
                if (lastCheck == DateTime.MinValue)
                {
                    lastChecked = lastChecked.Replace(TIMESTAMP_REPLACEMENT_VALUE, DSATray.Resources.Resources.ToolTipTextNever);
                }
                else
                {
                    // The DateTime built from ticks has Unspecified kind, which ToLocalTime treats
                    // as UTC before it formats in the chosen culture.
                    lastChecked = lastChecked.Replace(TIMESTAMP_REPLACEMENT_VALUE, lastCheck.ToLocalTime().ToString(CultureInfo.GetCultureInfo(_cultureSetting)));
                }
            }
            else
            {
                // A resource without the placeholder is still appended unchanged.
                DsaSharedCore.Logging.TraceError("ToolTipTextLastChecked resouce doesn't contain {timestamp}", GetType());
            }

            sb.Append(lastChecked);

            return sb.ToString();
        }

        private void CheckForNewScan()
        {
            DateTime startCheckTime = DateTime.Now;

            AutoDetectDetails lastCheckDetails;
            try
            {
                // A new client is created and disposed on every poll.
                using (DsaClient client = new DsaClient())
                {
                    lastCheckDetails = client.GetLastScanDetails();
                }
            }
            catch (Exception ex)
            {
                // EndpointNotFoundException is reported only the first time in a run of such
                // failures. Every other exception is logged and recorded each time.
                if (!_pollingFailedEndpointMissing && ex is EndpointNotFoundException)
                {
                    _pollingFailedEndpointMissing = true;
                    DsaSharedCore.Logging.TraceError("Failed to get last scan details", ex, GetType());

                    Dictionary<TelemetryEventDetail, BaseDetailValue> telemetryDetails = new Dictionary<TelemetryEventDetail, BaseDetailValue>
                    {
                        {TelemetryEventDetail.TrayPollingFailureKind, new TelemetryTrayPollFailureKind(TelemetryTrayPollErrorKindEnum.DsaEndpointNotFound)}
                    };
                    DsaSharedCore.Telemetry.RecordSingleEvent(startCheckTime, TelemetrySession.TrayPolling, TelemetryEvent.TrayPollFailed, telemetryDetails);
                }
                else if (!(ex is EndpointNotFoundException))
                {
                    Dictionary<TelemetryEventDetail, BaseDetailValue> telemetryDetails = new Dictionary<TelemetryEventDetail, BaseDetailValue>
                    {
                        {TelemetryEventDetail.TrayPollingFailureKind, new TelemetryTrayPollFailureKind(TelemetryTrayPollErrorKindEnum.Exception)}
                    };
                    DsaSharedCore.Telemetry.RecordSingleEvent(startCheckTime, TelemetrySession.TrayPolling, TelemetryEvent.TrayPollFailed, telemetryDetails);
                    DsaSharedCore.Logging.TraceError("Failed to get last scan details", ex, GetType());
                }

                // Reschedules before returning so polling continues after any failure.
                Task.Run(async () =>
                {
                    await Task.Delay(_scanCheckInterval);
                    CheckForNewScan();
                });
                return;
            }

            // Cleared on success so the next missing-endpoint failure is reported again.
            _pollingFailedEndpointMissing = false;
            DateTime lastCheck = new DateTime(lastCheckDetails.Ticks);

            // Invoke marshals to the UI thread that owns the icon and blocks this poll until the
            // tooltip is set.
            Dispatcher.Invoke(() =>
            {
                _taskbarIcon.ToolTipText = GetToolTipText(lastCheckDetails.AvailableUpdates, lastCheck);
            });

            // Read on each poll. A missing or invalid value becomes MinValue ticks, which is 0.
            if (!long.TryParse(ConfigurationManager.AppSettings[LAST_NOTIFIED_TICKS_SETTING], out long lastNotifiedTicks))
            {
                lastNotifiedTicks = DateTime.MinValue.Ticks;
            }
            // Example: config absent (0) and memory holding T gives T, so a scan already notified
            // in this run is not notified again.
            lastNotifiedTicks = Math.Max(lastNotifiedTicks, _lastNotifiedTicks);

            // Notifies only for scans the user did not start, scans newer than the last
            // notification, and scans with at least one update.
            if (!lastCheckDetails.UserInitiatedScan && lastCheckDetails.Ticks > lastNotifiedTicks && lastCheckDetails.AvailableUpdates > 0)
            {
                DsaSharedCore.Logging.TraceInformation($"_scanCheckInterval: {_scanCheckInterval}", GetType());
                DsaSharedCore.Logging.TraceInformation($"lastCheckDetails.Ticks: {lastCheckDetails.Ticks}", GetType());
                DsaSharedCore.Logging.TraceInformation($"lastNotifiedTicks: {lastNotifiedTicks}", GetType());

                NotifyUser(lastCheckDetails.AvailableUpdates);

                // Stored as UTC now, not as the scan's ticks. The value is kept in memory only (the
                // AppSettings collection is read-only), so after a restart the check starts again
                // from the setting.
                _lastNotifiedTicks = DateTime.UtcNow.Ticks;
            }

            // The next poll is scheduled only after this one finishes, so polls never overlap.
            Task.Run(async () =>
            {
                await Task.Delay(_scanCheckInterval);
                CheckForNewScan();
            });
        }

        private void NotifyUser(int updatesAvailable)
        {
            // Windows 10 gets a toast; other systems get a taskbar balloon.
            if (Common.IsWin10)
            {
                NotifyUserWin10(updatesAvailable);
            }
            else
            {
                NotifyUserWin7(updatesAvailable);
            }

            DsaSharedCore.Logging.TraceInformation($"Notified user: {updatesAvailable} updates", GetType());
        }

        private void NotifyUserWin10(int updatesAvailable)
        {
            // The toast has the title, the count text and one button whose argument "scan" is
            // passed to the registered activator when clicked.
            var toastContent = new ToastContent()
            {
                Visual = new ToastVisual()
                {
                    BindingGeneric = new ToastBindingGeneric()
                    {
                        Children =
                        {
                            new AdaptiveText()
                            {
                                Text = DSATray.Resources.Resources.NotificationTitle
                            },
                            new AdaptiveText()
                            {
                                Text = GetNotificationContent(updatesAvailable)
                            }
                        }
                    }
                },

                Actions = new ToastActionsCustom()
                {
                    Buttons =
                    {
                        new ToastButton(DSATray.Resources.Resources.NotificationButtonText, "scan")
                    }
                }
            };

            // Generate the content XML document
            var doc = new XmlDocument();
            // The toast content is serialised to XML and loaded into the WinRT XmlDocument that
            // ToastNotification requires.
            doc.LoadXml(toastContent.GetContent());

            var toast = new ToastNotification(doc);

            // Show the toast
            DesktopNotificationManagerCompat.CreateToastNotifier().Show(toast);
        }

        private void NotifyUserWin7(int updatesAvailable)
        {
            // Nothing happens if the icon resource was not loaded.
            _taskbarIcon?.ShowBalloonTip(DSATray.Resources.Resources.NotificationTitle, GetNotificationContent(updatesAvailable), BalloonIcon.Info);
        }

        private void NotifyUserRebootWin7()
        {
            // Shown only from OnStartup when the required .NET version is missing.
            _taskbarIcon?.ShowBalloonTip(DSATray.Resources.Resources.NotificationRebootTitle, DSATray.Resources.Resources.NotificationRebootBody, BalloonIcon.Info);
        }

        private string GetNotificationContent(int updatesAvailable)
        {
            // One update uses the singular resource. Any other count is formatted in, for example
            // 4 into NotificationBodyUpdates.
            if (updatesAvailable == 1)
            {
                return DSATray.Resources.Resources.NotificationBodyUpdate;
            }
            else
            {
                return string.Format(DSATray.Resources.Resources.NotificationBodyUpdates, updatesAvailable);
            }
        }

        private void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Logging is guarded and any error is swallowed so telemetry is still recorded.
            // e.Handled stays false, so WPF's default handling of the exception goes on.
            try
            {
                if (_logInitialized)
                {
                    DsaSharedCore.Logging.TraceError("Unhandled exception", e.Exception, GetType());
                }
            }
            catch { }

            Dictionary<TelemetrySessionDetail, BaseDetailValue> telemetrySessionDetails = new Dictionary<TelemetrySessionDetail, BaseDetailValue>
            {
                {TelemetrySessionDetail.AppAction, new TelemetryAppNameValue(TelemetryAppNameValueEnum.Tray)},
            };
            Dictionary<TelemetryEventDetail, BaseDetailValue> telemetryDetails = new Dictionary<TelemetryEventDetail, BaseDetailValue>
            {
                {TelemetryEventDetail.AppName, new TelemetryAppNameValue(TelemetryAppNameValueEnum.Tray)},
                {TelemetryEventDetail.ExceptionTypeName, new TelemetryStringValue(e.Exception.GetType().ToString())}
            };
            DsaSharedCore.Telemetry.RecordSingleEvent(TelemetrySession.UnhandledException, telemetrySessionDetails, TelemetryEvent.UnhandledExceptionOccurred,
                telemetryDetails);
        }

        public void UpdateContextMenu()
        {
            // Replaces the icon's DataContext with a new view model so the menu bindings read
            // fresh values. It must run on the UI thread that owns the icon.
            _taskbarIcon.DataContext = new ViewModels.NotifyIconViewModel();
        }
    }
}
