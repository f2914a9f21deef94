// Stand-in for the Android platform (Mono.Android): Android.Webkit (WebView, its settings and client).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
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

    // Keeps its settings and client and records what it is asked to load; nothing is rendered and no
    // script runs. As a page load would, a load calls the client's OnPageFinished later on the main looper.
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

        // The page's data and its MIME type when loaded as data; the base URL it was loaded with.
        internal string Data { get; private set; }
        internal string MimeType { get; private set; }
        internal string BaseUrl { get; private set; }

        // The scripts asked to run (javascript: URLs and EvaluateJavascript), oldest first.
        internal List<string> Scripts { get; } = new List<string>();
        internal Dictionary<string, Java.Lang.Object> JavascriptInterfaces { get; } = new Dictionary<string, Java.Lang.Object>();

        public void SetWebViewClient(WebViewClient client) => Client = client;
        public void SetInitialScale(int scaleInPercent) => InitialScale = scaleInPercent;

        // As on Android, a javascript: URL runs in the current page and loads nothing.
        public void LoadUrl(string url)
        {
            if (url.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
            {
                Scripts.Add(url.Substring("javascript:".Length));
                return;
            }
            Load(url, null, null, null);
        }

        public void LoadData(string data, string mimeType, string encoding) =>
            Load("data:" + mimeType + (encoding == "base64" ? ";base64" : "") + "," + data, data, mimeType, null);

        public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl) =>
            Load(historyUrl ?? "about:blank", data, mimeType, baseUrl);

        // No script engine: the callback gets no value.
        public void EvaluateJavascript(string script, IValueCallback resultCallback)
        {
            Scripts.Add(script);
            if (resultCallback != null)
            {
                new Handler(Looper.MainLooper).Post(() => resultCallback.OnReceiveValue(null));
            }
        }

        public void AddJavascriptInterface(Java.Lang.Object obj, string interfaceName) => JavascriptInterfaces[interfaceName] = obj;

        void Load(string url, string data, string mimeType, string baseUrl)
        {
            Url = url;
            Data = data;
            MimeType = mimeType;
            BaseUrl = baseUrl;
            new Handler(Looper.MainLooper).Post(() => Client?.OnPageFinished(this, url));
        }
    }

    // A small MIME table of the types the app opens and shares, by lower-case extension.
    public class MimeTypeMap : Java.Lang.Object
    {
        static readonly Dictionary<string, string> Types = new Dictionary<string, string>
        {
            ["bmp"] = "image/bmp", ["gif"] = "image/gif", ["jpeg"] = "image/jpeg", ["jpg"] = "image/jpeg", ["png"] = "image/png", ["webp"] = "image/webp",
            ["pdf"] = "application/pdf", ["zip"] = "application/zip", ["xml"] = "text/xml", ["json"] = "application/json",
            ["txt"] = "text/plain", ["csv"] = "text/comma-separated-values", ["htm"] = "text/html", ["html"] = "text/html",
            ["doc"] = "application/msword", ["docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ["xls"] = "application/vnd.ms-excel", ["xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            ["ppt"] = "application/vnd.ms-powerpoint", ["pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
            ["mp3"] = "audio/mpeg", ["mp4"] = "video/mp4", ["3gp"] = "video/3gpp",
        };

        MimeTypeMap()
        {
        }

        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();

        // As on Android, null for an unknown extension.
        public string GetMimeTypeFromExtension(string extension) => extension != null && Types.TryGetValue(extension.ToLowerInvariant(), out var type) ? type : null;
    }
}
