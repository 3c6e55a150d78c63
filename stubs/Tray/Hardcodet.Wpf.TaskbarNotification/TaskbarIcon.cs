// STAND-IN (compile only): the tray icon control of the Hardcodet.NotifyIcon.Wpf package (assembly Hardcodet.Wpf.TaskbarNotification), which no registry
// here serves. It only lets the tray compile here and never runs; on Windows the tray takes the real package.
using System;
using System.Windows;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        Info
    }

    /// <summary>
    /// The notification-area icon; as a FrameworkElement it has the DataContext and ContextMenu the tray binds.
    /// </summary>
    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        public string ToolTipText { get; set; }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol) => throw new PlatformNotSupportedException("The tray icon runs on Windows only.");

        public void Dispose()
        {
        }
    }
}
