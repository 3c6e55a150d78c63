using System.ServiceModel;
using DSAServiceCore.WcfModels;

namespace DSAUpdateCommunicationService
{
    /// <summary>
    /// The WCF endpoint Update: the REST API's selfupdate/update asks the update service to update the program.
    /// </summary>
    [ServiceContract]
    public interface IUpdate
    {
        [OperationContract]
        SelfUpdateResult SelfUpdate();
    }

    /// <summary>
    /// The update without the version check, for the service's own poll.
    /// </summary>
    public interface ISelfUpdate
    {
        SelfUpdateResult SelfUpdate(DsaVersionDetails latestDsaVersionDetails);
    }
}
