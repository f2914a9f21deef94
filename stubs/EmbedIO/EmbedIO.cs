// Stand-in for EmbedIO (embedded web server): the server, its options and HTTP context, on System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using EmbedIO.Files;
using EmbedIO.WebApi;

namespace EmbedIO
{
    public enum HttpListenerMode
    {
        EmbedIO = 0
    }

    public enum HttpVerbs
    {
        /// <summary>
        /// Only Any exists in this stub, while EmbedIO's enum also names each HTTP method, such as
        /// Get, Post and Delete.
        /// </summary>
        Any = 0
    }

    public interface IHttpResponse
    {
        /// <summary>
        /// This stub exposes only the status code, while EmbedIO's IHttpResponse also carries
        /// headers, content type, content length and the output stream.
        /// </summary>
        int StatusCode { get; set; }
    }

    public interface IHttpContext
    {
        IHttpResponse Response { get; }

        System.IO.Stream OpenResponseStream();
    }

    public sealed class WebServerOptions
    {
        internal readonly List<string> UrlPrefixes = new List<string>();

        internal HttpListenerMode Mode;

        public WebServerOptions WithUrlPrefix(string urlPrefix)
        {
            UrlPrefixes.Add(urlPrefix);
            return this;
        }

        // Only the HttpListener-based mode exists here; the mode is recorded.
        public WebServerOptions WithMode(HttpListenerMode mode)
        {
            Mode = mode;
            return this;
        }
    }

    public class WebServer
    {
        readonly WebServerOptions options;
        readonly List<IRequestModule> modules = new List<IRequestModule>();

        public WebServer(Func<WebServerOptions, WebServerOptions> configure)
        {
            options = configure(new WebServerOptions());
        }

        // Sessions are never read by the app's modules.
        public WebServer WithLocalSessionManager()
        {
            // The server is returned unchanged and no session manager is added, unlike EmbedIO,
            // which installs a local session manager here.
            return this;
        }

        public WebServer WithWebApi(string baseRoute, Action<WebApiModule> configure)
        {
            var module = new WebApiModule(baseRoute);
            configure(module);
            modules.Add(module);
            return this;
        }

        public WebServer WithCors(string origins, string headers, string methods)
        {
            modules.Add(new CorsModule(origins, headers, methods));
            return this;
        }

        public WebServer WithStaticFolder(string baseRoute, string fileSystemPath, bool isImmutable, Action<FileModule> configure)
        {
            var module = new FileModule(baseRoute, fileSystemPath, isImmutable);
            configure(module);
            modules.Add(module);
            return this;
        }

        // Async, so a prefix that cannot be bound faults the task instead of throwing to the caller.
        public async Task RunAsync(CancellationToken cancellationToken = default)
        {
            var listener = new HttpListener();
            foreach (var prefix in options.UrlPrefixes)
            {
                listener.Prefixes.Add(prefix);
            }
            listener.Start();
            using (cancellationToken.Register(() => listener.Close()))
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync().ConfigureAwait(false);
                    }
                    catch (Exception) when (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                    _ = Task.Run(() => HandleAsync(context));
                }
            }
        }

        // Modules are asked in registration order until one handles the request.
        async Task HandleAsync(HttpListenerContext listenerContext)
        {
            var context = new ListenerHttpContext(listenerContext);
            try
            {
                bool handled = false;
                foreach (var module in modules)
                {
                    if (await module.HandleAsync(context).ConfigureAwait(false))
                    {
                        handled = true;
                        break;
                    }
                }
                if (!handled)
                {
                    context.Response.StatusCode = 404;
                }
            }
            catch (Exception)
            {
                // Any exception becomes a bare 500, which takes effect only if the body was not
                // yet opened, whereas EmbedIO answers a thrown HttpException with that exception's
                // own status code.
                context.Response.StatusCode = 500;
            }
            finally
            {
                context.Close();
            }
        }
    }

    internal interface IRequestModule
    {
        Task<bool> HandleAsync(ListenerHttpContext context);
    }

    internal sealed class ListenerHttpResponse : IHttpResponse
    {
        readonly HttpListenerResponse response;
        bool started;

        public ListenerHttpResponse(HttpListenerResponse response)
        {
            this.response = response;
        }

        // Takes effect only until the body is opened, as with a real HTTP response.
        public int StatusCode { get; set; } = 200;

        public HttpListenerResponse Listener => response;

        public System.IO.Stream Open()
        {
            if (!started)
            {
                started = true;
                response.StatusCode = StatusCode;
            }
            return response.OutputStream;
        }

        public void Close()
        {
            if (!started)
            {
                started = true;
                response.StatusCode = StatusCode;
                response.ContentLength64 = 0;
            }
            try
            {
                response.Close();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    internal sealed class ListenerHttpContext : IHttpContext
    {
        readonly ListenerHttpResponse response;

        public ListenerHttpContext(HttpListenerContext context)
        {
            Request = context.Request;
            response = new ListenerHttpResponse(context.Response);
        }

        public HttpListenerRequest Request { get; }

        // The URL path without its query, decoded.
        public string RequestPath => Uri.UnescapeDataString(Request.Url.AbsolutePath);

        public IHttpResponse Response => response;

        public ListenerHttpResponse ListenerResponse => response;

        public System.IO.Stream OpenResponseStream()
        {
            return response.Open();
        }

        public void Close()
        {
            response.Close();
        }

        // True when the path equals the base route or lies below it; rest is the part after it, starting with '/'.
        public bool IsUnder(string baseRoute, out string rest)
        {
            string path = RequestPath;
            string root = baseRoute.TrimEnd('/');
            if (path == root || path.StartsWith(root + "/", StringComparison.Ordinal))
            {
                rest = path.Substring(root.Length);
                if (rest.Length == 0)
                {
                    rest = "/";
                }
                return true;
            }
            rest = null;
            return false;
        }
    }

    // Adds the allowed origins, headers and methods to every response that reaches it, and answers
    // preflight (OPTIONS) requests itself.
    internal sealed class CorsModule : IRequestModule
    {
        readonly string origins;
        readonly string headers;
        readonly string methods;

        public CorsModule(string origins, string headers, string methods)
        {
            this.origins = origins;
            this.headers = headers;
            this.methods = methods;
        }

        public Task<bool> HandleAsync(ListenerHttpContext context)
        {
            var response = context.ListenerResponse.Listener;
            response.AddHeader("Access-Control-Allow-Origin", origins);
            response.AddHeader("Access-Control-Allow-Headers", headers);
            response.AddHeader("Access-Control-Allow-Methods", methods);
            if (context.Request.HttpMethod == "OPTIONS")
            {
                context.Response.StatusCode = 204;
                return Task.FromResult(true);
            }
            return Task.FromResult(false);
        }
    }
}
