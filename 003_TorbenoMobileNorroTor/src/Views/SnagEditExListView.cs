using Android.Content;
using Android.Util;
using Cirrious.MvvmCross.Binding.Droid.Views;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Bound list of the edit fields of a record, named in the diary edit layout. Its rows hold
    /// input fields, so the diary edit view lets the items take focus.
    /// </summary>
    public class SnagEditExListView : MvxListView
    {
        public SnagEditExListView(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }
    }
}
