// Stand-in for Hardcodet.Wpf.TaskbarNotification's TaskbarIcon, which no registry here serves. The tray
// icon's real work is done by H.NotifyIcon.Wpf's TaskbarIcon; this subclass adds only the members the
// notifier calls and the base class lacks.
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
        /// <summary>
        /// Raised on the balloon after it is open and its close timer started.
        /// </summary>
        public static readonly RoutedEvent BalloonShowedEvent = EventManager.RegisterRoutedEvent("BalloonShowed", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        private readonly DispatcherTimer closeTimer = new DispatcherTimer();
        private int? balloonTimeout;

        public TaskbarIcon()
        {
            this.closeTimer.Tick += (sender, e) =>
            {
                this.closeTimer.Stop();
                this.CloseBalloon();
            };
        }

        public static void AddBalloonShowedHandler(DependencyObject element, RoutedEventHandler handler)
        {
            ((UIElement)element).AddHandler(BalloonShowedEvent, handler);
        }

        public static new TaskbarIcon GetParentTaskbarIcon(DependencyObject element)
        {
            return (TaskbarIcon)H.NotifyIcon.TaskbarIcon.GetParentTaskbarIcon(element);
        }

        /// <summary>
        /// Keeps the timeout for ResetBalloonCloseTimer(true), then shows the balloon through the base class.
        /// </summary>
        public new void ShowCustomBalloon(UIElement balloon, PopupAnimation animation, int? timeout)
        {
            this.closeTimer.Stop();
            this.balloonTimeout = timeout;
            base.ShowCustomBalloon(balloon, animation, timeout);
            balloon.RaiseEvent(new RoutedEventArgs(BalloonShowedEvent, this));
        }

        /// <summary>
        /// false stops the close timer; true starts it again with the timeout given to ShowCustomBalloon.
        /// </summary>
        public void ResetBalloonCloseTimer(bool restart)
        {
            base.ResetBalloonCloseTimer();
            this.closeTimer.Stop();
            if (restart && this.balloonTimeout.HasValue)
            {
                this.closeTimer.Interval = TimeSpan.FromMilliseconds(this.balloonTimeout.Value);
                this.closeTimer.Start();
            }
        }
    }
}
