/*
 * Command-line entry point for the service helper. The first argument selects one action, and the
 * exit code starts at the error code and is replaced only on success. Logging is set up first, so
 * each command's outcome, including caught exceptions, is written to the helper log. The install
 * command checks that it runs elevated; otherwise it relaunches itself through the shell's
 * elevation prompt with the same arguments, and the elevated run hands the work to Install. Other
 * commands record the user's download directory with the communication service, launch the tray
 * and website, ask the tray over a named pipe to stop, or open the website.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Description;
using DSASharedCore;
using DSASharedCore.Controllers.Computer;
using DSASharedCore.Helpers;
using DSAServiceHelper.Resources;
using DSACommunicationServiceProxy;
using DSATrayCommunicationServiceProxy;

namespace DSAServiceHelper
{
    internal class Program
    {
        /// <summary>
        /// File name only; the directory comes from the settings read in Main.
        /// </summary>
        private const string SERVICE_HELPER_LOG = "ServiceHelper.log";

        [STAThread]
        private static int Main(string[] args)
        {
            var result = Common.ERROR_EXIT_CODE;
            // With no arguments the process exits before logging is initialised, so nothing is
            // written to the log.
            if (args.Length == 0)
            {
                return result;
            }

            var logDirectory = new SettingsReadController().GetLogDirectory();
            DsaSharedCore.Logging.Initialize(logDirectory, SERVICE_HELPER_LOG, false, false);
            var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // Each argument is appended with a trailing space and the last space is then removed,
            // e.g. install 42 7 becomes "install 42 7 " and then "install 42 7". Since args is
            // non-empty here, there is always a character to remove.
            DsaSharedCore.Logging.TraceInformation($"Started version {version} with arguments: " + args.Aggregate(new StringBuilder(), (sb, arg) => sb.AppendFormat("{0} ", arg),
                                     sb => sb.Remove(sb.Length - 1, 1).ToString()), typeof(Program));

            // When the required .NET version is missing, only the install-launch command still
            // runs, and that branch checks the version again before opening the website.
            if (!Common.IsRequiredDotNetVersionInstalled() && args[0] != Common.INSTALL_LAUNCH_COMMAND)
            {
                return result;
            }

            switch (args[0])
            {
                case Common.RESOLVE_DOWNLOAD_DIRECTORY_COMMAND:
                    // Indexing args[1] throws when the argument is absent; the catch below logs it
                    // and the exit code stays at the error code.
                    try
                    {
                        if (UInt64.TryParse(args[1], out var sessionId))
                        {
                            var usersDownloadDirectory = Resolve.GetUsersDownloadDirectory();
                            using (var dsaClient = new DsaClient())
                            {
                                dsaClient.SetSessionDownloadDirectory(sessionId, usersDownloadDirectory);
                            }
                            DsaSharedCore.Logging.TraceInformation(
                                $"ResolveDownloadDirectory: Set session download directory to {usersDownloadDirectory} for session {sessionId}", typeof(Program));
                            result = 0;
                        }
                        else
                        {
                            DsaSharedCore.Logging.TraceError("ResolveDownloadDirectory: Failed to parse " + args[1], typeof(Program));
                        }
                    }
                    catch (Exception ex)
                    {
                        DsaSharedCore.Logging.TraceError(
                            $"ResolveDownloadDirectory: : Failed for {string.Join(" ", args.Skip(1))}: {ex}", typeof(Program));
                    }

                    break;
                case Common.INSTALL_COMMAND:
                    try
                    {
                        // The process id is read only for the log, so a failure there is ignored
                        // instead of stopping the install.
                        try
                        {
                            DsaSharedCore.Logging.TraceInformation(
                                $"Install: Process id is {Process.GetCurrentProcess().Id}", typeof(Program));
                        }
                        catch
                        {
                        }
                        if (UInt64.TryParse(args[1], out var sessionId))
                        {
                            if (int.TryParse(args[2], out var downloadCenterRecordId))
                            {
                                if (IsProcessRunningAsAdmin())
                                {
                                    DsaSharedCore.Logging.TraceInformation("Install: running as admin", typeof(Program));
                                    var install = new Install();
                                    result = install.Start(sessionId, downloadCenterRecordId);
                                }
                                else
                                {
                                    DsaSharedCore.Logging.TraceInformation("Install: not running as admin", typeof(Program));
                                    // The relaunch receives only the first three arguments, and
                                    // any further ones are dropped. The id of the elevated process
                                    // becomes this process's exit code, so the caller receives a
                                    // process id, not the install result.
                                    result = RestartAsAdmin(args[0] + " " + args[1] + " " + args[2]);
                                    DsaSharedCore.Logging.TraceInformation(
                                        $"Install: Restarted as administrator. New process id is {result}", typeof(Program));
                                }
                            }
                            else
                            {
                                DsaSharedCore.Logging.TraceError("Install: Failed to parse " + args[2], typeof(Program));
                            }
                        }
                        else
                        {
                            DsaSharedCore.Logging.TraceError("Install: Failed to parse " + args[1], typeof(Program));
                        }
                    }
                    catch (Exception ex)
                    {
                        DsaSharedCore.Logging.TraceError(
                            $"Install: Failed for {string.Join(", ", args.Skip(1))} ({Process.GetCurrentProcess().Id}): {ex}", typeof(Program));
                    }

                    break;
                case Common.INSTALL_LAUNCH_COMMAND:
                    try
                    {
                        // The tray is started from Common.ProgramFilesDir and the install folder
                        // whatever the outcome of the .NET check; only the website depends on that
                        // check.
                        Process.Start(Path.Combine(Common.ProgramFilesDir, Common.DSA_INSTALL_DIR, Common.DSA_TRAY_EXE_FILENAME));

                        if (Common.IsRequiredDotNetVersionInstalled())
                        {
                            Process.Start(GetDsaUrl());
                        }

                        result = 0;
                    }
                    catch (Exception ex)
                    {
                        DsaSharedCore.Logging.TraceError($"InstallStartup: Failed: {ex}", typeof(Program));
                    }

                    break;
                case Common.STOP_TRAY_COMMAND:
                    // Declared outside the try so the finally block can still close or abort the
                    // factory when creating the channel or calling Stop throws.
                    ChannelFactory<ITray> pipeFactory = null;
                    try
                    {
                        var endpoint = new ServiceEndpoint(
                            ContractDescription.GetContract(typeof(ITray)),
                            new NetNamedPipeBinding(NetNamedPipeSecurityMode.None),
                            new EndpointAddress(Common.TRAY_SERVICE_ENDPOINT));
                        using (pipeFactory = new ChannelFactory<ITray>(endpoint))
                        {
                            var proxy = pipeFactory.CreateChannel();
                            // Stop is sent to the tray's fixed endpoint over a named pipe with
                            // security mode None.
                            proxy.Stop();
                        }
                    }
                    catch (Exception ex)
                    {
                        DsaSharedCore.Logging.TraceError("Failed to stop tray", ex, typeof(Program));
                    }
                    finally
                    {
                        if (pipeFactory != null)
                        {
                            // Close throws on a faulted communication object, so it is attempted
                            // only otherwise; Abort then tears down anything that Close did not
                            // bring to Closed.
                            if (pipeFactory.State != CommunicationState.Faulted)
                            {
                                pipeFactory.Close();
                            }

                            if (pipeFactory.State != CommunicationState.Closed)
                            {
                                pipeFactory.Abort();
                            }
                        }
                    }
                    break;
                case Common.START_ON_REBOOT_COMMAND:
                    try
                    {
                        // Unlike GetDsaUrl, this picks the resource URL directly and does not
                        // consult the current culture.
                        Process.Start(Common.IsProdBuild() ? Resources.Resources.DsaUrl : Resources.Resources.DsaBetaUrl);

                        result = 0;
                    }
                    catch (Exception ex)
                    {
                        DsaSharedCore.Logging.TraceError($"Reboot: Failed: {ex}", typeof(Program));
                    }
                    break;
                default:
                    DsaSharedCore.Logging.TraceWarning("Invalid command " + args[0], typeof(Program));
                    break;
            }

            DsaSharedCore.Logging.TraceInformation($"Exiting with exit code {result}", typeof(Program));
            return result;
        }

        /// <summary>
        /// Tests the current token. Under UAC, a non-elevated administrator session reports false
        /// here, which sends the install command into the relaunch path.
        /// </summary>
        private static bool IsProcessRunningAsAdmin()
        {
            var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Relaunches this assembly through the shell so the runas verb can raise the elevation
        /// prompt; a verb applies only when UseShellExecute is true. Returns the new process id,
        /// and throws when the prompt is refused or no process object comes back.
        /// </summary>
        private static int RestartAsAdmin(string cmdLine)
        {
            var startInfo = new ProcessStartInfo
            {
                UseShellExecute = true,
                WorkingDirectory = Environment.CurrentDirectory,
                FileName = Assembly.GetExecutingAssembly().CodeBase,
                Arguments = cmdLine,
                Verb = "runas"
            };
            Process process;
            try
            {
                process = Process.Start(startInfo);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                if (ex.NativeErrorCode == 1223) // Error Cancelled
                {
                    DsaSharedCore.Logging.TraceInformation("User refused elevation request.", typeof(Program));
                }
                // Rethrowing sends a refused prompt to the install command's catch, which logs it
                // and keeps the error exit code.
                throw;
            }

            // With shell execution, Process.Start can return null even when a process was started.
            // In that case every running process whose name starts with DSA is logged before the
            // method fails, showing what is running.
            if (process == null)
            {
                foreach (var proc in Process.GetProcesses())
                {
                    if (proc.ProcessName.ToUpperInvariant().StartsWith("DSA"))
                    {
                        DsaSharedCore.Logging.TraceInformation($"{proc.Id} {proc.ProcessName}", typeof(Program));
                    }
                }

                throw new Exception($"Failed to restart process ({startInfo.WorkingDirectory}, {startInfo.FileName}, {startInfo.Arguments})");
            }
            return process.Id;
        }

        /// <summary>
        /// Asks Common for a culture-specific URL. When that lookup fails, it falls back to the
        /// beta resource URL on non-production builds and to the production URL otherwise.
        /// </summary>
        public static string GetDsaUrl()
        {
            if (!Common.GetDsaUrl(DsaSharedCore.Localization.GetCurrentCulture(), Common.IsProdBuild(), out var url))
            {
                return !Common.IsProdBuild() ? Resources.Resources.DsaBetaUrl : Resources.Resources.DsaUrl;
            }
            return url;
        }
    }
}
