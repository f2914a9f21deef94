// Stand-in for the Android platform (Mono.Android): the phone's parts outside the app — its camera, gallery and
// media store, its GPS position — and the record of the intents that no app on the phone handles.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Android.Content;
using Android.Content.Res;
using Android.Database;
using Uri = Android.Net.Uri;

namespace Android.App
{
    // What the phone holds besides the app, in the device data folder ($HOME):
    //   device/camera/        the pictures the camera sees. A shot (IMAGE_CAPTURE) copies the oldest of them
    //                         (by last write time, then name) to the intent's EXTRA_OUTPUT and answers Ok; a QR
    //                         scan (ZXing.Mobile) decodes the oldest. The pictures stay. None: the shot is
    //                         cancelled, the scan finds nothing.
    //   device/gallery/       the gallery's pictures. A pick (GET_CONTENT image/*) answers the oldest as its
    //                         media-store address content://media/external/images/media/<id>; none: cancelled.
    //   device/settings.json  the GPS position (Xamarin.Essentials.Geolocation), e.g.
    //                         {"Latitude": 48.137, "Longitude": 11.575, "Altitude": 520, "Accuracy": 5};
    //                         no file, or no Latitude and Longitude in it, is a phone without a fix;
    //                         "SdCard": true puts an SD card in the phone (its folder is sdcard1/), false or
    //                         no entry leaves it out.
    //   sdcard/Pictures/, sdcard/Download/  where media-store entries the app inserts without a path are written.
    // Every other implicit intent (view a file or an address, send, dial, the browser) finds no app: it is
    // recorded in Started and succeeds; one started for a result is answered Canceled.
    internal static class Device
    {
        static string Home => System.Environment.GetEnvironmentVariable("HOME") ?? throw new InvalidOperationException("HOME is not set: the device has no data folder");

        internal static string CameraFolder => Path.Combine(Home, "device", "camera");
        internal static string GalleryFolder => Path.Combine(Home, "device", "gallery");
        internal static string SettingsFile => Path.Combine(Home, "device", "settings.json");

        // Whether the SD card is in (the SdCard entry of the settings).
        internal static bool SdCardIn
        {
            get
            {
                if (!File.Exists(SettingsFile))
                {
                    return false;
                }
                using (var settings = System.Text.Json.JsonDocument.Parse(File.ReadAllText(SettingsFile)))
                {
                    return settings.RootElement.TryGetProperty("SdCard", out var card) && card.GetBoolean();
                }
            }
        }

        // The user takes the SD card out: the settings say so from now on, and the phone broadcasts
        // MEDIA_REMOVED for the card's folder.
        internal static void TakeOutSdCard()
        {
            var settings = File.Exists(SettingsFile) ? System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(SettingsFile)) : new System.Text.Json.Nodes.JsonObject();
            settings["SdCard"] = false;
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            File.WriteAllText(SettingsFile, settings.ToJsonString());
            ContextImpl.SendBroadcast(new Intent(Intent.ActionMediaRemoved, Uri.Parse("file://" + Path.Combine(Home, "sdcard1"))));
        }

