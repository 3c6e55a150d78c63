/*
 * Exposes the download-directory lookup that Program reports to the communication service.
 */
using DSASharedCore.Controllers.Network;

namespace DSAServiceHelper
{
    internal class Resolve
    {
        internal static string GetUsersDownloadDirectory()
        {
            return DownloadController.GetUsersDownloadDirectory();
        }
    }
}
