/*
 * Code-behind for the settings window. The constructor opens a telemetry session that the Closing
 * handler ends and appends the version and build kind to the title. It shows the environment and
 * detection-override panels only outside production builds.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using DSASharedCore;
using DSASharedCore.Helpers;
using DSASharedCore.Models;

namespace DSATray
{
    /// <summary>
    /// Interaction logic for SettingsScreen.xaml
    /// </summary>
    public partial class SettingsScreen : Window
    {
        private uint _sessionId;

        public SettingsScreen()
        {
            InitializeComponent();

            _sessionId = DsaSharedCore.Telemetry.BeginSession(TelemetrySession.ShowSettingsWndSettings, 
                TelemetrySessionDetail.ShowSettingsWndSource, new TelemetryUserActionValue(TelemetryUserActionValueEnum.ShowSettingsWindow));

            Closing += SettingsScreen_Closing;

            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            string buildKind = String.Empty;
            // Dev is tested first, so a build reported as both dev and beta is labelled ALPHA;
            // other builds get no suffix.
            if (Common.IsDevBuild())
            {
                buildKind = " ALPHA";
            }
            else if (Common.IsBetaBuild())
            {
                buildKind = " BETA";
            }

            Title += " " + version + buildKind;

            bool isNotProdBuild = !Common.IsProdBuild();
            // Hidden, not Collapsed, so the panels keep their layout space in production builds.
            SourceEnvironmentStackPanel.Visibility = isNotProdBuild ? Visibility.Visible : Visibility.Hidden;
            OverrideIntelDetectionStackPanel.Visibility = isNotProdBuild ? Visibility.Visible : Visibility.Hidden;
        }

        private void SettingsScreen_Closing(object sender, CancelEventArgs e)
        {
            DsaSharedCore.Telemetry.EndSession(_sessionId);
        }
    }
}
