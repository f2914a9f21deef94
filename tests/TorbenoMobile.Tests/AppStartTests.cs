using System.Diagnostics;
using System.IO;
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
        // Runs the host on the device folder with the commands, and returns what it printed.
        static string RunHost(string home, params string[] commands)
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(System.AppContext.BaseDirectory, "AndroidHost.dll") + " \"" + home + "\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            using var host = Process.Start(start);
            var output = host.StandardOutput.ReadToEndAsync();
            foreach (var command in commands)
                host.StandardInput.WriteLine(command);
            host.StandardInput.WriteLine("quit");
            Assert.True(host.WaitForExit(120000), "the host did not end");
            return output.Result;
        }

        [Fact]
        public async Task MainPageStartedThroughTheAppShowsTheTabsOfTheCachedHomePageInfo()
        {
            using var app = await AppOnDevice.StartAsync();
            var space = await app.AddCurrentSpaceAsync(new ServerSettings { Host = "http://127.0.0.1:9", ProjectName = "P", UserName = "u", Password = "x" });
            await space.WriteTextAsync("HomePageInfo.json", "{\"status\":\"ok\",\"msg\":null,\"data\":{\"ModulSiteDiary\":true}}");

            var output = RunHost(app.Home);

            Assert.Contains("== HomeView", output);
            var tabs = output.Split('\n').Last(l => l.StartsWith("tabs: "));
            Assert.Equal("tabs: *Start | Sync | Setup | Hilfe | Zaltenex | Dateien | Bautagebuch | Mitglieder", tabs.TrimEnd());
        }
    }
}
