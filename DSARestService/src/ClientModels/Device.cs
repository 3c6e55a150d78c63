/*
 * Plain data holders with auto-properties and no logic. A Device carries its current driver
 * version strings and, through UpdatedDriver, an AvailableUpdate that describes a candidate
 * driver. InstallStatus and DownloadStatus report progress against an Id. IsLatestResult pairs an
 * installed version string with a latest flag.
 */
namespace DSARestService.ClientModels
{
    public class IsLatestResult
    {
        public bool IsLatest { get; set; }
        public string InstalledVersion { get; set; }
    }
    public class InstallStatus
    {
        public int Id { get; set; }
        public int Status { get; set; }
    }

    public class DownloadStatus
    {
        public int Id { get; set; }
        public long Size { get; set; }
        public long BytesDownloaded { get; set; }
        public int Status { get; set; }
    }

    public class AvailableUpdate
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string UnmodifiedVersion { get; set; }
        public string ReleaseDate { get; set; }
        /// <summary>
        /// A long, like DownloadStatus.Size, so sizes above the 2,147,483,647-byte int limit still
        /// fit.
        /// </summary>
        public long FileSize { get; set; }        
        public string Description { get; set; }
        public string ExtendedDescription { get; set; }
        public bool IsUpdate { get; set; }
        public bool UpdateAllowed { get; set; }
        public bool Is4Id { get; set; }
        public bool IsBlockedByDependency { get; set; }
        public bool PreviouslyDownloaded { get; set; }    
        public bool ShowMessagePreInstall { get; set; }
        public string PreInstallMessage { get; set; }
        public bool RequirePreInstallOptIn { get; set; }
        public int LearnMoreRecordId { get; set; }
        public string DownloadUrl { get; set; }
        public string DcRecordUrl { get; set; }
        
    }

    public class Device
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string CurrentDriverVersion { get; set; }
        public string UnmodifiedCurrentDriverVersion { get; set; }
        /// <summary>
        /// Has no initializer, so it stays null until a caller assigns an AvailableUpdate.
        /// </summary>
        public AvailableUpdate UpdatedDriver { get; set; }
    }
}
