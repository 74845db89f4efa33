/*
 * Signals a reply that was not XML or lacked a Response root.
 */
using System;

namespace drateDex.Helpdesk.Notifier
{
    public class UnexpectedResponseException : Exception
    {
        public UnexpectedResponseException()
        {
        }
    }
}
