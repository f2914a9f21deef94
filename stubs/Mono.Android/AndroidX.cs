// Stand-in for the Android platform (Mono.Android): the AndroidX support types used by the app (fragments, compat helpers).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Views;
using Uri = Android.Net.Uri;

namespace AndroidX.Core.Content
{
    public class ContextCompat : Java.Lang.Object
    {
        protected ContextCompat()
        {
        }

        // The stand-in device grants every permission.
        public static Permission CheckSelfPermission(Context context, string permission) => Permission.Granted;

        public static Java.IO.File[] GetExternalFilesDirs(Context context, string type) => context.GetExternalFilesDirs(type);
    }

    public class FileProvider : Java.Lang.Object
    {
        // As AndroidX: content://<authority>/<name>/<file path below the root> for the provider path whose
        // root holds the file (the most specific one); a file outside every root is refused.
        public static Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            var path = System.IO.Path.GetFullPath(file.Path);
            string bestName = null, bestRoot = null;
            foreach (var (kind, name, rootPath) in AppPackage.FileProviderPaths(authority))
            {
                var root = System.IO.Path.GetFullPath(System.IO.Path.Combine(RootOf(context, kind), rootPath)).TrimEnd('/');
                if (path.StartsWith(root + "/", StringComparison.Ordinal) && (bestRoot == null || root.Length > bestRoot.Length))
                {
                    bestName = name;
                    bestRoot = root;
                }
            }
            if (bestRoot == null)
            {
                throw new ArgumentException("Failed to find configured root that contains " + path);
            }
            var rest = string.Join("/", path.Substring(bestRoot.Length + 1).Split('/').Select(System.Uri.EscapeDataString));
            return Uri.Parse("content://" + authority + "/" + System.Uri.EscapeDataString(bestName) + "/" + rest);
        }

        static string RootOf(Context context, string kind) => kind switch
        {
            "root-path" => "/",
            "files-path" => context.FilesDir.Path,
            "cache-path" => context.CacheDir.Path,
            "external-path" => Android.OS.Environment.ExternalStorageDirectory.Path,
            "external-files-path" => context.GetExternalFilesDir(null).Path,
            "external-cache-path" => context.ExternalCacheDir.Path,
            _ => throw new ArgumentException("Unknown provider path element " + kind),
        };
    }
}

namespace AndroidX.Core.Content.PM
{
    public static class PackageInfoCompat
    {
        public static long GetLongVersionCode(PackageInfo info) => info.LongVersionCode;
    }
}

namespace AndroidX.Core.App
{
    public class ActivityCompat : AndroidX.Core.Content.ContextCompat
    {
        protected ActivityCompat()
        {
        }

        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) => activity.RequestPermissions(permissions, requestCode);

        public interface IOnRequestPermissionsResultCallback
        {
            void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults);
        }
    }
}

namespace AndroidX.Fragment.App
{
    public class FragmentActivity : Activity
    {
        FragmentManager supportFragmentManager;

        public FragmentActivity()
        {
        }

        public FragmentManager SupportFragmentManager => supportFragmentManager ??= new FragmentManager(this);
    }

    public class Fragment : Java.Lang.Object
    {
        public Fragment()
        {
        }

        public FragmentActivity Activity { get; internal set; }
        public View View { get; internal set; }
        internal int ContainerId { get; set; }

        public void StartActivity(Intent intent)
        {
            if (Activity == null)
            {
                throw new InvalidOperationException("Fragment " + this + " not attached to Activity");
            }
            Activity.StartActivity(intent);
        }

        public virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return null;
        }

        public virtual void OnViewStateRestored(Bundle savedInstanceState)
        {
        }

        public virtual void OnResume()
        {
        }

        public virtual void OnPause()
        {
        }

        public virtual void OnSaveInstanceState(Bundle outState)
        {
        }

        public virtual void OnDestroyView()
        {
        }

        public virtual void OnDestroy()
        {
        }

        public virtual void OnDetach()
        {
        }

        public virtual void OnConfigurationChanged(Configuration newConfig)
        {
        }

        public virtual void OnLowMemory()
        {
        }
    }

    // Keeps the fragments added to an activity and gives them their lifecycle calls.
    public class FragmentManager : Java.Lang.Object
    {
        readonly List<Fragment> fragments = new List<Fragment>();

        internal FragmentManager(FragmentActivity activity)
        {
            Activity = activity;
        }

        internal FragmentActivity Activity { get; }

        internal IReadOnlyList<Fragment> Fragments => fragments;

        public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);

        internal void AddFragment(Fragment fragment, int containerViewId)
        {
            if (fragments.Contains(fragment))
            {
                throw new InvalidOperationException("Fragment already added: " + fragment);
            }
            fragment.ContainerId = containerViewId;
            fragment.Activity = Activity;
            fragments.Add(fragment);
            // Unlike AndroidX, the fragment goes straight through OnCreate, OnCreateView,
            // OnViewStateRestored and OnResume with no saved state, whatever state the activity is
            // in, and with no OnAttach or OnStart step.
            fragment.OnCreate(null);
            var container = Activity.FindViewById(containerViewId) as ViewGroup
                ?? throw new ArgumentException("No view found for id " + containerViewId + " for fragment " + fragment);
            var view = fragment.OnCreateView(Activity.LayoutInflater, container, null);
            fragment.View = view;
            if (view != null)
            {
                container.AddView(view);
            }
            fragment.OnViewStateRestored(null);
            fragment.OnResume();
        }

        internal void RemoveFragment(Fragment fragment)
        {
            if (fragments.Remove(fragment))
            {
                // Removal runs OnPause through OnDetach at once; AndroidX would also call OnStop,
                // which this Fragment lacks.
                fragment.OnPause();
                fragment.View?.Parent?.RemoveView(fragment.View);
                fragment.OnDestroyView();
                fragment.View = null;
                fragment.OnDestroy();
                fragment.OnDetach();
                fragment.Activity = null;
            }
        }
    }

    public class FragmentTransaction : Java.Lang.Object
    {
        readonly FragmentManager manager;
        readonly List<Action> ops = new List<Action>();
        bool committed;

        internal FragmentTransaction(FragmentManager manager)
        {
            this.manager = manager;
        }

        public FragmentTransaction Add(int containerViewId, Fragment fragment)
        {
            ops.Add(() => manager.AddFragment(fragment, containerViewId));
            return this;
        }

        public FragmentTransaction Remove(Fragment fragment)
        {
            ops.Add(() => manager.RemoveFragment(fragment));
            return this;
        }

        // As on Android, the operations run later, on the main looper. Not added to a back stack,
        // so Android returns a negative id.
        public int CommitAllowingStateLoss()
        {
            if (committed)
            {
                // A second commit throws InvalidOperationException here, where Mono.Android raises
                // Java.Lang.IllegalStateException.
                throw new InvalidOperationException("commit already called");
            }
            committed = true;
            new Handler(Looper.MainLooper).Post(() =>
            {
                foreach (var op in ops)
                {
                    op();
                }
            });
            return -1;
        }
    }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : AndroidX.Fragment.App.FragmentActivity
    {
    }
}
