// Stands in for the project server the app talks to: a small ASP.NET Core program on 127.0.0.1
// serving MoConnect.aspx, the office key exchange, the web portal login and a stand-in sign-in
// provider from a data folder.
using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Torbeno.Server
{
    /// <summary>
    /// Server &lt;data folder&gt; [&lt;port&gt;], or --data &lt;folder&gt; with --port &lt;port&gt; or
    /// --urls http://127.0.0.1:&lt;port&gt; (also as --name=value). Port 0 (the default) takes a free port. The first line
    /// on standard output is the address it listens on.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string dataDir = null, port = null, urls = null;
            args = args.SelectMany(a => a.StartsWith("--") && a.Contains('=') ? a.Split('=', 2) : new[] { a }).ToArray();
            var loose = args.ToList();
            for (var i = 0; i + 1 < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--data": dataDir = args[i + 1]; break;
                    case "--port": port = args[i + 1]; break;
                    case "--urls": urls = args[i + 1]; break;
                    default: continue;
                }
                loose.Remove(args[i]);
                loose.Remove(args[i + 1]);
            }
            dataDir ??= loose.ElementAtOrDefault(0);
            port ??= loose.ElementAtOrDefault(1) ?? "0";
            if (dataDir == null || !Directory.Exists(dataDir) || !int.TryParse(port, out _))
            {
                Console.Error.WriteLine("Aufruf: Server <Datenordner> [<Port>]  oder  Server --data <Datenordner> [--port <Port> | --urls http://127.0.0.1:<Port>]");
                return 2;
            }

            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = new string[0], ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls(urls ?? "http://127.0.0.1:" + port);
            builder.Services.Configure<KestrelServerOptions>(o => o.Limits.MaxRequestBodySize = null);
            builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = long.MaxValue);
            var app = builder.Build();

            var data = new DataFolder(dataDir);
            var oidc = new Oidc();
            var auth = new Auth(data, oidc);
            var moConnect = new MoConnect(data, auth);
            app.MapMethods("/Quicklink/MoConnect.aspx", new[] { "GET", "POST" }, moConnect.HandleAsync);
            oidc.Map(app, data, auth);
            new Portal().Map(app, data, auth);

            app.StartAsync().GetAwaiter().GetResult();
            Console.WriteLine(app.Urls.First());
            Console.Out.Flush();
            app.WaitForShutdownAsync().GetAwaiter().GetResult();
            return 0;
        }
    }
}
