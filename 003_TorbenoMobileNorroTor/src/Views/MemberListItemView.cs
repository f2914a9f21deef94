/*
 * Activity that shows the list item layout once MvvmCross has assigned its view model, and adds no
 * other behaviour.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Cirrious.MvvmCross.Binding.BindingContext;
using Cirrious.MvvmCross.Droid.Views;
using Torbeno.Mobile.NorroTor.ViewModels;

namespace Torbeno.Mobile.NorroTor.Views
{
    [Activity(Label = "NorroTor", Exported = true)]
    public class MemberListItemView : MvxActivity
    {
        protected override void OnViewModelSet()
        {
            SetContentView(Resource.Layout.ListPageItem);
        }
    }
}
