using System;
using System.Diagnostics;
using System.IO;
using DSASharedCore;
using DSASharedCore.Controllers;
using DSASharedCore.Helpers;

namespace DSAServiceCore.Controllers
{
    /// <summary>
    /// Starts DSAServiceHelper.exe from the folder the service runs from, for the work done in the user's context.
    /// </summary>
    public class ServiceHelperController : LoggingBaseClass
    {
        private static readonly TimeSpan RESOLVE_TIMEOUT = TimeSpan.FromSeconds(60);

        /// <summary>
        /// The helper to start; beside this assembly unless set.
        /// </summary>
        public string HelperPath { get; set; } = Path.Combine(Path.GetDirectoryName(new Uri(typeof(ServiceHelperController).Assembly.CodeBase).LocalPath), Common.DSA_SERVICE_HELPER_EXE_FILENAME);

        /// <summary>
        /// Runs "resolve sessionId", which sets the session's download folder to the user's Downloads folder through
        /// the Dsa service, and returns once the helper has finished.
        /// </summary>
        public void ResolveSystemDownloadDirectory(ulong sessionId)
        {
            var exitCode = Run($"{Common.RESOLVE_DOWNLOAD_DIRECTORY_COMMAND} {sessionId}", RESOLVE_TIMEOUT);
            if (exitCode != 0)
            {
                DsaSharedCore.Logging.TraceWarning($"Resolving the download directory of {sessionId} ended with {exitCode}", GetType());
            }
        }

        /// <summary>
        /// Runs "install sessionId recordId" and returns the helper's exit code: the installer's.
        /// </summary>
        public int Install(ulong sessionId, int recordId) => Run($"{Common.INSTALL_COMMAND} {sessionId} {recordId}", null);

        private int Run(string arguments, TimeSpan? timeout)
        {
            TraceMethodStart($"{HelperPath} {arguments}");
            using (var process = Process.Start(new ProcessStartInfo(HelperPath, arguments) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(HelperPath) }))
            {
                if (!process.WaitForExit(timeout.HasValue ? (int)timeout.Value.TotalMilliseconds : -1))
                {
                    process.Kill();
                    TraceMethodEnd("timed out");
                    return Common.ERROR_EXIT_CODE;
                }
                TraceMethodEnd(process.ExitCode);
                return process.ExitCode;
            }
        }
    }
}
