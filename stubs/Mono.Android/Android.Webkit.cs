// Stand-in for the Android platform (Mono.Android): Android.Webkit (WebView, its settings and client).
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Views;
using AngleSharp;
using AngleSharp.Browser;
using AngleSharp.Dom;
using AngleSharp.Io;
using AngleSharp.Js;
using AngleSharp.Scripting;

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

    // Keeps its settings and client and records the scripts it is asked to run. Pages load through AngleSharp
    // (http and https over the network, cookies kept for all web views as Android's CookieManager does, and
    // pages given as data) and their scripts run in AngleSharp.Js when JavaScript is on; other addresses
    // (file:, about:) are only recorded. Loads and scripts run in order off the main thread; as on Android,
    // a navigation the page starts asks the client's ShouldOverrideUrlLoading on the main looper first, and a
    // load calls the client's OnPageFinished later on the main looper.
    public class WebView : ViewGroup
    {
        static readonly ICookieProvider Cookies = new MemoryCookieProvider();
        static int busy;
        IBrowsingContext browser;
        Task work = Task.CompletedTask;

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

        // The document the view shows, null while it shows none.
        internal IDocument Page { get; private set; }

        // The markup of the document the view shows as it is now, null while it shows none.
        internal string Html => Page?.DocumentElement?.OuterHtml;

        // True while no web view has a load or script waiting or running.
        internal static bool Idle => Volatile.Read(ref busy) == 0;

        // The scripts asked to run (javascript: URLs and EvaluateJavascript), oldest first.
        internal List<string> Scripts { get; } = new List<string>();
        internal Dictionary<string, Java.Lang.Object> JavascriptInterfaces { get; } = new Dictionary<string, Java.Lang.Object>();

        public void SetWebViewClient(WebViewClient client) => Client = client;
        public void SetInitialScale(int scaleInPercent) => InitialScale = scaleInPercent;

        // As on Android, a javascript: URL (white space before it is no part of an address) runs in the current
        // page and loads nothing.
        public void LoadUrl(string url)
        {
            if (url.TrimStart().StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
            {
                EvaluateJavascript(url.TrimStart().Substring("javascript:".Length), null);
                return;
            }
            Load(url, null, null);
        }

        public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl) =>
            Load(historyUrl ?? "about:blank", data, mimeType, baseUrl);

        // The callback gets the script's value as JSON ("null" for none, or when the script fails).
        public void EvaluateJavascript(string script, IValueCallback resultCallback)
        {
            Scripts.Add(script);
            Run(script, resultCallback);
        }

        public void AddJavascriptInterface(Java.Lang.Object obj, string interfaceName) => JavascriptInterfaces[interfaceName] = obj;

        void Load(string url, string data, string mimeType, string baseUrl = null)
        {
            Url = url;
            Queue(async () =>
            {
                IDocument document = null;
                if (data != null)
                {
                    document = await Browser.OpenAsync(r => r.Content(data).Address(baseUrl ?? url).Header(HeaderNames.ContentType, mimeType));
                }
                else if (IsHttp(url))
                {
                    document = await OpenAsync(DocumentRequest.Get(new Url(url)));
                }
                await FinishAsync(document, url);
                return document;
            });
        }

        // A navigation the page starts (a link, a form, a script): the client may take it, else http and
        // https load in place.
        Task<IDocument> Navigate(DocumentRequest request)
        {
            var url = request.Target.Href;
            var taken = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            new Handler(Looper.MainLooper).Post(() => taken.SetResult(Client?.ShouldOverrideUrlLoading(this, url) == true));
            return Queue(async () =>
            {
                if (await taken.Task || !IsHttp(url))
                {
                    return null;
                }
                Url = url;
                var document = await OpenAsync(request);
                await FinishAsync(document, url);
                return document;
            });
        }

        void Run(string script, IValueCallback resultCallback) => Queue(async () =>
        {
            var document = Page;
            var scripting = browser?.GetService<JsScriptingService>();
            string value = null;
            if (document != null && scripting != null)
            {
                // The script's completion value, as JSON; an error goes to the page's console, as on Android.
                value = await browser.GetService<IEventLoop>().EnqueueAsync(_ =>
                {
                    try
                    {
                        return scripting.EvaluateScript(document, "JSON.stringify(eval(" + JsonSerializer.Serialize(script) + "))", MimeTypeNames.DefaultJavaScript, document.Url) as string;
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                });
            }
            if (resultCallback != null)
            {
                new Handler(Looper.MainLooper).Post(() => resultCallback.OnReceiveValue(new Java.Lang.String(value ?? "null")));
            }
            return null;
        });

        // Made on the first load, with scripts when JavaScript is on by then.
        IBrowsingContext Browser
        {
            get
            {
                if (browser == null)
                {
                    var config = Configuration.Default.Without<INavigationHandler>().With(new PageNavigation(this))
                        .With(new LoopbackRequester()).With(Cookies).WithDefaultLoader(new LoaderOptions { IsResourceLoadingEnabled = true });
                    browser = BrowsingContext.New(Settings.JavaScriptEnabled ? config.WithEventLoop().WithJs() : config);
                }
                return browser;
            }
        }

        // An address that does not answer shows no page (Android shows its error page there).
        async Task<IDocument> OpenAsync(DocumentRequest request)
        {
            try
            {
                using var response = await Browser.GetService<IDocumentLoader>().FetchAsync(request).Task;
                return response == null ? null : await Browser.OpenAsync(response);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // The page is shown once its load event has passed (or after ten seconds at most).
        async Task FinishAsync(IDocument document, string url)
        {
            if (document != null)
            {
                await Task.WhenAny(document.WaitUntilAvailable(), Task.Delay(10000));
            }
            Page = document;
            Url = document?.Url ?? url;
            var finished = Url;
            new Handler(Looper.MainLooper).Post(() => Client?.OnPageFinished(this, finished));
        }

        Task<IDocument> Queue(Func<Task<IDocument>> step)
        {
            Interlocked.Increment(ref busy);
            lock (Scripts)
            {
                var next = work.ContinueWith(_ => step()).Unwrap();
                work = next.ContinueWith(_ => Interlocked.Decrement(ref busy));
                return next;
            }
        }

        static bool IsHttp(string url) => url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

        sealed class PageNavigation : INavigationHandler
        {
            readonly WebView view;

            public PageNavigation(WebView view)
            {
                this.view = view;
            }

            public bool SupportsProtocol(string protocol) => !protocol.Equals("javascript", StringComparison.OrdinalIgnoreCase);

            public Task<IDocument> NavigateAsync(DocumentRequest request, CancellationToken cancel) => view.Navigate(request);
        }

        // The stand-in device reaches this machine only: AngleSharp's requester for loopback addresses, redirects
        // included; others get no answer, so a page loads nothing from elsewhere.
        sealed class LoopbackRequester : BaseRequester
        {
            readonly DefaultHttpRequester http = new DefaultHttpRequester();

            public override bool SupportsProtocol(string protocol) => http.SupportsProtocol(protocol);

            protected override Task<IResponse> PerformRequestAsync(Request request, CancellationToken cancel) =>
                request.Address.HostName == "localhost" || IPAddress.TryParse(request.Address.HostName, out var ip) && IPAddress.IsLoopback(ip)
                    ? http.RequestAsync(request, cancel) : Task.FromResult<IResponse>(null);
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
