/*
 * Backs the tray icon's context menu. The ContextMenu property chooses between two menu resources
 * and fills in localized headers. Each command property hands WPF a fresh DelegateCommand whose
 * action opens a web page, a settings window or a local program, or shuts the application down.
 * Page addresses come from the private URL helpers, which ask Common for a culture-specific
 * address and otherwise fall back to a resource string. Successful actions record a user-action
 * telemetry event, while failures in the settings and opt-in commands are logged and recorded as
 * handled-exception telemetry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DSASharedCore;
using DSASharedCore.Helpers;
using DSASharedCore.Models;
using System.Windows.Controls;

namespace DSATray.ViewModels
{
    /// <summary>
    /// Exposes methods and commands to be called from the tray menu context
    /// </summary>
    public class NotifyIconViewModel
    {
        /// <summary>
        /// The menu is rebuilt on every read, so its headers are looked up again each time and
        /// follow whatever resource culture is current at that moment.
        /// </summary>
        public ContextMenu ContextMenu
        {
            get
            {
                var trayMenu = Common.IsRequiredDotNetVersionInstalled()
                    ? (ContextMenu) Application.Current.FindResource("PrimarySysTrayMenu")
                    : (ContextMenu) Application.Current.FindResource("NeedRebootSysTrayMenu");

                if (trayMenu == null)
                {
                    return null;
                }

                foreach (var item in trayMenu.Items)
                {
                    // Every entry in the menu resource is cast to MenuItem, so the resource is
                    // expected to hold only MenuItem entries; any other kind of entry makes this
                    // cast throw.
                    var menuItem = (MenuItem)item;
                    // Headers are matched by each item's Name; an item whose name is not listed
                    // here keeps the header it was given in XAML.
                    switch (menuItem.Name)
                    {
                        case "CheckForNewDrivers":
                            menuItem.Header = Resources.Resources.CheckForNewDrivers;
                            break;
                        case "Settings":
                            menuItem.Header = Resources.Resources.Settings;
                            break;
                        case "FrequentlyAskedQuestions":
                            menuItem.Header = Resources.Resources.FrequentlyAskedQuestions;
                            break;
                        case "GetSupport":
                            menuItem.Header = Resources.Resources.GetSupport;
                            break;
                        case "ProductImprovementOptIn":
                            menuItem.Header = Resources.Resources.ProductImprovementOptIn;
                            break;
                        case "Exit":
                            menuItem.Header = Resources.Resources.Exit;
                            break;
                    }
                }

                return trayMenu;
            }
        }

        /// <summary>
        /// Like the other command properties here, this builds a new DelegateCommand on every read
        /// rather than caching one, and leaves CanExecuteFunc unset so the command is always
        /// enabled.
        /// </summary>
        public ICommand CheckForDriversCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CommandAction = () =>
                    {
                        // The telemetry event follows Process.Start, so an exception from starting
                        // the page leaves the action before any event is recorded.
                        Process.Start(GetDsaUrl());
                        DsaSharedCore.Telemetry.RecordSingleEvent(TelemetrySession.UserActionsInMenu, TelemetrySessionDetail.ActionSourceTrayMenu, new TelemetryUserActionValue(TelemetryUserActionValueEnum.TrayMenuGoToDsa), TelemetryEvent.UserActions_GoToDsa);
                    }
                };
            }
        }

        public ICommand FrequentlyAskQuestionsCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CommandAction = () =>
                    {
                        Process.Start(GetFaqUrl());
                        DsaSharedCore.Telemetry.RecordSingleEvent(TelemetrySession.UserActionsInMenu, TelemetrySessionDetail.ActionSourceTrayMenu, new TelemetryUserActionValue(TelemetryUserActionValueEnum.TrayMenuFAQ), TelemetryEvent.UserActions_VisitFAQ);
                    }
                };
            }
        }

        public ICommand GetSupportCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CommandAction = () =>
                    {
                        Process.Start(GetSupportUrl());
                        DsaSharedCore.Telemetry.RecordSingleEvent(TelemetrySession.UserActionsInMenu, TelemetrySessionDetail.ActionSourceTrayMenu, new TelemetryUserActionValue(TelemetryUserActionValueEnum.TrayMenuGetSupport), TelemetryEvent.UserActions_VisitSupport);
                    }
                };
            }
        }

        public ICommand SettingsCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CommandAction = () =>
                    {
                        try
                        {
                            // An open SettingsScreen is reused and shown again instead of opening
                            // a second one; when several match, only the first is used.
                            if (Application.Current.Windows.OfType<SettingsScreen>().Any())
                            {
                                Application.Current.Windows.OfType<SettingsScreen>().First().Show();
                            }
                            else
                            {
                                var settingsScreen = new SettingsScreen();
                                settingsScreen.Show();
                            }
                            // Reached only when showing the window did not throw, so a failed open
                            // is never counted as a settings visit.
                            DsaSharedCore.Telemetry.RecordSingleEvent(TelemetrySession.UserActionsInMenu, TelemetrySessionDetail.ActionSourceTrayMenu, new TelemetryUserActionValue(TelemetryUserActionValueEnum.TrayMenuOpenSettings), TelemetryEvent.UserActions_OpenSettings);
                        }
                        catch (Exception ex)
                        {
                            DsaSharedCore.Logging.TraceError(ex, GetType(), "", "SettingsCommand");
                            // DefaultDesktopOnly shows the box on the default desktop rather than
                            // tying it to an owner window.
                            MessageBox.Show(Resources.Resources.Settings_OpenWindowFailure, Resources.Resources.Settings,
                                MessageBoxButton.OK,
                                MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                            // A window created before the failure is closed so a half-opened
                            // settings screen is not left behind.
                            if (Application.Current.Windows.OfType<SettingsScreen>().Any())
                            {
                                Application.Current.Windows.OfType<SettingsScreen>().First().Close();
                            }

                            // Only the exception's type name is recorded, not its message, under
                            // the OpenSettingsFailure kind.
                            var details = new Dictionary<TelemetryEventDetail, BaseDetailValue>
                            {
                                {TelemetryEventDetail.ExceptionKind, new TelemetryHandledExceptionKind(TelemetryHandledExceptionKindEnum.OpenSettingsFailure)},
                                {TelemetryEventDetail.ExceptionType, new TelemetryStringValue(ex.GetType().ToString())}
                            };
                            DsaSharedCore.Telemetry.RecordSingleEvent(TelemetrySession.TroublesomeErrors, TelemetryEvent.Errors_HandledException, details);
                        }

                    }
                };
            }
        }

        public ICommand DcaToggleOptInCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CommandAction = () =>
                    {
                        try
                        {
                            string path;
                            bool localExecutableFound;

                            // When DcaHelper reports a local DCA, its executable is started;
                            // otherwise the localized ICIP page is opened, and
                            // localExecutableFound records which path was taken for telemetry.
                            if (DcaHelper.IsDcaAvailable())
                            {
                                path = DcaHelper.DcaExecutablePath();
                                localExecutableFound = true;
                            }
                            else
                            {
                                localExecutableFound = false;
                                path = GetIcipUrl();
                            }

                            Process.Start(path);


                            // Two detail maps are needed: the session detail names the tray menu
                            // as the action source, and the event detail carries the
                            // IsLocalDcaUsed flag.
                            var details = new Dictionary<TelemetrySessionDetail, BaseDetailValue>
                            {
                                {TelemetrySessionDetail.ActionSourceTrayMenu, new TelemetryUserActionValue(TelemetryUserActionValueEnum.TrayMenuDcaToggleOptIn)}
                            };
                            var telemetryDetails = new Dictionary<TelemetryEventDetail, BaseDetailValue>()
                            {
                                {TelemetryEventDetail.IsLocalDcaUsed, new TelemetryBoolValue(localExecutableFound)}
                            };
                            DsaSharedCore.Telemetry.RecordSingleEvent(TelemetrySession.UserActionsInMenu,  details, TelemetryEvent.UserActions_OpenUserJourneyPrompt, telemetryDetails);
                        }
                        catch (Exception ex)
                        {
                            // Failures here are logged and recorded as telemetry but, unlike in
                            // the settings command, no message is shown to the user.
                            DsaSharedCore.Logging.TraceError("Unable to run ICIP Command",
                                ex, GetType(), "", "DcaToggleOptInCommand");

                            var details = new Dictionary<TelemetryEventDetail, BaseDetailValue>
                            {
                                {TelemetryEventDetail.ExceptionKind, new TelemetryHandledExceptionKind(TelemetryHandledExceptionKindEnum.LocalDcaToggleExecutionFailure)},
                                {TelemetryEventDetail.ExceptionType, new TelemetryStringValue(ex.GetType().ToString())}
                            };
                            DsaSharedCore.Telemetry.RecordSingleEvent(TelemetrySession.TroublesomeErrors, TelemetryEvent.Errors_HandledException, details);
                        }
                    }
                };
            }
        }

        public ICommand ExitCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CommandAction = () =>
                    {
                        // Recording comes first because once Shutdown is called the application
                        // begins closing.
                        DsaSharedCore.Telemetry.RecordSingleEvent(TelemetrySession.UserActionsInMenu, TelemetrySessionDetail.ActionSourceTrayMenu, new TelemetryUserActionValue(TelemetryUserActionValueEnum.TrayMenuExit), TelemetryEvent.UserActions_Exit);
                        Application.Current.Shutdown();
                    }
                };
            }
        }

        /// <summary>
        /// Asks Common for a DSA address for the current culture and build type; if none is found,
        /// falls back to the production or beta resource address according to Common.IsProdBuild.
        /// </summary>
        private static string GetDsaUrl()
        {
            if (Common.GetDsaUrl(DsaSharedCore.Localization.GetCurrentCulture(), Common.IsProdBuild(), out var url))
            {
                return url;
            }
            return Common.IsProdBuild() ? Resources.Resources.DsaUrl : Resources.Resources.DsaBetaUrl;
        }

        /// <summary>
        /// Same pattern as GetDsaUrl without the build check: a culture-specific address when
        /// Common finds one, otherwise the FAQ address from resources.
        /// </summary>
        private static string GetFaqUrl()
        {
            if (Common.GetFaqUrl(DsaSharedCore.Localization.GetCurrentCulture(), out var url))
            {
                return url;
            }
            return Resources.Resources.FAQUrl;
        }

        /// <summary>
        /// Culture-specific support address when Common finds one, otherwise the support address
        /// from resources.
        /// </summary>
        private static string GetSupportUrl()
        {
            if (Common.GetSupportUrl(DsaSharedCore.Localization.GetCurrentCulture(), out var url))
            {
                return url;
            }

            return Resources.Resources.SupportUrl;
        }

        /// <summary>
        /// Supplies the page opened by the opt-in command when no local DCA executable is
        /// available.
        /// </summary>
        private static string GetIcipUrl()
        {
            if (Common.GetIcipUrl(DsaSharedCore.Localization.GetCurrentCulture(), out var url))
            {
                return url;
            }

            return Resources.Resources.IcipLink;
        }

    }

    /// <summary>
    /// Exposes a delegate command that runs an action
    /// </summary>
    public class DelegateCommand : ICommand
    {
        public Action CommandAction { get; set; }
        public Func<bool> CanExecuteFunc { get; set; }

        /// <summary>
        /// Runs CommandAction directly and ignores the parameter; an unset CommandAction makes
        /// Execute throw.
        /// </summary>
        public void Execute(object parameter)
        {
            CommandAction();
        }

        public bool CanExecute(object parameter)
        {
            // Without a CanExecuteFunc the command can always run.
            return CanExecuteFunc == null || CanExecuteFunc();
        }

        /// <summary>
        /// Forwarding to CommandManager.RequerySuggested lets WPF re-query CanExecute on its own
        /// schedule, so the command never raises this event itself.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
