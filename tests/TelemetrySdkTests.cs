/*
 * Tests the telemetry SDK against TestCloud servers and, in one case, a small HttpListener server
 * built in the test. Init creates a Telemetry from a config with its own new store folder and
 * keeps each non-null instance, so the class's Dispose closes them after the test. xUnit creates a
 * new class instance per test, so the list holds only that test's telemetry. Tests cover
 * initialization with and without a policy, naming rules, attachments and their encodings, split
 * and retried uploads, the offline store and its later upload, policy expiration and selectors,
 * and flushing on dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Intel;
using Xunit;

namespace Tests
{
    public sealed class TelemetrySdkTests : IDisposable
    {
        private readonly List<Telemetry> _initialized = new List<Telemetry>();

        /// <summary>
        /// Each call makes a new StoreFolder, so stored files from different tests never mix;
        /// callers pass a policy address with a {0} placeholder.
        /// </summary>
        private static TelemetryConfig Config(string policyUrl, string appVersion = "1.0.0") => new TelemetryConfig
        {
            TelemetryId = "5a0c1d2e-3f40-4152-8637-48596a7b8c9d",
            AppName = "SdkTests",
            AppVersion = appVersion,
            StoreFolder = TestCloud.NewFolder(),
            PolicyUrl = policyUrl
        };

        /// <summary>
        /// InitializeAsync returns null for an unusable config; such a result is not kept for
        /// disposal.
        /// </summary>
        private Telemetry Init(TelemetryConfig config)
        {
            var telemetry = Telemetry.InitializeAsync(config).GetAwaiter().GetResult();
            if (telemetry != null)
            {
                _initialized.Add(telemetry);
            }
            return telemetry;
        }

        // Each telemetry is flushed and closed while the test host runs: left to its finalizer, the flush at exit can hang the host.
        public void Dispose() => _initialized.ForEach(telemetry => telemetry.Dispose());

        /// <summary>
        /// The store lies under StoreFolder/AppName; counting its JSON files at any depth shows
        /// what waits for upload.
        /// </summary>
        private static string[] StoreFiles(TelemetryConfig config) =>
            Directory.GetFiles(Path.Combine(config.StoreFolder, config.AppName), "*.json", SearchOption.AllDirectories);

        [Fact]
        public void InitializeLoadsPolicyOrComesUpOffline()
        {
            using (var cloud = new TestCloud())
            {
                var telemetry = Init(Config(cloud.PolicyUrl));
                Assert.True(telemetry.IsInitialized);
            }
            // Nothing listens on a free port, so no policy loads, yet the telemetry still comes up
            // initialized.
            var offline = Init(Config($"http://127.0.0.1:{TestCloud.FreePort()}/telemetry-policy/{{0}}/policy.json"));
            Assert.True(offline.IsInitialized);
            // A config with no id and no policy address gives null.
            Assert.Null(Init(new TelemetryConfig { AppName = "x", AppVersion = "1" }));
        }

        [Fact]
        public void EventsOfDefaultAndNamedSessionsReachTheCollector()
        {
            using (var cloud = new TestCloud())
            {
                var telemetry = Init(Config(cloud.PolicyUrl));
                Assert.True(telemetry.RecordEvent("DefaultEvent", 2, 3.5));
                var session = telemetry.CreateSession("NamedSession", new Dictionary<string, string> { { "k", "v" } });
                Assert.True(session.RecordEvent("SessionEvent"));
                session.EndSession();
                // Once the session has ended, its RecordEvent returns false; ending it also sends
                // an "end" entry.
                Assert.False(session.RecordEvent("AfterEnd"));
                Assert.True(telemetry.FlushAsync(false).GetAwaiter().GetResult());
                var received = cloud.ReceivedTelemetry();
                Assert.Contains("\"DefaultEvent\"", received);
                Assert.Contains("\"NamedSession\"", received);
                Assert.Contains("\"SessionEvent\"", received);
                Assert.Contains("\"end\"", received);
            }
        }

        [Fact]
        public void EntryNamesFollowTheRules()
        {
            var telemetry = Init(Config($"http://127.0.0.1:{TestCloud.FreePort()}/telemetry-policy/{{0}}/policy.json"));
            // Letters, digits, underscore, dot and hyphen pass. A space, a leading digit, 129
            // characters or a zero count are refused, and CreateSession returns null for an
            // invalid name.
            Assert.True(telemetry.RecordEvent("Good_Name.v-2"));
            Assert.False(telemetry.RecordEvent("bad name"));
            Assert.False(telemetry.RecordEvent("1StartsWithDigit"));
            Assert.False(telemetry.RecordEvent(new string('a', 129)));
            Assert.False(telemetry.RecordEvent("ZeroCount", 0));
            Assert.Null(telemetry.CreateSession("bad/name"));
        }

        [Theory]
        [InlineData("gzip")]
        [InlineData("zlib")]
        [InlineData(null)]
        public void AttachmentsAreUploadedWithTheirEncoding(string encoding)
        {
            using (var cloud = new TestCloud())
            {
                var telemetry = Init(Config(cloud.PolicyUrl));
                var text = string.Concat(Enumerable.Repeat("attached text ", 50));
                var file = Path.Combine(TestCloud.NewFolder(), "report.log");
                File.WriteAllText(file, text);
                // The encoding travels in the attachment's segments; with none, the upload is
                // checked as the raw file.
                var segments = encoding == null ? null : new Dictionary<string, string> { { Telemetry.Attachment_Dictionary_Key_ContentEncoding, encoding } };
                string fileGuid = null, bufferGuid = null;
                // The null guid is filled in by the call and names the uploaded file, which keeps
                // the source's .log extension.
                Assert.True(telemetry.AttachFile(ref fileGuid, "LogFile", file, segments));
                Assert.True(telemetry.Attach(ref bufferGuid, "Buffer", new byte[] { 7, 8, 9 }));
                Assert.True(telemetry.FlushAsync(false).GetAwaiter().GetResult());

                var uploaded = File.ReadAllBytes(Path.Combine(cloud.Received("attachments"), fileGuid + ".log"));
                Assert.Equal(text, Encoding.UTF8.GetString(Decode(uploaded, encoding)));
                // The buffer's extension is not fixed, so any guid.* file that is not the
                // .meta.json file is taken, and Single demands exactly one.
                Assert.Equal(new byte[] { 7, 8, 9 }, File.ReadAllBytes(Directory.GetFiles(cloud.Received("attachments"), bufferGuid + ".*").Single(f => !f.EndsWith(".meta.json"))));
            }
        }

        /// <summary>
        /// gzip is read with GZipStream. For zlib, the 2-byte header and 4-byte Adler-32 trailer
        /// are cut off and the raw deflate body between them is inflated: a 100-byte upload gives
        /// bytes 2 to 97.
        /// </summary>
        private static byte[] Decode(byte[] data, string encoding)
        {
            if (encoding == null)
            {
                return data;
            }
            var stream = encoding == "gzip" ? (Stream)new GZipStream(new MemoryStream(data), CompressionMode.Decompress)
                                            : new DeflateStream(new MemoryStream(data, 2, data.Length - 6), CompressionMode.Decompress);
            var output = new MemoryStream();
            stream.CopyTo(output);
            return output.ToArray();
        }

        [Fact]
        public void LargeAttachmentIsSplitIntoPartsAndCompleted()
        {
            using (var cloud = new TestCloud())
            {
                var telemetry = Init(Config(cloud.PolicyUrl));
                // The size is 11 MiB plus 3 bytes; the seed 1 makes the content the same on every
                // run.
                var data = new byte[11 * 1024 * 1024 + 3];
                new Random(1).NextBytes(data);
                var file = Path.Combine(TestCloud.NewFolder(), "dump.bin");
                File.WriteAllBytes(file, data);
                string guid = null;
                Assert.True(telemetry.AttachFile(ref guid, "Dump", file));
                Assert.True(telemetry.FlushAsync(false).GetAwaiter().GetResult());
                // Two requests with a part parameter show the split; the reassembled file must
                // equal the data byte for byte.
                Assert.Equal(2, File.ReadAllLines(Path.Combine(cloud.Data, "received", "requests.log")).Count(l => l.Contains("?part=")));
                Assert.Equal(data, File.ReadAllBytes(Path.Combine(cloud.Received("attachments"), guid + ".bin")));
            }
        }

        [Fact]
        public void FlushWithoutCollectorStoresAndALaterFlushUploadsTheStore()
        {
            // Nothing listens on this port, yet the flush returns true and leaves two store files,
            // one for the event and one for the attachment.
            var port = TestCloud.FreePort();
            var config = Config($"http://127.0.0.1:{port}/telemetry-policy/{{0}}/policy.json");
            var telemetry = Init(config);
            telemetry.RecordEvent("StoredEvent");
            string guid = null;
            telemetry.Attach(ref guid, "StoredBuffer", new byte[] { 1, 2 });
            Assert.True(telemetry.FlushAsync(true).GetAwaiter().GetResult());
            Assert.Equal(2, StoreFiles(config).Length);

            using (var cloud = new TestCloud())
            {
                // The same config object is changed; the test relies on the next flush reading the
                // new policy address, uploading both stored items and emptying the store.
                config.PolicyUrl = cloud.PolicyUrl;
                Assert.True(telemetry.FlushAsync(true).GetAwaiter().GetResult());
                Assert.Contains("\"StoredEvent\"", cloud.ReceivedTelemetry());
                Assert.Single(Directory.GetFiles(cloud.Received("attachments"), guid + ".*"), f => !f.EndsWith(".meta.json"));
                Assert.Empty(StoreFiles(config));
            }
        }

        [Fact]
        public void ExpiredPolicyKeepsDataInTheStore()
        {
            using (var cloud = new TestCloud())
            {
                // The expiration of 7 is set to 0; the flush still returns true, but nothing
                // reaches the collector and the store keeps the event.
                File.WriteAllText(Path.Combine(cloud.Data, "policy.json"), File.ReadAllText(Path.Combine(cloud.Data, "policy.json")).Replace("\"expiration\": 7", "\"expiration\": 0"));
                var config = Config(cloud.PolicyUrl);
                var telemetry = Init(config);
                telemetry.RecordEvent("Expired");
                Assert.True(telemetry.FlushAsync(true).GetAwaiter().GetResult());
                Assert.Empty(Directory.GetFiles(cloud.Received("telemetry")));
                Assert.NotEmpty(StoreFiles(config));
            }
        }

        [Theory]
        [InlineData("2.1.0", true)]
        [InlineData("1.0.0", false)]
        public void SelectorEntryOverridesTheBaseEntry(string appVersion, bool uploaded)
        {
            using (var cloud = new TestCloud())
            {
                var policy = File.ReadAllText(Path.Combine(cloud.Data, "policy.json"));
                // The base entry names an authority the policy does not hold; a selector matching app version 2.x restores the collector.
                policy = policy.Replace("\"v1\": { \"data\": { \"authority\": \"cloud\"", "\"v1\": { \"data\": { \"authority\": \"nowhere\"")
                               .Replace("\"policies\": [", "\"policies\": [ { \"selector\": [ \"^2\\\\.\" ], \"v1\": { \"data\": { \"authority\": \"cloud\", \"resource\": \"/v1/data\" } } },");
                File.WriteAllText(Path.Combine(cloud.Data, "policy.json"), policy);
                var telemetry = Init(Config(cloud.PolicyUrl, appVersion));
                telemetry.RecordEvent("Selected");
                Assert.Equal(uploaded, telemetry.FlushAsync(true).GetAwaiter().GetResult());
                Assert.Equal(uploaded, cloud.ReceivedTelemetry().Contains("\"Selected\""));
            }
        }

        [Fact]
        public void AFailedFlushOffersEachAttachmentOnceAgain()
        {
            using (var cloud = new TestCloud())
            {
                // The collector refuses the events, so each flush fails and keeps everything for the next one.
                var policy = Path.Combine(cloud.Data, "policy.json");
                File.WriteAllText(policy, File.ReadAllText(policy).Replace("\"/v1/data\"", "\"/v1/refused\""));
                using var telemetry = Init(Config(cloud.PolicyUrl));
                string defaultGuid = null, sessionGuid = null;
                telemetry.Attach(ref defaultGuid, "DefaultBuffer", new byte[] { 1 });
                var session = telemetry.CreateSession("Named");
                session.Attach(ref sessionGuid, "SessionBuffer", new byte[] { 2 });
                session.EndSession();
                // Each failed flush sends each attachment once, so two flushes give two PUTs per
                // guid.
                Assert.False(telemetry.FlushAsync(false).GetAwaiter().GetResult());
                Assert.False(telemetry.FlushAsync(false).GetAwaiter().GetResult());
                var requests = File.ReadAllLines(Path.Combine(cloud.Data, "received", "requests.log"));
                Assert.Equal(2, requests.Count(l => l.Contains("PUT /upload/" + defaultGuid)));
                Assert.Equal(2, requests.Count(l => l.Contains("PUT /upload/" + sessionGuid)));
            }
        }

        /// <summary>
        /// A storage whose first PUT goes wrong in the given way: the chunk is sent again, and only a PUT it took counts.
        /// </summary>
        [Theory]
        [InlineData("refused")]
        [InlineData("wrong etag")]
        [InlineData("no etag")]
        public void AChunkThatWasNotTakenIsSentAgain(string firstPut)
        {
            var port = TestCloud.FreePort();
            var self = $"http://127.0.0.1:{port}";
            var puts = 0;
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(self + "/");
                listener.Start();
                new Thread(() =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext context;
                        // GetContext throws once the listener stops, which ends the thread.
                        try { context = listener.GetContext(); } catch (Exception) { return; }
                        var body = new MemoryStream();
                        // The body is read in full so its MD5 can be computed below.
                        context.Request.InputStream.CopyTo(body);
                        var path = context.Request.Url.AbsolutePath;
                        string answer = "{\"error\":false}";
                        if (path.EndsWith("policy.json"))
                        {
                            // The shipped policy with {self} replaced by this server's address.
                            answer = File.ReadAllText(Path.Combine(TestCloud.Root, "stubs", "Cloud", "data", "policy.json")).Replace("{self}", self);
                        }
                        else if (path == "/direct/s")
                        {
                            // The answer to the direct-upload request names /upload/p as the
                            // upload address.
                            answer = $"{{\"error\":false,\"bucket\":\"b\",\"path\":\"p\",\"expires\":1,\"url\":\"{self}/upload/p\"}}";
                        }
                        else if (path == "/upload/p" && Interlocked.Increment(ref puts) == 1)
                        {
                            context.Response.StatusCode = firstPut == "refused" ? 500 : 200;
                            if (firstPut == "wrong etag")
                            {
                                context.Response.AddHeader("ETag", "\"0\"");
                            }
                        }
                        else if (path == "/upload/p")
                        {
                            // A good PUT answers with the quoted lowercase hex MD5 of the received
                            // body as its ETag.
                            context.Response.AddHeader("ETag", "\"" + string.Concat(MD5.Create().ComputeHash(body.ToArray()).Select(b => b.ToString("x2"))) + "\"");
                        }
                        var bytes = Encoding.UTF8.GetBytes(answer);
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                }) { IsBackground = true }.Start();

                using (var telemetry = Init(Config(self + "/telemetry-policy/{0}/policy.json")))
                {
                    string guid = null;
                    telemetry.Attach(ref guid, "Buffer", new byte[] { 1, 2, 3 });
                    Assert.True(telemetry.FlushAsync(false).GetAwaiter().GetResult());
                    // Two PUTs: the one that went wrong and a single resend that was taken.
                    Assert.Equal(2, puts);
                }
            }
        }

        [Fact]
        public void DisposeFlushesAllSessions()
        {
            using (var cloud = new TestCloud())
            {
                var telemetry = Init(Config(cloud.PolicyUrl));
                telemetry.CreateSession("StillOpen").RecordEvent("OpenSessionEvent");
                // Disposed on a thread whose context runs nothing posted to it, as a busy UI thread.
                var thread = new Thread(() =>
                {
                    // BlockedContext drops every posted callback. If Dispose waited on work posted
                    // to this context, it would never finish, and the join below would fail after
                    // 30 seconds.
                    SynchronizationContext.SetSynchronizationContext(new BlockedContext());
                    telemetry.Dispose();
                });
                thread.Start();
                Assert.True(thread.Join(TimeSpan.FromSeconds(30)));
                // After Dispose the telemetry is no longer initialized, and the still-open
                // session's event has been uploaded.
                Assert.False(telemetry.IsInitialized);
                Assert.Contains("\"OpenSessionEvent\"", cloud.ReceivedTelemetry());
            }
        }

        private class BlockedContext : SynchronizationContext
        {
            /// <summary>
            /// Discards the callback, so nothing posted to this context ever runs.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
            }
        }
    }
}
