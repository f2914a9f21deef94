using System;

namespace Torbeno.Mobile
{
    /// <summary>
    /// Thrown by sync jobs when the server gives no data for the login, which means the login is
    /// no longer valid.
    /// </summary>
    public class AuthenticationException : Exception
    {
        public AuthenticationException() : base("Anmeldung am Server fehlgeschlagen.")
        {
        }
    }
}
