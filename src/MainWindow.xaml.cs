/*
 * Runs a tray-icon notifier that polls a helpdesk server for open tickets on a DispatcherTimer and
 * shows new comments in a custom balloon. On load and after each settings dialog it calls
 * ShowNewTickets, which fetches XML with WebClient, parses it in TryShowNewTickets and turns each
 * failure into a return value: true means the user must fix settings, false means keep polling.
 * Connection state is held together in noConnection, the timer interval and the tray icon and
 * tooltip, which SetNoConnection and the recovery branch switch as a set. NotifierSettings
 * persists the last seen comment ID and whether any attempt has succeeded, so only newer comments
 * are shown.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;

namespace drateDex.Helpdesk.Notifier
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the most recently shown balloon content; a new one is created for each batch of
        /// new tickets.
        /// </summary>
        NotificationPopup popup;
        /// <summary>
        /// Drives polling; its interval switches between the normal delay and the no-connection or
        /// Retry-After delay, and it is started only once a check no longer asks for settings.
        /// </summary>
        DispatcherTimer timer = new DispatcherTimer();

        readonly double NormalTimeInterval          = 1; // minutes
        readonly double NoConnectionTimeInterval    = 5; // minutes
        /// <summary>
        /// Balloon lifetime, converted to 8000 milliseconds when passed to ShowCustomBalloon.
        /// </summary>
        readonly int NotificationPopupAppearanceTime= 8; // seconds

        readonly string NormalIconSource            = "pack://application:,,,/Images/ticket.ico";
        readonly string NoConnectionIconSource      = "pack://application:,,,/Images/disticket.ico";
        
        NotifierSettings settings = new NotifierSettings();
        /// <summary>
        /// Set by SetNoConnection and cleared after the next successful fetch; while set, repeated
        /// failures keep the first failure's interval and tooltip.
        /// </summary>
        bool noConnection = false; // Are we connected to server
        /// <summary>
        /// Non-null only while a settings dialog is open, so MenuSettings_Click can focus it
        /// instead of opening a second one.
        /// </summary>
        Window settingsWindow = null;

        public MainWindow()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler( MainWindow_Loaded );
        }

        /// <summary>
        /// Loops until a check stops asking for settings: each check that returns true opens the
        /// settings dialog modally, and cancelling it closes the app; only then is the tray icon
        /// shown and the timer started.
        /// </summary>
        void MainWindow_Loaded( object sender, RoutedEventArgs e )
        {
            timer.Interval = TimeSpan.FromMinutes( NormalTimeInterval );
            // Subscribed before the first check, but the timer only starts after the loop exits.
            timer.Tick += this.timer_Tick;

            // Check for new tickets - if server error, set no connection and don't show popup
            while( ShowNewTickets() )
            {
                // If there's an error - show popup with Settings
                settingsWindow = new SettingsWindow();
                bool? result = settingsWindow.ShowDialog();
                // ShowDialog gives false or null when the dialog closes without Save setting
                // DialogResult to true.
                if( result == false || result == null )
                {
                    Close();
                    return;
                }
                settingsWindow = null;

                // At this point user stored correct settings so we can try again
            }
            this.TraybarIcon.Visibility = Visibility.Visible;
            timer.Start();
        }

        /// <summary>
        /// Returns true when the settings dialog should be shown (a malformed address, a
        /// server-reported error, or a connection failure before any successful attempt) and false
        /// when polling should just continue. A successful fetch restores the normal interval, icon
        /// and tooltip, and persists LastAttemptSuccessfull the first time.
        /// </summary>
        private bool ShowNewTickets()
        {
            try
            {
                TryShowNewTickets();
            }
            catch( UriFormatException )
            {
                // Invalid URI in IE configuration
                return true;
            }
            catch( WebException ex )
            {
                // Server may have sent back a response (e.g. 503 SERVICE UNAVAILABLE - Throttling)
                if( ex.Status == WebExceptionStatus.ProtocolError )
                {
                    using( var response = ex.Response as HttpWebResponse )
                    {
                        if( response.StatusCode == HttpStatusCode.ServiceUnavailable )
                        {
                            // Retry-After in whole seconds sets the next poll delay; for example a
                            // value of 120 makes the next tick fire two minutes later.
                            string retryAfter = response.Headers.Get( "Retry-After" );
                            int seconds;
                            if( int.TryParse( retryAfter, out seconds ) )
                            {
                                SetNoConnection( TimeSpan.FromSeconds( seconds ), "Server is busy" );
                            }
                            else
                            {
                                // A missing or non-numeric header falls back to the five-minute
                                // default.
                                SetNoConnection( "Server is busy" );
                            }

                            // Throttling is treated as transient, so it never opens the settings
                            // dialog.
                            return false;
                        }
                    }
                }

                // Only the first failure in a row switches state, so later failures keep the
                // existing interval and tooltip.
                if( !noConnection )
                {
                    SetNoConnection( ex.Message );
                }
                if( settings.LastAttemptSuccessfull ) //last attempt was successfull, don't show connection error
                {
                    return false;
                }
                else
                {
                    // Before any success since the settings were saved, the error is shown and
                    // true makes the caller reopen settings; timer ticks ignore the return value.
                    MessageBox.Show( ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error );
                    return true;
                }
            }
            catch( UnexpectedResponseException)
            {
                if( !noConnection )
                {
                    SetNoConnection( "Unexpected response" );
                }
                if( settings.LastAttemptSuccessfull ) //last attempt was successfull, don't show connection error
                {
                    return false;
                }
                return true; //settings.LastAttemptSuccessfull was never set to true so we need a new attempt
            }
            catch( ErrorException ex)
            {
                // Server is responding but the request resulted in server error. Our original request was wrong
                timer.Stop(); 
                // The timer was stopped just above, so no ticks run until a successful settings
                // save restarts it.
                MessageBox.Show( ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error );
                return true;
            }

            // Recovery after a failure: restore the one-minute interval, normal icon and default
            // tooltip.
            if( noConnection )
            {
                noConnection = false;
                timer.Interval = TimeSpan.FromMinutes( NormalTimeInterval );
                TraybarIcon.IconSource = new BitmapImage( new Uri( NormalIconSource ) );
                TraybarIcon.ToolTipText = "drateDexDesk Ticket Notifier";
            }
            // Persisted once, so later connection failures only change the tray icon instead of
            // showing message boxes.
            if( !settings.LastAttemptSuccessfull )
            {
                settings.LastAttemptSuccessfull = true;
                settings.Save();
            }

            return false;
        }

        /// <summary>
        /// Throws UnexpectedResponseException for non-XML or a document without a root Response
        /// element, and ErrorException when Response holds an Error element. WebException and
        /// UriFormatException pass straight up from the fetch, and ShowNewTickets maps each one to
        /// a state.
        /// </summary>
        private void TryShowNewTickets()
        {
            string responseXML = FetchNewTicketsXML();

            XDocument doc;
            try
            {
                doc = XDocument.Parse( responseXML );
            }
            catch( Exception )
            {
                throw new UnexpectedResponseException();
            }

            if( IsUnexpectedResponse( doc ) )
            {
                throw new UnexpectedResponseException();
            }

            string error;
            if( IsError( doc, out error ) )
            {
                throw new ErrorException( error );
            }

            // Computed before the first-run check because both branches store it.
            var lastCommentID = GetMaxCommentIDFromXMLDocument( doc );
            // The query already used the stored ID as fromCommentId; the popup shows only newer
            // comments from other senders, and the ID advances only when at least one comment is
            // shown.
            if( settings.LastCommentID != null )
            {
                var tickets = GetTicketsFromXMLDocument( doc ); // Show balloon popup
                if( tickets.Length > 0 )
                {
                    popup = new NotificationPopup();
                    popup.TicketSource = tickets;
                    TraybarIcon.ShowCustomBalloon( popup, PopupAnimation.Slide, (int)TimeSpan.FromSeconds( NotificationPopupAppearanceTime ).TotalMilliseconds );

                    // Non-null here, because a shown ticket implies at least one comment ID.
                    settings.LastCommentID = lastCommentID;
                    settings.Save();
                }
            }
            else // First execution - update the last comment
            {
                // On first run nothing is shown; existing comments are just marked as seen, with 0
                // stored when the response has none.
                settings.LastCommentID = lastCommentID ?? 0;
                settings.Save();
            }
        }

        /// <summary>
        /// Falls back to the default back-off of NoConnectionTimeInterval, five minutes.
        /// </summary>
        private void SetNoConnection( string errorMessage = null )
        {
            SetNoConnection( TimeSpan.FromMinutes( NoConnectionTimeInterval ), errorMessage );
        }

        private void SetNoConnection( TimeSpan retryAfter, string errorMessage = null )
        {
            noConnection = true;
            timer.Interval = retryAfter; // Try to reconnect every 5 minutes when server is ok, custom interval if user throttled
            TraybarIcon.IconSource = new BitmapImage( new Uri( NoConnectionIconSource ) );
            TraybarIcon.ToolTipText = errorMessage ?? "Unable to connect to service";
        }

        /// <summary>
        /// Sends the credentials as custom email and password request headers. Because the request
        /// path starts with a slash, it replaces any path in HelpdeskAddress, keeping only the
        /// scheme, host and port; with no stored ID the query asks from comment 0.
        /// </summary>
        private string FetchNewTicketsXML()
        {
            using( WebClient wc = new WebClient() )
            {
                wc.Headers.Add( "email", settings.Email );
                wc.Headers.Add( "password", settings.Password );

                Uri uri = new Uri( settings.HelpdeskAddress );
                string requestPath = "/api/tickets?fromCommentId={0}&status=Open";
                return wc.DownloadString( new Uri( uri, string.Format( requestPath, settings.LastCommentID ?? 0 ) ) );
            }
        }

        private bool IsUnexpectedResponse( XDocument document )
        {
            // Any XML whose root element is not named Response counts as unexpected.
            return document.Element( "Response" ) == null;
        }

        /// <summary>
        /// Reports the text of Response/Error; error stays empty whenever it returns false.
        /// </summary>
        private bool IsError( XDocument document, out string error )
        {
            error = string.Empty;
            var responseNode = document.Element( "Response" );
            if( responseNode == null )
            {
                return false;
            }
            var errorNode = responseNode.Element( "Error" );
            if( errorNode != null )
            {
                error = (string)errorNode;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Collects every Comment Id under Tickets/Ticket/Comments at any depth and returns the
        /// largest, or null when there are none.
        /// </summary>
        private long? GetMaxCommentIDFromXMLDocument( XDocument document )
        {
            var commentIDs = from ts in document.Descendants( "Tickets" )
                             from t in ts.Descendants( "Ticket" )
                             from cs in t.Descendants( "Comments" )
                             from c in cs.Descendants( "Comment" )
                             select Convert.ToInt64( c.Attribute( "Id" ).Value );

            if( commentIDs.Any() )
            {
                return commentIDs.Max(); // Fetch the max comment id and update the LastCommentID
            }
            return null;
        }

        private Ticket[] GetTicketsFromXMLDocument( XDocument document )
        {
            // Yields one Ticket per qualifying comment, so a ticket with two new comments appears
            // twice. Comments at or below LastCommentID are skipped, as are those whose Email
            // exactly matches the user's (a case-sensitive comparison).
            var comments = 
                from ts in document.Descendants( "Tickets" )
                from t  in ts.Descendants( "Ticket" )
                from cs in t.Descendants( "Comments" )
                from c  in cs.Descendants( "Comment" )
                where long.Parse( c.Attribute("Id").Value ) > ( settings.LastCommentID ?? 0 ) && 
                                ((string)c.Element("Email")) != settings.Email
                select new {
                    // Ticket IDs are parsed as int, while comment IDs are parsed as long.
                    ID      = int.Parse( t.Attribute( "Id" ).Value ),
                    Subject = (string)t.Element( "Subject" ),
                    Content = RemoveEmptyLines( (string)c.Element( "Text" ) )
                };

            return comments.Select( n => new Ticket()
            {
                ID = n.ID,
                Subject = n.Subject,
                Content = n.Content
            } ).ToArray();
        }

        // If server replies in HTML, maybe on some browsers there would be too much empty space, so cut it
        private string RemoveEmptyLines( string text )
        {
            // Collapses a run of two or more line breaks, with any whitespace between them, into
            // one Environment.NewLine; for example "a\n\n  \nb" becomes a, NewLine, b, while a
            // single line break is left unchanged.
            string removeWhitespaceRegex = @"(\r?\n\s*){2,}";
            return Regex.Replace( text, removeWhitespaceRegex, Environment.NewLine );
        }

        protected override void OnClosing( CancelEventArgs e )
        {
            // Releases the tray icon before the window finishes closing.
            TraybarIcon.Dispose();
            base.OnClosing( e );
        }

        private void timer_Tick( object sender, EventArgs e )
        {
            // The return value is ignored, so failures during polling only change the tray state
            // or show a message box and never open settings.
            ShowNewTickets();
        }

        private void MenuItemQuit_Click( object sender, RoutedEventArgs e )
        {
            Close();
        }

        /// <summary>
        /// Repeats the dialog while the check after a save still asks for settings, and cancelling
        /// ends the loop. If the timer was stopped, for example after an ErrorException, it
        /// restarts it at the normal interval.
        /// </summary>
        private void MenuSettings_Click( object sender, RoutedEventArgs e )
        {
            if( settingsWindow != null ) // Can't open settings window several times
            {
                settingsWindow.Focus();
                return;
            }
            bool retry = false;
            bool success;
            do
            {
                settingsWindow = new SettingsWindow();
                success = (settingsWindow.ShowDialog() == true);
                settingsWindow = null;

                if( success )
                {
                    retry = ShowNewTickets();
                }
            }
            while( success && retry );

            // Only reached after a check that returned false; a running timer keeps whatever
            // interval that check set.
            if( success && !timer.IsEnabled )
            {
                // Update timer if needed. Since the settings have changed and we have connection - time interval has been set back to normalTimeInterval
                this.timer.Interval = TimeSpan.FromMinutes( NormalTimeInterval );
                timer.Start();
            }
        }
    }
}
