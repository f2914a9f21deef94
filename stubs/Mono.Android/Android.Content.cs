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

        protected virtual void AttachBaseContext(Context @base)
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

        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataHost { get; set; }
        public string DataScheme { get; set; }
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 1,
        GrantWriteUriPermission = 2,
        ClearTop = 67108864,
        NewTask = 268435456,
        SingleTop = 536870912,
    }

    public sealed class ComponentName : Java.Lang.Object
    {
        public ComponentName(string pkg, string cls)
        {
            PackageName = pkg;
            ClassName = cls;
        }

        public string PackageName { get; }
        public string ClassName { get; }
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
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string ExtraBcc = "android.intent.extra.BCC";
        public const string ExtraCc = "android.intent.extra.CC";
        public const string ExtraEmail = "android.intent.extra.EMAIL";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraTitle = "android.intent.extra.TITLE";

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

        public Intent(Context packageContext, Type type)
        {
            Component = new ComponentName(packageContext?.PackageName, type.FullName);
        }

        public string Action { get; private set; }
        public Uri Data { get; private set; }
        public string Type { get; private set; }
        public ActivityFlags Flags { get; private set; }
        public ComponentName Component { get; private set; }
        public Bundle Extras => extras == null ? null : new Bundle(extras);

        public static Intent CreateChooser(Intent target, string title)
        {
            var chooser = new Intent(ActionChooser);
            chooser.PutExtra(ExtraIntent, target);
            if (title != null)
            {
                chooser.PutExtra(ExtraTitle, title);
            }
            return chooser;
        }

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        // As on Android, setting the data clears the type and setting the type clears the data.
        public Intent SetData(Uri data)
        {
            Data = data;
            Type = null;
            return this;
        }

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

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent SetComponent(ComponentName component)
        {
            Component = component;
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
        public Intent PutExtra(string name, int value) => Put(name, value);
        public Intent PutExtra(string name, long value) => Put(name, value);
        public Intent PutExtra(string name, bool value) => Put(name, value);
        public Intent PutExtra(string name, IParcelable value) => Put(name, value);

        public Intent PutExtras(Bundle extras)
        {
            this.extras ??= new Bundle();
            this.extras.PutAll(extras);
            return this;
        }

        public bool HasExtra(string name) => extras != null && extras.ContainsKey(name);
        public string GetStringExtra(string name) => extras?.GetString(name);
        public string[] GetStringArrayExtra(string name) => extras?.GetStringArray(name);
        public int GetIntExtra(string name, int defaultValue) => extras == null ? defaultValue : extras.GetInt(name, defaultValue);
        public long GetLongExtra(string name, long defaultValue) => extras == null ? defaultValue : extras.GetLong(name, defaultValue);
        public bool GetBooleanExtra(string name, bool defaultValue) => extras == null ? defaultValue : extras.GetBoolean(name, defaultValue);
        public Java.Lang.Object GetParcelableExtra(string name) => extras?.GetParcelable(name);
    }

    public class IntentFilter : Java.Lang.Object
    {
        readonly List<string> actions = new List<string>();
        readonly List<string> schemes = new List<string>();

        public IntentFilter()
        {
        }

        public IntentFilter(string action)
        {
            actions.Add(action);
        }

        public int CountActions() => actions.Count;
        public string GetAction(int index) => actions[index];
        public bool HasAction(string action) => actions.Contains(action);
        public int CountDataSchemes() => schemes.Count;
        public string GetDataScheme(int index) => schemes[index];

        public void AddAction(string action) => actions.Add(action);
        public void AddDataScheme(string scheme) => schemes.Add(scheme);
    }

    public class ActivityNotFoundException : Exception
    {
        public ActivityNotFoundException()
        {
        }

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

        public int Size() => values.Count;
        public bool ContainsKey(string key) => values.ContainsKey(key);
        public object Get(string key) => values.TryGetValue(key, out var v) ? v : null;
        public ICollection<string> KeySet() => values.Keys;

        public void Put(string key, string value) => values[key] = value;
        public void Put(string key, int value) => values[key] = value;
        public void Put(string key, long value) => values[key] = value;
    }

    public interface IDialogInterface
    {
        void Cancel();
        void Dismiss();
    }

    public enum DialogButtonType
    {
        Neutral = -3,
        Negative = -2,
        Positive = -1,
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which)
        {
            Which = which;
        }

        public int Which { get; }
    }

    public class DialogMultiChoiceClickEventArgs : EventArgs
    {
        public DialogMultiChoiceClickEventArgs(int which, bool isChecked)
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
        public string PackageName { get; set; }
        public int VersionCode { get; set; }
        public string VersionName { get; set; }
        public long LongVersionCode { get; set; }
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
        public Resources(DisplayMetrics metrics, Configuration config)
        {
            DisplayMetrics = metrics;
            Configuration = config;
        }

        public virtual Configuration Configuration { get; }
        public virtual DisplayMetrics DisplayMetrics { get; }

        // String resources come with the stand-in device's resource tables.
        public virtual string GetString(int id) => throw new NotImplementedException();
    }
}
