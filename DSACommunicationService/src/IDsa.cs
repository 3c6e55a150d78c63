using System.ServiceModel;

namespace DSACommunicationService
{
    /// <summary>
    /// The one endpoint of the Dsa service, joining its four contracts.
    /// </summary>
    [ServiceContract]
    public interface IDsa : ISettings, IDownload, IInstall, INotification
    {
    }
}
