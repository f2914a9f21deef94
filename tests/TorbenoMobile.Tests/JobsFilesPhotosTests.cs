using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SkiaSharp;
using Xunit;
using ZXing;
using ZXing.QrCode;
using static TorbenoMobile.Tests.JobsOnHost;

namespace TorbenoMobile.Tests
{
    // Jobs 18-24 (files, plan QR check, photos) run through the host on a fresh device folder
    // against the server replacement's sample project (demo/demo), after adding and synchronising it;
    // a class for each area so that the areas run in parallel.
    static class JobsOnHost
    {
        // A fresh device folder for one host run, removed afterwards.
        public sealed class Device : IDisposable
        {
            public string Home { get; } = Path.Combine(Path.GetTempPath(), "device-" + Guid.NewGuid().ToString("N"));

            // A picture the phone's camera sees (what it photographs and what the QR scanner reads).
            public void PutInCamera(string name, byte[] png)
            {
                Directory.CreateDirectory(Path.Combine(Home, "device", "camera"));
                File.WriteAllBytes(Path.Combine(Home, "device", "camera", name), png);
            }

            public void Dispose()
            {
                if (Directory.Exists(Home))
                    Directory.Delete(Home, true);
            }
        }

        // A PNG of the QR code for the text, as printed on a plan.
        public static byte[] QrCode(string text)
        {
            var pixels = new BarcodeWriterPixelData { Format = BarcodeFormat.QR_CODE, Options = new QrCodeEncodingOptions { Width = 300, Height = 300, Margin = 2 } }.Write(text);
            using var bitmap = new SKBitmap(new SKImageInfo(pixels.Width, pixels.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
            System.Runtime.InteropServices.Marshal.Copy(pixels.Pixels, 0, bitmap.GetPixels(), pixels.Pixels.Length);
            using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        }

        // The address a plan's QR code carries: the server's host, the project and the file id.
        public static string PlanQrText(AppOnHost.ProjectServerProcess server, string project, int fileId) => server.Url + "/" + project + "/" + fileId;

        // The host run on the device after adding and synchronising the server's project, then the commands.
        public static string Run(AppOnHost.ProjectServerProcess server, Device device, params string[] commands) =>
            AppOnHost.Run(device.Home, AppOnHost.AddProjectRoomAndSync(server.Url, commands));

        // What the host printed after the nth run of the command (from 1; the last one when 0).
        public static string ScreenAfter(string output, string command, int nth = 0)
        {
            var start = output.LastIndexOf("\n> " + command + "\n");
            for (int i = 0, at = -1; i < nth; i++)
                start = at = output.IndexOf("\n> " + command + "\n", at + 1);
            var end = output.IndexOf("\n> ", start + 1);
            return end < 0 ? output.Substring(start) : output.Substring(start, end - start);
        }
    }

    public class FileTreeJobsTests
    {
        // Job 18: a folder opens to its content, and the search finds a file in a subfolder by part of its name.
        [Fact]
        public void FileTreeOpensAFolderAndTheSearchFindsAPlanInASubfolder()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            using var device = new Device();

            var output = Run(server, device, "tab Dateien", "row 1", "back", "type Suche grund", "tap Suchen");

            var folder = ScreenAfter(output, "row 1");
            Assert.Contains("== FileTreeContainerView \"Pläne\"", folder);
            Assert.Contains("0: EG / 1 Dateien", folder);
            Assert.Contains("1: Lageplan.pdf / PDF", folder);
            var found = AppOnHost.LastScreen(output);
            Assert.Contains("(1 rows)", found);
            Assert.Contains("0: Grundriss EG.png / PNG", found);
        }

        // Job 18: a file opened once is offered under "Springe zu", which opens it again from the top folder.
        [Fact]
        public void OpenedPlanIsOfferedUnderJumpToAndOpensFromThere()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            using var device = new Device();

            var output = Run(server, device, "tab Dateien", "row 1", "row 0", "row 0", "back", "back", "back", "menu Springe zu", "dialog Grundriss EG.png");

            Assert.Contains("  - Grundriss EG.png", ScreenAfter(output, "menu Springe zu"));
            Assert.Contains("== FileTreeContainerView \"Grundriss EG.png\"", AppOnHost.LastScreen(output));
        }

        // Job 18: "Lokale Dateien löschen" deletes the downloaded files below the visible folders, so none are left to delete.
        [Fact]
        public void DeletedLocalFilesLeaveNoneToDelete()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            using var device = new Device();

