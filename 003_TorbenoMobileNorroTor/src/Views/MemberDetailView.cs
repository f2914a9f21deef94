/*
 * Shows a member's detail as HTML from the view model inside a WebView, and keeps the WebView
 * hidden until the page has finished loading. The fragment inflates the bound layout, sets up zoom
 * and scrolling, attaches an AndroidWebViewClient and subscribes to its LoadPageFinished event,
 * which makes the WebView visible. The client handles link taps itself: tel: links open the
 * dialer, http links load in the same WebView with its settings reapplied, and mailto links are
 * parsed into an email chooser.
 */
using System;

using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Webkit;

using Cirrious.MvvmCross.Droid.Fragging.Fragments;
using Cirrious.MvvmCross.Binding.BindingContext;
using Cirrious.MvvmCross.Binding.Droid.BindingContext;

using Torbeno.Mobile.NorroTor.ViewModels;
using Android.Content;
using Android.Net;
using Java.Util.Regex;

namespace Torbeno.Mobile.NorroTor.Views
{
	public class MemberDetailView : MvxFragment
	{
		View detail;
		WebView wv;

		public override View OnCreateView (Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Bundle savedInstanceState)
		{
			base.OnCreateView (inflater, container, savedInstanceState);

			this.detail = this.BindingInflate(Resource.Layout.MemberPublicDetailView, null);
			wv = detail.FindViewById<WebView>(Resource.Id.WebView);

			WebSettings webSettings = wv.Settings;
			webSettings.JavaScriptEnabled = true;

			// Hidden here and only made visible in HandleLoadPageFinished, so the user never sees
			// the page while it renders.
			wv.Visibility = ViewStates.Invisible;
			wv.SetInitialScale(0);
			wv.Settings.SetLayoutAlgorithm(WebSettings.LayoutAlgorithm.Normal);
			wv.Settings.BuiltInZoomControls = true;
			wv.Settings.SetSupportZoom (true);

			webSettings.DefaultZoom = WebSettings.ZoomDensity.Medium;
			webSettings.LoadWithOverviewMode = true;
			wv.ScrollBarStyle =ScrollbarStyles.OutsideOverlay;
			wv.ScrollbarFadingEnabled = false;

			AndroidWebViewClient wvc = new AndroidWebViewClient (wv);
			wv.SetWebViewClient (wvc);

			// Subscribed before the HTML is loaded below, so the finished event from that first
			// load is not missed.
			wvc.LoadPageFinished += HandleLoadPageFinished;


			// If the view model is absent or of another type, no HTML is loaded and the WebView
			// stays invisible.
			var vm = ViewModel as MemberDetailViewModel;
			if (vm != null) {
				wv.LoadDataWithBaseURL(null, vm.Html, "text/html; charset=UTF-8", "UTF-8", null);
			}

			return detail;
		}
			
		/// <summary>
		/// Looks the WebView up again through the inflated layout instead of using the field; it
		/// also runs after later link navigations, when the view is already visible.
		/// </summary>
		void HandleLoadPageFinished (object sender, EventArgs e)
		{
			var wv = detail.FindViewById<WebView>(Resource.Id.WebView);
			wv.Visibility = ViewStates.Visible;
		}
	}

	public class AndroidWebViewClient : WebViewClient
	{
		WebView webView;
		public AndroidWebViewClient(WebView webView)
		{
			this.webView = webView;
		}

		/// <summary>
		/// Returning true for every URL stops the WebView from navigating on its own, so only the
		/// branches below decide what happens; a URL that matches none of them is ignored.
		/// </summary>
		public override bool ShouldOverrideUrlLoading(WebView view, string url)
		{
			Intent sendIntent = new Intent(Intent.ActionSend);

			if (url.StartsWith ("tel:")) {
				sendIntent = new Intent(Intent.ActionDial, Android.Net.Uri.Parse(url));
				view.Context.StartActivity(sendIntent);

			}else if (url.StartsWith ("http")) {

				view.LoadUrl (url);
				view.SetInitialScale(0);
				view.Settings.SetLayoutAlgorithm(WebSettings.LayoutAlgorithm.Normal);
				view.Settings.BuiltInZoomControls = true;
				view.Settings.SetSupportZoom (true);
				view.Settings.DefaultZoom = WebSettings.ZoomDensity.Medium;

				view.Settings.UseWideViewPort = true;
				view.Settings.LoadWithOverviewMode = true;
				view.Settings.JavaScriptEnabled = true;
				view.ScrollBarStyle =ScrollbarStyles.OutsideOverlay;
				view.ScrollbarFadingEnabled = false;
			}else{
				//share implicit mailto intent between 2 apps
				Matcher m = Pattern.Compile("mailto\\:([^?]+)\\?{0,1}((subject\\=([^&]+))|(body\\=([^&]+))|(bcc\\=([^&]+))|(cc\\=([^&]+)))*").Matcher(url);

				// When the pattern finds nothing, no activity is started.
				if (m.Find())
				{
					string to = m.Group(1);
					string subject = m.Group(4);
					string body = m.Group(6);
					string bcc = m.Group(8);
					string cc = m.Group(10);

					sendIntent.SetType("message/rfc822");
					sendIntent.PutExtra(Intent.ExtraEmail, new string[] { to });
					sendIntent.PutExtra(Intent.ExtraSubject, subject);
					sendIntent.PutExtra(Intent.ExtraText, body);
					sendIntent.PutExtra(Intent.ExtraBcc, bcc);
					sendIntent.PutExtra(Intent.ExtraCc, cc);
					view.Context.StartActivity(Intent.CreateChooser(sendIntent, "Send Email"));
				}
			}

			return true;
		}

		public event EventHandler LoadPageFinished;

		/// <summary>
		/// Runs after every completed page load, including pages opened through LoadUrl in
		/// ShouldOverrideUrlLoading.
		/// </summary>
		public override void OnPageFinished (WebView view, string url)
		{
			base.OnPageFinished (view, url);

			if (LoadPageFinished != null) {
				LoadPageFinished (this, new EventArgs ());
			}
		}
	}
}
