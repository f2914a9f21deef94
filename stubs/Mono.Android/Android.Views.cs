// Stand-in for the Android platform (Mono.Android): Android.Views (view tree, window, menus, input) and Android.Views.InputMethods.
using System;
using System.Collections.Generic;
using Android.Content;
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
        public View(Context context)
        {
            Context = context;
        }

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
        internal int Id { get; set; } = -1;
        internal ViewGroup Parent { get; set; }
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

        // The window a view is attached to comes with the stand-in device.
        public IBinder WindowToken => throw new NotImplementedException();

        public event EventHandler Click;
        public event EventHandler<LongClickEventArgs> LongClick;
        public event EventHandler<FocusChangeEventArgs> FocusChange;

        public virtual bool PerformClick()
        {
            if (Click == null)
            {
                return false;
            }
            Click(this, EventArgs.Empty);
            return true;
        }

        internal bool PerformLongClick()
        {
            if (LongClick == null)
            {
                return false;
            }
            var e = new LongClickEventArgs(true);
            LongClick(this, e);
            return e.Handled;
        }

        public static View Inflate(Context context, int resource, ViewGroup root)
        {
            return LayoutInflater.FromContext(context).Inflate(resource, root);
        }

        public virtual View FindViewById(int id) => id == Id ? this : null;

        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

        internal virtual View FindFocus() => IsFocused ? this : null;

        public bool RequestFocus()
        {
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

        public void SetBackgroundResource(int resid) => BackgroundResource = resid;

        // Measuring needs the layout pass of the stand-in device.
        public void Measure(int widthMeasureSpec, int heightMeasureSpec) => throw new NotImplementedException();
        public int MeasuredHeight => throw new NotImplementedException();

        public void SetOnTouchListener(IOnTouchListener l) => TouchListener = l;

        // Redraw and relayout passes come with the stand-in device; there is no pass to schedule here.
        public void Invalidate()
        {
        }

        public void RequestLayout()
        {
        }

        internal void Draw(Canvas canvas) => OnDraw(canvas);

        protected virtual void OnDraw(Canvas canvas)
        {
        }

        // Touch dispatch comes with the stand-in device.
        public virtual bool OnTouchEvent(MotionEvent e) => throw new NotImplementedException();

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

        public View DecorView => decorView ??= new Widget.FrameLayout(Context);

        internal View CurrentFocus => DecorView.FindFocus();

        internal bool RequestFeature(WindowFeatures featureId)
        {
            Features.Add(featureId);
            return true;
        }

        public virtual void SetSoftInputMode(SoftInput mode) => SoftInputMode = mode;

        internal View FindViewById(int id) => DecorView.FindViewById(id);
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

    // The inflater of a context: its views get that context.
    public abstract class LayoutInflater : Java.Lang.Object
    {
        protected LayoutInflater(Context context)
        {
            Context = context;
        }

        // The context the inflated views get.
        internal Context Context { get; }

        public static LayoutInflater FromContext(Context context) => new PhoneLayoutInflater(context);

        public virtual View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        // Building views from the app's layout XML comes with the stand-in device.
        public virtual View Inflate(int resource, ViewGroup root, bool attachToRoot) => throw new NotImplementedException();
    }

    internal sealed class PhoneLayoutInflater : LayoutInflater
    {
        internal PhoneLayoutInflater(Context context)
            : base(context)
        {
        }
    }

    public class MenuInflater : Java.Lang.Object
    {
        internal MenuInflater(Context context)
        {
        }

        // Reading menu resources comes with the stand-in device.
        public virtual void Inflate(int menuRes, IMenu menu) => throw new NotImplementedException();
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

    public sealed class MotionEvent : Java.Lang.Object
    {
        readonly float x;
        readonly float y;

        internal MotionEvent(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float GetX() => x;
        public float GetY() => y;
    }

    public class GestureDetector : Java.Lang.Object
    {
        public GestureDetector(Context context, IOnGestureListener listener)
        {
            Listener = listener;
        }

        internal IOnGestureListener Listener { get; }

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

    // The soft keyboard comes with the stand-in device.
    public class InputMethodManager : Java.Lang.Object
    {
        internal InputMethodManager()
        {
        }

        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags) => throw new NotImplementedException();
        public bool ShowSoftInput(View view, ShowFlags flags) => throw new NotImplementedException();
    }
}
