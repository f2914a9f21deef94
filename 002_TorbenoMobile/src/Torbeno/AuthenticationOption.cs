namespace Torbeno
{
    /// <summary>
    /// One browser (OIDC) login a server offers: the provider (Authority), the app's client id
    /// there, and the user-name suffix (e.g. "@example.com") of the users who log in with it.
    /// </summary>
    public class AuthenticationOption
    {
        public string Authority { get; set; }
        public string ClientId { get; set; }
        public string RequiredUserNameSuffix { get; set; }
    }
}
