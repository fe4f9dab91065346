// Stand-in for the TaskbarIcon control of Hardcodet.NotifyIcon.Wpf (xmlns http://www.hardcodet.net/taskbar),
// which NuGet does not serve here. It holds only the members QualeTec's MainWindow uses and shows the
// tray icon, its tooltip, its balloons and its context menu through System.Windows.Forms.NotifyIcon.
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using Forms = System.Windows.Forms;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>
    /// The symbol a balloon tip shows.
    /// </summary>
    public enum BalloonIcon
    {
        None,
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// A tray icon placed in a window's XAML. It takes no room in the window; the icon stays in the
    /// tray while the window is hidden, and goes when the control's Visibility is not Visible or the
    /// application shuts down. A right click opens the control's ContextMenu.
    /// </summary>
    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        /// <summary>
        /// The longest tooltip NotifyIcon takes.
        /// </summary>
        private const int MaxToolTipLength = 63;

        private readonly Forms.NotifyIcon notifyIcon = new Forms.NotifyIcon();

        public TaskbarIcon()
        {
            notifyIcon.MouseClick += (sender, args) => TrayMouseClick?.Invoke(this, args);
            notifyIcon.MouseUp += OnMouseUp;
            Dispatcher.ShutdownStarted += (sender, args) => Dispose();
        }

        /// <summary>
        /// A click on the tray icon.
        /// </summary>
        public event Forms.MouseEventHandler TrayMouseClick;

        /// <summary>
        /// The tray icon; the icon shows once it is set.
        /// </summary>
        public Icon Icon
        {
            get => notifyIcon.Icon;
            set
            {
                notifyIcon.Icon = value;
                notifyIcon.Visible = value != null && Visibility == Visibility.Visible;
            }
        }

        /// <summary>
        /// The tooltip, cut to the length the tray takes.
        /// </summary>
        public string ToolTipText
        {
            get => notifyIcon.Text;
            set => notifyIcon.Text = value != null && value.Length > MaxToolTipLength ? value.Substring(0, MaxToolTipLength) : value;
        }

        public void Dispose()
        {
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
        }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            notifyIcon.ShowBalloonTip(10000, title, message, ToToolTipIcon(symbol));
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == VisibilityProperty)
            {
                notifyIcon.Visible = notifyIcon.Icon != null && Visibility == Visibility.Visible;
            }
        }

        private static Forms.ToolTipIcon ToToolTipIcon(BalloonIcon symbol)
        {
            switch (symbol)
            {
                case BalloonIcon.Info:
                    return Forms.ToolTipIcon.Info;
                case BalloonIcon.Warning:
                    return Forms.ToolTipIcon.Warning;
                case BalloonIcon.Error:
                    return Forms.ToolTipIcon.Error;
                default:
                    return Forms.ToolTipIcon.None;
            }
        }

        private void OnMouseUp(object sender, Forms.MouseEventArgs args)
        {
            if (args.Button != Forms.MouseButtons.Right || ContextMenu == null)
            {
                return;
            }

            ContextMenu.Placement = PlacementMode.MousePoint;
            ContextMenu.IsOpen = true;
        }
    }
}
