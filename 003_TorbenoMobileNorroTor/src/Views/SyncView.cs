/*
 * Activity that shows sync progress text and keeps the surrounding scroll view pinned to the
 * bottom as the text grows. When it runs embedded in a parent activity, Back is passed to that
 * parent.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Text.Method;
using Android.Text;
using Cirrious.MvvmCross.Views;
using Cirrious.MvvmCross.Droid.Views;
using Torbeno.Mobile.NorroTor.ViewModels;
using Android.Graphics;
using Java.Lang;

namespace Torbeno.Mobile.NorroTor.Views
{
    [Activity(Label = "NorroTor", Exported = true)]
    public class SyncView : MvxActivity
    {
        ScrollView sv;

        protected override void OnViewModelSet()
        {
            SetContentView(Resource.Layout.SyncLayout);
            ProgressBar pb = (ProgressBar)FindViewById(Resource.Id.progressBar1);
            // The scroll view is held in a field because the text-change handler needs it after
            // setup.
            sv = (ScrollView)FindViewById(Resource.Id.scrollView1);
            TextView tv = (TextView)FindViewById(Resource.Id.text);
            tv.MovementMethod = new ScrollingMovementMethod();
            tv.TextChanged += Tv_TextChanged;
        }

        private void Tv_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each text change scrolls to the end, so the newest line stays visible.
            sv.FullScroll(FocusSearchDirection.Down);
        }

        public override void OnBackPressed()
        {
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
