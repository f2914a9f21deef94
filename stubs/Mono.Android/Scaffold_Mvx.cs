// Stand-in for the Android platform (Mono.Android): TEMPORARY scaffold of the Android types the MvvmCross stand-in needs until h-android lands.
using System;

namespace Android.Content
{
    public abstract class Context
    {
    }

    public class Intent
    {
        public Intent()
        {
        }
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }
}

namespace Android.Util
{
    public interface IAttributeSet
    {
    }
}

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        FirstUser = 1,
        Ok = -1
    }

    public class Activity : Android.Content.Context
    {
        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState)
        {
        }

        public virtual void SetContentView(int layoutResID)
        {
        }
    }

    public class ActivityGroup : Activity
    {
    }

    public class TabActivity : ActivityGroup
    {
    }
}

namespace Android.Views
{
    public class View
    {
        public View(Android.Content.Context context)
        {
        }

        public View(Android.Content.Context context, Android.Util.IAttributeSet attrs)
        {
        }
    }

    public class ViewGroup : View
    {
        public ViewGroup(Android.Content.Context context, Android.Util.IAttributeSet attrs)
            : base(context, attrs)
        {
        }
    }
}

namespace Android.Widget
{
    public class AdapterView : Android.Views.ViewGroup
    {
        public AdapterView(Android.Content.Context context, Android.Util.IAttributeSet attrs)
            : base(context, attrs)
        {
        }
    }

    public class ListView : AdapterView
    {
        public ListView(Android.Content.Context context, Android.Util.IAttributeSet attrs)
            : base(context, attrs)
        {
        }
    }

    public class Spinner : AdapterView
    {
        public Spinner(Android.Content.Context context, Android.Util.IAttributeSet attrs)
            : base(context, attrs)
        {
        }
    }

    public class ImageView : Android.Views.View
    {
        public ImageView(Android.Content.Context context, Android.Util.IAttributeSet attrs)
            : base(context, attrs)
        {
        }
    }
}

namespace AndroidX.Fragment.App
{
    public class FragmentActivity : Android.App.Activity
    {
    }

    public class Fragment
    {
    }
}
