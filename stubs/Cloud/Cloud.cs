// STAND-IN: the vendor's servers (telemetry policy, collector and attachment upload; the driver backend),
// which can't be had here. A small HttpListener console serving a data folder; it keeps what it receives
// under <data>/received. Start: mono Cloud.exe <port> <data folder> [bytes a second for package files]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Cloud
{
    public class CloudServer
    {
        private const long PartSize = 5 * 1024 * 1024;
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _data;
        private readonly string _received;
        public string Self { get; }
        /// <summary>
        /// Serves package files at this many bytes a second when above 0, as a slow network would.
        /// </summary>
        public int ThrottleBytesPerSecond { get; set; }

        public CloudServer(int port, string dataFolder)
        {
            Self = $"http://127.0.0.1:{port}";
            _data = Path.GetFullPath(dataFolder);
            _received = Path.Combine(_data, "received");
            _listener.Prefixes.Add(Self + "/");
        }

        public static void Main(string[] args)
        {
            var cloud = new CloudServer(int.Parse(args[0]), args[1]) { ThrottleBytesPerSecond = args.Length > 2 ? int.Parse(args[2]) : 0 };
            cloud.Start();
            Console.WriteLine($"Cloud stand-in on {cloud.Self}, data in {cloud._data}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            foreach (var folder in new[] { "telemetry", "attachments", "uploads" })
            {
                Directory.CreateDirectory(Path.Combine(_received, folder));
            }
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        var context = _listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Handle(context));
                    }
                    catch (Exception)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
            _listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                byte[] body;
                using (var memory = new MemoryStream())
                {
                    request.InputStream.CopyTo(memory);
                    body = memory.ToArray();
                }
                string path = request.Url.AbsolutePath;
                Log($"{request.HttpMethod} {request.Url.PathAndQuery}");
                if (!Route(request, response, path, body))
                {
                    Send(response, 404, "not found");
                }
            }
            catch (Exception e)
            {
                Log($"error: {e}");
                try
                {
                    Send(response, 500, e.Message);
                }
                catch (Exception)
                {
                    // The headers are out (a client that left mid-download): the response can only be dropped.
                    response.Abort();
                }
            }
        }

        private bool Route(HttpListenerRequest request, HttpListenerResponse response, string path, byte[] body)
        {
            if (path.StartsWith("/telemetry-policy/") && path.EndsWith("/policy.json"))
            {
                Send(response, 200, File.ReadAllText(Path.Combine(_data, "policy.json")).Replace("{self}", Self), "application/json");
                return true;
            }
            if (path == "/v1/data" || path.StartsWith("/direct/"))
            {
                if (!SignatureIsValid(request, body))
                {
                    Send(response, 401, "bad signature");
                    return true;
                }
                var json = JObject.Parse(Gunzip(body));
                switch (path)
                {
                    case "/v1/data":
                        File.WriteAllText(Path.Combine(_received, "telemetry", request.Headers["X-Intel-Telemetry-Pid"] + ".json"), json.ToString());
                        Send(response, 200, "{\"error\":false}", "application/json");
                        return true;
                    case "/direct/s":
                    case "/direct/m":
                        var attachment = json["attachment"];
                        string name = (string)attachment["g"] + (string.IsNullOrEmpty((string)attachment["e"]) ? "" : "." + (string)attachment["e"]);
                        File.WriteAllText(Path.Combine(_received, "attachments", (string)attachment["g"] + ".meta.json"), json.ToString());
                        var answer = new JObject { ["error"] = false, ["bucket"] = "received", ["path"] = name, ["expires"] = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() };
                        if (path == "/direct/s")
                        {
                            answer["url"] = $"{Self}/upload/{name}";
                        }
                        else
                        {
                            long parts = Math.Max(1, (long)attachment["sz"] / PartSize);
                            answer["id"] = Guid.NewGuid().ToString();
                            answer["urls"] = new JArray(Enumerable.Range(1, (int)parts).Select(i => $"{Self}/upload/{name}?part={i}"));
                        }
                        Send(response, 200, answer.ToString(), "application/json");
                        return true;
                    case "/direct/c":
                        string target = Path.Combine(_received, "attachments", Path.GetFileName((string)json["path"]));
                        var etags = json["parts"].Select(t => ((string)t).Trim('"')).ToList();
                        using (var output = File.Create(target))
                        {
                            for (int i = 1; i <= etags.Count; i++)
                            {
                                string part = Path.Combine(_received, "uploads", Path.GetFileName((string)json["path"]) + ".part" + i);
                                var partBytes = File.ReadAllBytes(part);
                                if (Md5(partBytes) != etags[i - 1])
                                {
                                    throw new InvalidDataException($"part {i} does not match its ETag");
                                }
                                output.Write(partBytes, 0, partBytes.Length);
                                File.Delete(part);
                            }
                        }
                        response.AddHeader("ETag", "\"" + Md5(etags.SelectMany(HexToBytes).ToArray()) + "-" + etags.Count + "\"");
                        Send(response, 200, "{\"error\":false}", "application/json");
                        return true;
                    case "/direct/a":
                        foreach (var part in Directory.GetFiles(Path.Combine(_received, "uploads"), Path.GetFileName((string)json["path"]) + ".part*"))
                        {
                            File.Delete(part);
                        }
                        Send(response, 200, "{\"error\":false}", "application/json");
                        return true;
                }
                return false;
            }
            if (path == "/generate_204")
            {
                Send(response, 204, "");
                return true;
            }
            var route = path.Trim('/').Split('/');
            if (route.Length == 2 && request.HttpMethod == "GET")
            {
                switch (route[1])
                {
                    case "version":
                        var version = JObject.Parse(File.ReadAllText(Path.Combine(_data, "version.json")))[route[0]];
                        if (version == null)
                        {
                            return false;
                        }
                        var installer = Package((string)version["file"]);
                        Send(response, 200, new JObject
                        {
                            ["VersionNumber"] = version["version"], ["DownloadUrl"] = installer["downloadUrl"],
                            ["DownloadSize"] = installer["fileSize"], ["DownloadHash"] = installer["fileHash"]
                        }.ToString(), "application/json");
                        return true;
                    case "catalog":
                        var catalog = JArray.Parse(File.ReadAllText(Path.Combine(_data, "catalog.json")));
                        foreach (JObject entry in catalog)
                        {
                            entry.Merge(Package((string)entry["file"]));
                        }
                        Send(response, 200, catalog.ToString(), "application/json");
                        return true;
                    case "oem":
                        Send(response, 200, File.ReadAllText(Path.Combine(_data, "oem.json")), "application/json");
                        return true;
                }
            }
            if (path.StartsWith("/files/"))
            {
                string file = Path.Combine(_data, "files", Path.GetFileName(Uri.UnescapeDataString(path)));
                if (!File.Exists(file))
                {
                    return false;
                }
                var bytes = File.ReadAllBytes(file);
                response.StatusCode = 200;
                response.ContentType = "application/octet-stream";
                response.ContentLength64 = bytes.Length;
                for (int offset = 0; offset < bytes.Length; offset += 1024)
                {
                    response.OutputStream.Write(bytes, offset, Math.Min(1024, bytes.Length - offset));
                    response.OutputStream.Flush();
                    if (ThrottleBytesPerSecond > 0)
                    {
                        Thread.Sleep(1024 * 1000 / ThrottleBytesPerSecond);
                    }
                }
                response.Close();
                return true;
            }
            if (path.StartsWith("/upload/") && request.HttpMethod == "PUT")
            {
                string name = Path.GetFileName(path);
                string part = request.QueryString["part"];
                string file = part == null ? Path.Combine(_received, "attachments", name) : Path.Combine(_received, "uploads", name + ".part" + part);
                File.WriteAllBytes(file, body);
                response.AddHeader("ETag", "\"" + Md5(body) + "\"");
                Send(response, 200, "");
                return true;
            }
            return false;
        }

        /// <summary>
        /// The SDK signs the gzipped body with HMAC-SHA256 keyed with post id + telemetry id + user agent.
        /// </summary>
        private static bool SignatureIsValid(HttpListenerRequest request, byte[] body)
        {
            string key = request.Headers["X-Intel-Telemetry-Pid"] + request.Headers["X-Intel-Telemetry-Tid"] + request.UserAgent;
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(body)) == request.Headers["X-Intel-Telemetry-Sig"];
            }
        }

        private static string Gunzip(byte[] body)
        {
            using (var gzip = new GZipStream(new MemoryStream(body), CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static string Md5(byte[] data)
        {
            using (var md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(data).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// The address, size and SHA-256 of a file the stand-in serves from data/files.
        /// </summary>
        private JObject Package(string file)
        {
            var bytes = File.ReadAllBytes(Path.Combine(_data, "files", file));
            using (var sha = SHA256.Create())
            {
                return new JObject
                {
                    ["downloadUrl"] = $"{Self}/files/{Uri.EscapeDataString(file)}",
                    ["fileSize"] = bytes.LongLength,
                    ["fileHash"] = string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2")))
                };
            }
        }

        private static IEnumerable<byte> HexToBytes(string hex) => Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16));

        private static void Send(HttpListenerResponse response, int status, string text, string contentType = "text/plain")
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private void Log(string line)
        {
            lock (_listener)
            {
                File.AppendAllText(Path.Combine(_received, "requests.log"), $"{DateTime.Now:O} {line}{Environment.NewLine}");
            }
        }
    }
}
