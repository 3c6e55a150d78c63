/*
 * Starts a CloudServer for tests on its own port, serving a private copy of the solution's
 * stubs/Cloud/data tree, and stops it on Dispose. The constructor copies the tree first and starts
 * the server after, so the server begins with every stub file in place. Root is found once, by
 * walking up from the run folder to the folder holding DSA.sln. Received and ReceivedTelemetry
 * read from the copy's received folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Cloud;

namespace Tests
{
    /// <summary>
    /// Starts the Cloud stand-in on a free port with a fresh copy of its data folder.
    /// </summary>
    public sealed class TestCloud : IDisposable
    {
        public static readonly string Root = FindRoot();
        /// <summary>
        /// The port tests/App.config points the programs' addresses at.
        /// </summary>
        public const int ConfiguredPort = 18390;
        public int Port { get; }
        public string Data { get; } = NewFolder();
        public string Self => $"http://127.0.0.1:{Port}";
        public string PolicyUrl => Self + "/telemetry-policy/{0}/policy.json";
        private readonly CloudServer _server;
        public CloudServer Server => _server;

        public TestCloud(int port = 0)
        {
            // A port of 0 asks for an unused port; any other value is used as given.
            Port = port == 0 ? FreePort() : port;
            foreach (var file in Directory.GetFiles(Path.Combine(Root, "stubs", "Cloud", "data"), "*", SearchOption.AllDirectories))
            {
                // Drops the source folder and its trailing separator, so data/files/a.exe is
                // copied to Data/files/a.exe.
                var target = Path.Combine(Data, file.Substring(Path.Combine(Root, "stubs", "Cloud", "data").Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            _server = new CloudServer(Port, Data);
            _server.Start();
        }

        public string Received(string folder) => Path.Combine(Data, "received", folder);

        /// <summary>
        /// Joins every telemetry file's text with no separator, in the order GetFiles returns;
        /// GetFiles throws if the folder does not exist.
        /// </summary>
        public string ReceivedTelemetry() => string.Concat(Directory.GetFiles(Received("telemetry")).Select(File.ReadAllText));

        public void Dispose() => _server.Stop();

        public static int FreePort()
        {
            // Port 0 makes the OS assign a free loopback port, which is read and then released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string NewFolder()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call makes a new empty
            // folder.
            var folder = Path.Combine(Path.GetTempPath(), "dsa-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "DSA.sln")))
            {
                // BaseDirectory ends with a separator; without the trim, GetDirectoryName would
                // return the same folder and the loop would never move up.
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return dir;
        }
    }
}
