/*
 * Exposes a single redirect URI string as a public static, reassignable field.
 */
using IdentityModel.OidcClient;
using System.Net.Http;
using Newtonsoft.Json;
using Cirrious.CrossCore;
using IdentityModel;

namespace Torbeno.Mobile.Core
{
    public static class OidcConstants
    {
        public static string RedirectUri = "norrotor-auth://callback";
    }
}
