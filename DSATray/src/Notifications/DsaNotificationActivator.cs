using System;
using System.Runtime.InteropServices;
using System.Windows;
using DSATray.ViewModels;
using Microsoft.Toolkit.Uwp.Notifications;

namespace DSATray.Notifications
{
    /// <summary>
    /// Started by Windows when the user acts on the tray's toast: its "scan" button opens the program's page, as the
    /// menu's "Check for new drivers" does.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("6B3C8E1D-4F2A-4A7B-9C5E-2D1F0A8B7C63")]
    public class DsaNotificationActivator : NotificationActivator
    {
        public override void OnActivated(string arguments, NotificationUserInput userInput, string appUserModelId)
        {
            if (arguments == "scan")
            {
                Application.Current.Dispatcher.Invoke(() => new NotifyIconViewModel().CheckForDriversCommand.Execute(null));
            }
        }
    }
}
