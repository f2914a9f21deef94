using Android.OS;
using Android.Views;
using Cirrious.MvvmCross.Binding.Droid.BindingContext;
using Cirrious.MvvmCross.Droid.Fragging.Fragments;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// New project room: server, project, user and password, check and save.
    /// </summary>
    public class SettingsAddAccountView : MvxFragment
    {
        /// <summary>
        /// Creates the view of the page, bound to its view model.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);
            return this.BindingInflate(Resource.Layout.SettingsAddAccountView, null);
        }
    }
}
