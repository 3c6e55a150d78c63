using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DSAServiceCore.Models;
using DSASharedCore.Controllers;
using DSASharedCore.Helpers;
using Newtonsoft.Json.Linq;

namespace DSAServiceCore.Controllers
{
    /// <summary>
    /// Matches the machine's devices to the driver catalog, and tells what is downloaded already.
    /// </summary>
    public class AvailableSoftwareController : LoggingBaseClass
    {
        private readonly uint _telemetrySessionId;

        public AvailableSoftwareController(uint telemetrySessionId)
        {
            _telemetrySessionId = telemetrySessionId;
        }

        /// <summary>
        /// One entry per catalog record that a device matches, with its installed and offered versions.
        /// </summary>
        public List<AvailableSoftware> GetAvailableSoftware(List<Device> devices, JToken catalog, bool isIntelSystem)
        {
            TraceMethodStart($"telemetrySessionId: {_telemetrySessionId}");
            var result = new List<AvailableSoftware>();
            foreach (var device in devices)
            {
                var (entry, hardwareId) = FindCatalogEntry(device, catalog);
                if (entry == null || result.Any(s => s.RecordId == (int)entry["recordId"]))
                {
                    continue;
                }
                var version = (string)entry["version"];
                Enum.TryParse((string)entry["category"], true, out SoftwareCategory category);
                var software = new AvailableSoftware
                {
                    RecordId = (int)entry["recordId"],
                    Name = (string)entry["name"],
                    Category = category,
                    Details = (string)entry["details"],
                    ExtendedDetails = (string)entry["extendedDetails"],
                    Version = version,
                    DisplayVersion = (string)entry["displayVersion"] ?? version,
                    ReleaseDate = DateTime.Parse((string)entry["releaseDate"], System.Globalization.CultureInfo.InvariantCulture),
                    LearnMoreRecordId = (int?)entry["learnMoreRecordId"] ?? (int)entry["recordId"],
                    DcRecordUrl = (string)entry["recordUrl"],
                    DownloadUrl = (string)entry["downloadUrl"],
                    FileName = (string)entry["file"],
                    FileSize = (long)entry["fileSize"],
                    FileHash = (string)entry["fileHash"],
                    CommandParameters = (string)entry["commandParameters"],
                    RunDism = (bool?)entry["runDism"] ?? false,
                    DeviceName = device.Name,
                    DeviceHardwareId = hardwareId,
                    InstalledVersion = device.DriverVersion,
                    DisplayInstalledVersion = device.DriverVersion ?? Common.UNKNOWN_VERSION,
                    IsUpdate = Common.CompareVersions(device.DriverVersion, version) < 0
                };
                if (category == SoftwareCategory.Graphics)
                {
                    software.IsMatchedInstalledGraphicsDriverOemCustomized = device.DriverProvider != null &&
                        device.DriverProvider.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) < 0;
                }
                // A driver the PC's maker customized is left to the maker, unless this is the vendor's own system.
                software.UpdateAllowed = isIntelSystem || software.IsMatchedInstalledGraphicsDriverOemCustomized != true;
                result.Add(software);
            }
            TraceMethodEnd($"{result.Count} matched");
            return result;
        }

        /// <summary>
        /// Tries the patterns of Common.IncludedHardwareIdPatterns from the most specific: a catalog id matches at the
        /// level of its own most specific pattern, when the device's id gives the same text at that level.
        /// </summary>
        public static (JToken, string) FindCatalogEntry(Device device, JToken catalog)
        {
            var patterns = Common.IncludedHardwareIdPatterns;
            for (var level = 0; level < patterns.Count; level++)
            {
                foreach (var hardwareId in device.HardwareIds)
                {
                    var match = patterns[level].Match(hardwareId);
                    if (!match.Success)
                    {
                        continue;
                    }
                    var entry = catalog.FirstOrDefault(e => e["hardwareIds"].Any(id =>
                        patterns.FindIndex(p => p.IsMatch((string)id)) == level &&
                        string.Equals(patterns[level].Match((string)id).Value, match.Value, StringComparison.OrdinalIgnoreCase)));
                    if (entry != null)
                    {
                        return (entry, hardwareId);
                    }
                }
            }
            return (null, null);
        }

        /// <summary>
        /// Marks what is already in the folder as a file of the same name, size and hash.
        /// </summary>
        public void SetPreviouslyDownloadedState(List<AvailableSoftware> availableSoftware, string downloadDirectory)
        {
            TraceMethodStart($"downloadDirectory: {downloadDirectory}");
            foreach (var software in availableSoftware)
            {
                var file = Path.Combine(downloadDirectory, software.FileName ?? "");
                software.PreviouslyDownloaded = software.FileName != null && File.Exists(file) && new FileInfo(file).Length == software.FileSize &&
                                                string.Equals(SecurityController.CalculateFileHash(file), software.FileHash, StringComparison.OrdinalIgnoreCase);
            }
            TraceMethodEnd();
        }
    }
}
