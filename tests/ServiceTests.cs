/*
 * Runs the service inside the test process and checks its loopback REST API and its client from
 * end to end. RunningService is an xUnit collection fixture. Its constructor points PATH, HOME and
 * two record variables at test folders, writes registry settings, then invokes the service's
 * non-public OnStartTask by reflection; its Dispose calls OnStop and disposes the current Cloud.
 * Every test in the "Service" collection shares that one running service. The ServiceTests
 * constructor clears the available-updates key before each test. Tests talk to the service through
 * Rest, which returns status and body, and through Detect, which runs a scan and parses its JSON.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using DSACommunicationServiceProxy;
using DSASharedCore;
using DSASharedCore.Controllers;
using DSASharedCore.Controllers.Computer;
using DSASharedCore.Helpers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// DSAService started as mono-service starts it (OnStart's work), on the Machine and the Cloud stand-ins.
    /// </summary>
    public sealed class RunningService : IDisposable
    {
        /// <summary>
        /// Settable so a test can dispose the cloud and put a fresh one on the same port; Dispose
        /// closes whichever instance is current.
        /// </summary>
        public TestCloud Cloud { get; set; } = new TestCloud(TestCloud.ConfiguredPort);
        /// <summary>
        /// The string LoadMachine returns is used as the folder that holds Service.log.
        /// </summary>
        public string Logs { get; } = TestRegistry.LoadMachine();
        /// <summary>
        /// Written to the DownloadDirectory setting below; SessionDownloads is a subfolder of it.
        /// </summary>
        public string Downloads { get; } = TestCloud.NewFolder();
        /// <summary>
        /// The instance whose non-public methods Call invokes.
        /// </summary>
        private readonly DSAService.Service _service = new DSAService.Service();

        /// <summary>
        /// What the stand-ins of stubs/bin and stubs/Installer record, and the user's home (with its Downloads folder).
        /// </summary>
        public string Records { get; } = TestCloud.NewFolder();

        /// <summary>
        /// Environment and registry are set before OnStartTask runs, so they are in place from the
        /// service's first action.
        /// </summary>
        public RunningService()
        {
            // Prepends stubs/bin with a ':' separator, the Unix path-list form, so programs there
            // are found before any of the same name later in PATH.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(TestCloud.Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("DSA_INSTALLER_RECORD", Path.Combine(Records, "installer.log"));
            Environment.SetEnvironmentVariable("DSA_BROWSER_RECORD", Path.Combine(Records, "browser.log"));
            // HOME points at Records, so the user's home, and the Downloads folder under it, live
            // in this run's own folder.
            Environment.SetEnvironmentVariable("HOME", Records);
            DSAServiceCore.DsaApp.ServiceHelper.HelperPath = HelperPath;
            TestRegistry.Set(Common.IDSA_SETTINGS_KEY, "AutoCheckScanFrequency", "Never");
            TestRegistry.Set(Common.IDSA_SETTINGS_KEY, "DownloadDirectory", Downloads);
            ((Task)Call("OnStartTask")).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The folder where a session's downloaded files are expected, such as wifi_driver.zip in
        /// the download test.
        /// </summary>
        public string SessionDownloads => Path.Combine(Downloads, "Intel Driver and Support Assistant");

        public static string HelperPath => Path.Combine(TestCloud.Root, "build", "DSAServiceHelper.exe");

        /// <summary>
        /// Blocks on each async call and uses a new HttpClient per request. A non-success status
        /// does not throw; it is returned with the body, so tests can assert 400, 403 or 405. A
        /// null origin leaves the Origin header out, which the ping test expects to be refused with
        /// 403.
        /// </summary>
        public static (int, string) Rest(string method, string path, string body = null, string origin = "https://www.intel.com")
        {
            using (var client = new HttpClient())
            using (var request = new HttpRequestMessage(new HttpMethod(method), "http://127.0.0.1:28385/intel/" + path))
            {
                request.Headers.Add("User-Agent", "Mozilla/5.0 (X11; Linux x86_64) Tests");
                if (origin != null)
                {
                    request.Headers.Add("Origin", origin);
                }
                if (body != null)
                {
                    request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                }
                // GetAwaiter().GetResult() rethrows a failed send's own exception instead of an
                // AggregateException.
                var response = client.SendAsync(request).GetAwaiter().GetResult();
                return ((int)response.StatusCode, response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }
        }

        /// <summary>
        /// The 200 assertion stops the calling test here when a scan fails; the parsed body carries
        /// sessionId, isRestart, Devices and Inventory.
        /// </summary>
        public static JObject Detect()
        {
            var (status, body) = Rest("GET", "v1/detect/getproductsanddownloads?language=en&country=us");
            Assert.Equal(200, status);
            return JObject.Parse(body);
        }

        /// <summary>
        /// Finds only non-public instance methods and passes no arguments. A missing name makes
        /// GetMethod return null and the Invoke call throw; an exception inside the method arrives
        /// wrapped in a TargetInvocationException.
        /// </summary>
        private object Call(string method) => typeof(DSAService.Service).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_service, new object[0]);

        public void Dispose()
        {
            // OnStop runs before the cloud closes, while the service can still reach it.
            Call("OnStop");
            Cloud.Dispose();
        }
    }

    /// <summary>
    /// Binds the name "Service" to the fixture: xUnit builds one RunningService for the collection
    /// and disposes it after its last test.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<RunningService>
    {
    }

    [Collection("Service")]
    public class ServiceTests
    {
        private readonly RunningService _service;

        public ServiceTests(RunningService service)
        {
            _service = service;
            // Recorded hashes from the restart test would otherwise make the next Detect report a
            // restart.
            TestRegistry.Delete(Common.IDSA_AVAILABLE_UPDATES_KEY);
        }

        private static (int, string) Rest(string method, string path, string body = null, string origin = "https://www.intel.com") => RunningService.Rest(method, path, body, origin);

        [Fact]
        public void RestApiAnswersPingAndRefusesBadCalls()
        {
            // test.png is answered without an Origin header; the v1 calls below need the default
            // origin.
            Assert.Equal(200, Rest("GET", "test.png", origin: null).Item1);
            // The answer doubles the id: 21 comes back as 42. A missing or non-numeric id gives
            // 400, a wrong method or unknown v1 route 405, another version 404, OPTIONS 200, and a
            // missing or foreign Origin 403.
            Assert.Equal((200, "{\"id\":42}"), Rest("GET", "v1/ping?id=21"));
            Assert.Equal(400, Rest("GET", "v1/ping").Item1);
            Assert.Equal(400, Rest("GET", "v1/ping?id=x").Item1);
            Assert.Equal(405, Rest("POST", "v1/ping?id=1").Item1);
            Assert.Equal(405, Rest("GET", "v1/nothing").Item1);
            Assert.Equal(404, Rest("GET", "v2/ping?id=1").Item1);
            Assert.Equal(200, Rest("OPTIONS", "v1/ping").Item1);
            Assert.Equal(403, Rest("GET", "v1/ping?id=1", origin: null).Item1);
            Assert.Equal(403, Rest("GET", "v1/ping?id=1", origin: "https://www.example.com").Item1);

            // Each answer is complete: an HTTP/1.0 client reads it to the closed connection.
            foreach (var path in new[] { "test.png", "v1/ping?id=1" })
            {
                // The 5000 ms receive timeout makes ReadToEnd fail instead of hanging if the
                // server leaves the connection open.
                using (var tcp = new TcpClient("127.0.0.1", 28385) { ReceiveTimeout = 5000 })
                {
                    var request = Encoding.ASCII.GetBytes($"GET /intel/{path} HTTP/1.0\r\nOrigin: https://www.intel.com\r\nUser-Agent: Tests\r\n\r\n");
                    tcp.GetStream().Write(request, 0, request.Length);
                    // The status line reads HTTP/1.1 even though the request was HTTP/1.0.
                    Assert.StartsWith("HTTP/1.1 200", new StreamReader(tcp.GetStream()).ReadToEnd());
                }
            }
        }

        [Fact]
        public void DetectReturnsTheSessionDevicesAndInventory()
        {
            var result = RunningService.Detect();
            // sessionId arrives as a JSON string; parsed to ulong, it must be a key in the session
            // container the service uses in this same process.
            Assert.Contains(ulong.Parse((string)result["sessionId"]), DSARestService.SessionsContainer.GetInstance().Sessions.Keys);
            Assert.False((bool)result["isRestart"]);
            // ToDictionary throws on a duplicate Id, so this also checks that ids are unique.
            var devices = result["Devices"].ToDictionary(d => (int)d["Id"]);
            Assert.Equal(new[] { 101, 102, 103 }, devices.Keys.OrderBy(k => k));
            Assert.True((bool)devices[101]["UpdatedDriver"]["IsUpdate"]);
            Assert.Equal("30.0.101.1191", (string)devices[101]["CurrentDriverVersion"]);
            Assert.Equal("Graphics", (string)devices[101]["Category"]);
            Assert.Equal("System", (string)result["Inventory"]["Name"]);
            // Without a country parameter the request is refused with 400.
            Assert.Equal(400, Rest("GET", "v1/detect/getproductsanddownloads?language=en").Item1);
        }

        [Fact]
        public void DetectWithoutTheBackendFailsAndLeavesNoSession()
        {
            var sessions = DSARestService.SessionsContainer.GetInstance().Sessions.Count;
            // With the cloud gone, the scan must fail with 500, add no session and log "failed: No
            // internet".
            _service.Cloud.Dispose();
            try
            {
                Assert.Equal(500, Rest("GET", "v1/detect/getproductsanddownloads?language=en&country=us").Item1);
                Assert.Equal(sessions, DSARestService.SessionsContainer.GetInstance().Sessions.Count);
                Assert.Contains("failed: No internet", File.ReadAllText(Path.Combine(_service.Logs, "Service.log")));
            }
            finally
            {
                // Restored in finally, so later tests and the fixture's Dispose find a running
                // cloud even when an assertion above fails.
                _service.Cloud = new TestCloud(TestCloud.ConfiguredPort);
            }
        }

        [Fact]
        public void DownloadsOfASessionCompleteAndCanBeCancelled()
        {
            var session = (string)RunningService.Detect()["sessionId"];
            // Doubled braces in the interpolated string give literal JSON braces; the session id
            // is sent as an unquoted number.
            Assert.Equal((200, "{}"), Rest("POST", "v1/download", $"{{\"sessionId\":{session},\"ids\":[101,102]}}"));
            JArray downloads = null;
            // Each poll reassigns downloads, so once every entry reports Status 2 it holds the
            // last answer, checked for two entries below.
            FlowTests.WaitUntil(() => (downloads = (JArray)JObject.Parse(Rest("GET", $"v1/download/progress?sessionid={session}").Item2)["Downloads"]).All(d => (int)d["Status"] == 2));
            Assert.Equal(2, downloads.Count);
            Assert.True(File.Exists(Path.Combine(_service.SessionDownloads, "wifi_driver.zip")));
            // An id of -1 is accepted, while an unknown id such as 999 is refused below.
            Assert.Equal(200, Rest("POST", "v1/download/cancel", $"{{\"sessionId\":{session},\"id\":-1}}").Item1);

            // Session 1, device 999, a missing body and a GET are each refused.
            Assert.Equal(400, Rest("POST", "v1/download", "{\"sessionId\":1,\"ids\":[101]}").Item1);
            Assert.Equal(400, Rest("POST", "v1/download", $"{{\"sessionId\":{session},\"ids\":[999]}}").Item1);
            Assert.Equal(400, Rest("POST", "v1/download").Item1);
            Assert.Equal(405, Rest("GET", "v1/download").Item1);
            Assert.Equal(400, Rest("GET", "v1/download/progress?sessionid=abc").Item1);
            Assert.Equal(400, Rest("POST", "v1/download/cancel", $"{{\"sessionId\":{session},\"id\":999}}").Item1);
            Assert.Equal(400, Rest("POST", "v1/install", "{\"sessionId\":1,\"ids\":[101]}").Item1);
            Assert.Equal(400, Rest("GET", "v1/install/progress?sessionid=1").Item1);
        }

        [Fact]
        public void ReportSaveReturnsTheReportHtml()
        {
            var session = (string)RunningService.Detect()["sessionId"];
            var (status, body) = Rest("POST", "v1/report/save", $"{{\"sessionId\":{session}}}");
            Assert.Equal(200, status);
            // The body is a JSON string; parsing it unescapes the HTML before the search.
            Assert.Contains("Gigabit Ethernet Controller", JToken.Parse(body).ToString());
            Assert.Equal(400, Rest("POST", "v1/report/save", "{\"sessionId\":5}").Item1);
        }

        [Fact]
        public void IsLatestComparesTheInstalledVersionWithTheCloudsLatest()
        {
            Assert.False((bool)JObject.Parse(Rest("GET", "v1/selfupdate/islatest").Item2)["IsLatest"]);
            TestRegistry.Set(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{6F1C1E5A-27B3-4B7E-9E0F-2D4C3B1A0F11}", "BundleVersion", "24.6.1.0");
            Assert.True((bool)JObject.Parse(Rest("GET", "v1/selfupdate/islatest").Item2)["IsLatest"]);
            TestRegistry.Set(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{6F1C1E5A-27B3-4B7E-9E0F-2D4C3B1A0F11}", "BundleVersion", "24.5.1.0");
        }

        [Fact]
        public void DsaServiceChangesSettingsAndGivesTheLastScan()
        {
            using (var client = new DsaClient())
            {
                // Settings are written through the client and read back with
                // SettingsReadController, so the test checks that they reach the store the reader
                // uses.
                client.SetConcurrentDownloadsSetting(4);
                client.SetSourceEnvironmentSetting(SourceEnvironment.Beta);
                client.SetAutoCheckScanFrequencySetting(AutoCheckScanFrequency.Never);
                client.SetLanguageSetting(LanguageSetting.fr);
                var settings = new SettingsReadController();
                Assert.Equal(4, settings.GetConcurrentDownloads());
                Assert.Equal(DSASharedCore.Models.SourceEnvironment.Beta, settings.GetSourceEnvironment());
                Assert.Equal(DSASharedCore.Models.LanguageSetting.fr, settings.GetLanguageSetting());
                // Puts the source environment back to Prod before the scan below.
                client.SetSourceEnvironmentSetting(SourceEnvironment.Prod);

                RunningService.Detect();
                var last = client.GetLastScanDetails();
                Assert.Equal(2, last.AvailableUpdates);
                Assert.True(last.UserInitiatedScan);
                // Ticks is read as a DateTime and compared with UtcNow, so the last scan must be
                // under a minute old.
                Assert.True(DateTime.UtcNow - new DateTime(last.Ticks) < TimeSpan.FromMinutes(1));
            }
        }

        [Fact]
        public void DetectTellsARestartFromTheRecordedInstallState()
        {
            var hashes = RunningService.Detect()["Devices"].ToDictionary(d => (int)d["Id"], d => d);
            // Entries under the available-updates key map a device id to the SHA hash of its
            // package file from the cloud's files folder.
            var graphicsHash = SecurityController.CalculateFileHash(Path.Combine(_service.Cloud.Data, "files", "gfx_driver.exe"));
            TestRegistry.Set(Common.IDSA_AVAILABLE_UPDATES_KEY, "101", graphicsHash);
            TestRegistry.Set(Common.IDSA_AVAILABLE_UPDATES_KEY, "103", SecurityController.CalculateFileHash(Path.Combine(_service.Cloud.Data, "files", "bt_driver.exe")));
            // The first Detect after the entries were written reports a restart with an unchanged
            // update list; the next Detect reports no restart, so the entries count for one scan
            // only.
            var restart = RunningService.Detect();
            Assert.True((bool)restart["isRestart"]);
            Assert.False((bool)restart["updateListChanged"]);
            Assert.False((bool)RunningService.Detect()["isRestart"]);

            // With only device 101 recorded, the restart answer reports the update list as
            // changed.
            TestRegistry.Set(Common.IDSA_AVAILABLE_UPDATES_KEY, "101", graphicsHash);
            restart = RunningService.Detect();
            Assert.True((bool)restart["isRestart"]);
            Assert.True((bool)restart["updateListChanged"]);
        }
    }
}
