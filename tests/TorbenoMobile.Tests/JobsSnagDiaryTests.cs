using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace TorbenoMobile.Tests
{
    // The snag list and edit (tab "Mängel") and the site diary (tab "Bautagebuch") on the host, in the
    // sample project synchronised once from the server replacement; each test works on a copy of that
    // device folder.
    public class JobsSnagDiaryTests : IClassFixture<JobsSnagDiaryTests.SyncedProject>
    {
        private readonly SyncedProject project;

        public JobsSnagDiaryTests(SyncedProject project)
        {
            this.project = project;
        }

        // Job 14; the rows of a switched view show no photo in "Klein ohne Bilder" and the feedback in "Rückmeldung".
        [Fact]
        public void SnagListIsSearchedSortedByRoomAndFilteredByType()
        {
            var output = AppOnHost.Run(project.NewDevice(), "tab Mängel", "type Suche Dusche", "tap Suchen", "tap Leeren",
                "menu Sortieren...", "dialog Raumnummer", "menu Schalte Ansicht um", "dialog Klein ohne Bilder",
                "menu Schalte Ansicht um", "dialog Rückmeldung", "menu Filter...", "tap Art", "dialog Restleistung", "dialog OK", "menu Übernehmen");

            var rows = Rows(After(output, "tap Suchen"));
            Assert.Equal(new[] { "2 / Fliese fehlt / A-OG-01 / Muster Bau GmbH / 11/30/2026" }, rows);
            var sorted = Rows(After(output, "dialog Raumnummer"));
            Assert.Equal(new[] { "1 / Putzriss", "2 / Fliese fehlt" }, sorted.Select(Head));
            Assert.Contains(" / picture ", sorted[0]);
            var noPictures = Rows(After(output, "dialog Klein ohne Bilder"));
            Assert.Equal(new[] { "1 / Putzriss", "2 / Fliese fehlt" }, noPictures.Select(Head));
            Assert.DoesNotContain(noPictures, r => r.Contains("picture"));
            Assert.Single(Rows(After(output, "menu Filter...")), r => r.StartsWith("Status / "));
            Assert.Equal(new[] { "2 / Fliese fehlt / A-OG-01 / Muster Bau GmbH / 11/30/2026 / behoben" }, Rows(AppOnHost.LastScreen(output)));
        }

        // Job 15: a new snag with a text, a deadline chosen in the picker and a camera photo is kept on the
        // device and sent by the next sync; with GPS data on, the photo keeps a position south and west of
        // 0° as positive angles with the S and W references.
        [Fact]
        public void NewSnagWithACameraPhotoIsListedAndReachesTheServerOnSync()
        {
            var home = project.NewDevice();
            Directory.CreateDirectory(Path.Combine(home, "device", "camera"));
            File.WriteAllBytes(Path.Combine(home, "device", "camera", "1.jpg"), Jpeg());
            File.WriteAllText(Path.Combine(home, "device", "settings.json"), "{\"Latitude\":-33.8688,\"Longitude\":-70.6693,\"Altitude\":520,\"Accuracy\":5}");

            var output = AppOnHost.Run(home, "tab Setup", "tap Allgemeine Einstellungen", "tap GPS-Daten bei Fotos speichern", "dialog OK",
                "tab Mängel", "menu Neuer Eintrag...", "type Kurzbeschreibung Steckdose lose",
                "tap Datum wählen", "set DatePicker 24.12.2026", "dialog OK", "tap Kein Bild", "back", "tab Sync", "tap Synchronisieren");

            Assert.Contains("7: Frist / 12/24/2026", After(output, "dialog OK", 1));
            Assert.Contains("started: android.media.action.IMAGE_CAPTURE", After(output, "tap Kein Bild"));
            Assert.Contains("0: Neu / Steckdose lose", After(output, "back"));
            var tree = JsonNode.Parse(File.ReadAllText(Path.Combine(project.Server.Data, "projects", "demo", "trees", "psMaengel", "psMangel.json")));
            var item = tree["Items"].AsArray().Single(i => (string)i["Values"]["treeName"] == "Steckdose lose");
            Assert.Equal("3", (string)item["Values"]["treeNum1"]);
            Assert.Equal("20261224", (string)item["Values"]["Date002"]);
            var picturePath = Path.Combine(project.Server.Data, "projects", "demo", "pictures", (string)item["Values"]["Int001"] + ".jpg");
            using var picture = SkiaSharp.SKBitmap.Decode(picturePath);
            Assert.Equal((32, 24), (picture.Width, picture.Height));
            var exif = new Android.Media.ExifInterface(picturePath);
            Assert.Equal(("S", "W"), (exif.GetAttribute("GPSLatitudeRef"), exif.GetAttribute("GPSLongitudeRef")));
            Assert.StartsWith("33/1,52/1,", exif.GetAttribute("GPSLatitude"));
            Assert.StartsWith("70/1,40/1,", exif.GetAttribute("GPSLongitude"));
        }

        // Job 15: a user in the snag role sees the first deadline of a synchronised snag but cannot change it; with
        // no later deadline set, no extension is given as the reason.
        [Fact]
        public void SnagRoleUserCannotChangeTheFirstDeadlineOfASynchronisedSnag()
        {
            var home = project.NewDevice();
            var info = Directory.GetFiles(home, "HomePageInfo.json", SearchOption.AllDirectories).Single();
            File.WriteAllText(info, File.ReadAllText(info).Replace("\"IsSnagUserRolle\": false", "\"IsSnagUserRolle\": true"));

            var output = AppOnHost.Run(home, "tab Mängel", "row 1");

            Assert.Contains("7: Frist (deaktiviert)", AppOnHost.LastScreen(output));
            Assert.DoesNotContain("Nachfrist", AppOnHost.LastScreen(output));
        }

        // Job 15: duplicating a snag lists a new one with the original's texts.
        [Fact]
        public void DuplicatedSnagIsListedAsNewWithTheOriginalsTexts()
        {
            var output = AppOnHost.Run(project.NewDevice(), "tab Mängel", "row 1", "menu Duplizieren...", "dialog OK", "back", "back");

            var copy = After(output, "back");
            Assert.Contains("0: Nr. / Neu", copy);
            Assert.Contains("9: Kurzbeschreibung / Putzriss", copy);
            var rows = Rows(AppOnHost.LastScreen(output));
            Assert.Equal(3, rows.Length);
            Assert.Contains(rows, r => r.StartsWith("Neu / Putzriss / A-EG-01"));
        }

        // Job 15: a preset chosen for a new snag fills in its values.
        [Fact]
        public void PresetChosenForANewSnagFillsItsShortDescription()
        {
            var output = AppOnHost.Run(project.NewDevice(), "tab Mängel", "menu Neuer Eintrag...", "menu Vorlagen...", "row 0", "tap Putzschaden");

            Assert.Contains("0: Putzschaden / Mangel", After(output, "row 0"));
            var edit = AppOnHost.LastScreen(output);
            Assert.Contains("0: Nr. / Neu", edit);
            Assert.Contains("9: Kurzbeschreibung / Putzschaden", edit);
        }

        // Job 16: "Markierung anzeigen" of a snag opens the plan of its mark (in a files tab not opened before) zoomed in
        // to the mark, where a long press a few pixels beside the mark opens its snag; a mark set on that plan (long
        // press, "Übernehmen") for a snag without one comes back to that snag, and the next sync brings it to the
        // server at the pressed point of the plan.
        [Fact]
        public void MarkSetOnAPlanComesBackToTheSnagAndReachesTheServerOnSync()
        {
            var output = AppOnHost.Run(project.NewDevice(), "tab Mängel", "row 1", "menu Markierung anzeigen", "longpress hatchingScaleView 243 397", "back",
                "row 0", "menu Markierung setzen", "longpress hatchingScaleView 240 700", "menu Übernehmen", "menu Markierung setzen", "dialog OK",
                "tab Sync", "tap Synchronisieren");

            Assert.Contains("== FileTreeContainerView \"Grundriss EG.png\"", After(output, "menu Markierung anzeigen"));
            Assert.Contains("0: Nr. / 1", After(output, "longpress hatchingScaleView 243 397"));
            Assert.Contains("== SnagListContainerView \"Mangel\"", After(output, "menu Übernehmen"));
            Assert.Contains("0: Nr. / 2", After(output, "menu Übernehmen"));
            Assert.Contains("Es ist bereits eine Markierung in diesem Mangel vorhanden.", After(output, "menu Markierung setzen", 1));
            var tree = JsonNode.Parse(File.ReadAllText(Path.Combine(project.Server.Data, "projects", "demo", "trees", "psMaengel", "psMangel.json")));
            var mark = tree["Marks"].AsArray().Single(m => (int)m["TreeId"] == 2);
            // The plan (640 x 480) still shows snag 1's mark (160, 240) at scale 2 in the middle of the view: view (240, 700)
            // is 150 plan pixels below it (the whole plan would fill only the view's middle, from 220 to 580).
            Assert.Equal((160.0, 390.0), ((double)mark["MarkingPosition"]["x"], (double)mark["MarkingPosition"]["y"]));
            Assert.Equal("Grundriss EG.png", (string)mark["FileName"]);
        }

        // Job 17.
        [Fact]
        public void DiscardingAllChangesDropsNewSnagsAndEditsAndKeepsTheServersSnags()
        {
            var output = AppOnHost.Run(project.NewDevice(), "tab Mängel", "row 1", "type Bemerkung Loch gebohrt", "back",
                "menu Neuer Eintrag...", "type Kurzbeschreibung Steckdose lose", "back",
                "menu Alle Änderungen verwerfen...", "dialog OK");

            var before = Rows(After(output, "back", 1));
            Assert.Equal(3, before.Length);
            Assert.Contains(" / !", before[2]);
            Assert.Equal(new[] { "2 / Fliese fehlt / A-OG-01 / Muster Bau GmbH / 11/30/2026", "1 / Putzriss / A-EG-01 / Muster Bau GmbH / 12/18/2026" },
                Rows(AppOnHost.LastScreen(output)).Select(r => r.Split(" / picture ")[0]));
        }

        // Jobs 25 and 26: a new entry is listed under its day, the filter by type shows only the
        // other type, and the entry can be deleted again; a copy of an entry given a photo and a
        // company ("Firma") is made without the photo, and both reach the server on the next sync;
        // the entry's empty "Behinderung von" stays empty when its date picker is cancelled.
        [Fact]
        public void NewDiaryEntryIsListedUnderItsDayFilteredByTypeAndDeleted()
        {
            var today = DateTime.UtcNow.ToString("dd.MM.yyyy");
            var home = project.NewDevice();
            Directory.CreateDirectory(Path.Combine(home, "device", "camera"));
            File.WriteAllBytes(Path.Combine(home, "device", "camera", "1.jpg"), Jpeg());
            var output = AppOnHost.Run(home, "tab Bautagebuch", "menu Neuer Eintrag...", "dialog Behinderung",
                "type Behinderungsgrund Kran defekt", "back", "menu Filter...", "tap Art", "dialog Tagesbericht", "dialog OK", "back",
                "menu Filter...", "menu Zurücksetzen", "back", "row 1", "menu Löschen...", "dialog OK",
                "row 1", "row 1 MvxSpinner in row 5", "tap Datum wählen in row 11", "dialog Abbrechen", "tap Kein Bild", "menu Duplizieren...", "dialog OK", "back",
                "tab Sync", "tap Synchronisieren");

            var listed = Rows(After(output, "back"));
            Assert.Equal(4, listed.Length);
            Assert.StartsWith(today + " / KW ", listed[0]);
            Assert.StartsWith("Neu / Behinderung / DN / " + today.Substring(0, 5), listed[1]);
            Assert.Equal(new[] { "01.12.2026 / KW 49 / Kopieren", "1 / Tagesbericht / DN / 01.12" }, Rows(After(output, "back", 1)));
            Assert.Equal(4, Rows(After(output, "back", 2)).Length);
            Assert.Contains("5: Firma / MvxSpinner \"Muster Bau GmbH\"", After(output, "row 1 MvxSpinner in row 5"));
            Assert.Contains("11: Behinderung von\n", After(output, "dialog Abbrechen"));
            Assert.Equal(new[] { "01.12.2026 / KW 49 / Kopieren", "1 / Tagesbericht / DN / 01.12" }, Rows(After(output, "dialog OK", 1)));
            Assert.Contains("Synchronisierung erfolgreich abgeschlossen", AppOnHost.LastScreen(output));
            var items = JsonNode.Parse(File.ReadAllText(Path.Combine(project.Server.Data, "projects", "demo", "trees", "psBauTagV2b", "psBaTaItem.json")))["Items"].AsArray()
                .Where(i => (string)i["Values"]["Char015"] == "Innenputz EG begonnen").ToList();
            Assert.Equal(2, items.Count);
            var entry = items.Single(i => (int)i["TreeId"] == 1)["Values"];
            Assert.True(File.Exists(Path.Combine(project.Server.Data, "projects", "demo", "pictures", (string)entry["Int003"] + ".jpg")));
            Assert.Equal(("1", null), ((string)entry["Int002"], (string)entry["Date002"]));
            Assert.True(string.IsNullOrEmpty((string)items.Single(i => (int)i["TreeId"] != 1)["Values"]["Int003"]));
        }

        // Job 27: the copy goes to the date chosen in the picker (it opens on today).
        [Fact]
        public void ChosenEntryOfADayIsCopiedToTheChosenDateAsANewEntry()
        {
            var today = DateTime.UtcNow.ToString("dd.MM.yyyy");
            var output = AppOnHost.Run(project.NewDevice(), "tab Bautagebuch", "tap Kopieren", "tap " + today,
                "set DatePicker 03.12.2026", "dialog OK", "tap Tagesbericht", "tap Kopieren");

            Assert.Contains("DatePicker [" + today + "]", After(output, "tap " + today));
            Assert.Contains("TextView \"03.12.2026\"", After(output, "dialog OK"));
            var rows = Rows(AppOnHost.LastScreen(output));
            Assert.Equal(new[] { "03.12.2026 / KW 49 / Kopieren", "Neu / Tagesbericht / DN / 03.12 / !", "01.12.2026 / KW 49 / Kopieren", "1 / Tagesbericht / DN / 01.12" }, rows);
        }

        // Job 27: a full day gets the number of entries of each type set in its rows (preset 1 and 3 for the
        // first two; 2 typed into the second), and the next sync brings them to the server.
        [Fact]
        public void FullDayAddsTheSetNumberOfEntriesOfEachTypeToToday()
        {
            var now = DateTime.UtcNow;
            var today = now.ToString("dd.MM.yyyy");
            var output = AppOnHost.Run(project.NewDevice(), "tab Bautagebuch", "menu Neuer Eintrag...", "dialog Kompletten Tag hinzufügen",
                "type EditText 2 in row 1", "tap Einfügen", "tab Sync", "tap Synchronisieren");

            Assert.Equal(new[] { "1 / Tagesbericht / DN", "3 / Behinderung / DN" }, Rows(After(output, "dialog Kompletten Tag hinzufügen")));
            var rows = Rows(After(output, "tap Einfügen"));
            Assert.StartsWith(today + " / KW ", rows[0]);
            var added = rows.Skip(1).TakeWhile(r => r.StartsWith("Neu / ")).Select(Head).ToList();
            Assert.Equal(new[] { "Neu / Behinderung", "Neu / Behinderung", "Neu / Tagesbericht" }, added);
            Assert.Equal(6, rows.Length);
            var items = JsonNode.Parse(File.ReadAllText(Path.Combine(project.Server.Data, "projects", "demo", "trees", "psBauTagV2b", "psBaTaItem.json")))["Items"].AsArray();
            Assert.Equal(2, items.Count(i => (string)i["Values"]["Date001"] == now.ToString("yyyyMMdd") && (string)i["Values"]["Char001"] == "2"));
        }

        // What the host printed after the n-th (from 0) run of the command.
        private static string After(string output, string command, int n = 0)
        {
            var screens = output.Split("\n> ").Skip(1).Where(s => s.StartsWith(command + "\n")).ToList();
            return screens[n];
        }

        // The rows of the screen's first list ("n: texts" lines), without their numbers.
        private static string[] Rows(string screen)
        {
            var lines = screen.Split('\n').Select(l => l.TrimEnd()).ToList();
            var start = lines.FindIndex(l => l.EndsWith(" rows)"));
            return lines.Skip(start + 1).TakeWhile(l => l.StartsWith("    ")).Select(l => l.Substring(l.IndexOf(": ") + 2)).ToArray();
        }

        private static string Head(string row) => string.Join(" / ", row.Split(" / ").Take(2));

        private static byte[] Jpeg()
        {
            using var bitmap = new SkiaSharp.SKBitmap(32, 24);
            bitmap.Erase(SkiaSharp.SKColors.OrangeRed);
            return bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 90).ToArray();
        }

        // The sample project added in Setup and synchronised once; copies of its device folder for the tests.
        public sealed class SyncedProject : IDisposable
        {
            private readonly string home = Path.Combine(Path.GetTempPath(), "synced-" + Guid.NewGuid().ToString("N"));
            private readonly System.Collections.Generic.List<string> copies = new System.Collections.Generic.List<string>();

            public SyncedProject()
            {
                Server = new AppOnHost.ProjectServerProcess();
                Directory.CreateDirectory(home);
                var output = AppOnHost.Run(home, AppOnHost.AddProjectRoomAndSync(Server.Url, "tab Mängel"));
                Assert.Contains("1: 1 / Putzriss", AppOnHost.LastScreen(output));
            }

            internal AppOnHost.ProjectServerProcess Server { get; }

            public string NewDevice()
            {
                var copy = Path.Combine(Path.GetTempPath(), "device-" + Guid.NewGuid().ToString("N"));
                foreach (var file in Directory.GetFiles(home, "*", SearchOption.AllDirectories))
                {
                    var target = Path.Combine(copy, Path.GetRelativePath(home, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                }
                copies.Add(copy);
                return copy;
            }

            public void Dispose()
            {
                Server.Dispose();
                foreach (var folder in copies.Append(home))
                    Directory.Delete(folder, true);
            }
        }
    }
}
