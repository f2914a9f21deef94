using Android.OS;
using Android.Views;
using Cirrious.MvvmCross.Binding.Droid.BindingContext;
using Cirrious.MvvmCross.Droid.Fragging.Fragments;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Office account: server, user and password (hidden for browser sign-in), check, save, logout, and the other saved office accounts.
    /// </summary>
    public class SettingsOfficeAccountView : MvxFragment
    {
        /// <summary>
        /// Creates the view of the page, bound to its view model.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);
            return this.BindingInflate(Resource.Layout.SettingsOfficeAccountView, null);
        }
    }
}
