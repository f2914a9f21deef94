/*
 * These tests check how the data source builds its requests to the project server and reads the
 * answers. Each test starts the app on a throwaway device folder (AppOnDevice). Where the server's
 * answers matter, requests go to a loopback ProjectServer, which records every raw URL and replies
 * with a body chosen by the request's mode parameter. A test fills the server's Bodies first, then
 * calls the Remote data source, then checks the recorded query or the parsed result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Net;
using Torbeno.Mobile;
using Torbeno.Mobile.Data;
using Torbeno.Mobile.Networking;
using Torbeno.Mobile.NorroTor;
using Xunit;
using AppContext = Torbeno.Mobile.AppContext;

namespace TorbenoMobile.Tests
{
    // Requests to the project server and the reading of its answers through the data source, as
    // the sync jobs (Remote) and the screens (Local) call it.
    [Collection(MvxStartTests.Collection)]
    public class DataSourceTests
    {
        [Fact]
        public async Task RequestUriCarriesTheLoginAndTheExtraParametersEscapedAndOnce()
        {
            using var server = new ProjectServer();
            using var app = await AppOnDevice.StartAsync();
            // The password mixes characters that are special in a query. It must come back
            // percent-escaped, with the space as %20 and not as '+': "p&w=1 +" becomes
            // p%26w%3D1%20%2B.
            var online = app.Context.GetDataSource(new ServerSettings { Host = server.Url, ProjectName = "Bau 7", UserName = "ute", Password = "p&w=1 +" }, RetrievalMode.Remote);
            var file = new UrlParameter("fileName", "Plan EG/1&2 ä.pdf");

            // The same fileName parameter is passed twice, but the query must still carry it only
            // once.
            await online.GetAsync<string>("getX", null, null, file, file, new UrlParameter("nr", "8231"));

            // Query keeps each pair in its escaped form, so the asserts compare against encoded
            // text.
            var query = server.Query(0);
            Assert.StartsWith("/Quicklink/MoConnect.aspx?", server.RawUrls[0]);
            Assert.Contains("user=ute", query);
            Assert.Contains("pass=p%26w%3D1%20%2B", query);
            Assert.Contains("proj=Bau%207", query);
            Assert.Contains("isOffice=False", query);
            Assert.Contains("mode=getX", query);
            Assert.Contains("platform=android", query);
            // The slash, the ampersand and the spaces are escaped, and 'ä' goes as its two UTF-8
            // bytes, %C3%A4.
            Assert.Single(query, p => p == "fileName=Plan%20EG%2F1%262%20%C3%A4.pdf");
            Assert.Single(query, p => p.StartsWith("nr="));
            // A login with a password sends no access key.
            Assert.DoesNotContain(query, p => p.StartsWith("acckey="));

            // Without a password the login's access key goes along.
            var keyed = app.Context.GetDataSource(new ServerSettings { Host = server.Url, ProjectName = "Bau 7", UserName = "ute", Password = "", AccessKey = "k/1" }, RetrievalMode.Remote);
            await keyed.GetAsync<string>("getX", null, null);
            Assert.Contains("acckey=k%2F1", server.Query(1));
        }

        [Fact]
        public async Task AnswersAreReadWrappedOrBareAndAnErrorBodyFails()
        {
            using var server = new ProjectServer();
            using var app = await AppOnDevice.StartAsync();
            // This is the wrapped answer shape, with status, msg and data, given here as a
            // refusal.
            const string refused = "{\"status\":\"error\",\"msg\":\"Zugang gesperrt\",\"data\":null}";
            server.Bodies["getHomePageInfo"] = "{\"status\":\"ok\",\"msg\":null,\"data\":{\"ProjNameLong\":\"Neubau Nord\"}}";
            // This body has no wrapper, so the data source must also accept the object bare.
            server.Bodies["getUsersInfo"] = "{\"Users\":[{\"Id\":5,\"Name\":\"Meier\"}]}";
            server.Bodies["getWsList"] = refused;
            server.Bodies["getRoomsInfo"] = refused;
            // A second error shape, using Status and Message, is read as a failure too.
            server.Bodies["getFileTreeFileInfo"] = "{\"Status\":\"error\",\"Message\":\"Datei fehlt\"}";
            await app.AddCurrentSpaceAsync(new ServerSettings { Host = server.Url, ProjectName = "P", UserName = "u", Password = "x" });
            var online = app.Context.GetDataSource(RetrievalMode.Remote);

            Assert.Equal("Neubau Nord", (await online.GetHomeScreenInfo()).ProjNameLong);
            Assert.Equal("Meier", Assert.Single((await online.GetUsersInfo()).Users).Name);
            var failed = await Assert.ThrowsAsync<SyncActionFailedException>(() => online.GetOfficeLoginInfo());
            // For the wrapped shape, the failure message joins msg and the status as "msg /
            // (status: status)".
            Assert.Equal("Zugang gesperrt / (status: error)", failed.Message);
            failed = await Assert.ThrowsAsync<SyncActionFailedException>(() => online.GetFileTreeFileInfo(3));
            // For the Status/Message shape, the message is the fixed prefix followed by Message.
            Assert.Equal("Ein Fehler aufgetreten: Datei fehlt", failed.Message);

            // A refused room list reads as an empty picker list.
            var rooms = await online.Snags.GetRoomsInfo();
            Assert.Empty(rooms.Rooms);
            Assert.Empty(rooms.PickerItems);
            Assert.Equal("picker", rooms.SelectType);

            // The screens read the answer the sync cached, unwrapped the same way.
            ZaltenexDataSource.ClearCaches();
            Assert.Equal("Neubau Nord", (await app.Context.DataSource.GetHomeScreenInfo()).ProjNameLong);
        }

        // The space database is opened once and kept; a reset of the space's data makes it anew.
        [Fact]
        public async Task SpaceDatabaseIsKeptOpenAndMadeAnewAfterAReset()
        {
            using var app = await AppOnDevice.StartAsync();
            // The host is a loopback port that no server in this test answers on, because only
            // local storage is used.
            var space = await app.AddCurrentSpaceAsync(new ServerSettings { Host = "http://127.0.0.1:9", ProjectName = "P", UserName = "u", Password = "x" });
            var db = await app.Context.DataSource.OpenDatabaseAsync();
            Assert.Same(db, await app.Context.DataSource.OpenDatabaseAsync());

            // The reset works on the current settings that AddCurrentSpaceAsync set.
            await new SpaceAdministration(app.Context).ResetAsync(app.State.GetCurrentSettings());

            Assert.NotSame(db, await app.Context.DataSource.OpenDatabaseAsync());
            // The new database file sits at the same relative path inside the space.
            Assert.True(await space.ExistsAsync("db\\main.sqlite"));
        }
    }

    // The app's state, context and space joined as Setup.CreateApp joins them, on a fresh device
    // data folder: the Personal folder, which .NET puts below HOME (as Documents) and reports only
    // once it exists. Dispose deletes it.
    sealed class AppOnDevice : IDisposable
    {
        /// <summary>
        /// HOME is captured when the object is built, so Dispose can restore it even if StartAsync
        /// fails.
        /// </summary>
        private readonly string previousHome = Environment.GetEnvironmentVariable("HOME");
        private readonly string home = Path.Combine(Path.GetTempPath(), "device-" + Guid.NewGuid().ToString("N"));

        public AppState State { get; private set; }
        public AppContext Context { get; private set; }
        public string Home => home;

        public static async Task<AppOnDevice> StartAsync()
        {
            var app = new AppOnDevice();
            // HOME must change before any folder lookup, so that Personal resolves below the
            // temporary folder.
            Environment.SetEnvironmentVariable("HOME", app.home);
            try
            {
                // DoNotVerify returns the path even though the folder does not exist yet, and
                // creating it lets later lookups report it.
                Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify));
                // The app state is read from the new, empty folder, so every test starts with no
                // saved spaces.
                app.State = await AppState.Retrieve(() => new FileSystemAndroid(false), false);
                var sysInfo = new UserSystemInfo { Platform = "android", OSVersion = "14", AppVersionNr = "2.3.2" };
                var watchStorage = new SDCardRemovedBroadcastReceiver();
                // The connectivity service comes from the instrumentation's target context. The
                // file-system factory reads SaveOnSDCard each time it is called, so it follows
                // later changes to that setting.
                app.Context = new AppContext(
                    app.State, (ap, ap2FA) => new HttpClientWP8(ap, ap2FA), new NetworkingAndroid(null, (ConnectivityManager)new Instrumentation().TargetContext.GetSystemService(Android.Content.Context.ConnectivityService), new NetworkStatusBroadcastReceiver()),
                    new JsonSerializerWP7(), () => new FileSystemAndroid(app.State.SaveOnSDCard),
                    sysInfo,
                    new WatchStorageAndroid(watchStorage));
                return app;
            }
            catch
            {
                // On failure, HOME is restored and the folder is removed before the exception goes
                // on to the caller.
                app.Dispose();
                throw;
            }
        }

        // Saved and made current as the project-room screens do, then set as the current space.
        public async Task<Space> AddCurrentSpaceAsync(ServerSettings settings)
        {
            await State.SaveCredentials(settings);
            await State.SetCurrentSettings(settings);
            // The space is built from the settings that State now reports as current, not from the
            // argument.
            var space = new Space(State, State.GetCurrentSettings(), new FileSystemAndroid(State.SaveOnSDCard), new JsonSerializerWP7());
            // Data-source calls that take no settings run after this and rely on this space being
            // current.
            Context.CurrentSpace = space;
            return space;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("HOME", previousHome);
            // Deletion is recursive, because the app leaves databases and files below home.
            Directory.Delete(home, true);
        }
    }

    // A project server on a free loopback port: answers each mode with its body (empty if none)
    // and keeps the request URLs.
    sealed class ProjectServer : IDisposable
    {
        private readonly LoopbackServer server;

        public Dictionary<string, string> Bodies { get; } = new Dictionary<string, string>();
        public List<string> RawUrls { get; } = new List<string>();
        public string Url => server.BaseUrl;

        public ProjectServer()
        {
            server = new LoopbackServer(c =>
            {
                // Requests may be handled off the test's thread, so adding to the list is locked.
                lock (RawUrls)
                {
                    RawUrls.Add(c.Request.RawUrl);
                }
                // A request without mode looks up the empty key. With no stored body, the reply is
                // an empty body with status 200.
                Bodies.TryGetValue(c.Request.QueryString["mode"] ?? "", out var body);
                c.Response.ContentType = "application/json; charset=utf-8";
                LoopbackServer.Write(c.Response, 200, body ?? "");
            });
        }

        public string[] Query(int request)
        {
            var raw = RawUrls[request];
            // Everything after the first '?' is split on '&'. If there is no '?', IndexOf gives
            // -1, so the whole URL is split.
            return raw.Substring(raw.IndexOf('?') + 1).Split('&');
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }
}
