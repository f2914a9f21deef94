using Android.App;
using Cirrious.MvvmCross.Droid.Views;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Start tab: the module tiles on the project's background picture and logo.
    /// </summary>
    [Activity(Label = "NorroTor", Exported = true)]
    public class HomeView : MvxActivity
    {
        protected override void OnViewModelSet()
        {
            SetContentView(Resource.Layout.HomeView);
        }

        public override void OnBackPressed()
        {
            // Inside the tab host the parent handles back, as for the other tabs.
            if (Parent == null)
            {
                base.OnBackPressed();
            }
            else
            {
                Parent.OnBackPressed();
            }
        }
    }
}
