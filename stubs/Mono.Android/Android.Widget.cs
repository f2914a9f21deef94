// Stand-in for the Android platform (Mono.Android): Android.Widget views and adapters used by the app.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Text.Method;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context)
            : base(context)
        {
        }

        public FrameLayout(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context)
            : base(context)
        {
        }

        public LinearLayout(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }

        public LinearLayout(Context context, IAttributeSet attrs, int defStyleAttr)
            : base(context, attrs, defStyleAttr)
        {
        }
    }

    public class GridLayout : ViewGroup
    {
        public GridLayout(Context context)
            : base(context)
        {
        }

        public GridLayout(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }
    }

    public class ScrollView : FrameLayout
    {
        public ScrollView(Context context)
            : base(context)
        {
        }

        public ScrollView(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }

        // Scrolling by content size needs the layout pass of the stand-in device.
        public bool FullScroll(FocusSearchDirection direction) => throw new NotImplementedException();
    }

    public class HorizontalScrollView : FrameLayout
    {
        public HorizontalScrollView(Context context)
            : base(context)
        {
        }

        public HorizontalScrollView(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }
    }

    public class TextView : View
    {
        public TextView(Context context)
            : base(context)
        {
        }

        public TextView(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }

        string text = "";

        public event EventHandler<TextChangedEventArgs> TextChanged;

        // As on Android, every change of the text reaches the text-changed listeners.
        public string Text
        {
            get => text;
            set
            {
                text = value ?? "";
                TextChanged?.Invoke(this, new TextChangedEventArgs());
            }
        }

        public string Hint { get; set; }

        /// <summary>
        /// The starting colour is plain black in this stub. On Android it comes from the theme's
        /// text appearance.
        /// </summary>
        internal int CurrentTextColor { get; private set; } = Color.Black.ToArgb();
        internal Typeface Typeface { get; private set; }
        internal TypefaceStyle TypefaceStyle { get; private set; }
        public IMovementMethod MovementMethod { get; set; }

        public void SetTextColor(Color color) => CurrentTextColor = color.ToArgb();

        public void SetTypeface(Typeface tf, TypefaceStyle style)
        {
            Typeface = tf;
            TypefaceStyle = style;
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context)
            : base(context)
        {
        }

        public EditText(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }
    }

    public class Button : TextView
    {
        public Button(Context context)
            : base(context)
        {
        }

        public Button(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }
    }

    public abstract class CompoundButton : Button
    {
        bool isChecked;

        protected CompoundButton(Context context)
            : base(context)
        {
        }

        protected CompoundButton(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public bool Checked
        {
            get => isChecked;
            set
            {
                if (isChecked == value)
                {
                    return;
                }
                isChecked = value;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
            }
        }

        internal void Toggle() => Checked = !Checked;

        public override bool PerformClick()
        {
            Toggle();
            return base.PerformClick();
        }

        public class CheckedChangeEventArgs : EventArgs
        {
            internal CheckedChangeEventArgs(bool isChecked)
            {
                IsChecked = isChecked;
            }

            public bool IsChecked { get; }
        }
    }

    public class CheckBox : CompoundButton
    {
        public CheckBox(Context context)
            : base(context)
        {
        }

        public CheckBox(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }
    }

    public class ImageView : View
    {
        public ImageView(Context context)
            : base(context)
        {
        }

        public ImageView(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }

        internal Bitmap ImageBitmap { get; private set; }

        public void SetImageBitmap(Bitmap bm) => ImageBitmap = bm;
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context)
            : base(context)
        {
        }

        public ImageButton(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context)
            : base(context)
        {
        }

        public ProgressBar(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }
    }

    public class NumberPicker : LinearLayout
    {
        public NumberPicker(Context context)
            : base(context)
        {
        }

        public NumberPicker(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }

        public NumberPicker(Context context, IAttributeSet attrs, int defStyleAttr)
            : base(context, attrs, defStyleAttr)
        {
        }

        // As on Android, setting the value from code does not call the listener.
        public int Value { get; set; }
        /// <summary>
        /// This stub stores MinValue, MaxValue and Value as given. Android throws for a negative
        /// MinValue, and whenever any of the three is set it keeps Value within MinValue to
        /// MaxValue by clamping or wrapping.
        /// </summary>
        public int MinValue { get; set; }
        public int MaxValue { get; set; }
        internal string[] DisplayedValues { get; private set; }
        internal IOnValueChangeListener ValueChangeListener { get; private set; }

        public void SetDisplayedValues(string[] displayedValues) => DisplayedValues = displayedValues;

        public void SetOnValueChangedListener(IOnValueChangeListener onValueChangedListener) => ValueChangeListener = onValueChangedListener;

        // The user turns the wheel to the value: as on Android, the listener hears of a change.
        internal void Turn(int value)
        {
            var old = Value;
            Value = value;
            if (value != old)
            {
                ValueChangeListener?.OnValueChange(this, old, value);
            }
        }

        public interface IOnValueChangeListener
        {
            void OnValueChange(NumberPicker picker, int oldVal, int newVal);
        }
    }

    // The date picker of a DatePickerDialog; Month counts from 0, as on Android.
    public class DatePicker : FrameLayout
    {
        internal DatePicker(Context context)
            : base(context)
        {
        }

        internal int Year { get; private set; }
        internal int Month { get; private set; }
        internal int DayOfMonth { get; private set; }

        internal void UpdateDate(int year, int month, int dayOfMonth)
        {
            Year = year;
            Month = month;
            DayOfMonth = dayOfMonth;
        }
    }

    public interface IAdapter
    {
        int Count { get; }
        View GetView(int position, View convertView, ViewGroup parent);
    }

    public interface IListAdapter : IAdapter
    {
    }

    public interface ISpinnerAdapter : IAdapter
    {
    }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter
    {
        public abstract int Count { get; }

        public abstract View GetView(int position, View convertView, ViewGroup parent);

        // The stand-in device's list views listen here to rebuild their rows.
        internal event EventHandler DataSetChanged;

        public void NotifyDataSetChanged() => DataSetChanged?.Invoke(this, EventArgs.Empty);
    }

    public abstract class AdapterView : ViewGroup
    {
        public const int InvalidPosition = -1;

        protected AdapterView(Context context)
            : base(context)
        {
        }

        protected AdapterView(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }

        internal abstract IAdapter RawAdapter { get; }

        public int Count => RawAdapter?.Count ?? 0;
        public int FirstVisiblePosition { get; protected set; }
        /// <summary>
        /// This stays InvalidPosition until SetSelection is called. On Android, giving a spinner a
        /// non-empty adapter selects position 0 and reports it to the selection listener.
        /// </summary>
        public int SelectedItemPosition { get; private set; } = InvalidPosition;

        public event EventHandler<ItemClickEventArgs> ItemClick;
        public event EventHandler<ItemSelectedEventArgs> ItemSelected;

        public bool PerformItemClick(View view, int position, long id)
        {
            if (ItemClick == null)
            {
                return false;
            }
            ItemClick(this, new ItemClickEventArgs(this, view, position, id));
            return true;
        }

        // The selection listener hears of every newly selected position.
        public virtual void SetSelection(int position)
        {
            if (position == SelectedItemPosition)
            {
                return;
            }
            SelectedItemPosition = position;
            if (position != InvalidPosition)
            {
                // In this stub the event carries a null view and uses the position as its id.
                // Android passes the selected row's view and the adapter's item id for that
                // position.
                ItemSelected?.Invoke(this, new ItemSelectedEventArgs(this, null, position, position));
            }
        }

        public class ItemClickEventArgs : EventArgs
        {
            internal ItemClickEventArgs(AdapterView parent, View view, int position, long id)
            {
                Parent = parent;
                View = view;
                Position = position;
                Id = id;
            }

            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }

        public class ItemSelectedEventArgs : EventArgs
        {
            internal ItemSelectedEventArgs(AdapterView parent, View view, int position, long id)
            {
                Parent = parent;
                View = view;
                Position = position;
                Id = id;
            }

            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }
    }

    public abstract class AdapterView<T> : AdapterView where T : class, IAdapter
    {
        protected AdapterView(Context context)
            : base(context)
        {
        }

        protected AdapterView(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }

        public abstract T Adapter { get; set; }

        internal override IAdapter RawAdapter => Adapter;
    }

    public abstract class AbsListView : AdapterView<IListAdapter>
    {
        IListAdapter adapter;

        protected AbsListView(Context context)
            : base(context)
        {
        }

        protected AbsListView(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }

        public override IListAdapter Adapter
        {
            get => adapter;
            set => adapter = value;
        }
    }

    public class ListView : AbsListView
    {
        public ListView(Context context)
            : base(context)
        {
        }

        public ListView(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }

        public bool ItemsCanFocus { get; set; }
        public int DividerHeight { get; set; }

        // Without a layout pass the selected row is the first one shown.
        public void SetSelectionFromTop(int position, int y) => FirstVisiblePosition = position;
    }

    public abstract class AbsSpinner : AdapterView<ISpinnerAdapter>
    {
        ISpinnerAdapter adapter;

        protected AbsSpinner(Context context)
            : base(context)
        {
        }

        protected AbsSpinner(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }

        public override ISpinnerAdapter Adapter
        {
            get => adapter;
            set => adapter = value;
        }
    }

    public class Spinner : AbsSpinner
    {
        public Spinner(Context context)
            : base(context)
        {
        }

        public Spinner(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }
    }

    public class TabWidget : LinearLayout
    {
        public TabWidget(Context context)
            : base(context)
        {
        }

        public TabWidget(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }

        public int TabCount => ChildCount;
    }

    // Tabs of a TabWidget (id android:id/tabs); as on Android, a tab that becomes current has its intent's
    // activity started by the LocalActivityManager given to Setup and its window shown in the FrameLayout
    // android:id/tabcontent, the previous tab's content hidden.
    public class TabHost : FrameLayout
    {
        readonly List<TabSpec> tabSpecs = new List<TabSpec>();
        int currentTab = -1;
        Android.App.LocalActivityManager localActivityManager;
        View currentContent;

        public TabHost(Context context)
            : base(context)
        {
        }

        public TabHost(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }

        public event EventHandler<TabChangeEventArgs> TabChanged;

        public TabWidget TabWidget => FindViewById<TabWidget>(Android.Resource.Id.Tabs);

        public int CurrentTab
        {
            get => currentTab;
            set
            {
                if (value < 0 || value >= tabSpecs.Count || value == currentTab)
                {
                    return;
                }
                currentTab = value;
                ShowContent(tabSpecs[value]);
                TabChanged?.Invoke(this, new TabChangeEventArgs(CurrentTabTag));
            }
        }

        public string CurrentTabTag => currentTab >= 0 && currentTab < tabSpecs.Count ? tabSpecs[currentTab].Tag : null;

        public TabSpec NewTabSpec(string tag) => new TabSpec(this, tag);

        public void Setup(Android.App.LocalActivityManager activityGroup)
        {
            if (TabWidget == null)
            {
                throw new InvalidOperationException("Your TabHost must have a TabWidget whose id attribute is 'android.R.id.tabs'");
            }
            if (TabContent == null)
            {
                throw new InvalidOperationException("Your TabHost must have a FrameLayout whose id attribute is 'android.R.id.tabcontent'");
            }
            localActivityManager = activityGroup;
        }

        FrameLayout TabContent => FindViewById<FrameLayout>(Android.Resource.Id.Tabcontent);

        void ShowContent(TabSpec spec)
        {
            // Without a LocalActivityManager, this stub makes the tab current but shows nothing.
            // Android throws an IllegalStateException that asks whether Setup was called.
            if (spec.ContentIntent == null || localActivityManager == null)
            {
                return;
            }
            var content = localActivityManager.StartActivity(spec.Tag, spec.ContentIntent).DecorView;
            if (spec.LaunchedView != null && spec.LaunchedView != content && spec.LaunchedView.Parent != null)
            {
                TabContent.RemoveView(spec.LaunchedView);
            }
            spec.LaunchedView = content;
            if (currentContent != null && currentContent != content)
            {
                currentContent.Visibility = ViewStates.Gone;
            }
            if (content.Parent == null)
            {
                TabContent.AddView(content);
            }
            content.Visibility = ViewStates.Visible;
            currentContent = content;
            // As on Android (in touch mode the tab widget has no focus), the content shown takes the focus.
            content.RequestFocus();
        }

        public void AddTab(TabSpec tabSpec)
        {
            // Android also throws when the spec has no indicator or no content. This stub adds
            // such a tab anyway, and it shows nothing when it becomes current.
            var widget = TabWidget ?? throw new InvalidOperationException("Your TabHost must have a TabWidget whose id attribute is 'android.R.id.tabs'");
            widget.AddView(tabSpec.CreateIndicatorView());
            tabSpecs.Add(tabSpec);
            if (currentTab == -1)
            {
                CurrentTab = 0;
            }
        }

        public void ClearAllTabs()
        {
            TabWidget?.RemoveAllViews();
            TabContent?.RemoveAllViews();
            tabSpecs.Clear();
            currentTab = -1;
            currentContent = null;
        }

        public void SetCurrentTabByTag(string tag)
        {
            var index = tabSpecs.FindIndex(s => s.Tag == tag);
            if (index >= 0)
            {
                CurrentTab = index;
            }
        }

        public class TabSpec : Java.Lang.Object
        {
            readonly TabHost host;

            internal TabSpec(TabHost host, string tag)
            {
                this.host = host;
                Tag = tag;
            }

            internal string Tag { get; }
            internal string Label { get; private set; }
            internal Intent ContentIntent { get; private set; }
            internal View LaunchedView { get; set; }

            public TabSpec SetIndicator(string label)
            {
                Label = label;
                return this;
            }

            public TabSpec SetContent(Intent intent)
            {
                ContentIntent = intent;
                return this;
            }

            // Android's label indicator: a small layout holding a text view with id android:id/title.
            internal View CreateIndicatorView()
            {
                var indicator = new LinearLayout(host.Context);
                indicator.AddView(new TextView(host.Context) { Id = Android.Resource.Id.Title, Text = Label });
                return indicator;
            }
        }

        public class TabChangeEventArgs : EventArgs
        {
            internal TabChangeEventArgs(string tabId)
            {
                TabId = tabId;
            }

            internal string TabId { get; }
        }
    }
}
