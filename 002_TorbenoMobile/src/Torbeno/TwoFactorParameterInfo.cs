using System;

namespace Torbeno
{
    /// <summary>
    /// State of a two-factor login: the server's login token, the mail-login key (Guid), the
    /// expiry in round-trip ("O") format, the address the code went to, the code the user typed and
    /// a message from the server.
    /// </summary>
    public class TwoFactorParameterInfo
    {
        public string Token { get; set; }
        public Guid Guid { get; set; }
        public string ExpirationDate { get; set; }
        public string Email { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }

        public TwoFactorParameterInfo()
        {
        }

        public TwoFactorParameterInfo(string token, Guid guid, string expirationDate, string email, string code)
        {
            Token = token;
            Guid = guid;
            ExpirationDate = expirationDate;
            Email = email;
            Code = code;
        }
    }
}
