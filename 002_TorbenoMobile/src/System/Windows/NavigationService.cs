/*
 * Defines System.Windows enums and a navigation delegate; TextWrapping starts at 1, so its default
 * value matches no member.
 */
using Android.Content;

namespace System.Windows
{
    public enum Visibility { Visible,Collapsed}
    public enum TextWrapping { NoWrap = 1, Wrap = 2 }
}

namespace System.Windows.Navigation
{
    public delegate void NavigatingCancelEventHandler(object sender, NavigatingCancelEventArgs e);
    public enum NavigationMode { New, Back, Forward, Refresh, Reset }
}
