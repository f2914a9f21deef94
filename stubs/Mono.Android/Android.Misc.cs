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

        public void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags) => spans.Add((what, start, end, flags));

        public override string ToString() => text;
    }

    public static class Html
    {
        // Plain text only: tags dropped, <br> and </p> as line breaks, entities decoded.
        public static ISpanned FromHtml(string source)
        {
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
    // Reading and writing EXIF tags comes with the stand-in device.
    public class ExifInterface : Java.Lang.Object
    {
        public const string TagDatetime = "DateTime";

        public ExifInterface(string filename)
        {
            throw new NotImplementedException();
        }

        public string GetAttribute(string tag) => throw new NotImplementedException();
        public void SetAttribute(string tag, string value) => throw new NotImplementedException();
        public void SaveAttributes() => throw new NotImplementedException();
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
