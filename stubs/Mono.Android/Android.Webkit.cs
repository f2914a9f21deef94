// Stand-in for the Android platform (Mono.Android): Android.Webkit (WebView, its settings and client).
using System;
using Android.Content;
using Android.Util;
using Android.Views;

namespace Android.Webkit
{
    public enum CacheModes
    {
        Default = -1,
        Normal = 0,
        CacheElseNetwork = 1,
        NoCache = 2,
        CacheOnly = 3,
    }

    public interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object value);
    }

    public class WebSettings : Java.Lang.Object
    {
        internal WebSettings()
        {
        }

        public bool AllowFileAccessFromFileURLs { get; set; }
        public bool AllowUniversalAccessFromFileURLs { get; set; }
        public bool BuiltInZoomControls { get; set; }
        public bool DisplayZoomControls { get; set; } = true;
        public bool DomStorageEnabled { get; set; }
        public bool JavaScriptEnabled { get; set; }
        public bool LoadWithOverviewMode { get; set; }
        public bool UseWideViewPort { get; set; }
        public CacheModes CacheMode { get; set; } = CacheModes.Default;
        public ZoomDensity DefaultZoom { get; set; } = ZoomDensity.Medium;
        internal LayoutAlgorithm CurrentLayoutAlgorithm { get; private set; } = LayoutAlgorithm.Normal;
        internal bool SupportZoom { get; private set; } = true;

        public void SetLayoutAlgorithm(LayoutAlgorithm l) => CurrentLayoutAlgorithm = l;
        public void SetSupportZoom(bool support) => SupportZoom = support;

        public sealed class LayoutAlgorithm : Java.Lang.Object
        {
            LayoutAlgorithm(string name)
            {
                Name = name;
            }

            internal string Name { get; }

            public static LayoutAlgorithm Normal { get; } = new LayoutAlgorithm("NORMAL");

        }

        public sealed class ZoomDensity : Java.Lang.Object
        {
            ZoomDensity(string name)
            {
                Name = name;
            }

            internal string Name { get; }

            public static ZoomDensity Far { get; } = new ZoomDensity("FAR");
            public static ZoomDensity Medium { get; } = new ZoomDensity("MEDIUM");

        }
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url)
        {
            return false;
        }

        public virtual void OnPageFinished(WebView view, string url)
        {
        }
    }

    // Keeps its settings and client; loading pages and running script come with the stand-in device.
    public class WebView : ViewGroup
    {
        public WebView(Context context)
            : base(context)
        {
        }

        public WebView(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }

        public WebSettings Settings { get; } = new WebSettings();
        public string Url { get; private set; }
        internal int InitialScale { get; private set; }
        internal WebViewClient Client { get; private set; }

        public void SetWebViewClient(WebViewClient client) => Client = client;
        public void SetInitialScale(int scaleInPercent) => InitialScale = scaleInPercent;

        public void LoadUrl(string url) => throw new NotImplementedException();
        public void LoadData(string data, string mimeType, string encoding) => throw new NotImplementedException();
        public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl) => throw new NotImplementedException();
        public void EvaluateJavascript(string script, IValueCallback resultCallback) => throw new NotImplementedException();
        public void AddJavascriptInterface(Java.Lang.Object obj, string interfaceName) => throw new NotImplementedException();
    }

    // The device's MIME table comes with the stand-in device.
    public class MimeTypeMap : Java.Lang.Object
    {
        MimeTypeMap()
        {
        }

        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();

        public string GetMimeTypeFromExtension(string extension) => throw new NotImplementedException();
    }
}
