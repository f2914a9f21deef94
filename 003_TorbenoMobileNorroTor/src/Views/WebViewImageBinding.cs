using System;
using Android.Content;
using Android.Webkit;
using Cirrious.MvvmCross.Binding.Bindings.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "DisplayFileUri": shows the plan picture at the bound local path in the web view,
    /// where it can be zoomed. A blank value or "about:blank" empties the view.
    /// </summary>
    public class WebViewImageBinding : MvxTargetBinding
    {
        public WebViewImageBinding(WebView view, Context context)
            : base(view)
        {
            // The page is a local file, so the application context passed in is not needed.
        }

        public override Type TargetType
        {
            get { return typeof(string); }
        }

        public override void SetValue(object value)
        {
            var webView = (WebView)Target;
            var path = (string)value;
            if (string.IsNullOrWhiteSpace(path) || path == "about:blank")
            {
                webView.LoadUrl("about:blank");
                return;
            }

            webView.LoadUrl(new System.Uri(path).AbsoluteUri);
        }
    }
}
