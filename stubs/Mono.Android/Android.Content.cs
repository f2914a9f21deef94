// Stand-in for the Android platform (Mono.Android): Android.Content, Android.Content.PM and Android.Content.Res.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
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
        public const string WindowService = "window";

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
            // packageContext is ignored and only the class is kept as ComponentType, where
            // Android's Intent builds its component from the context's package name and the class.
            ComponentType = type;
        }

        public string Action { get; private set; }
        public Uri Data { get; private set; }
        internal string Type { get; private set; }
        internal ActivityFlags Flags { get; private set; }
        internal Bundle Extras => extras;
        internal Type ComponentType { get; }

        /// <summary>
        /// Only the target and the title are stored as extras; Android's createChooser also carries
        /// the target's ClipData and URI grant flags over to the chooser intent, which this stub
        /// does not.
        /// </summary>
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

        public void AddAction(string action) => actions.Add(action);
        /// <summary>
        /// The scheme is stored, but nothing here reads it back, so it narrows nothing; Android's
        /// IntentFilter with a data scheme matches only intents whose data has one of its schemes.
        /// </summary>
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
        public abstract Stream OpenInputStream(Uri uri);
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

    /// <summary>
    /// Defines no members, where Android names flags such as GET_ACTIVITIES, so callers here can
    /// pass only 0 or a cast number.
    /// </summary>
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

        public class NameNotFoundException : Exception
        {
            public NameNotFoundException(string name)
                : base(name)
            {
            }
        }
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

        /// <summary>
        /// An id that is not a string resource of the app, or a string that no values file defines,
        /// throws InvalidOperationException (through NameOf or the lookup below), where Android's
        /// Resources throws Resources.NotFoundException.
        /// </summary>
        internal string GetString(int id) => AppPackage.GetString(id);

        // As on Android, 0 when there is no such resource; the framework package has only its ids.
        public int GetIdentifier(string name, string defType, string defPackage)
        {
            // The name is used exactly as given; Android's getIdentifier also accepts a fully
            // qualified "package:type/entry" name in place of defType and defPackage, which this
            // stub does not parse, so such a name gives 0 here.
            if (defPackage == "android")
            {
                return defType == "id" ? AppPackage.FrameworkId(name) : 0;
            }
            return defPackage == null || defPackage == AppPackage.PackageName ? AppPackage.GetId(defType, name) : 0;
        }
    }

    // The app package as the device reads it: resource ids and names from the app's generated Resource
    // class (the assembly whose ResourceDesignerAttribute has IsApplication), and the layouts, menus,
    // values and manifest embedded in that assembly as "layout/<Name>.xml", "menu/<Name>.xml",
    // "values/<File>.xml" and "AndroidManifest.xml". Read once, when first asked.
    internal static class AppPackage
    {
        // The Resource class's nested classes and the resource types they hold.
        static readonly Dictionary<string, string> ResourceTypes = new Dictionary<string, string>
        {
            ["Layout"] = "layout", ["Id"] = "id", ["Menu"] = "menu", ["Drawable"] = "drawable", ["String"] = "string", ["Style"] = "style",
        };

        // File resources keep their C# casing, but aapt and references to them ignore it.
        static readonly HashSet<string> FileTypes = new HashSet<string> { "layout", "menu", "drawable" };

        static readonly object Lock = new object();
        static Assembly assembly;
        static Dictionary<int, (string Type, string Name)> names;
        static Dictionary<(string Type, string Name), int> ids;
        static Dictionary<(string Type, string Name), int> idsIgnoringCase;
        static Dictionary<string, string> strings;
        static string packageName;

        internal static Assembly Assembly
        {
            get
            {
                lock (Lock)
                {
                    if (assembly == null)
                    {
                        Load();
                    }
                    return assembly;
                }
            }
        }

        static void Load()
        {
            foreach (var candidate in AppDomain.CurrentDomain.GetAssemblies())
            {
                var designer = candidate.IsDynamic ? null : candidate.GetCustomAttribute<Android.Runtime.ResourceDesignerAttribute>();
                if (designer == null || !designer.IsApplication)
                {
                    continue;
                }
                var resource = candidate.GetType(designer.FullName, true);
                var byId = new Dictionary<int, (string, string)>();
                var byName = new Dictionary<(string, string), int>();
                var byNameIgnoringCase = new Dictionary<(string, string), int>();
                foreach (var nested in resource.GetNestedTypes())
                {
                    if (!ResourceTypes.TryGetValue(nested.Name, out var type))
                    {
                        continue;
                    }
                    foreach (var field in nested.GetFields(BindingFlags.Public | BindingFlags.Static))
                    {
                        if (field.IsLiteral && field.FieldType == typeof(int))
                        {
                            var id = (int)field.GetRawConstantValue();
                            byId[id] = (type, field.Name);
                            byName[(type, field.Name)] = id;
                            byNameIgnoringCase[(type, field.Name.ToLowerInvariant())] = id;
                        }
                    }
                }
                names = byId;
                ids = byName;
                idsIgnoringCase = byNameIgnoringCase;
                assembly = candidate;
                return;
            }
            throw new InvalidOperationException("No loaded assembly carries [assembly: ResourceDesigner(..., IsApplication = true)]: the app is not loaded");
        }

        internal static string PackageName
        {
            get
            {
                lock (Lock)
                {
                    return packageName ??= (string)Xml("AndroidManifest.xml").Root.Attribute("package");
                }
            }
        }

        // 0 when the package has no such resource.
        internal static int GetId(string type, string name)
        {
            _ = Assembly;
            if (ids.TryGetValue((type, name), out var id))
            {
                return id;
            }
            return FileTypes.Contains(type) && idsIgnoringCase.TryGetValue((type, name.ToLowerInvariant()), out id) ? id : 0;
        }

        // The field of the stand-in's Android.Resource.Id with that name; 0 when there is none.
        internal static int FrameworkId(string name)
        {
            var field = typeof(Android.Resource.Id).GetFields().FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            return field == null ? 0 : (int)field.GetRawConstantValue();
        }

        // "@layout/x", "@id/x", "@+id/x", "@android:id/x", "@drawable/x", "@menu/x", "@string/x", "@style/x" as its id.
        internal static int ResolveReference(string reference)
        {
            var slash = reference.IndexOf('/');
            if (!reference.StartsWith("@") || slash < 0)
            {
                throw new ArgumentException("Not a resource reference: " + reference);
            }
            var type = reference.Substring(1, slash - 1).TrimStart('+');
            var name = reference.Substring(slash + 1);
            var id = type == "android:id" ? FrameworkId(name) : GetId(type, name);
            if (id == 0)
            {
                throw new InvalidOperationException("No resource " + reference + " in the app's Resource class");
            }
            return id;
        }

        // A text attribute: "@string/x" is the string resource, anything else the literal itself.
        internal static string Text(string value)
        {
            return value.StartsWith("@string/") ? GetString(ResolveReference(value)) : value;
        }

        internal static string GetString(int id)
        {
            var name = NameOf(id, "string");
            lock (Lock)
            {
                if (strings == null)
                {
                    var values = new Dictionary<string, string>();
                    foreach (var file in Assembly.GetManifestResourceNames().Where(n => n.StartsWith("values/")))
                    {
                        foreach (var s in Xml(file).Root.Elements("string"))
                        {
                            values[(string)s.Attribute("name")] = s.Value;
                        }
                    }
                    strings = values;
                }
                return strings.TryGetValue(name, out var text) ? text : throw new InvalidOperationException("String resource " + name + " is not in the app's values files");
            }
        }

        // The manifest's android:versionCode and android:versionName.
        internal static (int Code, string Name) Version
        {
            get
            {
                XNamespace android = Android.Views.LayoutInflater.AndroidNs;
                var root = Xml("AndroidManifest.xml").Root;
                return ((int?)root.Attribute(android + "versionCode") ?? 0, (string)root.Attribute(android + "versionName"));
            }
        }

        // The asset at the path (under the app's Assets folder); as on Android, a missing one throws.
        internal static Stream Asset(string path)
        {
            return Assembly.GetManifestResourceStream("assets/" + path.TrimStart('/')) ?? throw new FileNotFoundException(path);
        }

        // The paths of the FileProvider with the authority (its android.support.FILE_PROVIDER_PATHS
        // meta-data in the manifest, the XML embedded as "xml/<Name>.xml"): element name, name and path of each.
        internal static IEnumerable<(string Kind, string Name, string Path)> FileProviderPaths(string authority)
        {
            XNamespace android = Android.Views.LayoutInflater.AndroidNs;
            var provider = Xml("AndroidManifest.xml").Descendants("provider").FirstOrDefault(p => ((string)p.Attribute(android + "authorities"))?.Split(';').Contains(authority) == true)
                ?? throw new ArgumentException("Couldn't find meta-data for provider with authority " + authority);
            var meta = provider.Elements("meta-data").First(m => (string)m.Attribute(android + "name") == "android.support.FILE_PROVIDER_PATHS");
            var reference = (string)meta.Attribute(android + "resource");
            var paths = Xml("xml/" + reference.Substring(reference.IndexOf('/') + 1) + ".xml");
            return paths.Root.Elements().Select(e => (e.Name.LocalName, (string)e.Attribute("name"), (string)e.Attribute("path") ?? "")).ToList();
        }

        // The embedded XML file of a layout or menu id.
        internal static XDocument Xml(int id, string type) => Xml(type + "/" + NameOf(id, type) + ".xml");

        static string NameOf(int id, string type)
        {
            _ = Assembly;
            if (!names.TryGetValue(id, out var entry) || entry.Type != type)
            {
                throw new InvalidOperationException("Resource ID #0x" + id.ToString("x") + " is not a " + type + " of the app");
            }
            return entry.Name;
        }

        static XDocument Xml(string resourceName)
        {
            using (var stream = Assembly.GetManifestResourceStream(resourceName) ?? throw new InvalidOperationException("The app package has no " + resourceName))
            {
                return XDocument.Load(stream);
            }
        }
    }
}
