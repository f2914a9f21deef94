// Stand-in for the Android platform (Mono.Android): the smaller namespaces (Util, Text, Runtime, Database, Locations, Media, Opengl, Provider, and the ones the app only imports).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Views;
using Java.Lang;
using Javax.Microedition.Khronos.Egl;
using Javax.Microedition.Khronos.Opengles;
using Uri = Android.Net.Uri;

namespace Android.Util
{
    // The attributes of a layout element; the layout inflater of the stand-in device implements it.
    // A null namespace matches the attribute by its local name (as MvvmCross reads its own attributes).
    public interface IAttributeSet
    {
        int GetAttributeResourceValue(string namespaceURI, string attribute, int defaultValue);
        string GetAttributeValue(string namespaceURI, string name);
    }

    public enum DisplayMetricsDensity
    {
        Low = 120,
        Medium = 160,
        Tv = 213,
        High = 240,
        Xhigh = 320,
        Xxhigh = 480,
        Xxxhigh = 640,
    }

    public class DisplayMetrics : Java.Lang.Object
    {
        public float Density { get; set; }
        public DisplayMetricsDensity DensityDpi { get; set; }
        public int HeightPixels { get; set; }
        public int WidthPixels { get; set; }
    }

    public sealed class Size : Java.Lang.Object
    {
        /// <summary>
        /// This stub cannot be constructed from outside and has no Width or Height, unlike
        /// Android's Size, which is built from a width and a height.
        /// </summary>
        Size()
        {
        }
    }

    public static class FloatMath
    {
        public static float Sqrt(float value) => MathF.Sqrt(value);
    }

    public static class Log
    {
        /// <summary>
        /// Writes "E/tag: message" to the console's standard error stream instead of the Android
        /// log, and returns the length of that line in characters.
        /// </summary>
        public static int Error(string tag, string format, params object[] args)
        {
            var line = "E/" + tag + ": " + (args.Length == 0 ? format : string.Format(format, args));
            Console.Error.WriteLine(line);
            return line.Length;
        }
    }
}

namespace Android.Text
{
    public interface ISpanned : ICharSequence
    {
    }

    public enum SpanTypes
    {
        ExclusiveExclusive = 33,
    }

    public class SpannableString : Java.Lang.Object, ISpanned
    {
        readonly string text;
        readonly List<(Java.Lang.Object What, int Start, int End, SpanTypes Flags)> spans = new List<(Java.Lang.Object, int, int, SpanTypes)>();

        public SpannableString(string source)
        {
            text = source;
        }

        internal IReadOnlyList<(Java.Lang.Object What, int Start, int End, SpanTypes Flags)> Spans => spans;

        /// <summary>
        /// Each call appends a new entry without a range check, so a start or end outside the text,
        /// or an end before the start, is stored as given. Android throws an
        /// IndexOutOfBoundsException for such bounds, and it moves a span object that is already
        /// attached instead of adding a second entry for it.
        /// </summary>
        public void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags) => spans.Add((what, start, end, flags));

        public override string ToString() => text;
    }

    public static class Html
    {
        // Plain text only: tags dropped, <br> and </p> as line breaks, entities decoded.
        public static ISpanned FromHtml(string source)
        {
            // Whitespace and line breaks already in the source stay as they are, whereas Android's
            // Html collapses them as HTML rendering does.
            var text = System.Text.RegularExpressions.Regex.Replace(source ?? "", @"<br\s*/?>|</p\s*>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            text = System.Text.RegularExpressions.Regex.Replace(text, "<[^>]*>", "");
            return new SpannableString(System.Net.WebUtility.HtmlDecode(text));
        }
    }

    public class TextChangedEventArgs : EventArgs
    {
        internal TextChangedEventArgs()
        {
        }
    }
}

namespace Android.Text.Method
{
    public interface IMovementMethod
    {
    }

    public class ScrollingMovementMethod : Java.Lang.Object, IMovementMethod
    {
    }
}

namespace Android.Text.Style
{
    public class ForegroundColorSpan : Java.Lang.Object
    {
        public ForegroundColorSpan(Android.Graphics.Color color)
        {
            ForegroundColor = color;
        }

        internal Android.Graphics.Color ForegroundColor { get; }
    }

