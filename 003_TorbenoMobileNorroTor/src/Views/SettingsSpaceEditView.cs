using Android.OS;
using Android.Views;
using Cirrious.MvvmCross.Binding.Droid.BindingContext;
using Cirrious.MvvmCross.Droid.Fragging.Fragments;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// One project room: its access data, check, save and make it the active room.
    /// </summary>
    public class SettingsSpaceEditView : MvxFragment
    {
        /// <summary>
        /// Creates the view of the page, bound to its view model.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);
            return this.BindingInflate(Resource.Layout.SettingsSpaceEditView, null);
        }
    }
}
