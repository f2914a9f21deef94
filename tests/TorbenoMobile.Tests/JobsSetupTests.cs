/*
 * Runs an app host process with scripted commands and checks the screens it prints for project
 * rooms, office accounts, access codes and general settings. Most tests start a project server
 * process, make a fresh device folder with SetupHost.NewDevice, feed it commands, then cut the
 * printed output with ScreenAfter to check the screen that followed one command. SetupHost.Run
 * starts the host on the device folder and writes each command to its standard input as the script
 * yields it. It gathers standard output under a lock, so a script can read it while the host still
 * runs. WaitFor polls until a probe gives a value, so a script can wait for a mailed code or a
 * browser address. Runs that share a device folder see what earlier runs left in it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using SkiaSharp;
using Xunit;

namespace TorbenoMobile.Tests
{
    // Jobs 1 and 3 (jobs.md §2 A): the project rooms of tab Setup, added by hand, listed and searched, on the
    // host with the server replacement. (The classes of this file run in parallel.)
    public class JobsSetupRoomListTests
    {
        [Fact]
        public void SetupListsTheActiveRoomFirstAndTheSearchKeepsTheRoomsOfTheUser()
        {
            // The using disposes the server process when the test ends, after every host run of
            // the test has finished.
            using var server = new AppOnHost.ProjectServerProcess();
            // AddRoom puts the privacy confirmation and the new room form for user "meier" first;
            // the commands given here save the room, make it active, search for it and clear the
            // search.
            var output = AppOnHost.Run(SetupHost.NewDevice(),
                SetupHost.AddRoom(server.Url, "meier", "meier", "tap Speichern", "tap Als aktiv setzen", "tab Setup", "type Suche meier", "tap Suche leeren"));

            // ScreenAfter returns only the output between this command and the next one, so the
            // list is checked while the search is still in force, before "tap Suche leeren".
            var searched = SetupHost.ScreenAfter(output, "type Suche meier");
            Assert.Contains("0: Aktiv / DEMO / meier / (" + server.Url + ")", searched);
            // No row 1 means the search dropped the room at demo.server.example that a new device
            // already has.
            Assert.DoesNotContain("1: ", searched);
            // After the search is cleared, both rooms are back and the active one stays at row 0.
            var all = AppOnHost.LastScreen(output);
            Assert.Contains("0: Aktiv / DEMO / meier / (" + server.Url + ")", all);
            Assert.Contains("1: DEMO / demo / (demo.server.example)", all);
        }

        [Fact]
        public void ProjectRoomAddedByHandIsRefusedWithAWrongPasswordAsOfficeAndTwice()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            // Four saves in order: a wrong password, then project "office", then the right
            // project, then, from a second "Neues Projekt..." form, "DEMO" again for the same
            // server.
            var output = AppOnHost.Run(SetupHost.NewDevice(), SetupHost.AddRoom(server.Url, "demo", "falsch", "tap Speichern",
                "type Password demo", "type Projekt office", "tap Speichern",
                "type Projekt demo", "tap Speichern", "back",
                "menu Neues Projekt...", "type Server " + server.Url, "type Projekt DEMO", "type User Demo", "type Password demo", "tap Speichern", "back"));

            // The time argument counts from 1, so ScreenAfter with 1, 2, 3 and 4 picks the screens
            // after the four "tap Speichern" commands in script order.
            Assert.Contains("TextView \"Nicht gespeichert: Login und/oder Passwort sind nicht korrekt.\"", SetupHost.ScreenAfter(output, "tap Speichern"));
            Assert.Contains("Projektname ''Office'' ist hier nicht erlaubt!", SetupHost.ScreenAfter(output, "tap Speichern", 2));
            Assert.Contains("TextView \"Zugangsdaten wurden gespeichert.\"", SetupHost.ScreenAfter(output, "tap Speichern", 3));
            Assert.Contains("der Projektraum ''DEMO'' bereits angelegt wurde.", SetupHost.ScreenAfter(output, "tap Speichern", 4));
            var rooms = AppOnHost.LastScreen(output);
            // Two rows: the room the device started with and the one saved on the third try; the
            // refused duplicate adds none.
            Assert.Contains("MvxListView (2 rows)", rooms);
        }
    }

    // Jobs 6 and 7 (jobs.md §2 A): a project room edited, checked, activated, removed, reset and its previews checked.
    public class JobsSetupRoomEditTests
    {
        [Fact]
        public void EditedRoomIsCheckedAgainstTheServerAndActivated()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            // Row 1 is the room just saved, because row 0 holds the active room the device starts
            // with. The first check uses a wrong password and the second the right one.
            var output = AppOnHost.Run(SetupHost.NewDevice(), SetupHost.AddRoom(server.Url, "demo", "demo", "tap Speichern", "back",
                "row 1", "type Password falsch", "tap Überprüfen", "type Password demo", "tap Überprüfen", "tap Als aktiv setzen", "tab Setup"));

            // The first "tap Überprüfen" is the one with the wrong password.
            Assert.Contains("TextView \"Login und/oder Passwort sind nicht korrekt.\"", SetupHost.ScreenAfter(output, "tap Überprüfen"));
            Assert.Contains("TextView \"Login OK\"", SetupHost.ScreenAfter(output, "tap Überprüfen", 2));
            // Making the room active leaves Setup for the HomeView, whose title is the room's
            // project name.
            Assert.Contains("== HomeView \"DEMO\"", SetupHost.ScreenAfter(output, "tap Als aktiv setzen"));
            Assert.Contains("0: Aktiv / DEMO / demo / (" + server.Url + ")", AppOnHost.LastScreen(output));
        }

        [Fact]
        public void RemovedRoomLeavesTheListButTheOnlyRoomIsKept()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            // The added room at row 1 is removed first. The second removal is then tried on row 0,
            // the only room left.
            var output = AppOnHost.Run(SetupHost.NewDevice(), SetupHost.AddRoom(server.Url, "demo", "demo", "tap Speichern", "back",
                "row 1", "menu Entfernen...", "dialog OK", "row 0", "menu Entfernen...", "dialog OK"));

            // With the default time of 1, this is the screen after the first "dialog OK", so after
            // the first removal only.
            var removed = SetupHost.ScreenAfter(output, "dialog OK");
            Assert.Contains("MvxListView (1 rows)", removed);
            Assert.Contains("0: Aktiv / DEMO / demo / (demo.server.example)", removed);
            // The last screen holds the refusal of the second removal.
            Assert.Contains("Der einzige Projektzugang kann nicht entfernt werden.", AppOnHost.LastScreen(output));
        }

        [Fact]
        public void ResetRoomNeedsANewSynchronisationAndThePreviewCheckEnds()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            // The commands given here run after the room is added and synchronised, so a preview
            // check and a reset have local data to act on.
            var output = AppOnHost.Run(SetupHost.NewDevice(), AppOnHost.AddProjectRoomAndSync(server.Url,
                "tab Setup", "row 0", "menu Vorschaubilder prüfen...", "dialog OK", "dialog OK", "menu Zurücksetzen...", "dialog OK", "tab Dateien"));

            // The second "dialog OK" is the one that ends the preview check. The third confirms
            // the reset.
            Assert.Contains("Überprüfung von Vorschaubilder beendet.", SetupHost.ScreenAfter(output, "dialog OK", 2));
            // After the reset, the files tab asks for a new synchronisation instead of listing
            // files.
            Assert.Contains("Bitte führen Sie zunächst eine Synchronisierung durch.", AppOnHost.LastScreen(output));
        }
    }

    // Jobs 4, 5 and 30 (jobs.md §2 A, J): the office account, entered or signed in through the browser, its
    // two-factor code, and the project list it opens.
    public class JobsSetupOfficeTests
    {
        [Fact]
        public void OfficeAccountEnteredByHandListsTheServersRoomsAndTheTappedOneBecomesActive()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            // Two more rooms of the office account "demo" on the server.
            foreach (var (room, name) in new[] { ("altbau", "Altbau Süd"), ("neubau", "Neubau West") })
            {
                // Each extra room is a folder under the server's projects folder. It gets the same
                // users.json as "demo" and a homepage.json that sets only its long name.
                var dir = Path.Combine(server.Data, "projects", room);
                Directory.CreateDirectory(dir);
                File.Copy(Path.Combine(server.Data, "projects", "demo", "users.json"), Path.Combine(dir, "users.json"));
                File.WriteAllText(Path.Combine(dir, "homepage.json"), "{ \"ProjNameLong\": \"" + name + "\" }");
            }

            // This uses the office account menu instead of "Neues Projekt...", so the device gets
            // no room until one is tapped in the project list.
            var output = AppOnHost.Run(SetupHost.NewDevice(), "dialog checkbox", "dialog Bestätigen", "tab Setup",
                "menu Bürozugang...", "type Server " + server.Url, "type Benutzer demo", "type Passwort demo", "tap Speichern", "back",
                "menu Projektliste...", "type Suche neubau", "row 0", "tab Setup", "menu Projektliste...");

            Assert.Contains("Gehen Sie zurück zu ''Einstellungen'' und rufen Sie die Projektliste ab.", SetupHost.ScreenAfter(output, "tap Speichern"));
            // Three rows: demo plus the two rooms made above.
            Assert.Contains("MvxListView (3 rows)", SetupHost.ScreenAfter(output, "menu Projektliste..."));
            // Titles starting with the search text come first, then those containing it.
            var found = SetupHost.ScreenAfter(output, "type Suche neubau");
            // For "neubau", the room neubau starts with the text and comes first. demo follows
            // because its long name "Demo-Projekt Neubau Nord" only contains it. altbau has
            // neither and is left out.
            Assert.Contains("0: neubau - Neubau West / demo\n    1: demo - Demo-Projekt Neubau Nord / demo\n", found);
            Assert.DoesNotContain("2: ", found);
            // Tapping the first search result opens that project at once, with its name in upper
            // case as the HomeView title.
            Assert.Contains("== HomeView \"NEUBAU\"", SetupHost.ScreenAfter(output, "row 0"));
            // The second "tab Setup" shows the new room at the top as the active one, with its
            // long name.
            Assert.Contains("0: Aktiv / NEUBAU / NEUBAU WEST / demo / (" + server.Url + ")", SetupHost.ScreenAfter(output, "tab Setup", 2));
            // The project list opened last no longer offers neubau, so it has two rows.
            var left = AppOnHost.LastScreen(output);
            Assert.Contains("MvxListView (2 rows)", left);
            Assert.DoesNotContain("neubau - ", left);
        }

        [Fact]
        public void SavedOfficeAccountIsMadeCurrentAgainAndTheOtherDeleted()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            var users = Path.Combine(server.Data, "office", "users.json");
            // Adds a second office login by cutting the trailing whitespace and closing bracket
            // off the JSON array and appending an entry. This needs the file to end with "]" and
            // already hold at least one entry, so that the leading comma is valid.
            File.WriteAllText(users, File.ReadAllText(users).TrimEnd().TrimEnd(']') + ", { \"Login\": \"huber\", \"Password\": \"huber\" } ]");

            // demo is saved first and huber second, so huber becomes the current account and demo
            // a saved one. "Als Bürozugang setzen" then switches back to demo, and "Löschen"
            // deletes the other saved account, huber.
            var output = AppOnHost.Run(SetupHost.NewDevice(), "dialog checkbox", "dialog Bestätigen", "tab Setup",
                "menu Bürozugang...", "type Server " + server.Url, "type Benutzer demo", "type Passwort demo", "tap Speichern",
                "type Benutzer huber", "type Passwort huber", "tap Speichern", "back", "menu Bürozugang...",
                "tap Als Bürozugang setzen", "dialog OK", "tap Löschen", "dialog OK", "back", "menu Bürozugang...");

            // The second opening of the office account screen lists demo as saved while huber is
            // current.
            Assert.Contains("0: demo / (" + server.Url + ") / Als Bürozugang setzen / Löschen", SetupHost.ScreenAfter(output, "menu Bürozugang...", 2));
            // After the first "dialog OK", demo is in the login field and huber has moved to the
            // saved list.
            var switched = SetupHost.ScreenAfter(output, "dialog OK");
            Assert.Contains("EditText [demo] (z.B. testarchitekt)", switched);
            Assert.Contains("0: huber / (" + server.Url + ") / Als Bürozugang setzen / Löschen", switched);
            var left = AppOnHost.LastScreen(output);
            Assert.Contains("EditText [demo] (z.B. testarchitekt)", left);
            // With huber deleted and demo current, no saved accounts section is shown.
            Assert.DoesNotContain("Gespeicherte Bürozugänge", left);
        }

        [Fact]
        public void BrowserSignInSavesTheOfficeAccountAndLogoutEndsIt()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            var users = Path.Combine(server.Data, "office", "users.json");
            // Same append as in the test before: a login whose domain goes through the browser
            // sign-in.
            File.WriteAllText(users, File.ReadAllText(users).TrimEnd().TrimEnd(']') + ", { \"Login\": \"anna@sso.demo.example\", \"Password\": \"anna\" } ]");
            // Redirects are off so that SignIn can read the Location header of the server's reply
            // instead of following it.
            using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

            // SetupHost.Run is used because later commands depend on addresses the host prints
            // while it runs.
            var output = SetupHost.Run(SetupHost.NewDevice(), Script);
            // A lazy iterator: each part runs only when Run's loop asks for the next command. So
            // SignIn starts only after the earlier commands were written and the host printed what
            // they caused.
            IEnumerable<string> Script(Func<string> printed)
            {
                foreach (var command in new[] { "dialog checkbox", "dialog Bestätigen", "tab Setup", "menu Bürozugang...", "type Server " + server.Url, "type Benutzer anna@sso.demo.example", "tap Speichern" })
                    yield return command;
                // The first authorize page comes from "tap Speichern". Its redirect target is
                // opened in the app, as a browser would after a sign-in.
                yield return "open " + SignIn(printed, "/oidc/authorize", 1, "&username=anna%40sso.demo.example&password=anna");
                yield return "back";
                yield return "menu Bürozugang...";
                yield return "tap Überprüfen";
                // "tap Überprüfen" starts a second authorize page, hence time 2.
                yield return "open " + SignIn(printed, "/oidc/authorize", 2, "&username=anna%40sso.demo.example&password=anna");
                yield return "tap Abmelden";
                // Logout starts the end-session page, which needs no form data.
                yield return "open " + SignIn(printed, "/oidc/endsession", 1, "");
            }
            // The browser: the n-th page the app started there, answered with the account, leads back to the app.
            string SignIn(Func<string> printed, string page, int time, string form)
            {
                // Skip(time - 1) jumps over earlier matches. With time 2, the first authorize line
                // is skipped and WaitFor returns null until a second one is printed.
                var started = SetupHost.WaitFor(() => printed().Split('\n').Where(l => l.StartsWith("started: android.intent.action.VIEW " + server.Url + page)).Skip(time - 1).FirstOrDefault());
                // Split on spaces, field 2 is the address after "started:" and the action. The
                // form is appended to it, and the Location of the server's reply becomes the
                // address opened next.
                return browser.GetAsync(started.Split(' ')[2] + form).Result.Headers.Location.ToString();
            }

            // For this login the office form shows no password field at all.
            Assert.DoesNotContain("Passwort", SetupHost.ScreenAfter(output, "type Benutzer anna@sso.demo.example"));
            Assert.Contains("Button \"Abmelden\"", SetupHost.ScreenAfter(output, "menu Bürozugang...", 2));
            // The second "open" of the callback is the reply to the check started by "tap
            // Überprüfen".
            Assert.Contains("Zugangsdaten sind korrekt.", SetupHost.ScreenAfter(output, "open norrotor-auth://callback", 2));
            var loggedOut = AppOnHost.LastScreen(output);
            Assert.Contains("Logout abgeschlossen", loggedOut);
            Assert.DoesNotContain("Abmelden", loggedOut);
        }

        [Fact]
        public void TwoFactorCodeFromTheMailCompletesTheOfficeLoginForLaterRequestsAndAWrongOneKeepsTheDialog()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            // MailedCode reads this file as one line per mail, with the code as the last
            // space-separated word.
            var mail = Path.Combine(server.Data, "mail", "meier@demo.example.txt");

            var output = SetupHost.Run(SetupHost.NewDevice(), Script);
            IEnumerable<string> Script(Func<string> printed)
            {
                foreach (var command in new[] { "dialog checkbox", "dialog Bestätigen", "tab Setup", "menu Bürozugang...", "type Server " + server.Url, "type Benutzer meier", "type Passwort meier", "tap Überprüfen" })
                    yield return command;
                // The result is dropped. The call only waits until the first mail line exists, so
                // the code dialog is up before it is cancelled.
                MailedCode(1);
                yield return "dialog Abbrechen";
                yield return "tap Speichern";
                // Saving sends a second mail; its code is read before the wrong one is typed.
                var code = MailedCode(2);
                // An all-zero code is entered first, so the dialog must stay open.
                yield return "type input_code 000000";
                yield return "dialog OK";
                yield return "type input_code " + code;
                yield return "dialog OK";
                yield return "back";
                yield return "menu Projektliste...";
            }
            // The code of the n-th mail the server sent.
            string MailedCode(int n) => SetupHost.WaitFor(() => File.Exists(mail) && File.ReadAllLines(mail).Length >= n ? File.ReadAllLines(mail)[n - 1].Split(' ').Last() : null);

            Assert.Contains("Ein Code wurde an meier@demo.example gesendet.", SetupHost.ScreenAfter(output, "tap Überprüfen"));
            Assert.Contains("Prüfung nicht erfolgreich: Abbruch der Zwei-Faktor-Authentifizierung", SetupHost.ScreenAfter(output, "dialog Abbrechen"));
            // The screen after the first "dialog OK" still shows the code dialog.
            Assert.Contains("dialog: 2FA-Authentifizierung", SetupHost.ScreenAfter(output, "dialog OK"));
            var saved = SetupHost.ScreenAfter(output, "dialog OK", 2);
            // The right code closes the dialog and the account is saved.
            Assert.DoesNotContain("dialog:", saved);
            Assert.Contains("Zugangsdaten wurden gespeichert.", saved);
            var projects = AppOnHost.LastScreen(output);
            // Later requests of the project list pass without asking for a code again.
            Assert.DoesNotContain("dialog:", projects);
            Assert.Contains("0: demo - Demo-Projekt Neubau Nord / meier", projects);
        }
    }

    // Job 2 and the project login of job 3 (jobs.md §2 A, §5): access codes scanned from a QR code or opened as a link.
    public class JobsSetupAccessCodeTests
    {
        // A PNG of the QR code of the text, as the stand-in camera sees it.
        static void PutQrCodeInCamera(string home, string text)
        {
            // 400 × 400 pixels with a quiet margin of four modules.
            var writer = new ZXing.BarcodeWriterPixelData { Format = ZXing.BarcodeFormat.QR_CODE, Options = new ZXing.Common.EncodingOptions { Width = 400, Height = 400, Margin = 4 } };
            var pixels = writer.Write(text);
            // The writer's pixel array has four bytes per pixel, so it fills a Bgra8888 bitmap of
            // the same size byte for byte.
            using var bitmap = new SKBitmap(new SKImageInfo(pixels.Width, pixels.Height, SKColorType.Bgra8888));
            Marshal.Copy(pixels.Pixels, 0, bitmap.GetPixels(), pixels.Pixels.Length);
            var camera = Path.Combine(home, "device", "camera");
            Directory.CreateDirectory(camera);
            // The file is always named qr.png, so a later call replaces the code the camera sees.
            using var file = File.Create(Path.Combine(camera, "qr.png"));
            bitmap.Encode(SKEncodedImageFormat.Png, 100).SaveTo(file);
        }

        [Fact]
        public void KeyExchangeQrCodeSavesTheOfficeAccountWhoseRoomSynchronisesWithTheAccessKey()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            var home = SetupHost.NewDevice();
            // The QR code holds a key exchange address on the server.
            PutQrCodeInCamera(home, server.Url + "/api/officeapp/kex/demo-kex-1");

            var output = AppOnHost.Run(home, "dialog checkbox", "dialog Bestätigen", "tab Setup", "menu Zugang über QR Code...", "dialog OK",
                "row 0", "tab Sync", "tap Synchronisieren", "dialog OK", "tab Dateien");
            // A second run on the same device scans the same code again.
            var again = AppOnHost.Run(home, "tab Setup", "menu Zugang über QR Code...");

            Assert.Contains("Anmeldung mit gescannten Zugangsdaten wurde erfolgreich durchgeführt.", SetupHost.ScreenAfter(output, "menu Zugang über QR Code..."));
            // The screen after "dialog OK" is the project list of the new office account.
            Assert.Contains("0: demo - Demo-Projekt Neubau Nord / demo", SetupHost.ScreenAfter(output, "dialog OK"));
            // The office login has no password, only the key the exchange gave.
            Assert.Contains("1: Pläne / 2 Dateien", AppOnHost.LastScreen(output));
            // The key is used up.
            Assert.Contains("Es wurden keine gültige Zugangsdaten erkannt.", AppOnHost.LastScreen(again));
        }

        [Fact]
        public void ProjectLoginQrCodeFillsInTheNewRoomAndOtherCodesAreRefused()
        {
            var home = SetupHost.NewDevice();
            // The login text is passed through LoginStringTests.Encrypt and then escaped for the
            // query string of a login link.
            PutQrCodeInCamera(home, "torbeno://login?data=" + Uri.EscapeDataString(LoginStringTests.Encrypt("server=bau.server.example&workspace=Neubau&userName=polier&password=geheim")));

            var output = AppOnHost.Run(home, "dialog checkbox", "dialog Bestätigen", "tab Setup", "menu Zugang über QR Code...");
            // A plain web address replaces the login code, for the refusal check.
            PutQrCodeInCamera(home, "https://bau.server.example/Neubau/17");
            var refused = AppOnHost.Run(home, "tab Setup", "menu Zugang über QR Code...");

            var filled = AppOnHost.LastScreen(output);
            // The four fields of the new room form hold the server, workspace, user and password
            // from the scanned code.
            Assert.Contains("EditText [bau.server.example]", filled);
            Assert.Contains("EditText [Neubau]", filled);
            Assert.Contains("EditText [polier]", filled);
            Assert.Contains("EditText [geheim]", filled);
            Assert.Contains("Es wurden keine gültige Zugangsdaten erkannt.", AppOnHost.LastScreen(refused));
        }

        [Fact]
        public void ProjectLoginLinkOpensTheNewRoomFilledInOnSetup()
        {
            var link = "torbeno://login?data=" + Uri.EscapeDataString(LoginStringTests.Encrypt("server=bau.server.example&workspace=Neubau&userName=polier&password=geheim"));

            // MainPageView turns to Setup a moment (1.5 s) after the link opened it.
            var output = AppOnHost.Run(SetupHost.NewDevice(), "dialog checkbox", "dialog Bestätigen", "open " + link, "wait 2000");

            var filled = AppOnHost.LastScreen(output);
            // The last screen after the wait is the project access form in Setup, not the start
            // page.
            Assert.Contains("== SettingsContainerView \"Projektzugang\"", filled);
            Assert.Contains("EditText [bau.server.example]", filled);
            Assert.Contains("EditText [Neubau]", filled);
            Assert.Contains("EditText [polier]", filled);
            Assert.Contains("EditText [geheim]", filled);
        }
    }

    // Jobs 29, 31 and 32 (jobs.md §2 J): the general settings, the privacy agreement and the fallback from a
    // missing or removed SD card (the stand-in phone has none unless its settings put one in).
    public class JobsSetupSettingsTests
    {
        [Fact]
        public void GeneralSettingsAreKeptForTheNextStartAndTheSdCardIsNotTakenWithoutOne()
        {
            var home = SetupHost.NewDevice();
            // Ticking GPS data brings a consent dialog. Ticking SD card storage asks "Ja" and is
            // then refused, because this device has no card.
            var first = AppOnHost.Run(home, "dialog checkbox", "dialog Bestätigen", "tab Setup", "tap Allgemeine Einstellungen",
                "tap GPS-Daten bei Fotos speichern", "dialog OK", "tap DWG-Dateien synchronisieren", "tap Daten auf SD-Karte speichern", "dialog Ja");
            // A second run on the same folder reads back what the first one stored.
            var next = AppOnHost.Run(home, "tab Setup", "tap Allgemeine Einstellungen");

            Assert.Contains("Sie stimmen zu, dass während der Mangelerfassung", SetupHost.ScreenAfter(first, "tap GPS-Daten bei Fotos speichern"));
            Assert.Contains("Ihr Gerät verfügt über keine SD-Karte.", AppOnHost.LastScreen(first));
            var settings = AppOnHost.LastScreen(next);
            Assert.Contains("CheckBox [x] \"GPS-Daten bei Fotos speichern\"", settings);
            Assert.Contains("CheckBox [x] \"DWG-Dateien synchronisieren\"", settings);
            Assert.Contains("CheckBox [ ] \"Systeminformationen an Zaltenex senden\"", settings);
            // The SD card box stays unticked after the refusal.
            Assert.Contains("CheckBox [ ] \"Daten auf SD-Karte speichern\"", settings);
        }

        [Fact]
        public void PrivacyAgreementIsConfirmedOnlyTickedAndStaysReadableInSetup()
        {
            var home = SetupHost.NewDevice();
            // Confirming without ticking the checkbox is refused as disabled, and then the
            // agreement is cancelled.
            var refused = AppOnHost.Run(home, "dialog Bestätigen", "dialog Abbrechen");
            // Ticked and confirmed this time, then opened again from the Setup menu.
            var confirmed = AppOnHost.Run(home, "dialog checkbox", "dialog Bestätigen", "tab Setup", "menu Datenschutzvereinbarung");
            // A run with no commands shows what a plain start shows after the agreement.
            var later = AppOnHost.Run(home);

            Assert.Contains("! dialog button Bestätigen is disabled", refused);
            Assert.Contains("Sie haben nicht bestätigt, die Datenschutzvereinbarung gelesen zu haben.", AppOnHost.LastScreen(refused));
            // Substring up to the first command line checks the dialog at start-up. This needs at
            // least one "\n> " in the output, or IndexOf gives -1 and Substring throws.
            Assert.Contains("dialog: Datenschutzvereinbarung", confirmed.Substring(0, confirmed.IndexOf("\n> ")));
            Assert.DoesNotContain("dialog:", SetupHost.ScreenAfter(confirmed, "dialog Bestätigen"));
            var readable = AppOnHost.LastScreen(confirmed);
            Assert.Contains("WebView Datenschutzvereinbarung Die App speichert die Daten Ihrer Projekträume", readable);
            Assert.Contains("buttons: Schliessen", readable);
            Assert.DoesNotContain("dialog:", later);
        }

        [Fact]
        public void StorageOnAMissingOrRemovedSdCardFallsBackToThePhoneWithAWarning()
        {
            // (Started on a project with data: without any the start check runs before the view listens; see the report.)
            using var server = new AppOnHost.ProjectServerProcess();
            var home = SetupHost.NewDevice();
            // The first run adds and synchronises the project, so the device folder holds
            // state.json and project data.
            AppOnHost.Run(home, AppOnHost.AddProjectRoomAndSync(server.Url));
            var state = Path.Combine(home, "Documents", "state.json");
            // Text replacement on the stored state; it changes nothing unless the flag is written
            // exactly as "\"SaveOnSDCard\":false".
            File.WriteAllText(state, File.ReadAllText(state).Replace("\"SaveOnSDCard\":false", "\"SaveOnSDCard\":true"));

            // Started with the flag on and no card, this run prints the fallback warning.
            var warned = AppOnHost.Run(home);
            // The next start opens the project without a dialog, so the fallback was stored.
            var later = AppOnHost.Run(home);
            // With a card in, the storage moves to it; the card taken out while the app runs moves it back.
            Directory.CreateDirectory(Path.Combine(home, "device"));
            // The device settings now report a card for the next run.
            File.WriteAllText(Path.Combine(home, "device", "settings.json"), "{\"SdCard\": true}");
            // Storage is moved to the card, and "sdcard out" then takes the card away while the
            // app runs.
            var removed = AppOnHost.Run(home, "tab Setup", "tap Allgemeine Einstellungen", "tap Daten auf SD-Karte speichern", "dialog Ja", "dialog OK", "sdcard out");

            Assert.Contains("Die SD-Karte konnte aber nicht gefunden werden. Die Daten werden automatisch auf internem Speicher gespeichert.", warned);
            Assert.Contains("HomeView \"DEMO-PROJEKT NEUBAU NORD\"", later);
            Assert.DoesNotContain("dialog:", later);
            Assert.Contains("Die Dateien und Bilder werden ab jetzt auf SD-Karte gespeichert.", SetupHost.ScreenAfter(removed, "dialog Ja"));
            Assert.Contains("Die SD-Karte wurde unerwartet entfernt!", AppOnHost.LastScreen(removed));
            // After the card is removed, the stored state holds the flag as false again.
            Assert.Contains("\"SaveOnSDCard\":false", File.ReadAllText(state));
        }
    }

    // The host run step by step: the commands are taken one at a time from a script that sees what the host
    // printed so far (for a code the server mails or an address the app opens in the browser).
    static class SetupHost
    {
        // A fresh device data folder, deleted when the test process ends.
        public static string NewDevice()
        {
            // A GUID in the name keeps devices of tests running in parallel apart.
            var home = Path.Combine(Path.GetTempPath(), "device-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            // Deletion waits for process exit, so several runs in one test can reuse the folder.
            // Only IOException is swallowed.
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                try
                {
                    Directory.Delete(home, true);
                }
                catch (IOException)
                {
                }
            };
            return home;
        }

        // Confirms the privacy agreement and enters the project "demo" of the server in "Neues Projekt...",
        // then the given commands.
        public static string[] AddRoom(string serverUrl, string user, string password, params string[] then) => new[]
        {
            "dialog checkbox", "dialog Bestätigen", "tab Setup", "menu Neues Projekt...",
            "type Server " + serverUrl, "type Projekt demo", "type User " + user, "type Password " + password,
        }.Concat(then).ToArray();

        // The screen printed after the n-th time (from 1) a command starting so was given.
        public static string ScreenAfter(string output, string command, int time = 1)
        {
            // -1 makes the first search start at index 0.
            var at = -1;
            for (var i = 0; i < time; i++)
            {
                // Matches "\n> " plus the command as a prefix, so "tap Speichern" also matches
                // longer commands that start the same way. An echo on the very first output line
                // has no newline before it and is not found.
                at = output.IndexOf("\n> " + command, at + 1);
                // Fails the test when the command occurs fewer than time times.
                Assert.True(at >= 0, "no command " + command);
            }
            var next = output.IndexOf("\n> ", at + 1);
            // The slice runs from the newline before the command's line up to the next command
            // line, or to the end of the output.
            return next < 0 ? output.Substring(at) : output.Substring(at, next - at);
        }

        public static string Run(string home, Func<Func<string>, IEnumerable<string>> script)
        {
            // The host DLL is taken from the test output folder, with the device folder quoted as
            // one argument.
            var start = new ProcessStartInfo("dotnet", Path.Combine(System.AppContext.BaseDirectory, "AndroidHost.dll") + " \"" + home + "\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            var output = new StringBuilder();
            using var host = Process.Start(start);
            // Lines arrive on a thread-pool thread, so appends and reads of the builder share a
            // lock.
            host.OutputDataReceived += (s, e) =>
            {
                lock (output)
                    output.Append(e.Data).Append('\n');
            };
            host.BeginOutputReadLine();
            string Printed()
            {
                lock (output)
                    return output.ToString();
            }
            // Commands are written as the script yields them, so a script that blocks in WaitFor
            // holds back the next command.
            foreach (var command in script(Printed))
                host.StandardInput.WriteLine(command);
            // "quit" ends the host after the last command.
            host.StandardInput.WriteLine("quit");
            // Bounds the run at two minutes.
            Assert.True(host.WaitForExit(120000), "the host did not end");
            // The wait without a timeout also waits for the asynchronous output handler to drain,
            // so Printed returns all the output.
            host.WaitForExit();
            return Printed();
        }

        // The value once the probe gives one (within a minute).
        public static T WaitFor<T>(Func<T> probe) where T : class
        {
            var watch = Stopwatch.StartNew();
            // Polls every 100 ms for up to one minute. T is limited to classes so that null can
            // mean "not yet".
            while (watch.Elapsed < TimeSpan.FromMinutes(1))
            {
                var value = probe();
                if (value != null)
                    return value;
                Thread.Sleep(100);
            }
            // Reaching here means the probe gave null for the whole minute.
            throw new TimeoutException("waited a minute");
        }
    }
}
