/*
 * Fragment that shows the server check result by loading the view model's FileList HTML into a
 * WebView set up for JavaScript, zooming and overview layout. The page is reloaded whenever that
 * property changes.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Webkit;
using Cirrious.MvvmCross.Binding.BindingContext;
using Cirrious.MvvmCross.Droid.Fragging.Fragments;
using static Android.Views.ViewGroup;
using Torbeno.Mobile.NorroTor.ViewModels;
using Android.Content.PM;
using Java.IO;
using ZXing.Mobile;
using NLog.Targets;
using NLog;

namespace Torbeno.Mobile.NorroTor.Views
{
    [Activity(Label = "NorroTor", Exported = true)]
    public class QRCodeScanServerCheckView : MvxFragment
    {
        View thisView;

        public override View OnCreateView(LayoutInflater inflater,
          ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);

            thisView = this.BindingInflate(Resource.Layout.QRCodeScanServerCheck, null);
            WebView mWebView = thisView.FindViewById<WebView>(Resource.Id.webView1);
            WebSettings webSettings = mWebView.Settings;
            webSettings.JavaScriptEnabled = true;
            // A scale of 0 leaves the initial zoom to the WebView default, and
            // LoadWithOverviewMode then fits the page to the width.
            mWebView.SetInitialScale(0);
            mWebView.Settings.SetLayoutAlgorithm(WebSettings.LayoutAlgorithm.Normal);
            mWebView.Settings.BuiltInZoomControls = true;
            mWebView.Settings.SetSupportZoom(true);
            webSettings.DefaultZoom = WebSettings.ZoomDensity.Medium;
            webSettings.LoadWithOverviewMode = true;

            mWebView.ScrollBarStyle = ScrollbarStyles.OutsideOverlay;
            mWebView.ScrollbarFadingEnabled = false;
            // An alpha of 1 out of 255 makes the white background almost fully transparent.
            mWebView.SetBackgroundColor(Color.Argb(1, 255, 255, 255));

            // The server's answer arrives as an HTML page in FileList, which no binding can put
            // into the web view, so it is loaded here whenever it changes.
            var vm = (QRCodeScanServerCheckViewModel)ViewModel;
            // The load is posted to the UI thread because the change may be raised on another
            // thread. Activity is null while the fragment is detached, and the reload is then
            // skipped.
            vm.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(QRCodeScanServerCheckViewModel.FileList))
                    Activity?.RunOnUiThread(() => mWebView.LoadDataWithBaseURL(null, vm.FileList, "text/html; charset=UTF-8", "UTF-8", null));
            };
            // This covers a FileList that was already set before the handler was attached. With a
            // null base URL, relative links in the HTML do not resolve against any server.
            if (!string.IsNullOrEmpty(vm.FileList))
                mWebView.LoadDataWithBaseURL(null, vm.FileList, "text/html; charset=UTF-8", "UTF-8", null);

            return thisView;
        }

        private void startThread()
        {
            
        }

    }
}
