// Stand-in for the Android platform (Mono.Android): Android.Content, Android.Content.PM and Android.Content.Res.
using System;
using System.Collections.Generic;
using System.IO;
using Android.Content.PM;
using Android.Content.Res;
using Android.Database;
using Android.OS;
using Android.Util;
using Java.Util;
using Uri = Android.Net.Uri;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string ConnectivityService = "connectivity";
        public const string InputMethodService = "input_method";
        public const string LocationService = "location";

        public abstract Context ApplicationContext { get; }
        public abstract AssetManager Assets { get; }
        public abstract ContentResolver ContentResolver { get; }
        public abstract PackageManager PackageManager { get; }
        public abstract string PackageName { get; }
        public abstract Resources Resources { get; }
        public abstract Java.IO.File CacheDir { get; }
        public abstract Java.IO.File CodeCacheDir { get; }
        public abstract Java.IO.File DataDir { get; }
        public abstract Java.IO.File ExternalCacheDir { get; }
        public abstract Java.IO.File FilesDir { get; }
        public abstract Java.IO.File GetExternalFilesDir(string type);
        public abstract Java.IO.File[] GetExternalFilesDirs(string type);
        public abstract Java.Lang.Object GetSystemService(string name);
        public abstract Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter);
        public abstract void StartActivity(Intent intent);
    }

    public class ContextWrapper : Context
    {
        Context baseContext;

        public ContextWrapper(Context @base)
        {
            baseContext = @base;
        }

        public Context BaseContext => baseContext;

        internal void AttachBaseContext(Context @base)
        {
            if (baseContext != null)
            {
                throw new InvalidOperationException("Base context already set");
            }
            baseContext = @base;
        }

        // Until the stand-in device attaches a base context there is nothing to forward to.
        Context Base => baseContext ?? throw new NotImplementedException();

        public override Context ApplicationContext => Base.ApplicationContext;
        public override AssetManager Assets => Base.Assets;
        public override ContentResolver ContentResolver => Base.ContentResolver;
        public override PackageManager PackageManager => Base.PackageManager;
        public override string PackageName => Base.PackageName;
        public override Resources Resources => Base.Resources;
        public override Java.IO.File CacheDir => Base.CacheDir;
        public override Java.IO.File CodeCacheDir => Base.CodeCacheDir;
        public override Java.IO.File DataDir => Base.DataDir;
        public override Java.IO.File ExternalCacheDir => Base.ExternalCacheDir;
        public override Java.IO.File FilesDir => Base.FilesDir;
        public override Java.IO.File GetExternalFilesDir(string type) => Base.GetExternalFilesDir(type);
        public override Java.IO.File[] GetExternalFilesDirs(string type) => Base.GetExternalFilesDirs(type);
        public override Java.Lang.Object GetSystemService(string name) => Base.GetSystemService(name);
        public override Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) => Base.RegisterReceiver(receiver, filter);
        public override void StartActivity(Intent intent) => Base.StartActivity(intent);
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        internal string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataHost { get; set; }
        public string DataScheme { get; set; }
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 1,
        GrantWriteUriPermission = 2,
    }

    public class Intent : Java.Lang.Object, IParcelable
    {
        public const string ActionDial = "android.intent.action.DIAL";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionMediaBadRemoval = "android.intent.action.MEDIA_BAD_REMOVAL";
        public const string ActionMediaEject = "android.intent.action.MEDIA_EJECT";
        public const string ActionMediaRemoved = "android.intent.action.MEDIA_REMOVED";
        public const string ActionMediaUnmounted = "android.intent.action.MEDIA_UNMOUNTED";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string ExtraBcc = "android.intent.extra.BCC";
        public const string ExtraCc = "android.intent.extra.CC";
        public const string ExtraEmail = "android.intent.extra.EMAIL";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraText = "android.intent.extra.TEXT";

        Bundle extras;

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Uri uri)
        {
            Action = action;
            Data = uri;
        }

        // An explicit intent for the activity class type.
        public Intent(Context packageContext, Type type)
        {
            ComponentType = type;
        }

        public string Action { get; private set; }
        public Uri Data { get; private set; }
        internal string Type { get; private set; }
        internal ActivityFlags Flags { get; private set; }
        internal Bundle Extras => extras;
        internal Type ComponentType { get; }

        public static Intent CreateChooser(Intent target, string title)
        {
            var chooser = new Intent("android.intent.action.CHOOSER");
            chooser.Put("android.intent.extra.INTENT", target);
            if (title != null)
            {
                chooser.Put("android.intent.extra.TITLE", title);
            }
            return chooser;
        }

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        // As on Android, setting the type clears the data.
        public Intent SetType(string type)
        {
            Data = null;
            Type = type;
            return this;
        }

        public Intent SetDataAndType(Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        Intent Put(string name, object value)
        {
            extras ??= new Bundle();
            extras.Put(name, value);
            return this;
        }

        public Intent PutExtra(string name, string value) => Put(name, value);
        public Intent PutExtra(string name, string[] value) => Put(name, value);
        public Intent PutExtra(string name, IParcelable value) => Put(name, value);

        public string GetStringExtra(string name) => extras != null && extras.Map.TryGetValue(name, out var value) ? value as string : null;
    }

    public class IntentFilter : Java.Lang.Object
    {
        readonly List<string> actions = new List<string>();
        readonly List<string> schemes = new List<string>();

        public IntentFilter(string action)
        {
            actions.Add(action);
        }

        internal IReadOnlyList<string> Actions => actions;
        internal IReadOnlyList<string> DataSchemes => schemes;

        public void AddAction(string action) => actions.Add(action);
        public void AddDataScheme(string scheme) => schemes.Add(scheme);
    }

    public class ActivityNotFoundException : Exception
    {
        public ActivityNotFoundException(string message)
            : base(message)
        {
        }
    }

    public abstract class ContentResolver : Java.Lang.Object
    {
        public abstract ICursor Query(Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder);
        public abstract Uri Insert(Uri url, ContentValues values);
        public abstract Stream OpenOutputStream(Uri uri);
    }

    public sealed class ContentValues : Java.Lang.Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal IReadOnlyDictionary<string, object> Values => values;

        public void Put(string key, string value) => values[key] = value;
        public void Put(string key, int value) => values[key] = value;
    }

    public enum DialogButtonType
    {
        Neutral = -3,
        Negative = -2,
        Positive = -1,
    }

    public class DialogClickEventArgs : EventArgs
    {
        internal DialogClickEventArgs(int which)
        {
            Which = which;
        }

        public int Which { get; }
    }

    public class DialogMultiChoiceClickEventArgs : EventArgs
    {
        internal DialogMultiChoiceClickEventArgs(int which, bool isChecked)
        {
            Which = which;
            IsChecked = isChecked;
        }

        public int Which { get; }
        public bool IsChecked { get; }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        KeyboardHidden = 32,
        Orientation = 128,
        ScreenSize = 1024,
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }

    [Flags]
    public enum PackageInfoFlags
    {
    }

    public class PackageInfo : Java.Lang.Object
    {
        public int VersionCode { get; set; }
        public string VersionName { get; set; }
        internal long LongVersionCode { get; set; }
    }

    public abstract class PackageManager : Java.Lang.Object
    {
        public abstract PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags);
    }
}

namespace Android.Content.Res
{
    public enum Access
    {
        Unknown = 0,
        Random = 1,
        Streaming = 2,
        Buffer = 3,
    }

    public enum Orientation
    {
        Undefined = 0,
        Portrait = 1,
        Landscape = 2,
    }

    public abstract class AssetManager : Java.Lang.Object
    {
        public abstract Stream Open(string fileName, Access accessMode);

        public Stream Open(string fileName) => Open(fileName, Access.Streaming);
    }

    public sealed class Configuration : Java.Lang.Object
    {
        public float FontScale;
        public Locale Locale;
        public Orientation Orientation;

        public LocaleList Locales => new LocaleList(Locale);
    }

    public class Resources : Java.Lang.Object
    {
        internal Resources(DisplayMetrics metrics, Configuration config)
        {
            DisplayMetrics = metrics;
            Configuration = config;
        }

        public virtual Configuration Configuration { get; }
        public virtual DisplayMetrics DisplayMetrics { get; }

        // String resources and resource names come with the stand-in device's resource tables.
        internal string GetString(int id) => throw new NotImplementedException();
        public int GetIdentifier(string name, string defType, string defPackage) => throw new NotImplementedException();
    }
}
