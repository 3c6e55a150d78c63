/*
 * Lets a WCF client close the tray application: Stop shuts down the current WPF application, with
 * one service instance per client session.
 */
using System.ServiceModel;
using System.Windows;
using DSASharedCore.Controllers;
using DSASharedContracts;

namespace DSATray.TrayCommunicationService
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class Tray : LoggingBaseClass, ITray, ITrayControl
    {
        public void Stop()
        {
            Application.Current.Shutdown();
        }
    }
}