        // The oldest file of the folder; null when there is none.
        internal static string OldestPicture(string folder)
        {
            return Directory.Exists(folder)
                ? new DirectoryInfo(folder).GetFiles().OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name, StringComparer.Ordinal).Select(f => f.FullName).FirstOrDefault()
                : null;
        }

        // The implicit intents started that no activity of the app takes, oldest first.
        internal static readonly List<Intent> Started = new List<Intent>();

        // The app's activity whose intent filter takes the implicit intent (action, the default category,
        // the data's scheme and host); null when there is none.
        internal static Type AppActivityFor(Intent intent)
        {
            var data = intent.Data;
            foreach (var type in AppPackage.Assembly.GetTypes().Where(t => typeof(Activity).IsAssignableFrom(t)))
            {
                foreach (var filter in type.GetCustomAttributes<IntentFilterAttribute>())
                {
                    if (filter.Actions.Contains(intent.Action) && filter.Categories?.Contains(Intent.CategoryDefault) == true
                        && filter.DataScheme == data?.Scheme
                        && (filter.DataHost == null || string.Equals(filter.DataHost, data?.EncodedAuthority, StringComparison.OrdinalIgnoreCase)))
                    {
                        return type;
                    }
                }
            }
            return null;
        }

        // The camera and the gallery answer at once (the result comes on the main looper); any other intent
        // is only recorded.
        internal static void Start(Activity caller, Intent intent, int requestCode)
        {
            lock (Started)
            {
                Started.Add(intent);
            }
            var (result, data) = intent.Action switch
            {
                Android.Provider.MediaStore.ActionImageCapture => TakePicture(intent),
                Intent.ActionGetContent when intent.Type != null && intent.Type.StartsWith("image/") => PickPicture(),
                _ => (Result.Canceled, null),
            };
            if (caller != null && requestCode >= 0)
            {
                ActivityThread.DeliverResult(caller, requestCode, result, data);
            }
        }

        static (Result, Intent) TakePicture(Intent intent)
        {
            var picture = OldestPicture(CameraFolder);
            object output = null;
            intent.Extras?.Map.TryGetValue(Android.Provider.MediaStore.ExtraOutput, out output);
            if (picture == null || !(output is Uri uri))
            {
                return (Result.Canceled, null);
            }
            var resolver = ActivityThread.Application.ContentResolver;
            using (var from = File.OpenRead(picture))
            using (var to = resolver.OpenOutputStream(uri))
            {
                from.CopyTo(to);
            }
            return (Result.Ok, null);
        }

        static (Result, Intent) PickPicture()
        {
            var picture = OldestPicture(GalleryFolder);
            return picture == null ? (Result.Canceled, null) : (Result.Ok, new Intent((string)null, DeviceContentResolver.ImageUriOf(picture)));
        }
    }

    // The media store (content://media/external/<collection>, a row's address is the collection's and its
    // _id) keeps its rows in memory: the gallery's pictures, listed when the images are read, and the
    // entries the app inserts. Files of file:// addresses are read and written in place; other providers
    // are not on the phone.
    internal sealed class DeviceContentResolver : ContentResolver
    {
        const string MediaStore = "content://media/external/";
        static readonly string Images = Android.Provider.MediaStore.Images.Media.ExternalContentUri.ToString();
        static readonly object Lock = new object();
        static readonly List<(string Collection, Dictionary<string, object> Values)> Rows = new List<(string, Dictionary<string, object>)>();
        static long nextId = 1;

        // The address of the gallery's picture, listed if it was not yet.
        internal static Uri ImageUriOf(string path)
        {
            ListGallery();
            lock (Lock)
            {
                return Uri.Parse(Images + "/" + Rows.First(r => r.Collection == Images && (string)r.Values["_data"] == path).Values["_id"]);
            }
        }

        static void ListGallery()
        {
            if (!Directory.Exists(Device.GalleryFolder))
            {
                return;
            }
            lock (Lock)
            {
                foreach (var file in Directory.GetFiles(Device.GalleryFolder).Where(f => !Rows.Any(r => Equals(r.Values["_data"], f))))
                {
                    Rows.Add((Images, new Dictionary<string, object> { ["_id"] = nextId++, ["_data"] = file, ["_display_name"] = Path.GetFileName(file) }));
                }
            }
        }

        // The row of a row address; null for a collection's address.
        static Dictionary<string, object> RowOf(string uri)
        {
            var slash = uri.LastIndexOf('/');
            return long.TryParse(uri.Substring(slash + 1), out var id)
                ? Rows.FirstOrDefault(r => r.Collection == uri.Substring(0, slash) && (long)r.Values["_id"] == id).Values ?? new Dictionary<string, object>()
                : null;
        }

        // As Android, null for a provider the phone has not; the selection can be "<column> = ?".
        public override ICursor Query(Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            var address = uri.ToString();
            if (!address.StartsWith(MediaStore, StringComparison.Ordinal))
            {
                return null;
            }
            ListGallery();
            lock (Lock)
            {
                var row = RowOf(address);
                var rows = row == null ? Rows.Where(r => r.Collection == address).Select(r => r.Values).ToList() : row.Count == 0 ? new List<Dictionary<string, object>>() : new List<Dictionary<string, object>> { row };
                if (selection != null)
                {
                    var match = Regex.Match(selection, @"^\s*(\w+)\s*=\s*\?\s*$");
                    if (!match.Success)
                    {
                        throw new NotSupportedException("The stand-in media store selects by \"<column> = ?\" only: " + selection);
                    }
                    rows = rows.Where(r => r.TryGetValue(match.Groups[1].Value, out var v) && Convert.ToString(v, CultureInfo.InvariantCulture) == selectionArgs[0]).ToList();
                }
                var columns = projection ?? new[] { "_id", "_data" }.Concat(rows.SelectMany(r => r.Keys)).Distinct().ToArray();
                return new DeviceCursor(columns, rows.Select(r => columns.Select(c => r.TryGetValue(c, out var v) ? v : null).ToArray()).ToList());
            }
        }

        // A new media-store entry; without a _data path its file is sdcard/Pictures/IMG_<id>.jpg, or
        // sdcard/Download/<_display_name> for a download.
        public override Uri Insert(Uri url, ContentValues values)
        {
            var collection = url.ToString().TrimEnd('/');
            if (!collection.StartsWith(MediaStore, StringComparison.Ordinal))
            {
                throw new ArgumentException("Unknown URL " + url);
            }
            lock (Lock)
            {
                var row = new Dictionary<string, object>(values.Values) { ["_id"] = nextId++ };
                if (!(row.TryGetValue("_data", out var data) && data is string path && path.Length > 0))
                {
                    var sdcard = Android.OS.Environment.ExternalStorageDirectory.Path;
                    row["_data"] = collection.EndsWith("/downloads")
                        ? Path.Combine(sdcard, "Download", (row.TryGetValue("_display_name", out var name) ? name as string : null) ?? row["_id"].ToString())
                        : Path.Combine(sdcard, "Pictures", "IMG_" + row["_id"] + ".jpg");
                }
                Rows.Add((collection, row));
                return Uri.Parse(collection + "/" + row["_id"]);
            }
        }

        public override Stream OpenOutputStream(Uri uri)
        {
            var path = PathOf(uri);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return File.Create(path);
        }

        public override Stream OpenInputStream(Uri uri) => File.OpenRead(PathOf(uri));

        static string PathOf(Uri uri)
        {
            if (uri.Scheme == "file")
            {
                return uri.Path;
            }
            var address = uri.ToString();
            lock (Lock)
            {
                var row = address.StartsWith(MediaStore, StringComparison.Ordinal) ? RowOf(address) : null;
                return row != null && row.TryGetValue("_data", out var path) ? (string)path : throw new FileNotFoundException("No content provider: " + uri);
            }
        }
    }

    // The rows of a query; as on Android, a value is read after moving to a row.
    internal sealed class DeviceCursor : Java.Lang.Object, ICursor
    {
        readonly string[] columns;
        readonly List<object[]> rows;
        int position = -1;

        internal DeviceCursor(string[] columns, List<object[]> rows)
        {
            this.columns = columns;
            this.rows = rows;
        }

        public int Count => rows.Count;

        public bool MoveToFirst()
        {
            position = 0;
            return rows.Count > 0;
        }

        public int GetColumnIndex(string columnName) => Array.IndexOf(columns, columnName);

        public int GetColumnIndexOrThrow(string columnName)
        {
            var index = GetColumnIndex(columnName);
            return index >= 0 ? index : throw new ArgumentException("column '" + columnName + "' does not exist");
        }

        public string GetString(int columnIndex)
        {
            if (position < 0 || position >= rows.Count)
            {
                throw new IndexOutOfRangeException("Index " + position + " requested, with a size of " + rows.Count);
            }
            var value = rows[position][columnIndex];
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public void Close()
        {
        }
    }
}
