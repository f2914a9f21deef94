using System;
using System.ComponentModel;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Cirrious.MvvmCross.Droid.Fragging.Fragments;
using Torbeno.Mobile.NorroTor.ViewModels;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// The web portal page. The view model gets the browser, is told when a page has loaded (it
    /// signs in from there) and changes NavigateUri, which is loaded here.
    /// </summary>
    public class ZaltenexWebView : MvxFragment
    {
        WebView browser;

        ZaltenexWebViewModel VM
        {
            get { return (ZaltenexWebViewModel)ViewModel; }
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);
            var view = this.BindingInflate(Resource.Layout.ZaltenexWebView, null);

            browser = view.FindViewById<WebView>(Resource.Id.webView1);
            // The sign-in is a script run in the portal's login page.
            browser.Settings.JavaScriptEnabled = true;
            browser.SetWebViewClient(new PortalWebViewClient(VM));

            VM.Browser = browser;
            VM.PropertyChanged += HandlePropertyChanged;
            VM.CheckAutoLogin += HandleCheckAutoLogin;

            browser.LoadUrl(VM.NavigateUri.AbsoluteUri);
            return view;
        }

        /// <summary>
        /// The host builds a new fragment on each activation, so the old one lets go of the view
        /// model here.
        /// </summary>
        public override void OnDestroyView()
        {
            VM.PropertyChanged -= HandlePropertyChanged;
            VM.CheckAutoLogin -= HandleCheckAutoLogin;
            base.OnDestroyView();
        }

        private void HandlePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "NavigateUri")
            {
                browser.LoadUrl(VM.NavigateUri.AbsoluteUri);
            }
        }

        /// <summary>
        /// The tab was chosen again: the page shown is checked as if it had just loaded.
        /// </summary>
        private void HandleCheckAutoLogin(object sender, EventArgs e)
        {
            if (browser.Url != null)
            {
                VM.LoadCompleted(browser, EventArgs.Empty);
            }
        }

        private class PortalWebViewClient : WebViewClient
        {
            readonly ZaltenexWebViewModel vm;

            public PortalWebViewClient(ZaltenexWebViewModel vm)
            {
                this.vm = vm;
            }

            /// <summary>
            /// A script the view model runs through LoadUrl blocks the next check; it is no page
            /// of its own, and any real page lifts the block.
            /// </summary>
            public override void OnPageFinished(WebView view, string url)
            {
                base.OnPageFinished(view, url);
                if (url != null && !url.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
                {
                    vm.AllowLoadCompleted = true;
                }
                if (vm.AllowLoadCompleted)
                {
                    vm.LoadCompleted(view, EventArgs.Empty);
                }
            }
        }
    }
}
