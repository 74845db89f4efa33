/*
 * Wraps the application's Properties.Settings.Default store, with each property reading and
 * writing it directly and keeping no copy of its own. Values live in memory until Save persists
 * them. The string setters trim their input and raise PropertyChanged, and LastCommentID maps null
 * to a -1 sentinel.
 */
using System;
using System.ComponentModel;

namespace drateDex.Helpdesk.Notifier
{
    /// <summary>
    /// Represents all that can be set in the options dialog
    /// Also a convenience wrapper around the boring Settings class
    /// </summary>
    public class NotifierSettings : INotifyPropertyChanged
    {
        #region CONSTRUCTOR & FIELDS

        /// <summary>
        /// Any stored value below 0 reads as null, while 0 and above are returned as they are, so 0
        /// is a valid ID.
        /// </summary>
        public long? LastCommentID
        {
            get
            {
                if (Properties.Settings.Default.LastCommentID > -1)
                {
                    return Properties.Settings.Default.LastCommentID;
                }
                else
                {
                    return null;
                }
            }
            set
            {
                if (value == null)
                {
                    Properties.Settings.Default.LastCommentID = -1;
                }
                else
                {
                    Properties.Settings.Default.LastCommentID = value.Value;
                }
            }
        }

        /// <summary>
        /// Raises no change notification, unlike the string properties.
        /// </summary>
        public bool LastAttemptSuccessfull
        {
            get { return Properties.Settings.Default.LastAttemptSuccessfull; }
            set { Properties.Settings.Default.LastAttemptSuccessfull = value; }
        }

        public string HelpdeskAddress
        {
            get { return Properties.Settings.Default.HelpdeskAddress; }
            set
            {
                // Trim strips surrounding whitespace, so " x " is stored as "x", and the
                // notification lets bound views refresh.
                Properties.Settings.Default.HelpdeskAddress = value.Trim();
                NotifyPropertyChanged("HelpdeskAddress");
            }
        }

        public string Email
        {
            get { return Properties.Settings.Default.Email; }
            set
            {
                Properties.Settings.Default.Email = value.Trim();
                NotifyPropertyChanged("Email");
            }
        }

        public string Password
        {
            get { return Properties.Settings.Default.Password; }
            set
            {
                Properties.Settings.Default.Password = value.Trim();
                NotifyPropertyChanged("Password");
            }
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion INotifyPropertyChanged Members

        #region NotifyPropertyChanged

        /// <summary>
        /// Persists every changed setting, while setters alone change only the in-memory values.
        /// </summary>
        public void Save()
        {
            Properties.Settings.Default.Save();
        }

        public void NotifyPropertyChanged(string propertyName)
        {
            // Skipped when there are no subscribers.
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
