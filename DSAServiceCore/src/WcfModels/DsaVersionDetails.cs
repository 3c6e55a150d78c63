using System;
using System.Runtime.Serialization;

namespace DSAServiceCore.WcfModels
{
    /// <summary>
    /// The latest version of the program that the backend offers, with its installer.
    /// </summary>
    [DataContract]
    public class DsaVersionDetails
    {
        [DataMember]
        public Version VersionNumber { get; set; }
        [DataMember]
        public string DownloadUrl { get; set; }
        [DataMember]
        public long DownloadSize { get; set; }
        [DataMember]
        public string DownloadHash { get; set; }
    }
}