    public class BackgroundColorSpan : Java.Lang.Object
    {
        public BackgroundColorSpan(Android.Graphics.Color color)
        {
            BackgroundColor = color;
        }

        internal Android.Graphics.Color BackgroundColor { get; }
    }

    public class TypefaceSpan : Java.Lang.Object
    {
        public TypefaceSpan(string family)
        {
            Family = family;
        }

        internal string Family { get; }
    }
}

namespace Android.Runtime
{
    // Names the app's generated Resource class; the device reads layout and id names from it.
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; }
        public bool IsApplication { get; set; }
    }

    public class RaiseThrowableEventArgs : EventArgs
    {
        internal RaiseThrowableEventArgs(System.Exception exception)
        {
            Exception = exception;
        }

        public System.Exception Exception { get; }
        public bool Handled { get; set; }
    }

    public static class AndroidEnvironment
    {
        /// <summary>
        /// Nothing in this stub raises the event, so handlers never run. Xamarin.Android raises it
        /// for a managed exception that reaches the Java side unhandled.
        /// </summary>
        public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;
    }
}

namespace Android.Database
{
    public interface ICursor : IDisposable
    {
        int Count { get; }
        bool MoveToFirst();
        int GetColumnIndex(string columnName);
        int GetColumnIndexOrThrow(string columnName);
        string GetString(int columnIndex);
        void Close();
    }
}

namespace Android.Locations
{
    // The stand-in phone's location settings: the GPS and network providers are on.
    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";
        public const string NetworkProvider = "network";

        internal LocationManager()
        {
        }

        public bool IsProviderEnabled(string provider) => provider == GpsProvider || provider == NetworkProvider;
    }
}

namespace Android.Media
{
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;

    // EXIF of a JPEG file: the APP1 "Exif" segment's TIFF block with IFD0, the Exif, GPS and Interop IFDs and IFD1
    // with its thumbnail. It reads and writes the tags the app uses (dates, GPS) as Android's ExifInterface shows
    // them ("2024:05:01 10:00:00", "48/1,30/1,45000/1000", "N"); every other tag is kept as it is. Like Android, a
    // value that does not fit its tag's format (a rational without "/", a negative one) is not set, and only JPEG
    // files can be saved.
    public class ExifInterface : Java.Lang.Object
    {
        public const string TagDatetime = "DateTime";

        const int Ifd0 = 0, ExifIfd = 1, GpsIfd = 2, InteropIfd = 3, Ifd1 = 4;
        const ushort FormatByte = 1, FormatAscii = 2, FormatShort = 3, FormatLong = 4, FormatRational = 5, FormatUndefined = 7, FormatSRational = 10;
        const ushort ExifPointer = 0x8769, GpsPointer = 0x8825, InteropPointer = 0xA005, ThumbnailOffset = 0x0201, ThumbnailLength = 0x0202;

