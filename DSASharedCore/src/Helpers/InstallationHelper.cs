using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using DSASharedCore.Controllers;

namespace DSASharedCore.Helpers
{
    /// <summary>
    /// Installs a downloaded package by its kind, each way through the tool that does the work, giving back its exit code.
    /// </summary>
    public class InstallationHelper : LoggingBaseClass
    {
        /// <summary>
        /// Extracts a .zip beside itself, into a folder of its name; null on failure.
        /// </summary>
        public string ExtractArchive(string archivePath)
        {
            TraceMethodStart(archivePath);
            try
            {
                var extractPath = Path.Combine(Path.GetDirectoryName(archivePath), Path.GetFileNameWithoutExtension(archivePath));
                if (Directory.Exists(extractPath))
                {
                    Directory.Delete(extractPath, true);
                }
                ZipFile.ExtractToDirectory(archivePath, extractPath);
                TraceMethodEnd(extractPath);
                return extractPath;
            }
            catch (Exception ex)
            {
                DsaSharedCore.Logging.TraceError($"Failed to extract {archivePath}", ex, GetType());
                return null;
            }
        }

        public string FindExesInDirectory(string directory) => FindFile(directory, "*.exe");

        public string FindMsisInDirectory(string directory) => FindFile(directory, "*.msi");

        /// <summary>
        /// The .inf whose hardware-id lines (Common.InfHardwareIdPattern) hold the signature, trying its most specific
        /// form (Common.IncludedHardwareIdPatterns) first; null when none does.
        /// </summary>
        public string FindInfInDirectory(string directory, string hardwareSignature)
        {
            var infs = Directory.GetFiles(directory, "*.inf", SearchOption.AllDirectories).OrderBy(f => f)
                .Select(f => (File: f, Lines: Common.InfHardwareIdPattern.Matches(File.ReadAllText(f)).Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value).ToList()))
                .ToList();
            foreach (var pattern in Common.IncludedHardwareIdPatterns)
            {
                var signature = pattern.Match(hardwareSignature ?? "");
                if (!signature.Success)
                {
                    continue;
                }
                var inf = infs.FirstOrDefault(i => i.Lines.Any(line => line.IndexOf(signature.Value, StringComparison.OrdinalIgnoreCase) >= 0));
                if (inf.File != null)
                {
                    return inf.File;
                }
            }
            return null;
        }

        /// <summary>
        /// Runs an installer through the shell in its folder.
        /// </summary>
        public int StartExecutableInShell(string executablePath, string workingDirectory, string commandParameters) =>
            Run(executablePath, commandParameters, workingDirectory, true);

        /// <summary>
        /// Installs an .msi quietly with msiexec, logging to logFile beside it.
        /// </summary>
        public int StartMsi(string msiPath, string workingDirectory, out string logFile)
        {
            logFile = Path.ChangeExtension(msiPath, ".log");
            return Run("msiexec", $"/i \"{msiPath}\" /qn /norestart /l*v \"{logFile}\"", workingDirectory, false);
        }

        /// <summary>
        /// Adds and installs a driver package with pnputil.
        /// </summary>
        public int InstallInf(string infPath) => Run("pnputil", $"/add-driver \"{infPath}\" /install", Path.GetDirectoryName(infPath), false);

        private static string FindFile(string directory, string pattern) =>
            Directory.GetFiles(directory, pattern, SearchOption.AllDirectories).OrderBy(f => f).FirstOrDefault();

        private int Run(string fileName, string arguments, string workingDirectory, bool useShellExecute)
        {
            TraceMethodStart($"{fileName} {arguments} in {workingDirectory}");
            using (var process = Process.Start(new ProcessStartInfo(fileName, arguments ?? "") { WorkingDirectory = workingDirectory, UseShellExecute = useShellExecute }))
            {
                process.WaitForExit();
                TraceMethodEnd(process.ExitCode);
                return process.ExitCode;
            }
        }
    }
}
