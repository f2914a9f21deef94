/*
 * Wraps an error message as EventArgs so event handlers can read it.
 */
using System;

namespace Torbeno.Mobile.ApplicationObjects
{
    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(string message)
        {
            Message = message;
        }

        /// <summary>
        /// Set only by the constructor; a null message is stored as given.
        /// </summary>
        public string Message { get; private set; }
    }
}
