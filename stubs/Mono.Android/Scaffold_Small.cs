// Stand-in for the Android platform (Mono.Android): TEMPORARY scaffold for the small stand-ins (h-small), replaced by h-android's types.
using System;

namespace Android.Content
{
    public abstract class Context
    {
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Granted = 0
    }
}

namespace Android.Util
{
    public interface IAttributeSet
    {
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }

    public class Looper
    {
        public static Looper MainLooper => throw new NotImplementedException();

        public bool IsCurrentThread => throw new NotImplementedException();
    }

    public class Handler
    {
        public Handler()
        {
        }

        public Handler(Looper looper)
        {
        }

        public bool Post(Action action) => throw new NotImplementedException();

        public bool PostDelayed(Action action, long delayMillis) => throw new NotImplementedException();
    }
}

namespace Android.App
{
    public class Activity : Android.Content.Context
    {
    }
}

namespace Android.Views
{
    using Android.Content;
    using Android.Util;

    public class View
    {
        public View(Context context)
        {
        }

        public View(Context context, IAttributeSet attrs)
        {
        }
    }

    public class ViewGroup : View
    {
        public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }
}

namespace Android.Widget
{
    using Android.Content;
    using Android.Util;
    using Android.Views;

    public abstract class AdapterView : ViewGroup
    {
        protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public int Count => throw new NotImplementedException();

        public int FirstVisiblePosition => throw new NotImplementedException();
    }

    public class ListView : AdapterView
    {
        public ListView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public void SetSelectionFromTop(int position, int y) => throw new NotImplementedException();
    }
}
