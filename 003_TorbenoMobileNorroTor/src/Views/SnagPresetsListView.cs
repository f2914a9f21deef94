/*
 * Fragment that inflates the SnagPresets layout with bindings to its view model and returns it,
 * even when no container is given.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Cirrious.MvvmCross.Binding.BindingContext;
using Cirrious.MvvmCross.Droid.Fragging.Fragments;
using Torbeno.Mobile.NorroTor.ViewModels;

namespace Torbeno.Mobile.NorroTor.Views
{
    [Activity(Label = "NorroTor", Exported = true)]
    public class SnagPresetsListView : MvxFragment
    {
        public override View OnCreateView(LayoutInflater inflater,
            ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState); return this.BindingInflate(Resource.Layout.SnagPresets, null);
        }
    }
}
