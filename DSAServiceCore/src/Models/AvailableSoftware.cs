using System;

namespace DSAServiceCore.Models
{
    public enum SoftwareCategory
    {
        Other,
        Graphics,
        Wireless,
        Bluetooth,
        Ethernet,
        Audio,
        Chipset,
        Storage
    }

    /// <summary>
    /// A driver of the catalog matched to a device of this machine.
    /// </summary>
    public class AvailableSoftware
    {
        /// <summary>
        /// The catalog's record id: the id the web page downloads and installs by.
        /// </summary>
        public int RecordId { get; set; }
        public string Name { get; set; }
        public SoftwareCategory Category { get; set; }
        public string Details { get; set; }
        public string ExtendedDetails { get; set; }
        /// <summary>
        /// The offered version.
        /// </summary>
        public string Version { get; set; }
        public string DisplayVersion { get; set; }
        public DateTime ReleaseDate { get; set; }
        public int LearnMoreRecordId { get; set; }
        public string DcRecordUrl { get; set; }
        public string DownloadUrl { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public string FileHash { get; set; }
        public string CommandParameters { get; set; }
        public bool RunDism { get; set; }

        public string DeviceName { get; set; }
        /// <summary>
        /// The hardware id of the device the driver was matched to.
        /// </summary>
        public string DeviceHardwareId { get; set; }
        /// <summary>
        /// The version of the driver installed now; null when it can't be read.
        /// </summary>
        public string InstalledVersion { get; set; }
        public string DisplayInstalledVersion { get; set; }
        /// <summary>
        /// For graphics: whether the installed driver comes from the PC's maker rather than the vendor; null for other devices.
        /// </summary>
        public bool? IsMatchedInstalledGraphicsDriverOemCustomized { get; set; }

        /// <summary>
        /// The offered version is newer than the installed one.
        /// </summary>
        public bool IsUpdate { get; set; }
        public bool UpdateAllowed { get; set; }
        public bool IsBlockedByDependency { get; set; }
        public bool PreviouslyDownloaded { get; set; }
        /// <summary>
        /// Where an archive package was extracted to for its install.
        /// </summary>
        public string ArchiveExtractPath { get; set; }
    }
}
