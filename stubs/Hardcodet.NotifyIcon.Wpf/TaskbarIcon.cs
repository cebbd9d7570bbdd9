// Stand-in for Hardcodet.NotifyIcon.Wpf (the WPF notification-area icon; not served by any package
// registry). Only the members part 014 names. There is no notification area here: the icon is a
// plain WPF element that keeps its tool tip, icon and context menu, raises the tray mouse events it is
// given and keeps the last balloon shown.
using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]
[assembly: XmlnsPrefix("http://www.hardcodet.net/taskbar", "tb")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>Icon shown beside a balloon tip.</summary>
    public enum BalloonIcon
    {
        None,
        Info,
        Warning,
        Error
    }

    /// <summary>Notification-area icon.</summary>
    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        public static readonly RoutedEvent TrayLeftMouseDownEvent = EventManager.RegisterRoutedEvent("TrayLeftMouseDown", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));
        public static readonly RoutedEvent TrayLeftMouseUpEvent = EventManager.RegisterRoutedEvent("TrayLeftMouseUp", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));
        public static readonly RoutedEvent TrayRightMouseDownEvent = EventManager.RegisterRoutedEvent("TrayRightMouseDown", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        public event RoutedEventHandler TrayLeftMouseDown { add { AddHandler(TrayLeftMouseDownEvent, value); } remove { RemoveHandler(TrayLeftMouseDownEvent, value); } }
        public event RoutedEventHandler TrayLeftMouseUp { add { AddHandler(TrayLeftMouseUpEvent, value); } remove { RemoveHandler(TrayLeftMouseUpEvent, value); } }
        public event RoutedEventHandler TrayRightMouseDown { add { AddHandler(TrayRightMouseDownEvent, value); } remove { RemoveHandler(TrayRightMouseDownEvent, value); } }

        public string ToolTipText { get; set; }
        public ImageSource IconSource { get; set; }
        public System.Drawing.Icon Icon { get; set; }

        /// <summary>Title, text and icon of the last balloon shown.</summary>
        public string UltimoBalaoTitulo { get; private set; }
        public string UltimoBalaoTexto { get; private set; }
        public BalloonIcon UltimoBalaoIcone { get; private set; }

        public bool IsDisposed { get; private set; }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            UltimoBalaoTitulo = title;
            UltimoBalaoTexto = message;
            UltimoBalaoIcone = symbol;
        }

        public void HideBalloonTip()
        {
            UltimoBalaoTitulo = null;
            UltimoBalaoTexto = null;
        }

        public void Dispose()
        {
            IsDisposed = true;
            Icon = null;
            ContextMenu = null;
        }
    }
}
