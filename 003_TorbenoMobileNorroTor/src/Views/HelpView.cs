using System;
using Android.App;
using Android.OS;
using Android.Webkit;
using Cirrious.MvvmCross.Droid.Views;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// View for the help of the app.
    /// </summary>
    [Activity(Label = "NorroTor", Exported = true)]
    public class HelpView : MvxActivity
    {
        WebView wv;

        protected override void OnViewModelSet()
        {
            SetContentView(Resource.Layout.HelpView);
            ShowHelpSite();
            // The help text changes after a sync.
            ((ViewModels.HelpViewModel)ViewModel).PropertyChanged += (s, e) => { if (e.PropertyName == "Html") RunOnUiThread(ShowHelpSite); };
        }
        private void startThread()
        {
         }


        private void ShowHelpSite()
        {
            // The help text is HTML, which no binding hands to a WebView.
            wv = FindViewById<WebView>(Resource.Id.webView1);
            wv.LoadDataWithBaseURL(null, ((ViewModels.HelpViewModel)ViewModel).Html, "text/html; charset=UTF-8", "UTF-8", null);
        }
        private void HandleLoadPageFinished(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// On saving the instance state
        /// </summary>
        /// <param name="outState">bundle</param>
        protected override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);

            startThread();
        }
        /// <summary>
        /// On Back-key we go to the parent (first) screen.
        /// </summary>
        public override void OnBackPressed()
        {
            // When hosted inside a parent activity, back handling is delegated to it so the
            // parent's first screen is shown.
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
    /// <summary>
    /// NoHistory keeps the splash off the back stack, so Back never returns to it.
    /// </summary>
    [Activity(MainLauncher = true, Label = "torbenoPROJECT", NoHistory = true, HardwareAccelerated = true, Exported = true)]
    public class Splash : MvxSplashScreenActivity
    {
        public Splash() : base(Resource.Layout.Splash) { }
    }
}
