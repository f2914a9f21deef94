using System;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Net;
using Torbeno.Mobile;
using Torbeno.Mobile.Networking;
using Torbeno.Mobile.NorroTor;
using Xunit;
using AppContext = Torbeno.Mobile.AppContext;

namespace TorbenoMobile.Tests
{
    // A login check the server refuses for two-factor authentication, through AppContext as Setup builds it.
    // The device's Personal folder is a fresh temp folder for the test (on Unix .NET gives $HOME/Documents).
    [Collection(MvxStartTests.Collection)]
    public class CheckLoginTests
    {
        [Fact]
        public async Task TwoFactorRefusalOfTheLoginCheckEndsInItsMessage()
        {
            var home = Environment.GetEnvironmentVariable("HOME");
            var personal = Directory.CreateTempSubdirectory("checklogin").FullName;
            Directory.CreateDirectory(Path.Combine(personal, "Documents"));
            Environment.SetEnvironmentVariable("HOME", personal);
            try
            {
                string body = null, mode = null;
                using var server = new LoopbackServer(c =>
                {
                    mode = c.Request.QueryString["mode"];
                    c.Response.AddHeader("X-Torbeno-Auth-Source", "2fa_mail");
                    LoopbackServer.Write(c.Response, 401, body);
                });

                var state = await AppState.Retrieve(() => new FileSystemAndroid(false), false);
                var connectivity = (ConnectivityManager)new Instrumentation().TargetContext.GetSystemService(Context.ConnectivityService);
                var context = new AppContext(
                    state, (ap, ap2FA) => new HttpClientWP8(ap, ap2FA), new NetworkingAndroid(null, connectivity, new NetworkStatusBroadcastReceiver()),
                    new JsonSerializerWP7(), () => new FileSystemAndroid(state.SaveOnSDCard),
                    new UserSystemInfo { Platform = "android" }, new WatchStorageAndroid(new SDCardRemovedBroadcastReceiver()));
                var login = new ServerSettings { Host = server.BaseUrl, ProjectName = "Neubau", UserName = "polier", Password = "geheim" };

                // With the 2FA parameters the code is asked for; a project login has no office login to keep it.
                body = HttpClientTests.TwoFactorBody;
                var result = await context.CheckLoginAsync(login);
                Assert.Equal("checkLogin", mode);
                Assert.False(result.Success);
                Assert.False(result.ServerIsAccessible);
                Assert.Equal("Kein Büro-Login.", result.ErrorMessage);

                // Without them the server's message is shown.
                body = "{\"status\":\"error\",\"msg\":\"Zwei-Faktor-Anmeldung gesperrt\"}";
                result = await context.CheckLoginAsync(login);
                Assert.False(result.Success);
                Assert.Equal("Zwei-Faktor-Anmeldung gesperrt", result.ErrorMessage);
            }
            finally
            {
                Environment.SetEnvironmentVariable("HOME", home);
                Directory.Delete(personal, true);
            }
        }
    }
}
