/*
 * One shared instance writes timestamped lines to a single log file. Initialize sets the file and
 * the options, and each Trace method formats its line in Write, which appends it under a lock so
 * threads don't interleave writes or see half-set options. Calls made before Initialize are
 * dropped without error, and a failed write is swallowed. TraceMethod carries the method start and
 * end lines and is skipped entirely when method tracing is off.
 */
using System;
using System.IO;

namespace DSASharedCore.Controllers
{
    /// <summary>
    /// Writes the trace log of a program to one file in the log folder. Until Initialize is called nothing is written.
    /// </summary>
    public class LoggingController
    {
        private static readonly LoggingController _instance = new LoggingController();
        private readonly object _lock = new object();
        private string _logFile;
        private bool _traceToConsole;
        private bool _traceMethodCalls;

        private LoggingController()
        {
        }

        public static LoggingController GetInstance() => _instance;

        public string LogDirectory { get; private set; }

        /// <summary>
        /// Opens (appends to) logDirectory/logFileName; traceToConsole copies each line to standard output, traceMethodCalls
        /// writes the method start and end lines of LoggingBaseClass.
        /// </summary>
        public void Initialize(string logDirectory, string logFileName, bool traceToConsole = false, bool traceMethodCalls = true)
        {
            // A blank directory falls back to the default Logs folder under CommonApplicationData.
            if (string.IsNullOrWhiteSpace(logDirectory))
            {
                logDirectory = GetDefaultLoggingDirectory();
            }
            // The folder is created outside the lock, before the fields switch over, so Write
            // never targets a folder that does not exist yet. A failure here throws to the caller
            // and leaves the previous settings in place.
            Directory.CreateDirectory(logDirectory);
            lock (_lock)
            {
                LogDirectory = logDirectory;
                _logFile = Path.Combine(logDirectory, logFileName);
                _traceToConsole = traceToConsole;
                _traceMethodCalls = traceMethodCalls;
            }
        }

        public string GetDefaultLoggingDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Intel", "Driver and Support Assistant", "Logs");
        }

        public void TraceError(string message, Type type, string context = "", string methodName = "") => Write("ERROR", message, null, type, context, methodName);
        public void TraceError(Exception exception, Type type, string context = "", string methodName = "") => Write("ERROR", null, exception, type, context, methodName);
        public void TraceError(string message, Exception exception, Type type, string context = "", string methodName = "") => Write("ERROR", message, exception, type, context, methodName);

        public void TraceWarning(string message, Type type, string context = "", string methodName = "") => Write("WARNING", message, null, type, context, methodName);
        public void TraceWarning(string message, Exception exception, Type type, string context = "", string methodName = "") => Write("WARNING", message, exception, type, context, methodName);

        public void TraceInformation(string message, Type type, string context = "", string methodName = "") => Write("INFO", message, null, type, context, methodName);

        /// <summary>
        /// Details follow the marker: "Start" with "x: 1" gives "Start: x: 1", while empty details
        /// leave just "Start".
        /// </summary>
        internal void TraceMethod(string what, string details, Type type, string methodName)
        {
            if (_traceMethodCalls)
            {
                Write("TRACE", string.IsNullOrEmpty(details) ? what : $"{what}: {details}", null, type, "", methodName);
            }
        }

        private void Write(string level, string message, Exception exception, Type type, string context, string methodName)
        {
            // For type Foo, method "Bar" and context "id 4" the source reads "Foo.Bar id 4"; a
            // null type leaves ".Bar id 4".
            string source = type?.Name + (string.IsNullOrEmpty(methodName) ? "" : "." + methodName) + (string.IsNullOrEmpty(context) ? "" : " " + context);
            string text = message ?? "";
            if (exception != null)
            {
                // The exception's ToString, stack trace included, follows the message after ": ",
                // or stands alone when there is no message.
                text = (text.Length > 0 ? text + ": " : "") + exception;
            }
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{source}] {text}";
            lock (_lock)
            {
                // This stays null until Initialize runs; it is checked inside the lock so it pairs
                // with the options set there.
                if (_logFile == null)
                {
                    return;
                }
                try
                {
                    File.AppendAllText(_logFile, line + Environment.NewLine);
                    if (_traceToConsole)
                    {
                        Console.WriteLine(line);
                    }
                }
                catch (Exception)
                {
                    // A log that can't be written must not stop the program.
                }
            }
        }
    }
}
