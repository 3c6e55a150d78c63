using System.Runtime.Serialization;

namespace DSAServiceCore.WcfModels
{
    /// <summary>
    /// What the helper needs to install one downloaded package.
    /// </summary>
    [DataContract]
    public class InstallDetail
    {
        [DataMember]
        public string CommandParameters { get; set; }
        [DataMember]
        public string DownloadDirectory { get; set; }
        [DataMember]
        public string FileHash { get; set; }
        [DataMember]
        public string FileName { get; set; }
        [DataMember]
        public long FileSize { get; set; }
        [DataMember]
        public string HardwareSignature { get; set; }
    }

    /// <summary>
    /// The last scan: how many allowed updates it found, when (UTC ticks), and whether the user started it.
    /// </summary>
    [DataContract]
    public class AutoDetectDetails
    {
        [DataMember]
        public int AvailableUpdates { get; set; }
        [DataMember]
        public long Ticks { get; set; }
        [DataMember]
        public bool UserInitiatedScan { get; set; }
    }
}