        static readonly int[] formatSizes = { 0, 1, 1, 2, 4, 8, 1, 1, 2, 4, 8, 4, 8 };
        static readonly byte[] exifHeader = { (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0 };

        /// <summary>
        /// Only these nine names are known. GetAttribute gives null and SetAttribute does nothing
        /// for any other tag, even one stored in the file, whereas Android's ExifInterface maps
        /// many more tag names.
        /// </summary>
        static readonly Dictionary<string, (int Ifd, ushort Tag, ushort Format)> tags = new Dictionary<string, (int, ushort, ushort)>
        {
            ["DateTime"] = (Ifd0, 0x0132, FormatAscii),
            ["DateTimeOriginal"] = (ExifIfd, 0x9003, FormatAscii),
            ["DateTimeDigitized"] = (ExifIfd, 0x9004, FormatAscii),
            ["GPSLatitudeRef"] = (GpsIfd, 0x0001, FormatAscii),
            ["GPSLatitude"] = (GpsIfd, 0x0002, FormatRational),
            ["GPSLongitudeRef"] = (GpsIfd, 0x0003, FormatAscii),
            ["GPSLongitude"] = (GpsIfd, 0x0004, FormatRational),
            ["GPSAltitudeRef"] = (GpsIfd, 0x0005, FormatByte),
            ["GPSAltitude"] = (GpsIfd, 0x0006, FormatRational),
        };

        readonly string filename;
        readonly SortedDictionary<ushort, (ushort Format, int Count, byte[] Data)>[] ifds =
            Enumerable.Range(0, 5).Select(_ => new SortedDictionary<ushort, (ushort, int, byte[])>()).ToArray();
        bool bigEndian = true;
        byte[] thumbnail;

        /// <summary>
        /// Only a JPEG file is searched for EXIF, so a PNG, WebP, HEIF or raw image reads as having
        /// no attributes. Android's ExifInterface reads those formats as well.
        /// </summary>
        public ExifInterface(string filename)
        {
            this.filename = filename ?? throw new ArgumentNullException(nameof(filename));
            var bytes = File.ReadAllBytes(filename);
            var segments = Segments(bytes, out _);
            var exif = segments?.FirstOrDefault(IsExif(bytes));
            if (exif?.End > 0)
            {
                try
                {
                    ReadTiff(bytes, exif.Value.Start + 10, exif.Value.End - exif.Value.Start - 10);
                }
                catch (Exception)
                {
                    // A broken EXIF block reads as none, as Android logs it and goes on.
                    foreach (var ifd in ifds)
                    {
                        ifd.Clear();
                    }
                    thumbnail = null;
                }
            }
        }

        public string GetAttribute(string tag)
        {
            if (!tags.TryGetValue(tag, out var known) || !ifds[known.Ifd].TryGetValue(known.Tag, out var entry))
            {
                return null;
            }
            var data = entry.Data;
            switch (entry.Format)
            {
                case FormatAscii:
                    var text = new StringBuilder();
                    foreach (var b in data)
                    {
                        if (b == 0)
                        {
                            break;
                        }
                        text.Append(b >= 32 && b < 128 ? (char)b : '?');
                    }
                    return text.ToString();
                case FormatByte:
                case FormatUndefined:
                case 6:
                    return data.Length == 1 && data[0] <= 1 ? ((char)('0' + data[0])).ToString() : Encoding.ASCII.GetString(data);
                case FormatRational:
                case FormatSRational:
                    return string.Join(",", Enumerable.Range(0, entry.Count).Select(i => entry.Format == FormatRational
                        ? ReadU32(data, i * 8) + "/" + ReadU32(data, i * 8 + 4)
                        : (int)ReadU32(data, i * 8) + "/" + (int)ReadU32(data, i * 8 + 4)));
                default:
                    return string.Join(",", Enumerable.Range(0, entry.Count).Select(i => ReadNumber(data, entry.Format, i)));
            }
        }

        public void SetAttribute(string tag, string value)
        {
            if (!tags.TryGetValue(tag, out var known))
            {
                return;
            }
            if (value == null)
            {
                ifds[known.Ifd].Remove(known.Tag);
                return;
            }
            byte[] data;
            switch (known.Format)
            {
                case FormatAscii:
                    data = Encoding.ASCII.GetBytes(value + "\0");
                    break;
                case FormatByte:
                    data = value == "0" || value == "1" ? new[] { (byte)(value[0] - '0') } : Encoding.ASCII.GetBytes(value);
                    break;
                default:
                    data = Rationals(value);
                    if (data == null)
                    {
                        return;
                    }
                    break;
            }
            ifds[known.Ifd][known.Tag] = (known.Format, known.Format == FormatRational ? data.Length / 8 : data.Length, data);
        }

        // Writes the file anew: SOI, the new EXIF segment, the file's other segments, then its image data.
        public void SaveAttributes()
        {
            var bytes = File.ReadAllBytes(filename);
            var segments = Segments(bytes, out var scanStart);
            if (segments == null)
            {
                throw new IOException("ExifInterface only supports saving attributes on JPEG formats.");
            }
            var tiff = WriteTiff();
            using (var output = new MemoryStream())
            {
                output.Write(bytes, 0, 2);
                if (tiff != null)
                {
                    var length = 2 + exifHeader.Length + tiff.Length;
                    if (length > 0xFFFF)
                    {
                        throw new InvalidOperationException("Size of exif data (" + length + " bytes) exceeds the max size of a JPEG APP1 segment (65536 bytes)");
                    }
                    output.Write(new byte[] { 0xFF, 0xE1, (byte)(length >> 8), (byte)length }, 0, 4);
                    output.Write(exifHeader, 0, exifHeader.Length);
                    output.Write(tiff, 0, tiff.Length);
                }
                var isExif = IsExif(bytes);
                foreach (var segment in segments.Where(s => !isExif(s)))
                {
                    output.Write(bytes, segment.Start, segment.End - segment.Start);
                }
                output.Write(bytes, scanStart, bytes.Length - scanStart);
                File.WriteAllBytes(filename, output.ToArray());
            }
        }

        // The marker segments between SOI and the start of scan (or the end), or null if the file is no JPEG.
        static List<(byte Marker, int Start, int End)> Segments(byte[] bytes, out int scanStart)
        {
            scanStart = bytes.Length;
            if (bytes.Length < 2 || bytes[0] != 0xFF || bytes[1] != 0xD8)
            {
                return null;
            }
            var segments = new List<(byte, int, int)>();
            var at = 2;
            while (at + 1 < bytes.Length && bytes[at] == 0xFF)
            {
                var marker = bytes[at + 1];
                if (marker == 0xFF)
                {
                    at++;
                    continue;
                }
                if (marker == 0xDA || marker == 0xD9 || at + 3 >= bytes.Length)
                {
                    scanStart = at;
                    return segments;
                }
                var end = Math.Min(bytes.Length, at + 2 + (bytes[at + 2] << 8 | bytes[at + 3]));
                segments.Add((marker, at, end));
                at = end;
            }
            scanStart = Math.Min(at, bytes.Length);
            return segments;
        }

        static Func<(byte Marker, int Start, int End), bool> IsExif(byte[] bytes) => s =>
            s.Marker == 0xE1 && s.End - s.Start >= 10 + 8 && exifHeader.Select((b, i) => bytes[s.Start + 4 + i] == b).All(same => same);

        void ReadTiff(byte[] bytes, int start, int length)
        {
            var tiff = new byte[length];
            Array.Copy(bytes, start, tiff, 0, length);
            bigEndian = tiff[0] == (byte)'M';
            var next = ReadIfd(tiff, Ifd0, (int)ReadU32(tiff, 4), out var pointers);
            if (pointers.TryGetValue(ExifPointer, out var exif))
            {
                ReadIfd(tiff, ExifIfd, exif, out var exifPointers);
                if (exifPointers.TryGetValue(InteropPointer, out var interop))
                {
                    ReadIfd(tiff, InteropIfd, interop, out _);
                }
            }
            if (pointers.TryGetValue(GpsPointer, out var gps))
            {
                ReadIfd(tiff, GpsIfd, gps, out _);
            }
            if (next > 0)
            {
                ReadIfd(tiff, Ifd1, next, out var thumbnailPointers);
                if (thumbnailPointers.TryGetValue(ThumbnailOffset, out var offset) && thumbnailPointers.TryGetValue(ThumbnailLength, out var size))
                {
                    thumbnail = new byte[size];
                    Array.Copy(tiff, offset, thumbnail, 0, size);
                }
            }
        }

        // Reads one IFD's entries; the pointers to other IFDs and to the thumbnail go to pointers, not to the IFD.
        int ReadIfd(byte[] tiff, int ifd, int offset, out Dictionary<ushort, int> pointers)
        {
            pointers = new Dictionary<ushort, int>();
            var count = ReadU16(tiff, offset);
            for (var i = 0; i < count; i++)
            {
                var at = offset + 2 + i * 12;
                var tag = ReadU16(tiff, at);
                var format = ReadU16(tiff, at + 2);
                var components = ReadU32(tiff, at + 4);
                if (format < 1 || format >= formatSizes.Length || components * formatSizes[format] > (uint)tiff.Length)
                {
                    continue;
                }
                var size = (int)components * formatSizes[format];
                var data = new byte[size];
                Array.Copy(tiff, size <= 4 ? at + 8 : (int)ReadU32(tiff, at + 8), data, 0, size);
                if (tag == ExifPointer || tag == GpsPointer || tag == InteropPointer || tag == ThumbnailOffset || tag == ThumbnailLength)
                {
                    pointers[tag] = (int)ReadNumber(data, format, 0);
                }
                else
                {
                    ifds[ifd][tag] = (format, (int)components, data);
                }
            }
            return (int)ReadU32(tiff, offset + 2 + count * 12);
        }

        byte[] WriteTiff()
        {
            var hasInterop = ifds[InteropIfd].Count > 0;
            var has = new[] { true, ifds[ExifIfd].Count > 0 || hasInterop, ifds[GpsIfd].Count > 0, hasInterop, ifds[Ifd1].Count > 0 || thumbnail != null };
            if (ifds.All(ifd => ifd.Count == 0) && thumbnail == null)
            {
                return null;
            }
            // Each IFD with its pointer entries (values filled in once the offsets are known).
            var entries = ifds.Select(ifd => new SortedDictionary<ushort, (ushort Format, int Count, byte[] Data)>(ifd)).ToArray();
            void Pointer(int ifd, ushort tag) => entries[ifd][tag] = (FormatLong, 1, new byte[4]);
            if (has[ExifIfd]) Pointer(Ifd0, ExifPointer);
            if (has[GpsIfd]) Pointer(Ifd0, GpsPointer);
            if (hasInterop) Pointer(ExifIfd, InteropPointer);
            if (thumbnail != null)
            {
                Pointer(Ifd1, ThumbnailOffset);
                Pointer(Ifd1, ThumbnailLength);
            }
            var offsets = new int[5];
            var end = 8;
            for (var i = 0; i < 5; i++)
            {
                offsets[i] = end;
                if (has[i])
                {
                    end += 2 + entries[i].Count * 12 + 4 + entries[i].Values.Where(e => e.Data.Length > 4).Sum(e => e.Data.Length + (e.Data.Length & 1));
                }
            }
            void SetPointer(int ifd, ushort tag, int value) => WriteU32(entries[ifd][tag].Data, 0, (uint)value);
            if (has[ExifIfd]) SetPointer(Ifd0, ExifPointer, offsets[ExifIfd]);
            if (has[GpsIfd]) SetPointer(Ifd0, GpsPointer, offsets[GpsIfd]);
            if (hasInterop) SetPointer(ExifIfd, InteropPointer, offsets[InteropIfd]);
            if (thumbnail != null)
            {
                SetPointer(Ifd1, ThumbnailOffset, end);
                SetPointer(Ifd1, ThumbnailLength, thumbnail.Length);
            }

            var tiff = new byte[end + (thumbnail?.Length ?? 0)];
            tiff[0] = tiff[1] = (byte)(bigEndian ? 'M' : 'I');
            WriteU16(tiff, 2, 42);
            WriteU32(tiff, 4, 8);
            for (var i = 0; i < 5; i++)
            {
                if (!has[i])
                {
                    continue;
                }
                var at = offsets[i];
                var data = at + 2 + entries[i].Count * 12 + 4;
                WriteU16(tiff, at, (ushort)entries[i].Count);
                at += 2;
                foreach (var entry in entries[i])
                {
                    WriteU16(tiff, at, entry.Key);
                    WriteU16(tiff, at + 2, entry.Value.Format);
                    WriteU32(tiff, at + 4, (uint)entry.Value.Count);
                    if (entry.Value.Data.Length <= 4)
                    {
                        Array.Copy(entry.Value.Data, 0, tiff, at + 8, entry.Value.Data.Length);
                    }
                    else
                    {
                        WriteU32(tiff, at + 8, (uint)data);
                        Array.Copy(entry.Value.Data, 0, tiff, data, entry.Value.Data.Length);
                        data += entry.Value.Data.Length + (entry.Value.Data.Length & 1);
                    }
                    at += 12;
                }
                WriteU32(tiff, at, (uint)(i == Ifd0 && has[Ifd1] ? offsets[Ifd1] : 0));
            }
            thumbnail?.CopyTo(tiff, end);
            return tiff;
        }

        // "n/d,n/d,..." with numbers Java's Double.parseDouble takes, truncated; null if any part is no rational
        // or is negative (a signed rational, which Android does not set into an unsigned tag).
        byte[] Rationals(string value)
        {
            var parts = value.Split(',');
            var data = new byte[parts.Length * 8];
            for (var i = 0; i < parts.Length; i++)
            {
                var numbers = parts[i].Split('/');
                if (numbers.Length != 2
                    || !double.TryParse(numbers[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var numerator)
                    || !double.TryParse(numbers[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var denominator)
                    || (long)numerator < 0 || (long)denominator < 0)
                {
                    return null;
                }
                WriteU32(data, i * 8, (uint)(long)numerator);
                WriteU32(data, i * 8 + 4, (uint)(long)denominator);
            }
            return data;
        }

        long ReadNumber(byte[] data, ushort format, int index)
        {
            switch (format)
            {
                case FormatShort: return ReadU16(data, index * 2);
                case 8: return (short)ReadU16(data, index * 2);
                case FormatLong: return ReadU32(data, index * 4);
                case 9: return (int)ReadU32(data, index * 4);
                case 6: return (sbyte)data[index];
                default: return data[index];
            }
        }

        ushort ReadU16(byte[] b, int at) => (ushort)(bigEndian ? b[at] << 8 | b[at + 1] : b[at + 1] << 8 | b[at]);

        uint ReadU32(byte[] b, int at) => bigEndian
            ? (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3])
            : (uint)(b[at + 3] << 24 | b[at + 2] << 16 | b[at + 1] << 8 | b[at]);

        void WriteU16(byte[] b, int at, ushort value)
        {
            b[at + (bigEndian ? 0 : 1)] = (byte)(value >> 8);
            b[at + (bigEndian ? 1 : 0)] = (byte)value;
        }

        void WriteU32(byte[] b, int at, uint value)
        {
            for (var i = 0; i < 4; i++)
            {
                b[at + (bigEndian ? i : 3 - i)] = (byte)(value >> (24 - 8 * i));
            }
        }
    }

    public class MediaRecorder : Java.Lang.Object
    {
    }
}

namespace Android.Opengl
{
    public class GLSurfaceView : View
    {
        public GLSurfaceView(Context context)
            : base(context)
        {
        }

