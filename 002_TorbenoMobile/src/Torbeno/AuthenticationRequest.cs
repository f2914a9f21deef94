using System;

namespace Torbeno
{
    /// <summary>
    /// The request of the office key exchange: it is posted as JSON to Url, the scanned
    /// ".../api/officeapp/kex/..." address, and names the device user asking for access.
    /// </summary>
    public class AuthenticationRequest
    {
        public string Url { get; set; }
        public string DeviceUserName { get; set; }

        public AuthenticationRequest(Uri torbenoUrl, string deviceUserName)
        {
            Url = torbenoUrl.AbsoluteUri;
            DeviceUserName = deviceUserName;
        }
    }
}
