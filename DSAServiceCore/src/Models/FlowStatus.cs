namespace DSAServiceCore.Models
{
    /// <summary>
    /// The state of one download; the web page gets it as its number.
    /// </summary>
    public enum DownloadState
    {
        Queued = 0,
        Downloading = 1,
        Complete = 2,
        Failed = 3,
        Cancelled = 4
    }

    /// <summary>
    /// The state of one install; the web page gets it as its number.
    /// </summary>
    public enum InstallState
    {
        Queued = 0,
        Installing = 1,
        Installed = 2,
        RebootRequired = 3,
        Failed = 4,
        Cancelled = 5
    }

    public class DownloadStatus
    {
        public long Size { get; set; }
        public long BytesDownloaded { get; set; }
        public DownloadState Status { get; set; }
    }

    public class InstallStatus
    {
        public InstallState Status { get; set; }
    }
}
