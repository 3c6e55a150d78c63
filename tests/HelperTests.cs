/*
 * Tests run DSAServiceHelper as its own mono process and drive the running service through its
 * REST API. All facts share one RunningService fixture through the "Service" collection. Results
 * are read from the helper's exit code, from ServiceHelper.log in the service's Logs folder, and
 * from installer.log in Records. Each line of installer.log holds tab-separated fields, the first
 * of which is skipped, leaving the working folder and the arguments. Both files grow across facts,
 * so facts take a count or a length before acting and compare only what follows.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using DSASharedCore.Helpers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// DSAServiceHelper as the service starts it, with the service and the stand-ins running. An exit code of -1 reads
    /// 255 here, where exit codes have 8 bits.
    /// </summary>
    [Collection("Service")]
    public class HelperTests
    {
        private const int ERROR_EXIT_CODE = 255;
        private readonly RunningService _service;

        public HelperTests(RunningService service)
        {
            _service = service;
            // xUnit builds the class again for each fact, so this constructor resets the download
            // folder setting and the Release value that the facts change.
            TestRegistry.Set(Common.IDSA_SETTINGS_KEY, "DownloadDirectory", service.Downloads);
            TestRegistry.Set(@"SOFTWARE\Microsoft\Net Framework Setup\NDP\v4\Client", "Release", 528040);
        }

        private static int RunHelper(string arguments)
        {
            // The helper runs directly, without the shell, and the call waits with no time limit
            // for its exit code.
            using (var process = Process.Start(new ProcessStartInfo("mono", $"\"{RunningService.HelperPath}\" {arguments}") { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// The whole log is read on every call, so Contains can also match lines from earlier
        /// facts. Where that matters, a fact cuts the log at a length it noted before.
        /// </summary>
        private string HelperLog => File.ReadAllText(Path.Combine(_service.Logs, "ServiceHelper.log"));

        /// <summary>
        /// When no installer has run yet this gives an empty array, so its length still serves as a
        /// baseline.
        /// </summary>
        private string[] InstallerRecord => File.Exists(Path.Combine(_service.Records, "installer.log")) ? File.ReadAllLines(Path.Combine(_service.Records, "installer.log")) : new string[0];

        private static JArray WaitFor(string progress, string session, string list, int[] ids)
        {
            JArray items = null;
            // The list is fetched again on each poll. The wait ends once each listed record among
            // `ids` has a Status of 2 or more. The last array read is returned, so callers read
            // the final statuses without another request.
            FlowTests.WaitUntil(() => (items = (JArray)JObject.Parse(RunningService.Rest("GET", $"v1/{progress}?sessionid={session}").Item2)[list])
                .Where(i => ids.Contains((int)i["Id"])).All(i => (int)i["Status"] >= 2));
            return items;
        }

        /// <summary>
        /// Single throws if the id is missing from the list or appears twice.
        /// </summary>
        private static int Status(JArray items, int id) => (int)items.Single(i => (int)i["Id"] == id)["Status"];

        [Fact]
        public void ResolveSetsTheUsersDownloadsFolderForTheSession()
        {
            // With the setting emptied, the session falls back to the Downloads folder under
            // Records, with the product's folder inside it. A download of 103 must land there.
            TestRegistry.Delete(Common.IDSA_SETTINGS_KEY + @"\DownloadDirectory");
            TestRegistry.Set(Common.IDSA_SETTINGS_KEY, "DownloadDirectory", "");
            var session = (string)RunningService.Detect()["sessionId"];
            var folder = Path.Combine(_service.Records, "Downloads", "Intel Driver and Support Assistant");
            Assert.Equal(folder, DSARestService.SessionsContainer.GetInstance().Sessions[ulong.Parse(session)].SessionData.SessionDownloadDirectory);
            RunningService.Rest("POST", "v1/download", $"{{\"sessionId\":{session},\"ids\":[103]}}");
            WaitFor("download/progress", session, "Downloads", new[] { 103 });
            Assert.True(File.Exists(Path.Combine(folder, "bt_driver.exe")));

            // The resolve command needs a number as its argument; "abc" makes the helper log the
            // parse failure and exit with the error code.
            Assert.Equal(ERROR_EXIT_CODE, RunHelper("resolve abc"));
            Assert.Contains("ResolveDownloadDirectory: Failed to parse abc", HelperLog);
        }

        [Fact]
        public void InstallRunsEachPackageByItsKind()
        {
            var session = (string)RunningService.Detect()["sessionId"];
            RunningService.Rest("POST", "v1/download", $"{{\"sessionId\":{session},\"ids\":[101,102,103]}}");
            WaitFor("download/progress", session, "Downloads", new[] { 101, 102, 103 });
            // bt_driver.exe is changed after its download finishes, so record 103 fails its size
            // check at install time and no installer starts for it.
            File.AppendAllText(Path.Combine(_service.SessionDownloads, "bt_driver.exe"), "changed after download");

            var before = InstallerRecord.Length;
            Assert.Equal(200, RunningService.Rest("POST", "v1/install", $"{{\"sessionId\":{session},\"ids\":[101,102,103]}}").Item1);
            var installs = WaitFor("install/progress", session, "Installs", new[] { 101, 102, 103 });
            // Records 101 and 102 end with status 2, and 103 with status 4.
            Assert.Equal(2, Status(installs, 101));
            Assert.Equal(2, Status(installs, 102));
            Assert.Equal(4, Status(installs, 103));
            var record = InstallerRecord.Skip(before).Select(l => l.Split('\t')).ToList();
            Assert.Equal(2, record.Count);
            // The two package kinds start differently. Record 101's installer runs in the session
            // folder with "-s -overwrite". Record 102's runs in its wifi_driver subfolder with
            // "-q".
            Assert.Equal(new[] { _service.SessionDownloads, "-s -overwrite" }, record[0].Skip(1));
            Assert.Equal(new[] { Path.Combine(_service.SessionDownloads, "wifi_driver"), "-q" }, record[1].Skip(1));
            Assert.Contains("Wrong file size for 103", HelperLog);

            Assert.Equal(200, RunningService.Rest("POST", "v1/install", $"{{\"sessionId\":{session},\"ids\":[101,102]}}").Item1);
            // Cancelling all installs right after the request leaves 102 at status 5, and only one
            // more installer start is recorded.
            Assert.Equal(200, RunningService.Rest("POST", "v1/install/cancel", $"{{\"sessionId\":{session},\"id\":-1}}").Item1);
            installs = WaitFor("install/progress", session, "Installs", new[] { 101, 102 });
            Assert.Equal(5, Status(installs, 102));
            Assert.Equal(before + 3, InstallerRecord.Length);

            // A record with no hash is not run unchecked.
            DSARestService.SessionsContainer.GetInstance().Sessions[ulong.Parse(session)].SessionData.DetectionResult.AvailableSoftware.Find(s => s.RecordId == 101).FileHash = null;
            // Once its FileHash is cleared, 101 ends with status 4 and a hash error, and no
            // installer start is added.
            Assert.Equal(200, RunningService.Rest("POST", "v1/install", $"{{\"sessionId\":{session},\"ids\":[101]}}").Item1);
            Assert.Equal(4, Status(WaitFor("install/progress", session, "Installs", new[] { 101 }), 101));
            Assert.Contains("Wrong file hash for 101", HelperLog);
            Assert.Equal(before + 3, InstallerRecord.Length);
        }

        [Fact]
        public void CommandsThatNeedWindowsLogTheirFailure()
        {
            // Each command that needs Windows exits with the error code and logs a failure, and so
            // does an unknown command.
            Assert.Equal(ERROR_EXIT_CODE, RunHelper("installstartup"));
            Assert.Contains("InstallStartup: Failed", HelperLog);
            Assert.Equal(ERROR_EXIT_CODE, RunHelper("stoptray"));
            Assert.Contains("Failed to stop tray", HelperLog);
            Assert.Equal(ERROR_EXIT_CODE, RunHelper("nosuchcommand"));
            Assert.Contains("Invalid command nosuchcommand", HelperLog);
            Assert.Equal(ERROR_EXIT_CODE, RunHelper("install 1"));
            Assert.Contains("Install: Failed for 1", HelperLog);
            TestRegistry.Set(@"SOFTWARE\Microsoft\Net Framework Setup\NDP\v4\Client", "Release", 394801);
            // The log is cut at its current length so only this run's lines are searched. With
            // Release changed, the helper logs its arguments but never reaches
            // ResolveDownloadDirectory. The constructor restores the value for the next fact.
            var logged = HelperLog.Length;
            Assert.Equal(ERROR_EXIT_CODE, RunHelper("resolve 1"));
            Assert.Contains("with arguments: resolve 1", HelperLog.Substring(logged));
            Assert.DoesNotContain("ResolveDownloadDirectory", HelperLog.Substring(logged));
        }

        [Fact]
        public void InstallationHelperFindsAndStartsByKind()
        {
            var folder = TestCloud.NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "a.inf"), "[Devices]\n%other% = Install, PCI\\VEN_8086&DEV_1111\n");
            File.WriteAllText(Path.Combine(folder, "sub", "b.inf"), "[Devices]\n%wifi% = Install, PCI\\VEN_8086&DEV_A0F0&SUBSYS_00748086\n");
            File.WriteAllText(Path.Combine(folder, "c.inf"), "[Devices]\n%wifi% = Install, PCI\\VEN_8086&DEV_A0F0\n");
            var helper = new InstallationHelper();
            // The search goes into subfolders and matches entries as prefixes of the device id, so
            // the trailing REV_20 doesn't matter. For this SUBSYS, b.inf with the SUBSYS entry
            // wins over c.inf. With another SUBSYS, c.inf is found, a.inf's different device never
            // matches, and another vendor gives null.
            Assert.Equal(Path.Combine(folder, "sub", "b.inf"), helper.FindInfInDirectory(folder, @"PCI\VEN_8086&DEV_A0F0&SUBSYS_00748086&REV_20"));
            Assert.Equal(Path.Combine(folder, "c.inf"), helper.FindInfInDirectory(folder, @"PCI\VEN_8086&DEV_A0F0&SUBSYS_99999999&REV_20"));
            Assert.Null(helper.FindInfInDirectory(folder, @"PCI\VEN_10EC&DEV_8168"));

            File.WriteAllText(Path.Combine(folder, "driver.msi"), "msi");
            Assert.Equal(Path.Combine(folder, "driver.msi"), helper.FindMsisInDirectory(folder));
            // StartMsi returns the installer's exit code and gives the log path it passes to /l*v.
            Assert.Equal(0, helper.StartMsi(helper.FindMsisInDirectory(folder), folder, out var log));
            Assert.Equal(0, helper.InstallInf(Path.Combine(folder, "c.inf")));
            var record = InstallerRecord;
            // Only the last two lines are checked, because other facts append to the same record.
            Assert.EndsWith($"msiexec /i {folder}/driver.msi /qn /norestart /l*v {log}", record[record.Length - 2]);
            Assert.EndsWith($"pnputil /add-driver {folder}/c.inf /install", record[record.Length - 1]);
        }
    }
}
