using Android.Content;
using Android.Util;
using Cirrious.MvvmCross.Binding.Droid.Views;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Bound list of the file tree and the photo shelf groups, named in their layouts. The
    /// fragments keep its scroll position through FirstVisiblePosition and SetSelectionFromTop.
    /// </summary>
    public class SnagExListView : MvxListView
    {
        public SnagExListView(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }
    }
}
