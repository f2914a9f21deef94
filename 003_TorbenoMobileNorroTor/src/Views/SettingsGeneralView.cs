using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Cirrious.MvvmCross.Droid.Views;
using Cirrious.MvvmCross.Binding.Droid.BindingContext;
using Torbeno.Mobile.Core;
using Torbeno.Mobile.NorroTor.ViewModels;
using Cirrious.MvvmCross.Droid.Fragging.Fragments;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// View for managing settings of your app - General section.
    /// </summary>
    [Activity(Label = "NorroTor", Exported = true)]
    public class SettingsGeneralView : MvxFragment
    {
        /// <summary>
        /// Creates the view of the general settings.
        /// </summary>
        /// <param name="inflater">layout inflater for fragment</param>
        /// <param name="container">layout view group</param>
        /// <param name="savedInstanceState">bundle</param>
        /// <returns>inflated fragment view</returns>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {

            // The base result is discarded; BindingInflate builds the view bound to the view
            // model, and a null root keeps layout params from the XML root unapplied.
            base.OnCreateView(inflater, container, savedInstanceState);
            return this.BindingInflate(Resource.Layout.SettingsGeneralView, null);
        }
        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);

        }

        public override void OnViewStateRestored(Bundle savedInstanceState)
        {
            base.OnViewStateRestored(savedInstanceState);
        }


    }
}
