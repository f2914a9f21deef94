/*
 * Activity that shows the file-tree list item layout once its view model is set, and adds nothing
 * of its own to saved instance state.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Cirrious.MvvmCross.Views;
using Cirrious.MvvmCross.Droid.Views;
using Torbeno.Mobile.NorroTor.ViewModels;

namespace Torbeno.Mobile.NorroTor.Views
{
    [Activity(Label = "NorroTor", Exported = true)]
    public class FileTreeListItemView : MvxActivity
    {
        public FileTreeListItemView() { }

        protected override void OnViewModelSet()
        {
            SetContentView(Resource.Layout.FileTreeListPageItem);
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
        }
    }
}
