using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using DSAServiceCore.WcfModels;
using DSAUpdateCommunicationService;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The update service's Update, as its WCF host and its poll call it, with DSAService and the stand-ins running.
    /// </summary>
    [Collection("Service")]
    public sealed class UpdateTests : IDisposable
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{6F1C1E5A-27B3-4B7E-9E0F-2D4C3B1A0F11}";
        private readonly RunningService _service;
        private readonly ServiceHost _updateHost = new ServiceHost(typeof(Update));
        /// <summary>
        /// The installer path is taken from a separate Update instance; the tests compare it with
        /// the file each update writes.
        /// </summary>
        private readonly string _installer = new Update().GetDownloadedInstallerFilename();

        public UpdateTests(RunningService service)
        {
            _service = service;
            _updateHost.Open();
            TestRegistry.Set(UninstallKey, "BundleVersion", "24.5.1.0");
            File.Delete(_installer);
        }

        public void Dispose() => _updateHost.Close();

        /// <summary>
        /// Counts only lines ending in the quiet install arguments, and gives an empty array while
        /// the log does not exist.
        /// </summary>
        private string[] InstallerRuns => File.Exists(Path.Combine(_service.Records, "installer.log"))
            ? File.ReadAllLines(Path.Combine(_service.Records, "installer.log")).Where(l => l.EndsWith("\t-install -q -norestart")).ToArray() : new string[0];

        [Fact]
        public void RestSelfUpdateDownloadsAndStartsTheInstaller()
        {
            var runs = InstallerRuns.Length;
            Assert.Equal((200, "{}"), RunningService.Rest("PUT", "v1/selfupdate/update", ""));
            Assert.Equal(File.ReadAllBytes(Path.Combine(_service.Cloud.Data, "files", "DSAInstaller.exe")), File.ReadAllBytes(_installer));
            // GetTempPath ends with '/', so the trim lets this check that the installer is not
            // placed directly in the temp folder.
            Assert.NotEqual(Path.GetTempPath().TrimEnd('/'), Path.GetDirectoryName(_installer));
            FlowTests.WaitUntil(() => InstallerRuns.Length == runs + 1);
            Assert.Equal((200, "{}"), RunningService.Rest("POST", "v1/selfupdate/update", ""));
            FlowTests.WaitUntil(() => InstallerRuns.Length == runs + 2);
        }

        [Fact]
        public void SelfUpdateGivesEachResult()
        {
            var update = new Update();
            TestRegistry.Set(UninstallKey, "BundleVersion", "24.6.1.0");
            Assert.Equal(SelfUpdateResult.NoUpdateNeeded, update.SelfUpdate());
            Assert.False(File.Exists(_installer));

            TestRegistry.Delete(UninstallKey);
            Assert.Equal(SelfUpdateResult.FailedToGetLocalVersion, update.SelfUpdate());
            // Puts the key back with an upgrade code and the older version, so the later calls get
            // past the local version check.
            TestRegistry.Set(UninstallKey, "BundleUpgradeCode", new[] { "{E220B4DB-8AE5-49E2-90EA-BF47D7E813D0}" });
            TestRegistry.Set(UninstallKey, "BundleVersion", "24.5.1.0");

            var latest = new DSAServiceCore.Controllers.Network.ConfigurationController(new DSASharedCore.Controllers.Computer.SettingsReadController()).GetVersion();
            // The replaced hash cannot match the downloaded file, so the download is rejected and
            // no installer is kept.
            latest.DownloadHash = new string('0', 64);
            Assert.Equal(SelfUpdateResult.FailedToDownloadFile, update.SelfUpdate(latest));
            Assert.False(File.Exists(_installer));

            // Stopping the cloud makes the server version request fail. The finally block starts a
            // fresh cloud on the port App.config uses and stores it on the fixture, so later tests
            // reach a running cloud.
            _service.Cloud.Dispose();
            try
            {
                Assert.Equal(SelfUpdateResult.FailedToGetServerVersion, update.SelfUpdate());
            }
            finally
            {
                _service.Cloud = new TestCloud(TestCloud.ConfiguredPort);
            }
        }

        [Fact]
        public void DailyPollUpdatesOrRemovesTheLeftoverInstaller()
        {
            // UpdateCheckPoll is a private instance method, so it is found and invoked by
            // reflection with no arguments.
            var poll = typeof(DSAUpdateService.Service).GetMethod("UpdateCheckPoll", BindingFlags.NonPublic | BindingFlags.Instance);
            var service = new DSAUpdateService.Service();
            var runs = InstallerRuns.Length;
            poll.Invoke(service, new object[0]);
            FlowTests.WaitUntil(() => InstallerRuns.Length == runs + 1);
            Assert.True(File.Exists(_installer));

            TestRegistry.Set(UninstallKey, "BundleVersion", "24.6.1.0");
            // Once the installed version is current, the poll deletes the leftover installer and
            // starts no new run.
            poll.Invoke(service, new object[0]);
            Assert.False(File.Exists(_installer));
            Assert.Equal(runs + 1, InstallerRuns.Length);
        }
    }
}
