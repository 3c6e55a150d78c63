/*
 * Tests run the scan, download, install and settings flows inside the test process, against
 * registry data loaded by TestRegistry.LoadMachine and a TestCloud server on the configured port.
 * Most facts reload the machine data first, because earlier facts change keys. The flows share
 * static state: DsaApp.Settings, DsaApp.AutoCheckScan, DsaApp.ServiceHelper.HelperPath and
 * DsaSharedCore.Telemetry. Facts that swap any of these put them back before they end. The flows
 * work in the background, so facts poll their progress dictionaries through WaitUntil rather than
 * waiting on a call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DSAServiceCore;
using DSAServiceCore.Controllers.Flow;
using DSAServiceCore.Models;
using DSASharedCore;
using DSASharedCore.Controllers;
using DSASharedCore.Controllers.Computer;
using DSASharedCore.Controllers.Telemetry;
using DSASharedCore.Helpers;
using DSASharedCore.Models;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class FlowTests
    {
        /// <summary>
        /// Returns only the AvailableSoftware list of a full scan. A scan made this way counts as
        /// user-initiated, which the background-scan fact checks at its end.
        /// </summary>
        private static List<AvailableSoftware> ScanSoftware() =>
            new ScanFlowController(new CachedSettingsController(new SettingsReadController()), 0).Scan(UserLanguage.en, true).AvailableSoftware;

        /// <summary>
        /// Checks the condition before the clock, so a condition that already holds returns at
        /// once. Otherwise it polls every 50 ms and fails the test through Assert once `seconds`
        /// have passed. It is public because HelperTests waits through it as well.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, int seconds = 20)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void RestartExitCodeMeansRebootRequired()
        {
            // GetInstallState is static and takes the exit code directly. That is how 3010 can be
            // checked here, since a process on this system can't return it (see the install fact).
            Assert.Equal(InstallState.RebootRequired, InstallFlowController.GetInstallState(3010));
        }

        [Fact]
        public void SettingChangesAreWrittenAndRecorded()
        {
            TestRegistry.LoadMachine();
            using (var cloud = new TestCloud(TestCloud.ConfiguredPort))
            {
                // A real telemetry instance is made so the setting changes below are sent to the
                // cloud. It is closed and awaited before the cloud's record is read. It is then
                // set back to NoTelemetry so later facts send nothing through it.
                DsaSharedCore.Telemetry = TelemetryController.GetInstance().CreateTelemetry(new SettingsReadController(), new BuildKindController()).GetAwaiter().GetResult();
                DsaApp.Settings.SetConcurrentDownloads(7);
                DsaApp.Settings.SetAutoCheckScanFrequency(AutoCheckScanFrequency.Monthly);
                DsaApp.Settings.SetLanguageSetting(LanguageSetting.ja);
                DsaApp.Settings.SetOverrideIntelDetection(true);
                // A new reader is made after the writes, so the values come from where the setters
                // stored them rather than from any state held by DsaApp.Settings.
                var settings = new SettingsReadController();
                Assert.Equal(7, settings.GetConcurrentDownloads());
                Assert.Equal(AutoCheckScanFrequency.Monthly, settings.GetAutoCheckScanFrequency());
                Assert.Equal(LanguageSetting.ja, settings.GetLanguageSetting());
                Assert.True(settings.GetOverrideIntelDetection());
                Assert.True(DsaSharedCore.Telemetry.Close().GetAwaiter().GetResult());
                DsaSharedCore.Telemetry = new NoTelemetry();
                var received = cloud.ReceivedTelemetry();
                // The received text is matched as formatted JSON, with a space after each colon.
                // The value is checked only for ConcurrentDownloads; the language change is
                // checked by its kind alone.
                Assert.Contains("\"SettingKind\": \"ConcurrentDownloads\"", received);
                Assert.Contains("\"SettingValue\": \"7\"", received);
                Assert.Contains("\"SettingKind\": \"Language\"", received);
            }
        }

        [Fact]
        public void BackgroundScanRunsAsTheFrequencySaysAndUserScansAreMarked()
        {
            TestRegistry.LoadMachine();
            TestRegistry.Set(Common.IDSA_SETTINGS_KEY, "AutoCheckScanFrequency", "Never");
            using (new TestCloud(TestCloud.ConfiguredPort))
            {
                // RecordScan sets a known baseline, so any scan started by the background loop
                // shows up as a change of Ticks.
                DsaApp.AutoCheckScan.RecordScan(0, true);
                var before = DsaApp.AutoCheckScan.GetAutoDetectDetails().Ticks;
                DsaApp.AutoCheckScan.Start();
                Thread.Sleep(1000);
                // With the frequency at Never, the started loop must not scan within a second.
                Assert.Equal(before, DsaApp.AutoCheckScan.GetAutoDetectDetails().Ticks);

                // The frequency is changed while the loop runs. The loop must then pick up Daily
                // and scan without being restarted.
                TestRegistry.Set(Common.IDSA_SETTINGS_KEY, "AutoCheckScanFrequency", "Daily");
                WaitUntil(() => DsaApp.AutoCheckScan.GetAutoDetectDetails().Ticks != before);
                DsaApp.AutoCheckScan.Stop();
                var background = DsaApp.AutoCheckScan.GetAutoDetectDetails();
                Assert.False(background.UserInitiatedScan);
                // The background scan finds the same two updates as a user scan: records 101 and
                // 103 (see ScanTests). Its Ticks must lie within a minute of DateTime.UtcNow, so
                // they are UTC ticks.
                Assert.Equal(2, background.AvailableUpdates);
                Assert.True(DateTime.UtcNow - new DateTime(background.Ticks) < TimeSpan.FromMinutes(1));

                ScanSoftware();
                // The next scan through ScanSoftware sets UserInitiatedScan back to true.
                Assert.True(DsaApp.AutoCheckScan.GetAutoDetectDetails().UserInitiatedScan);
            }
        }

        [Fact]
        public void PackagesDownloadCheckedAndAMismatchFails()
        {
            TestRegistry.LoadMachine();
            using (var cloud = new TestCloud(TestCloud.ConfiguredPort))
            {
                // Record 102 is left out, so only 101 and 103 are fetched. bt_driver.exe on the
                // cloud is changed after the scan has read the catalog. Record 103 must therefore
                // fail its check and leave no file, while 101 completes.
                var software = ScanSoftware().Where(s => s.RecordId != 102).ToList();
                File.AppendAllText(Path.Combine(cloud.Data, "files", "bt_driver.exe"), "changed after the catalog was read");
                var folder = Path.Combine(TestCloud.NewFolder(), "downloads");
                var flow = new DownloadFlowController(2);
                flow.DownloadDrivers(software, folder);
                // Any status after Downloading in the enum counts as finished here.
                WaitUntil(() => flow.DownloadProgressByRecordId.Values.All(d => d.Status > DownloadState.Downloading));
                var graphics = flow.DownloadProgressByRecordId[101];
                Assert.Equal(DownloadState.Complete, graphics.Status);
                Assert.Equal(graphics.Size, graphics.BytesDownloaded);
                // The saved file must hash to the FileHash the scan gave. software[0] is taken to
                // be record 101.
                Assert.Equal(SecurityController.CalculateFileHash(Path.Combine(folder, "gfx_driver.exe")), software[0].FileHash);
                Assert.Equal(DownloadState.Failed, flow.DownloadProgressByRecordId[103].Status);
                Assert.False(File.Exists(Path.Combine(folder, "bt_driver.exe")));
            }
        }

        [Fact]
        public void DownloadsKeepToTheLimitAndCancelLeavesNoFile()
        {
            TestRegistry.LoadMachine();
            using (var cloud = new TestCloud(TestCloud.ConfiguredPort))
            {
                var software = ScanSoftware();
                // At 2048 bytes per second the first download lasts long enough to see the queue.
                // With a limit of 1 and three records, one download runs and two wait.
                cloud.Server.ThrottleBytesPerSecond = 2048;
                var folder = TestCloud.NewFolder();
                var flow = new DownloadFlowController(1);
                flow.DownloadDrivers(software, folder);
                WaitUntil(() => flow.DownloadProgressByRecordId.Values.Any(d => d.BytesDownloaded > 0));
                Assert.Equal(1, flow.DownloadProgressByRecordId.Values.Count(d => d.Status == DownloadState.Downloading));
                Assert.Equal(2, flow.DownloadProgressByRecordId.Values.Count(d => d.Status == DownloadState.Queued));

                var first = flow.DownloadProgressByRecordId.Single(d => d.Value.Status == DownloadState.Downloading).Key;
                // Cancelling the running download must free its slot, so a queued record starts
                // next. The wait below checks for that.
                flow.CancelDownload(first);
                WaitUntil(() => flow.DownloadProgressByRecordId[first].Status == DownloadState.Cancelled);
                WaitUntil(() => flow.DownloadProgressByRecordId.Values.Any(d => d.Status == DownloadState.Downloading));
                // An id of -1 cancels every record, running or queued. The folder must then be
                // empty, so a cancelled download removes its partial file.
                flow.CancelDownload(-1);
                WaitUntil(() => flow.DownloadProgressByRecordId.Values.All(d => d.Status == DownloadState.Cancelled));
                Assert.Empty(Directory.GetFiles(folder));
            }
        }

        [Fact]
        public void InstallsRunTheHelperInOrderWithTheStatusOfItsExitCode()
        {
            TestRegistry.LoadMachine();
            // The key is removed first, so the check after the installs shows that installing
            // doesn't create it.
            TestRegistry.Delete(Common.IDSA_AVAILABLE_UPDATES_KEY);
            using (new TestCloud(TestCloud.ConfiguredPort))
            {
                var software = ScanSoftware().OrderBy(s => s.RecordId).ToList();
                var folder = TestCloud.NewFolder();
                var record = Path.Combine(folder, "helper.log");
                // The helper stands for the installers here: 101 installs, 102 and 103 fail (an exit code here has 8 bits,
                // so the restart codes 3010 and 1641 can't be given by a process on this system).
                var helper = Path.Combine(folder, "helper.sh");
                // The helper receives "install <session> <record>", so $3 is the record id. Record
                // 101 exits with 0, record 102 with 194, and any other record with 1. The 0.3 s
                // sleep keeps each install running long enough to be seen and cancelled.
                File.WriteAllText(helper, $"#!/bin/sh\nsleep 0.3\necho \"$@\" >> '{record}'\ncase \"$3\" in 101) exit 0;; 102) exit 194;; *) exit 1;; esac\n");
                Process.Start("chmod", $"+x {helper}").WaitForExit();
                // HelperPath is static, so it is restored in finally; otherwise later facts would
                // run this script.
                var originalHelper = DsaApp.ServiceHelper.HelperPath;
                DsaApp.ServiceHelper.HelperPath = helper;
                try
                {
                    var flow = new InstallFlowController(new CachedSettingsController(new SettingsReadController())) { SessionId = 77 };
                    flow.InstallDrivers(software, true, "Windows 10");
                    WaitUntil(() => flow.InstallProgressById.Values.All(i => i.Status > InstallState.Installing));
                    Assert.Equal(InstallState.Installed, flow.InstallProgressById[101].Status);
                    Assert.Equal(InstallState.Failed, flow.InstallProgressById[102].Status);
                    Assert.Equal(InstallState.Failed, flow.InstallProgressById[103].Status);
                    // The lines come in record order, one at a time, so installs run one after
                    // another. Each line carries the flow's SessionId.
                    Assert.Equal(new[] { "install 77 101", "install 77 102", "install 77 103" }, File.ReadAllLines(record));
                    Assert.Null(Registry.LocalMachine.OpenSubKey(Common.IDSA_AVAILABLE_UPDATES_KEY));

                    File.Delete(record);
                    var cancelled = new InstallFlowController(new CachedSettingsController(new SettingsReadController())) { SessionId = 78 };
                    cancelled.InstallDrivers(software, false, "Windows 10");
                    WaitUntil(() => cancelled.InstallProgressById[101].Status == InstallState.Installing);
                    // An id of -1 is sent while 101 is installing. The running helper still
                    // finishes, so 101 ends Installed. Records 102 and 103 are cancelled before
                    // they start, so the record holds only 101's line.
                    cancelled.CancelInstall(-1);
                    WaitUntil(() => cancelled.InstallProgressById[101].Status == InstallState.Installed);
                    // The pause gives any install started after the cancel time to write its line
                    // before the record is read.
                    Thread.Sleep(500);
                    Assert.Equal(new[] { InstallState.Cancelled, InstallState.Cancelled }, new[] { cancelled.InstallProgressById[102].Status, cancelled.InstallProgressById[103].Status });
                    Assert.Equal(new[] { "install 78 101" }, File.ReadAllLines(record));
                }
                finally
                {
                    DsaApp.ServiceHelper.HelperPath = originalHelper;
                }
            }
        }
    }
}
