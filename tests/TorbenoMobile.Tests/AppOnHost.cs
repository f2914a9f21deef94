using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace TorbenoMobile.Tests
{
    // The app run by the host example in a process of its own, on a device data folder a test prepared.
    static class AppOnHost
    {
        // Runs the host on the device folder with the commands, and returns what it printed.
        public static string Run(string home, params string[] commands)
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
        public sealed class ProjectServerProcess : System.IDisposable
        {
            private readonly Process process;
            private readonly string data = Path.Combine(Path.GetTempPath(), "server-" + System.Guid.NewGuid().ToString("N"));

            public ProjectServerProcess()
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
            public string Data => data;

            public void Dispose()
            {
                process.Kill();
                process.WaitForExit();
                Directory.Delete(data, true);
            }
        }

        // The commands that tick and confirm the privacy agreement, add the server's project "demo" in Setup,
        // check, save and activate it and synchronise it, followed by the given ones.
        public static string[] AddProjectRoomAndSync(string serverUrl, params string[] then) => new[]
        {
            "dialog checkbox", "dialog Bestätigen", "tab Setup", "menu Neues Projekt...",
            "type Server " + serverUrl, "type Projekt demo", "type User demo", "type Password demo",
            "tap Überprüfen", "tap Speichern", "tap Als aktiv setzen", "tab Sync", "tap Synchronisieren", "dialog OK",
        }.Concat(then).ToArray();

        // What the host printed after the last command.
        public static string LastScreen(string output) => output.Substring(output.LastIndexOf("\n> "));
    }
}
