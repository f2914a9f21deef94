using Android.OS;
using Android.Views;
using Cirrious.MvvmCross.Binding.Droid.BindingContext;
using Cirrious.MvvmCross.Droid.Fragging.Fragments;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Settings start page: general settings, the list of project rooms with search; a row opens the room.
    /// </summary>
    public class SettingsHomeView : MvxFragment
    {
        /// <summary>
        /// Creates the view of the page, bound to its view model.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);
            return this.BindingInflate(Resource.Layout.SettingsHomeView, null);
        }
    }
}
