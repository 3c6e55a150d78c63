/*
 * Reads the latest program version and its download details from the backend's "version" route.
 */
using System;
using DSAServiceCore.WcfModels;
using DSASharedCore.Controllers;
using DSASharedCore.Interfaces;

namespace DSAServiceCore.Controllers.Network
{
    /// <summary>
    /// The program's configuration that the backend holds: its latest version.
    /// </summary>
    public class ConfigurationController : LoggingBaseClass
    {
        private readonly ISettingsRead _settings;

        public ConfigurationController(ISettingsRead settings)
        {
            _settings = settings;
        }

        public DsaVersionDetails GetVersion()
        {
            TraceMethodStart();
            var json = BackendController.Get(_settings, "version");
            // Each field is converted straight from the JSON. A missing field or one of the wrong
            // shape throws during conversion, and so does a version string that Version cannot
            // parse, such as one without a minor part.
            var details = new DsaVersionDetails
            {
                VersionNumber = new Version((string)json["VersionNumber"]),
                DownloadUrl = (string)json["DownloadUrl"],
                DownloadSize = (long)json["DownloadSize"],
                DownloadHash = (string)json["DownloadHash"]
            };
            TraceMethodEnd(details.VersionNumber);
            return details;
        }
    }
}
