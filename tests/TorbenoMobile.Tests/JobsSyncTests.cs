/*
 * Drives the mobile app on the host with text commands and checks the Sync, multi-room sync,
 * Start, Help, web portal and member tabs by their screen output and by what the local project
 * server wrote to its data folder. Each test gets a JobsDevice, a temporary home folder for the
 * app, and all but one also start a ProjectServerProcess; both are disposed by `using`.
 * AppOnHost.Run returns the whole transcript, which tests either slice from a command's echo ("\n>
 * command") onwards or reduce to its last screen. JobsDevice's static helpers build the room-setup
 * commands and read or rewrite the files of the server's "demo" project.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace TorbenoMobile.Tests
{
    // A fresh device folder for a host run (the host sets HOME in its own process only).
    sealed class JobsDevice : IDisposable
    {
        /// <summary>
        /// A new GUID in "N" form (32 hex digits, no hyphens) gives every device its own folder, so
        /// app state from one test never reaches another.
        /// </summary>
        public string Home { get; } = Path.Combine(Path.GetTempPath(), "device-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The folder exists from construction on, and it outlives each Run call, so one device can
        /// carry saved rooms and data from one run into the next.
        /// </summary>
        public JobsDevice() => Directory.CreateDirectory(Home);

        /// <summary>
        /// Deletes recursively everything the app stored under the folder.
        /// </summary>
        public void Dispose() => Directory.Delete(Home, true);

        // The commands that confirm the privacy agreement and add the server's project "demo" in Setup
        // without synchronising it, made the active room if asked.
        public static string[] AddProjectRoom(string serverUrl, bool activate) => new[]
        {
            "dialog checkbox", "dialog Bestätigen", "tab Setup", "menu Neues Projekt...",
            "type Server " + serverUrl, "type Projekt demo", "type User demo", "type Password demo", "tap Speichern",
        }.Concat(activate ? new[] { "tap Als aktiv setzen" } : new[] { "back" }).ToArray();

        // The server's member demo gets another password in place of the one it has (the sample's "demo").
        public static void ChangePassword(AppOnHost.ProjectServerProcess server, string password, string from = "demo")
        {
            // The member list of the server's "demo" project, under the server process's own data
            // folder.
            var members = Path.Combine(server.Data, "projects", "demo", "users.json");
            // A plain text replace of the exact JSON fragment, spacing included: if the file does
            // not hold `"Password": "<from>"` for demo, it is written back unchanged and the
            // password stays as it was; e.g. ChangePassword(server, "anders", "geh'eim") only
            // works after an earlier call set "geh'eim".
            File.WriteAllText(members, File.ReadAllText(members).Replace("\"Login\": \"demo\", \"Password\": \"" + from + "\"", "\"Login\": \"demo\", \"Password\": \"" + password + "\""));
        }

        // The names of the files the server received in its upload sessions.
        public static string[] Uploads(AppOnHost.ProjectServerProcess server)
        {
            var uploads = Path.Combine(server.Data, "projects", "demo", "uploads");
            // No uploads folder means the server received nothing, giving an empty array;
            // GetFileName drops the session subfolders, so tests compare bare file names.
            return Directory.Exists(uploads) ? Directory.GetFiles(uploads, "*", SearchOption.AllDirectories).Select(Path.GetFileName).ToArray() : new string[0];
        }
    }

    // Tab "Sync": the current room and diagnostic files (jobs 8 and 10).
    public class SyncJobsTests
    {
        [Fact]
        public void SyncOfTheCurrentRoomBacksItUpOnTheServerAndOpensTheModulesTheServerGrants()
        {
            // Declared before the device, so it is disposed after it.
            using var server = new AppOnHost.ProjectServerProcess();
            using var device = new JobsDevice();

            // The transcript holds the messages from every screen of the setup and the sync.
            var output = AppOnHost.Run(device.Home, AppOnHost.AddProjectRoomAndSync(server.Url));

            Assert.Contains("TextView \"Synchronisierung erfolgreich abgeschlossen\"", output);
            var start = AppOnHost.LastScreen(output);
            Assert.Contains("== HomeView \"DEMO-PROJEKT NEUBAU NORD\"", start);
            Assert.Contains("Mängel | Bautagebuch | Fotos | Mitglieder | QR Planscan", start);
            // The uploaded system info shows the sync really reached the server and was not only
            // reported as done.
            Assert.Contains("UserSystemInfo.json", JobsDevice.Uploads(server));
        }

        [Fact]
        public void QuickSyncBringsTheRecordsButLeavesThePlansOnTheServer()
        {
            // The device lives outside the server's block, so its stored room and records survive
            // into the second run.
            using var device = new JobsDevice();
            // The server stops when this statement ends, so the second run below has no server to
            // reach.
            using (var server = new AppOnHost.ProjectServerProcess())
                AppOnHost.Run(device.Home, JobsDevice.AddProjectRoom(server.Url, true).Concat(new[] { "tab Sync", "row 1", "tap Synchronisieren", "dialog OK" }).ToArray());

            // With the server gone, records synced before still list, but opening a plan that the
            // quick sync left on the server ends in the data-connection error.
            var output = AppOnHost.Run(device.Home, "tab Mängel", "tab Dateien", "row 1", "row 1");

            // If the echo is missing, IndexOf gives -1 and Substring throws, which fails the test
            // rather than searching the whole transcript.
            Assert.Contains("1: 1 / Putzriss / A-EG-01", output.Substring(output.IndexOf("\n> tab Mängel")));
            var plan = AppOnHost.LastScreen(output);
            Assert.Contains("== FileTreeContainerView \"Lageplan.pdf\"", plan);
            Assert.Contains("Fehler: Wahrscheinlich steht zur Zeit keine Datenverbindung zur Verfügung.", plan);
        }

        [Fact]
        public void SyncAndDiagnosticFilesRefusedByTheServerEndWithErrorsAndSaySo()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            using var device = new JobsDevice();
            AppOnHost.Run(device.Home, JobsDevice.AddProjectRoom(server.Url, true));
            // The room keeps the stored password "demo", which the server no longer accepts, so
            // every request of the run below is refused.
            JobsDevice.ChangePassword(server, "neu");

            var output = AppOnHost.Run(device.Home, "tab Sync", "tap Synchronisieren", "back", "menu Diagnostikdateien verschicken...", "dialog OK");

            // Cuts from the sync command's echo up to the echo of "back", so these asserts cannot
            // match the similar login message printed later for the diagnostic files.
            var sync = output.Substring(output.IndexOf("\n> tap Synchronisieren"), output.IndexOf("\n> back") - output.IndexOf("\n> tap Synchronisieren"));
            Assert.Contains("TextView \"Synchronisierung mit Fehlern beendet\"", sync);
            Assert.Contains("Login und/oder Passwort sind nicht korrekt.", sync);
            Assert.Contains("Fehler beim Synchronisieren. Bitte überprüfen Sie Ihre Zugangsdaten", sync);
            var diagnostics = AppOnHost.LastScreen(output);
            Assert.Contains("TextView \"Übertragen von Diagnostikdateien mit Fehlern beendet\"", diagnostics);
            Assert.Contains("Login und/oder Passwort sind nicht korrekt.", diagnostics);
            // Neither the refused sync nor the refused diagnostics left any file on the server.
            Assert.Empty(JobsDevice.Uploads(server));
        }

        [Fact]
        public void SyncAndDiagnosticFilesWithoutPrivacyConsentAskForItAndSendNothing()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            using var device = new JobsDevice();

            // The privacy dialog is cancelled first; Skip(1) drops only AddProjectRoom's "dialog
            // checkbox", so its "dialog Bestätigen" is sent with the box unchecked.
            var output = AppOnHost.Run(device.Home, new[] { "dialog Abbrechen", "dialog OK" }
                .Concat(JobsDevice.AddProjectRoom(server.Url, true).Skip(1))
                .Concat(new[] { "tab Sync", "tap Synchronisieren", "dialog Abbrechen", "dialog OK", "menu Diagnostikdateien verschicken..." }).ToArray());

            // The credentials were still saved, so the room exists even without consent.
            Assert.Contains("Zugangsdaten wurden gespeichert.", output);
            // Sync asks for consent again rather than running.
            Assert.Contains("dialog: Datenschutzvereinbarung", output.Substring(output.IndexOf("\n> tap Synchronisieren")));
            // Sending diagnostic files asks the same way and ends on that dialog.
            Assert.Contains("dialog: Datenschutzvereinbarung", AppOnHost.LastScreen(output));
            Assert.Empty(JobsDevice.Uploads(server));
        }

        [Fact]
        public void DiagnosticFilesAreSentToTheServerOfTheCurrentRoom()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            using var device = new JobsDevice();

            // No sync comes first: sending diagnostics needs only the room made active.
            var output = AppOnHost.Run(device.Home, JobsDevice.AddProjectRoom(server.Url, true)
                .Concat(new[] { "tab Sync", "menu Diagnostikdateien verschicken...", "dialog OK" }).ToArray());

            Assert.Contains("TextView \"Fertig\"", AppOnHost.LastScreen(output));
            var uploads = JobsDevice.Uploads(server);
            Assert.Contains("StorageInfo.txt", uploads);
            // The general report's name varies before its fixed suffix, so only the ending is
            // matched.
            Assert.Contains(uploads, f => f.EndsWith("-general.txt"));
        }
    }

    // Tab "Sync", menu "Mehrere Projekträume synchronisieren..." (job 9).
    public class MultiRoomSyncJobsTests
    {
        [Fact]
        public void SyncOfSeveralRoomsWithNoneCheckedSaysSo()
        {
            using var device = new JobsDevice();

            // No room has been added here, so whatever rows are tapped, the list offers none to
            // sync.
            var output = AppOnHost.Run(device.Home, "dialog checkbox", "dialog Bestätigen", "tab Sync", "menu Mehrere Projekträume synchronisieren...",
                "row 0 MvxListView", "tap Synchronisieren");

            Assert.Contains("TextView \"Kein Projektraum zur Synchronisierung ausgewählt!\"", AppOnHost.LastScreen(output));
        }

        [Fact]
        public void SyncOfSeveralRoomsSyncsEachCheckedRoomWithItsServerAndSumsUp()
        {
            using var first = new AppOnHost.ProjectServerProcess();
            using var second = new AppOnHost.ProjectServerProcess();
            using var device = new JobsDevice();

            // Both rooms are project "demo" on different servers, added without making them
            // active; the second call drops its first command.
            var output = AppOnHost.Run(device.Home, JobsDevice.AddProjectRoom(first.Url, false)
                .Concat(JobsDevice.AddProjectRoom(second.Url, false).Skip(1))
                .Concat(new[] { "tab Sync", "menu Mehrere Projekträume synchronisieren...",
                    "row 0 MvxListView", "row 1 MvxListView", "row 2 MvxListView", "tap Synchronisieren",
                    "menu Mehrere Projekträume synchronisieren..." }).ToArray());

            var screen = output.Substring(output.IndexOf("\n> tap Synchronisieren"));
            Assert.Contains("Synchronisiere Projektraum 2 aus 2: demo", screen);
            // "\r" is removed so the expected "\n" line breaks match on any platform; one
            // "Erfolgreich" line stands for each of the two rooms.
            Assert.Contains("Ergebnisse der Synchronisierung: \nErfolgreich: demo\nErfolgreich: demo\n", screen.Replace("\r", ""));
            // Each server received its own upload, so each room went to its own server.
            Assert.Contains("UserSystemInfo.json", JobsDevice.Uploads(first));
            Assert.Contains("UserSystemInfo.json", JobsDevice.Uploads(second));
            // The list opened again has the rooms of the last run checked.
            var again = AppOnHost.LastScreen(output);
            // The two rooms are told apart only by their server URLs, since both show as DEMO.
            Assert.Contains("1: [x] DEMO / (" + first.Url + ")", again);
            Assert.Contains("2: [x] DEMO / (" + second.Url + ")", again);
        }
    }

    // Tabs "Start" and "Hilfe" (jobs 11 and 12).
    public class StartAndHelpJobsTests
    {
        [Fact]
        public void StartTilesAndHelpMenuSwitchToTheirTabs()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            using var device = new JobsDevice();

            // AddProjectRoomAndSync appends these commands after the sync, so the start screen is
            // the one with the project's tiles.
            var output = AppOnHost.Run(device.Home, AppOnHost.AddProjectRoomAndSync(server.Url, "row 5", "tab Start", "menu Hilfe"));

            // From the tile tap onwards, the snag list with the synced snag must appear.
            var snags = output.Substring(output.IndexOf("\n> row 5"));
            Assert.Contains("== SnagListContainerView \"Mängel\"", snags);
            Assert.Contains("1 / Putzriss / A-EG-01", snags);
            Assert.Contains("== HelpView \"Hilfe\"", AppOnHost.LastScreen(output));
        }

        [Fact]
        public void HelpShowsTheProjectsHelpTextAndMoreOpensItsHelpFolder()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            using var device = new JobsDevice();

            // The Dateien tab is visited first, so Hilfe opening the help folder switches away
            // from the files the tab showed before.
            var output = AppOnHost.Run(device.Home, AppOnHost.AddProjectRoomAndSync(server.Url, "tab Dateien", "tab Hilfe", "menu Mehr..."));

            // The help page comes from the project synced from the server.
            var help = output.Substring(output.IndexOf("\n> tab Hilfe"));
            Assert.Contains("WebView#webView1 Hilfe zum Demo-Projekt: Mängel erfassen", help);
            var files = AppOnHost.LastScreen(output);
            Assert.Contains("== FileTreeContainerView \"Dokumente\"", files);
            Assert.Contains("0: Baustellenordnung.txt", files);
        }

    }

    // Tab "Zaltenex" (job 13).
    public class WebPortalJobsTests
    {
        [Fact]
        public void WebPortalOpensTheServersLoginPageAndSignsInWithTheRoomsLoginQuotesEscapedAndSendsAWrongOneOnce()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            using var device = new JobsDevice();
            // An apostrophe in the password checks that the app's login script escapes it before
            // filling the form.
            JobsDevice.ChangePassword(server, "geh'eim");

            // Only the password command is swapped, so the room stores exactly "geh'eim".
            var output = AppOnHost.Run(device.Home, JobsDevice.AddProjectRoom(server.Url, true)
                .Select(c => c == "type Password demo" ? "type Password geh'eim" : c).Append("tab Zaltenex").ToArray());

            // The app's script filled in and sent the server's login form: the server answers the signed-in portal page.
            var portal = AppOnHost.LastScreen(output);
            Assert.Contains("WebView#webView1 Demo-Projekt Neubau Nord", portal);
            Assert.Contains("Angemeldet als demo.", portal);

            // The server's password changed: the stored one is sent once and the page shows the portal's error.
            JobsDevice.ChangePassword(server, "anders", "geh'eim");
            // A new run on the same device still sends the stored "geh'eim", which the server now
            // refuses.
            Assert.Contains("WebView#webView1 Login und/oder Passwort sind nicht korrekt.", AppOnHost.LastScreen(AppOnHost.Run(device.Home, "tab Zaltenex")));
            // The text before each line's first space is dropped; exactly two lines show the wrong
            // password was sent once and not retried.
            Assert.Equal(new[] { "demo demo: angemeldet", "demo demo: Login und/oder Passwort sind nicht korrekt." },
                File.ReadAllLines(Path.Combine(server.Data, "portal.log")).Select(line => line.Substring(line.IndexOf(' ') + 1)));
        }

        [Fact]
        public void WebPortalSignsInARoomFromTheOfficeProjectListAsTheOfficeUserWithoutProject()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            using var device = new JobsDevice();
            // The room's member demo has another password: only the office account signs in with demo/demo.
            JobsDevice.ChangePassword(server, "anders");

            // The office account keeps demo/demo while the room's member does not, so a successful
            // sign-in proves the office login was used.
            var output = AppOnHost.Run(device.Home, "dialog checkbox", "dialog Bestätigen", "tab Setup", "menu Bürozugang...", "type Server " + server.Url,
                "type Benutzer demo", "type Passwort demo", "tap Speichern", "back", "menu Projektliste...", "row 0", "tab Zaltenex");

            // Signed in without a project, the office user goes on from the portal's start page into the room.
            var portal = AppOnHost.LastScreen(output);
            Assert.Contains("WebView#webView1 Demo-Projekt Neubau Nord", portal);
            Assert.Contains("Angemeldet als demo.", portal);
        }
    }

    // Tab "Mitglieder" (job 28).
    public class MemberDirectoryJobsTests
    {
        [Fact]
        public void MemberFoundBySearchShowsTheServersPageAndItsPhoneAndMailLinksOpenDialerAndMail()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            using var device = new JobsDevice();

            var output = AppOnHost.Run(device.Home, AppOnHost.AddProjectRoomAndSync(server.Url, "tab Mitglieder", "type Suche meier", "row 1",
                "link tel:+49891234567", "link mailto:meier@demo.example?subject=Baustelle"));

            var list = output.Substring(output.IndexOf("\n> tab Mitglieder")).Replace("\r", "");
            // Unfiltered, the company header is followed by both of its members.
            Assert.Contains("(3 rows)\n    0: Muster Bau GmbH\n    1: Demo Nutzer / Bauleitung\n    2: Hans Meier / Polier\n", list);
            // The search keeps the matching members under their company's header.
            Assert.Contains("(2 rows)\n    0: Muster Bau GmbH\n    1: Hans Meier / Polier\n", list);
            // The member page is the server's HTML shown in the WebView.
            Assert.Contains("WebView#WebView Hans Meier, Polier +49 89 1234567 meier@demo.example", output.Substring(output.IndexOf("\n> row 1")));
            // A tel: link starts the dialer with the number as given.
            Assert.Contains("started: android.intent.action.DIAL tel:+49891234567", output);
            // A mailto: link opens a chooser for sending, with address and subject taken from the
            // link.
            Assert.Contains("started: android.intent.action.CHOOSER android.intent.action.SEND message/rfc822 EMAIL=meier@demo.example SUBJECT=Baustelle", output);
        }
    }
}
