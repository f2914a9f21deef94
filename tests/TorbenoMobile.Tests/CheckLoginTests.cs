using System.Threading.Tasks;
using Torbeno.Mobile;
using Xunit;

namespace TorbenoMobile.Tests
{
    // A login check the server refuses for two-factor authentication, through AppContext as Setup builds it.
    [Collection(MvxStartTests.Collection)]
    public class CheckLoginTests
    {
        [Fact]
        public async Task TwoFactorRefusalOfTheLoginCheckEndsInItsMessage()
        {
            using var app = await AppOnDevice.StartAsync();
            string body = null, mode = null;
            using var server = new LoopbackServer(c =>
            {
                mode = c.Request.QueryString["mode"];
                c.Response.AddHeader("X-Torbeno-Auth-Source", "2fa_mail");
                LoopbackServer.Write(c.Response, 401, body);
            });

            var login = new ServerSettings { Host = server.BaseUrl, ProjectName = "Neubau", UserName = "polier", Password = "geheim" };

            // With the 2FA parameters the code is asked for; a project login has no office login to keep it.
            body = HttpClientTests.TwoFactorBody;
            var result = await app.Context.CheckLoginAsync(login);
            Assert.Equal("checkLogin", mode);
            Assert.False(result.Success);
            Assert.False(result.ServerIsAccessible);
            Assert.Equal("Kein Büro-Login.", result.ErrorMessage);

            // Without them the server's message is shown.
            body = "{\"status\":\"error\",\"msg\":\"Zwei-Faktor-Anmeldung gesperrt\"}";
            result = await app.Context.CheckLoginAsync(login);
            Assert.False(result.Success);
            Assert.Equal("Zwei-Faktor-Anmeldung gesperrt", result.ErrorMessage);
        }
    }
}
