using System;
using System.Collections.Generic;
using DSAServiceCore.Controllers;
using DSAServiceCore.Controllers.Network;
using DSASharedCore;
using DSAUpdateCommunicationServiceProxy;
using DSARestService.ClientModels;
using DSASharedCore.Controllers.Computer;
using DSASharedCore.Helpers;
using DSASharedCore.Interfaces;

namespace DSARestService
{
    /// <summary>
    /// Exposes the installed-version check and the self-update trigger for the REST API.
    /// </summary>
    public class SelfUpdate
    {
        /// <summary>
        /// Determine if the install DSA is latest or not.
        /// </summary>
        /// <param name="error">Output: True if an error occurs.</param>
        /// <returns>Result containing installed DSA verison and final determiniation if that version is latest or not.</returns>
        public IsLatestResult IsLatest(out bool error)
        {
            // InstalledVersion reports this string, while the comparison below uses
            // GetInstalledDsaVersion.
            var currentVersion = Common.DsaVersionString;
            var result = new IsLatestResult
            {
                InstalledVersion = currentVersion
            };

            DSAServiceCore.WcfModels.DsaVersionDetails latestVersion = null;

            Exception latestLookupException = null;

            try
            {
                var configurationController = new ConfigurationController(new SettingsReadController()); //Just use read settings because this information is rereshed every now and then.
                latestVersion = configurationController.GetVersion();
            }
            catch (Exception ex)
            {
                DsaSharedCore.Logging.TraceError("Failed to get latest DSA version", ex, GetType());
                latestLookupException = ex;
            }

            Exception installedVersionEx;

            var installedVersion = Common.GetInstalledDsaVersion(out installedVersionEx);

            if (installedVersion != null && latestVersion != null)
            {
                // Throws if the installed version string cannot be parsed as a Version. That case
                // is not caught here.
                var curVersion = new Version(installedVersion);
                result.IsLatest = DsaVersionController.IsUpToDate(latestVersion.VersionNumber, curVersion);

                //We were able to get latestVersion and here.
                error = false;
            }
            else
            {
                /*
                 * We could not determine the current state.
                 * It's better to assume no issues if we can't figure out something bad. 
                 */
                error = true;

                // Only one cause is logged, and the lookup failure is preferred over the
                // installed-version failure.
                if (latestLookupException != null)
                {
                    DsaSharedCore.Logging.TraceWarning("Error determining if IDSA is up-to-date. Defaulting to yes.", latestLookupException, GetType());
                }
                else if (installedVersionEx != null)
                {
                    DsaSharedCore.Logging.TraceWarning("Error determining if IDSA is up-to-date. Defaulting to yes.", installedVersionEx, GetType());
                }
                else
                {
                    DsaSharedCore.Logging.TraceWarning("Error determining if IDSA is up-to-date. Defaulting to yes.", GetType());
                }
                result.IsLatest = true;
            }

            return result;
        }

        /// <summary>
        /// Returns "success" as a bool and "reason" as the raw SelfUpdateResult. The client is
        /// disposed after the call.
        /// </summary>
        internal Dictionary<string, object> Update()
        {
            using (var client = new UpdateClient())
            {
                var updateResult = client.SelfUpdate();

                return new Dictionary<string, object>
                {
                    {"success", updateResult == SelfUpdateResult.Success },
                    {"reason", updateResult }
                };
            }
        }
    }
}
