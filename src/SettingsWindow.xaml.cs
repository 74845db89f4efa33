/*
 * Edits the stored notifier settings: the window binds its controls to a NotifierSettings instance
 * and copies the password into the password box, which is handled outside the binding. Save
 * validates the email, password and address and normalises the address. It then persists
 * everything and closes with DialogResult true, which MainWindow reads to decide whether to check
 * again or quit.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Text.RegularExpressions;

namespace drateDex.Helpdesk.Notifier
{
    public partial class SettingsWindow: Window
    {
        /// <summary>
        /// Edited in place through data binding; nothing is persisted unless Save succeeds.
        /// </summary>
        private NotifierSettings settings = new NotifierSettings();

        public SettingsWindow()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(SettingsWindow_Loaded);
        }
        
        void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.DataContext = settings;
            PasswordTextBox.Password = settings.Password;
        }

        /// <summary>
        /// Stops at the first failing check and returns its message; only a passing address check
        /// writes the normalised address back to settings.
        /// </summary>
        private bool ValidateData(out string error)
        {
            error = string.Empty;

            // Validate email
            string pattern = @"^([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$";
            var regex = new Regex( pattern );
            if( !regex.Match( settings.Email ).Success )
            {
                error = "Invalid E-mail address!";
                return false;
            }

            // Validate password
            if( PasswordTextBox.Password.Length == 0 )
            {
                error = "Password field cannot be empty!";
                return false;
            }

            // Fix Helpdesk address and see if it's valid Uri
            string address = settings.HelpdeskAddress;
            if( string.IsNullOrWhiteSpace( address ) )
            {
                error = "Helpdesk address field cannot be empty!";
                return false;
            }

            if( !address.StartsWith( "http://" ) && !address.StartsWith( "https://" ) )
            {
                address = "https://" + address;
            }

            try
            {
                // The Uri is built only to throw on invalid input and is then discarded.
                new Uri( address, UriKind.Absolute );
                settings.HelpdeskAddress = address;
            }
            catch( Exception )
            {
                error = "Invalid Helpdesk Address!";
                return false;
            }

            return true;
        }

        private void Save_Click( object sender, RoutedEventArgs e )
        {
            string error;
            if( !ValidateData( out error ) )
            {
                MessageBox.Show( error, "Invalid Data", MessageBoxButton.OK, MessageBoxImage.Error );
                return;
            }

            // Store changed settings
            settings.Password = PasswordTextBox.Password;
            settings.LastAttemptSuccessfull = false; //server address etc. may have changed so we want to make sure that successfull connection is established before showing connection error messages
            settings.Save();

            // Makes ShowDialog return true in MainWindow, which then re-runs the ticket check.
            DialogResult = true; // Success
            Close();
        }
    }
}
