/*
 * Tests run full scans against the loaded machine data and the TestCloud catalog, and also call
 * the scan's controllers directly. A scan matches the machine's devices to catalog records 101,
 * 102 and 103, compares installed driver versions to decide which are updates, and writes an HTML
 * system report into the logs folder. Further facts change registry values or settings between
 * scans to show how the result follows them, and check how scan steps report their failures.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DSAServiceCore.Controllers;
using DSAServiceCore.Controllers.Flow;
using DSAServiceCore.Controllers.Network;
using DSAServiceCore.Models;
using DSASharedCore.Controllers;
using DSASharedCore.Controllers.Computer;
using DSASharedCore.Helpers;
using DSASharedCore.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class ScanTests
    {
        /// <summary>
        /// The scan reads the graphics driver's DriverVersion and ProviderName from this key, so
        /// facts change them here.
        /// </summary>
        private const string GraphicsDriverKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0000";

        /// <summary>
        /// The scan is made the same way as in FlowTests, but the whole DetectionResult is kept.
        /// </summary>
        private static DetectionResult Scan() =>
            new ScanFlowController(new CachedSettingsController(new SettingsReadController()), 0).Scan(UserLanguage.en, true);

        [Fact]
        public void ScanMatchesTheMachinesDevicesToTheCatalog()
        {
            // LoadMachine returns the logs folder, where the report is expected.
            var logs = TestRegistry.LoadMachine();
            using (new TestCloud(TestCloud.ConfiguredPort))
            {
                var result = Scan();
                var software = result.AvailableSoftware.ToDictionary(s => s.RecordId);
                Assert.Equal(new[] { 101, 102, 103 }, software.Keys.OrderBy(k => k));
                Assert.True(software[101].IsUpdate);
                Assert.Equal("30.0.101.1191", software[101].InstalledVersion);
                Assert.Equal("Graphics Controller", software[101].DeviceName);
                Assert.False(software[102].IsUpdate);
                Assert.True(software[103].IsUpdate);
                Assert.Equal(2, result.UpdatesAvailable);
                Assert.False(result.IsIntelSystem);
                Assert.Equal("Windows 10 Pro 22H2 (19045)", result.OperatingSystem);
                Assert.Contains(result.SystemInventory.RootNode.Children, n => n.Name == "Devices");
                Assert.Equal(Path.Combine(logs, Common.SYSTEM_REPORT_HTML_FILENAME), result.SystemInventoryReportPath);
                var report = File.ReadAllText(result.SystemInventoryReportPath);
                Assert.Contains("<b>Gigabit Ethernet Controller</b>", report);
                Assert.Contains("30.0.101.1191", report);

                // The installed 30.0.101.1191 is older than the catalog's version, and
                // 31.0.101.4502 is not. So after the change 101 is no longer an update, and the
                // count drops from 2 to 1.
                TestRegistry.Set(GraphicsDriverKey, "DriverVersion", "31.0.101.4502");
                result = Scan();
                Assert.False(result.AvailableSoftware.Single(s => s.RecordId == 101).IsUpdate);
                Assert.Equal(1, result.UpdatesAvailable);
            }
        }

        [Fact]
        public void OemCustomizedGraphicsDriverIsNotAnAllowedUpdateUnlessTheSystemIsTheVendors()
        {
            TestRegistry.LoadMachine();
            // A different provider marks the graphics driver as customized by the system maker.
            // That makes 101 not an allowed update, so only 103 counts.
            TestRegistry.Set(GraphicsDriverKey, "ProviderName", "Contoso");
            using (new TestCloud(TestCloud.ConfiguredPort))
            {
                var result = Scan();
                var graphics = result.AvailableSoftware.Single(s => s.RecordId == 101);
                Assert.True(graphics.IsMatchedInstalledGraphicsDriverOemCustomized);
                Assert.False(graphics.UpdateAllowed);
                Assert.Equal(1, result.UpdatesAvailable);

                // With the detection override set, the system counts as the vendor's and gets a
                // system id, so 101 is allowed again and the count is back at 2.
                TestRegistry.Set(Common.IDSA_SETTINGS_KEY, "OverrideIntelDetection", "True");
                result = Scan();
                Assert.True(result.IsIntelSystem);
                Assert.Equal("0X5GHW", result.IntelSystemId);
                Assert.Equal(2, result.UpdatesAvailable);
            }
        }

        [Fact]
        public void FailedScanStepsCarryTheirFailureKind()
        {
            TestRegistry.LoadMachine();
            TestRegistry.Delete(@"HARDWARE\DESCRIPTION\System\BIOS");
            // One failed step throws a single ExceptionWithTelemetry carrying its kind.
            var single = Assert.Throws<ExceptionWithTelemetry>(() => Scan());
            Assert.Equal("GetBios", single.ApiFailureKind.GetValue());

            TestRegistry.Delete(@"SYSTEM\CurrentControlSet\Enum");
            // With two steps failing, the failures are gathered into ExceptionsWithTelemetry in
            // step order, GetBios first.
            var several = Assert.Throws<ExceptionsWithTelemetry>(() => Scan());
            Assert.Equal(new[] { "GetBios", "NoDevices" }, several.ExceptionList.Select(e => e.ApiFailureKind.GetValue()));
        }

        [Fact]
        public void MostSpecificHardwareIdPatternWins()
        {
            var device = new Device { HardwareIds = new List<string> { @"PCI\VEN_8086&DEV_9A49&SUBSYS_AAAA0000&REV_01", @"PCI\VEN_8086&DEV_9A49" } };
            JToken Entry(int id, string hardwareId) => new JObject { ["recordId"] = id, ["hardwareIds"] = new JArray(hardwareId) };
            var catalog = new JArray(Entry(1, @"PCI\VEN_8086&DEV_9A49"), Entry(2, @"PCI\VEN_8086&DEV_9A49&SUBSYS_BBBB0000"), Entry(3, @"PCI\VEN_8086&DEV_9A49&SUBSYS_AAAA0000"));
            // Entry 3 matches the device's longer id, SUBSYS included, so it beats entry 1. Entry
            // 2 differs in SUBSYS and never matches.
            Assert.Equal(3, (int)AvailableSoftwareController.FindCatalogEntry(device, catalog).Item1["recordId"]);
            catalog.RemoveAt(2);
            // With entry 3 gone, entry 1 matches. The returned hardware id is still the device's
            // first and fullest id, not the pattern that matched.
            var (entry, hardwareId) = AvailableSoftwareController.FindCatalogEntry(device, catalog);
            Assert.Equal(1, (int)entry["recordId"]);
            Assert.Equal(@"PCI\VEN_8086&DEV_9A49&SUBSYS_AAAA0000&REV_01", hardwareId);
            // A device matching no entry gives a null entry rather than an exception.
            Assert.Null(AvailableSoftwareController.FindCatalogEntry(new Device { HardwareIds = { @"PCI\VEN_10EC&DEV_8168" } }, catalog).Item1);
        }

        [Fact]
        public void LatestVersionComesFromTheEnvironmentsBackend()
        {
            TestRegistry.LoadMachine();
            TestRegistry.Set(Common.IDSA_SETTINGS_KEY, "SourceEnvironment", "Beta");
            using (var cloud = new TestCloud(TestCloud.ConfiguredPort))
            {
                // The Beta setting makes GetVersion ask this cloud. The size, hash and URL must
                // describe the installer file the cloud serves under cloud.Self.
                var latest = new ConfigurationController(new SettingsReadController()).GetVersion();
                var installer = Path.Combine(cloud.Data, "files", "DSAInstaller.exe");
                Assert.Equal("24.7.0.3", latest.VersionNumber.ToString());
                Assert.Equal(new FileInfo(installer).Length, latest.DownloadSize);
                Assert.Equal(SecurityController.CalculateFileHash(installer), latest.DownloadHash);
                Assert.Equal(cloud.Self + "/files/DSAInstaller.exe", latest.DownloadUrl);
                Assert.False(DsaVersionController.IsUpToDate(latest.VersionNumber, new System.Version("24.5.1.0")));
                Assert.True(DsaVersionController.IsUpToDate(latest.VersionNumber, latest.VersionNumber));
            }
        }

        [Fact]
        public void OemSupportLinksOfListedManufacturers()
        {
            TestRegistry.LoadMachine();
            using (new TestCloud(TestCloud.ConfiguredPort))
            {
                var oem = new OemSupportController(new CachedSettingsController(new SettingsReadController()));
                // A listed maker's name with a suffix maps to its short listed name and support
                // link. When the first name is unknown, the second one is tried, and with both
                // unmatched the result is null.
                var contoso = oem.GetManufacturer("Contoso Ltd.", "Somebody");
                Assert.Equal("Contoso", contoso.ManufacturerName);
                Assert.Equal("https://support.contoso.example/drivers", contoso.SoftwareLink);
                Assert.Equal("Fabrikam", oem.GetManufacturer("Unknown Maker", "Fabrikam Inc.").ManufacturerName);
                Assert.Null(oem.GetManufacturer("Unknown Maker", null));
            }
        }

        [Fact]
        public void PreviouslyDownloadedPackagesAreMarked()
        {
            TestRegistry.LoadMachine();
            using (var cloud = new TestCloud(TestCloud.ConfiguredPort))
            {
                var software = Scan().AvailableSoftware;
                var folder = TestCloud.NewFolder();
                File.Copy(Path.Combine(cloud.Data, "files", "gfx_driver.exe"), Path.Combine(folder, "gfx_driver.exe"));
                // An exact copy of gfx_driver.exe and a copy of bt_driver.exe cut to 100 bytes are
                // placed in the folder. Only 101 is marked, so a file with the right name but the
                // wrong content doesn't count.
                File.WriteAllBytes(Path.Combine(folder, "bt_driver.exe"), File.ReadAllBytes(Path.Combine(cloud.Data, "files", "bt_driver.exe")).Take(100).ToArray());
                new AvailableSoftwareController(0).SetPreviouslyDownloadedState(software, folder);
                Assert.Equal(new[] { 101 }, software.Where(s => s.PreviouslyDownloaded).Select(s => s.RecordId));
            }
        }
    }
}
