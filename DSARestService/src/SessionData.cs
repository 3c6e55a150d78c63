/*
 * Bundles the state of one session. The constructor wraps the given read-only settings in a
 * CachedSettingsController first, because the next two lines read it. The install flow controller
 * gets that cache, and the download flow controller gets its concurrent-download count.
 */
using DSAServiceCore.Controllers.Flow;
using DSAServiceCore.Models;
using DSASharedCore.Controllers.Computer;
using DSASharedCore.Interfaces;

namespace DSARestService
{
    public class SessionData
    {
        public DetectionResult DetectionResult { get; set; }

        public DownloadFlowController DownloadFlowController { get; }
        public InstallFlowController InstallFlowController { get; }
        public string SessionDownloadDirectory { get; set; }
        public CachedSettingsController CachedSettings { get; }


        public SessionData(ISettingsRead readOnlySettings)
        {
            CachedSettings = new CachedSettingsController(readOnlySettings);
            InstallFlowController = new InstallFlowController(CachedSettings);
            DownloadFlowController = new DownloadFlowController(CachedSettings.GetConcurrentDownloads());
        }
    }
}
