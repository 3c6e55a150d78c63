/*
 * Tests the shared core library against the registry kept by TestRegistry and against TestCloud
 * servers. The tests cover settings defaults, caching and fallbacks, log writing, downloads
 * checked by size and hash, version comparison, culture-specific page addresses, the installed
 * version lookup, the .NET release check, and telemetry upload. The tests that write the settings
 * key delete it at their end, so others read defaults.
 */
using System;
using System.Globalization;
using System.IO;
using DSASharedCore;
using DSASharedCore.Controllers;
using DSASharedCore.Controllers.Computer;
using DSASharedCore.Controllers.Network;
using DSASharedCore.Controllers.Telemetry;
using DSASharedCore.Helpers;
using DSASharedCore.Models;
using Xunit;

namespace Tests
{
    public class SharedCoreTests
    {
        [Fact]
        public void SettingsAreReadFromTheRegistryWithDefaults()
        {
            // With the key gone, every read falls back to its default: an empty download folder,
            // unset language, 3 downloads, Weekly scans, Prod, no detection override and the
            // default log folder.
            TestRegistry.Delete(Common.IDSA_SETTINGS_KEY);
            var settings = new SettingsReadController();
            Assert.Equal("", settings.GetDownloadDirectory());
            Assert.Equal(LanguageSetting.unset, settings.GetLanguageSetting());
            Assert.Equal(3, settings.GetConcurrentDownloads());
            Assert.Equal(AutoCheckScanFrequency.Weekly, settings.GetAutoCheckScanFrequency());
            Assert.Equal(SourceEnvironment.Prod, settings.GetSourceEnvironment());
            Assert.False(settings.GetOverrideIntelDetection());
            Assert.Equal(DsaSharedCore.Logging.GetDefaultLoggingDirectory(), settings.GetLogDirectory());

            TestRegistry.Set(Common.IDSA_SETTINGS_KEY, "Language", "de");
            TestRegistry.Set(Common.IDSA_SETTINGS_KEY, "ConcurrentDownloads", 5);
            // An unknown environment name reads as Prod, as asserted below.
            TestRegistry.Set(Common.IDSA_SETTINGS_KEY, "SourceEnvironment", "NoSuchEnvironment");
            // The cached controller takes its values now, while ConcurrentDownloads is 5. After
            // the registry changes to 0, the live reader returns the default 3 instead of 0, but
            // the cached one still gives 5.
            var cached = new CachedSettingsController(settings);
            TestRegistry.Set(Common.IDSA_SETTINGS_KEY, "ConcurrentDownloads", 0);
            Assert.Equal(LanguageSetting.de, settings.GetLanguageSetting());
            Assert.Equal(SourceEnvironment.Prod, settings.GetSourceEnvironment());
            Assert.Equal(3, settings.GetConcurrentDownloads());
            Assert.Equal(5, cached.GetConcurrentDownloads());
            TestRegistry.Delete(Common.IDSA_SETTINGS_KEY);
        }

        [Fact]
        public void LoggingWritesToTheLogFolder()
        {
            var folder = TestCloud.NewFolder();
            // Initialize sets the folder and file name; LogDirectory then reports that folder.
            DsaSharedCore.Logging.Initialize(folder, "Test.log");
            DsaSharedCore.Logging.TraceError("something failed", new InvalidOperationException("inner"), GetType());
            var log = File.ReadAllText(Path.Combine(folder, "Test.log"));
            // Each line holds the level, the caller type's short name, the message, and the
            // exception's type and message.
            Assert.Contains("[ERROR] [SharedCoreTests] something failed: System.InvalidOperationException: inner", log);
            Assert.Equal(folder, DsaSharedCore.Logging.LogDirectory);
        }

        [Fact]
        public void DownloadIsCheckedForSizeAndHash()
        {
            using (var cloud = new TestCloud())
            {
                var served = Path.Combine(cloud.Data, "files", "package.bin");
                Directory.CreateDirectory(Path.GetDirectoryName(served));
                // Five bytes are served, so 5 is the right size for them.
                File.WriteAllBytes(served, new byte[] { 1, 2, 3, 4, 5 });
                var hash = SecurityController.CalculateFileHash(served);
                var uri = new Uri(cloud.Self + "/files/package.bin");
                var target = Path.Combine(TestCloud.NewFolder(), "package.bin");

                // With the right size and hash, the file is written with exactly the served bytes.
                DownloadController.GetInstance().DownloadToFile(uri, target, 5, hash).GetAwaiter().GetResult();
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, File.ReadAllBytes(target));

                // With another expected hash, and below with a size of 6, the download throws
                // InvalidDataException and leaves no file at the target.
                Assert.Throws<InvalidDataException>(() => DownloadController.GetInstance().DownloadToFile(uri, target, 5, new string('0', 64)).GetAwaiter().GetResult());
                Assert.False(File.Exists(target));
                Assert.Throws<InvalidDataException>(() => DownloadController.GetInstance().DownloadToFile(uri, target, 6, hash).GetAwaiter().GetResult());
                Assert.False(File.Exists(target));
            }
        }

