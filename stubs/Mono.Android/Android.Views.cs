// Stand-in for the Android platform (Mono.Android): Android.Views (view tree, window, menus, input) and Android.Views.InputMethods.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Util;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8,
    }

    public enum ScrollbarStyles
    {
        InsideOverlay = 0,
        OutsideOverlay = 33554432,
    }

    public enum FocusSearchDirection
    {
        Left = 17,
        Up = 33,
        Right = 66,
        Down = 130,
    }

    // A touch event's action; for a second finger's down or up it carries that pointer's index above the mask.
    [Flags]
    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2,
        Cancel = 3,
        PointerDown = 5,
        PointerUp = 6,
        Mask = 255,
        PointerIndexMask = 65280,
        PointerIndexShift = 8,
    }

    public enum Keycode
    {
        Back = 4,
    }

    [Flags]
    public enum ShowAsAction
    {
        Never = 0,
        IfRoom = 1,
        Always = 2,
        WithText = 4,
    }

    [Flags]
    public enum SoftInput
    {
        StateUnspecified = 0,
        StateHidden = 2,
        AdjustResize = 16,
        AdjustPan = 32,
    }

    public enum WindowFeatures
    {
        ActionModeOverlay = 10,
    }

    public class View : Java.Lang.Object
    {
        public const int NoId = -1;

        public View(Context context)
        {
            Context = context;
        }

        /// <summary>
        /// attrs and defStyleAttr are ignored, where Android's View reads its XML attributes in
        /// this constructor; the layout inflater sets the few attributes it knows after the view is
        /// built.
        /// </summary>
        public View(Context context, IAttributeSet attrs)
            : this(context)
        {
        }

        public View(Context context, IAttributeSet attrs, int defStyleAttr)
            : this(context)
        {
        }

        public Context Context { get; }
        public virtual ViewStates Visibility { get; set; }
        public virtual bool Enabled { get; set; } = true;
        internal int Id { get; set; } = NoId;
        internal ViewGroup Parent { get; set; }
        // Set on a window's decor view: a view below it is shown in that window.
        internal Window OwnerWindow { get; set; }
        internal bool IsFocused { get; private set; }

        public int Left { get; private set; }
        internal int Top { get; private set; }
        internal int Right { get; private set; }
        internal int Bottom { get; private set; }
        public int Width => Right - Left;
        public int Height => Bottom - Top;
        internal int ScrollX { get; private set; }
        internal int ScrollY { get; private set; }

        public bool HorizontalScrollBarEnabled { get; set; } = true;
        public bool VerticalScrollBarEnabled { get; set; } = true;
        public bool ScrollbarFadingEnabled { get; set; } = true;
        public ScrollbarStyles ScrollBarStyle { get; set; }
        public Drawable Background { get; set; }
        internal int BackgroundResource { get; private set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        internal IOnTouchListener TouchListener { get; private set; }

        // The MvxBind text of this view's layout element: the layout inflater records it, MvvmCross binds it.
        public string BindingText { get; set; }

        // The stand-in device has one window token for its screen.
        public IBinder WindowToken => WindowTokenBinder.Screen;

        public event EventHandler Click;
        public event EventHandler<LongClickEventArgs> LongClick;
        public event EventHandler<FocusChangeEventArgs> FocusChange;

        // What a click does when the app set no click handler (a dialog button's own handling).
        internal Action DefaultClick { get; set; }

        public virtual bool PerformClick()
        {
            if (Click == null)
            {
                DefaultClick?.Invoke();
                return DefaultClick != null;
            }
            Click(this, EventArgs.Empty);
            return true;
        }

        public static View Inflate(Context context, int resource, ViewGroup root)
        {
            return LayoutInflater.FromContext(context).Inflate(resource, root);
        }

        /// <summary>
        /// A view that was never given an id still has NoId, so FindViewById(NoId) returns the
        /// first such view here, where Android's findViewById(NO_ID) always returns null.
        /// </summary>
        public virtual View FindViewById(int id) => id == Id ? this : null;

        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

        internal virtual View FindFocus() => IsFocused ? this : null;

        public bool RequestFocus()
        {
            // Always succeeds and leaves any other focused view focused, so FindFocus can find an
            // earlier one first; Android refuses focus to a view that is not focusable and takes
            // focus away from the view that held it.
            SetFocused(true);
            return true;
        }

        public void ClearFocus() => SetFocused(false);

        void SetFocused(bool hasFocus)
        {
            if (IsFocused == hasFocus)
            {
                return;
            }
            IsFocused = hasFocus;
            FocusChange?.Invoke(this, new FocusChangeEventArgs(hasFocus));
        }

        internal void Layout(int l, int t, int r, int b)
        {
            // Only the bounds are stored; Android's layout also calls onLayout and onSizeChanged,
            // which this View does not have.
            Left = l;
            Top = t;
            Right = r;
            Bottom = b;
        }

        public virtual void ScrollTo(int x, int y)
        {
            ScrollX = x;
            ScrollY = y;
        }

        public virtual void SetBackgroundColor(Color color) => Background = new ColorDrawable(color);

        /// <summary>
        /// Only the id is recorded and Background is left as it was, where Android loads the
        /// drawable and makes it the background.
        /// </summary>
        public void SetBackgroundResource(int resid) => BackgroundResource = resid;

        // The stand-in device has no layout pass: a view measures as its fixed layout height, else 0.
        public void Measure(int widthMeasureSpec, int heightMeasureSpec) => MeasuredHeight = LayoutParameters != null && LayoutParameters.Height > 0 ? LayoutParameters.Height : 0;
        public int MeasuredHeight { get; private set; }

        public void SetOnTouchListener(IOnTouchListener l) => TouchListener = l;

        bool drawPending;

        // As on Android, an invalidated view is drawn by the main looper: the pass gives the view the size of
        // the window it is shown in and draws it (Draw -> OnDraw) on a canvas over a bitmap of that size. A view
        // in no window is not drawn.
        public void Invalidate()
        {
            if (drawPending)
            {
                return;
            }
            drawPending = true;
            Looper.MainLooper.Enqueue(() =>
            {
                drawPending = false;
                var root = this;
                while (root.Parent != null)
                {
                    root = root.Parent;
                }
                if (root.OwnerWindow == null)
                {
                    return;
                }
                var metrics = Context.Resources.DisplayMetrics;
                Layout(0, 0, metrics.WidthPixels, metrics.HeightPixels);
                var bitmap = Bitmap.CreateBitmap(Width, Height, Bitmap.Config.Argb8888);
                var canvas = new Canvas();
                canvas.SetBitmap(bitmap);
                Draw(canvas);
                canvas.SetBitmap(null);
                bitmap.Recycle();
            });
        }

        public void RequestLayout()
        {
        }

        /// <summary>
        /// Calls only OnDraw: Android's draw also paints the background, the children of a group
        /// and the scrollbars, so a ViewGroup's children are not drawn here.
        /// </summary>
        internal void Draw(Canvas canvas) => OnDraw(canvas);

        protected virtual void OnDraw(Canvas canvas)
        {
        }

        // As on Android, the touch listener of an enabled view gets the event first; when it does not consume
        // it, OnTouchEvent does.
        public virtual bool DispatchTouchEvent(MotionEvent e)
        {
            // ViewGroup does not override this, so a group never passes a touch on to its
            // children, where Android's ViewGroup dispatches it to the child under the finger
            // first.
            if (TouchListener != null && Enabled && TouchListener.OnTouch(this, e))
            {
                return true;
            }
            return OnTouchEvent(e);
        }

        // A view that handles no touches declines them.
        public virtual bool OnTouchEvent(MotionEvent e) => false;

        public interface IOnTouchListener
        {
            bool OnTouch(View v, MotionEvent e);
        }

        public class LongClickEventArgs : EventArgs
        {
            internal LongClickEventArgs(bool handled)
            {
                Handled = handled;
            }

            internal bool Handled { get; set; }
        }

        public class FocusChangeEventArgs : EventArgs
        {
            internal FocusChangeEventArgs(bool hasFocus)
            {
                HasFocus = hasFocus;
            }

            public bool HasFocus { get; }
        }

        public class KeyEventArgs : EventArgs
        {
            internal KeyEventArgs()
            {
            }
        }

        public class LayoutChangeEventArgs : EventArgs
        {
            internal LayoutChangeEventArgs()
            {
            }
        }
    }

    public abstract class ViewGroup : View
    {
        readonly List<View> children = new List<View>();

        protected ViewGroup(Context context)
            : base(context)
        {
        }

        protected ViewGroup(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }

        protected ViewGroup(Context context, IAttributeSet attrs, int defStyleAttr)
            : base(context, attrs, defStyleAttr)
        {
        }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;

            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public int Width { get; set; }
            public int Height { get; set; }
        }

        public int ChildCount => children.Count;

        public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;

        public void AddView(View child)
        {
            if (child.Parent != null)
            {
                throw new InvalidOperationException("The specified child already has a parent. You must call removeView() on the child's parent first.");
            }
            // A child without LayoutParameters keeps null here; Android's addView gives it the
            // group's default parameters (wrap_content both ways).
            children.Add(child);
            child.Parent = this;
        }

        public virtual void RemoveView(View view)
        {
            if (children.Remove(view))
            {
                view.Parent = null;
            }
        }

        internal void RemoveAllViews()
        {
            foreach (var child in children)
            {
                child.Parent = null;
            }
            children.Clear();
        }

        public override View FindViewById(int id)
        {
            if (id == Id)
            {
                return this;
            }
            foreach (var child in children)
            {
                var found = child.FindViewById(id);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        internal override View FindFocus()
        {
            if (IsFocused)
            {
                return this;
            }
            foreach (var child in children)
            {
                var found = child.FindFocus();
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }

    public class Window : Java.Lang.Object
    {
        View decorView;

        internal Window(Context context)
        {
            Context = context;
        }

        internal Context Context { get; }
        internal SoftInput SoftInputMode { get; private set; }
        internal HashSet<WindowFeatures> Features { get; } = new HashSet<WindowFeatures>();

        public View DecorView => decorView ??= new Widget.FrameLayout(Context) { OwnerWindow = this };

        internal View CurrentFocus => DecorView.FindFocus();

        internal bool RequestFeature(WindowFeatures featureId)
        {
            // Always accepted, where Android's window throws once content has been added.
            Features.Add(featureId);
            return true;
        }

        public virtual void SetSoftInputMode(SoftInput mode) => SoftInputMode = mode;

        internal View FindViewById(int id) => DecorView.FindViewById(id);
    }

    // The token of the device's one window.
    sealed class WindowTokenBinder : Java.Lang.Object, IBinder
    {
        internal static readonly WindowTokenBinder Screen = new WindowTokenBinder();
    }

    public interface IWindowManager
    {
        Display DefaultDisplay { get; }
    }

    public class Display : Java.Lang.Object
    {
        internal Display(int width)
        {
            Width = width;
        }

        public int Width { get; }
    }

    // The inflater of a context: builds views from the app's layout XML, and its views get that context.
    // As Android's PhoneLayoutInflater: the Factory is asked first; otherwise a name without a dot is a
    // class of Android.Widget, Android.Views or Android.Webkit, a dotted name a full class name. The view
    // is made with its (Context, IAttributeSet) constructor, else its (Context) one; then the device applies
    // id, text, hint, visibility, enabled, checked, the layout size and local:MvxBind (as View.BindingText).
    public abstract class LayoutInflater : Java.Lang.Object
    {
        internal const string AndroidNs = "http://schemas.android.com/apk/res/android";
        internal const string ResAutoNs = "http://schemas.android.com/apk/res-auto";

        static readonly string[] ShortNamePrefixes = { "Android.Widget.", "Android.Views.", "Android.Webkit." };
        static readonly ConcurrentDictionary<string, Type> ViewTypes = new ConcurrentDictionary<string, Type>();

        protected LayoutInflater(Context context)
        {
            Context = context;
        }

        // As on Android, a clone keeps the original's factory.
        protected LayoutInflater(LayoutInflater original, Context newContext)
        {
            Context = newContext;
            Factory = original.Factory;
        }

        // The context the inflated views get.
        public Context Context { get; }

        // Asked first for every element; null means not handled.
        public IFactory Factory { get; set; }

        /// <summary>
        /// A new inflater on every call, so a Factory set on one result is not seen by the next;
        /// Android returns the context's own inflater, so its Factory holds for later inflations.
        /// </summary>
        public static LayoutInflater FromContext(Context context) => new PhoneLayoutInflater(context);

        public abstract LayoutInflater CloneInContext(Context newContext);

        public virtual View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        public virtual View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var element = AppPackage.Xml(resource, "layout").Root;
            if (element.Name.LocalName == "merge")
            {
                if (root == null || !attachToRoot)
                {
                    throw new InvalidOperationException("<merge /> can be used only with a valid ViewGroup root and attachToRoot=true");
                }
                InflateChildren(element, root);
                return root;
            }
            var view = CreateView(element);
            if (root != null)
            {
                view.LayoutParameters = LayoutParamsOf(element);
            }
            InflateChildren(element, view);
            if (root != null && attachToRoot)
            {
                root.AddView(view);
                return root;
            }
            return view;
        }

        void InflateChildren(XElement element, View parent)
        {
            // Every child element becomes a view: <include>, <requestFocus> and <tag>, which
            // Android's inflater handles itself, are looked up here as view class names and so
            // fail with "no such view class".
            foreach (var child in element.Elements())
            {
                var group = parent as ViewGroup ?? throw new InvalidOperationException(parent.GetType().Name + " is no ViewGroup and cannot hold <" + child.Name.LocalName + ">");
                var view = CreateView(child);
                view.LayoutParameters = LayoutParamsOf(child);
                InflateChildren(child, view);
                group.AddView(view);
            }
        }

        View CreateView(XElement element)
        {
            var name = element.Name.LocalName;
            var attrs = new XmlAttributeSet(element);
            var view = Factory?.OnCreateView(name, Context, attrs) ?? CreateView(ViewType(name), Context, attrs);
            ApplyAttributes(view, attrs);
            return view;
        }

        static Type ViewType(string name)
        {
            return ViewTypes.GetOrAdd(name, n =>
            {
                var candidates = n.Contains('.')
                    ? AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).Select(a => a.GetType(n))
                    : ShortNamePrefixes.Select(prefix => typeof(View).Assembly.GetType(prefix + n));
                return candidates.FirstOrDefault(t => t != null && typeof(View).IsAssignableFrom(t))
                    ?? throw new InvalidOperationException("Error inflating class " + n + ": no such view class");
            });
        }

        // The (Context, IAttributeSet) constructor if the type has one, else the (Context) one.
        internal static View CreateView(Type type, Context context, IAttributeSet attrs)
        {
            var withAttrs = type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) });
            var constructor = withAttrs ?? type.GetConstructor(new[] { typeof(Context) })
                ?? throw new InvalidOperationException("Error inflating class " + type.FullName + ": no (Context, IAttributeSet) or (Context) constructor");
            try
            {
                return (View)constructor.Invoke(withAttrs != null ? new object[] { context, attrs } : new object[] { context });
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        static void ApplyAttributes(View view, XmlAttributeSet attrs)
        {
            if (attrs.GetAttributeValue(AndroidNs, "id") != null)
            {
                view.Id = attrs.GetAttributeResourceValue(AndroidNs, "id", View.NoId);
            }
            var text = attrs.GetAttributeValue(AndroidNs, "text");
            if (text != null && view is Widget.TextView textView)
            {
                textView.Text = AppPackage.Text(text);
            }
            var hint = attrs.GetAttributeValue(AndroidNs, "hint");
            if (hint != null && view is Widget.TextView hintView)
            {
                hintView.Hint = AppPackage.Text(hint);
            }
            switch (attrs.GetAttributeValue(AndroidNs, "visibility"))
            {
                case "visible":
                    view.Visibility = ViewStates.Visible;
                    break;
                case "invisible":
                    view.Visibility = ViewStates.Invisible;
                    break;
                case "gone":
                    view.Visibility = ViewStates.Gone;
                    break;
            }
            var enabled = attrs.GetAttributeValue(AndroidNs, "enabled");
            if (enabled != null)
            {
                view.Enabled = bool.Parse(enabled);
            }
            var isChecked = attrs.GetAttributeValue(AndroidNs, "checked");
            if (isChecked != null && view is Widget.CompoundButton button)
            {
                button.Checked = bool.Parse(isChecked);
            }
            var binding = attrs.GetAttributeValue(ResAutoNs, "MvxBind");
            if (binding != null)
            {
                view.BindingText = binding;
            }
        }

        // match_parent (-1), wrap_content (-2), or a size in px; dp and sp count in density-independent pixels.
        ViewGroup.LayoutParams LayoutParamsOf(XElement element)
        {
            return new ViewGroup.LayoutParams(Size(element, "layout_width"), Size(element, "layout_height"));
        }

        int Size(XElement element, string name)
        {
            var value = (string)element.Attribute(XName.Get(name, AndroidNs));
            switch (value)
            {
                // A missing size gives 0 here, where Android's inflater throws that a layout_width
                // or layout_height attribute must be supplied.
                case null:
                    return 0;
                case "match_parent":
                case "fill_parent":
                    return ViewGroup.LayoutParams.MatchParent;
                case "wrap_content":
                    return ViewGroup.LayoutParams.WrapContent;
            }
            // Only a literal number is parsed: a reference such as "@dimen/x" leaves an empty
            // number and float.Parse throws, where Android resolves it; "sp" is scaled by Density
            // alone, not by the font scale as on Android.
            var length = value.TakeWhile(c => char.IsDigit(c) || c == '.').Count();
            var size = float.Parse(value.Substring(0, length), CultureInfo.InvariantCulture);
            var unit = value.Substring(length);
            return (int)(unit == "px" ? size : size * Context.Resources.DisplayMetrics.Density);
        }

        public interface IFactory
        {
            View OnCreateView(string name, Context context, IAttributeSet attrs);
        }
    }

    internal sealed class PhoneLayoutInflater : LayoutInflater
    {
        internal PhoneLayoutInflater(Context context)
            : base(context)
        {
        }

        PhoneLayoutInflater(LayoutInflater original, Context newContext)
            : base(original, newContext)
        {
        }

        public override LayoutInflater CloneInContext(Context newContext) => new PhoneLayoutInflater(this, newContext);
    }

    // The attributes of one layout or menu element, as written in the XML.
    internal sealed class XmlAttributeSet : IAttributeSet
    {
        readonly XElement element;

        internal XmlAttributeSet(XElement element)
        {
            this.element = element;
        }

        public string GetAttributeValue(string namespaceURI, string name)
        {
            var attribute = namespaceURI == null
                ? element.Attributes().FirstOrDefault(a => !a.IsNamespaceDeclaration && a.Name.LocalName == name)
                : element.Attribute(XName.Get(name, namespaceURI));
            return attribute?.Value;
        }

        // A reference ("@layout/x", "@+id/x", "@android:id/x" ...) as its resource id; anything else is the default.
        public int GetAttributeResourceValue(string namespaceURI, string attribute, int defaultValue)
        {
            var value = GetAttributeValue(namespaceURI, attribute);
            return value != null && value.StartsWith("@") ? AppPackage.ResolveReference(value) : defaultValue;
        }
    }

    // Reads the app's menu XML: each <item> is added with group 0, its id, orderInCategory, title and visibility.
    public class MenuInflater : Java.Lang.Object
    {
        internal MenuInflater(Context context)
        {
        }

        public virtual void Inflate(int menuRes, IMenu menu)
        {
            // Only top-level <item> elements are read; Android's MenuInflater also reads <group>,
            // a nested <menu> as a sub-menu, and icon, showAsAction, enabled and checkable, which
            // are all left at their defaults here.
            foreach (var element in AppPackage.Xml(menuRes, "menu").Root.Elements("item"))
            {
                var attrs = new XmlAttributeSet(element);
                var order = attrs.GetAttributeValue(LayoutInflater.AndroidNs, "orderInCategory");
                var title = attrs.GetAttributeValue(LayoutInflater.AndroidNs, "title");
                var item = menu.Add(0, attrs.GetAttributeResourceValue(LayoutInflater.AndroidNs, "id", 0), order == null ? 0 : int.Parse(order, CultureInfo.InvariantCulture), title == null ? null : AppPackage.Text(title));
                var visible = attrs.GetAttributeValue(LayoutInflater.AndroidNs, "visible");
                if (visible != null)
                {
                    item.SetVisible(bool.Parse(visible));
                }
            }
        }
    }

    public interface IMenu
    {
        IMenuItem Add(int groupId, int itemId, int order, string title);
        ISubMenu AddSubMenu(int groupId, int itemId, int order, string title);
        IMenuItem FindItem(int id);
        IMenuItem GetItem(int index);
        int Size();
        void Clear();
    }

    public interface ISubMenu : IMenu
    {
        IMenuItem Item { get; }
    }

    public interface IMenuItem
    {
        int ItemId { get; }
        ISubMenu SubMenu { get; }
        IMenuItem SetEnabled(bool enabled);
        IMenuItem SetVisible(bool visible);
        IMenuItem SetIcon(int iconRes);
        void SetShowAsAction(ShowAsAction actionEnum);
    }

    // Android's own in-memory menu: items kept in order, sub-menus hang off their item.
    internal class MenuBuilder : IMenu
    {
        readonly List<MenuItemImpl> items = new List<MenuItemImpl>();

        public IMenuItem Add(int groupId, int itemId, int order, string title)
        {
            var item = new MenuItemImpl(groupId, itemId, order, title);
            Insert(item);
            return item;
        }

        public ISubMenu AddSubMenu(int groupId, int itemId, int order, string title)
        {
            var item = new MenuItemImpl(groupId, itemId, order, title);
            item.SubMenuBuilder = new SubMenuBuilder(item);
            Insert(item);
            return item.SubMenuBuilder;
        }

        void Insert(MenuItemImpl item)
        {
            var index = items.FindIndex(i => i.Order > item.Order);
            items.Insert(index < 0 ? items.Count : index, item);
        }

        public IMenuItem FindItem(int id)
        {
            foreach (var item in items)
            {
                if (item.ItemId == id)
                {
                    return item;
                }
                var inSub = item.SubMenuBuilder?.FindItem(id);
                if (inSub != null)
                {
                    return inSub;
                }
            }
            return null;
        }

        public IMenuItem GetItem(int index) => items[index];
        public int Size() => items.Count;
        public void Clear() => items.Clear();
    }

    internal sealed class SubMenuBuilder : MenuBuilder, ISubMenu
    {
        public SubMenuBuilder(IMenuItem item)
        {
            Item = item;
        }

        public IMenuItem Item { get; }
    }

    internal sealed class MenuItemImpl : IMenuItem
    {
        public MenuItemImpl(int groupId, int itemId, int order, string title)
        {
            GroupId = groupId;
            ItemId = itemId;
            Order = order;
            Title = title;
        }

        public int ItemId { get; }
        public int GroupId { get; }
        public int Order { get; }
        public string Title { get; }
        public bool IsEnabled { get; private set; } = true;
        public bool IsVisible { get; private set; } = true;
        public int IconRes { get; private set; }
        public ShowAsAction ShowAsAction { get; private set; }
        internal SubMenuBuilder SubMenuBuilder { get; set; }
        public ISubMenu SubMenu => SubMenuBuilder;

        public IMenuItem SetEnabled(bool enabled)
        {
            IsEnabled = enabled;
            return this;
        }

        public IMenuItem SetVisible(bool visible)
        {
            IsVisible = visible;
            return this;
        }

        public IMenuItem SetIcon(int iconRes)
        {
            IconRes = iconRes;
            return this;
        }

        public void SetShowAsAction(ShowAsAction actionEnum) => ShowAsAction = actionEnum;
    }

    public class KeyEvent : Java.Lang.Object
    {
        internal KeyEvent()
        {
        }
    }

    // A touch event as the screen delivers it to a view: its action, the position of each finger down (in the
    // view's pixels, the first finger first) and its time (milliseconds of uptime).
    public sealed class MotionEvent : Java.Lang.Object
    {
        readonly PointF[] pointers;

        internal MotionEvent(long eventTime, MotionEventActions action, params PointF[] pointers)
        {
            EventTime = eventTime;
            Action = action;
            this.pointers = pointers;
        }

        internal long EventTime { get; }
        internal MotionEventActions Action { get; }
        public MotionEventActions ActionMasked => Action & MotionEventActions.Mask;
        public int ActionIndex => (int)(Action & MotionEventActions.PointerIndexMask) >> (int)MotionEventActions.PointerIndexShift;
        public int PointerCount => pointers.Length;

        public float GetX() => GetX(0);
        public float GetY() => GetY(0);
        public float GetX(int pointerIndex) => pointers[pointerIndex].X;
        public float GetY(int pointerIndex) => pointers[pointerIndex].Y;
    }

    // Recognises gestures in the touch events it is fed, as Android's does, with the stand-in phone's
    // ViewConfiguration values (density 1): a long press when the first finger stays down past the
    // long-press timeout without moving beyond the touch slop (timed on the main looper); a fling when the
    // finger lifts while moving faster than the minimum fling velocity (measured over the last 100 ms of
    // moves; a finger that rested 40 ms before lifting has none); a double tap when a down follows a tap
    // within the double-tap timeout and slop.
    public class GestureDetector : Java.Lang.Object
    {
        const int LongPressTimeout = 500;
        const int DoubleTapTimeout = 300;
        const int DoubleTapMinTime = 40;
        const float TouchSlop = 8;
        const float DoubleTapSlop = 100;
        const float MinimumFlingVelocity = 50;
        const float MaximumFlingVelocity = 8000;

        readonly Handler handler = new Handler(Looper.MainLooper);
        readonly List<MotionEvent> moves = new List<MotionEvent>();
        MotionEvent currentDown;
        MotionEvent previousTapUp;
        bool alwaysInTapRegion;
        bool inLongPress;
        int longPressGeneration;

        public GestureDetector(Context context, IOnGestureListener listener)
        {
            Listener = listener;
            DoubleTapListener = listener as IOnDoubleTapListener;
        }

        internal IOnGestureListener Listener { get; }
        internal IOnDoubleTapListener DoubleTapListener { get; }

        public bool OnTouchEvent(MotionEvent e)
        {
            bool handled = false;
            switch (e.ActionMasked)
            {
                case MotionEventActions.Down:
                    if (DoubleTapListener != null && previousTapUp != null && currentDown != null && IsDoubleTap(previousTapUp, e))
                    {
                        handled = DoubleTapListener.OnDoubleTap(currentDown);
                    }
                    currentDown = e;
                    previousTapUp = null;
                    alwaysInTapRegion = true;
                    inLongPress = false;
                    moves.Clear();
                    var generation = ++longPressGeneration;
                    var down = e;
                    handler.PostDelayed(() =>
                    {
                        if (generation == longPressGeneration)
                        {
                            inLongPress = true;
                            Listener.OnLongPress(down);
                        }
                    }, LongPressTimeout);
                    break;
                case MotionEventActions.PointerDown:
                    // A second finger ends any tap, long press or double tap.
                    longPressGeneration++;
                    alwaysInTapRegion = false;
                    break;
                case MotionEventActions.Move:
                    if (inLongPress || currentDown == null)
                    {
                        break;
                    }
                    moves.Add(e);
                    if (alwaysInTapRegion && Distance(currentDown, e) > TouchSlop)
                    {
                        alwaysInTapRegion = false;
                        longPressGeneration++;
                    }
                    break;
                case MotionEventActions.Up:
                    longPressGeneration++;
                    if (inLongPress)
                    {
                        inLongPress = false;
                    }
                    else if (alwaysInTapRegion)
                    {
                        previousTapUp = e;
                    }
                    else if (currentDown != null && moves.Count > 0)
                    {
                        var last = moves[moves.Count - 1];
                        var first = moves.First(m => m.EventTime >= last.EventTime - 100);
                        var time = last.EventTime - first.EventTime;
                        float velocityX = 0, velocityY = 0;
                        if (e.EventTime - last.EventTime <= 40 && time > 0)
                        {
                            velocityX = Math.Clamp((last.GetX() - first.GetX()) * 1000 / time, -MaximumFlingVelocity, MaximumFlingVelocity);
                            velocityY = Math.Clamp((last.GetY() - first.GetY()) * 1000 / time, -MaximumFlingVelocity, MaximumFlingVelocity);
                        }
                        if (Math.Abs(velocityX) > MinimumFlingVelocity || Math.Abs(velocityY) > MinimumFlingVelocity)
                        {
                            handled = Listener.OnFling(currentDown, e, velocityX, velocityY);
                        }
                    }
                    break;
                case MotionEventActions.Cancel:
                    longPressGeneration++;
                    inLongPress = false;
                    previousTapUp = null;
                    break;
            }
            return handled;
        }

        bool IsDoubleTap(MotionEvent firstUp, MotionEvent secondDown)
        {
            var time = secondDown.EventTime - firstUp.EventTime;
            return time >= DoubleTapMinTime && time <= DoubleTapTimeout && Distance(currentDown, secondDown) < DoubleTapSlop;
        }

        static float Distance(MotionEvent a, MotionEvent b) => (float)Math.Sqrt(Math.Pow(a.GetX() - b.GetX(), 2) + Math.Pow(a.GetY() - b.GetY(), 2));

        /// <summary>
        /// Has only the two callbacks this detector raises; Android's listener also has OnDown,
        /// OnShowPress, OnSingleTapUp and OnScroll, and its double-tap listener
        /// OnSingleTapConfirmed and OnDoubleTapEvent, none of which are called here.
        /// </summary>
        public interface IOnGestureListener
        {
            bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY);
            void OnLongPress(MotionEvent e);
        }

        public interface IOnDoubleTapListener
        {
            bool OnDoubleTap(MotionEvent e);
        }

        // Android's no-op listener: every callback declines the gesture.
        public class SimpleOnGestureListener : Java.Lang.Object, IOnGestureListener, IOnDoubleTapListener
        {
            public virtual bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY) => false;

            public virtual void OnLongPress(MotionEvent e)
            {
            }

            public virtual bool OnDoubleTap(MotionEvent e) => false;
        }
    }

    public class ViewConfiguration : Java.Lang.Object
    {
        // As Android's field of that name, which apps set by reflection; the stand-in phone has no menu key.
        bool sHasPermanentMenuKey;

        ViewConfiguration()
        {
        }

        public static ViewConfiguration Get(Context context) => new ViewConfiguration();
    }

    public abstract class ActionMode : Java.Lang.Object
    {
        public interface ICallback
        {
            bool OnActionItemClicked(ActionMode mode, IMenuItem item);
            bool OnCreateActionMode(ActionMode mode, IMenu menu);
            void OnDestroyActionMode(ActionMode mode);
            bool OnPrepareActionMode(ActionMode mode, IMenu menu);
        }
    }
}

namespace Android.Views.InputMethods
{
    [Flags]
    public enum HideSoftInputFlags
    {
        None = 0,
        ImplicitOnly = 1,
        NotAlways = 2,
    }

    [Flags]
    public enum ShowFlags
    {
        Implicit = 1,
        Forced = 2,
    }

    // The soft keyboard of the stand-in device is only shown or hidden; as on Android, hiding tells
    // whether it was shown.
    public class InputMethodManager : Java.Lang.Object
    {
        internal InputMethodManager()
        {
        }

        internal bool KeyboardShown { get; private set; }

        /// <summary>
        /// The window token and flags are ignored; Android returns false without hiding when the
        /// token is not that of the window of the view the keyboard serves.
        /// </summary>
        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags)
        {
            var wasShown = KeyboardShown;
            KeyboardShown = false;
            return wasShown;
        }

        public bool ShowSoftInput(View view, ShowFlags flags)
        {
            // Always shows and returns true whatever the view; Android returns false when the view
            // is not the one the keyboard is serving.
            KeyboardShown = true;
            return true;
        }
    }
}
