// Stand-in for the Android platform (Mono.Android): Android.App (activities, application, dialogs, action bar).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using Java.Lang;

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        Ok = -1,
        FirstUser = 1,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public ConfigChanges ConfigurationChanges { get; set; }
        public bool Exported { get; set; }
        public bool HardwareAccelerated { get; set; }
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public SoftInput WindowSoftInputMode { get; set; }
    }

    public class Application : ContextWrapper
    {
        static Application current;

        public Application()
            : base(null)
        {
            current ??= this;
        }

        // The application object is made by the stand-in device when the app starts.
        public static Context Context => current ?? throw new NotImplementedException();
    }

    public class Activity : ContextWrapper
    {
        ActionBar actionBar;
        Window window;
        MenuInflater menuInflater;
        LayoutInflater layoutInflater;

        // Who started this activity for a result, and the result it finishes with.
        Activity resultTo;
        int requestCode = -1;
        Result resultCode = Result.Canceled;
        Intent resultData;

        public Activity()
            : base(null)
        {
        }

        public virtual Intent Intent { get; set; }
        public Activity Parent { get; internal set; }

        public virtual Window Window => window ??= new Window(this);
        public virtual ActionBar ActionBar => actionBar ??= new ActionBar(this);
        public virtual MenuInflater MenuInflater => menuInflater ??= new MenuInflater(this);
        public virtual LayoutInflater LayoutInflater => layoutInflater ??= LayoutInflater.FromContext(this);
        internal bool IsFinishing { get; private set; }
        public virtual View CurrentFocus => Window.CurrentFocus;

        // The device's window manager, its display as wide as the screen's metrics.
        public virtual IWindowManager WindowManager => (IWindowManager)GetSystemService(WindowService);

        public bool RequestWindowFeature(WindowFeatures featureId) => Window.RequestFeature(featureId);

        public virtual void SetContentView(int layoutResID) => SetContentView(LayoutInflater.Inflate(layoutResID, null));

        // The content replaces what the window showed before.
        public virtual void SetContentView(View view)
        {
            var decor = (ViewGroup)Window.DecorView;
            decor.RemoveAllViews();
            decor.AddView(view);
        }

        public virtual View FindViewById(int id) => Window.FindViewById(id);

        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

        // Runs inline on the UI thread, otherwise posted to the main looper.
        public void RunOnUiThread(Action action)
        {
            if (Looper.MainLooper.IsCurrentThread)
            {
                action();
            }
            else
            {
                new Handler(Looper.MainLooper).Post(action);
            }
        }

        // Every permission is granted: as after the user's answer, the result comes later on the main looper.
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            var grants = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(permissions, _ => Permission.Granted));
            new Handler(Looper.MainLooper).Post(() => OnRequestPermissionsResult(requestCode, permissions, grants));
        }

        public void StartActivityForResult(Intent intent, int requestCode) => ActivityThread.StartActivity(this, intent, requestCode);

        internal void SetResult(Result resultCode, Intent data)
        {
            this.resultCode = resultCode;
            resultData = data;
        }

        // Takes the activity off the device's screens and hands the result to the activity that
        // started this one for a result.
        public virtual void Finish()
        {
            if (IsFinishing)
            {
                return;
            }
            IsFinishing = true;
            ActivityThread.Screens.Remove(this);
            if (resultTo != null)
            {
                ActivityThread.DeliverResult(resultTo, requestCode, resultCode, resultData);
            }
            OnDestroy();
        }

        // Called by the device (ActivityThread) on the main looper.
        internal void Attach(Context baseContext, Intent intent, Activity resultTo, int requestCode)
        {
            AttachBaseContext(baseContext);
            Intent = intent;
            this.resultTo = resultTo;
            this.requestCode = requestCode;
        }

        internal void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);

        // The options menu of the action bar: as on Android, made once (and prepared) after the activity
        // first shows, and prepared again each time it opens.
        internal MenuBuilder OptionsMenu { get; private set; }

        internal MenuBuilder PerformCreateOptionsMenu()
        {
            if (OptionsMenu == null)
            {
                OptionsMenu = new MenuBuilder();
                OnCreateOptionsMenu(OptionsMenu);
            }
            return OptionsMenu;
        }

        internal void PerformResume() => OnResume();
        internal void PerformActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnSaveInstanceState(Bundle outState)
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        public virtual void OnConfigurationChanged(Configuration newConfig)
        {
        }

        public virtual void OnBackPressed()
        {
            Finish();
        }

        public virtual bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            return keyCode == Keycode.Back;
        }

        public virtual bool OnKeyUp(Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.Back)
            {
                OnBackPressed();
                return true;
            }
            return false;
        }

        public virtual bool OnCreateOptionsMenu(IMenu menu)
        {
            return true;
        }

        public virtual bool OnPrepareOptionsMenu(IMenu menu)
        {
            return true;
        }

        public virtual bool OnOptionsItemSelected(IMenuItem item)
        {
            return false;
        }
    }

    // The device's part for the app process: the application object, starting activities from
    // intents and giving them their lifecycle calls on the main looper, and activity results.
    internal static class ActivityThread
    {
        static readonly object Lock = new object();
        static Application application;

        internal static Application Application
        {
            get
            {
                lock (Lock)
                {
                    if (application == null)
                    {
                        application = new Application();
                        application.AttachBaseContext(new ContextImpl());
                    }
                    return application;
                }
            }
        }

        // As on Android, the activity is created later, on the main looper. An implicit intent that no
        // activity of the app takes goes to the phone's own parts (Device: camera, gallery, no app).
        internal static void StartActivity(Activity caller, Intent intent, int requestCode)
        {
            var type = intent.ComponentType ?? Device.AppActivityFor(intent);
            if (type == null)
            {
                Device.Start(requestCode >= 0 ? caller : null, intent, requestCode);
                return;
            }
            new Handler(Looper.MainLooper).Post(() => Launch(type, intent, requestCode >= 0 ? caller : null, requestCode));
        }

        internal static Type ComponentOf(Intent intent)
        {
            return intent.ComponentType ?? Device.AppActivityFor(intent) ?? throw new ActivityNotFoundException("No Activity found to handle " + intent.Action + " " + intent.Data);
        }

        // Runs on the main looper. An embedded activity (a tab's) has its activity group as Parent.
        // The full-screen activities not finished, the top one last.
        internal static readonly List<Activity> Screens = new List<Activity>();

        internal static Activity Launch(Type type, Intent intent, Activity resultTo, int requestCode, Activity parent = null)
        {
            var activity = (Activity)System.Activator.CreateInstance(type);
            activity.Parent = parent;
            if (parent == null)
            {
                Screens.Add(activity);
            }
            activity.Attach(Application.BaseContext, intent, resultTo, requestCode);
            activity.PerformCreate(null);
            activity.PerformResume();
            if (parent == null)
            {
                new Handler(Looper.MainLooper).Post(() =>
                {
                    if (!activity.IsFinishing)
                    {
                        activity.OnPrepareOptionsMenu(activity.PerformCreateOptionsMenu());
                    }
                });
            }
            return activity;
        }

        internal static void DeliverResult(Activity resultTo, int requestCode, Result resultCode, Intent data)
        {
            new Handler(Looper.MainLooper).Post(() =>
            {
                resultTo.PerformActivityResult(requestCode, resultCode, data);
                resultTo.PerformResume();
            });
        }
    }

    // The base context of the application and its activities.
    internal sealed class ContextImpl : Context
    {
        public override Context ApplicationContext => ActivityThread.Application;
        public override void StartActivity(Intent intent) => ActivityThread.StartActivity(null, intent, -1);

        // Assets and packages are read from the app assembly; files are folders of the device data folder
        // ($HOME, see Android.OS.Environment), made when first asked for.
        public override AssetManager Assets => assets;
        public override ContentResolver ContentResolver => contentResolver;
        public override PackageManager PackageManager => packageManager;
        public override string PackageName => AppPackage.PackageName;
        public override Resources Resources => resources;
        public override Java.IO.File CacheDir => Android.OS.Environment.DeviceFolder("cache");
        public override Java.IO.File CodeCacheDir => Android.OS.Environment.DeviceFolder("code_cache");
        public override Java.IO.File DataDir => Android.OS.Environment.DeviceFolder();
        public override Java.IO.File ExternalCacheDir => Android.OS.Environment.DeviceFolder("sdcard", "Android", "data", PackageName, "cache");

        // As Xamarin.Android, the files folder is Environment.SpecialFolder.Personal.
        public override Java.IO.File FilesDir => Android.OS.Environment.Folder(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal, System.Environment.SpecialFolderOption.DoNotVerify));

        // The type's folder under the app's external files folder of the external storage.
        public override Java.IO.File GetExternalFilesDir(string type) => string.IsNullOrEmpty(type)
            ? Android.OS.Environment.DeviceFolder("sdcard", "Android", "data", PackageName, "files")
            : Android.OS.Environment.DeviceFolder("sdcard", "Android", "data", PackageName, "files", type);

        // With the SD card in, its own folder for the app follows (as Android's second volume).
        public override Java.IO.File[] GetExternalFilesDirs(string type) => Device.SdCardIn
            ? new[] { GetExternalFilesDir(type), string.IsNullOrEmpty(type)
                ? Android.OS.Environment.DeviceFolder("sdcard1", "Android", "data", PackageName, "files")
                : Android.OS.Environment.DeviceFolder("sdcard1", "Android", "data", PackageName, "files", type) }
            : new[] { GetExternalFilesDir(type) };

        public override Java.Lang.Object GetSystemService(string name) => name switch
        {
            ConnectivityService => connectivityManager,
            InputMethodService => inputMethodManager,
            WindowService => windowManager,
            LocationService => locationManager,
            _ => throw new NotImplementedException("System service " + name),
        };

        // The receivers registered with the device; a broadcast reaches those whose filter has its action.
        internal static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter)> Receivers = new List<(BroadcastReceiver, IntentFilter)>();

        // As for a receiver of a broadcast that is not sticky, no intent is returned.
        public override Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (Receivers)
            {
                Receivers.Add((receiver, filter));
            }
            return null;
        }

        // Sends the intent to the matching receivers, each OnReceive on the main looper.
        internal static void SendBroadcast(Intent intent)
        {
            lock (Receivers)
            {
                foreach (var (receiver, filter) in Receivers)
                {
                    if (System.Linq.Enumerable.Contains(filter.Actions, intent.Action))
                    {
                        new Handler(Looper.MainLooper).Post(() => receiver.OnReceive(ActivityThread.Application, intent));
                    }
                }
            }
        }

        readonly AssetManager assets = new PackageAssetManager();
        readonly ContentResolver contentResolver = new DeviceContentResolver();
        readonly PackageManager packageManager = new DevicePackageManager();
        readonly Android.Views.InputMethods.InputMethodManager inputMethodManager = new Android.Views.InputMethods.InputMethodManager();
        readonly DeviceWindowManager windowManager = new DeviceWindowManager();
        readonly Android.Locations.LocationManager locationManager = new Android.Locations.LocationManager();

        readonly Android.Net.ConnectivityManager connectivityManager = new Android.Net.ConnectivityManager();

        // A medium-density (1 dp = 1 px) portrait screen in the machine's locale.
        readonly Resources resources = new Resources(
            new Android.Util.DisplayMetrics { Density = 1, DensityDpi = Android.Util.DisplayMetricsDensity.Medium, WidthPixels = 480, HeightPixels = 800 },
            new Configuration { FontScale = 1, Orientation = Orientation.Portrait, Locale = Java.Util.Locale.Default });

        sealed class DeviceWindowManager : Java.Lang.Object, IWindowManager
        {
            public Display DefaultDisplay => new Display(ActivityThread.Application.Resources.DisplayMetrics.WidthPixels);
        }
    }

    // The app's assets, embedded in the app assembly as "assets/<path>".
    internal sealed class PackageAssetManager : AssetManager
    {
        public override System.IO.Stream Open(string fileName, Access accessMode) => AppPackage.Asset(fileName);
    }

    // The app package is the only one installed; its version comes from the manifest.
    internal sealed class DevicePackageManager : PackageManager
    {
        public override PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            if (packageName != AppPackage.PackageName)
            {
                throw new NameNotFoundException(packageName);
            }
            var (code, name) = AppPackage.Version;
            return new PackageInfo { VersionCode = code, LongVersionCode = code, VersionName = name };
        }
    }

    // What a host (the example host, tests) drives the app through, as Android's test runner does.
    public class Instrumentation : Java.Lang.Object
    {
        public Context TargetContext => ActivityThread.Application;

        // Creates the intent's activity on the main looper, runs OnCreate and OnResume, and returns it.
        public Activity StartActivitySync(Intent intent)
        {
            var type = ActivityThread.ComponentOf(intent);
            Activity activity = null;
            RunOnMainSync(() => activity = ActivityThread.Launch(type, intent, null, -1));
            return activity;
        }

        // An exception of the action is thrown again to the caller.
        public void RunOnMainSync(Action action)
        {
            var looper = Looper.MainLooper;
            if (looper.IsCurrentThread)
            {
                action();
                return;
            }
            System.Runtime.ExceptionServices.ExceptionDispatchInfo error = null;
            using (var done = new System.Threading.ManualResetEventSlim())
            {
                new Handler(looper).Post(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        error = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e);
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
            error?.Throw();
        }

        // Waits until the main looper has run everything posted to it, including what that posted, and no web
        // view has a load or script waiting or running.
        public void WaitForIdleSync()
        {
            // Checked on the main thread itself, where no other posted work can be running.
            bool idle = false;
            do
            {
                RunOnMainSync(() => idle = Looper.MainLooper.IsIdle && Android.Webkit.WebView.Idle);
            }
            while (!idle);
        }
    }

    public class ActivityGroup : Activity
    {
        LocalActivityManager localActivityManager;

        public ActivityGroup()
        {
        }

        public LocalActivityManager LocalActivityManager => localActivityManager ??= new LocalActivityManager(this, true);
    }

    public class TabActivity : ActivityGroup
    {
        public TabHost TabHost => FindViewById<TabHost>(Android.Resource.Id.Tabhost);

        // As Android's onContentChanged: the content's TabHost shows its tabs' activities through this group.
        public override void SetContentView(View view)
        {
            base.SetContentView(view);
            var host = TabHost ?? throw new InvalidOperationException("Your content must have a TabHost whose id attribute is 'android.R.id.tabhost'");
            host.Setup(LocalActivityManager);
        }
    }

    public class LocalActivityManager : Java.Lang.Object
    {
        readonly Dictionary<string, Activity> activities = new Dictionary<string, Activity>();

        internal LocalActivityManager(Activity parent, bool singleMode)
        {
            Parent = parent;
            SingleMode = singleMode;
        }

        internal Activity Parent { get; }
        internal bool SingleMode { get; }

        // The embedded activities by id.
        internal Dictionary<string, Activity> Activities => activities;

        // As on Android, the activity already started under the id is kept if its intent names the same
        // class; otherwise the intent's activity is created (OnCreate, OnResume) with the group as Parent.
        public Window StartActivity(string id, Intent intent)
        {
            var type = ActivityThread.ComponentOf(intent);
            if (!activities.TryGetValue(id, out var activity) || activity.GetType() != type)
            {
                activity = ActivityThread.Launch(type, intent, null, -1, Parent);
                activities[id] = activity;
            }
            return activity.Window;
        }

        public Window DestroyActivity(string id, bool finish)
        {
            if (!activities.TryGetValue(id, out var activity))
            {
                return null;
            }
            activities.Remove(id);
            return activity.Window;
        }
    }

    public class ActionBar : Java.Lang.Object
    {
        readonly Activity activity;

        internal ActionBar(Activity activity)
        {
            this.activity = activity;
        }

        public ICharSequence TitleFormatted { get; set; }
        internal string Subtitle { get; private set; }
        internal bool IsShowing { get; private set; } = true;
        internal bool DisplayShowHomeEnabled { get; private set; } = true;
        internal Drawable BackgroundDrawable { get; private set; }

        public void SetDisplayShowHomeEnabled(bool showHome) => DisplayShowHomeEnabled = showHome;
        public void SetSubtitle(int resId) => Subtitle = activity.Resources.GetString(resId);
        public void Show() => IsShowing = true;
        public virtual void SetBackgroundDrawable(Drawable d) => BackgroundDrawable = d;
    }

    public class Dialog : Java.Lang.Object
    {
        public Dialog(Context context)
        {
            Context = context;
        }

        internal Context Context { get; }
        internal bool IsShowing { get; private set; }
        internal string Title { get; private set; }
        internal bool Cancelable { get; private set; } = true;

        public void SetTitle(string title) => Title = title;
        public void SetCancelable(bool flag) => Cancelable = flag;

        // The dialogs on screen, the newest last.
        internal static readonly List<Dialog> Showing = new List<Dialog>();

        public void Show()
        {
            IsShowing = true;
            Showing.Remove(this);
            Showing.Add(this);
        }

        public void Dismiss()
        {
            IsShowing = false;
            Showing.Remove(this);
        }

        public event EventHandler CancelEvent;

        public void Cancel()
        {
            Dismiss();
            CancelEvent?.Invoke(this, EventArgs.Empty);
        }
    }

    // Shows a DatePicker on the date given, which the user turns to another. As on Android, OK runs the
    // handler with the picker's date and Cancel ("Abbrechen" on the German phone) cancels the dialog.
    public class DatePickerDialog : AlertDialog
    {
        public DatePickerDialog(Context context, EventHandler<DateSetEventArgs> callBack, int year, int monthOfYear, int dayOfMonth)
            : base(context)
        {
            DateSetHandler = callBack;
            DatePicker = new Android.Widget.DatePicker(context);
            DatePicker.UpdateDate(year, monthOfYear, dayOfMonth);
            Source = new Builder(context).SetView(DatePicker);
            SetButton(DialogButtonType.Positive, "OK", () => DateSetHandler?.Invoke(this, new DateSetEventArgs(DatePicker.Year, DatePicker.Month, DatePicker.DayOfMonth)));
            SetButton(DialogButtonType.Negative, "Abbrechen", Cancel);
        }

        internal EventHandler<DateSetEventArgs> DateSetHandler { get; }
        internal Android.Widget.DatePicker DatePicker { get; }

        // MonthOfYear counts from 0, as in Android.
        public class DateSetEventArgs : EventArgs
        {
            internal DateSetEventArgs(int year, int monthOfYear, int dayOfMonth)
            {
                Year = year;
                MonthOfYear = monthOfYear;
                DayOfMonth = dayOfMonth;
            }

            public int Year { get; }
            public int MonthOfYear { get; }
            public int DayOfMonth { get; }
            public DateTime Date => new DateTime(Year, MonthOfYear + 1, DayOfMonth);
        }
    }

    public class AlertDialog : Dialog
    {
        readonly Dictionary<int, Button> buttons = new Dictionary<int, Button>();

        protected AlertDialog(Context context)
            : base(context)
        {
        }

        // What the dialog was built from: items, choice handlers and button handlers.
        internal Builder Source { get; private protected set; }
        internal string Message { get; private set; }

        public void SetMessage(string message) => Message = message;

        public Button GetButton(int whichButton) => buttons.TryGetValue(whichButton, out var b) ? b : null;

        // A button of the dialog's own: its click runs the action and closes the dialog.
        private protected void SetButton(DialogButtonType which, string text, Action click) =>
            buttons[(int)which] = new Button(Context) { Text = text, DefaultClick = () => { click(); Dismiss(); } };

        public class Builder : Java.Lang.Object
        {
            public Builder(Context context)
                : this(context, 0)
            {
            }

            public Builder(Context context, int themeResId)
            {
                Context = context;
                ThemeResId = themeResId;
            }

            internal Context Context { get; }
            internal int ThemeResId { get; }
            internal string Title { get; private set; }
            internal string Message { get; private set; }
            internal bool Cancelable { get; private set; } = true;
            internal View View { get; private set; }
            internal string[] Items { get; private set; }
            internal ICharSequence[] ItemsFormatted { get; private set; }
            internal bool[] CheckedItems { get; private set; }
            internal int CheckedItem { get; private set; } = -1;
            internal EventHandler<DialogClickEventArgs> ItemsHandler { get; private set; }
            internal EventHandler<DialogMultiChoiceClickEventArgs> MultiChoiceHandler { get; private set; }
            internal Dictionary<int, (string Text, EventHandler<DialogClickEventArgs> Handler)> Buttons { get; } = new Dictionary<int, (string, EventHandler<DialogClickEventArgs>)>();

            public Builder SetTitle(string title)
            {
                Title = title;
                return this;
            }

            public Builder SetMessage(string message)
            {
                Message = message;
                return this;
            }

            public Builder SetCancelable(bool cancelable)
            {
                Cancelable = cancelable;
                return this;
            }

            public Builder SetView(View view)
            {
                View = view;
                return this;
            }

            public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler)
            {
                Items = items;
                ItemsHandler = handler;
                return this;
            }

            public Builder SetItems(ICharSequence[] items, EventHandler<DialogClickEventArgs> handler)
            {
                ItemsFormatted = items;
                ItemsHandler = handler;
                return this;
            }

            public Builder SetMultiChoiceItems(string[] items, bool[] checkedItems, EventHandler<DialogMultiChoiceClickEventArgs> handler)
            {
                Items = items;
                CheckedItems = checkedItems;
                MultiChoiceHandler = handler;
                return this;
            }

            public Builder SetSingleChoiceItems(string[] items, int checkedItem, EventHandler<DialogClickEventArgs> handler)
            {
                Items = items;
                CheckedItem = checkedItem;
                ItemsHandler = handler;
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                Buttons[(int)DialogButtonType.Positive] = (text, handler);
                return this;
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                Buttons[(int)DialogButtonType.Negative] = (text, handler);
                return this;
            }

            public AlertDialog Create()
            {
                var dialog = new AlertDialog(Context) { Source = this };
                dialog.SetTitle(Title);
                dialog.SetMessage(Message);
                dialog.SetCancelable(Cancelable);
                foreach (var pair in Buttons)
                {
                    // As on Android, the builder's handler runs and the dialog closes unless the app sets
                    // its own click handler on the button.
                    var which = pair.Key;
                    var handler = pair.Value.Handler;
                    dialog.buttons[which] = new Button(Context) { Text = pair.Value.Text, DefaultClick = () => { handler?.Invoke(dialog, new DialogClickEventArgs(which)); dialog.Dismiss(); } };
                }
                return dialog;
            }

            public AlertDialog Show()
            {
                var dialog = Create();
                dialog.Show();
                return dialog;
            }
        }
    }

    public class ProgressDialog : AlertDialog
    {
        public ProgressDialog(Context context)
            : base(context)
        {
        }
    }
}
