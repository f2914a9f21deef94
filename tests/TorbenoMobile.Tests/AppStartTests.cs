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

        // The server replacement on a copy of its sample project, on a free loopback port.
        sealed class ProjectServer : System.IDisposable
        {
            private readonly Process process;
            private readonly string data = Path.Combine(Path.GetTempPath(), "server-" + System.Guid.NewGuid().ToString("N"));

            public ProjectServer()
            {
                foreach (var file in Directory.GetFiles(Path.Combine(System.AppContext.BaseDirectory, "ServerSample"), "*", SearchOption.AllDirectories))
                {
                    var target = Path.Combine(data, Path.GetRelativePath(Path.Combine(System.AppContext.BaseDirectory, "ServerSample"), file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                }
                process = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(System.AppContext.BaseDirectory, "Server.dll") + " \"" + data + "\" 0")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                });
                Url = process.StandardOutput.ReadLine();
            }

            public string Url { get; }

            public void Dispose()
            {
                process.Kill();
                process.WaitForExit();
                Directory.Delete(data, true);
            }
        }

        // What the host printed after the last command.
        static string LastScreen(string output) => output.Substring(output.LastIndexOf("\n> "));

        [Fact]
        public async Task ProjectRoomAddedInSetupAndSynchronisedShowsTheServerFileTree()
        {
            using var server = new ProjectServer();
            using var app = await AppOnDevice.StartAsync();

            var output = RunHost(app.Home, "dialog Bestätigen", "tab Setup", "menu Neues Projekt...",
                "type Server " + server.Url, "type Projekt demo", "type User demo", "type Password demo",
                "tap Überprüfen", "tap Speichern", "tap Als aktiv setzen", "tab Sync", "tap Synchronisieren", "dialog OK", "tab Dateien");

            Assert.Contains("TextView \"Login OK\"", output);
            var files = LastScreen(output);
            Assert.Contains("0: Dokumente / 1 Dateien", files);
            Assert.Contains("1: Pläne / 2 Dateien", files);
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
