/*
 * Shows a list of tickets one at a time inside a tray balloon hosted by TaskbarIcon, with previous
 * and next paging over a 1-based CurrentTicketNumber that picks CurrentTicket out of TicketSource.
 * When the balloon appears, the tray's auto-close timer is stopped and global mouse and keyboard
 * hooks are attached. The first global input starts the close timer once. Hovering over the grid
 * pauses the timer and leaving restarts it. On closing, the hooks are removed and a fade-out
 * storyboard closes the hosting Popup. Clicking the ticket opens its page under the configured
 * helpdesk address.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Gma.UserActivityMonitor;
using Hardcodet.Wpf.TaskbarNotification;

namespace drateDex.Helpdesk.Notifier
{
    public partial class NotificationPopup : UserControl
    {
        #region PRIVATE STORAGE VARIABLES

        /// <summary>
        /// Set once closing begins, so the hover handlers stop changing the close timer while the
        /// fade-out runs.
        /// </summary>
        private bool isClosing = false;
        /// <summary>
        /// Makes StartCloseTimer act only once, so later global input does not call
        /// ResetBalloonCloseTimer again.
        /// </summary>
        private bool closeTimerStarted = false;
        /// <summary>
        /// Read only for HelpdeskAddress when a ticket link is opened.
        /// </summary>
        private NotifierSettings settings = new NotifierSettings();
        /// <summary>
        /// Assigned in OnBalloonShowed and null before that, so the handlers that use it depend on
        /// the balloon having been shown.
        /// </summary>
        private TaskbarIcon taskbarIcon;

        #endregion

        public NotificationPopup()
        {
            this.InitializeComponent();

            // register the balloon events
            TaskbarIcon.AddBalloonShowedHandler(this, this.OnBalloonShowed);
            // Both handlers are attached to this control, and the tray icon raises them on the
            // balloon element it hosts.
            TaskbarIcon.AddBalloonClosingHandler(this, this.OnBalloonClosing);
        }

        #region DEPENDENCY PROPERTIES

        public static readonly DependencyProperty TicketSourceProperty = DependencyProperty.Register("TicketSource", typeof(IEnumerable<Ticket>), typeof(NotificationPopup), new PropertyMetadata(null, OnTicketSourcePropertyChanged));

        public IEnumerable<Ticket> TicketSource
        {
            get { return (GetValue(TicketSourceProperty) as IEnumerable<Ticket>); }
            set { SetValue(TicketSourceProperty, value); }
        }

        private static void OnTicketSourcePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            NotificationPopup ucInstance = (NotificationPopup)d;
            IEnumerable<Ticket> ticketSource = (IEnumerable<Ticket>)e.NewValue;
            // Count enumerates the whole sequence. With 3 tickets, LastTicketNumber becomes 3 and
            // CurrentTicketNumber 1, which shows the first ticket. An empty sequence leaves the
            // paging values as they were.
            int ticketCount = ticketSource.Count();

            if (ticketCount > 0)
            {
                // The upper bound is set before the number, so the next-button check already sees
                // the new count when the page changes.
                ucInstance.LastTicketNumber = ticketCount;
                ucInstance.CurrentTicketNumber = 1;
            }
        }

        /// <summary>
        /// Derived value with no callback of its own, written only by OnCurrentTicketNumberChanged.
        /// </summary>
        public static readonly DependencyProperty CurrentTicketProperty = DependencyProperty.Register("CurrentTicket", typeof(Ticket), typeof(NotificationPopup), new FrameworkPropertyMetadata(null));

        public Ticket CurrentTicket
        {
            get { return (Ticket)GetValue(CurrentTicketProperty); }
            set { SetValue(CurrentTicketProperty, value); }
        }

        /// <summary>
        /// Default 0 means no ticket has been selected yet.
        /// </summary>
        public static readonly DependencyProperty CurrentTicketNumberProperty = DependencyProperty.Register("CurrentTicketNumber", typeof(int), typeof(NotificationPopup), new FrameworkPropertyMetadata(0, OnCurrentTicketNumberChanged));

        public int CurrentTicketNumber
        {
            get { return (int)GetValue(CurrentTicketNumberProperty); }
            set { SetValue(CurrentTicketNumberProperty, value); }
        }

        private static void OnCurrentTicketNumberChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            NotificationPopup ucInstance = (NotificationPopup)d;
            int ticketNumber = (int)e.NewValue;
            // Turns the 1-based number into a 0-based index, so number 2 gives ElementAt(1), the
            // second ticket. TicketSource is enumerated again on every change.
            ucInstance.CurrentTicket = ucInstance.TicketSource.ElementAt(ticketNumber - 1);
        }

        public static readonly DependencyProperty LastTicketNumberProperty = DependencyProperty.Register("LastTicketNumber", typeof(int), typeof(NotificationPopup), new FrameworkPropertyMetadata(1));

        public int LastTicketNumber
        {
            get { return (int)GetValue(LastTicketNumberProperty); }
            set { SetValue(LastTicketNumberProperty, value); }
        }

        #endregion

        #region BALLOON SPECIFIC METHODS

        /// <summary>
        /// Runs when the tray icon shows this balloon. It wires the global hooks, then stores the
        /// parent icon and stops auto-close, so the popup stays until the user becomes active.
        /// </summary>
        private void OnBalloonShowed(object sender, RoutedEventArgs e)
        {
            // hook into UserActivityMonitor so the balloon starts
            // closing once the user is actively using the computer again.
            HookManager.MouseMove += new System.Windows.Forms.MouseEventHandler(this.HookManager_MouseEvent);
            HookManager.MouseDown += new System.Windows.Forms.MouseEventHandler(this.HookManager_MouseEvent);
            // Key presses need their own handler because the delegate type differs, but all three
            // hooks end in StartCloseTimer.
            HookManager.KeyDown += new System.Windows.Forms.KeyEventHandler(this.HookManager_KeyDown);

            // set a reference to the taskbar icon
            this.taskbarIcon = TaskbarIcon.GetParentTaskbarIcon(this);

            // immediately disable auto-close
            this.taskbarIcon.ResetBalloonCloseTimer(false);
        }

        /// <summary>
        /// The hooks are removed here so that global input no longer reaches a closing popup.
        /// The event is marked handled so the tray icon leaves the popup open for the FadeOut
        /// storyboard, whose OnFadeOutCompleted closes it.
        /// </summary>
        private void OnBalloonClosing(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // From here on, grid_MouseEnter and grid_MouseLeave return early.
            this.isClosing = true;

            // Removing with the same method groups matches the delegates added in OnBalloonShowed,
            // because delegates compare by target and method.
            HookManager.MouseMove -= this.HookManager_MouseEvent;
            HookManager.MouseDown -= this.HookManager_MouseEvent;
            HookManager.KeyDown -= this.HookManager_KeyDown;
        }

        #endregion

        private void imgClose_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.taskbarIcon.CloseBalloon();

            // Marked handled so the click stops bubbling to the parent elements.
            e.Handled = true;
        }

        private void grid_MouseEnter(object sender, MouseEventArgs e)
        {
            if (this.isClosing)
                return;

            // Pauses auto-close while the pointer is over the popup.
            this.taskbarIcon.ResetBalloonCloseTimer(false);
        }

        private void grid_MouseLeave(object sender, MouseEventArgs e)
        {
            if (this.isClosing)
                return;

            // Restarts the timer on leave, even if no global input has started it yet.
            this.taskbarIcon.ResetBalloonCloseTimer(true);
        }

        private void OnFadeOutCompleted(object sender, EventArgs e)
        {
            // The control is expected to sit directly inside a Popup, and closing that Popup
            // removes the balloon.
            Popup popup = (Popup)this.Parent;
            popup.IsOpen = false;
        }

        private void imgPrevious_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Together with the check in imgNext_MouseDown, this keeps the number within
            // 1..LastTicketNumber.
            if (CurrentTicketNumber > 1)
            {
                CurrentTicketNumber -= 1;
            }
        }

        private void imgNext_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (CurrentTicketNumber < LastTicketNumber)
            {
                CurrentTicketNumber += 1;
            }
        }

        private void Ticket_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Uri helpdeskBase = new Uri(settings.HelpdeskAddress);
            // The leading slash makes the relative path replace the base's whole path, so a base
            // ending in /app with ticket 42 resolves to /tickets/42 at the host root.
            Uri ticketURI = new Uri(helpdeskBase, string.Format("/tickets/{0}", CurrentTicket.ID));
            // Hands the absolute URI string to Process.Start to open it.
            Process.Start(ticketURI.ToString());
        }

        private void StartCloseTimer()
        {
            if (!closeTimerStarted)
            {
                // The flag is set before the reset, so this block runs only on the first call.
                closeTimerStarted = true;
                taskbarIcon.ResetBalloonCloseTimer(true);
            }
        }

        private void HookManager_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // Any key pressed anywhere counts as the user being active again.
            StartCloseTimer();
        }

        #region GLOBAL MOUSE EVENTS


        void HookManager_MouseEvent(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Any mouse move or press anywhere starts the close countdown.
            StartCloseTimer();
        }

        #endregion
    }
}
