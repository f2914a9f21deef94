/*
 * Fragment that inflates the member picker layout with bindings to its view model and keeps the
 * inflated view in thisView. Its lifecycle overrides only call the base.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Cirrious.MvvmCross.Binding.BindingContext;
using Cirrious.MvvmCross.Binding.Droid.Views;
using Cirrious.MvvmCross.Droid.Fragging.Fragments;

namespace Torbeno.Mobile.NorroTor.Views
{
    public class MemberPickerView : MvxFragment
    {
        View thisView;

        public override View OnCreateView(LayoutInflater inflater,
               ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);

            thisView = this.BindingInflate(Resource.Layout.MemberPickerLayout, null);

            return thisView;
        }

        public override void OnDetach()
        {
            base.OnDetach();
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
        }

        private void HandleLayoutChange(object sender, View.LayoutChangeEventArgs e)
        {
            // Passes the list view that raised the layout change to Helper.GetListViewSize. The
            // sender must be an MvxListView, or the cast throws.
            Helper.GetListViewSize((MvxListView)sender);
        }
    }
}