            var output = Run(server, device, "tab Dateien", "menu Lokale Dateien löschen", "dialog OK", "menu Lokale Dateien löschen");

            Assert.Contains("Insgesamt werden 2 lokale Dateien gelöscht.", ScreenAfter(output, "menu Lokale Dateien löschen", 1));
            Assert.Contains("Insgesamt werden 0 lokale Dateien gelöscht.", AppOnHost.LastScreen(output));
        }

        // Job 19: a folder ticked in sync-mark mode carries the sync mark once the mode is left; unticked, it loses it.
        [Fact]
        public void FolderTickedForSyncShowsTheSyncMarkAndLosesItWhenUnticked()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            using var device = new Device();

            var output = Run(server, device, "tab Dateien", "menu Sync-Markierung", "check 0", "menu Sync-Markierung",
                "menu Sync-Markierung", "check 0", "menu Sync-Markierung");

            Assert.Contains("0: Dokumente / 1 Dateien / Sync", ScreenAfter(output, "menu Sync-Markierung", 2));
            Assert.Contains("0: Dokumente / 1 Dateien\n", AppOnHost.LastScreen(output));
        }

        // Unticking a folder keeps the sync mark of a sibling whose name begins with the folder's name.
        [Fact]
        public void UntickedFolderLeavesTheSyncMarkOfASiblingWhoseNameBeginsWithItsOwn()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            using var device = new Device();
            var tree = Path.Combine(server.Data, "projects", "demo", "filetree.json");
            File.WriteAllText(tree, File.ReadAllText(tree).Replace("\"Name\": \"Statik\",", "\"Name\": \"Statik\", \"Directories\": [ { \"Id\": 5, \"Name\": \"Alt\" }, { \"Id\": 6, \"Name\": \"Alt 2\" } ],"));

            var output = Run(server, device, "tab Dateien", "row 2", "menu Sync-Markierung", "check 0", "check 1", "menu Sync-Markierung",
                "menu Sync-Markierung", "check 0", "menu Sync-Markierung", "back", "row 2");

            Assert.Contains("1: Alt 2 / 0 Dateien / Sync", AppOnHost.LastScreen(output));
        }

        // Job 20: a plan opens on its own screen; a rectangle drawn on it goes with "Versenden" into the section
        // JPEG the mail chooser gets; "Im Original herunterladen" hands the original file to the phone's viewer.
        [Fact]
        public void PlanOpenedDrawnOnSentAndDownloadedInTheOriginal()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            using var device = new Device();

            var output = Run(server, device, "tab Dateien", "row 1", "row 1", "menu Zeichnen", "menu Rechteck", "menu Blau", "menu Breit",
                "drag hatchingScaleView 100 300 300 500", "menu Versenden", "menu Im Original herunterladen", "dialog OK");

            var plan = ScreenAfter(output, "row 1");
            Assert.Contains("== FileTreeContainerView \"Lageplan.pdf\"", plan);
            Assert.Contains("menu: Im Original herunterladen | Zeichnen | Versenden", plan);
            var sent = ScreenAfter(output, "menu Versenden");
            var mail = sent.Substring(sent.IndexOf("\nstarted: ") + 1).TrimEnd();
            Assert.StartsWith("started: android.intent.action.CHOOSER android.intent.action.SEND image/jpeg TEXT=", mail);
            Assert.EndsWith("STREAM=content://torbeno.mobile.norrotor.provider/attachments/Lageplan_App-Ausschnitt.jpg", mail);
            // The section is the view (the stand-in phone's 480 x 800 window) with the rectangle's blue edges.
            using (var section = SKBitmap.Decode(Path.Combine(device.Home, "sdcard", "Android", "data", "torbeno.mobile.norrotor", "files", "zaltenexAttachments", "Lageplan_App-Ausschnitt.jpg")))
            {
                Assert.Equal((480, 800), (section.Width, section.Height));
                Assert.True(IsBlue(section.GetPixel(100, 400)) && IsBlue(section.GetPixel(200, 500)), "no blue edge");
                Assert.False(IsBlue(section.GetPixel(200, 400)), "blue inside");
            }
            var last = AppOnHost.LastScreen(output);
            Assert.DoesNotContain("dialog:", last);
            Assert.Contains("started: android.intent.action.VIEW", last);
            Assert.Contains("Lageplan.pdf", last.Split('\n').Single(l => l.StartsWith("started: ")));
        }

        private static bool IsBlue(SKColor color) => color.Blue > 200 && color.Red < 60 && color.Green < 60;

        // Job 20: a file that is no picture (here a text file) is handed to the phone's viewer on opening.
        [Fact]
        public void FileThatIsNoPictureOpensInThePhonesViewer()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            using var device = new Device();

            var output = Run(server, device, "tab Dateien", "row 0", "row 0");

            var last = AppOnHost.LastScreen(output);
            Assert.DoesNotContain("dialog:", last);
            Assert.Contains("Baustellenordnung.txt", last.Split('\n').Single(l => l.StartsWith("started: android.intent.action.VIEW")));
        }

        // Job 20: an IFC model opens in the viewer page the app serves itself, and the page loads the model from there.
        [Fact]
        public void IfcModelOpensInTheViewerPageThatLoadsTheModelTheAppServes()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            using var device = new Device();

            var output = Run(server, device, "tab Dateien", "row 2", "row 0");

            var model = AppOnHost.LastScreen(output);
            Assert.Contains("== FileTreeContainerView \"Tragwerk.ifc\"", model);
            var size = new FileInfo(Path.Combine(server.Data, "projects", "demo", "files", "Statik", "Tragwerk.ifc.wexbim")).Length;
            Assert.Contains("WebView#wvIfc IFC-Modell geladen: " + size + " Bytes", model);
        }

    }

    public class PlanQrJobsTests
    {
        // Job 21: the scanned QR code of a plan in the synchronised file tree says the plan is current,
        // and "Im Dateibaum zeigen" opens the plan in the files tab (here opened for the first time).
        [Fact]
        public void ScannedQrCodeOfAPlanSaysItIsCurrentAndShowsItInTheFileTree()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            using var device = new Device();
            device.PutInCamera("plan.png", QrCode(PlanQrText(server, "demo", 101)));

            var output = Run(server, device, "tab QR Planscan", "wait Datei ist", "tap Im Dateibaum zeigen");

            var scanned = ScreenAfter(output, "wait Datei ist");
            Assert.Contains("Datei ist Aktuell", scanned);
            Assert.Contains("Pläne\\EG\\Grundriss EG.png", scanned);
            Assert.Contains("== FileTreeContainerView \"Grundriss EG.png\"", AppOnHost.LastScreen(output));
        }

        // Job 21: a code for a file the tree does not hold says the plan is not current; one for another project is refused.
        [Fact]
        public async Task ScannedQrCodeOfAnUnknownFileOrAnotherProjectIsNotCurrent()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            using var device = new Device();
            using var other = new Device();
            device.PutInCamera("plan.png", QrCode(PlanQrText(server, "demo", 999)));
            other.PutInCamera("plan.png", QrCode(PlanQrText(server, "anderes", 101)));

            var unknown = Task.Run(() => AppOnHost.LastScreen(Run(server, device, "tab QR Planscan", "wait Datei ist")));
            var otherProject = Task.Run(() => AppOnHost.LastScreen(Run(server, other, "tab QR Planscan", "wait Kein gültiger")));

            Assert.Contains("Datei ist NICHT aktuell", await unknown);
            Assert.Contains("Kein gültiger Projektraum!", await otherProject);
        }

        // Job 22: the server check of a scanned plan shows the plan's state as the server has it.
        [Fact]
        public void ServerCheckOfAScannedPlanShowsTheServersStatus()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            using var device = new Device();
            device.PutInCamera("plan.png", QrCode(PlanQrText(server, "demo", 102)));

            var output = Run(server, device, "tab QR Planscan", "wait Datei ist Aktuell", "tap Aktuellen Stand auf dem Server prüfen", "wait Vorabzug");

            var page = AppOnHost.LastScreen(output).Split('\n').Single(l => l.Contains("WebView"));
            Assert.Contains("DateiPläne\\Lageplan.pdf", page);
            Assert.Contains("StatusEntwurfKommentarVorabzug", page);
        }

    }

    public class PhotoJobsTests
    {
        // Job 23: a photo on the server's picture shelf shows in the photo grid after a sync and opens
        // without the tag button of unsynchronised photos.
        [Fact]
        public void PhotoOnTheServersShelfShowsInTheGridAfterSyncAndOpensWithoutAddingTags()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            using var device = new Device();
            File.WriteAllText(Path.Combine(server.Data, "projects", "demo", "shelf.json"),
                "{ \"AllItems\": [ { \"PictureFileId\": 1, \"PictureExtension\": \".png\", \"Text\": \"Fundament Nordseite\", \"LiableMemberId\": 1, \"SelectedMiscTagValues\": [ \"Rohbau\" ] } ], \"MiscTagValues\": [ \"Rohbau\" ] }");

            var output = Run(server, device, "tab Fotos", "row 0");

            Assert.Contains("0: Fundament Nordseite / Muster Bau GmbH", ScreenAfter(output, "tab Fotos"));
            var photo = AppOnHost.LastScreen(output);
            Assert.Contains("EditText [Fundament Nordseite]", photo);
            Assert.DoesNotContain("Button \"Hinzufügen\"", photo);
        }

        // Job 24: a photo taken with "Neu", described, tagged and located on a plan ("Verortung setzen": long press,
        // "Übernehmen"), reaches the server's shelf with its pin with the next sync.
        [Fact]
        public void PhotoTakenDescribedTaggedAndLocatedIsUploadedWithTheNextSync()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            using var device = new Device();
            device.PutInCamera("foto.png", File.ReadAllBytes(Path.Combine(server.Data, "projects", "demo", "home.png")));

            var output = Run(server, device, "tab Fotos", "menu Neu", "type Beschreibung Riss in Wand", "row 1",
                "menu Verortung setzen", "row 1", "row 0", "row 0", "longpress hatchingScaleView 240 400", "menu Übernehmen", "dialog OK", "back",
                "tab Sync", "tap Synchronisieren", "wait Synchronisierung erfolgreich", "tab Fotos");

            Assert.Contains("started: android.media.action.IMAGE_CAPTURE", ScreenAfter(output, "menu Neu"));
            Assert.Contains("Markierung ins Foto übernehmen?", ScreenAfter(output, "menu Übernehmen"));
            Assert.Contains("TextView \"Verortung\"\n  TextView \"gesetzt\"", ScreenAfter(output, "dialog OK"));
            var photos = AppOnHost.LastScreen(output);
            Assert.Contains("(1 rows)", photos);
            Assert.Contains("0: Riss in Wand", photos);
            var shelf = File.ReadAllText(Path.Combine(server.Data, "projects", "demo", "shelf.json"));
            Assert.Contains("\"Text\": \"Riss in Wand\"", shelf);
            Assert.Contains("\"Mangel\"", shelf);
            // The pin is the middle of the plan (640 x 480), pressed in the middle of the view.
            var marking = System.Text.Json.Nodes.JsonNode.Parse(shelf)["AllItems"].AsArray().Single(i => (string)i["Text"] == "Riss in Wand")["Marking"];
            Assert.Equal(("Grundriss EG.png", 320.0, 240.0), ((string)marking["FileName"], (double)marking["MarkingPosition"]["x"], (double)marking["MarkingPosition"]["y"]));
        }
    
        // Job 24: "Neu (mit vorh. Werten)" takes a new photo that keeps the description of the one before.
        [Fact]
        public void NewPhotoWithPreviousValuesKeepsTheDescription()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            using var device = new Device();
            device.PutInCamera("foto.png", File.ReadAllBytes(Path.Combine(server.Data, "projects", "demo", "home.png")));

            var output = Run(server, device, "tab Fotos", "menu Neu", "type Beschreibung Riss in Wand", "menu Neu (mit vorh. Werten)", "back");

            Assert.Contains("started: android.media.action.IMAGE_CAPTURE", ScreenAfter(output, "menu Neu (mit vorh. Werten)"));
            var photos = AppOnHost.LastScreen(output);
            Assert.Contains("0: Riss in Wand", photos);
            Assert.Contains("1: Riss in Wand", photos);
        }
    
        // Job 24: where the project requires a room, a photo left without one asks to be discarded, and is gone when it is.
        [Fact]
        public void PhotoLeftWithoutTheRequiredRoomIsDiscardedOnConfirmation()
        {
            using var server = new AppOnHost.ProjectServerProcess();
            using var device = new Device();
            var homePage = Path.Combine(server.Data, "projects", "demo", "homepage.json");
            File.WriteAllText(homePage, File.ReadAllText(homePage).Replace("\"Foto_RoomIsRequired\": false", "\"Foto_RoomIsRequired\": true"));
            device.PutInCamera("foto.png", File.ReadAllBytes(Path.Combine(server.Data, "projects", "demo", "home.png")));

            var output = Run(server, device, "tab Fotos", "menu Neu", "type Beschreibung Riss", "back", "dialog Ja");

            Assert.Contains("dialog: Raumauswahl wurde nicht getroffen", ScreenAfter(output, "back"));
            Assert.Contains("SnagExListView#listViewGroups (0 rows)", AppOnHost.LastScreen(output));
        }
    }
}
