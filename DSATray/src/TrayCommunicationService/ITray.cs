using System.ServiceModel;

namespace DSATray.TrayCommunicationService
{
    /// <summary>
    /// What the tray offers on its named pipe: the helper's stoptray asks it to stop.
    /// </summary>
    [ServiceContract]
    public interface ITray
    {
        [OperationContract]
        void Stop();
    }
}
