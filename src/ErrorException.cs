/*
 * Carries the error text a server response reported in its Error element.
 */
using System;

namespace drateDex.Helpdesk.Notifier
{
    public class ErrorException : Exception
    {
        public ErrorException( string errorMessage )
            : base( errorMessage )
        {
        }
    }
}