        [Theory]
        [InlineData("1.2", "1.2.0", 0)]
        [InlineData("1.10", "1.9", 1)]
        [InlineData(null, "1.0", -1)]
        public void VersionsCompareByNumber(string installed, string update, int expected)
        {
            // Math.Sign folds any magnitude to -1, 0 or 1. 1.2 equals 1.2.0, 1.10 is newer than
            // 1.9 because parts compare as numbers, and a null installed version is older.
            Assert.Equal(expected, Math.Sign(Common.CompareVersions(installed, update)));
        }

        [Fact]
        public void PageAddressesFollowTheCulture()
        {
            // The path carries country then language: fr-CA gives ca/fr and ja-JP gives jp/ja. For
            // en-US no support address exists, so the call returns false with null.
            Assert.True(Common.GetDsaUrl(CultureInfo.GetCultureInfo("fr-CA"), true, out var url));
            Assert.Equal("https://www.vendor.example/content/www/ca/fr/support/driver-support-assistant.html", url);
            Assert.True(Common.GetFaqUrl(CultureInfo.GetCultureInfo("ja-JP"), out var faq));
            Assert.Contains("/jp/ja/", faq);
            Assert.False(Common.GetSupportUrl(CultureInfo.GetCultureInfo("en-US"), out var none));
            Assert.Null(none);
            // A set language gives its own culture; unset returns the fallback culture passed in.
            Assert.Equal("pt-BR", DsaSharedCore.Localization.GetCultureFromLanguageSetting(LanguageSetting.pt_br, "en-US"));
            Assert.Equal("de-AT", DsaSharedCore.Localization.GetCultureFromLanguageSetting(LanguageSetting.unset, "de-AT"));
            // zh with tw gives zh_tw, de ignores the at country, and an unknown pair gives en.
            Assert.Equal(UserLanguage.zh_tw, DsaSharedCore.Localization.GetUserLanguageFromUriPath("zh", "tw"));
            Assert.Equal(UserLanguage.de, DsaSharedCore.Localization.GetUserLanguageFromUriPath("de", "at"));
            Assert.Equal(UserLanguage.en, DsaSharedCore.Localization.GetUserLanguageFromUriPath("xx", "yy"));
        }

        [Fact]
        public void InstalledVersionComesFromTheUninstallEntry()
        {
            const string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            // With no uninstall entries the lookup returns null. Once an entry with the expected
            // upgrade code and a BundleVersion exists, that version is returned and the out
            // exception stays null.
            TestRegistry.Delete(uninstall);
            Assert.Null(Common.GetInstalledDsaVersion(out _));
            TestRegistry.Set(uninstall + @"\{other}", "BundleUpgradeCode", new[] { "{00000000-0000-0000-0000-000000000000}" });
            TestRegistry.Set(uninstall + @"\{dsa}", "BundleUpgradeCode", new[] { "{E220B4DB-8AE5-49E2-90EA-BF47D7E813D0}" });
            TestRegistry.Set(uninstall + @"\{dsa}", "BundleVersion", "24.3.26.8");
            Assert.Equal("24.3.26.8", Common.GetInstalledDsaVersion(out var exception));
            Assert.Null(exception);
            TestRegistry.Delete(uninstall);
        }

        [Fact]
        public void DotNetReleaseIsChecked()
        {
            const string ndp = @"SOFTWARE\Microsoft\Net Framework Setup\NDP\v4\Client";
            // The lower Release value fails the check and the higher one passes it, while
            // IsDotNet462Installed stays false at the higher value.
            TestRegistry.Set(ndp, "Release", 394801);
            Assert.False(Common.IsRequiredDotNetVersionInstalled());
            TestRegistry.Set(ndp, "Release", 528040);
            Assert.True(Common.IsRequiredDotNetVersionInstalled());
            Assert.False(Common.IsDotNet462Installed());
        }

        [Fact]
        public void TelemetryOfTheProgramReachesTheCollector()
        {
            using (var cloud = new TestCloud(TestCloud.ConfiguredPort))
            {
                TestRegistry.Set(Common.IDSA_SETTINGS_KEY, "LogDirectory", TestCloud.NewFolder());
                // The telemetry reads its settings through SettingsReadController, which is why
                // the log folder is written to the registry first.
                var telemetry = TelemetryController.GetInstance().CreateTelemetry(new SettingsReadController(), new BuildKindController()).GetAwaiter().GetResult();
                var session = telemetry.BeginSession(TelemetrySession.RestApi, TelemetrySessionDetail.RestApiName, new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.Ping));
                telemetry.RecordEvent(session, TelemetryEvent.DispatcherResponse, TelemetryEventDetail.Result, new TelemetryResultValue(TelemetryResultValueEnum.Success));
                telemetry.EndSession(session);
                // Close reports true here, and by then the session's name, the event and its
                // result are all in the collector's received data.
                Assert.True(telemetry.Close().GetAwaiter().GetResult());
                var received = cloud.ReceivedTelemetry();
                Assert.Contains("\"RestApi\"", received);
                Assert.Contains("\"RestApiName\": \"Ping\"", received);
                Assert.Contains("\"DispatcherResponse\"", received);
                Assert.Contains("\"Result\": \"Success\"", received);
                TestRegistry.Delete(Common.IDSA_SETTINGS_KEY);
            }
        }
    }
}
