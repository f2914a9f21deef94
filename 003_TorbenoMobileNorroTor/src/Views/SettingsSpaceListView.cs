using Android.OS;
using Android.Views;
using Cirrious.MvvmCross.Binding.Droid.BindingContext;
using Cirrious.MvvmCross.Droid.Fragging.Fragments;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Project rooms of the office account not yet added, with search; a row adds and activates the room.
    /// </summary>
    public class SettingsSpaceListView : MvxFragment
    {
        /// <summary>
        /// Creates the view of the page, bound to its view model.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);
            return this.BindingInflate(Resource.Layout.SettingsSpaceListView, null);
        }
    }
}
