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

        public Activity()
            : base(null)
        {
        }

        public virtual Intent Intent { get; set; }
        public Activity Parent { get; internal set; }

        public virtual Window Window => window ??= new Window(this);
        public virtual ActionBar ActionBar => actionBar ??= new ActionBar(this);
        public virtual MenuInflater MenuInflater => menuInflater ??= new MenuInflater(this);
        public virtual View CurrentFocus => Window.CurrentFocus;

        // The window manager and its display come with the stand-in device.
        public virtual IWindowManager WindowManager => throw new NotImplementedException();

        public bool RequestWindowFeature(WindowFeatures featureId) => Window.RequestFeature(featureId);

        // Inflating layouts from resources comes with the stand-in device.
        public virtual void SetContentView(int layoutResID) => throw new NotImplementedException();

        public virtual View FindViewById(int id) => Window.FindViewById(id);

        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

        // The main looper, permissions and finishing activities come with the stand-in device.
        public void RunOnUiThread(Action action) => throw new NotImplementedException();
        public void RequestPermissions(string[] permissions, int requestCode) => throw new NotImplementedException();
        public virtual void Finish() => throw new NotImplementedException();

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnResume()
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

        // The embedded activities by id; starting them from intents comes with the stand-in device.
        internal Dictionary<string, Activity> Activities => activities;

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

        public void Show() => IsShowing = true;
        public void Dismiss() => IsShowing = false;

        public event EventHandler CancelEvent;

        public void Cancel()
        {
            Dismiss();
            CancelEvent?.Invoke(this, EventArgs.Empty);
        }
    }

    public class DatePickerDialog : AlertDialog
    {
        public DatePickerDialog(Context context, EventHandler<DateSetEventArgs> callBack, int year, int monthOfYear, int dayOfMonth)
            : base(context)
        {
            DateSetHandler = callBack;
            Year = year;
            MonthOfYear = monthOfYear;
            DayOfMonth = dayOfMonth;
        }

        internal EventHandler<DateSetEventArgs> DateSetHandler { get; }
        internal int Year { get; }
        internal int MonthOfYear { get; }
        internal int DayOfMonth { get; }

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
        internal Builder Source { get; private set; }
        internal string Message { get; private set; }

        public void SetMessage(string message) => Message = message;

        public Button GetButton(int whichButton) => buttons.TryGetValue(whichButton, out var b) ? b : null;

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
                    dialog.buttons[pair.Key] = new Button(Context) { Text = pair.Value.Text };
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
