using Torbeno.Mobile;

namespace Torbeno
{
    /// <summary>
    /// The answer of the office key exchange: the office account's host and user name with an
    /// access key that stands in for the password.
    /// </summary>
    public class AuthenticationResult
    {
        public string Host { get; set; }
        public string UserName { get; set; }
        public string AccessKey { get; set; }

        // The office login these data give; it is a new login, not yet saved.
        public ServerSettings ToWorkSpaceLogin()
        {
            return new ServerSettings
            {
                Host = Host,
                UserName = UserName,
                Password = "",
                AccessKey = AccessKey,
                ProjectName = "office"
            };
        }
    }
}
