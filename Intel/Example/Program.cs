// The telemetry SDK's example: initialize, record in the default and a named session, attach a buffer
// and a file, flush, and deinitialize. Usage: mono Example.exe <policy url with {0}> <store folder>
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Intel;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Trace.Listeners.Add(new ConsoleTraceListener());
            var config = new TelemetryConfig
            {
                TelemetryId = "0c6e1a2b-3d4f-4a5b-8c7d-9e0f1a2b3c4d",
                AppName = "Example",
                AppVersion = "1.0.0",
                StoreFolder = args[1],
                PolicyUrl = args[0]
            };

            // 1. Initialize: loads the policy, or comes up offline when it can't be fetched.
            using (Telemetry telemetry = Telemetry.InitializeAsync(config).GetAwaiter().GetResult())
            {
                // 2. Record events in the default session and in a named session.
                telemetry.RecordEvent("ExampleStarted");
                TelemetrySession session = telemetry.CreateSession("ExampleSession", new Dictionary<string, string> { { "kind", "demo" } });
                session.RecordEvent("ExampleWork", 3, 1.5);

                // 3. Attach a byte buffer and a file (gzip encoded).
                string guid = null;
                session.Attach(ref guid, "ExampleBuffer", new byte[] { 1, 2, 3, 4 });
                string file = Path.GetTempFileName();
                File.WriteAllText(file, "example attachment");
                session.AttachFile(ref guid, "ExampleFile", file, new Dictionary<string, string> { { Telemetry.Attachment_Dictionary_Key_ContentEncoding, "gzip" } });
                session.EndSession();

                // 4. Flush: upload, or keep everything in the store folder when the policy can't be had.
                bool flushed = telemetry.FlushAsync(true).GetAwaiter().GetResult();
                Console.WriteLine($"flush: {flushed}");
            } // 5. Dispose deinitializes, flushing all sessions.
            return 0;
        }
    }
}
