using System;
using System.Collections.Generic;

namespace Intel
{
    /// <summary>
    /// The recording and attaching calls shared by the Telemetry object (its default session) and by each TelemetrySession.
    /// </summary>
    public interface ITelemetry
    {
        bool RecordEvent(string name, uint count = 1, double sum = 0, Dictionary<string, string> segments = null);
        bool RecordEvent(DateTime timestamp, string name, uint count = 1, double sum = 0, Dictionary<string, string> segments = null);
        bool Attach(ref string guid, string name, byte[] payload, Dictionary<string, string> segments = null);
        bool Attach(ref string guid, DateTime timestamp, string name, byte[] payload, Dictionary<string, string> segments = null);
        bool AttachFile(ref string guid, string name, string file, Dictionary<string, string> segments = null);
        bool AttachFile(ref string guid, DateTime timestamp, string name, string file, Dictionary<string, string> segments = null);
    }
}
