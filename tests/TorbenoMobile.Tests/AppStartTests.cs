using System.Linq;
using System.Threading.Tasks;
using Torbeno.Mobile;
using Xunit;

namespace TorbenoMobile.Tests
{
    // The app as Android starts it: the host example launches the splash activity on the stand-in
    // device in a process of its own, with the device data folder a test prepared (HOME is set
    // for the test process too, so the classes that prepare one run one after another).
    [Collection(MvxStartTests.Collection)]
    public class AppStartTests
    {
        [Fact]
        public async Task MainPageStartedThroughTheAppShowsTheTabsOfTheCachedHomePageInfo()
        {
            using var app = await AppOnDevice.StartAsync();
            var space = await app.AddCurrentSpaceAsync(new ServerSettings { Host = "http://127.0.0.1:9", ProjectName = "P", UserName = "u", Password = "x" });
            await space.WriteTextAsync("HomePageInfo.json", "{\"status\":\"ok\",\"msg\":null,\"data\":{\"ModulSiteDiary\":true}}");

            var output = AppOnHost.Run(app.Home);

            Assert.Contains("== HomeView", output);
            var tabs = output.Split('\n').Last(l => l.StartsWith("tabs: "));
            Assert.StartsWith("tabs: *Start | Sync | Setup | Hilfe | Zaltenex | Dateien | Bautagebuch | Mitglieder (bar ", tabs);
        }

        // An exception that nothing in the app catches (here the file list's view switch before the
        // first sync) ends the app, and is written to the log the diagnostic upload sends.
        [Fact]
        public async Task UnhandledExceptionIsWrittenToTheLog()
        {
            using var app = await AppOnDevice.StartAsync();
            await app.AddCurrentSpaceAsync(new ServerSettings { Host = "http://127.0.0.1:9", ProjectName = "P", UserName = "u", Password = "x" });

            AppOnHost.Run(app.Home, "tab Dateien", "menu Schalte Ansicht um");

            var logs = System.IO.Directory.GetFiles(System.IO.Path.Combine(app.Home, "Documents", "nlog"), "*-general.txt");
            Assert.Contains(logs, log => System.IO.File.ReadAllText(log).Contains("CurrentDomain_UnhandledException -- System.ArgumentNullException"));
        }
    }
}
