using System.Collections.Generic;

namespace Torbeno
{
    /// <summary>
    /// The logins a server offers for the office account ("getAuthenticationSetup").
    /// </summary>
    public class AuthenticationSetup
    {
        public bool IsBrowserAuthenticationAvailable { get; set; }
        public List<AuthenticationOption> AuthenticationOptions { get; set; }
    }
}
