// STAND-IN (compile only): the toast builders of Microsoft.Toolkit.Uwp.Notifications 7.1.3 and the Windows toast
// types it needs from the Windows SDK contracts, which are not served here. It only lets the tray compile here and
// never runs; on Windows the tray needs the real package.
using System;
using System.Collections.Generic;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public interface IToastBindingGenericChild
    {
    }

    public interface IToastButton
    {
    }

    public interface IToastActions
    {
    }

    public class ToastContent
    {
        public ToastVisual Visual { get; set; }
        public IToastActions Actions { get; set; }

        public string GetContent() => throw new PlatformNotSupportedException("Toasts are shown on Windows only.");
    }

    public class ToastVisual
    {
        public ToastBindingGeneric BindingGeneric { get; set; }
    }

    public class ToastBindingGeneric
    {
        public IList<IToastBindingGenericChild> Children { get; } = new List<IToastBindingGenericChild>();
    }

    public class AdaptiveText : IToastBindingGenericChild
    {
        public string Text { get; set; }
    }

    public class ToastActionsCustom : IToastActions
    {
        public IList<IToastButton> Buttons { get; } = new List<IToastButton>();
    }

    public class ToastButton : IToastButton
    {
        public ToastButton(string content, string arguments)
        {
        }
    }

    public class NotificationUserInput
    {
    }

    /// <summary>
    /// The COM object Windows starts when the user acts on a toast.
    /// </summary>
    public abstract class NotificationActivator
    {
        public abstract void OnActivated(string arguments, NotificationUserInput userInput, string appUserModelId);
    }

    public static class DesktopNotificationManagerCompat
    {
        public static void RegisterAumidAndComServer<T>(string aumid) where T : NotificationActivator => throw new PlatformNotSupportedException("Toasts are shown on Windows only.");

        public static void RegisterActivator<T>() where T : NotificationActivator => throw new PlatformNotSupportedException("Toasts are shown on Windows only.");

        public static Windows.UI.Notifications.ToastNotifier CreateToastNotifier() => throw new PlatformNotSupportedException("Toasts are shown on Windows only.");
    }
}

namespace Windows.Data.Xml.Dom
{
    public class XmlDocument
    {
        public void LoadXml(string xml) => throw new PlatformNotSupportedException("Toasts are shown on Windows only.");
    }
}

namespace Windows.UI.Notifications
{
    public class ToastNotification
    {
        public ToastNotification(Windows.Data.Xml.Dom.XmlDocument content)
        {
        }
    }

    public class ToastNotifier
    {
        public void Show(ToastNotification notification) => throw new PlatformNotSupportedException("Toasts are shown on Windows only.");
    }
}