        public interface IRenderer
        {
            void OnDrawFrame(IGL10 gl);
            void OnSurfaceChanged(IGL10 gl, int width, int height);
            void OnSurfaceCreated(IGL10 gl, EGLConfig config);
        }
    }
}

namespace Android.Provider
{
    public static class MediaStore
    {
        public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";
        public const string ExtraOutput = "output";

        public static class MediaColumns
        {
            public const string Data = "_data";
        }

        public static class Downloads
        {
            public static Uri ExternalContentUri => Uri.Parse("content://media/external/downloads");
        }

        public static class Images
        {
            public static class ImageColumns
            {
                public const string Data = "_data";
            }

            public static class Media
            {
                public static Uri ExternalContentUri => Uri.Parse("content://media/external/images/media");

                public static class InterfaceConsts
                {
                    public const string Id = "_id";
                }
            }
        }
    }

    // The settings tables of the stand-in phone: fixed ids and names; null for a setting it has not.
    public static class Settings
    {
        public static class Global
        {
            static readonly Dictionary<string, string> Table = new Dictionary<string, string>
            {
                ["device_name"] = "Stand-in Phone",
            };

            public static string GetString(ContentResolver resolver, string name) => Table.TryGetValue(name, out var value) ? value : null;
        }

        public static class Secure
        {
            public const string AndroidId = "android_id";

            static readonly Dictionary<string, string> Table = new Dictionary<string, string>
            {
                [AndroidId] = "5374616e642d696e",
                ["bluetooth_name"] = "Stand-in Phone",
            };

            public static string GetString(ContentResolver resolver, string name) => Table.TryGetValue(name, out var value) ? value : null;
        }
    }
}

namespace Android.Accounts
{
    public class AccountManager : Java.Lang.Object
    {
        AccountManager()
        {
        }
    }
}

namespace Android.Preferences
{
    public class PreferenceManager : Java.Lang.Object
    {
        PreferenceManager()
        {
        }
    }
}

namespace Android.Hardware
{
    public abstract class SensorManager : Java.Lang.Object
    {
    }
}

namespace Android.Views.Animations
{
    public abstract class Animation : Java.Lang.Object
    {
    }
}
